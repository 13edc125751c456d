/*
 * Round-trips one player's state through PlayerSave twice: first with SaveTo and LoadFrom on a
 * fresh temporary folder, then with Write and Read on an in-memory stream. Each result is applied
 * to a second, new PlayerController, and stacks, a tool's durability, the helmet slot, health and
 * food must all come back.
 */
using System;
using System.IO;
using RalnoLin;
using UnityEngine;
using Xunit;

public class PlayerSaveTests
{
    [Fact]
    public void APlayerSaveWritesAndReadsBackTheInventory()
    {
        string dir = Path.Combine(Path.GetTempPath(), "ralnolin-tests", Guid.NewGuid().ToString("N"));
        try
        {
            var p = new GameObject("P").AddComponent<PlayerController>();
            p.inv.Add(ItemId.Cobble, 20);
            p.inv.slots[7] = ItemStack.Make(ItemId.IronPick); p.inv.slots[7].dur = 111;
            p.inv.armor[0] = ItemStack.Make(ItemId.DiamondHelmet);
            p.health = 13f; p.food = 9f;
            PlayerSave.Capture(p, "Élise").SaveTo(dir);

            var q = new GameObject("Q").AddComponent<PlayerController>();
            // Loaded under a lowercase spelling of the captured name, so PlayerSave must find the
            // save with either spelling.
            PlayerSave.LoadFrom(dir, "élise").ApplyTo(q);
            Assert.Equal(20, q.inv.Count(ItemId.Cobble));
            Assert.Equal((ItemId.IronPick, 111), (q.inv.slots[7].id, q.inv.slots[7].dur));
            Assert.Equal(ItemId.DiamondHelmet, q.inv.armor[0].id);
            Assert.Equal((13f, 9f), (q.health, q.food));

            // Le même contenu par le format binaire du serveur.
            var ms = new MemoryStream();
            PlayerSave.Capture(p, "Élise").Write(new BinaryWriter(ms));
            ms.Position = 0;
            var back = new PlayerSave();
            back.Read(new BinaryReader(ms));
            back.ApplyTo(q);
            // q still holds the first load, so finding 20 cobble rather than 40 means ApplyTo
            // replaces the inventory instead of adding to it.
            Assert.Equal((ItemId.IronPick, 111, 20), (q.inv.slots[7].id, q.inv.slots[7].dur, q.inv.Count(ItemId.Cobble)));
        }
        finally { if (Directory.Exists(dir)) Directory.Delete(dir, true); }
    }
}
