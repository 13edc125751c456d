/*
 * Drives a real VoxelWorld outside the engine loop to check seeding, chunk saving and unloading,
 * raycasts, rune portals and water flow. NewWorld, Frame, Load and Floor are shared with
 * WorldGameTests: build with radius 2 and a viewer at height 60, call the private Update and
 * LateUpdate by reflection until the world is Ready and Idle, then lay a stone-floored box to work
 * in. Tests run one at a time in the WorldGen collection because WorldGen.Seed is static.
 */
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;
using RalnoLin;
using UnityEngine;
using Xunit;

namespace RalnoLin.Tests
{
    // Le monde : génération, sauvegarde, rayon, portail, eau. WorldGen.Seed est partagé :
    // ces tests passent l'un après l'autre.
    [Collection("WorldGen")]
    public class WorldTests
    {
        const BindingFlags Priv = BindingFlags.Instance | BindingFlags.NonPublic;
        /// <summary>
        /// Both methods are private, so they are looked up once by reflection and Frame calls them
        /// in the engine's order.
        /// </summary>
        static readonly MethodInfo update = typeof(VoxelWorld).GetMethod("Update", Priv), late = typeof(VoxelWorld).GetMethod("LateUpdate", Priv);

        internal static VoxelWorld NewWorld(int seed, float x = 8f, float z = 8f)
        {
            var w = new GameObject("World").AddComponent<VoxelWorld>();
            w.radius = 2;
            w.Init(seed, null);
            w.viewer = new GameObject("Viewer").transform;
            // The default x 8, z 8 is the middle of chunk (0, 0).
            w.viewer.position = new Vector3(x, 60f, z);
            return w;
        }

        // Ce que fait la boucle du moteur pour le monde, image après image.
        internal static void Frame(VoxelWorld w) { update.Invoke(w, null); late.Invoke(w, null); }

        internal static void Load(VoxelWorld w)
        {
            var sw = Stopwatch.StartNew();
            // Pauses 2 ms between frames and gives up after 60 seconds, so a stuck load fails the
            // assert instead of hanging.
            do { Frame(w); Thread.Sleep(2); } while (!(w.Ready && w.Idle) && sw.Elapsed.TotalSeconds < 60);
            Assert.True(w.Ready && w.Idle, "le monde se charge");
        }

        // Un plancher de pierre à y = 40, de l'air au-dessus, de -4 à 20 en x et z.
        internal static void Floor(VoxelWorld w)
        {
            for (int x = -4; x <= 20; x++)
                for (int z = -4; z <= 20; z++)
                {
                    // Each of the 25×25 columns gets stone at 40 and air from 41 to 56.
                    w.PutQuiet(x, 40, z, B.Stone, out _);
                    for (int y = 41; y <= 56; y++) w.PutQuiet(x, y, z, B.Air, out _);
                }
            Fluids.Clear();
        }

        [Fact]
        public void SameSeedGivesSameChunk()
        {
            var w = NewWorld(1234);
            Load(w);
            // Cloned so the later comparison uses its own copy of this chunk's bytes.
            byte[] first = (byte[])w.GetChunk(0, 0).data.Clone();
            Assert.True(w.GetChunk(0, 0).meshed);

            // With an empty folder and false, the switch drops every chunk at once and the world
            // must load again.
            w.SwitchTo(98765, "", false);
            Assert.Equal(98765, WorldGen.Seed);                  // la graine change tout de suite
            Assert.Null(w.GetChunk(0, 0));
            Load(w);
            Assert.NotEqual(first, w.GetChunk(0, 0).data);

            w.SwitchTo(1234, "", false);
            Load(w);
            // Back on seed 1234 the regenerated chunk matches the copied bytes exactly.
            Assert.Equal(first, w.GetChunk(0, 0).data);
        }

        [Fact]
        public void PlacedBlockIsSavedAndReloaded()
        {
            string dir = TestEnv.NewDir();
            var w = NewWorld(77);
            w.SwitchTo(77, dir, true);
            Load(w);
            w.SetBlock(3, 90, 5, B.Chest);
            w.SwitchTo(77, dir, true);                           // sauvegarde, puis oublie tout
            // Chunk files are named cx_cz.bin under chunks; (3, 5) falls in chunk 0_0.
            Assert.True(File.Exists(Path.Combine(dir, "chunks", "0_0.bin")));
            // Right after the switch nothing is loaded, and GetBlock answers Air.
            Assert.Equal(B.Air, w.GetBlock(3, 90, 5));
            Load(w);
            Assert.Equal(B.Chest, w.GetBlock(3, 90, 5));
        }

        [Fact]
        public void ChunkLeftBehindKeepsItsEdit()
        {
            string dir = TestEnv.NewDir();
            var w = NewWorld(78);
            w.SwitchTo(78, dir, true);
            Load(w);
            // x -20 is in chunk -2, since -20 >> 4 is -2.
            w.SetBlock(-20, 91, 10, B.Torch);
            // x 400 is chunk 25, far outside radius 2, so a single frame unloads and writes the
            // chunk.
            w.viewer.position = new Vector3(400f, 60f, 8f);
            Frame(w);
            Assert.Null(w.GetChunk(-2, 0));                      // déchargé...
            Assert.True(File.Exists(Path.Combine(dir, "chunks", "-2_0.bin")));   // ...et écrit
            w.viewer.position = new Vector3(-20f, 60f, 10f);
            Load(w);
            Assert.Equal(B.Torch, w.GetBlock(-20, 91, 10));
            // The point is the centre of the torch's cell, so the reloaded world still knows the
            // torch is there.
            Assert.True(w.TorchNear(new Vector3(-19.5f, 91.5f, 10.5f), 1f));
        }

        [Fact]
        public void WorldWithoutPersistWritesNothing()
        {
            string dir = TestEnv.NewDir();
            var w = NewWorld(79);
            w.SwitchTo(79, dir, false);
            Load(w);
            w.SetBlock(3, 90, 5, B.Chest);
            // Even an explicit SaveAll writes nothing when persist was false.
            w.SaveAll();
            w.SwitchTo(79, dir, false);
            Assert.False(Directory.Exists(Path.Combine(dir, "chunks")));
        }

        [Fact]
        public void RaycastFindsFirstSolidBlockAndEntryFace()
        {
            var w = NewWorld(5);
            Load(w);
            Floor(w);
            w.SetBlock(8, 43, 5, B.Stone);
            // From x 3.5 to the stone's face at x 8 is 4.5, entering through the -x face.
            Assert.True(w.Raycast(new Vector3(3.5f, 43.5f, 5.5f), Vector3.right, 10f, out var cell, out var normal));
            Assert.Equal(new Vector3Int(8, 43, 5), cell);
            Assert.Equal(new Vector3Int(-1, 0, 0), normal);
            Assert.Equal(4.5f, w.LastHitT, 3);

            w.SetBlock(5, 41, 5, B.Water);                       // l'eau se traverse
            // Down from y 50.5 the water is passed and the floor's top at y 41 is reached after
            // 9.5.
            Assert.True(w.Raycast(new Vector3(5.5f, 50.5f, 5.5f), Vector3.down, 20f, out cell, out normal));
            Assert.Equal(new Vector3Int(5, 40, 5), cell);
            Assert.Equal(Vector3Int.up, normal);
            Assert.Equal(9.5f, w.LastHitT, 3);

            w.SetBlock(12, 41, 12, Blocks.Slab(0));              // une dalle se touche sur sa boîte
            // A hit after 9 puts the contact at y 41.5, half way up the slab's cell.
            Assert.True(w.Raycast(new Vector3(12.5f, 50.5f, 12.5f), Vector3.down, 20f, out cell, out normal));
            Assert.Equal(new Vector3Int(12, 41, 12), cell);
            Assert.Equal(Vector3Int.up, normal);
            Assert.Equal(9f, w.LastHitT, 3);

            // A range of 4 stops short of the 4.5 needed.
            Assert.False(w.Raycast(new Vector3(3.5f, 43.5f, 5.5f), Vector3.right, 4f, out _, out _));
        }

        // Cadre de pierres runiques le long de X : intérieur x 2..3, y 41..43, z = 2.
        static void RuneFrame(VoxelWorld w, bool withTop)
        {
            for (int y = 41; y <= 43; y++) { w.SetBlock(1, y, 2, B.RuneStone); w.SetBlock(4, y, 2, B.RuneStone); }
            // Without withTop only x 2 of the top row is placed, leaving (3, 44) open.
            for (int x = 2; x <= 3; x++) { w.SetBlock(x, 40, 2, B.RuneStone); if (withTop || x == 2) w.SetBlock(x, 44, 2, B.RuneStone); }
        }

        [Fact]
        public void RuneFrameLightsAndCollapsesWhenAFrameStoneGoes()
        {
            var w = NewWorld(6);
            Load(w);
            Floor(w);
            RuneFrame(w, false);
            Assert.False(Portals.TryActivate(w, new Vector3Int(1, 41, 2)));     // il manque une pierre
            RuneFrame(w, true);
            // With the frame closed, activation fills the 2×3 interior with portal.
            Assert.True(Portals.TryActivate(w, new Vector3Int(1, 41, 2)));
            for (int x = 2; x <= 3; x++)
                for (int y = 41; y <= 43; y++) Assert.Equal(B.Portal, w.GetBlock(x, y, 2));

            w.SetBlock(4, 42, 2, B.Air);
            // Collapse is called by hand after the side stone goes, and it clears the whole
            // interior.
            Portals.Collapse(w, new Vector3Int(4, 42, 2));
            for (int x = 2; x <= 3; x++)
                for (int y = 41; y <= 43; y++) Assert.Equal(B.Air, w.GetBlock(x, y, 2));
        }

        [Fact]
        public void PouredWaterSpreadsByLevelsStopsAndDriesUp()
        {
            var w = NewWorld(7);
            Load(w);
            Floor(w);
            w.SetBlock(8, 41, 8, B.Water);
            Fluids.Settle(w, 40);
            // Flow(k) lies k blocks out along +x for k 1 to 7, the eighth block stays air, and the
            // diagonal (9, 9) is two steps away, hence Flow2.
            for (int k = 1; k <= 7; k++) Assert.Equal(Blocks.Flow(k), w.GetBlock(8 + k, 41, 8));
            Assert.Equal(B.Air, w.GetBlock(16, 41, 8));
            Assert.Equal(B.Flow2, w.GetBlock(9, 41, 9));
            Assert.Equal(B.Air, w.GetBlock(8, 42, 8));

            w.SetBlock(8, 41, 8, B.Air);                          // sans source, elle s'assèche
            Fluids.Settle(w, 80);
            // Settling with 80 leaves every cell from the old source to the seventh block dry.
            for (int k = 0; k <= 7; k++) Assert.Equal(B.Air, w.GetBlock(8 + k, 41, 8));
        }

        [Fact]
        public void WaterFallsWithoutSpreadingAndSpreadsAgainBelow()
        {
            var w = NewWorld(8);
            Load(w);
            Floor(w);
            for (int y = 41; y <= 45; y++) w.SetBlock(8, y, 8, B.Cobble);      // un pilier, une source dessus
            w.SetBlock(8, 46, 8, B.Water);
            Fluids.Settle(w, 40);
            Assert.Equal(B.Flow1, w.GetBlock(9, 46, 8));
            Assert.Equal(B.Air, w.GetBlock(10, 46, 8));          // l'eau qui tombe ne s'étale pas
            // The landing cell beside the pillar keeps level 1, so the fall uses up no level.
            Assert.Equal(B.Flow1, w.GetBlock(9, 41, 8));         // elle descend jusqu'au sol...
            Assert.Equal(B.Flow2, w.GetBlock(10, 41, 8));        // ...et s'y étale
        }
    }
}
