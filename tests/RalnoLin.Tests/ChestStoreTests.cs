/*
 * Exercises ChestStore against a fresh temporary folder. Placed chests are saved to chests.json
 * and reloaded, and a damaged file is kept as a .bak copy. Two adjacent chests share one 54-slot
 * array that splits again when one goes, and a generated chest's loot depends only on the seed and
 * its cell. IsChest is the predicate the store asks to know whether a cell still holds a chest;
 * the tests feed it from a HashSet they can change. The class sits in the WorldGen collection
 * because one test sets static WorldGen fields.
 */
using System;
using System.Collections.Generic;
using System.IO;
using RalnoLin;
using UnityEngine;
using Xunit;

[Collection("WorldGen")]
public class ChestStoreTests
{
    // Cases hors du monde (y 500) : la génération n'y pose aucun coffre.
    static readonly Vector3Int A = new Vector3Int(4, 500, 9), Bc = new Vector3Int(5, 500, 9);

    /// <summary>
    /// A GUID in "N" form makes each test's folder unique; each test deletes its folder in a
    /// finally block.
    /// </summary>
    static string NewDir() { return Path.Combine(Path.GetTempPath(), "ralnolin-tests", Guid.NewGuid().ToString("N")); }

    [Fact]
    public void ChestContentsSurviveASaveAndAReload()
    {
        string dir = NewDir();
        try
        {
            var chests = new HashSet<Vector3Int> { A };
            var store = new ChestStore(dir, 42) { IsChest = chests.Contains };
            store.Place(A);
            store.Open(A)[4] = ItemStack.Make(ItemId.Diamond, 7);
            store.Open(A)[26] = ItemStack.Make(ItemId.IronPick, 1, 30);
            store.Save();
            Assert.True(File.Exists(Path.Combine(dir, "chests.json")));
            // A second store over the same folder and seed has to read the file back. Slot 26 is
            // the last of 27 and also carries the durability 30 in dur.
            ItemStack[] got = new ChestStore(dir, 42) { IsChest = chests.Contains }.Open(A);
            Assert.Equal(27, got.Length);
            Assert.Equal((ItemId.Diamond, 7), (got[4].id, got[4].count));
            Assert.Equal((ItemId.IronPick, 30), (got[26].id, got[26].dur));

            // Un fichier abîmé : le coffre repart vide, le fichier reste à côté de la sauvegarde suivante.
            string file = Path.Combine(dir, "chests.json"), cut = File.ReadAllText(file).Substring(0, 40);
            File.WriteAllText(file, cut);
            new ChestStore(dir, 42).Save();
            Assert.Equal(cut, File.ReadAllText(file + ".bak"));
        }
        finally { if (Directory.Exists(dir)) Directory.Delete(dir, true); }
    }

    [Fact]
    public void TwoChestsSideBySideShareFiftyFourSlotsAndSplitWhenOneGoes()
    {
        string dir = NewDir();
        try
        {
            var chests = new HashSet<Vector3Int> { A, Bc };
            var store = new ChestStore(dir, 1) { IsChest = chests.Contains };
            store.Place(A);
            store.Open(A)[0] = ItemStack.Make(ItemId.Torch, 5);
            store.Place(Bc);
            ItemStack[] both = store.Open(Bc);
            // Placing Bc beside A turns the pair into one array of 2 × 27 = 54 slots, and both
            // cells return the same instance.
            Assert.Equal(54, both.Length);
            Assert.Same(both, store.Open(A));
            Assert.Equal(ItemId.Torch, both[0].id);                         // la moitié de l'ouest d'abord
            both[30] = ItemStack.Make(ItemId.Apple, 3);
            store.Save();
            var again = new ChestStore(dir, 1) { IsChest = chests.Contains };
            Assert.Equal(ItemId.Apple, again.Open(A)[30].id);
            chests.Remove(A);
            ItemStack[] left = again.Open(Bc);
            // With A no longer a chest, Bc keeps only its own half. Shared slot 30 lies in the
            // second half, so it becomes Bc's slot 30 − 27 = 3.
            Assert.Equal(27, left.Length);
            Assert.Equal((ItemId.Apple, 3), (left[3].id, left[3].count));
        }
        finally { if (Directory.Exists(dir)) Directory.Delete(dir, true); }
    }

    [Fact]
    public void AGeneratedChestIsFilledOnceFromTheSeedAndItsCell()
    {
        string dir = NewDir();
        try
        {
            WorldGen.Seed = 20261006; WorldGen.Dimension = 0;
            // The seed and dimension are set before DungeonGen is queried, since generation reads
            // these statics. The first chest of the first dungeon near the origin is used.
            Vector3Int p = DungeonGen.Near(0, 0, 400)[0].chests[0];
            var store = new ChestStore(dir, 20261006) { IsChest = c => false };   // tronçon non chargé
            ItemStack[] loot = store.Open(p);
            Assert.Contains(loot, s => !s.Empty);
            // A store with no folder has no file to read, so this equality shows the loot comes
            // from the seed and cell alone.
            Assert.Equal(loot, new ChestStore(null, 20261006).Open(p));      // même graine, même case
            Array.Clear(loot);
            store.Save();
            // The emptied chest is saved and reloaded, and it must stay empty: generation fills a
            // chest only once.
            Assert.All(new ChestStore(dir, 20261006).Open(p), s => Assert.True(s.Empty));   // vidé : pas de nouveau butin
            var placed = new ChestStore(null, 20261006);
            placed.Place(p);
            Assert.All(placed.Open(p), s => Assert.True(s.Empty));            // un coffre posé commence vide
        }
        finally { if (Directory.Exists(dir)) Directory.Delete(dir, true); }
    }
}
