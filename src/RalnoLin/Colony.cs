/*
 * Runs one village colony around a player-placed town hall: the persistent state lives in one
 * ColonySave record, and beds, opened doors and raiders are kept only at runtime. Found creates
 * the record and Tick advances it: it dissolves the colony if the hall block is gone, then in turn
 * it respawns citizen bodies near the player, runs the door timers, rescans beds, updates mood
 * every 2 s, admits newcomers, runs the huts and runs raids. Hut work is a per-building stage
 * machine (bd.st, bd.t) stepped in 0.25 s ticks that moves items into the shared store. Draw and
 * DrawHut are IMGUI screens that edit the same record directly. LoadFrom always calls Clear first,
 * and SaveTo writes a file only while a hall exists.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace RalnoLin
{
    // Colonie-village : un hôtel de ville posé par le joueur, des citoyens
    // (PNJ) qui y vivent quand il y a un lit chacun dans les parages, et une
    // humeur qui tient compte du logement, de la lumière et de la sécurité.
    // S'y ajoutent les raids de monstres, la réserve commune et les huttes de travail.
    public class Colony : MonoBehaviour
    {
        /// <summary>
        /// Needed by every world query here; Tick and RefreshBeds return early while it is null.
        /// </summary>
        public VoxelWorld world;
        /// <summary>
        /// Its position decides whether the colony is loaded (LoadRadius) and whether a door is
        /// held open; its inventory pays for upgrades and receives the store.
        /// </summary>
        public PlayerController player;

        /// <summary>
        /// The whole saved colony: hall cell, name, citizens, huts, store, counters and timers; it
        /// is replaced wholesale by Clear, Found and LoadFrom.
        /// </summary>
        ColonySave d = new ColonySave();
        /// <summary>
        /// Horizontal radius in blocks, measured from the hall cell, for counting beds and placing
        /// huts.
        /// </summary>
        public const int Radius = 40;
        public const int MaxCitizens = 20;
        /// <summary>
        /// Horizontal distance from the hall centre inside which bodies spawn, newcomers arrive and
        /// raids may start; compared squared in Tick.
        /// </summary>
        public const float LoadRadius = 62f;
        /// <summary>
        /// Pool for citizen names; NewCitizen draws from it and adds an id suffix once it cannot
        /// find an unused one.
        /// </summary>
        static readonly string[] Names = { "Alice","Berthe","Camille","Dorothée","Élise","Fanny","Gisèle",
            "Hélène","Iris","Jeanne","Louise","Margot","Nadine","Odile","Perrine","Rose",
            "Suzanne","Thérèse","Violette","Yvonne","Armand","Basile","Clément","Damien","Étienne",
            "Fabrice","Gaspard","Hugo","Ignace","Jules","Léon","Maxime","Noé","Octave","Pascal",
            "Quentin","Roland","Simon","Théo","Victor" };
        /// <summary>
        /// Pool for colony names; Found picks one from the hall cell, and CloseEdit falls back to
        /// the first entry.
        /// </summary>
        static readonly string[] Places = { "Val-Clair","Hautebrume","Rive-Dorée","Pierrefeu","Bois-Joli",
            "Aubépine","Clairmont","Les Trois Chênes","Sablonnière","Mont-Soleil" };
        /// <summary>
        /// Bed cells found by the last RefreshBeds, sorted nearest first; rebuilt from scratch on
        /// every refresh and never saved.
        /// </summary>
        readonly List<Vector3Int> beds = new List<Vector3Int>();
        /// <summary>
        /// Countdowns: bedT triggers a bed rescan, moodT a mood pass; both may go slightly negative
        /// before being rearmed.
        /// </summary>
        float bedT, moodT;
        /// <summary>
        /// Set by MarkBedsDirty so the next Tick rescans beds without waiting for bedT.
        /// </summary>
        bool bedsDirty;
        Vector2 scroll;
        /// <summary>
        /// Lazily built GUI styles; Draw and DrawHut each create them on first use, because Ui
        /// styles must exist first.
        /// </summary>
        GUIStyle wrap, wrapGold, cell;
        GUIStyle countStyle;

        public bool HasHall { get { return d.hasHall; } }
        public Vector3Int Hall { get { return new Vector3Int(d.hx, d.hy, d.hz); } }
        public Vector3 HallCenter { get { return new Vector3(d.hx + 0.5f, d.hy + 0.5f, d.hz + 0.5f); } }
        public List<Citizen> Citizens { get { return d.citizens; } }
        public int BedCount { get { return beds.Count; } }
        /// <summary>
        /// Counts beds from the last scan that no citizen holds; it is only as fresh as that scan,
        /// which is why TryArrive and ArriveNow rescan before reading it.
        /// </summary>
        public int FreeBeds
        {
            get
            {
                int n = 0;
                foreach (Vector3Int b in beds) if (!BedTaken(b, null)) n++;
                return n;
            }
        }
        /// <summary>
        /// An empty stored name shows a localized default without changing the record.
        /// </summary>
        public string Name { get { return string.IsNullOrEmpty(d.name) ? Loc.T("Ma colonie") : d.name; } }
        /// <summary>
        /// Plain mean of the citizens' last computed mood, 0 with no citizens; e.g. moods 6.0, 7.5
        /// and 3.0 give 5.5.
        /// </summary>
        public float AverageMood
        {
            get
            {
                if (d.citizens.Count == 0) return 0f;
                float s = 0f;
                foreach (Citizen c in d.citizens) s += c.mood;
                return s / d.citizens.Count;
            }
        }

        /// <summary>
        /// Resets both the saved record and every runtime list (beds, doors being held open,
        /// raiders, selected hut) and the timers. It does not discard the citizens' mobs; Dissolve
        /// does that before calling it.
        /// </summary>
        public void Clear()
        {
            d = new ColonySave();
            beds.Clear();
            opened.Clear();
            raidOn = false;
            raiders.Clear();
            hutSel = null;
            bedT = 0f;
            moodT = 0f;
        }

        /// <summary>
        /// Called from outside when beds change so the next Tick rescans at once.
        /// </summary>
        public void MarkBedsDirty() { bedsDirty = true; }

        /// <summary>
        /// Writes the colony record as JSON; every IO error is only logged, so saving never throws
        /// from here.
        /// </summary>
        public void SaveTo(string dir)
        {
            try
            {
                string path = Path.Combine(dir, "colony.json");
                // With no hall there is nothing to keep, so any stale colony.json is deleted
                // rather than left to be reloaded.
                if (!d.hasHall) { if (File.Exists(path)) File.Delete(path); return; }
                // Copies each live body's position into its record, so SpawnBody can put the
                // citizen back where it stood after loading.
                foreach (Citizen c in d.citizens)
                    if (c.mob != null && !c.mob.dead) { c.x = c.mob.pos.x; c.y = c.mob.pos.y; c.z = c.mob.pos.z; }
                Directory.CreateDirectory(dir);
                File.WriteAllText(path, JsonUtility.ToJson(d));
            }
            catch (Exception e) { Debug.LogWarning("colony.json non sauvegardé : " + e.Message); }
        }

        /// <summary>
        /// Replaces the colony from colony.json; a missing file, an unreadable file or a record
        /// without a hall all leave the empty state set up by Clear.
        /// </summary>
        public void LoadFrom(string dir)
        {
            Clear();
            try
            {
                string path = Path.Combine(dir, "colony.json");
                if (!File.Exists(path)) return;
                ColonySave b = JsonUtility.FromJson<ColonySave>(File.ReadAllText(path));
                // Only a record with a hall is adopted; anything else keeps the cleared state.
                if (b != null && b.hasHall)
                {
                    d = b;
                    // Tick and most methods loop over citizens unchecked, so a null list from the
                    // JSON is replaced by an empty one.
                    if (d.citizens == null) d.citizens = new List<Citizen>();
                }
            }
            catch (Exception e)
            {
                // Gardé à côté : sans colonie, la prochaine sauvegarde efface colony.json.
                Debug.LogWarning("colony.json illisible (gardé dans colony.json.bak) : " + e.Message);
                // Backup copy failures are swallowed; the warning above has already been logged.
                try { File.Copy(Path.Combine(dir, "colony.json"), Path.Combine(dir, "colony.json.bak"), true); } catch (Exception) { }
            }
        }

        // Poser un hôtel de ville fonde une colonie ; le casser la dissout
        // (ses citoyens s'en vont).
        public bool CanPlaceHall(Vector3Int cell)
        {
            // Checks are ordered: client, dimension, then whether a colony already exists; each
            // refusal tells the player why.
            Game g = Game.I;
            if (NetManager.IsClient) { g.Say("Colonie", "Seul l'hôte gère la colonie."); return false; }
            if (g.CurrentDimension != 0) { g.Say("Colonie", "L'hôtel de ville ne se pose que dans le monde normal."); return false; }
            // An existing colony blocks a new hall if its hall chunk is not loaded (it cannot be
            // checked) or its hall block is still there. Only a loaded chunk without the block
            // lets placement go on, and Found then dissolves the old colony.
            if (d.hasHall && (world.GetChunk(d.hx >> 4, d.hz >> 4) == null || world.GetBlock(d.hx, d.hy, d.hz) == B.TownHall))
            { g.Say("Colonie", Loc.F("Une colonie existe déjà : {0}. Cassez son hôtel de ville pour la dissoudre.", Name)); return false; }
            return true;
        }

        /// <summary>
        /// Starts a new colony at the placed cell; the first arrival timer is 12 s, shorter than
        /// the later 40–75 s draws.
        /// </summary>
        public void Found(Vector3Int cell)
        {
            // A leftover record whose hall block is gone is dissolved silently first, so its
            // bodies are discarded before the record is replaced.
            if (d.hasHall && world.GetBlock(d.hx, d.hy, d.hz) != B.TownHall) Dissolve(null);
            d = new ColonySave { hasHall = true, hx = cell.x, hy = cell.y, hz = cell.z, arriveT = 12f };
            // Seeded from the cell coordinates, so the same hall cell always gets the same place
            // name.
            System.Random r = new System.Random(cell.x * 73856093 ^ cell.z * 19349663 ^ cell.y);
            d.name = Places[r.Next(Places.Length)];
            bedT = 0f;
            moodT = 0f;
            // Scans at once so beds already near the new hall can be offered to the first
            // citizens.
            RefreshBeds();
            Game g = Game.I;
            g.Say("Colonie", Loc.F("{0} est fondée ! Posez des lits à moins de {1} blocs : des citoyens vont arriver.", d.name, Radius));
            g.audio.Play("ding", HallCenter, 0.8f, 0.8f);
        }

        public void OnHallBroken(Vector3Int cell)
        {
            // Ignores any cell other than this colony's hall, so breaking some other town hall
            // block does nothing.
            if (!d.hasHall || cell.x != d.hx || cell.y != d.hy || cell.z != d.hz) return;
            Dissolve("L'hôtel de ville est détruit : la colonie est dissoute et ses citoyens s'en vont.");
        }

        /// <summary>
        /// A null message dissolves silently, as Found does when it replaces a stale colony.
        /// </summary>
        void Dissolve(string message)
        {
            // Bodies are discarded before Clear drops the citizen list that holds them.
            foreach (Citizen c in d.citizens) if (c.mob != null) Game.I.mobs.Discard(c.mob);
            Clear();
            if (message != null) Game.I.Say("Colonie", message);
        }

        // --- Simulation (chaque image) ---

        public void Tick(float dt)
        {
            // Does nothing without a colony, and also while in another dimension (next line).
            if (!d.hasHall || world == null) return;
            Game g = Game.I;
            if (g.CurrentDimension != 0) return;
            // Hall chunk arithmetic: a shift by 4 gives the 16-wide chunk index, flooring negative
            // coordinates too (e.g. -1 >> 4 is -1).
            Chunk hc = world.GetChunk(d.hx >> 4, d.hz >> 4);
            if (hc == null || !hc.meshed) return;              // on attend le terrain
            // Checked only after the chunk is meshed, so a hall that is merely not loaded yet is
            // never taken for a broken one.
            if (world.GetBlock(d.hx, d.hy, d.hz) != B.TownHall)
            { Dissolve("L'hôtel de ville a disparu : la colonie est dissoute."); return; }

            // Horizontal squared distance from the player to the hall centre; with LoadRadius 62
            // the limit is 3844.
            float dx = player.pos.x - (d.hx + 0.5f), dz = player.pos.z - (d.hz + 0.5f);
            bool near = dx * dx + dz * dz < LoadRadius * LoadRadius;

            // Walks backwards so RemoveAt on a dead citizen does not skip the next entry.
            for (int i = d.citizens.Count - 1; i >= 0; i--)
            {
                Citizen c = d.citizens[i];
                if (c.mob != null)
                {
                    if (c.mob.dead)
                    {
                        d.died++;
                        g.Say("Colonie", Loc.F("Un citoyen est mort : {0}.", c.name));
                        d.citizens.RemoveAt(i);
                        continue;
                    }
                    // A body missing from the mob list was unloaded; dropping the reference lets
                    // the next line respawn it at the last synced position once the player is
                    // near.
                    if (!g.mobs.mobs.Contains(c.mob)) { c.mob = null; } // déchargé : il sera recréé
                    else { c.x = c.mob.pos.x; c.y = c.mob.pos.y; c.z = c.mob.pos.z; }
                }
                // Also covers citizens whose spawn failed earlier (no spot or chunk not ready);
                // they are retried every tick.
                if (c.mob == null && near) SpawnBody(c);
            }

            // Runs before the bed and mood passes, every tick, so door timers advance at frame
            // rate.
            TickDoors(dt);

            bedT -= dt;
            // Rescans every 60 s, or on the next tick after MarkBedsDirty.
            if (bedT <= 0f || bedsDirty)
            {
                bedT = 60f;
                bedsDirty = false;
                RefreshBeds();
            }
            moodT -= dt;
            if (moodT <= 0f)
            {
                // The overshoot counts as elapsed time: if moodT went from 0.01 to -0.03, step is
                // 2.03 s, so the lowT totals track real time.
                float step = 2f - moodT;              // temps écoulé depuis la dernière fois
                moodT = 2f;
                // Backwards again because a citizen who leaves is removed in place; those who stay
                // get a fresh goal from UpdateGoal.
                for (int i = d.citizens.Count - 1; i >= 0; i--)
                {
                    Citizen c = d.citizens[i];
                    if (UpdateMood(c, step)) // assez longtemps malheureux : il part
                    {
                        d.left++;
                        if (c.mob != null) g.mobs.Discard(c.mob);
                        g.Say("Colonie", Loc.F("{0} quitte la colonie : trop malheureux.", c.name));
                        d.citizens.RemoveAt(i);
                    }
                    else UpdateGoal(c);
                }
            }

            // The arrival timer always rearms, even when the player is away, so arrivals happen at
            // most once per 40–75 s window and only when near.
            d.arriveT -= dt;
            if (d.arriveT <= 0f)
            {
                // Float Random.Range is inclusive at both ends: 40 to 75 seconds.
                d.arriveT = UnityEngine.Random.Range(40f, 75f);
                if (near) TryArrive();
            }
            TickJobs(dt);
            TickRaid(dt, near);
        }

        /// <summary>
        /// True if any citizen other than except holds bed cell b; passing the citizen being
        /// assigned lets it keep or re-pick its own bed.
        /// </summary>
        bool BedTaken(Vector3Int b, Citizen except)
        {
            foreach (Citizen c in d.citizens)
                if (c != except && c.hasBed && c.bx == b.x && c.by == b.y && c.bz == b.z) return true;
            return false;
        }

        // Recense les lits chargés dans la zone et attribue les libres aux
        // citoyens qui n'en ont pas (celui dont le logement a disparu aussi).
        public void RefreshBeds()
        {
            // The list is emptied before the hall check, so a colony without a hall reports zero
            // beds.
            beds.Clear();
            if (!d.hasHall || world == null) return;
            // Chunk window covering the square around the hall; e.g. hx = 100 gives chunks 3 (60
            // >> 4) to 8 (140 >> 4).
            int cx0 = (d.hx - Radius) >> 4, cx1 = (d.hx + Radius) >> 4;
            int cz0 = (d.hz - Radius) >> 4, cz1 = (d.hz + Radius) >> 4;
            long r2 = (long)Radius * Radius;
            for (int cz = cz0; cz <= cz1; cz++)
                for (int cx = cx0; cx <= cx1; cx++)
                {
                    Chunk ch = world.GetChunk(cx, cz);
                    if (ch == null) continue;
                    int hi = Mathf.Min(ch.maxY, 95);
                    int lo = Mathf.Max(1, d.hy - 24);
                    // Scans a vertical band of 24 blocks either side of the hall, clipped to 1..95
                    // and to the chunk's maxY. Blocks are read straight from chunk data, indexed
                    // (y*16+lz)*16+lx.
                    for (int y = lo; y <= Mathf.Min(hi, d.hy + 24); y++)
                        for (int lz = 0; lz < 16; lz++)
                            for (int lx = 0; lx < 16; lx++)
                                if ((B)ch.data[(y * 16 + lz) * 16 + lx] == B.Bed)
                                {
                                    int gx = cx * 16 + lx, gz = cz * 16 + lz;
                                    // Inclusion is by horizontal circle only; the squared distance
                                    // is in long so large coordinates cannot overflow.
                                    long ddx = gx - d.hx, ddz = gz - d.hz;
                                    if (ddx * ddx + ddz * ddz > r2) continue;
                                    beds.Add(new Vector3Int(gx, y, gz));
                                }
                }
            // Ordre déterministe : les lits les plus proches de l'hôtel de ville d'abord.
            beds.Sort((a, b) =>
            {
                // Sorting uses the full 3D squared distance, so a bed directly below the hall
                // ranks before one at the same flat distance higher up.
                long da = (long)(a.x - d.hx) * (a.x - d.hx) + (long)(a.z - d.hz) * (a.z - d.hz) +
                          (long)(a.y - d.hy) * (a.y - d.hy);
                long db = (long)(b.x - d.hx) * (b.x - d.hx) + (long)(b.z - d.hz) * (b.z - d.hz) +
                          (long)(b.y - d.hy) * (b.y - d.hy);
                return da.CompareTo(db);
            });
            // Citizens are served in list order, so earlier arrivals get the nearer free beds.
            foreach (Citizen c in d.citizens)
            {
                // A bed is revoked only when its chunk is loaded and the block is no longer a bed;
                // a bed in an unloaded chunk is kept.
                if (c.hasBed && world.GetChunk(c.bx >> 4, c.bz >> 4) != null &&
                    world.GetBlock(c.bx, c.by, c.bz) != B.Bed) c.hasBed = false;
                if (c.hasBed) continue;
                // Takes the first bed in sorted order that no other citizen holds, i.e. the
                // nearest free one.
                foreach (Vector3Int b in beds)
                    if (!BedTaken(b, c)) { c.hasBed = true; c.bx = b.x; c.by = b.y; c.bz = b.z; break; }
            }
        }

        // Retourne true si le citoyen part (trop malheureux depuis trop longtemps).
        bool UpdateMood(Citizen c, float dt)
        {
            Game g = Game.I;
            // Mood is judged at the bed if there is one, otherwise at the body, otherwise at the
            // hall centre.
            Vector3 p = c.hasBed ? new Vector3(c.bx + 0.5f, c.by + 1f, c.bz + 0.5f)
                      : (c.mob != null ? c.mob.pos : HallCenter);
            c.housing = c.hasBed ? 10f : 2f;
            // Light counts as good if TorchNear finds a torch within 9 of that point.
            c.light = world.TorchNear(p, 9f) ? 10f : 4f;
            bool danger = false;
            // Danger is any living non-passive mob within 22 blocks horizontally of the body; a
            // citizen without a body is never in danger.
            if (c.mob != null)
                foreach (Mob m in g.mobs.mobs)
                {
                    if (m.dead || m.Passive) continue;
                    float mdx = m.pos.x - c.mob.pos.x, mdz = m.pos.z - c.mob.pos.z;
                    if (mdx * mdx + mdz * mdz < 22f * 22f) { danger = true; break; }
                }
            // hurtT is only counted down here; while it is above 0 safety drops to its lowest
            // value, 1.
            c.hurtT = Mathf.Max(0f, c.hurtT - dt);
            c.safety = c.hurtT > 0f ? 1f : (danger ? 3f : 10f);
            // Mean of the three scores, rounded to one decimal: bed, no torch, monster near gives
            // (10+4+3)/3 = 5.67, shown as 5.7.
            c.mood = Mathf.Round((c.housing + c.light + c.safety) / 3f * 10f) / 10f;

            // Mood stays under 3.5 only when there is no bed, no torch nearby and either danger
            // (3.0) or a recent hurt (2.3); every other mix scores at least 4.3. Good moods drain
            // lowT at twice the rate it builds up.
            if (c.mood < 3.5f) c.lowT += dt; else c.lowT = Mathf.Max(0f, c.lowT - dt * 2f);
            // Leaves after more than 180 s of accumulated low mood; Tick calls this every ~2 s
            // with the elapsed step.
            return c.lowT > 180f;       // ~3 min : bien long, faut le vouloir
        }

        void UpdateGoal(Citizen c)
        {
            Mob m = c.mob;
            if (m == null) return;

            // At night a citizen with a bed is sent to it and flagged to sleep; this applies to
            // workers too, so night comes before work.
            if (Game.I.Daylight < 0.55f && c.hasBed)     // la nuit, on rentre se coucher
            {
                m.goal = new Vector3(c.bx + 0.5f, c.by + 1.02f, c.bz + 0.5f);
                m.hasGoal = true;
                m.goalSleep = true;
                return;
            }
            // Workers only drop a leftover sleep goal; their other goals belong to the work tick.
            if (c.job >= 0)
            {
                // Il travaille : c'est le tick de travail qui lui donne ses objectifs.
                if (m.goalSleep) { m.hasGoal = false; m.goalSleep = false; m.asleep = false; }
                return;
            }
            // An idle citizen loses any goal it had, including a sleep goal left from the night.
            if (m.hasGoal)
            {
                m.hasGoal = false;
                m.goalSleep = false;
                m.asleep = false;
            }
        }


        // ------------------------------------------------------------------ Raids
        readonly List<Mob> raiders = new List<Mob>();
        /// <summary>
        /// raidOn marks an active raid; raidAge is its elapsed time, used by the end conditions in
        /// TickRaid.
        /// </summary>
        bool raidOn;
        float raidAge;
        /// <summary>
        /// raidDiedAtStart snapshots d.died so EndRaid can count deaths during the raid; raidSize
        /// is the spawned count, used for the reward.
        /// </summary>
        int raidDiedAtStart, raidSize;

        public bool RaidOn { get { return raidOn; } }
        /// <summary>
        /// Counts raiders still alive and still in the mob list, so despawned or unloaded raiders
        /// count as gone.
        /// </summary>
        public int RaidersLeft
        {
            get
            {
                int n = 0;
                foreach (Mob m in raiders) if (m != null && !m.dead && Game.I.mobs.mobs.Contains(m)) n++;
                return n;
            }
        }
        public int RaidsWon { get { return d.raidsWon; } }

        /// <summary>
        /// 2 + half the citizens + 2 per difficulty level, clamped to 4..12; e.g. 6 citizens on
        /// difficulty 2 gives 2+3+4 = 9, and 3 citizens on difficulty 1 gives 5, which is then used
        /// as is.
        /// </summary>
        int WantedRaidSize()
        {
            return Mathf.Clamp(2 + d.citizens.Count / 2 + Game.I.Difficulty * 2, 4, 12);
        }

        void TickRaid(float dt, bool near)
        {
            Game g = Game.I;
            if (raidOn)
            {
                raidAge += dt;
                int left = RaidersLeft;
                // Daylight above 0.8 counts as dawn for ending a raid.
                bool dawn = g.Daylight > 0.8f;           // ils fuient au jour levé
                // A raid ends when all raiders are gone after 6 s, at dawn after 20 s, or after 15
                // s with the player out of range.
                if (left == 0 && raidAge > 6f || dawn && raidAge > 20f || (!near && raidAge > 15f))
                    EndRaid();
                return;
            }
            // The cooldown keeps running below zero, so a raid starts on the first tick when every
            // condition below holds.
            d.raidCd -= dt;
            if (d.raidCd > 0f) return;
            // Raids need the player near, a nonzero difficulty, survival mode, at least 3
            // citizens, darkness (Daylight at most 0.45) and no intro running.
            if (!near || g.Difficulty == 0 || !g.survival || d.citizens.Count < 3 ||
                g.Daylight > 0.45f || g.IntroOn) return;        // la nuit, pas dès l'accueil
            StartRaid(WantedRaidSize());
        }

        // Pioche des spawns sur l'anneau autour de l'hôtel de ville. Retourne le
        // nombre de raiders (0 si aucun endroit trouvé ou raid déjà en cours).
        public int StartRaid(int n)
        {
            if (!d.hasHall || raidOn) return 0;
            Game g = Game.I;
            raiders.Clear();
            Vector3 h = HallCenter;
            // Up to 3 tries per wanted raider. Slots are spread evenly around the ring by the
            // current raider count, so a failed try retries the same slot with new jitter.
            for (int tries = 0; tries < n * 3 && raiders.Count < n; tries++)
            {
                // The angle fraction is count/n of a full turn, ±0.04 turn of jitter, plus 0.3
                // rad; e.g. with n = 4 the second raider is aimed near a quarter turn.
                float ang = (raiders.Count / (float)n + UnityEngine.Random.Range(-0.04f, 0.04f)) * Mathf.PI * 2f + 0.3f;
                float dist = UnityEngine.Random.Range(32f, 40f);
                int x = Mathf.FloorToInt(h.x + Mathf.Cos(ang) * dist);
                int z = Mathf.FloorToInt(h.z + Mathf.Sin(ang) * dist);
                Chunk ch = world.GetChunk(x >> 4, z >> 4);
                if (ch == null || !ch.meshed) continue;
                // Scans down from 12 above the hall to just above max(2, hy-30), taking the first
                // solid block in the column.
                for (int y = d.hy + 12; y > Mathf.Max(2, d.hy - 30); y--)
                    if (Solid(x, y, z))
                    {
                        // If that ground has no two-block headroom or has water on top, the whole
                        // column is given up and another try is made.
                        if (Solid(x, y + 1, z) || Solid(x, y + 2, z) || Blocks.IsWater(world.GetBlock(x, y + 1, z))) break;
                        Mob m = g.mobs.Create(MobKind.Zombie, new Vector3(x + 0.5f, y + 1.02f, z + 0.5f), 0);
                        m.raider = true;
                        m.raidGoal = h;                             // marche sur l'hôtel de ville
                        m.yaw = Mathf.Atan2(h.x - m.pos.x, h.z - m.pos.z) * Mathf.Rad2Deg;
                        raiders.Add(m);
                        break;
                    }
            }
            // With no spawn at all the raid does not start and is retried after 60 s, not after
            // the long cooldown.
            if (raiders.Count == 0) { d.raidCd = 60f; return 0; }    // on retentera plus tard
            raidOn = true;
            raidAge = 0f;
            raidSize = raiders.Count;
            raidDiedAtStart = d.died;
            // Next raid in 9 to 16 minutes of colony ticks; the countdown runs only while Tick
            // runs.
            d.raidCd = UnityEngine.Random.Range(540f, 960f);
            g.Say("Alerte !", Loc.F("Un raid approche : {0} monstres marchent sur la colonie. Des torches, vite !", raiders.Count));
            g.audio.Play2D("raid", 1f, 1f);
            return raiders.Count;
        }

        void EndRaid()
        {
            raidOn = false;
            Game g = Game.I;
            // Deaths since the raid began, from the d.died snapshot; Tick adds to d.died for every
            // citizen death, whether or not a raider caused it.
            int lost = d.died - raidDiedAtStart;
            // A win needs no losses, a surviving citizen, and either every raider gone or
            // daylight. A raid ended by the player walking away with raiders left at night gives
            // neither message.
            if (lost <= 0 && d.citizens.Count > 0 && (RaidersLeft == 0 || g.Daylight > 0.8f))
            {
                d.raidsWon++;
                g.Say("Colonie", "La colonie a repoussé l'attaque !");
                Vector3 drop = HallCenter + Vector3.up * 1.2f;
                // Reward grows with raid size by integer division: 9 raiders give 1 + 2 = 3 gold
                // ingots.
                g.drops.Spawn(ItemStack.Make(ItemId.GoldIngot, 1 + raidSize / 4), drop,
                    new Vector3(0.6f, 3f, 0.4f), 0.5f);
                // A won raid wipes every citizen's accumulated unhappiness.
                foreach (Citizen c in d.citizens) c.lowT = 0f;
                g.audio.Play("ding", HallCenter, 0.8f, 0.9f);
            }
            else if (lost > 0)
                g.Say("Colonie", Loc.F("L'attaque est repoussée, mais {0} citoyen(s) y ont laissé la vie.", lost));
            // Only the tracking list is cleared; any raider mobs still alive are not removed here.
            raiders.Clear();
        }

        // Door AI : mobs and citizens walking into a door open it, then close it
        // again once they are past and nobody stands in the doorway for a while.
        readonly List<OpenedDoor> opened = new List<OpenedDoor>();

        /// <summary>
        /// A door this class opened, its lower cell and a countdown in seconds before trying to
        /// close it.
        /// </summary>
        class OpenedDoor { public Vector3Int cell; public float t; }

        /// <summary>
        /// Probes two points 0.55 and 1.0 blocks ahead at foot height. It stops at the first closed
        /// door, whether or not the toggle works. A direction with almost no horizontal part is
        /// ignored.
        /// </summary>
        public void OpenDoorAhead(Mob m, Vector3 dir)
        {
            dir.y = 0f;
            if (dir.sqrMagnitude < 0.01f) return;
            dir.Normalize();
            for (int step = 0; step < 2; step++)
            {
                Vector3 look = m.pos + dir * (0.55f + step * 0.45f);
                int x = Mathf.FloorToInt(look.x), z = Mathf.FloorToInt(look.z);
                int y = Mathf.FloorToInt(m.pos.y + 0.2f);
                B b = world.GetBlock(x, y, z);
                if (!Blocks.IsDoor(b) || Blocks.DoorOpen(b)) continue;
                // Doors are handled by their lower cell, so hitting the upper half is shifted one
                // block down.
                Vector3Int lower = Blocks.DoorUpper(b) ? new Vector3Int(x, y - 1, z) : new Vector3Int(x, y, z);
                // Only doors that actually toggled are recorded, so TickDoors never closes a door
                // it did not open.
                if (Game.I.ToggleDoor(lower)) opened.Add(new OpenedDoor { cell = lower, t = 3f });
                return;
            }
        }

        /// <summary>
        /// Runs the countdowns on opened doors and closes each one when it expires and nobody
        /// stands in the doorway.
        /// </summary>
        void TickDoors(float dt)
        {
            for (int i = opened.Count - 1; i >= 0; i--)
            {
                OpenedDoor f = opened[i];
                f.t -= dt;
                if (f.t > 0f) continue;
                B b = world.GetBlock(f.cell.x, f.cell.y, f.cell.z);
                // A record whose block is no longer a door, or was already closed by someone else,
                // is dropped without toggling.
                if (!Blocks.IsDoor(b) || !Blocks.DoorOpen(b)) { opened.RemoveAt(i); continue; }
                // Keep it open while anything still stands in the doorway.
                float cx = f.cell.x + 0.5f, cz = f.cell.z + 0.5f;
                bool busy = false;
                // A living mob within 1.7 blocks of the door centre and at a height from 1.5 below
                // to 2 above its lower cell keeps it open.
                foreach (Mob m in Game.I.mobs.mobs)
                    if (!m.dead && (m.pos.x - cx) * (m.pos.x - cx) + (m.pos.z - cz) * (m.pos.z - cz) < 1.7f * 1.7f
                        && m.pos.y > f.cell.y - 1.5f && m.pos.y < f.cell.y + 2f) { busy = true; break; }
                // The player holds it open within a tighter 1.5 blocks and 2 blocks of height.
                if (!busy && (player.pos.x - cx) * (player.pos.x - cx) + (player.pos.z - cz) * (player.pos.z - cz) < 1.5f * 1.5f
                    && Mathf.Abs(player.pos.y - f.cell.y) < 2f) busy = true;
                // While busy the door is checked again every second instead of every 3.
                if (busy) { f.t = 1f; continue; }
                Game.I.ToggleDoor(f.cell);
                opened.RemoveAt(i);
            }
        }

        void TryArrive()
        {
            if (d.citizens.Count >= MaxCitizens) return;
            // Rescans first so the free-bed count is current; arrivals need a free bed.
            RefreshBeds();
            if (FreeBeds <= 0) return;
            // The first citizen always comes; later ones need an average mood of at least 4.
            if (d.citizens.Count > 0 && AverageMood < 4f) return;   // personne ne vient d'un endroit triste
            Citizen c = NewCitizen();
            d.citizens.Add(c);
            d.arrived++;
            // Second scan hands the newcomer its bed before its body spawns, so UpdateGoal can
            // already send it there at night.
            RefreshBeds();                                           // lui attribue son lit
            SpawnBody(c);
            Game g = Game.I;
            g.Say("Colonie", Loc.F("Nouveau citoyen : {0} s'installe dans la colonie.", c.name));
            g.audio.Play("villager", HallCenter + Vector3.up * 1.5f, 0.8f, 1f);
        }

        // Arrivée immédiate d'un citoyen, sans attendre le délai ni l'humeur.
        public Citizen ArriveNow()
        {
            // Same as TryArrive except that it ignores the arrival timer, the mood, the player's
            // distance and the messages. It returns null with no hall, a full colony or no free
            // bed.
            if (!d.hasHall || d.citizens.Count >= MaxCitizens) return null;
            RefreshBeds();
            if (FreeBeds <= 0) return null;
            Citizen c = NewCitizen();
            d.citizens.Add(c);
            d.arrived++;
            RefreshBeds();
            SpawnBody(c);
            return c;
        }

        Citizen NewCitizen()
        {
            // Names already in use, so a new citizen is not given one of them.
            HashSet<string> taken = new HashSet<string>();
            foreach (Citizen c in d.citizens) taken.Add(c.name);
            string n = null;
            // Thirty random draws for an unused name; with all 40 names taken it falls back below.
            for (int i = 0; i < 30 && n == null; i++)
            {
                string c = Names[UnityEngine.Random.Range(0, Names.Length)];
                if (!taken.Contains(c)) n = c;
            }
            // Fallback adds the future id, e.g. "Rose 41", so the name differs from the existing
            // Rose.
            if (n == null) n = Names[UnityEngine.Random.Range(0, Names.Length)] + " " + d.nextId;
            // The id counter only grows, so ids are never reused. The int Random.Range excludes
            // its upper bound, so style is 0 to 3.
            return new Citizen { id = d.nextId++, name = n, style = UnityEngine.Random.Range(0, 4) };
        }

        bool Solid(int x, int y, int z)
        {
            return Blocks.IsSolid(world.GetBlock(x, y, z));
        }

        /// <summary>
        /// Up to 30 random points 2.5–6 blocks from the hall. In each column it scans from hy+3
        /// down to max(1, hy-6) for ground with two free cells and no water above, and returns the
        /// feet position just above it.
        /// </summary>
        bool FindSpot(out Vector3 p)
        {
            for (int i = 0; i < 30; i++)
            {
                float ang = UnityEngine.Random.value * Mathf.PI * 2f;
                float dist = UnityEngine.Random.Range(2.5f, 6f);
                int x = Mathf.FloorToInt(d.hx + 0.5f + Mathf.Cos(ang) * dist);
                int z = Mathf.FloorToInt(d.hz + 0.5f + Mathf.Sin(ang) * dist);
                Chunk ch = world.GetChunk(x >> 4, z >> 4);
                if (ch == null || !ch.meshed) continue;
                // The first matching height from the top wins, so the spot is on top of any
                // overhang in range.
                for (int y = d.hy + 3; y >= Mathf.Max(1, d.hy - 6); y--)
                    if (Solid(x, y, z) && !Solid(x, y + 1, z) && !Solid(x, y + 2, z) &&
                        !Blocks.IsWater(world.GetBlock(x, y + 1, z)))
                    { p = new Vector3(x + 0.5f, y + 1.02f, z + 0.5f); return true; }
            }
            p = Vector3.zero;
            return false;
        }

        void SpawnBody(Citizen c)
        {
            Game g = Game.I;
            Vector3 p;
            // A stored height above 0.5 counts as a saved position; otherwise a fresh spot near
            // the hall is searched.
            if (c.y > 0.5f) p = new Vector3(c.x, c.y, c.z);            // dernière position (sauvegarde)
            else if (!FindSpot(out p)) return;
            Chunk ch = world.GetChunk(Mathf.FloorToInt(p.x) >> 4, Mathf.FloorToInt(p.z) >> 4);
            // No body is made into an unmeshed chunk; the citizen stays bodiless and Tick retries.
            if (ch == null || !ch.meshed) return;
            // The variant passed is style + 1, so 1 to 4.
            Mob m = g.mobs.Create(MobKind.Villager, p, c.style + 1);
            m.citizen = c;
            m.home = HallCenter;
            m.hasHome = true;
            m.yaw = UnityEngine.Random.value * 360f;
            // Lifts the body up to 6 blocks until it no longer collides, for positions now inside
            // newly placed blocks.
            for (int t = 0; t < 6 && Phys.Collides(world, m.pos, m.halfW, m.height); t++) m.pos.y += 1f;
            c.mob = m;
            // Sets its first goal at once, e.g. the bed at night, instead of waiting for the next
            // 2 s mood pass.
            UpdateGoal(c);
        }

        // Clic droit sur un citoyen : une réplique qui reflète son humeur.
        public void Talk(Mob m)
        {
            // Mobs that are not citizens are ignored.
            Citizen c = m.citizen;
            if (c == null) return;
            string line;
            // The first matching worry wins: no bed, then danger, then darkness, then contentment
            // at mood 8 or more.
            if (!c.hasBed) line = "Je n'ai pas de lit… Posez-en un près de l'hôtel de ville.";
            else if (c.safety < 5f) line = "J'ai peur, il y a des monstres par ici !";
            else if (c.light < 5f) line = "Il fait sombre autour de mon lit. Des torches, peut-être ?";
            else if (c.mood >= 8f) line = "Tout va bien ici, merci de veiller sur nous !";
            else line = "On fait aller. Merci de veiller sur nous.";
            // An employed citizen with a bed and a mood of at least 5 talks about the job instead.
            if (c.job >= 0 && c.mood >= 5f && c.hasBed)
                line = Loc.F("Je suis {0}, la colonie compte sur moi !", JobName(c.job).ToLowerInvariant());
            Game.I.Say(c.name, line);
            Game.I.audio.Play("villager", m.pos + Vector3.up * 1.5f, 0.8f, 1f);
        }

        // --- L'écran de la colonie ---

        public const string PriorityTitle = "Développement prioritaire";
        public const string PriorityText = "Ce système est développé en priorité, mise à jour après mise à jour.\n\nDéjà là : hôtel de ville, citoyens, lits, humeur, raids, réserve commune et cinq métiers avec leurs huttes (bûcheron, fermier, mineur, boulanger, garde).\n\nÀ venir : nourriture et bonheur, hôtel de ville évolutif, constructeur, plus de métiers.";

        /// <summary>
        /// Normalizes the name typed in Draw: blank becomes the first place name, then surrounding
        /// spaces are trimmed.
        /// </summary>
        public void CloseEdit()
        {
            if (string.IsNullOrWhiteSpace(d.name)) d.name = Places[0];
            d.name = d.name.Trim();
        }

        static Color MoodColor(float v)
        {
            // Green from 7, amber from 4, red below.
            return v >= 7f ? new Color(0.36f, 0.78f, 0.45f) : v >= 4f ? new Color(0.95f, 0.7f, 0.2f) : new Color(0.9f, 0.3f, 0.25f);
        }

        void Bar(Rect r, float v)
        {
            Texture2D wt = Texture2D.whiteTexture;
            GUI.color = new Color(0f, 0f, 0f, 0.55f);
            GUI.DrawTexture(r, wt);
            GUI.color = MoodColor(v);
            // Fill is proportional to v out of 10 inside a 1-pixel border; v = 5 on a 76-wide bar
            // fills 37 pixels.
            GUI.DrawTexture(new Rect(r.x + 1, r.y + 1, (r.width - 2) * Mathf.Clamp01(v / 10f), r.height - 2), wt);
            GUI.color = Color.white;
        }

        public void Draw(float sw, float sh)
        {
            // Same lazy style setup as DrawHut; whichever screen opens first builds them.
            if (wrap == null)
            {
                wrap = new GUIStyle(Ui.small) { wordWrap = true, alignment = TextAnchor.UpperLeft };
                wrapGold = new GUIStyle(Ui.label) { wordWrap = true, fontSize = 20 };
                wrapGold.normal.textColor = Ui.Gold;
                cell = new GUIStyle(Ui.small) { alignment = TextAnchor.MiddleCenter };
            }
            Texture2D wt = Texture2D.whiteTexture;
            Ui.DimScreen(sw, sh, 0.55f);
            // Fixed 880×580 panel centred on screen, with its top kept at least 10 px down on
            // short screens.
            Rect p = new Rect((sw - 880f) / 2f, Mathf.Max(10, (sh - 580f) / 2f), 880f, 580f);
            Ui.Panel(p);

            Ui.ShadowedColor(new Rect(p.x + 24, p.y + 12, 400f, 26f), "Hôtel de ville", Ui.small, Ui.Dim);
            GUI.SetNextControlName("colonyName");
            // Edits the record's name live, capped at 24 characters; CloseEdit cleans it
            // afterwards.
            d.name = GUI.TextField(new Rect(p.x + 24, p.y + 40, 380f, 36f), d.name ?? "", 24, Ui.field);
            Ui.Shadowed(new Rect(p.x + 24, p.y + 84, 520f, 26f),
                Loc.F("{0} citoyens sur {1} lits  ·  humeur moyenne {2}/10",
                    d.citizens.Count, beds.Count, d.citizens.Count == 0 ? "–" : AverageMood.ToString("0.0")), Ui.small);
            Ui.Shadowed(new Rect(p.x + 24, p.y + 108, 520f, 24f), Loc.F("Zone de la colonie : {0} blocs autour de l'hôtel de ville", Radius), Ui.small);
            if (raidOn)
                Ui.ShadowedColor(new Rect(p.x + 24, p.y + 126, 520f, 24f), Loc.F("⚠ Raid en cours : {0} monstres", RaidersLeft), Ui.small, Ui.Bad);
            else
                Ui.ShadowedColor(new Rect(p.x + 24, p.y + 126, 520f, 24f), Loc.F("Raids repoussés : {0}", d.raidsWon), Ui.small, Ui.Muted);

            // La liste des citoyens, en colonne de gauche.
            Rect box = new Rect(p.x + 24, p.y + 156, 520f, 324f);
            GUI.color = new Color(0f, 0f, 0f, 0.35f);
            GUI.DrawTexture(box, wt);
            GUI.color = Color.white;
            float rh = 46f;
            Ui.ShadowedColor(new Rect(box.x + 10, box.y + 4, 150f, 24f), "Citoyen", Ui.small, Ui.Dim);
            Ui.ShadowedColor(new Rect(box.x + 170, box.y + 4, 100f, 24f), "Logement", cell, Ui.Dim);
            Ui.ShadowedColor(new Rect(box.x + 270, box.y + 4, 100f, 24f), "Lumière", cell, Ui.Dim);
            Ui.ShadowedColor(new Rect(box.x + 370, box.y + 4, 100f, 24f), "Sécurité", cell, Ui.Dim);
            Rect view = new Rect(box.x, box.y + 30, box.width, box.height - 34);
            if (d.citizens.Count == 0)
            {
                GUIStyle gs = new GUIStyle(wrap) { alignment = TextAnchor.MiddleCenter };
                Ui.Shadowed(new Rect(view.x + 20, view.y + 40f, view.width - 40f, 120f),
                    beds.Count == 0
                        ? "Aucun citoyen pour l'instant. Posez un lit à moins de 40 blocs de l'hôtel de ville : un premier habitant arrivera."
                        : "Un citoyen va bientôt arriver : il y a un lit libre.", gs);
            }
            else
            {
                // Scroll content is 46 px per citizen, 18 px narrower to leave room for the
                // scrollbar.
                scroll = GUI.BeginScrollView(view, scroll, new Rect(0, 0, view.width - 18f, d.citizens.Count * rh));
                for (int i = 0; i < d.citizens.Count; i++)
                {
                    Citizen c = d.citizens[i];
                    float y = i * rh;
                    if (i % 2 == 0)
                    {
                        GUI.color = new Color(1f, 1f, 1f, 0.05f);
                        GUI.DrawTexture(new Rect(0, y, view.width - 18f, rh), wt);
                        GUI.color = Color.white;
                    }
                    string asleep = (c.mob != null && c.mob.asleep) ? "  (dort)" : "";
                    Ui.Shadowed(new Rect(10, y + 3, 170f, 22f), c.name + Loc.T(asleep), Ui.small);
                    Ui.ShadowedColor(new Rect(10, y + 23, 160f, 20f),
                        Loc.F("humeur {0}/10", c.mood.ToString("0.0")), wrap, MoodColor(c.mood));
                    Bar(new Rect(180, y + 16, 76f, 14f), c.housing);
                    Bar(new Rect(280, y + 16, 76f, 14f), c.light);
                    Bar(new Rect(380, y + 16, 76f, 14f), c.safety);
                }
                GUI.EndScrollView();
            }

            // La réserve de la colonie : ce que les huttes y déposent.
            Rect side = new Rect(p.x + 568f, p.y + 24f, 288f, 456f);
            Rect store = new Rect(side.x, side.y, side.width, 236f);
            Ui.Box(store, Ui.card);
            Ui.ShadowedColor(new Rect(store.x + 14f, store.y + 8f, store.width - 28f, 24f),
                "Réserve de la colonie", Ui.small, Ui.Dim);
            if (countStyle == null)
                countStyle = new GUIStyle(Ui.small) { fontSize = 13, fontStyle = FontStyle.Bold, alignment = TextAnchor.LowerRight };
            // At most 18 kinds are shown, in 3 rows of 6 cells 46 px apart; the remainder is
            // counted below.
            for (int i = 0; i < d.store.Count && i < 18; i++)
            {
                Rect slot = new Rect(store.x + 14f + (i % 6) * 46f, store.y + 36f + (i / 6) * 46f, 40f, 40f);
                Ui.Box(slot, Ui.slot);
                // A record with an unknown item id still gets its slot box but no icon.
                if (Items.Info((ItemId)d.store[i].id) != null)
                    InventoryUI.DrawStack(slot, ItemStack.Make((ItemId)d.store[i].id, d.store[i].n), world.Atlas, countStyle, true);
            }
            if (d.store.Count == 0)
                Ui.Shadowed(new Rect(store.x + 14f, store.y + 56f, store.width - 28f, 90f),
                    "Vide : les métiers y déposent le fruit de leur travail.", wrap);
            if (d.store.Count > 18)
                Ui.ShadowedColor(new Rect(store.x + 14f, store.y + 36f + 138f, store.width - 28f, 20f),
                    Loc.F("… et {0} autres sortes", d.store.Count - 18), Ui.small, Ui.Muted);
            // Disabled while the store is empty.
            if (Ui.Button(new Rect(store.x + 14f, store.yMax - 50f, store.width - 28f, 38f),
                    "Tout récupérer", d.store.Count > 0, 16, true))
                TakeAllToPlayer();

            // Un cartouche ambré : ce qui est en chantier.
            Rect pri = new Rect(side.x, side.y + 248f, side.width, side.height - 248f);
            GUI.color = new Color(1f, 0.82f, 0.28f, 0.12f);
            GUI.DrawTexture(pri, wt);
            GUI.color = new Color(1f, 0.82f, 0.28f, 0.8f);
            GUI.DrawTexture(new Rect(pri.x, pri.y, 4f, pri.height), wt);
            GUI.color = Color.white;
            Ui.Shadowed(new Rect(pri.x + 16f, pri.y + 6f, pri.width - 28f, 30f), PriorityTitle,
                new GUIStyle(wrapGold) { fontSize = 17 });
            Ui.Shadowed(new Rect(pri.x + 16f, pri.y + 36f, pri.width - 28f, pri.height - 40f), PriorityText,
                new GUIStyle(wrap) { fontSize = 13 });

            Ui.Shadowed(new Rect(p.x + 24, p.y + 494, 640f, 40f), Loc.F("Chaque lit à moins de {0} blocs accueille un citoyen. Éclairez avec des torches et tenez les monstres à l'écart pour garder les habitants heureux.", Radius), wrap);

            if (Ui.Button(new Rect(p.xMax - 190, p.yMax - 62f, 166f, 44f), "Fermer", true, 20, false))
                Game.I.CloseColony();
        }


        // ------------------------------------------------------------------ Métiers
        //
        // Cinq huttes de travail. Le joueur les pose près de l'hôtel de ville,
        // chaque hutte a un écran pour choisir son travailleur parmi les
        // citoyens, puis s'améliore au niveau 2 ou 3 (en survie, les matériaux
        // sont pris dans l'inventaire du joueur). Le travail avance par pas de
        // 0,25 s, et seulement de jour : la nuit, les citoyens dorment.
        public const int MaxHutLevel = 3;
        /// <summary>
        /// Search radii in blocks for the lumberjack and the farmer, compared as squared horizontal
        /// distances.
        /// </summary>
        const float TreeRadius = 28f;
        const float CropRadius = 26f;
        const float WorkStep = 0.25f;

        // Vitesse du travail par niveau (niveaux 1 à 3).
        static readonly float[] LevelSpeed = { 1f, 1.4f, 2f };

        /// <summary>
        /// workT paces job steps of WorkStep; assignT runs AutoAssign every 5 s.
        /// </summary>
        float workT, assignT;
        /// <summary>
        /// The hut whose screen is open; null means closed. It is cleared when that hut goes.
        /// </summary>
        Building hutSel;
        Vector2 hutScroll;

        public bool HutOpen { get { return hutSel != null; } }
        public List<Building> Buildings { get { return d.buildings; } }

        /// <summary>
        /// Job kind is the offset from the lumber hut block, so the five hut blocks must follow
        /// each other in that enum in JobNames order; kind 4 is the guard.
        /// </summary>
        public static int KindOf(B b) { return (byte)b - (byte)B.HutLumber; }
        /// <summary>
        /// Inverse of KindOf.
        /// </summary>
        public static B BlockOf(int kind) { return (B)((byte)B.HutLumber + kind); }

        public static readonly string[] JobNames = { "Bûcheron", "Fermier", "Mineur", "Boulanger", "Garde" };

        static readonly string[] JobHelp =
        {
            "Le bûcheron abat les arbres à moins de 28 blocs de sa hutte, puis ramasse le bois tombé, le range dans la réserve de la colonie et replante une pousse là où il a coupé.",
            "Le fermier récolte les cultures mûres à moins de 26 blocs de sa hutte et les replante. Les récoltes vont dans la réserve.",
            "Le mineur creuse une carrière de 5 sur 5 sous sa hutte, couche après couche, et range pierres et minerais. La carrière génère ses propres ressources : chaque bloc de pierre peut cacher du charbon et du fer, de l'or au niveau 2, du diamant au niveau 3.",
            "Le boulanger cuit du pain avec le blé de la réserve : 3 blé donnent 1 pain (2 au niveau 3).",
            "Le garde défend la colonie : il attaque les monstres près de l'hôtel de ville, de sa hutte ou de vous. Plus le niveau est haut, plus il frappe fort.",
        };

        static string JobName(int kind) { return Loc.T(JobNames[kind]); }

        // --- La réserve de la colonie : ce que les huttes déposent et que les citoyens prennent.

        public int StoreCount(ItemId id)
        {
            // Linear search through the store records; an absent item counts as 0.
            foreach (StoreRec r in d.store) if (r.id == (byte)id) return r.n;
            return 0;
        }

        public void Deposit(ItemId id, int n)
        {
            // Zero or negative amounts and item id 0 are ignored; otherwise amounts merge into one
            // record per item.
            if (n <= 0 || (byte)id == 0) return;
            foreach (StoreRec r in d.store) if (r.id == (byte)id) { r.n += n; return; }
            d.store.Add(new StoreRec { id = (byte)id, n = n });
        }

        /// <summary>
        /// All or nothing: returns false and takes nothing if the stock is short or missing; an
        /// emptied record is removed.
        /// </summary>
        public bool Withdraw(ItemId id, int n)
        {
            foreach (StoreRec r in d.store)
                if (r.id == (byte)id)
                {
                    if (r.n < n) return false;
                    r.n -= n;
                    if (r.n <= 0) d.store.Remove(r);
                    return true;
                }
            return false;
        }

        // Le joueur se sert dans la réserve ; ce qui ne tient pas dans son inventaire y reste.
        public int TakeAllToPlayer()
        {
            int moved = 0;
            Game g = Game.I;
            // Iterates a copy because records are removed inside the loop.
            foreach (StoreRec r in d.store.ToArray())
            {
                if (Items.Info((ItemId)(byte)r.id) == null) continue;
                // Add returns what did not fit; that remainder stays in the store and only the
                // difference counts as moved.
                int left = player.inv.Add((ItemId)(byte)r.id, r.n);
                moved += r.n - left;
                if (left > 0) r.n = left; else d.store.Remove(r);
            }
            if (moved > 0) g.audio.Play2D("pickup", 0.7f, 1f);
            return moved;
        }

        // --- Les huttes : posées par le joueur, reliées à la colonie par leur position.

        public Building HutAt(Vector3Int cell)
        {
            // Huts are found by exact cell; at most one per cell because OnHutPlaced refuses
            // duplicates.
            foreach (Building b in d.buildings)
                if (b.x == cell.x && b.y == cell.y && b.z == cell.z) return b;
            return null;
        }

        // Vérifie qu'une hutte peut se poser ici (hôte seulement, près de l'hôtel de ville).
        public bool CanPlaceHut(B b, Vector3Int cell)
        {
            Game g = Game.I;
            if (NetManager.IsClient) { g.Say("Colonie", "Seul l'hôte gère la colonie."); return false; }
            if (g.CurrentDimension != 0 || !d.hasHall ||
                world.GetBlock(d.hx, d.hy, d.hz) != B.TownHall)
            { g.Say("Colonie", "Une hutte de travail se pose dans le monde normal, près de l'hôtel de ville : fondez d'abord la colonie."); return false; }
            // Same horizontal circle as for beds, in floats; e.g. 30 and 30 blocks off gives 1800
            // ≤ 1600? no, so it is refused.
            float dx = cell.x - d.hx, dz = cell.z - d.hz;
            if (dx * dx + dz * dz > Radius * (float)Radius)
            { g.Say("Colonie", Loc.F("Trop loin de l'hôtel de ville : une hutte se pose à moins de {0} blocs.", Radius)); return false; }
            return true;
        }

        public void OnHutPlaced(B b, Vector3Int cell)
        {
            // A duplicate notice for an occupied cell, or a hut placed with no colony, is ignored.
            if (!d.hasHall || HutAt(cell) != null) return;
            Building h = new Building { kind = KindOf(b), x = cell.x, y = cell.y, z = cell.z };
            d.buildings.Add(h);
            Game.I.Say("Colonie", Loc.F("{0} : hutte posée. Un citoyen sans emploi en prendra la charge.", JobName(h.kind)));
            AutoAssign();
        }

        public void OnHutBroken(Vector3Int cell)
        {
            Building h = HutAt(cell);
            if (h == null) return;
            ReleaseWorker(h);
            d.buildings.Remove(h);
            if (hutSel == h) hutSel = null;
            Game.I.Say("Colonie", Loc.F("La hutte de {0} est détruite.", JobName(h.kind).ToLowerInvariant()));
        }

        void ReleaseWorker(Building bd)
        {
            // Resets the hut to stage 0 and clears the worker's job, guard level and goals; the
            // hut itself stays.
            Citizen c = CitizenById(bd.workerId);
            bd.workerId = -1;
            bd.st = 0;
            if (c != null)
            {
                c.job = -1;
                if (c.mob != null)
                {
                    c.mob.working = false;
                    c.mob.guardLevel = 0;
                    c.mob.hasGoal = false;
                    c.mob.goalSleep = false;
                }
            }
        }

        Citizen CitizenById(int id)
        {
            foreach (Citizen c in d.citizens) if (c.id == id) return c;
            return null;
        }

        public bool IsEmployed(Citizen c)
        {
            foreach (Building b in d.buildings) if (b.workerId == c.id) return true;
            return false;
        }

        /// <summary>
        /// Checks buildings in list order and gives each vacant hut the first citizen in list order
        /// without a job, then rebuilds the job fields.
        /// </summary>
        public void AutoAssign()
        {
            // Un travailleur qui a disparu libère sa hutte ; les citoyens sans
            // emploi prennent les huttes vacantes dans l'ordre du bâtiment.
            foreach (Building b in d.buildings)
            {
                // A worker id that matches no citizen (who left or died) frees the hut.
                if (b.workerId >= 0 && CitizenById(b.workerId) == null) b.workerId = -1;
                if (b.workerId < 0)
                    foreach (Citizen c in d.citizens)
                        if (!IsEmployed(c)) { Assign(b, c, true); break; }
            }
            RefreshJobs();
        }

        void Assign(Building bd, Citizen c, bool announce)
        {
            // A citizen works one hut at a time, so any previous hut is released first.
            foreach (Building b in d.buildings)
                if (b.workerId == c.id) ReleaseWorker(b);
            // The hut's previous worker, if any, becomes jobless; the stage and timer restart for
            // the new one.
            if (bd.workerId >= 0) ReleaseWorker(bd);
            bd.workerId = c.id;
            bd.st = 0;
            bd.t = 0f;
            RefreshJobs();
            if (announce) Game.I.Say("Colonie", Loc.F("{0} devient {1}.", c.name, JobName(bd.kind).ToLowerInvariant()));
        }

        void RefreshJobs()
        {
            // Every citizen's job is derived again from the huts, so a citizen without a hut ends
            // with job -1.
            foreach (Citizen c in d.citizens) { c.job = -1; c.jobLevel = 0; }
            foreach (Building b in d.buildings)
            {
                Citizen c = CitizenById(b.workerId);
                if (c == null) continue;
                c.job = b.kind;
                c.jobLevel = b.level;
                // Only guard huts give their level to the body's guardLevel.
                if (c.mob != null) c.mob.guardLevel = b.kind == 4 ? b.level : 0;
            }
        }

        public static void UpgradeCost(int toLevel, out ItemId[] ids, out int[] counts)
        {
            // Level 2 costs 16 planks and 8 cobble; any other level, i.e. 3, costs 12 cobble, 6
            // iron ingots and 4 glass.
            if (toLevel == 2)
            {
                ids = new[] { ItemId.Planks, ItemId.Cobble };
                counts = new[] { 16, 8 };
            }
            else
            {
                ids = new[] { ItemId.Cobble, ItemId.IronIngot, ItemId.Glass };
                counts = new[] { 12, 6, 4 };
            }
        }

        public bool CanUpgrade(Building bd)
        {
            if (bd.level >= MaxHutLevel) return false;
            // Outside survival upgrades are free, up to MaxHutLevel.
            if (!Game.I.survival) return true;
            ItemId[] ids; int[] counts;
            UpgradeCost(bd.level + 1, out ids, out counts);
            for (int i = 0; i < ids.Length; i++) if (player.inv.Count(ids[i]) < counts[i]) return false;
            return true;
        }

        public bool Upgrade(Building bd)
        {
            if (!CanUpgrade(bd)) return false;
            if (Game.I.survival)
            {
                ItemId[] ids; int[] counts;
                UpgradeCost(bd.level + 1, out ids, out counts);
                // Materials are removed only after CanUpgrade confirmed every count, so a refused
                // upgrade takes nothing.
                for (int i = 0; i < ids.Length; i++) player.inv.Remove(ids[i], counts[i]);
            }
            bd.level++;
            RefreshJobs();
            Game.I.audio.Play("ding", new Vector3(bd.x + 0.5f, bd.y + 1f, bd.z + 0.5f), 0.8f, 1.1f);
            Game.I.Say("Colonie", Loc.F("{0} : niveau {1} !", JobName(bd.kind), bd.level));
            return true;
        }

        void TickJobs(float dt)
        {
            // Reassigns every 5 s so new citizens fill vacant huts without player action.
            assignT -= dt;
            if (assignT <= 0f) { assignT = 5f; AutoAssign(); }

            // Les huttes dont le bloc a disparu sont oubliées.
            for (int i = d.buildings.Count - 1; i >= 0; i--)
            {
                // A hut is dropped only when its chunk is meshed and the block there is no longer
                // a hut, like the hall check in Tick.
                Building b = d.buildings[i];
                Chunk ch = world.GetChunk(b.x >> 4, b.z >> 4);
                if (ch == null || !ch.meshed) continue;
                if (!Blocks.IsHut(world.GetBlock(b.x, b.y, b.z)))
                {
                    ReleaseWorker(b);
                    d.buildings.RemoveAt(i);
                    if (hutSel == b) hutSel = null;
                }
            }

            workT -= dt;
            if (workT > 0f) return;
            // The overshoot counts as elapsed time, as with the mood timer: workT at -0.05 gives a
            // 0.3 s step.
            float step = WorkStep - workT;
            workT = WorkStep;
            // Work needs Daylight above 0.55, the same threshold at which UpdateGoal sends
            // citizens to bed.
            bool day = Game.I.Daylight > 0.55f;

            foreach (Building bd in d.buildings)
            {
                Citizen c = CitizenById(bd.workerId);
                // Huts whose worker is gone are freed; a worker with no body or a dead body just
                // skips the step.
                if (c == null || c.mob == null || c.mob.dead) { if (c == null) bd.workerId = -1; continue; }
                Mob m = c.mob;
                c.job = bd.kind;
                c.jobLevel = bd.level;
                m.guardLevel = bd.kind == 4 ? bd.level : 0;

                // At night or while asleep the hut falls back to stage 0, abandoning any chore,
                // and clears every goal except a sleep goal.
                if (!day || m.asleep) { bd.st = 0; m.working = false; if (!m.goalSleep) m.hasGoal = false; continue; }

                // Each job is a stage machine kept in bd.st with countdown bd.t; kinds other than
                // 0–3 run the guard.
                switch (bd.kind)
                {
                    case 0: WorkLumber(bd, c, step); break;
                    case 1: WorkFarm(bd, c, step); break;
                    case 2: WorkMine(bd, c, step); break;
                    case 3: WorkBake(bd, c, step); break;
                    default: WorkGuard(bd, c, step); break;
                }
            }
        }

        /// <summary>
        /// Level 1, 2, 3 divide the base time by 1, 1.4, 2; e.g. 4 s of chopping becomes about 2.86
        /// s at level 2 and 2 s at level 3.
        /// </summary>
        float WorkTime(Building bd, float baseSeconds) { return baseSeconds / LevelSpeed[Mathf.Clamp(bd.level - 1, 0, 2)]; }

        static float Flat(Vector3 a, Vector3 b)
        {
            float dx = a.x - b.x, dz = a.z - b.z;
            return Mathf.Sqrt(dx * dx + dz * dz);
        }

        void GoTo(Citizen c, Vector3 pos)
        {
            c.mob.goal = pos;
            c.mob.hasGoal = true;
            c.mob.goalSleep = false;
            c.mob.asleep = false;
        }

        void FaceTo(Citizen c, Vector3 p)
        {
            Vector3 dir = p - c.mob.pos;
            dir.y = 0f;
            if (dir.sqrMagnitude > 0.01f) c.mob.yaw = Mathf.Atan2(dir.x, dir.z) * Mathf.Rad2Deg;
        }

        // Un emplacement de repos à quelques blocs de la hutte.
        Vector3 HutStand(Building bd)
        {
            // Eight offsets around the hut, tried in order; the first with solid ground and two
            // free blocks above wins.
            int[][] offs = { new[]{0,2}, new[]{2,0}, new[]{0,-2}, new[]{-2,0}, new[]{1,2}, new[]{2,2}, new[]{0,3}, new[]{3,0} };
            foreach (int[] o in offs)
            {
                int x = bd.x + o[0], z = bd.z + o[1];
                // Checks heights from one above the hut down to three below.
                for (int y = bd.y + 1; y >= bd.y - 3; y--)
                    if (Solid(x, y - 1, z) && !Solid(x, y, z) && !Solid(x, y + 1, z))
                        return new Vector3(x + 0.5f, y + 0.02f, z + 0.5f);
            }
            // With no valid spot, the worker is sent 2.5 blocks south of the hut even if that cell
            // is not walkable.
            return new Vector3(bd.x + 0.5f, bd.y + 0.02f, bd.z + 2.5f);
        }

        void IdleAtHut(Building bd, Citizen c)
        {
            c.mob.working = false;
            // The worker only walks back when more than 4 blocks from the stand; nearer it just
            // stops.
            if (Flat(c.mob.pos, HutStand(bd)) > 4f) GoTo(c, HutStand(bd));
            else c.mob.hasGoal = false;
        }

        bool FindTree(Building bd, out Vector3Int tree, out Vector3 stand)
        {
            tree = Vector3Int.zero;
            stand = Vector3.zero;
            // Starts at the radius squared and only accepts strictly nearer logs, so the result is
            // the nearest valid trunk and ties keep the first found.
            float best = TreeRadius * TreeRadius;
            // Literal 28 is the same as TreeRadius for the chunk window.
            int cx0 = (bd.x - 28) >> 4, cx1 = (bd.x + 28) >> 4;
            int cz0 = (bd.z - 28) >> 4, cz1 = (bd.z + 28) >> 4;
            bool found = false;
            for (int cz = cz0; cz <= cz1; cz++)
                for (int cx = cx0; cx <= cx1; cx++)
                {
                    Chunk ch = world.GetChunk(cx, cz);
                    if (ch == null) continue;
                    int hi = Mathf.Min(ch.maxY, 95), lo = Mathf.Max(1, bd.y - 12);
                    for (int y = lo; y <= Mathf.Min(hi, bd.y + 24); y++)
                        for (int lz = 0; lz < 16; lz++)
                            for (int lx = 0; lx < 16; lx++)
                            {
                                if ((B)ch.data[(y * 16 + lz) * 16 + lx] != B.Log) continue;
                                int x = cx * 16 + lx, z = cz * 16 + lz;
                                float dx = x - bd.x, dz = z - bd.z, d2 = dx * dx + dz * dz;
                                if (d2 >= best) continue;
                                // Only the lowest log of a trunk, resting on solid ground, is a
                                // target.
                                if (world.GetBlock(x, y - 1, z) == B.Log) continue;      // on prend le bas du tronc
                                if (!Solid(x, y - 1, z)) continue;
                                // Rejects lone log columns (player builds) and trunks with no side
                                // spot to stand on.
                                if (!LooksLikeTree(x, y, z)) continue;
                                Vector3 s;
                                if (!StandNextTo(x, y, z, out s)) continue;
                                best = d2;
                                tree = new Vector3Int(x, y, z);
                                stand = s;
                                found = true;
                            }
                }
            return found;
        }

        bool LooksLikeTree(int x, int y, int z)              // buches + feuillage au-dessus
        {
            int n = 0;
            while (n < 14 && world.GetBlock(x, y + n, z) == B.Log) n++;
            // Needs at least 3 stacked logs (counting stops at 14), then leaves somewhere in a 5×5
            // box from one below to three above the top log.
            if (n < 3) return false;
            int ty = y + n - 1;
            for (int dy = -1; dy <= 3; dy++)
                for (int dz = -2; dz <= 2; dz++)
                    for (int dx = -2; dx <= 2; dx++)
                        if (world.GetBlock(x + dx, ty + dy, z + dz) == B.Leaves) return true;
            return false;
        }

        bool StandNextTo(int x, int y, int z, out Vector3 stand)
        {
            // Tries the four side neighbours at the trunk base's height, each needing solid ground
            // and two free blocks.
            int[][] offs = { new[]{1,0}, new[]{-1,0}, new[]{0,1}, new[]{0,-1} };
            foreach (int[] o in offs)
            {
                int sx = x + o[0], sz = z + o[1];
                if (Solid(sx, y - 1, sz) && !Solid(sx, y, sz) && !Solid(sx, y + 1, sz))
                { stand = new Vector3(sx + 0.5f, y + 0.02f, sz + 0.5f); return true; }
            }
            stand = Vector3.zero;
            return false;
        }

        // --- Bûcheron : abat, ramasse les buches, les range, replante.

        void WorkLumber(Building bd, Citizen c, float step)
        {
            Mob m = c.mob;
            Game g = Game.I;
            switch (bd.st)
            {
                // Stage 0 searches. While the retry timer runs and the worker still walks to a
                // goal, nothing is done; with no goal it idles at the hut.
                case 0:                                      // cherche un arbre
                    bd.t -= step;
                    if (bd.t > 0f && m.hasGoal) return;
                    if (bd.t <= 0f)
                    {
                        Vector3Int tr; Vector3 sp;
                        if (FindTree(bd, out tr, out sp))
                        {
                            bd.target = tr;
                            bd.stand = sp;
                            GoTo(c, sp);
                            bd.st = 1;
                            // 45 s to reach the tree before giving up.
                            bd.t = 45f;
                        }
                        else { bd.t = 10f; IdleAtHut(bd, c); }
                        return;
                    }
                    IdleAtHut(bd, c);
                    break;
                case 1:                                      // vient au pied de l'arbre
                    bd.t -= step;
                    // Arrived when within 1.1 blocks flat and 1.5 in height of the stand.
                    if (Flat(m.pos, bd.stand) < 1.1f && Mathf.Abs(m.pos.y - bd.stand.y) < 1.5f)
                    {
                        bd.st = 2;
                        bd.t = WorkTime(bd, 4f);
                        m.working = true;
                        m.hasGoal = false;
                        FaceTo(c, (Vector3)bd.target + new Vector3(0.5f, 0f, 0.5f));
                    }
                    else if (bd.t <= 0f) { bd.st = 0; bd.t = 3f; m.hasGoal = false; }
                    break;
                case 2:                                      // abat le tronc
                    bd.t -= step;
                    // With t dropping about 0.25 a step, t*4 drops by about 1, so the chop sound
                    // plays about every third step.
                    if (Mathf.RoundToInt(bd.t * 4f) % 3 == 0)
                        g.audio.Play("dig_wood", new Vector3(bd.target.x + 0.5f, bd.target.y + 0.5f, bd.target.z + 0.5f), 0.5f, 1f);
                    if (bd.t <= 0f)
                    {
                        Vector3Int tr = bd.target;
                        // If the log was removed meanwhile, the hut starts over without reward.
                        if (world.GetBlock(tr.x, tr.y, tr.z) == B.Log)
                        {
                            g.fx.BreakBurst(B.Log, new Vector3(tr.x + 0.5f, tr.y + 0.5f, tr.z + 0.5f));
                            g.audio.Break(B.Log, new Vector3(tr.x + 0.5f, tr.y + 0.5f, tr.z + 0.5f));
                            world.SetBlock(tr.x, tr.y, tr.z, B.Air);
                            // Only the bottom log is removed here; leaf decay is told about the
                            // broken log.
                            LeafDecay.OnLogBroken(B.Log, tr);
                            // The sapling is put in the store at once, so StartReplant later finds
                            // it there.
                            Deposit(ItemId.Sapling, 1);          // une pousse pour replanter
                            bd.st = 3;
                            bd.t = 22f;
                        }
                        else { bd.st = 0; bd.t = 1f; }
                        m.working = false;
                    }
                    break;
                case 3:                                      // ramasse les buches tombées
                    bd.t -= step;
                    {
                        List<ItemStack> got = new List<ItemStack>();
                        // Collects drops within 10 blocks of a point 2 above the stump each step,
                        // and credits them to the store and the hut's count.
                        g.drops.CollectNear(new Vector3(bd.target.x + 0.5f, bd.target.y + 2f, bd.target.z + 0.5f), 10f, got);
                        foreach (ItemStack s in got) { Deposit(s.id, s.count); bd.made += s.count; }
                    }
                    // Gathering ends after 22 s, or once 6 s have passed with no leaf decay
                    // pending.
                    if (bd.t <= 0f || (bd.t < 16f && LeafDecay.Pending == 0)) { StartReplant(bd, c); return; }
                    break;
                case 4:                                      // replante
                    bd.t -= step;
                    if (bd.t <= 0f)
                    {
                        Vector3Int tr = bd.target;
                        B under = world.GetBlock(tr.x, tr.y - 1, tr.z);
                        // Replanting is checked again at the end: the cell must still be air on
                        // grass or dirt, and a sapling must be withdrawn.
                        if (world.GetBlock(tr.x, tr.y, tr.z) == B.Air && (under == B.Grass || under == B.Dirt) &&
                            Withdraw(ItemId.Sapling, 1))
                        {
                            world.SetBlock(tr.x, tr.y, tr.z, B.Sapling);
                            g.audio.Play("place_soft", new Vector3(tr.x + 0.5f, tr.y + 0.5f, tr.z + 0.5f), 0.6f, 1f);
                        }
                        m.working = false;
                        bd.st = 0;
                        bd.t = 1f;
                    }
                    break;
            }
        }

        /// <summary>
        /// Commits to replanting only when the spot is plantable and the store holds a sapling;
        /// otherwise it goes back to searching.
        /// </summary>
        void StartReplant(Building bd, Citizen c)
        {
            Vector3Int tr = bd.target;
            B under = world.GetBlock(tr.x, tr.y - 1, tr.z);
            if (world.GetBlock(tr.x, tr.y, tr.z) == B.Air && (under == B.Grass || under == B.Dirt) &&
                StoreCount(ItemId.Sapling) > 0)
            {
                bd.st = 4;
                bd.t = WorkTime(bd, 1.4f);
                c.mob.working = true;
                c.mob.hasGoal = false;
                FaceTo(c, new Vector3(tr.x + 0.5f, c.mob.pos.y, tr.z + 0.5f));
            }
            else { bd.st = 0; bd.t = 1f; }
        }

        // --- Fermier : récolte les cultures mûres et les replante.

        bool FindRipeCrop(Building bd, out Vector3Int cell)
        {
            cell = Vector3Int.zero;
            float best = CropRadius * CropRadius;
            bool found = false;
            // Looks only at cells known to world.Crops, within 26 blocks flat and 12 in height,
            // and keeps the nearest ripe one.
            foreach (Vector3Int v in world.Crops)
            {
                float dx = v.x - bd.x, dz = v.z - bd.z, d2 = dx * dx + dz * dz;
                if (d2 >= best) continue;
                if (Mathf.Abs(v.y - bd.y) > 12) continue;
                if (!Blocks.IsRipe(world.GetBlock(v.x, v.y, v.z))) continue;
                best = d2;
                cell = v;
                found = true;
            }
            return found;
        }

        void WorkFarm(Building bd, Citizen c, float step)
        {
            Mob m = c.mob;
            Game g = Game.I;
            switch (bd.st)
            {
                case 0:
                    bd.t -= step;
                    // Stage 0 works as in the lumberjack: a running timer with a goal lets the
                    // walk go on.
                    if (bd.t > 0f && m.hasGoal) return;
                    if (bd.t <= 0f)
                    {
                        Vector3Int v;
                        if (FindRipeCrop(bd, out v))
                        {
                            bd.target = v;
                            // The farmer walks onto the crop cell itself, not beside it.
                            bd.stand = new Vector3(v.x + 0.5f, v.y + 0.02f, v.z + 0.5f);
                            GoTo(c, bd.stand);
                            bd.st = 1;
                            bd.t = 40f;
                        }
                        else { bd.t = 6f; IdleAtHut(bd, c); }
                        return;
                    }
                    IdleAtHut(bd, c);
                    break;
                case 1:
                    bd.t -= step;
                    if (Flat(m.pos, bd.stand) < 1.0f && Mathf.Abs(m.pos.y - bd.stand.y) < 1.5f)
                    {
                        bd.st = 2;
                        bd.t = WorkTime(bd, 1.8f);
                        m.working = true;
                        m.hasGoal = false;
                    }
                    else if (bd.t <= 0f) { bd.st = 0; bd.t = 2f; m.hasGoal = false; }
                    break;
                case 2:
                    bd.t -= step;
                    if (bd.t <= 0f)
                    {
                        Vector3Int v = bd.target;
                        B cr = world.GetBlock(v.x, v.y, v.z);
                        if (Blocks.IsRipe(cr))
                        {
                            List<ItemStack> drops = new List<ItemStack>();
                            Farming.CropDrops(cr, drops);
                            // Each level above 1 adds one to every non-seed stack: at level 3 a
                            // harvest of 1 wheat and 2 seeds stores 3 wheat and 2 seeds.
                            int bonus = bd.level - 1;
                            foreach (ItemStack s in drops)
                            {
                                // Seeds never get the bonus.
                                int cnt = s.count + (s.id == ItemId.Seeds ? 0 : bonus);
                                Deposit(s.id, cnt);
                                bd.made += cnt;
                            }
                            g.fx.BreakBurst(cr, new Vector3(v.x + 0.5f, v.y + 0.5f, v.z + 0.5f));
                            g.audio.Play("dig_soft", new Vector3(v.x + 0.5f, v.y + 0.5f, v.z + 0.5f), 0.5f, 1f);
                            // The crop is reset to its growth stage 0 of the same type in place,
                            // so no seeds are spent.
                            world.SetBlock(v.x, v.y, v.z, Blocks.Crop(Blocks.CropType(cr), 0));   // replante
                        }
                        m.working = false;
                        bd.st = 0;
                        bd.t = 0.5f;
                    }
                    break;
            }
        }

        // --- Mineur : creuse une carrière sous la hutte, couche après couche.

        const int QuarryHalf = 2;        // rayon en blocs : une carrière de 5 sur 5
        /// <summary>
        /// Depth limit in layers; the first layer is 3 below the hut.
        /// </summary>
        const int QuarryMaxLayers = 34;  // jusqu'à 34 blocs sous la hutte

        /// <summary>
        /// Only these natural blocks are dug; anything else in the quarry is skipped by
        /// NextMineCell.
        /// </summary>
        static bool Mineable(B b)
        {
            switch (b)
            {
                case B.Grass:
                case B.Dirt:
                case B.Stone:
                case B.Sand:
                case B.Cobble:
                case B.Snow:
                case B.Coal:
                case B.IronOre:
                case B.GoldOre:
                case B.DiamondOre:
                case B.Gravel:
                case B.Sandstone:
                case B.MossyCobble:
                    return true;
            }
            return false;
        }

        // Le minerai caché dans la pierre : plus c'est profond et plus le
        // mineur est bon, plus il remonte de métal précieux. Retourne
        // ItemId.None quand il n'y a rien.
        public static ItemId MineBonus(int level, int y, B mined)
        {
            // Only stone, cobble and mossy cobble can yield a bonus.
            switch (mined)
            {
                case B.Stone:
                case B.Cobble:
                case B.MossyCobble:
                    float r = UnityEngine.Random.value;
                    // Bands are cumulative over one random number: at level 3 and y 20, below 0.14
                    // gives coal, below 0.22 iron, below 0.255 gold, below 0.27 diamond, so 27 %
                    // of blocks give something.
                    float acc = 0.14f;                                        // charbon, partout
                    if (r < acc) return ItemId.CoalItem;
                    if (y < 56) { acc += 0.08f; if (r < acc) return ItemId.IronOre; }
                    if (level >= 2 && y < 36) { acc += 0.035f; if (r < acc) return ItemId.GoldOre; }
                    if (level >= 3 && y < 24) { acc += 0.015f; if (r < acc) return ItemId.Diamond; }
                    return ItemId.None;
            }
            return ItemId.None;
        }

        // Ordre de creusement : couche par couche en descendant, 5 sur 5 ;
        // les cellules vides ou voisines d'eau ou de lave sont sautées.
        bool NextMineCell(Building bd, out Vector3Int cell)
        {
            // Progress is stored on the building (mineLayer, mineIndex), so digging resumes where
            // it stopped.
            cell = Vector3Int.zero;
            int side = QuarryHalf * 2 + 1;
            int perLayer = side * side;
            while (bd.mineLayer < QuarryMaxLayers)
            {
                // Layer 0 is 3 below the hut; each layer goes one deeper.
                int y = bd.y - 3 - bd.mineLayer;
                // Below y 6 the quarry counts as finished for good.
                if (y < 6)
                {
                    bd.mineLayer = QuarryMaxLayers;
                    return false;
                }
                while (bd.mineIndex < perLayer)
                {
                    // Index runs row by row: index 7 gives ox = 7%5-2 = 0 and oz = 7/5-2 = -1.
                    int ox = bd.mineIndex % side - QuarryHalf, oz = bd.mineIndex / side - QuarryHalf;
                    bd.mineIndex++;
                    // The quarry is centred 4 blocks east of the hut so the hut is not undermined.
                    int x = bd.x + 4 + ox, z = bd.z + oz;         // en retrait de la hutte
                    // An unloaded chunk undoes the step and reports nothing, so the same cell is
                    // tried again later.
                    if (world.GetChunk(x >> 4, z >> 4) == null) { bd.mineIndex--; return false; }
                    if (Mineable(world.GetBlock(x, y, z)))
                    {
                        bool wet = false;
                        // Any of the six neighbours holding water or lava skips the cell, so
                        // digging never opens a flow.
                        for (int j = 0; j < 6 && !wet; j++)
                        {
                            B b = world.GetBlock(x + (j == 0 ? 1 : j == 1 ? -1 : 0),
                                y + (j == 2 ? 1 : j == 3 ? -1 : 0),
                                z + (j == 4 ? 1 : j == 5 ? -1 : 0));
                            if (Blocks.IsWater(b) || b == B.Lava) wet = true;
                        }
                        if (!wet) { cell = new Vector3Int(x, y, z); return true; }
                    }
                }
                // Reaching the end of the index, after returning no cell, moves to the next layer
                // down.
                bd.mineLayer++;
                bd.mineIndex = 0;
            }
            return false;
        }

        void WorkMine(Building bd, Citizen c, float step)
        {
            Mob m = c.mob;
            Game g = Game.I;
            switch (bd.st)
            {
                case 0:
                    bd.t -= step;
                    // While the timer runs the miner idles at the hut, even if it was walking.
                    if (bd.t > 0f) { IdleAtHut(bd, c); return; }
                    Vector3Int cell;
                    if (NextMineCell(bd, out cell))
                    {
                        bd.target = cell;
                        // The miner works from the hut's stand spot, not next to the cell it digs.
                        bd.stand = HutStand(bd);
                        GoTo(c, bd.stand);
                        bd.st = 1;
                        bd.t = 30f;
                    }
                    else { bd.t = 12f; IdleAtHut(bd, c); }
                    break;
                case 1:
                    bd.t -= step;
                    // Arrival uses a looser 1.5 blocks and no height check.
                    if (Flat(m.pos, bd.stand) < 1.5f)
                    {
                        bd.st = 2;
                        bd.t = WorkTime(bd, 3.2f);
                        m.working = true;
                        m.hasGoal = false;
                        FaceTo(c, new Vector3(bd.target.x + 0.5f, m.pos.y, bd.target.z + 0.5f));
                    }
                    else if (bd.t <= 0f) { bd.st = 0; bd.t = 2f; m.hasGoal = false; }
                    break;
                case 2:
                    bd.t -= step;
                    if (Mathf.RoundToInt(bd.t * 4f) % 3 == 0)
                        g.audio.Play("dig_stone", new Vector3(bd.target.x + 0.5f, bd.target.y + 0.5f, bd.target.z + 0.5f), 0.5f, 1f);
                    if (bd.t <= 0f)
                    {
                        Vector3Int v = bd.target;
                        B b = world.GetBlock(v.x, v.y, v.z);
                        if (Mineable(b))
                        {
                            // The pick tier follows the level, so drops depend on what that pick
                            // can harvest in Items.Drops.
                            ItemId pick = bd.level >= 3 ? ItemId.DiamondPick : bd.level == 2 ? ItemId.IronPick : ItemId.StonePick;
                            List<ItemStack> drops = new List<ItemStack>();
                            Items.Drops(b, Items.Info(pick), drops);
                            foreach (ItemStack s in drops) { Deposit(s.id, s.count); bd.made += s.count; }
                            // The bonus comes on top of the normal drops, one item at a time.
                            ItemId bonus = MineBonus(bd.level, v.y, b);
                            if (bonus != ItemId.None) { Deposit(bonus, 1); bd.made += 1; }
                            g.fx.BreakBurst(b, new Vector3(v.x + 0.5f, v.y + 0.5f, v.z + 0.5f));
                            // The block is cleared without a break sound; only the particle burst
                            // marks it.
                            world.SetBlock(v.x, v.y, v.z, B.Air);
                        }
                        m.working = false;
                        bd.st = 0;
                        bd.t = 0.2f;
                    }
                    break;
            }
        }

        // --- Boulanger : cuit du pain à partir du blé de la réserve.

        void WorkBake(Building bd, Citizen c, float step)
        {
            Mob m = c.mob;
            Game g = Game.I;
            switch (bd.st)
            {
                case 0:
                    bd.t -= step;
                    // Stage 0 keeps the baker near the hut every step while waiting.
                    IdleAtHut(bd, c);
                    if (bd.t <= 0f)
                    {
                        // Needs 3 wheat in the store to start; otherwise it checks again in 6 s.
                        if (StoreCount(ItemId.Wheat) >= 3)
                        {
                            bd.stand = HutStand(bd);
                            GoTo(c, bd.stand);
                            bd.st = 1;
                            bd.t = 25f;
                        }
                        else bd.t = 6f;
                    }
                    break;
                case 1:
                    bd.t -= step;
                    if (Flat(m.pos, bd.stand) < 1.3f)
                    {
                        bd.st = 2;
                        bd.t = WorkTime(bd, 5f);
                        m.working = true;
                        m.hasGoal = false;
                    }
                    else if (bd.t <= 0f) { bd.st = 0; bd.t = 2f; m.hasGoal = false; }
                    break;
                case 2:
                    bd.t -= step;
                    if (bd.t <= 0f)
                    {
                        // Wheat is taken only at the end, so if it was withdrawn meanwhile the
                        // bake yields nothing.
                        if (Withdraw(ItemId.Wheat, 3))
                        {
                            // Level 3 gives 2 loaves for 3 wheat; lower levels give 1.
                            int loaves = bd.level >= 3 ? 2 : 1;
                            Deposit(ItemId.Bread, loaves);
                            bd.made += loaves;
                            g.audio.Play("pickup", new Vector3(bd.x + 0.5f, bd.y + 1f, bd.z + 0.5f), 0.5f, 0.8f);
                        }
                        m.working = false;
                        bd.st = 0;
                        bd.t = 0.5f;
                    }
                    break;
            }
        }

        // --- Garde : patrouille autour de l'hôtel de ville ou de sa hutte.
        // L'attaque des monstres se décide dans le tick des mobs (guardLevel).

        void WorkGuard(Building bd, Citizen c, float step)
        {
            // The guard never sets the working flag; fighting is driven by guardLevel set in
            // RefreshJobs and TickJobs.
            c.mob.working = false;
            bd.t -= step;
            if (bd.t > 0f) return;
            // A new patrol point every 4–8 s.
            bd.t = UnityEngine.Random.Range(4f, 8f);
            // Half the time around the hall, half around the hut.
            Vector3 center = UnityEngine.Random.value < 0.5f ? HallCenter : new Vector3(bd.x + 0.5f, bd.y, bd.z + 0.5f);
            for (int tries = 0; tries < 6; tries++)
            {
                float ang = UnityEngine.Random.value * Mathf.PI * 2f, dist = UnityEngine.Random.Range(2f, 7f);
                int x = Mathf.FloorToInt(center.x + Mathf.Cos(ang) * dist);
                int z = Mathf.FloorToInt(center.z + Mathf.Sin(ang) * dist);
                // Heights are scanned around the hall's y even when patrolling the hut; up to 6
                // random points 2–7 blocks away are tried.
                for (int y = d.hy + 3; y >= d.hy - 4; y--)
                    if (Solid(x, y - 1, z) && !Solid(x, y, z) && !Solid(x, y + 1, z))
                    { GoTo(c, new Vector3(x + 0.5f, y + 0.02f, z + 0.5f)); return; }
            }
        }


        // --- L'écran d'une hutte de travail : le travailleur et les améliorations.

        public void SelectHut(Vector3Int cell)
        {
            // A cell without a hut gives null, and DrawHut then draws nothing.
            hutSel = HutAt(cell);
            hutScroll = Vector2.zero;
        }

        public void CloseHut() { hutSel = null; }

        /// <summary>
        /// Draws the screen of the selected hut; buttons act at once, with Release, Choose and
        /// Upgrade calling the same methods as the game.
        /// </summary>
        public void DrawHut(float sw, float sh)
        {
            Building bd = hutSel;
            if (bd == null) return;
            // Same lazy style setup as Draw.
            if (wrap == null)
            {
                wrap = new GUIStyle(Ui.small) { wordWrap = true, alignment = TextAnchor.UpperLeft };
                wrapGold = new GUIStyle(Ui.label) { wordWrap = true, fontSize = 20 };
                wrapGold.normal.textColor = Ui.Gold;
                cell = new GUIStyle(Ui.small) { alignment = TextAnchor.MiddleCenter };
            }
            Texture2D wt = Texture2D.whiteTexture;
            Game g = Game.I;
            Ui.DimScreen(sw, sh, 0.55f);
            Rect p = new Rect((sw - 760f) / 2f, Mathf.Max(10, (sh - 560f) / 2f), 760f, 560f);
            Ui.Panel(p);

            Ui.ShadowedColor(new Rect(p.x + 28, p.y + 18, 520f, 40f), JobName(bd.kind) + " — " + Loc.T("hutte"), Ui.title, Ui.Gold);
            Ui.Box(new Rect(p.xMax - 178, p.y + 24, 150f, 30f), bd.level >= MaxHutLevel ? Ui.pillOn : Ui.pill);
            Ui.ShadowedColor(new Rect(p.xMax - 178, p.y + 24, 150f, 30f), Loc.F("Niveau {0} sur {1}", bd.level, MaxHutLevel),
                new GUIStyle(Ui.small) { alignment = TextAnchor.MiddleCenter }, Color.white);
            Ui.Shadowed(new Rect(p.x + 28, p.y + 66, p.width - 56, 70f), JobHelp[bd.kind], wrap);

            // Le travailleur du moment.
            Citizen w = CitizenById(bd.workerId);
            Ui.Box(new Rect(p.x + 28, p.y + 142, p.width - 56, 44f), Ui.card);
            Ui.ShadowedColor(new Rect(p.x + 44, p.y + 142, 330f, 44f),
                w != null ? Loc.F("Travailleur : {0}  ({1}/10)", w.name, w.mood.ToString("0.0")) : Loc.T("Aucun travailleur : choisissez un citoyen"),
                new GUIStyle(Ui.small) { alignment = TextAnchor.MiddleLeft }, w != null ? Color.white : Ui.Warn);
            Ui.ShadowedColor(new Rect(p.xMax - 278, p.y + 142, 234f, 44f), Loc.F("Produit en tout : {0}", bd.made),
                new GUIStyle(Ui.small) { alignment = TextAnchor.MiddleRight }, Ui.Muted);
            // Shown only when the hut has a worker.
            if (w != null && Ui.Button(new Rect(p.xMax - 398, p.y + 148f, 112f, 32f), "Libérer", true, 15, false))
                ReleaseWorker(bd);

            // Les citoyens : un clic pour en choisir un.
            Ui.ShadowedColor(new Rect(p.x + 28, p.y + 196, 400f, 24f), "Citoyens", Ui.small, Ui.Dim);
            Rect box = new Rect(p.x + 28, p.y + 222, p.width - 56, 170f);
            GUI.color = new Color(0f, 0f, 0f, 0.35f);
            GUI.DrawTexture(box, wt);
            GUI.color = Color.white;
            if (d.citizens.Count == 0)
                Ui.Shadowed(new Rect(box.x + 16, box.y + 60f, box.width - 32f, 40f), "Aucun citoyen pour l'instant.", cell);
            else
            {
                // Rows are 34 px each.
                hutScroll = GUI.BeginScrollView(new Rect(box.x, box.y + 2, box.width, box.height - 4), hutScroll,
                    new Rect(0, 0, box.width - 18f, d.citizens.Count * 34f));
                for (int i = 0; i < d.citizens.Count; i++)
                {
                    Citizen c = d.citizens[i];
                    Rect row = new Rect(6, i * 34f + 2, box.width - 30f, 30f);
                    bool mine = c == w;
                    GUI.color = Color.white;
                    // The current worker's row is highlighted and has no Choose button.
                    GUI.Box(row, GUIContent.none, mine ? Ui.cardSel : Ui.card);
                    string job = c.job >= 0 ? JobName(c.job) : Loc.T("sans emploi");
                    Ui.ShadowedColor(new Rect(row.x + 12, row.y, 200, row.height), c.name, new GUIStyle(Ui.small) { alignment = TextAnchor.MiddleLeft }, Color.white);
                    Ui.ShadowedColor(new Rect(row.x + 200, row.y, 160, row.height), job, new GUIStyle(Ui.small) { alignment = TextAnchor.MiddleLeft }, c.job >= 0 ? Ui.Muted : Ui.Good);
                    // Choose moves the citizen here, releasing any previous hut and the current
                    // worker.
                    if (!mine && Ui.Button(new Rect(row.xMax - 128f, row.y + 2, 120f, 26f), "Choisir", true, 14, false))
                        Assign(bd, c, true);
                }
                GUI.EndScrollView();
            }

            // L'amélioration : coût en matériaux de la poche du joueur.
            Rect up = new Rect(p.x + 28, p.y + 402, p.width - 56, 84f);
            Ui.Box(up, Ui.card);
            if (bd.level >= MaxHutLevel)
                Ui.ShadowedColor(up, "Niveau maximal atteint.", new GUIStyle(Ui.small) { alignment = TextAnchor.MiddleCenter }, Ui.Good);
            else
            {
                ItemId[] ids; int[] counts;
                UpgradeCost(bd.level + 1, out ids, out counts);
                Ui.ShadowedColor(new Rect(up.x + 16, up.y + 6, up.width - 32f, 22f), Loc.F("Améliorer au niveau {0} : travail plus rapide, meilleure production", bd.level + 1), new GUIStyle(Ui.small) { alignment = TextAnchor.MiddleLeft }, Ui.Dim);
                Texture2D atlas = world.Atlas;
                // One cell per material, 150 px apart.
                for (int i = 0; i < ids.Length; i++)
                {
                    Rect slot = new Rect(up.x + 16 + i * 150f, up.y + 34, 142f, 36f);
                    int have = player.inv.Count(ids[i]);
                    // Outside survival materials always count as enough and only the required
                    // amount is shown.
                    bool enough = !g.survival || have >= counts[i];
                    Ui.Box(slot, enough ? Ui.pill : Ui.pillBad);
                    InventoryUI.DrawStack(new Rect(slot.x + 3, slot.y + 3, 30f, 30f), ItemStack.Make(ids[i], 1), atlas, null, false);
                    Ui.ShadowedColor(new Rect(slot.x + 36f, slot.y, slot.width - 40f, slot.height),
                        (g.survival ? have.ToString() + "/" : "") + counts[i].ToString() + "  " + Items.Info(ids[i]).name,
                        new GUIStyle(Ui.small) { alignment = TextAnchor.MiddleLeft, fontSize = 12 }, enough ? Color.white : Ui.Bad);
                }
                // The button is enabled from the same CanUpgrade check that Upgrade itself
                // repeats.
                if (Ui.Button(new Rect(up.xMax - 166f, up.y + 34, 150f, 36f), "Améliorer", CanUpgrade(bd), 17, true))
                    Upgrade(bd);
            }

            if (Ui.Button(new Rect(p.xMax - 194f, p.yMax - 56f, 166f, 40f), "Fermer", true, 18, false))
                g.CloseColony();
        }
    }
}
