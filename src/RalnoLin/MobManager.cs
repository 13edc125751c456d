using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace RalnoLin
{
    // Les créatures du monde : apparition (nuit et grottes, prairies, neige, villages, donjons,
    // ruines, citadelles de l'Éther), comportement, combat, élevage, montures, sauvegarde des
    // bêtes apprivoisées et instantanés réseau. Sur un client, elles ne font que suivre l'hôte.
    public class MobManager : MonoBehaviour
    {
        public VoxelWorld world;
        public PlayerController player;
        public readonly List<Mob> mobs = new List<Mob>();

        //                                  Vache Zombie Cochon Villag. Cheval Poule Boss  Gardien Joueur Loup   Slime Golem
        static readonly float[] Hp =       { 10f,  20f,   10f,   20f,    20f,   4f,   160f, 70f,    20f,   14f,   10f,  34f };
        /// <summary>
        /// Every table is indexed by (int)MobKind, so the column order has to match the enum's.
        /// </summary>
        static readonly float[] HalfW =    { .45f, .3f,   .4f,   .3f,    .6f,   .25f, .55f, .45f,   .3f,   .3f,   .4f,  .5f };
        static readonly float[] Tall =     { 1.3f, 1.85f, .9f,   1.85f,  1.6f,  .7f,  2.6f, 2.2f,   1.8f,  .85f,  .8f,  2.1f };
        static readonly float[] Speed =    { 1.6f, 2.6f,  1.6f,  1.8f,   2.2f,  1.4f, 2.6f, 1.6f,   0f,    2.4f,  2.2f, 1.3f };
        static readonly string[] Voices =  { "cow", "zombie", "pig", "villager", "horse", "chicken", "zombie", "guardian", "", "wolf", "slime", "guardian" };

        int nextId = 100;                                   // 0..8 : les joueurs du réseau
        float spawnT, structT;
        readonly List<Mob> tick = new List<Mob>();
        readonly HashSet<int> seen = new HashSet<int>();
        readonly System.Diagnostics.Stopwatch watch = new System.Diagnostics.Stopwatch();
        int benchFrames;
        double benchMs, benchPeak;

        // ------------------------------------------------------------------ Création

        public Mob Create(MobKind k, Vector3 pos, int style = 0) { return Make(k, pos, style, nextId++); }

        Mob Make(MobKind k, Vector3 pos, int style, int id)
        {
            int i = (int)k;
            Mob m = new Mob
            {
                id = id, kind = k, pos = pos, netPos = pos, style = style,
                maxHp = k == MobKind.Boss && style == 1 ? 300f : Hp[i],
                idleT = UnityEngine.Random.Range(0f, 4f), voiceT = UnityEngine.Random.Range(5f, 16f)
            };
            m.hp = m.maxHp;
            GameObject go = new GameObject(k.ToString());
            go.transform.SetParent(transform, false);
            m.t = go.transform;
            // Parts start inactive; Dress shows them according to state.
            m.saddleT = Part(m.t, "Selle");
            m.accent = Part(m.t, k == MobKind.Wolf ? "Collier" : "Yeux");
            Dress(m);
            mobs.Add(m);
            return m;
        }

        static Transform Part(Transform parent, string name)
        {
            GameObject go = new GameObject(name);
            go.transform.SetParent(parent, false);
            go.SetActive(false);
            return go.transform;
        }

        // Taille (petit = 0,6) et ornements visibles selon l'état.
        static void Dress(Mob m)
        {
            int i = (int)m.kind;
            float s = m.baby ? 0.6f : 1f;
            m.halfW = HalfW[i] * s;
            m.height = (m.kind == MobKind.Boss && m.style == 1 ? 2.8f : Tall[i]) * s;
            m.t.localScale = Vector3.one * s;
            m.saddleT.gameObject.SetActive(m.saddled);
            if (m.kind == MobKind.Wolf) m.accent.gameObject.SetActive(m.tame);
            // Eyes show only while awake.
            if (m.kind == MobKind.Guardian || m.kind == MobKind.Boss) m.accent.gameObject.SetActive(!m.dormant);
        }

        public void MakeBaby(Mob m, float grow)
        {
            m.baby = true;
            m.growT = grow;
            Dress(m);
        }

        // Retrait silencieux (pas une mort : la colonie compte les morts par `dead`).
        public void Discard(Mob m) { Remove(m); }

        void Remove(Mob m)
        {
            // `gone` lets loops over the per-frame copy skip a mob already removed.
            m.gone = true;
            mobs.Remove(m);
            if (m.rider != null) DismountMob(m.rider);
            if (m.t != null) Destroy(m.t.gameObject);
        }

        public void ResetAll()
        {
            foreach (Mob m in mobs) if (m.t != null) Destroy(m.t.gameObject);
            mobs.Clear();
            spawnT = structT = 0f;
            // Only the local player's ride is cleared here.
            if (player != null) player.ridingMob = null;
        }

        public int TameCount
        {
            get { int n = 0; foreach (Mob m in mobs) if (m.tame && !m.dead) n++; return n; }
        }

        public bool HasTameBaby()
        {
            foreach (Mob m in mobs) if (m.tame && m.baby && !m.dead) return true;
            return false;
        }

        public Mob FindBoss()
        {
            Mob best = null;
            // Only bosses within 40 blocks (1600 squared) are found.
            float bd = 40f * 40f;
            foreach (Mob m in mobs)
            {
                if (m.kind != MobKind.Boss || m.dead) continue;
                float d = (m.pos - player.pos).sqrMagnitude;
                if (d < bd) { bd = d; best = m; }
            }
            return best;
        }

        Mob ById(int id)
        {
            // Remote players are excluded, so network hits and snapshots never match them.
            foreach (Mob m in mobs) if (m.id == id && m.kind != MobKind.Player) return m;
            return null;
        }

        // ------------------------------------------------------------------ Image par image

        void Update()
        {
            Game g = Game.I;
            if (g == null || world == null || player == null || g.SimPaused || !(g.Started || g.IntroOn)) return;
            watch.Reset();
            watch.Start();
            // dt is capped at 0.05 s, so a long frame cannot carry a mob through a wall. Below 20
            // fps the mobs move slower than real time.
            Tick(g, Mathf.Min(Time.deltaTime, 0.05f), g.Started);
            watch.Stop();
            double ms = watch.Elapsed.TotalMilliseconds;
            benchFrames++;
            benchMs += ms;
            if (ms > benchPeak) benchPeak = ms;
        }

        // live : partie en cours (sinon l'intro : les mobs flânent sans chasser ni apparaître).
        internal void Tick(Game g, float dt, bool live)
        {
            // Behaviours create mobs (births, summons, spawns) and remove them (deaths, despawns)
            // during the loop. Iterating a copy avoids changing the list being walked, and Run
            // skips entries flagged `gone` for the same reason.
            tick.Clear();
            tick.AddRange(mobs);
            if (NetManager.IsClient) foreach (Mob m in tick) Smooth(m, dt);
            else Run(g, dt, live);
            // Transforms are synced from `mobs`, not from the copy. Mobs removed this frame
            // (objects destroyed) are skipped, and mobs created this frame are placed at once.
            foreach (Mob m in mobs)
            {
                m.t.position = m.pos;
                m.t.rotation = Quaternion.Euler(0f, m.yaw, 0f);
            }
        }

        void Run(Game g, float dt, bool live)
        {
            if (live)
            {
                spawnT -= dt;
                if (spawnT <= 0f) { spawnT = 1f; if (!g.QaStill) SpawnNatural(g); }
                structT -= dt;
                if (structT <= 0f) { structT = 1.5f; SpawnStructures(g); }
            }
            foreach (Mob m in tick)
            {
                if (m.gone || m.dead) continue;
                if (m.kind == MobKind.Player) { Smooth(m, dt); continue; }
                // In an unloaded chunk the mob is skipped entirely, despawn included, so it
                // freezes instead of falling through missing ground. >> 4 gives the 16-block chunk
                // index; for x = -1 it gives chunk -1.
                if (world.GetChunk(Mathf.FloorToInt(m.pos.x) >> 4, Mathf.FloorToInt(m.pos.z) >> 4) == null) continue;  // pas chargé : figé
                if (live && Despawns(g, m, dt)) { Remove(m); continue; }
                Think(g, m, dt, live);
            }
        }

        // Les mobs loin de tout joueur s'en vont, jamais les citoyens ni les bêtes apprivoisées. Un monstre
        // hors d'atteinte (à plus de 32 blocs, ou dans une grotte sous vos pieds) part au bout d'une
        // demi-minute en moyenne : sa place revient à ceux qui sortent la nuit.
        bool Despawns(Game g, Mob m, float dt)
        {
            if (m.citizen != null || m.rider != null) return false;
            // Below y = -30 the mob has fallen out of the world. It is removed even when tame;
            // only citizens and ridden mounts escape.
            if (m.pos.y < -30f) return true;
            // && binds tighter than ||: tame mobs stay, and so do raiders while the raid lasts.
            if (m.tame || m.raider && g.colony.RaidOn) return false;
            // More than 96 blocks horizontally from every player, local or remote.
            if (NearestPlayer(m.pos) > 96f) return true;
            // The chance is dt / 30 per frame, about a 30 s wait on average. At the 0.05 s cap
            // this is 1 in 600 per frame.
            return (m.kind == MobKind.Zombie || m.kind == MobKind.Slime || m.kind == MobKind.Golem) && m.dungeonId == 0
                   && !InReach(m.pos) && UnityEngine.Random.value < dt / 30f;
        }

        bool InReach(Vector3 p)
        {
            // The 10-block vertical window makes a monster in a cave straight below count as out
            // of reach.
            if (Flat(p, player.pos) < 32f && Mathf.Abs(p.y - player.pos.y) < 10f) return true;
            foreach (Mob m in mobs) if (m.kind == MobKind.Player && Flat(p, m.pos) < 32f && Mathf.Abs(p.y - m.pos.y) < 10f) return true;
            return false;
        }

        float NearestPlayer(Vector3 p)
        {
            float best = Flat(p, player.pos);
            foreach (Mob m in mobs) if (m.kind == MobKind.Player) best = Mathf.Min(best, Flat(p, m.pos));
            return best;
        }

        void Smooth(Mob m, float dt)
        {
            // A gap over 8 blocks (64 squared) snaps instead of blending, so respawns and
            // teleports do not glide across the map. The blend factor is dt × 12: about 0.2 per
            // frame at 60 fps.
            if ((m.pos - m.netPos).sqrMagnitude > 64f) m.pos = m.netPos;
            else m.pos = Vector3.Lerp(m.pos, m.netPos, Mathf.Clamp01(dt * 12f));
            m.yaw += Mathf.DeltaAngle(m.yaw, m.netYaw) * Mathf.Clamp01(dt * 12f);
            m.flashT -= dt;
        }

        void Think(Game g, Mob m, float dt, bool live)
        {
            m.attackCd -= dt; m.flashT -= dt; m.fleeT -= dt; m.angryT -= dt; m.breedCd -= dt;
            if (m.loveT > 0f) m.loveT -= dt;
            // On growing up, Dress restores full size and hitbox.
            if (m.baby && (m.growT -= dt) <= 0f) { m.baby = false; Dress(m); }
            // Timers keep running while ridden; only the movement is handed to RideStep.
            if (m.rider != null) return;                        // monté : RideStep le déplace
            float speed = Speed[(int)m.kind];
            Vector3 want;
            switch (m.kind)
            {
                case MobKind.Zombie: case MobKind.Slime: case MobKind.Golem: want = Hostile(g, m, dt, live, ref speed); break;
                case MobKind.Villager: want = Villager(g, m, dt, live, ref speed); break;
                case MobKind.Wolf: want = Wolf(g, m, dt, live, ref speed); break;
                case MobKind.Guardian: want = Guardian(g, m, dt, live); break;
                case MobKind.Boss: want = Boss(g, m, live); break;
                default: want = Animal(g, m, dt, live, ref speed); break;
            }
            // The behaviour may have removed the mob (a zombie burning to death), so it must not
            // be moved afterwards.
            if (m.gone) return;
            // 6.5 upward against gravity 26 gives a hop of about 6.5² / 52 ≈ 0.8 blocks.
            if (m.kind == MobKind.Slime && m.onGround && want.sqrMagnitude > 0.01f) m.vel.y = 6.5f;   // il avance par bonds
            Move(g, m, want, speed, dt);
            // voiceT only counts down while the mob is live, awake and not dormant.
            if (live && !m.dormant && !m.asleep && (m.voiceT -= dt) <= 0f)
            {
                m.voiceT = UnityEngine.Random.Range(8f, 20f);
                g.audio.Play(Voice(m), Head(m), 0.5f, m.baby ? 1.4f : 1f);
            }
        }

        // --- Zombies, slimes et golems d'éther : chassent le joueur ; les zombies brûlent au soleil.
        // Les pillards d'un raid visent d'abord les citoyens, puis le joueur, sinon l'hôtel de ville.
        Vector3 Hostile(Game g, Mob m, float dt, bool live, ref float speed)
        {
            if (!live) return Wander(g, m, dt);
            // Zombies burn only in dimension 0, with daylight above 0.55, no rain, and open sky
            // above the head. At 2 damage per second, a 20 hp zombie lasts about 10 s.
            if (m.kind == MobKind.Zombie && g.CurrentDimension == 0 && g.Daylight > 0.55f && !Weather.Raining &&
                world.SkyOpen(Mathf.FloorToInt(m.pos.x), Mathf.FloorToInt(m.pos.y + m.height), Mathf.FloorToInt(m.pos.z)))
            {
                m.burnT -= dt;
                if (m.burnT <= 0f)
                {
                    m.burnT = 1f;
                    g.fx.Burst(new Color(1f, 0.55f, 0.15f), Head(m), 4, 0.3f, 1.2f);
                    Damage(m, 2f, Vector3.zero, 0f, false);
                    if (m.gone) return Vector3.zero;
                }
            }
            Vector3 tp;
            // A raider first hunts citizens within 16 blocks, then players.
            Mob remote = null, prey = m.raider ? NearestCitizen(m.pos, 16f) : null;
            if (prey != null) tp = prey.pos;
            else if (!TargetPlayer(g, m.pos, m.raider ? 16f : 24f, out tp, out remote))
                return m.raider ? Toward(m, Waypoint(m, m.raidGoal, dt)) : Wander(g, m, dt);
            // Chasing zombies run at a fixed 3.2. Others get 1.2 × their base speed: slime 2.64,
            // golem 1.56.
            speed = m.kind == MobKind.Zombie ? 3.2f : speed * 1.2f;
            // Damage is 2 for slimes, 4 for golems and 3 for zombies, at most once a second.
            if (Close(m, tp, 1.3f)) { Strike(g, m, prey, remote, tp, m.kind == MobKind.Slime ? 2f : m.kind == MobKind.Golem ? 4f : 3f, 1f); return Vector3.zero; }
            return Toward(m, m.raider ? Waypoint(m, tp, dt) : tp);
        }

        // --- Villageois : le legs des villages flâne près du puits et suit le joueur du regard ;
        // un citoyen va à son objectif, dort, travaille ; un garde défend la colonie.
        Vector3 Villager(Game g, Mob m, float dt, bool live, ref float speed)
        {
            if (m.citizen == null)
            {
                if (live && !player.dead && Flat(m.pos, player.pos) < 6f) { Face(m, player.pos); return Vector3.zero; }
                return Wander(g, m, dt);
            }
            // Checked before the sleep test, so an alert wakes a sleeping guard.
            if (m.guardLevel > 0 && live)
            {
                Mob foe = GuardFoe(g, m);
                if (foe != null)
                {
                    m.asleep = false;                           // réveillé par l'alerte, même la nuit
                    speed = 3.4f;
                    // Guard damage grows by 2 per level: level 1 hits for 5, level 2 for 7.
                    if (Close(m, foe.pos, 1.5f)) { Strike(g, m, foe, null, foe.pos, 3f + 2f * m.guardLevel, 1f); return Vector3.zero; }
                    return Toward(m, foe.pos);
                }
            }
            if (m.asleep || m.working) return Vector3.zero;
            if (m.hasGoal)
            {
                speed = 2.6f;
                // Arrival is within 0.35 blocks. A sleep goal puts the citizen to sleep there.
                if (Flat(m.pos, m.goal) < 0.35f) { if (m.goalSleep) m.asleep = true; return Vector3.zero; }
                return Toward(m, Waypoint(m, m.goal, dt));
            }
            return Wander(g, m, dt);
        }

        // Le prochain point du chemin vers goal (objectif d'un citoyen, cible d'un pillard), recalculé
        // quand le but s'est déplacé de deux blocs ou toutes les 5 s ; sans chemin connu, tout droit.
        Vector3 Waypoint(Mob m, Vector3 goal, float dt)
        {
            // The path is recomputed when there is none, when the goal has moved more than 2
            // blocks (4 squared), or when the 5 s timer runs out. The timer only counts down while
            // the first two tests fail.
            if (m.path == null || (m.pathGoal - goal).sqrMagnitude > 4f || (m.pathT -= dt) <= 0f)
            {
                m.path = FindPath(m.pos, goal);
                m.pathGoal = goal;
                m.pathT = 5f;
            }
            while (m.path.Count > 1 && Flat(m.pos, m.path[0]) < 0.4f) m.path.RemoveAt(0);
            // With one point or none left, the mob heads straight for goal. This also happens when
            // that last point was only the nearest reachable cell.
            return m.path.Count > 1 ? m.path[0] : goal;
        }

        static readonly int[] StepX = { 1, -1, 0, 0 }, StepZ = { 0, 0, 1, -1 };

        // Recherche en largeur sur les cases où l'on tient debout, à 24 blocs au plus : un pas de côté,
        // une marche d'un bloc, une chute de trois ; une porte se franchit (OpenDoorAhead l'ouvre en passant).
        // But hors de portée : le chemin mène à la case atteinte la plus proche.
        List<Vector3> FindPath(Vector3 from, Vector3 to)
        {
            // The 0.1 nudge keeps a mob standing on a block top, such as y = 4.999 or 5.02, in
            // cell 5.
            Vector3Int s = new Vector3Int(Mathf.FloorToInt(from.x), Mathf.FloorToInt(from.y + 0.1f), Mathf.FloorToInt(from.z));
            Vector3Int t = new Vector3Int(Mathf.FloorToInt(to.x), Mathf.FloorToInt(to.y + 0.1f), Mathf.FloorToInt(to.z));
            Dictionary<Vector3Int, Vector3Int> prev = new Dictionary<Vector3Int, Vector3Int> { { s, s } };
            Queue<Vector3Int> open = new Queue<Vector3Int>();
            open.Enqueue(s);
            Vector3Int end = s;
            float bd = float.MaxValue;
            bool found = false;
            // Breadth-first search that ends when it reaches the goal's column within one block of
            // height, when the frontier runs out, or when 4000 cells have been recorded. The cap
            // bounds the cost, because the 49 by 49 search square already has 2401 columns and
            // each column can hold several standing heights.
            while (open.Count > 0 && prev.Count < 4000 && !found)
            {
                Vector3Int c = open.Dequeue();
                // Squared distance in plan view only. The fallback end is the reached cell
                // horizontally closest to the goal, whatever its height.
                float d = (c.x - t.x) * (c.x - t.x) + (c.z - t.z) * (c.z - t.z);
                found = c.x == t.x && c.z == t.z && Mathf.Abs(c.y - t.y) <= 1;
                // `found` forces the goal cell to be the end even when an earlier cell at another
                // height had the same zero distance.
                if (d < bd || found) { bd = d; end = c; }
                for (int i = 0; i < 4 && !found; i++)
                {
                    int x = c.x + StepX[i], z = c.z + StepZ[i];
                    // The 24-block limit is checked per axis from the start, so the search covers
                    // a square, not a circle.
                    if (Mathf.Abs(x - s.x) > 24 || Mathf.Abs(z - s.z) > 24) continue;
                    // Candidate heights run from one step up down to three below, and the first
                    // cell a mob can stand in wins. A neighbour therefore has at most one entry
                    // per step, and climbing is preferred to dropping.
                    for (int y = c.y + 1; y >= c.y - 3; y--)
                    {
                        if (y > c.y && !Pass(c.x, c.y + 2, c.z)) continue;                  // pas la place de sauter
                        // At or below the current level, a blocked cell is a wall in the way, so
                        // lower heights are not tried through it. Only a blocked step-up falls
                        // through to the level and lower candidates.
                        if (!Pass(x, y, z) || !Pass(x, y + 1, z)) { if (y <= c.y) break; continue; }
                        // No floor here means the mob would fall, so the loop keeps going down.
                        // Past three blocks the neighbour is dropped.
                        if (!Blocks.IsSolid(world.GetBlock(x, y - 1, z))) continue;          // plus bas
                        Vector3Int n = new Vector3Int(x, y, z);
                        // Each cell records its predecessor only the first time it is reached.
                        // With breadth-first order, that gives a route with the fewest steps.
                        if (!prev.ContainsKey(n)) { prev[n] = c; open.Enqueue(n); }
                        break;
                    }
                }
            }
            List<Vector3> path = new List<Vector3>();
            // Walks back from end to the start. The start cell itself is never included, so a mob
            // already in the goal column gets an empty path. Points sit at cell centres (+0.5 on x
            // and z), at floor height.
            for (Vector3Int c = end; c != s; c = prev[c]) path.Insert(0, new Vector3(c.x + 0.5f, c.y, c.z + 0.5f));
            // Once the goal is reached, the last cell centre is swapped for the exact goal
            // position: [A, B, centre of T] becomes [A, B, to].
            if (found) { if (path.Count > 0) path.RemoveAt(path.Count - 1); path.Add(to); }
            return path;
        }

        bool Pass(int x, int y, int z)
        {
            B b = world.GetBlock(x, y, z);
            return (!Blocks.IsSolid(b) || Blocks.IsDoor(b)) && b != B.Lava;
        }

        // Un monstre près de l'hôtel de ville, d'une hutte ou du joueur ; pendant un raid, tout
        // pillard qui approche.
        Mob GuardFoe(Game g, Mob m)
        {
            Colony col = g.colony;
            if (!col.HasHall) return null;
            Vector3 hall = col.HallCenter;
            Mob best = null;
            // Only foes within 40 blocks of the guard count, and the nearest qualifying one wins.
            float bd = 40f;
            foreach (Mob f in mobs)
            {
                if (f.dead || f.Passive || f.dormant) continue;
                float d = Flat(f.pos, m.pos);
                if (d >= bd) continue;
                // The hall's watch zone is 14 blocks normally and 40 during a raid. The player and
                // every building have 14.
                bool near = Flat(f.pos, hall) < (col.RaidOn ? 40f : 14f) || Flat(f.pos, player.pos) < 14f;
                foreach (Building b in col.Buildings)
                    if (!near && Flat(f.pos, new Vector3(b.x + 0.5f, b.y, b.z + 0.5f)) < 14f) near = true;
                if (near) { bd = d; best = f; }
            }
            return best;
        }

        Mob NearestCitizen(Vector3 p, float r)
        {
            Mob best = null;
            foreach (Mob c in mobs)
                if (c.citizen != null && !c.dead && Flat(c.pos, p) < r) { r = Flat(c.pos, p); best = c; }
            return best;
        }

        // --- Vaches, cochons, poules, chevaux : broutent, fuient les coups, suivent leur
        // nourriture préférée et se rejoignent quand ils sont amoureux.
        Vector3 Animal(Game g, Mob m, float dt, bool live, ref float speed)
        {
            // Fleeing comes before the intro check, so a struck animal bolts at double speed in
            // any mode.
            if (m.fleeT > 0f) { speed *= 2f; return Away(m, m.fleeFrom); }
            if (!live) return Wander(g, m, dt);
            if (m.loveT > 0f && !m.baby)
            {
                Mob mate = Mate(m);
                if (mate != null)
                {
                    if (Close(m, mate.pos, 1.6f)) { Breed(g, m, mate); return Vector3.zero; }
                    return Toward(m, mate.pos);
                }
            }
            // The held item lures the animal from 10 blocks; it stops 2.2 blocks away and looks at
            // the player.
            if (!player.dead && Likes(m.kind, player.inv.slots[player.slot].id) && Flat(m.pos, player.pos) < 10f)
            {
                if (Flat(m.pos, player.pos) > 2.2f) return Toward(m, player.pos);
                Face(m, player.pos);
                return Vector3.zero;
            }
            return Wander(g, m, dt);
        }

        Mob Mate(Mob m)
        {
            Mob best = null;
            float bd = 14f;
            foreach (Mob o in mobs)
            {
                if (o == m || o.kind != m.kind || o.dead || o.baby || o.loveT <= 0f) continue;
                float d = Flat(o.pos, m.pos);
                if (d < bd) { bd = d; best = o; }
            }
            return best;
        }

        void Breed(Game g, Mob a, Mob b)
        {
            // Love is spent and the 120 s cooldown set even when the cap blocks the birth.
            a.loveT = b.loveT = 0f;
            a.breedCd = b.breedCd = 120f;
            int n = 0;
            // The count covers every living mob of the kind in the list, babies and tame ones
            // included.
            foreach (Mob o in mobs) if (o.kind == a.kind && !o.dead) n++;
            if (n >= 14) return;                                // au-delà de 14, plus de naissance
            Mob kid = Create(a.kind, (a.pos + b.pos) * 0.5f);
            kid.yaw = a.yaw;
            kid.tame = true;                                    // né chez vous : gardé avec le monde
            // 240 s to grow. Each feeding takes 30 s off, so eight feedings grow it at once.
            MakeBaby(kid, 240f);
            Hearts(g, kid);
            g.audio.Play(Voice(kid), Head(kid), 0.7f, 1.4f);
        }

        // --- Loup : sauvage, méfiant le jour et chasseur la nuit (sauf près des torches) ;
        // apprivoisé, il suit le joueur, s'assoit et attaque les monstres proches.
        Vector3 Wolf(Game g, Mob m, float dt, bool live, ref float speed)
        {
            if (!live) return Wander(g, m, dt);
            if (m.tame)
            {
                if (m.sitting) return Vector3.zero;
                Mob foe = null;
                // A foe must be within 10 blocks of the player and within 16 of the wolf; the
                // nearest to the wolf is chosen.
                float bd = 16f;
                foreach (Mob f in mobs)
                    if (!f.dead && !f.Passive && !f.dormant && Flat(f.pos, player.pos) < 10f && Flat(f.pos, m.pos) < bd) { bd = Flat(f.pos, m.pos); foe = f; }
                if (foe != null)
                {
                    speed = 4.6f;
                    if (Close(m, foe.pos, 1.4f)) { Strike(g, m, foe, null, foe.pos, 4f, 1f); return Vector3.zero; }
                    return Toward(m, foe.pos);
                }
                float d = Flat(m.pos, player.pos);
                // Beyond 24 blocks, the wolf jumps to a free spot one block back on x and z from
                // the player, from 2 above to 3 below the feet. With none, it waits.
                if (d > 24f && !player.dead)
                {
                    Vector3 p;
                    if (Stand(Mathf.FloorToInt(player.pos.x - 1f), Mathf.FloorToInt(player.pos.z - 1f), Mathf.FloorToInt(player.pos.y) + 2, Mathf.FloorToInt(player.pos.y) - 3, out p))
                    { m.pos = p; m.vel = Vector3.zero; }
                    return Vector3.zero;
                }
                // It runs at 5.5 beyond 10 blocks and 4.2 from 4 to 10, and stops within 4.
                if (d > 4f) { speed = d > 10f ? 5.5f : 4.2f; return Toward(m, player.pos); }
                return Vector3.zero;
            }
            Vector3 tp;
            Mob remote;
            bool night = g.Daylight < 0.4f;
            // A wild wolf hunts while angry (30 s after being hit) or at night outside peaceful
            // mode.
            if ((m.angryT > 0f || night && g.Difficulty > 0) && TargetPlayer(g, m.pos, 16f, out tp, out remote))
            {
                // The torch checks apply only when it is not angry; an angry wolf ignores torches.
                if (m.angryT <= 0f)
                {
                    if (world.TorchNear(m.pos, 6f)) { speed = 4.2f; return Away(m, tp); }                   // fuit la torche
                    if (world.TorchNear(tp, 4f)) { Face(m, tp); return Flat(m.pos, tp) > 5f ? Toward(m, tp) : Vector3.zero; } // hésite
                }
                speed = 4.6f;
                if (Close(m, tp, 1.3f)) { Strike(g, m, null, remote, tp, 3f, 1f); return Vector3.zero; }
                return Toward(m, tp);
            }
            if (!night && !player.dead && Flat(m.pos, player.pos) < 8f) { speed = 3f; return Away(m, player.pos); }   // méfiant
            return Wander(g, m, dt);
        }

        // --- Gardien des ruines : statue jusqu'à ce qu'on approche à 6 blocs ou qu'on le frappe.
        Vector3 Guardian(Game g, Mob m, float dt, bool live)
        {
            if (m.dormant)
            {
                // 36 is 6 blocks squared.
                if (live && !player.dead && (player.pos - m.pos).sqrMagnitude < 36f) Wake(g, m);
                return Vector3.zero;
            }
            Vector3 tp;
            Mob remote;
            if (!live || !TargetPlayer(g, m.pos, 24f, out tp, out remote))
                return m.hasHome && Flat(m.pos, m.home) > 3f ? Toward(m, m.home) : Vector3.zero;
            if (Close(m, tp, 1.7f)) { Strike(g, m, null, remote, tp, 5f, 1.5f); return Vector3.zero; }
            return Toward(m, tp);
        }

        void Wake(Game g, Mob m)
        {
            m.dormant = false;
            Dress(m);
            g.audio.Play("guardian", Head(m), 1f, 1f);
        }

        // --- Roi Zombie (style 0) et Seigneur de l'Éther (style 1) : attendent dans leur salle.
        Vector3 Boss(Game g, Mob m, bool live)
        {
            Vector3 tp;
            Mob remote;
            // Leash: the boss chases only while the target stays within 26 blocks of its home.
            if (live && TargetPlayer(g, m.pos, 18f, out tp, out remote) && (!m.hasHome || Flat(tp, m.home) < 26f))
            {
                // The style 1 boss hits for 8 and the other for 6, at most once every 1.2 s.
                if (Close(m, tp, 2f)) { Strike(g, m, null, remote, tp, m.style == 1 ? 8f : 6f, 1.2f); return Vector3.zero; }
                return Toward(m, tp);
            }
            return m.hasHome && Flat(m.pos, m.home) > 3f ? Toward(m, m.home) : Vector3.zero;
        }

        // À 66 % puis 33 % de sa vie, le boss appelle deux renforts.
        void Summon(Mob m)
        {
            // A loop rather than an if, so one heavy blow that crosses both thresholds brings both
            // waves. Example: a 160 hp boss hit from 160 to 40 passes 105.6 and 52.8 and calls
            // four mobs. The style 1 boss at 300 hp calls them at 198 and 99.
            while (m.summons < 2 && m.hp < m.maxHp * (m.summons == 0 ? 0.66f : 0.33f))
            {
                m.summons++;
                for (int i = 0; i < 2; i++)
                {
                    // The two reinforcements appear 2.5 blocks to the boss's right and left (yaw +
                    // 90 and yaw + 270).
                    Vector3 s = m.pos + Quaternion.Euler(0f, m.yaw + 90f + i * 180f, 0f) * Vector3.forward * 2.5f;
                    Vector3 p;
                    // With no free standing spot, the reinforcement spawns on the boss's own
                    // position.
                    if (!Stand(Mathf.FloorToInt(s.x), Mathf.FloorToInt(s.z), Mathf.FloorToInt(m.pos.y) + 2, Mathf.FloorToInt(m.pos.y) - 3, out p)) p = m.pos;
                    Create(m.style == 1 ? MobKind.Golem : MobKind.Zombie, p).yaw = m.yaw;
                }
            }
        }

        // --- Flânerie : marche wanderT secondes vers wanderYaw, puis une pause ; reste près de home.
        Vector3 Wander(Game g, Mob m, float dt)
        {
            if (g.QaStill) return Vector3.zero;
            if (m.wanderT <= 0f)
            {
                m.idleT -= dt;
                if (m.idleT > 0f) return Vector3.zero;
                m.idleT = UnityEngine.Random.Range(3f, 8f);
                m.wanderT = UnityEngine.Random.Range(1.5f, 4f);
                // More than 8 blocks from home, the next walk heads back toward it.
                m.wanderYaw = m.hasHome && Flat(m.pos, m.home) > 8f ? YawTo(m.pos, m.home) : UnityEngine.Random.Range(0f, 360f);
            }
            m.wanderT -= dt;
            m.yaw = m.wanderYaw;
            Vector3 d = Quaternion.Euler(0f, m.wanderYaw, 0f) * Vector3.forward;
            // The probe sits 0.6 blocks beyond the body's front edge.
            Vector3 a = m.pos + d * (m.halfW + 0.6f);
            int ax = Mathf.FloorToInt(a.x), az = Mathf.FloorToInt(a.z), ay = Mathf.FloorToInt(m.pos.y + 0.1f);
            bool ground = false;
            // The ground test checks y and y - 1 for each step, so a drop of up to four blocks
            // still counts as ground.
            for (int y = ay; y >= ay - 3 && !ground; y--) ground = Blocks.IsSolid(world.GetBlock(ax, y, az)) || Blocks.IsSolid(world.GetBlock(ax, y - 1, az));
            // At a cliff, water or lava, the walk ends and the mob falls back to its idle pause.
            if (!ground || Blocks.IsWater(world.GetBlock(ax, ay, az)) || world.GetBlock(ax, ay, az) == B.Lava) { m.wanderT = 0f; return Vector3.zero; }
            return d;
        }

        // ------------------------------------------------------------------ Déplacement

        void Move(Game g, Mob m, Vector3 want, float speed, float dt)
        {
            // Inside a block, the mob is lifted 0.3 per frame and skips the rest of the physics
            // until it is free.
            if (Phys.Collides(world, m.pos, m.halfW, m.height)) { m.pos.y += 0.3f; return; }   // coincé : remonte
            int fx = Mathf.FloorToInt(m.pos.x), fz = Mathf.FloorToInt(m.pos.z);
            bool water = Blocks.IsWater(world.GetBlock(fx, Mathf.FloorToInt(m.pos.y + 0.4f), fz));
            if (water) speed *= 0.6f;
            // Acceleration is 20 on the ground or in water and 5 in the air. A zombie reaches 2.6
            // blocks/s in about 0.13 s on the ground.
            float acc = m.onGround || water ? 20f : 5f;
            m.vel.x = Mathf.MoveTowards(m.vel.x, want.x * speed, acc * dt);
            m.vel.z = Mathf.MoveTowards(m.vel.z, want.z * speed, acc * dt);
            // The mob rises at 2.5 while water reaches 70 % of its height; otherwise vertical
            // speed eases toward zero, so it bobs at the surface.
            if (water)                                           // flotte
                m.vel.y = Mathf.MoveTowards(m.vel.y, Blocks.IsWater(world.GetBlock(fx, Mathf.FloorToInt(m.pos.y + m.height * 0.7f), fz)) ? 2.5f : 0f, 14f * dt);
            else if (m.kind == MobKind.Chicken) m.vel.y = Mathf.Max(m.vel.y - 14f * dt, -4f);   // plane
            else m.vel.y = Mathf.Max(m.vel.y - 26f * dt, -40f);
            // Axes move one at a time, x then z then y, so a mob blocked on one axis still slides
            // along the other.
            bool bx = Phys.MoveAxis(world, ref m.pos, Vector3.right, m.vel.x * dt, m.halfW, m.height);
            bool bz = Phys.MoveAxis(world, ref m.pos, Vector3.forward, m.vel.z * dt, m.halfW, m.height);
            if ((bx || bz) && want.sqrMagnitude > 0.01f)
            {
                if (m.citizen != null) g.colony.OpenDoorAhead(m, want);     // les zombies, eux, ne savent pas
                // 7.8 upward against gravity 26 rises 7.8² / 52 ≈ 1.17 blocks, enough to climb a
                // one-block step.
                if (m.onGround || water) m.vel.y = 7.8f;        // une marche d'un bloc : un saut
            }
            if (bx) m.vel.x = 0f;
            if (bz) m.vel.z = 0f;
            bool by = Phys.MoveAxis(world, ref m.pos, Vector3.up, m.vel.y * dt, m.halfW, m.height);
            // Grounded only when the vertical move was stopped while falling or standing still,
            // not when bumping a ceiling.
            m.onGround = by && m.vel.y <= 0f;
            if (by) m.vel.y = 0f;
        }

        static float Flat(Vector3 a, Vector3 b)
        {
            float dx = a.x - b.x, dz = a.z - b.z;
            return Mathf.Sqrt(dx * dx + dz * dz);
        }

        static float YawTo(Vector3 from, Vector3 to) { return Mathf.Atan2(to.x - from.x, to.z - from.z) * Mathf.Rad2Deg; }

        static void Face(Mob m, Vector3 p) { if (Flat(m.pos, p) > 0.05f) m.yaw = YawTo(m.pos, p); }

        static Vector3 Toward(Mob m, Vector3 p)
        {
            Vector3 d = p - m.pos;
            d.y = 0f;
            if (d.sqrMagnitude < 0.01f) return Vector3.zero;
            m.yaw = YawTo(m.pos, p);
            return d.normalized;
        }

        static Vector3 Away(Mob m, Vector3 p)
        {
            Vector3 d = m.pos - p;
            d.y = 0f;
            if (d.sqrMagnitude < 0.01f) d = Quaternion.Euler(0f, m.yaw, 0f) * Vector3.forward;
            d.Normalize();
            m.yaw = Mathf.Atan2(d.x, d.z) * Mathf.Rad2Deg;
            return d;
        }

        static bool Close(Mob m, Vector3 p, float reach)
        {
            // Reach is measured from the centre plus the attacker's own half-width; height must
            // differ by under 1.6.
            return Flat(m.pos, p) < reach + m.halfW && Mathf.Abs(p.y - m.pos.y) < 1.6f;
        }

        static Vector3 Head(Mob m) { return m.pos + Vector3.up * (m.height * 0.8f); }

        static string Voice(Mob m)
        {
            if (m.kind == MobKind.Boss && m.style == 1) return "guardian";
            return Voices[(int)m.kind];
        }

        // Le joueur visé : le joueur local (en survie) ou, sur l'hôte, un joueur distant.
        bool TargetPlayer(Game g, Vector3 p, float r, out Vector3 tp, out Mob remote)
        {
            tp = Vector3.zero;
            remote = null;
            bool found = false;
            // The local player is a target only in survival mode.
            if (!player.dead && g.survival && Flat(p, player.pos) < r && Mathf.Abs(player.pos.y - p.y) < 10f)
            { r = Flat(p, player.pos); tp = player.pos; found = true; }
            // Only the host sees remote players as targets. r shrinks with each match, so the
            // nearest player of either kind wins.
            if (NetManager.IsHost)
                foreach (Mob o in mobs)
                    if (o.kind == MobKind.Player && Flat(p, o.pos) < r && Mathf.Abs(o.pos.y - p.y) < 10f)
                    { r = Flat(p, o.pos); tp = o.pos; remote = o; found = true; }
            return found;
        }

        // Un coup porté par un mob : à un autre mob, au joueur local ou à un joueur distant.
        void Strike(Game g, Mob m, Mob prey, Mob remote, Vector3 at, float dmg, float cooldown)
        {
            // The mob turns to face the target even while its cooldown runs.
            Face(m, at);
            if (m.attackCd > 0f) return;
            m.attackCd = cooldown;
            Vector3 dir = at - m.pos;
            dir.y = 0f;
            // Mob-on-mob hits are not scaled by DamageMult; hits on players are.
            if (prey != null) Damage(prey, dmg, dir, 1f, false);
            else if (remote != null) NetManager.I.DamagePlayer(remote.id, dmg * g.DamageMult, dir);
            else player.Damage(dmg * g.DamageMult, dir);
            g.audio.Play("hit", at + Vector3.up, 0.6f, 1f);
        }

        // Premier endroit où tenir debout en descendant la colonne (x, z) de y0 à y1 :
        // un sol plein et deux cases libres, hors de l'eau et de la lave.
        bool Stand(int x, int z, int y0, int y1, out Vector3 p)
        {
            // The scan never starts above 94 and stops before y 0, so y - 1 stays a valid floor.
            for (int y = Mathf.Min(y0, 94); y >= y1 && y > 0; y--)
                if (Blocks.IsSolid(world.GetBlock(x, y - 1, z)) && Free(x, y, z) && Free(x, y + 1, z))
                { p = new Vector3(x + 0.5f, y + 0.02f, z + 0.5f); return true; }
            p = Vector3.zero;
            return false;
        }

        bool Free(int x, int y, int z)
        {
            B b = world.GetBlock(x, y, z);
            return !Blocks.IsSolid(b) && !Blocks.IsWater(b) && b != B.Lava;
        }

        // ------------------------------------------------------------------ Coups et morts

        public bool Raycast(Vector3 o, Vector3 dir, float max, out Mob hit, out float t)
        {
            hit = null;
            t = max;
            foreach (Mob m in mobs)
            {
                // Remote players and ridden mounts are skipped, so a rider's ray passes through
                // its own horse.
                if (m.dead || m.kind == MobKind.Player || m.rider != null) continue;
                float d;
                // The box rises from the feet. d <= t keeps the nearest hit within max.
                if (Phys.RayBox(o, dir, m.pos - new Vector3(m.halfW, 0f, m.halfW), m.pos + new Vector3(m.halfW, m.height, m.halfW), out d) && d <= t)
                { t = d; hit = m; }
            }
            return hit != null;
        }

        public void Hurt(Mob m, float dmg, Vector3 push, float knock) { Damage(m, dmg, push, knock, true); }

        public void HurtByNet(int id, float dmg, Vector3 dir, float knock, Vector3 attackerPos, float maxDist)
        {
            Mob m = ById(id);
            // A hit is refused when the attacker stands farther than maxDist from the mob.
            if (m == null || (m.pos - attackerPos).sqrMagnitude > maxDist * maxDist) return;
            Damage(m, dmg, dir, knock, false);
        }

        void Damage(Mob m, float dmg, Vector3 push, float knock, bool byPlayer)
        {
            if (m == null || m.dead || m.kind == MobKind.Player) return;
            Game g = Game.I;
            m.flashT = 0.3f;
            string v = Voice(m);
            g.audio.Play(g.audio.Has(v + "hurt") ? v + "hurt" : v, Head(m), 0.8f, m.baby ? 1.4f : 1f);
            // A client plays the hurt sound and flash, then forwards the hit to the host without
            // touching hp. The new hp comes back in the next snapshot.
            if (NetManager.IsClient) { NetManager.I.SendHurtMob(m.id, dmg, push, knock); return; }
            m.hp -= dmg;
            push.y = 0f;
            if (push.sqrMagnitude > 0.0001f && knock > 0f)
            {
                // Knockback scale: the boss takes 0.15, guardians and golems 0.35, everyone else
                // 1. With knock 1, a normal mob gets 4 units/s sideways and the boss 0.6.
                float k = m.kind == MobKind.Boss ? 0.15f : m.kind == MobKind.Guardian || m.kind == MobKind.Golem ? 0.35f : 1f;   // le boss repousse à peine
                push.Normalize();
                m.vel += push * (4f * knock * k);
                if (m.onGround) m.vel.y = 4.5f * k;
                // The flee point is 3 blocks behind the push, so Away sends the mob along the
                // push. With no push, it flees straight ahead.
                m.fleeFrom = m.pos - push * 3f;
            }
            else m.fleeFrom = m.pos - Quaternion.Euler(0f, m.yaw, 0f) * Vector3.forward * 3f;
            if (m.citizen != null) m.citizen.hurtT = 20f;       // la sécurité du citoyen s'en ressent
            if (m.dormant) Wake(g, m);
            switch (m.kind)
            {
                case MobKind.Cow: case MobKind.Pig: case MobKind.Horse: m.fleeT = 5f; break;
                case MobKind.Chicken: m.fleeT = 5f; m.vel.y = Mathf.Max(m.vel.y, 4f); break;   // bat des ailes
                case MobKind.Wolf: if (!m.tame) m.angryT = 30f; break;
                // Only while alive, so the killing blow summons nothing.
                case MobKind.Boss: if (m.hp > 0f) Summon(m); break;
            }
            // The kill comes last, after the flee, wake and summon reactions.
            if (m.hp <= 0f) Kill(g, m, byPlayer);
        }

        void Kill(Game g, Mob m, bool byPlayer)
        {
            m.hp = 0f;
            m.dead = true;
            string v = Voice(m);
            if (g.audio.Has(v + "death")) g.audio.Play(v + "death", Head(m), 1f, 1f);
            else g.audio.Play(v + "hurt", Head(m), 1f, 0.7f);
            g.fx.Burst(new Color(0.85f, 0.85f, 0.85f), m.pos + Vector3.up * (m.height * 0.5f), 10, m.halfW + 0.2f, 1.5f);
            // Babies drop nothing.
            if (!m.baby) Loot(g, m);
            if (byPlayer && !(m.kind == MobKind.Boss && m.style == 1)) g.Ach.OnKill(m.kind);   // le Seigneur a son propre succès
            if (m.dungeonId != 0 && (m.kind == MobKind.Guardian || m.kind == MobKind.Boss))
            {
                g.Ach.bossesDefeated.Add(m.dungeonId);          // vaincu : il ne revient pas
                g.Ach.Persist();
            }
            // Removal comes last, so the effects and drops above still use the mob's position.
            Remove(m);
        }

        void Loot(Game g, Mob m)
        {
            Vector3 p = m.pos + Vector3.up * 0.5f;
            switch (m.kind)
            {
                case MobKind.Zombie:
                    // Random.Range with ints excludes the maximum: (1, 3) yields 1 or 2, and (3,
                    // 7) yields 3 to 6.
                    Drop(g, ItemId.Flesh, UnityEngine.Random.Range(1, 3), p);
                    if (UnityEngine.Random.value < 0.1f) Drop(g, ItemId.Apple, 1, p);
                    break;
                case MobKind.Cow: Drop(g, ItemId.RawMeat, UnityEngine.Random.Range(1, 4), p); Drop(g, ItemId.Leather, 1, p); break;
                case MobKind.Pig: Drop(g, ItemId.RawMeat, UnityEngine.Random.Range(1, 4), p); break;
                case MobKind.Chicken: Drop(g, ItemId.RawMeat, 1, p); Drop(g, ItemId.Seeds, UnityEngine.Random.Range(1, 3), p); break;
                case MobKind.Wolf: Drop(g, ItemId.RawMeat, UnityEngine.Random.Range(1, 3), p); break;
                case MobKind.Slime: Drop(g, ItemId.SlimeBall, 1, p); break;
                case MobKind.Golem:
                    Drop(g, ItemId.EtherShard, UnityEngine.Random.Range(1, 4), p);
                    // The ingot comes 15 % of the time; otherwise a second roll gives bread, 0.85
                    // × 0.3 ≈ 25.5 % overall.
                    if (UnityEngine.Random.value < 0.15f) Drop(g, ItemId.EtherIngot, 1, p);
                    else if (UnityEngine.Random.value < 0.3f) Drop(g, ItemId.Bread, 1, p);
                    break;
                case MobKind.Guardian:
                    Drop(g, ItemId.Marble, UnityEngine.Random.Range(3, 7), p);
                    Drop(g, ItemId.GoldIngot, UnityEngine.Random.Range(2, 5), p);
                    if (UnityEngine.Random.value < 0.3f) Drop(g, ItemId.Diamond, UnityEngine.Random.Range(1, 3), p);
                    break;
                case MobKind.Boss:
                    if (m.style == 1) { Drop(g, ItemId.EtherHeart, 1, p); Drop(g, ItemId.EtherIngot, UnityEngine.Random.Range(2, 5), p); }
                    else Drop(g, ItemId.Apple, UnityEngine.Random.Range(2, 5), p);
                    Drop(g, ItemId.Diamond, UnityEngine.Random.Range(2, 5), p);
                    Drop(g, ItemId.GoldIngot, UnityEngine.Random.Range(3, 7), p);
                    break;
            }
        }

        static void Drop(Game g, ItemId id, int n, Vector3 p)
        {
            g.drops.Spawn(ItemStack.Make(id, n), p, new Vector3(UnityEngine.Random.Range(-1.5f, 1.5f), 3f, UnityEngine.Random.Range(-1.5f, 1.5f)), 0.5f);
        }

        static void Hearts(Game g, Mob m) { g.fx.Burst(new Color(0.95f, 0.3f, 0.4f), Head(m) + Vector3.up * 0.3f, 6, 0.3f, 1.2f); }

        static void Smoke(Game g, Mob m) { g.fx.Burst(new Color(0.55f, 0.55f, 0.55f), Head(m) + Vector3.up * 0.3f, 6, 0.3f, 1f); }

        // ------------------------------------------------------------------ Élevage, loups, chevaux

        public static bool Likes(MobKind k, ItemId id)
        {
            switch (k)
            {
                case MobKind.Cow: return id == ItemId.Wheat;
                case MobKind.Pig: return id == ItemId.Carrot || id == ItemId.Potato;
                case MobKind.Chicken: return id == ItemId.Seeds;
                default: return false;
            }
        }

        public static bool WolfFood(ItemId id) { return id == ItemId.RawMeat || id == ItemId.CookedMeat; }

        static bool HorseFood(ItemId id) { return id == ItemId.Apple || id == ItemId.Carrot || id == ItemId.Wheat || id == ItemId.Bread; }

        // 1 = l'aliment est mangé : un petit grandit de 30 s, un adulte est amoureux 25 s.
        public int TryFeed(Mob m, ItemId id)
        {
            if (NetManager.IsClient || m.dead || !Likes(m.kind, id)) return 0;
            Game g = Game.I;
            // growT may go negative; the next Think then grows the baby.
            if (m.baby) m.growT -= 30f;
            else if (m.loveT > 0f || m.breedCd > 0f) return 0;
            else m.loveT = 25f;
            m.tame = true;                                      // nourri : gardé avec le monde
            Hearts(g, m);
            g.audio.Play(Voice(m), Head(m), 0.7f, 1f);
            return 1;
        }

        public void UseWolf(PlayerController p, Mob m, ItemStack held)
        {
            if (NetManager.IsClient || m.dead) return;
            Game g = Game.I;
            if (m.tame)
            {
                // Using a tame wolf toggles sitting.
                m.sitting = !m.sitting;
                m.vel = Vector3.zero;
                g.audio.Play("wolf", Head(m), 0.6f, 1.2f);
                return;
            }
            if (held.Empty || !WolfFood(held.id)) return;
            // The food is used up whether or not taming works: cooked meat 60 %, raw 35 %.
            p.inv.Consume(p.slot, 1);
            if (UnityEngine.Random.value < (held.id == ItemId.CookedMeat ? 0.6f : 0.35f))
            {
                m.tame = true;
                m.sitting = false;
                m.angryT = 0f;
                Dress(m);
                Hearts(g, m);
                g.audio.Play("wolf", Head(m), 0.8f, 1.2f);
                g.Say("Loup", "Le loup est apprivoisé : il vous suit et vous défend.");
            }
            else Smoke(g, m);
        }

        public void UseHorse(PlayerController p, Mob m, ItemStack held)
        {
            // Nothing happens while the player is already riding anything.
            if (NetManager.IsClient || m.dead || p.ridingMob != null || p.riding != null) return;
            Game g = Game.I;
            if (!m.tame)
            {
                if (held.Empty || !HorseFood(held.id)) { g.Say("Cheval", "Un cheval sauvage : nourrissez-le (pomme, carotte, blé ou pain) pour l'apprivoiser."); return; }
                p.inv.Consume(p.slot, 1);
                g.audio.Play("horse", Head(m), 0.7f, 1f);
                // The food is used up either way; each bite tames with a 34 % chance.
                if (UnityEngine.Random.value < 0.34f)
                {
                    m.tame = true;
                    Hearts(g, m);
                    g.Say("Cheval", "Le cheval est apprivoisé. Donnez-lui une selle pour le monter.");
                }
                else Smoke(g, m);
                return;
            }
            if (!m.saddled)
            {
                if (held.id != ItemId.Saddle) { g.Say("Cheval", "Il lui faut une selle pour le monter."); return; }
                p.inv.Consume(p.slot, 1);
                m.saddled = true;
                Dress(m);
                g.audio.Play("horse", Head(m), 0.7f, 1.1f);
                return;
            }
            // Babies can be saddled but not ridden.
            if (m.baby) return;
            p.ridingMob = m;
            m.rider = p;
            m.vel = Vector3.zero;
            p.vel = Vector3.zero;
            p.pos = Seat(m);
        }

        /// <summary>
        /// 0.55 of the height: for a horse of height 1.6, 0.88 above its feet.
        /// </summary>
        static Vector3 Seat(Mob m) { return m.pos + Vector3.up * (m.height * 0.55f); }

        // Le cheval monté : ZQSD pour aller, Ctrl pour galoper, Espace pour sauter.
        public void RideStep(PlayerController p, float dt)
        {
            Mob m = p.ridingMob;
            // Clears the link when the mount died, was removed, or carries someone else.
            if (m == null || m.dead || m.gone || m.rider != p) { p.ridingMob = null; return; }
            Vector3 want = p.wish;
            want.y = 0f;
            // Only inputs longer than 1 are normalised, so a small analogue push keeps a slower
            // pace.
            if (want.sqrMagnitude > 1f) want.Normalize();
            if (want.sqrMagnitude > 0.01f) m.yaw = Mathf.Atan2(want.x, want.z) * Mathf.Rad2Deg;
            // 9 upward against gravity 26 clears about 81 / 52 ≈ 1.56 blocks.
            if (p.jumpHeld && m.onGround) { m.vel.y = 9f; m.onGround = false; }
            Move(Game.I, m, want, p.downHeld ? 10.5f : 6f, dt);
            p.pos = Seat(m);
            p.vel = m.vel;
        }

        public void DismountMob(PlayerController p)
        {
            Mob m = p.ridingMob;
            // The link is cleared before the checks; Remove calls this for a ridden mob.
            p.ridingMob = null;
            if (m == null) return;
            m.rider = null;
            p.vel = Vector3.zero;
            Vector3 side = Quaternion.Euler(0f, m.yaw, 0f) * Vector3.right * (m.halfW + 0.6f);
            // Tries the right side, then the left, then above the seat. The last fallback is used
            // even if it collides.
            foreach (Vector3 c in new[] { m.pos + side, m.pos - side, Seat(m) + Vector3.up * 0.6f })
                if (!Phys.Collides(world, c, PlayerController.HalfW, PlayerController.Height)) { p.pos = c; return; }
            p.pos = Seat(m) + Vector3.up * 0.6f;
        }

        // ------------------------------------------------------------------ Apparitions

        void SpawnNatural(Game g)
        {
            int hostile = 0, slimes = 0, animals = 0;
            foreach (Mob m in mobs)
            {
                // Only mobs within 64 blocks of the local player count toward the caps.
                if (Flat(m.pos, player.pos) > 64f) continue;
                if (m.kind == MobKind.Slime) slimes++;
                else if ((m.kind == MobKind.Zombie || m.kind == MobKind.Golem) && !m.raider) hostile++;
                else if (m.kind == MobKind.Cow || m.kind == MobKind.Pig || m.kind == MobKind.Chicken || m.kind == MobKind.Horse || m.kind == MobKind.Wolf) animals++;
            }
            int cap = g.Difficulty == 0 ? 0 : g.Difficulty == 2 ? 16 : 10;     // paisible : aucun monstre
            // The Ether gets four spawn attempts per second, the overworld one.
            for (int i = g.CurrentDimension == 1 ? 4 : 1; i > 0 && hostile + slimes < cap; i--)   // l'Éther : surtout du vide, on cherche plus
                SpawnHostile(g, slimes < cap / 3);                             // les slimes n'en prennent qu'un tiers
            // Herd attempts happen 25 % of the seconds, while fewer than 12 animals are within 64
            // blocks.
            if (g.CurrentDimension == 0 && animals < 12 && UnityEngine.Random.value < 0.25f) SpawnHerd(g);
        }

        // Une colonne au hasard, à 20-44 blocs du joueur, dans un tronçon chargé.
        bool Column(float min, float max, out int x, out int z, out Chunk c)
        {
            float ang = UnityEngine.Random.value * Mathf.PI * 2f, dist = UnityEngine.Random.Range(min, max);
            x = Mathf.FloorToInt(player.pos.x + Mathf.Cos(ang) * dist);
            z = Mathf.FloorToInt(player.pos.z + Mathf.Sin(ang) * dist);
            c = world.GetChunk(x >> 4, z >> 4);
            return c != null;
        }

        // Zombies la nuit à l'air libre et à toute heure dans le noir des grottes ; slimes en plein jour
        // sur l'herbe et dans les grottes ; golems dans l'Éther, jour et nuit. Jamais près d'une torche.
        void SpawnHostile(Game g, bool slime)
        {
            int x, z;
            Chunk c;
            Vector3 p;
            if (!Column(20f, 44f, out x, out z, out c)) return;
            // The scan starts at a random height from 4 to maxY + 1, so it may land on the surface
            // or in a cave.
            if (!Stand(x, z, UnityEngine.Random.Range(4, c.maxY + 2), 1, out p)) return;
            if (world.TorchNear(p, 7f)) return;
            bool sky = world.SkyOpen(x, Mathf.FloorToInt(p.y) + 2, z);
            MobKind k = g.CurrentDimension == 1 ? MobKind.Golem : slime && !sky && UnityEngine.Random.value < 0.25f ? MobKind.Slime : MobKind.Zombie;
            // A zombie under open sky in daylight is not spawned. It may become a slime if slimes
            // are allowed, daylight is at least 0.55, the floor is grass, and a 30 % roll passes.
            if (k == MobKind.Zombie && sky && g.Daylight >= 0.4f)
            {
                if (!slime || g.Daylight < 0.55f || world.GetBlock(x, Mathf.FloorToInt(p.y) - 1, z) != B.Grass || UnityEngine.Random.value < 0.7f) return;
                k = MobKind.Slime;
            }
            Create(k, k == MobKind.Golem ? p + Vector3.down * 1.5f : p).yaw = UnityEngine.Random.Range(0f, 360f);   // le golem sort de terre
        }

        // Vaches, cochons, poules et chevaux sur l'herbe en plein jour ; loups en meute sur la neige.
        void SpawnHerd(Game g)
        {
            int x, z;
            Chunk c;
            Vector3 p;
            if (!Column(24f, 48f, out x, out z, out c) || !Stand(x, z, c.maxY + 1, 1, out p)) return;
            if (!world.SkyOpen(x, Mathf.FloorToInt(p.y) + 2, z)) return;
            B ground = world.GetBlock(x, Mathf.FloorToInt(p.y) - 1, z);
            MobKind k;
            if (ground == B.Snow) k = MobKind.Wolf;
            else if (ground == B.Grass && g.Daylight > 0.5f)
            {
                float r = UnityEngine.Random.value;
                // Weights: cow 35 %, pig 25 %, chicken 30 %, horse 10 %.
                k = r < 0.35f ? MobKind.Cow : r < 0.6f ? MobKind.Pig : r < 0.9f ? MobKind.Chicken : MobKind.Horse;
            }
            else return;
            int n = UnityEngine.Random.Range(2, 4);
            for (int i = 0; i < n; i++)
            {
                Vector3 q;
                // Members stand at (x, z), (x + 1, z) and (x, z + 1); if a spot is not standable,
                // they share the first one.
                if (!Stand(x + i % 2, z + i / 2, Mathf.FloorToInt(p.y) + 2, Mathf.FloorToInt(p.y) - 2, out q)) q = p;
                Create(k, q).yaw = UnityEngine.Random.Range(0f, 360f);
            }
        }

        // Les habitants des lieux : villageois des villages, zombies et Roi Zombie des donjons,
        // gardiens des ruines, Seigneur de l'Éther des citadelles. Vaincus, gardiens et boss
        // ne reviennent pas.
        void SpawnStructures(Game g)
        {
            Vector3 pp = player.pos;
            if (g.CurrentDimension == 1)
            {
                Dungeon ct = EtherGen.Nearest(pp.x, pp.z, 3);
                if (ct != null && g.Difficulty > 0 && Flat(pp, ct.Center) < 48f && Loaded(ct.Center) &&
                    !g.Ach.bossesDefeated.Contains(ct.id) && !Guarded(MobKind.Boss, ct.id)) Keeper(MobKind.Boss, ct.Center, 1, ct.id, false);
                return;
            }
            foreach (Village v in VillageGen.Near(pp.x, pp.z, 64f))
                if (!v.abandoned && Loaded(v.Center) && !Inhabited(v.Center)) SpawnVillagers(v.Center);
            if (g.Difficulty == 0) return;
            foreach (Dungeon d in DungeonGen.Near(pp.x, pp.z, 48f))
            {
                if (!Loaded(d.Center)) continue;
                if (d.boss && !g.Ach.bossesDefeated.Contains(d.id) && !Guarded(MobKind.Boss, d.id)) Keeper(MobKind.Boss, d.Center, 0, d.id, false);
                bool inside = Mathf.Abs(pp.x - d.cx) <= d.half + 1 && Mathf.Abs(pp.z - d.cz) <= d.half + 1
                              && pp.y > d.floorY - 1 && pp.y < d.floorY + d.height + 2;
                if (inside && !d.mobsSpawned)
                {
                    // Set before spawning, so zombies that find no floor are not retried. 2 +
                    // difficulty gives 3 or 4 attempts.
                    d.mobsSpawned = true;                       // des zombies dès qu'on y entre, une fois
                    for (int i = 0; i < 2 + g.Difficulty; i++)
                    {
                        // Int Range excludes the top, so offsets run from 1 - half to half - 1 and
                        // stay inside the walls.
                        int x = d.cx + UnityEngine.Random.Range(1 - d.half, d.half), z = d.cz + UnityEngine.Random.Range(1 - d.half, d.half);
                        Vector3 p;
                        if (Stand(x, z, d.floorY + 2, d.floorY, out p)) Create(MobKind.Zombie, p).yaw = YawTo(p, pp);
                    }
                }
            }
            foreach (Ruin r in RuinGen.Near(pp.x, pp.z, 40f))
                if (Loaded(r.guard) && !g.Ach.bossesDefeated.Contains(r.id) && !Guarded(MobKind.Guardian, r.id))
                    Keeper(MobKind.Guardian, r.guard, 0, r.id, true);     // la statue, près du coffre
        }

        bool Loaded(Vector3 p) { return world.GetChunk(Mathf.FloorToInt(p.x) >> 4, Mathf.FloorToInt(p.z) >> 4) != null; }

        bool Guarded(MobKind k, int id)
        {
            foreach (Mob m in mobs) if (m.kind == k && m.dungeonId == id && !m.dead) return true;
            return false;
        }

        void Keeper(MobKind k, Vector3 p, int style, int id, bool dormant)
        {
            Mob m = Create(k, p, style);
            m.dungeonId = id;
            m.home = p;
            m.hasHome = true;
            m.dormant = dormant;
            Dress(m);
        }

        bool Inhabited(Vector3 center)
        {
            foreach (Mob m in mobs)
                if (m.kind == MobKind.Villager && m.citizen == null && m.hasHome && (m.home - center).sqrMagnitude < 1f) return true;
            return false;
        }

        void SpawnVillagers(Vector3 center)
        {
            int n = UnityEngine.Random.Range(3, 6);
            // At most n × 3 tries; n counts down as villagers are placed.
            for (int i = 0; i < n * 3 && n > 0; i++)
            {
                float ang = UnityEngine.Random.value * Mathf.PI * 2f, dist = UnityEngine.Random.Range(3f, 7f);
                Vector3 p;
                if (!Stand(Mathf.FloorToInt(center.x + Mathf.Cos(ang) * dist), Mathf.FloorToInt(center.z + Mathf.Sin(ang) * dist),
                           Mathf.FloorToInt(center.y) + 4, Mathf.FloorToInt(center.y) - 4, out p)) continue;
                // As n counts down, neighbours get different styles: n = 5 gives 2, 1, 4, 3, 2.
                Mob v = Create(MobKind.Villager, p, 1 + n % 4);   // les quatre métiers
                v.home = center;
                v.hasHome = true;
                v.yaw = UnityEngine.Random.Range(0f, 360f);
                n--;
            }
        }

        // Banc QA : une rangée de créatures devant le joueur.
        public void SpawnQa(Vector3 at, float yaw, bool animals)
        {
            MobKind[] ks = animals
                ? new[] { MobKind.Cow, MobKind.Pig, MobKind.Chicken, MobKind.Horse, MobKind.Wolf, MobKind.Cow }
                : new[] { MobKind.Zombie, MobKind.Villager, MobKind.Wolf, MobKind.Guardian, MobKind.Zombie };
            Vector3 fwd = Quaternion.Euler(0f, yaw, 0f) * Vector3.forward, right = Quaternion.Euler(0f, yaw, 0f) * Vector3.right;
            for (int i = 0; i < ks.Length; i++)
            {
                // The row alternates 5 and 7 blocks ahead, 1.8 blocks apart, centred on the
                // player.
                Vector3 s = at + fwd * (5f + i % 2 * 2f) + right * ((i - (ks.Length - 1) * 0.5f) * 1.8f), p;
                if (!Stand(Mathf.FloorToInt(s.x), Mathf.FloorToInt(s.z), Mathf.FloorToInt(at.y) + 6, Mathf.FloorToInt(at.y) - 10, out p)) p = s;
                Mob m = Create(ks[i], p, ks[i] == MobKind.Villager ? 1 : 0);
                m.yaw = yaw + 180f;
                if (animals && i == ks.Length - 1) MakeBaby(m, 240f);
            }
        }

        public void ResetBench() { benchFrames = 0; benchMs = benchPeak = 0.0; }

        public string BenchReport()
        {
            // Zero frames reports an average of 0 instead of dividing by zero.
            double avg = benchFrames > 0 ? benchMs / benchFrames : 0.0;
            return string.Format(System.Globalization.CultureInfo.InvariantCulture,
                "mobs={0} frames={1} avg={2:0.000}ms peak={3:0.000}ms", mobs.Count, benchFrames, avg, benchPeak);
        }

        // ------------------------------------------------------------------ Sauvegarde des bêtes apprivoisées

        [Serializable]
        class TameSave { public List<TameRec> list = new List<TameRec>(); }

        [Serializable]
        class TameRec
        {
            public int kind, style;
            public float x, y, z, yaw, hp, grow;
            public bool baby, saddled, sitting;
        }

        // Les citoyens n'y sont pas : la colonie les recrée elle-même.
        public void SaveTame(string dir)
        {
            try
            {
                string path = Path.Combine(dir, "mobs.json");
                TameSave s = new TameSave();
                foreach (Mob m in mobs)
                    if (m.tame && !m.dead && m.citizen == null)
                        s.list.Add(new TameRec { kind = (int)m.kind, style = m.style, x = m.pos.x, y = m.pos.y, z = m.pos.z, yaw = m.yaw,
                                                 hp = m.hp, grow = m.growT, baby = m.baby, saddled = m.saddled, sitting = m.sitting });
                // With no tame mobs, the file is deleted so an old list does not come back on
                // load.
                if (s.list.Count == 0) { if (File.Exists(path)) File.Delete(path); return; }
                Directory.CreateDirectory(dir);
                File.WriteAllText(path, JsonUtility.ToJson(s));
            }
            catch (Exception e) { Debug.LogWarning("mobs.json non sauvegardé : " + e.Message); }
        }

        public void LoadTame(string dir)
        {
            try
            {
                string path = Path.Combine(dir, "mobs.json");
                if (!File.Exists(path)) return;
                TameSave s = JsonUtility.FromJson<TameSave>(File.ReadAllText(path));
                if (s == null || s.list == null) return;
                foreach (TameRec r in s.list)
                {
                    Mob m = Create((MobKind)r.kind, new Vector3(r.x, r.y, r.z), r.style);
                    m.yaw = r.yaw;
                    m.tame = true;
                    m.saddled = r.saddled;
                    m.sitting = r.sitting;
                    // A stored hp of 0 or less keeps full health; otherwise it is capped at maxHp.
                    if (r.hp > 0f) m.hp = Mathf.Min(r.hp, m.maxHp);
                    if (r.baby) MakeBaby(m, r.grow);
                    else Dress(m);
                }
            }
            catch (Exception e) { Debug.LogWarning("mobs.json illisible : " + e.Message); }
        }

        // ------------------------------------------------------------------ Réseau

        // L'hôte décrit ses mobs (pas les joueurs) ; les numéros commencent à 100.
        public void WriteSnapshot(BinaryWriter w)
        {
            int n = 0;
            // The count must use the same filter as the loop below, or the reader loses its place.
            // Each record is 27 bytes (4 id, 1 kind, 1 style, 12 position, 4 yaw, 4 hp, 1 flags)
            // after the 2-byte count.
            foreach (Mob m in mobs) if (m.kind != MobKind.Player && !m.dead) n++;
            w.Write((ushort)n);
            foreach (Mob m in mobs)
            {
                if (m.kind == MobKind.Player || m.dead) continue;
                w.Write(m.id);
                w.Write((byte)m.kind);
                w.Write((byte)m.style);
                w.Write(m.pos.x); w.Write(m.pos.y); w.Write(m.pos.z);
                w.Write(m.yaw);
                w.Write(m.hp);
                w.Write((byte)((m.tame ? 1 : 0) | (m.sitting ? 2 : 0) | (m.baby ? 4 : 0) | (m.dormant ? 8 : 0) |
                               (m.saddled ? 16 : 0) | (m.asleep ? 32 : 0) | (m.flashT > 0f ? 64 : 0)));
            }
        }

        public void ApplySnapshot(BinaryReader r)
        {
            int n = r.ReadUInt16();
            seen.Clear();
            for (int i = 0; i < n; i++)
            {
                int id = r.ReadInt32();
                MobKind k = (MobKind)r.ReadByte();
                int style = r.ReadByte();
                Vector3 p = new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
                float yaw = r.ReadSingle(), hp = r.ReadSingle();
                int f = r.ReadByte();
                Mob m = ById(id);
                // The same id with a different kind or style means the id now names another mob,
                // so the old body is rebuilt.
                if (m != null && (m.kind != k || m.style != style)) { Remove(m); m = null; }
                // A new mob starts at the snapshot position and yaw, so it does not slide in from
                // the origin.
                if (m == null) { m = Make(k, p, style, id); m.yaw = yaw; }
                // Only the target is set; Smooth moves the body toward it each frame.
                m.netPos = p;
                m.netYaw = yaw;
                m.hp = hp;
                m.tame = (f & 1) != 0; m.sitting = (f & 2) != 0; m.baby = (f & 4) != 0; m.dormant = (f & 8) != 0;
                m.saddled = (f & 16) != 0; m.asleep = (f & 32) != 0;
                // Bit 64 means the mob was flashing on the host; 0.2 s replays the flash here.
                if ((f & 64) != 0) m.flashT = 0.2f;
                Dress(m);
                seen.Add(id);
            }
            // Backwards, because Remove deletes from `mobs`. Any non-player mob missing from this
            // snapshot is gone on the host too.
            for (int i = mobs.Count - 1; i >= 0; i--)
                if (mobs[i].kind != MobKind.Player && !seen.Contains(mobs[i].id)) Remove(mobs[i]);
        }

        public void SetRemotePlayer(int id, string name, Vector3 pos, float yaw, float pitch, int rank, int skin)
        {
            Mob m = null;
            foreach (Mob o in mobs) if (o.kind == MobKind.Player && o.id == id) m = o;
            // A remote player's style is its skin.
            if (m == null) m = Make(MobKind.Player, pos, skin, id);
            m.name = name ?? "";
            m.rank = rank;
            m.style = skin;
            m.netPos = pos;
            m.netYaw = yaw;
        }

        public void RemoveRemotePlayer(int id)
        {
            // Backwards, because Remove deletes from the list.
            for (int i = mobs.Count - 1; i >= 0; i--)
                if (mobs[i].kind == MobKind.Player && mobs[i].id == id) Remove(mobs[i]);
        }

        public void ClearRemote()
        {
            for (int i = mobs.Count - 1; i >= 0; i--)
                if (mobs[i].kind == MobKind.Player) Remove(mobs[i]);
        }
    }
}
