/*
 * Automated QA hooks for the game. Builder methods drop fixed scenes near the player: a colony
 * with a house and workshops, a row of building blocks, and a demo chest. QaUpdate runs each frame
 * and reads the qa flags. A flag that moves the camera fires once the world is idle and then
 * clears itself. QaUpdate also counts idle time in qaIdle and, once it passes a threshold, starts
 * QaFinish, which takes a screenshot, logs block counts and quits. PersistTest is a separate
 * coroutine that runs a create, save, reload, portal, upgrade and delete round trip, logs PASS or
 * FAIL for each step and then quits.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace RalnoLin
{
    public partial class Game : MonoBehaviour
    {
        void QaSpawnColony()
        {
            // Rotating forward by the yaw gives the facing direction, and the scene is centred 9
            // blocks ahead. For example, with yaw 0 fwd is (0,0,1), so gx is floor(pos.x) and gz
            // is floor(pos.z + 9).
            Vector3 fwd = Quaternion.Euler(0, player.yaw, 0) * Vector3.forward;
            int gx = Mathf.FloorToInt(player.pos.x + fwd.x * 9f);
            int gz = Mathf.FloorToInt(player.pos.z + fwd.z * 9f);
            // The height comes from WorldGen.Height, not from the blocks currently in the world.
            // The pad therefore sits one above the generated surface, even if that column was
            // already edited.
            int gy = WorldGen.Height(gx, gz) + 1;
            // terrain plat dégagé
            for (int dz = -12; dz <= 12; dz++)
                for (int dx = -12; dx <= 14; dx++)
                {
                    // The footprint is 27 cells on x (-12..14) by 25 on z (-12..12). Ten layers
                    // from gy to gy+9 are cleared, grass goes at gy-1 and dirt at gy-2..gy-5. The
                    // explicit Mesher.Build loops below are what refresh the visible chunks after
                    // these quiet writes.
                    for (int y = gy; y <= gy + 9; y++)
                        world.PutQuiet(gx + dx, y, gz + dz, B.Air, out _);
                    world.PutQuiet(gx + dx, gy - 1, gz + dz, B.Grass, out _);
                    for (int k = 2; k <= 5; k++) world.PutQuiet(gx + dx, gy - k, gz + dz, B.Dirt, out _);
                }
            // la mairie
            world.PutQuiet(gx, gy, gz, B.TownHall, out _);
            // The player is set 2.5 east and 8.5 south of the town hall, just above the pad. The
            // velocity is zeroed so a fall in progress doesn't carry over.
            player.pos = new Vector3(gx + 2.5f, gy + 0.1f, gz - 8.5f);
            player.vel = Vector3.zero;
            // maison du joueur : bois + vitres + toit
            int hx = gx + 4, hz = gz - 2;
            // By night the roof is skipped. The player is then put flying 8 above the house centre
            // to look down into it, and qaHold adds 14 s to the idle wait before the capture in
            // QaUpdate.
            bool nightShot = Daylight < 0.55f;   // assez sombre pour que la lampe du lit se voie
            for (int w = 0; w < 7; w++)
                for (int d = 0; d < 5; d++)
                {
                    // The house is 7 by 5 cells with walls 3 high, and only the perimeter is
                    // written. Interior cells stay air from the clearing pass.
                    bool wall = w == 0 || w == 6 || d == 0 || d == 4;
                    for (int h = 0; h < 3; h++)
                        if (wall)
                            world.PutQuiet(hx + w, gy + h, hz + d,
                                h == 1 && (w == 3 || d == 2) && !(d == 0 && w == 3) && !(w == 0 && d == 2) ? B.Glass : B.Planks, out _);
                    // The roof covers all 35 cells at gy+3, and only in a daytime shot.
                    if (!nightShot)
                        world.PutQuiet(hx + w, gy + 3, hz + d, B.RoofRed, out _);
                }
            if (nightShot)
            {
                qaHold = 14f;
                player.pos = new Vector3(hx + 3.5f, gy + 8, hz + 2.5f);
                player.fly = true;
            }
            // The door fills the two stacked cells at the west wall gap (w 0, d 2). The two calls
            // differ only in their last argument.
            world.PutQuiet(hx, gy, hz + 2, Blocks.Door(3, false, false), out _);
            world.PutQuiet(hx, gy + 1, hz + 2, Blocks.Door(3, false, true), out _);
            // For i = 0..3 the beds land at (hx+1,hz+1), (hx+5,hz+1), (hx+1,hz+3) and (hx+5,hz+3),
            // which are the four inside corners of the walls.
            for (int i = 0; i < 4; i++) world.PutQuiet(hx + 1 + (i % 2) * 4, gy, hz + 1 + (i / 2) * 2, B.Bed, out _);
            world.PutQuiet(hx + 3, gy + 1, hz + 2, B.Torch, out _);
            // un lampadaire
            world.PutQuiet(gx - 3, gy, gz + 2, B.Torch, out _);
            // remesh pour que les nouveaux block modèles (lit, porte) apparaissent
            for (int cz = (gz >> 4) - 2; cz <= (gz >> 4) + 2; cz++)
                for (int cx = (gx >> 4) - 2; cx <= (gx >> 4) + 2; cx++)
                {
                    // The chunk index is the block coordinate shifted right by 4, so this walks a
                    // 5 by 5 chunk window around the hall. The arithmetic shift floors negative
                    // values, so x = -1 gives chunk -1. Chunks that are missing or not yet meshed
                    // are skipped.
                    var c0 = world.GetChunk(cx, cz);
                    if (c0 != null && c0.meshed) Mesher.Build(world, c0);
                }
            // la colonie : la mairie est officielle, quelques bâtiments d'ateliers, des villageois
            OnBlockPlaced(B.TownHall, new Vector3Int(gx, gy, gz));
            colony.RefreshBeds();
            for (int i = 0; i < 3; i++) colony.ArriveNow();
            for (int i = 0; i < 5; i++)
            {
                // The five workshop blocks, Colony.BlockOf(0..4), are spaced 4 apart from gx-8 to
                // gx+8 along the row gz+8. The first one, at gx-8, is the cell the "hut" screen
                // opens below.
                var bp = new Vector3Int(gx - 8 + i * 4, gy, gz + 8);
                world.PutQuiet(bp.x, bp.y, bp.z, Colony.BlockOf(i), out _);
                OnBlockPlaced(Colony.BlockOf(i), bp);
            }
            // un verger : des arbres déjà plantés, pour que les pousses accélérées se voient
            world.PutQuiet(gx - 2, gy, gz - 3, B.Sapling, out _);
            // The saplings and workshops are placed after the first rebuild, which is why a second
            // rebuild pass follows.
            world.PutQuiet(gx - 3, gy, gz - 3, B.Sapling, out _);
            world.PutQuiet(gx - 1, gy, gz - 4, B.Sapling, out _);
            // et de quoi défiler la production des ateliers en accéléré
            colony.Deposit(ItemId.Log, 24); colony.Deposit(ItemId.Cobble, 120); colony.Deposit(ItemId.Bread, 6);
            // These deposits give the workshops stock to work through straight away.
            colony.Deposit(ItemId.Wheat, 18);
            colony.Deposit(ItemId.IronOre, 4); colony.Deposit(ItemId.Seeds, 9);
            for (int cz = (gz >> 4) - 2; cz <= (gz >> 4) + 2; cz++)
                for (int cx = (gx >> 4) - 2; cx <= (gx >> 4) + 2; cx++)
                {
                    // This is the same 5 by 5 window as before, rebuilt again so the workshop
                    // blocks and saplings show.
                    var c1 = world.GetChunk(cx, cz); if (c1 != null && c1.meshed) Mesher.Build(world, c1);
                }
            // qaScreen optionally opens a UI over the finished scene. "hut" targets the first
            // workshop at (gx-8, gy, gz+8).
            if (qaScreen == "colony") OpenColony();
            if (qaScreen == "hut") OpenHut(new Vector3Int(gx - 8, gy, gz + 8));
        }

        /// <summary>
        /// Places a grid of 23 building blocks ahead of the player, eight per row. Each block
        /// stands on the first solid cell found going down from 4 above the player's feet, and the
        /// first five blocks get a plant on top.
        /// </summary>
        void QaSpawnShowcase()
        {
            // une ligne de pièces de construction devant le joueur, les premières avec une plante
            var blocks = new[] { B.StoneBrick, B.MossyCobble, B.SmoothStone, B.Marble, B.Sandstone, B.SandstoneCut,
                B.DarkPlanks, B.Lamp, B.TerraWhite, B.TerraRed, B.TerraBlue, B.TerraGreen, B.TerraYellow, B.TerraBlack,
                B.GlowCrystal, B.EtherBrick, B.HutLumber, B.HutFarmer, B.HutMiner, B.HutBaker, B.HutGuard, B.Sapling, B.TownHall };
            var flowers = new[] { B.Poppy, B.Dandelion, B.Cornflower, B.Mushroom, B.TallGrass };
            // Both axes come from the same yaw rotation, so the rows stay aligned with the view.
            Vector3 fwd = Quaternion.Euler(0, player.yaw, 0) * Vector3.forward, right = Quaternion.Euler(0, player.yaw, 0) * Vector3.right;
            for (int i = 0; i < blocks.Length; i++)
            {
                // The row is i/8, starting 4 ahead and stepping 1.5 per row, and the column is
                // (i%8)*1.1 - 3.8, which runs from -3.8 to 3.9. For example, i = 9 gives 5.5
                // forward and -2.7 right, and the 23 entries make rows of 8, 8 and 7.
                Vector3 p = player.pos + fwd * (4f + (i / 8) * 1.5f) + right * ((i % 8) * 1.1f - 3.8f);
                int x = Mathf.FloorToInt(p.x), z = Mathf.FloorToInt(p.z);
                // The downward scan stops at y = 1 if no solid block is found, so in empty columns
                // the piece lands at y 2.
                int y = Mathf.FloorToInt(player.pos.y) + 4;
                while (y > 1 && !Blocks.IsSolid(world.GetBlock(x, y, z))) y--;
                world.SetBlock(x, y + 1, z, blocks[i]);
                // This draws on only the first flowers.Length (five) pieces.
                if (i < flowers.Length) world.SetBlock(x, y + 2, z, flowers[i]);
            }
        }

        /// <summary>
        /// Opens a 27-slot chest filled from the "dungeon" loot table with a fixed seed of 5, so
        /// the demo contents repeat from run to run. invOpen is set alongside so the game treats
        /// the inventory as open.
        /// </summary>
        void OpenChestDemo()
        {
            var st = new ItemStack[27];
            Loot.Fill(st, "dungeon", new System.Random(5));
            invUI.OpenChest(st);
            invOpen = true;
        }

        // ---- contrôles automatiques pour les captures QA ----
        void QaUpdate()
        {
            // This logs the state every 3 s of unscaled time, so a paused or slowed timescale
            // doesn't stop it.
            if (Time.unscaledTime > qaLog)
            {
                qaLog = Time.unscaledTime + 3f;
                Debug.Log($"QA state started={started} ready={world.Ready} idle={world.Idle} chunks={world.ChunkCount} fps={fps:0} pos={player.pos} ground={player.onGround} hp={player.health} food={player.food:0.0} mobs={mobs.mobs.Count}");
            }
            // In menu mode the capture waits for 3 s of continuous idle. If the intro is on, it
            // also waits for the intro to be ready and past qaIntroAt. Any busy frame resets
            // qaIdle to 0, and qaDone keeps QaFinish to a single run. The return skips all in-game
            // checks.
            if (qaMenu)
            {
                // capture à l'arrêt complet, une fois le monde inactif
                qaIdle = world.Idle ? qaIdle + Time.unscaledDeltaTime : 0;
                if (qaIdle > 3f && !qaDone && (!introOn || (introReady && introT >= qaIntroAt)))
                {
                    qaDone = true;
                    StartCoroutine(QaFinish());
                }
                return;
            }
            if (!started) return;
            // qaFxT counts down in scaled time, unlike the log and idle timers.
            qaFxT -= Time.deltaTime;
            if (qaCrack)
            {
                // This is set every frame, so the forced crack stage follows whichever cell the
                // player aims at.
                fx.ForceStage = 5; if (player.HasHit) fx.ForceCell = player.HitCell;
            }
            // When both effects are on, the swing's 0.5 s overwrites the burst's 0.15 s. If
            // neither one fires, for example a burst with nothing aimed at, qaFxT stays at or
            // below 0 and the check repeats the next frame.
            if (qaFxT <= 0)
            {
                if (qaBurst && player.HasHit)
                {
                    var c = player.HitCell;
                    fx.BreakBurst(B.Dirt, new Vector3(c.x + 0.5f, c.y + 1.2f, c.z + 0.5f));
                    qaFxT = 0.15f;
                }
                if (qaSwing)
                {
                    held.Swing(0);
                    qaFxT = 0.5f;
                }
            }
            // This runs once, after the world is idle. The nearest village is the default target,
            // and each special mode below that finds a target sets vill to null so the default
            // framing is skipped.
            if (qaVillage && world.Idle)
            {
                qaVillage = false;
                var vill = VillageGen.Nearest(player.pos.x, player.pos.z, 4);
                // le village abandonné : le plus proche de l'origine, pas du joueur
                if (qaOldVillage)
                {
                    // Scans a 25 by 25 grid of village cells and keeps the match closest to the
                    // origin by squared distance. The float casts come before multiplying, so
                    // large cell values can't overflow int.
                    Village best = null; float bd = float.MaxValue;
                    for (int cz = -12; cz <= 12; cz++)
                        for (int cx = -12; cx <= 12; cx++)
                        {
                            var vv = VillageGen.Get(cx, cz);
                            if (vv == null) continue;
                            // si un type de maison est demandé, le village qui en possède une
                            if (qaHouseType >= 0 ? vv.houses.Exists(hh => hh.type == qaHouseType) : vv.abandoned)
                            {
                                float dd = (float)vv.cx * vv.cx + (float)vv.cz * vv.cz;
                                if (dd < bd) { bd = dd; best = vv; }
                            }
                        }
                    if (best != null)
                    {
                        // The camera goes 8 east, 8 south and 13 above the village height from the
                        // house centre, looking down at yaw -45 and pitch 42. The player is frozen
                        // so the view holds until the capture.
                        var house = qaHouseType >= 0 ? best.houses.Find(hh => hh.type == qaHouseType) : best.houses[0];
                        float cx2 = house.x0 + house.w / 2f, cz2 = house.z0 + house.d / 2f;
                        player.pos = new Vector3(cx2 + 8f, best.vh + 13f, cz2 - 8f);
                        player.vel = Vector3.zero;
                        player.frozen = true;
                        player.yaw = -45f;
                        player.pitch = 42f;
                        // qaIdle is reset so the capture waits for a fresh idle period after the
                        // teleport loads new chunks.
                        qaIdle = 0f;
                        Debug.Log($"QA oldvillage cx={best.cx} cz={best.cz} abandoned={best.abandoned} houses={best.houses.Count}");
                    }
                    else Debug.Log("QA oldvillage : aucun");
                    // vill is cleared even when nothing matched, so an old-village request never
                    // falls back to the nearest village.
                    vill = null;
                }

                // A value of 0 or below disables this. The search covers a 13 by 13 grid, and vill
                // is cleared only when a village of that biome exists.
                if (qaVillageBiome > 0)
                {
                    Village byBiome = null; float bd = float.MaxValue;
                    for (int cz = -6; cz <= 6; cz++)
                        for (int cx = -6; cx <= 6; cx++)
                        {
                            var vv = VillageGen.Get(cx, cz);
                            if (vv == null || vv.biome != qaVillageBiome) continue;
                            float dd = (float)vv.cx * vv.cx + (float)vv.cz * vv.cz;
                            if (dd < bd) { bd = dd; byBiome = vv; }
                        }
                    if (byBiome != null)
                    {
                        // vue de côté, un peu à l'écart du centre du village
                        player.pos = new Vector3(byBiome.cx + 14f, byBiome.vh + 9f, byBiome.cz - 14f);
                        player.vel = Vector3.zero;
                        player.yaw = -45f; player.pitch = 22f;
                        qaIdle = 0f;
                        vill = null;
                    }
                }
                // la ferme d'un village vivant, vue de haut
                if (qaVillageFarm)
                {
                    Village best = null; float bd = float.MaxValue;
                    for (int cz = -4; cz <= 4; cz++)
                        for (int cx = -4; cx <= 4; cx++)
                        {
                            var vv = VillageGen.Get(cx, cz);
                            // Only living villages with a farm count, ranked by the squared
                            // distance of the farm position from the origin. farm.y is used as the
                            // z coordinate.
                            if (vv == null || !vv.hasFarm || vv.abandoned) continue;
                            float dd = vv.farm.x * vv.farm.x + vv.farm.y * vv.farm.y;
                            if (dd < bd) { bd = dd; best = vv; }
                        }
                    if (best != null)
                    {
                        // With yaw 0 the view faces +z, toward the farm, which is 4 blocks ahead.
                        player.pos = new Vector3(best.farm.x + 4.5f, best.vh + 5f, best.farm.y - 4f);
                        player.vel = Vector3.zero;
                        player.yaw = 0f; // face à la ferme
                        player.pitch = 42f;
                        qaIdle = 0f;
                        vill = null;
                        if (qaBreed) QaSpawnBreed(10f);
                    }
                }
                // The close view is 8 out and 3.5 up at pitch 8. The far view is 24 out and 16 up
                // at pitch 26.
                if (vill != null)
                {
                    bool close = qaVillageClose;   // sol capté de près : le vrai rendu se juge là
                    player.pos = close ? new Vector3(vill.cx + 8f, vill.vh + 3.5f, vill.cz - 8f)
                                       : new Vector3(vill.cx + 24f, vill.vh + 16f, vill.cz - 24f);
                    player.vel = Vector3.zero;
                    player.yaw = -45f; player.pitch = close ? 8f : 26f;
                    qaIdle = 0f;
                    if (close)
                        for (int i = 0; i < 3; i++)
                        {
                            // The three villagers are staggered 0.2 on x and 1.6 on z, homed on
                            // the village centre and turned to yaw 120, 150 and 180.
                            var v = mobs.Create(MobKind.Villager,
                                new Vector3(vill.cx + 3.5f + i * 0.2f, vill.vh + 1.02f, vill.cz - 2.5f + i * 1.6f), 0);
                            v.home = vill.Center; v.hasHome = true;
                            v.yaw = 120f + i * 30f;
                        }
                }
            }
            if (qaLeaves && world.Idle)
            {
                qaLeaves = false;
                // This sin/cos vector equals rotating forward by the yaw, matching the builders
                // above. The sideways spread uses world x, not the player's right.
                Vector3 fwd = new Vector3(Mathf.Sin(player.yaw * Mathf.Deg2Rad), 0, Mathf.Cos(player.yaw * Mathf.Deg2Rad));
                for (int i = 0; i < 40; i++)
                    leafFx.Spawn(player.pos + fwd * UnityEngine.Random.Range(2.5f, 6f)
                                 + Vector3.right * UnityEngine.Random.Range(-3f, 3f) + Vector3.up * UnityEngine.Random.Range(1.5f, 5f), false, 1);
            }
            if (qaDungeon && world.Idle)
            {
                qaDungeon = false;
                // This is the default target. Boss-room mode replaces it with the boss dungeon
                // closest to the origin among those returned by DungeonGen.Near for the argument
                // 30*30.
                var dg = DungeonGen.Nearest(player.pos.x, player.pos.z, 4);
                if (qaBossRoom)
                {
                    dg = null;
                    foreach (var cand in DungeonGen.Near(player.pos.x, player.pos.z, 30f * 30f))
                        if (cand.boss && (dg == null || cand.cx * cand.cx + cand.cz * cand.cz < dg.cx * dg.cx + dg.cz * dg.cz))
                            dg = cand;
                }
                if (dg != null)
                {
                    // The player stands on the floor at the dungeon's centre x, pulled back half-1
                    // along -z, and faces +z toward the centre.
                    player.pos = new Vector3(dg.cx + 0.5f, dg.floorY + 1.2f, dg.cz + 0.5f - (dg.half - 1));
                    player.vel = Vector3.zero;
                    player.yaw = 0; player.pitch = 8f;
                    qaIdle = 0f;
                    dg.mobsSpawned = true;   // le camp reste calme, on ne montre qu'un gardien
                    if (qaBossRoom) mobs.Create(MobKind.Boss, dg.Center).dungeonId = dg.id;
                }
            }
            if (qaFind != null && world.Idle)
            {
                // The name must match a B member exactly, or Enum.Parse throws ArgumentException
                // before qaFind is cleared.
                var bb = (B)Enum.Parse(typeof(B), qaFind);
                qaFind = null;
                if (world.FindBlock(bb, out var p))
                {
                    // en vue oblique depuis quelques blocs
                    player.pos = new Vector3(p.x + 4.5f, p.y + 2f, p.z + 0.5f);
                    player.vel = Vector3.zero;
                    player.yaw = -90f; player.pitch = 12f;
                    qaIdle = 0f;
                }
            }
            // The self-test and the persistence test each start once, guarded by their Ran flags.
            if (qaSelfTest && !qaSelfTestRan && world.Idle)
            {
                qaSelfTestRan = true;
                StartCoroutine(SelfTest());
            }
            if (qaPersist && !qaPersistRan && world.Idle)
            {
                qaPersistRan = true;
                StartCoroutine(PersistTest());
            }
            // les tests se terminent d'eux-mêmes (ils quittent l'application)
            if (!qaDone && !qaSelfTest && !qaPersist)
            {
                // capture dès que tout est fini (monde inactif)
                qaIdle = world.Idle ? qaIdle + Time.unscaledDeltaTime : 0;
                // banc : les compteurs sont remis à zéro une fois la population atteinte, pour
                // mesurer le rythme moyen et les pointes pendant le régime établi
                if (qaBench > 0 && !qaBenchReset && qaIdle > 3f)
                {
                    mobs.ResetBench();
                    qaBenchReset = true;
                }
                if (qaIdle > 2.5f + qaHold)
                {
                    qaDone = true;
                    StartCoroutine(QaFinish());
                }
            }
        }

        /// <summary>
        /// Waits for the end of the frame so the capture sees the finished render, then logs totals
        /// and quits 1.5 real seconds later.
        /// </summary>
        IEnumerator QaFinish()
        {
            yield return new WaitForEndOfFrame();
            ScreenCapture.CaptureScreenshot(qaShot);
            // The counts are indexed by (int)B, one entry per block value.
            var counts = world.CountBlocks();
            if (qaBench > 0) Debug.Log("QA BENCH " + mobs.BenchReport());
            Debug.Log($"QA shot {qaShot} chunks={world.ChunkCount} fps={fps:0} " +
                      $"coal={counts[(int)B.Coal]} iron={counts[(int)B.IronOre]} gold={counts[(int)B.GoldOre]} diamond={counts[(int)B.DiamondOre]} " +
                      $"cactus={counts[(int)B.Cactus]} ice={counts[(int)B.Ice]} lava={counts[(int)B.Lava]} torch={counts[(int)B.Torch]} chest={counts[(int)B.Chest]}");
            // This uses a realtime wait, so a zero timescale can't hold up the quit.
            yield return new WaitForSecondsRealtime(1.5f);
            Application.Quit();
        }
        public bool QaMenuMode => qaMenu;

        // Test du circuit complet menu -> création -> chargement -> jeu -> sauvegarde -> retour -> changement de monde.
        IEnumerator PersistTest()
        {
            int pass = 0, fail = 0;
            // Each step records one pass or fail, and the run continues after a failure. The
            // totals are logged at the end.
            void Check(string name, bool ok) { if (ok) pass++; else fail++; Debug.Log("QA TEST " + (ok ? "PASS " : "FAIL ") + name); }

            var info = WorldSlots.Create("QA persist", 987654, 1, 2);
            Check("le monde créé apparaît dans la liste", WorldSlots.List().Exists(w => w.id == info.id));
            StartWorld(info);
            float t0 = Time.realtimeSinceStartup;
            while (!started && Time.realtimeSinceStartup - t0 < 60f) yield return null;
            Check("le monde se charge et la partie démarre", started && cur != null && cur.id == info.id);
            Check("la difficulté choisie est appliquée", Difficulty == 2 && Mathf.Approximately(DamageMult, 1.5f));
            yield return new WaitForSeconds(1f);

            // modifier l'état en conditions réelles
            int px = Mathf.FloorToInt(player.pos.x), py = Mathf.FloorToInt(player.pos.y), pz = Mathf.FloorToInt(player.pos.z);
            var chestCell = new Vector3Int(px + 3, py + 3, pz);
            world.SetBlock(chestCell.x, chestCell.y, chestCell.z, B.Chest);
            OnBlockPlaced(B.Chest, chestCell);
            chests.Open(chestCell)[4] = ItemStack.Make(ItemId.Diamond, 7);
            world.SetBlock(px - 3, py + 3, pz, B.Torch);
            // un four garni : son contenu doit survivre au rechargement
            var furnCell = new Vector3Int(px + 7, py + 3, pz);
            world.SetBlock(furnCell.x, furnCell.y, furnCell.z, B.Furnace);
            // The reload check only asks for input of at least 6 and output of at least 4, which
            // allows some smelting between save and reload. For example, 3 smelts leave 6 ore and
            // 7 ingots.
            var fu = furnaces.Open(furnCell);
            fu.input = ItemStack.Make(ItemId.IronOre, 9); fu.fuel = ItemStack.Make(ItemId.CoalItem, 3);
            fu.output = ItemStack.Make(ItemId.IronIngot, 4);
            // une terre labourée avec une carotte plantée, et des graines dans l'inventaire
            var farmCell = new Vector3Int(px + 5, py + 3, pz + 5);
            world.SetBlock(farmCell.x, farmCell.y, farmCell.z, B.Farmland);
            // Carrot1 is checked after reload through CropType == 1, and through its presence in
            // world.Crops with Farming.Grow still succeeding.
            world.SetBlock(farmCell.x, farmCell.y + 1, farmCell.z, B.Carrot1);
            player.inv.slots[2] = ItemStack.Make(ItemId.Seeds, 4);
            // les animaux apprivoisés et leur progéniture doivent survivre au rechargement
            var bn = mobs.Create(MobKind.Cow, player.pos + new Vector3(4, 1, 4));
            bn.tame = true; mobs.MakeBaby(bn, 150f);
            // inventaire, usure d'outil, armure, soins, succès
            player.inv.slots[0] = ItemStack.Make(ItemId.IronPick); player.inv.slots[0].dur = 111;
            player.inv.slots[1] = ItemStack.Make(ItemId.Apple, 5);
            player.inv.armor[0] = ItemStack.Make(ItemId.DiamondHelmet);
            // Health and food are checked with tolerances of 1.1 and 1, so some regeneration or
            // hunger after reload still passes.
            player.health = 13f; player.food = 9f;
            Ach.Unlock("torch");
            // The position is kept before saving. Only the horizontal distance is compared, within
            // 1.5 blocks.
            Vector3 p0 = player.pos;

            SaveGame();
            Check("la sauvegarde écrit les fichiers du monde",
                File.Exists(Path.Combine(WorldSlots.Dir(info.id), "player.json"))
                && File.Exists(Path.Combine(WorldSlots.Dir(info.id), "chests.json"))
                && File.Exists(Path.Combine(WorldSlots.Dir(info.id), "world.json")));

            ReturnToMenu();
            yield return new WaitForSeconds(0.5f);
            // This checks that the menu is back: no game running, no world loading, and the main
            // page showing.
            Check("retour au menu : plus de partie, écran principal", !started && !loadingWorld && screen == Page.Main);
            var again = WorldSlots.List().Find(w => w.id == info.id);
            Check("le monde est toujours dans la liste avec son nom et sa graine",
                again != null && again.name == "QA persist" && again.seed == 987654 && again.difficulty == 2);

            StartWorld(again);
            t0 = Time.realtimeSinceStartup;
            while (!started && Time.realtimeSinceStartup - t0 < 60f) yield return null;
            Check("la partie redémarre depuis la sauvegarde", started);
            yield return new WaitForSeconds(0.5f);
            Check("position retrouvée", Vector2.Distance(new Vector2(player.pos.x, player.pos.z), new Vector2(p0.x, p0.z)) < 1.5f);
            Check("le coffre posé est toujours là", world.GetBlock(chestCell.x, chestCell.y, chestCell.z) == B.Chest);
            Check("le contenu du coffre est retrouvé", chests.Open(chestCell)[4].id == ItemId.Diamond && chests.Open(chestCell)[4].count == 7);
            // TorchNear confirms the torch is also registered as a light source, not just present
            // as a block.
            Check("la torche posée est toujours là et éclaire", world.GetBlock(px - 3, py + 3, pz) == B.Torch
                && world.TorchNear(new Vector3(px - 2.5f, py + 3.5f, pz + 0.5f), 2f));
            var fu2 = furnaces.Open(furnCell);
            Check("le four posé garde son contenu après le rechargement",
                world.GetBlock(furnCell.x, furnCell.y, furnCell.z) == B.Furnace
                && fu2.input.id == ItemId.IronOre && fu2.input.count >= 6 && fu2.fuel.id == ItemId.CoalItem
                && fu2.output.id == ItemId.IronIngot && fu2.output.count >= 4);
            var stage = new Vector3Int(farmCell.x, farmCell.y + 1, farmCell.z);
            Check("la terre labourée et la culture plantée sont retrouvées",
                world.GetBlock(farmCell.x, farmCell.y, farmCell.z) == B.Farmland
                && Blocks.IsCrop(world.GetBlock(stage.x, stage.y, stage.z))
                && Blocks.CropType(world.GetBlock(stage.x, stage.y, stage.z)) == 1);
            Check("la culture rechargée est suivie et peut encore pousser",
                new List<Vector3Int>(world.Crops).Contains(stage) && Farming.Grow(world, stage));
            Check("les graines de l'inventaire sont retrouvées", player.inv.Count(ItemId.Seeds) == 4);
            Check("le veau apprivoisé est retrouvé après le rechargement", mobs.TameCount == 1 && mobs.HasTameBaby());
            Check("l'inventaire est retrouvé (outil usé compris)",
                player.inv.slots[0].id == ItemId.IronPick && player.inv.slots[0].dur == 111 && player.inv.Count(ItemId.Apple) == 5);
            Check("l'armure est retrouvée", player.inv.armor[0].id == ItemId.DiamondHelmet);
            Check("santé et faim retrouvées", Mathf.Abs(player.health - 13f) < 1.1f && Mathf.Abs(player.food - 9f) < 1f);
            Check("le succès débloqué est retrouvé", Ach.Has("torch"));

            // un portail vers l'Éther, voyage, puis la dimension ne se fait pas oublier au retour
            UsePortal(new Vector3Int(px + 3, py + 8, pz + 3));
            t0 = Time.realtimeSinceStartup;
            while (!started && Time.realtimeSinceStartup - t0 < 90f) yield return null;
            yield return new WaitForSeconds(0.5f);
            Check("on arrive dans l'Éther depuis une vraie partie", CurrentDimension == 1 && started);
            // The lamp at (2,53,8) is checked after reload next to the Ether portal expected at
            // (0,53,0).
            world.SetBlock(2, 53, 8, B.Lamp);
            Vector3 etherP = player.pos;
            SaveGame();
            Check("l'Éther a son propre dossier de sauvegarde",
                Directory.Exists(Path.Combine(WorldSlots.Dir(info.id), "ether")));
            ReturnToMenu();
            yield return new WaitForSeconds(0.5f);
            var again2 = WorldSlots.List().Find(w => w.id == info.id);
            StartWorld(again2);
            t0 = Time.realtimeSinceStartup;
            while (!started && Time.realtimeSinceStartup - t0 < 90f) yield return null;
            yield return new WaitForSeconds(0.5f);
            // After the reload the game must resume in the Ether (dimension 1), within 2 blocks of
            // where it was saved.
            Check("on reprend la partie dans l'Éther, au même endroit", CurrentDimension == 1
                  && Vector3.Distance(player.pos, etherP) < 2f);
            Check("le bloc posé dans l'Éther est retrouvé", world.GetBlock(2, 53, 8) == B.Lamp
                  && world.GetBlock(0, 53, 0) == B.Portal);
            // portalGrace is zeroed before using the Ether-side portal, so the return trip starts
            // from a zero grace value.
            portalGrace = 0f;
            UsePortal(new Vector3Int(0, 53, 0));
            t0 = Time.realtimeSinceStartup;
            while (!started && Time.realtimeSinceStartup - t0 < 90f) yield return null;
            yield return new WaitForSeconds(0.5f);
            Check("retour au monde normal : le coffre et la torche posés avant le voyage sont là",
                CurrentDimension == Dim.Overworld && world.GetBlock(chestCell.x, chestCell.y, chestCell.z) == B.Chest
                && world.GetBlock(px - 3, py + 3, pz) == B.Torch);

            // mise à jour de moteur : le monde d'avant est protégé, une copie est mise de côté
            Vector3 oldPos = player.pos;
            SaveGame();
            ReturnToMenu();
            yield return new WaitForSeconds(0.3f);
            var upd = WorldSlots.List().Find(w => w.id == info.id);
            // Saving the slot with gen 1 and version "1.2.0" makes the next start treat it as an
            // older world.
            upd.gen = 1; upd.gameVersion = "1.2.0";   // comme si le monde venait d'une version antérieure
            WorldSlots.Save(upd);
            StartWorld(upd);
            t0 = Time.realtimeSinceStartup;
            while (!started && Time.realtimeSinceStartup - t0 < 90f) yield return null;
            yield return new WaitForSeconds(0.5f);
            string backup = Path.Combine(WorldSlots.Root, "_sauvegardes", info.id + "-1.2.0");
            Check("mise à jour : une copie de précaution du monde est faite",
                Directory.Exists(backup) && File.Exists(Path.Combine(backup, "player.json"))
                && File.Exists(Path.Combine(backup, "world.json")));
            var upd2 = WorldSlots.List().Find(w => w.id == info.id);
            Check("mise à jour : le monde passe à la nouvelle génération et note la nouvelle version",
                WorldGen.Gen == 5 && cur.gen == 5
                && upd2.gen == 5 && upd2.gameVersion == Version);
            // la transition est bornée : 150 blocs à l'ancienne génération autour de la dernière
            // position, la suite en nouvelle.
            var z = upd2.zones.Length == 1 ? upd2.zones[0] : null;
            // The probes at 149 east and 149 south fall inside the kept zone and the one at 151
            // east falls outside. (120,120) lies about 170 from the centre, so it must use gen 5,
            // which shows the zone is a circle and not a square.
            Check("mise à jour : 150 blocs autour de la dernière position gardent l'ancienne génération",
                z != null && z.r == 150 && z.gen == 1
                && Vector2.Distance(new Vector2(z.x, z.z), new Vector2(oldPos.x, oldPos.z)) < 3f
                && WorldGen.GenAt(z.x + 149, z.z) == 1
                && WorldGen.GenAt(z.x, z.z - 149) == 1
                && WorldGen.GenAt(z.x + 151, z.z) == 5
                && WorldGen.GenAt(z.x + 120, z.z + 120) == 5);
            Check("mise à jour : les constructions du joueur sont intactes",
                world.GetBlock(chestCell.x, chestCell.y, chestCell.z) == B.Chest
                && world.GetBlock(farmCell.x, farmCell.y, farmCell.z) == B.Farmland);
            // This removes the backup, ignoring any IO error, and sets WorldGen.Gen back to 5.
            try { if (Directory.Exists(backup)) Directory.Delete(backup, true); } catch (Exception) { }
            WorldGen.Gen = 5;

            ReturnToMenu();
            yield return new WaitForSeconds(0.3f);
            // The slot is deleted after returning to the menu, so it is no longer the running
            // world.
            WorldSlots.Delete(info.id);
            Check("la suppression retire le monde de la liste", !WorldSlots.List().Exists(w => w.id == info.id));

            // One summary line reports the counts, then the app quits after a short real-time
            // delay.
            Debug.Log($"QA TEST RESULT pass={pass} fail={fail}");
            yield return new WaitForSeconds(0.5f);
            Application.Quit();
        }

        /// <summary>
        /// Draws an immediate-mode colour swatch with a 3 px frame, gold when selected and
        /// translucent black otherwise. It returns true on the frame the invisible button over r is
        /// clicked, so it must be called from OnGUI.
        /// </summary>
        bool Swatch(Rect r, Color c, bool selected)
        {
            var tex = Texture2D.whiteTexture;
            GUI.color = selected ? new Color(1f, 0.9f, 0.4f) : new Color(0f, 0f, 0f, 0.7f);
            GUI.DrawTexture(new Rect(r.x - 3f, r.y - 3f, r.width + 6f, r.height + 6f), tex);
            GUI.color = c;
            GUI.DrawTexture(r, tex);
            // GUI.color is global, so it is reset to white to keep later GUI calls untinted.
            GUI.color = Color.white;
            return GUI.Button(r, GUIContent.none, GUIStyle.none);
        }

        /// <summary>
        /// Saves the settings, refreshes the held arm when there is one, and goes back one screen.
        /// </summary>
        void SkinDone()
        {
            settings.Save();
            if (held != null) held.RefreshArm();
            Back();
        }
    }
}
