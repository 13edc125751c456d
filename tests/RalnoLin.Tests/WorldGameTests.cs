/*
 * Covers leaf decay, crop growth and drops, farmland reverting, and the on-disk world slots:
 * create, list, save, delete, seed parsing, backup before an update and migration of the old
 * single save. The world tests build a small loaded VoxelWorld through WorldTests' helpers and lay
 * its stone floor, then drive LeafDecay and Farming ticks by hand. The WorldGen collection makes
 * xUnit run these one at a time with the other classes in it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using RalnoLin;
using UnityEngine;
using Xunit;

namespace RalnoLin.Tests
{
    // Feuillage, cultures et mondes du joueur : ces classes ne se compilent qu'avec tout le jeu.
    [Collection("WorldGen")]
    public class WorldGameTests
    {
        /// <summary>
        /// Four logs from y 41 to 44 and a 5×5 leaf layer on each of y 43 to 45; the air check
        /// keeps the two logs inside that box, so each tree gets 73 leaves.
        /// </summary>
        static void Tree(VoxelWorld w, int x, int z)
        {
            for (int y = 41; y <= 44; y++) w.SetBlock(x, y, z, B.Log);
            for (int dx = -2; dx <= 2; dx++)
                for (int dz = -2; dz <= 2; dz++)
                    for (int y = 43; y <= 45; y++)
                        if (w.GetBlock(x + dx, y, z + dz) == B.Air) w.SetBlock(x + dx, y, z + dz, B.Leaves);
        }

        /// <summary>
        /// Quarter-second ticks: one second is four ticks (t = 0, 0.25, 0.5, 0.75), eight seconds
        /// is 32.
        /// </summary>
        static void Run(VoxelWorld w, float seconds)
        {
            for (float t = 0; t < seconds; t += 0.25f) LeafDecay.Tick(w, 0.25f);
        }

        [Fact]
        public void LeavesAroundACutTrunkFallAndOthersStay()
        {
            var w = WorldTests.NewWorld(9);
            WorldTests.Load(w);
            WorldTests.Floor(w);
            Tree(w, 2, 8);
            Tree(w, 12, 8);                                      // assez loin : garde son tronc
            for (int y = 44; y >= 41; y--)
            {
                LeafDecay.OnLogBroken(B.Log, new Vector3Int(2, y, 8));   // avant que la case se vide, comme Game
                w.SetBlock(2, y, 8, B.Air);
            }
            Run(w, 1f);
            // After only four ticks some leaves are still queued, so decay is spread over time.
            Assert.True(LeafDecay.Pending > 0);
            // Counts leaves in the slice x 0 to 4, y 43 to 45 through the cut trunk at z 8; it
            // starts with 13, since two of its 15 cells held logs.
            int left = 0;
            for (int dx = -2; dx <= 2; dx++)
                for (int y = 43; y <= 45; y++) if (w.GetBlock(2 + dx, y, 8) == B.Leaves) left++;
            Assert.True(left > 3);                                  // peu à peu, pas d'un coup
            Run(w, 8f);
            // Eight more seconds empty the queue, and every cell of that slice, trunk cells
            // included, is air.
            Assert.Equal(0, LeafDecay.Pending);
            for (int dx = -2; dx <= 2; dx++)
                for (int y = 43; y <= 45; y++) Assert.Equal(B.Air, w.GetBlock(2 + dx, y, 8));
            // x 10 is the outer edge of the second tree's leaves, two blocks from its own trunk;
            // it and the leaf over the kept trunk must survive.
            Assert.Equal(B.Leaves, w.GetBlock(10, 44, 8));
            Assert.Equal(B.Leaves, w.GetBlock(12, 45, 8));
        }

        [Fact]
        public void CropGrowsThroughItsStagesAndDropsWhenRipe()
        {
            var w = WorldTests.NewWorld(10);
            WorldTests.Load(w);
            WorldTests.Floor(w);
            var cell = new Vector3Int(5, 42, 5);
            w.SetBlock(5, 41, 5, B.Farmland);
            w.SetBlock(5, 42, 5, B.Wheat0);
            // Setting the crop block alone registers its cell in w.Crops.
            Assert.Contains(cell, w.Crops);

            var early = new List<ItemStack>();
            // At stage 0 the drop is a single stack of seeds.
            Farming.CropDrops(w.GetBlock(5, 42, 5), early);
            Assert.Single(early);
            Assert.Equal(ItemId.Seeds, early[0].id);

            for (int stage = 1; stage <= 3; stage++) Farming.Tick(w, 1000f);   // un stade par tirage, sûr
            // Three ticks take Wheat0 to WheatM, and Grow then reports no further stage.
            Assert.Equal(B.WheatM, w.GetBlock(5, 42, 5));
            Assert.False(Farming.Grow(w, cell));

            var ripe = new List<ItemStack>();
            // A ripe wheat yields one wheat plus 1 to 3 seeds; ripe carrots give one stack of 2 to
            // 4.
            Farming.CropDrops(B.WheatM, ripe);
            Assert.Contains(ripe, s => s.id == ItemId.Wheat && s.count == 1);
            Assert.Contains(ripe, s => s.id == ItemId.Seeds && s.count >= 1 && s.count <= 3);
            var carrots = new List<ItemStack>();
            Farming.CropDrops(B.CarrotM, carrots);
            Assert.Single(carrots);
            Assert.InRange(carrots[0].count, 2, 4);
        }

        [Fact]
        public void FarmlandUnderASolidBlockTurnsBackToDirt()
        {
            var w = WorldTests.NewWorld(11);
            WorldTests.Load(w);
            WorldTests.Floor(w);
            w.SetBlock(6, 41, 6, B.Farmland);
            w.SetBlock(6, 42, 6, B.Planks);
            // One 1.5-second tick is enough to revert covered farmland and remove its cell from
            // w.Crops.
            Farming.Tick(w, 1.5f);
            Assert.Equal(B.Dirt, w.GetBlock(6, 41, 6));
            Assert.DoesNotContain(new Vector3Int(6, 41, 6), w.Crops);
        }

        [Fact]
        public void WorldSlotIsCreatedListedSavedAndDeleted()
        {
            // Made with 2 and 0 after the seed; below it reads back as Créatif and Paisible.
            var info = WorldSlots.Create("Île d'essai", 4242, 2, 0);
            var other = WorldSlots.Create("Île d'essai", 1, 1, 1);
            try
            {
                Assert.NotEqual(info.id, other.id);                   // même nom, autre dossier
                // Create writes world.json into the slot folder straight away.
                Assert.True(File.Exists(Path.Combine(WorldSlots.Dir(info.id), "world.json")));
                info.playSeconds = 90f;
                info.zones = new[] { new GenZone { x = 3, z = 4, r = 150, gen = 1 } };
                info.lastPlayed = WorldSlots.Now() + 60;              // joué en dernier
                WorldSlots.Save(info);
                // List must carry back what Save stored: play time, zone radius and seed.
                List<WorldInfo> list = WorldSlots.List();
                Assert.Equal(info.id, list[0].id);                    // le plus récent d'abord
                Assert.Equal(4242, list[0].seed);
                Assert.Equal(90f, list[0].playSeconds);
                Assert.Equal(150, list[0].zones[0].r);
                Assert.Equal("Créatif", list[0].ModeName);
                Assert.Equal("Paisible", list[0].DifficultyName);
            }
            finally { WorldSlots.Delete(info.id); WorldSlots.Delete(other.id); }
            // After Delete neither id is listed.
            Assert.DoesNotContain(WorldSlots.List(), x => x.id == info.id || x.id == other.id);
        }

        [Fact]
        public void SeedTextGivesANumber()
        {
            // Numeric text is trimmed and taken as the number; other text gives the same number
            // every time, and one changed letter changes it.
            Assert.Equal(123, WorldSlots.ParseSeed(" 123 "));
            Assert.Equal(WorldSlots.ParseSeed("ralnolin"), WorldSlots.ParseSeed("ralnolin"));
            Assert.NotEqual(WorldSlots.ParseSeed("ralnolin"), WorldSlots.ParseSeed("ralnolim"));
        }

        [Fact]
        public void WorldFromAnotherVersionIsCopiedBeforeUpdate()
        {
            var info = WorldSlots.Create("Copie", 5, 1, 1);
            // The backup folder sits under Root/_sauvegardes, named after the slot id and its
            // previous game version.
            string backup = Path.Combine(WorldSlots.Root, "_sauvegardes", info.id + "-1.2.0");
            try
            {
                File.WriteAllText(Path.Combine(WorldSlots.Dir(info.id), "player.json"), "{}");
                Directory.CreateDirectory(Path.Combine(WorldSlots.Dir(info.id), "chunks"));
                File.WriteAllText(Path.Combine(WorldSlots.Dir(info.id), "chunks", "0_0.bin"), "x");
                info.gameVersion = "1.2.0";
                // With gameVersion set to 1.2.0, the whole slot is copied there, the chunks
                // subfolder and world.json included.
                WorldSlots.BackupForUpdate(info);
                Assert.True(File.Exists(Path.Combine(backup, "player.json")));
                Assert.True(File.Exists(Path.Combine(backup, "world.json")));
                Assert.True(File.Exists(Path.Combine(backup, "chunks", "0_0.bin")));
                // The backup folder lives beside the slots but must not be listed as a world.
                Assert.DoesNotContain(WorldSlots.List(), x => x.id == "_sauvegardes");
            }
            finally
            {
                WorldSlots.Delete(info.id);
                if (Directory.Exists(backup)) Directory.Delete(backup, true);
            }
        }

        [Fact]
        public void LegacySaveBecomesASlot()
        {
            // The old single save is a folder named world directly under persistentDataPath.
            string old = Path.Combine(Application.persistentDataPath, "world");
            Directory.CreateDirectory(Path.Combine(old, "chunks"));
            File.WriteAllText(Path.Combine(old, "player.json"), "{\"seed\":31337,\"mode\":2,\"x\":4.5}");
            // Migration removes the old folder and makes a slot keeping its seed, mode and chunks
            // folder.
            WorldSlots.MigrateLegacy();
            Assert.False(Directory.Exists(old));
            // Found by seed, since the new slot's id isn't known here.
            WorldInfo slot = WorldSlots.List().Find(x => x.seed == 31337);
            try
            {
                Assert.NotNull(slot);
                Assert.Equal(2, slot.mode);
                Assert.True(slot.gen < 5);                        // l'ancien terrain reste autour du joueur
                Assert.True(Directory.Exists(Path.Combine(WorldSlots.Dir(slot.id), "chunks")));
            }
            finally { if (slot != null) WorldSlots.Delete(slot.id); }
        }
    }
}
