/*
 * Drives single furnaces through FurnaceStore.Step in half-second ticks. The tests check how long
 * a cook takes, how fuel burns and runs out, that a full or different output blocks smelting, that
 * one recipe needs three inputs, and that a furnace keyed by its cell survives a save and reload.
 */
using System;
using System.IO;
using RalnoLin;
using UnityEngine;
using Xunit;

public class FurnaceTests
{
    static void Run(Furnace f, float seconds)
    {
        // Seconds are split into 0.5 s steps: 5.5 s is 11 steps and 120 s is 240 steps.
        for (float t = 0; t < seconds; t += 0.5f) FurnaceStore.Step(f, 0.5f);
    }

    [Fact]
    public void OreBecomesAnIngotWithCoalAndStopsWhenTheFuelRunsOut()
    {
        var f = new Furnace { input = ItemStack.Make(ItemId.IronOre, 10), fuel = ItemStack.Make(ItemId.CoalItem) };
        // No ingot after 5.5 s but one at 6 s, so a cook takes 6 s; one coal's 48 s covers 48 / 6
        // = 8 cooks.
        Run(f, 5.5f);
        Assert.True(f.output.Empty);
        Run(f, 0.5f);
        Assert.Equal(ItemId.IronIngot, f.output.id);
        Assert.Equal(1, f.output.count);
        Assert.True(f.fuel.Empty && f.burn > 0f);
        Run(f, 120f);                                                      // un charbon = 48 s = 8 cuissons
        // 8 ingots out of 10 ore leave 2 ore, and the burn timer is back at 0.
        Assert.Equal(8, f.output.count);
        Assert.Equal(2, f.input.count);
        Assert.Equal(0f, f.burn);
        f.fuel = ItemStack.Make(ItemId.Stick);                             // 3 s : une demi-cuisson, perdue
        Run(f, 10f);
        Assert.True(f.output.count == 8 && f.fuel.Empty);
    }

    [Fact]
    public void NothingBurnsWhenTheOutputIsFullOrTheInputDoesNotSmelt()
    {
        // A full stack of 64 ingots blocks the cook: no ore is used, no fuel is lit, and burn
        // stays 0.
        var f = new Furnace { input = ItemStack.Make(ItemId.IronOre, 3), fuel = ItemStack.Make(ItemId.CoalItem, 2), output = ItemStack.Make(ItemId.IronIngot, 64) };
        Run(f, 10f);
        Assert.True(f.input.count == 3 && f.fuel.count == 2 && f.burn == 0f);
        f.output = ItemStack.Make(ItemId.GoldIngot, 1);                    // autre objet dans la sortie
        Run(f, 10f);
        Assert.True(f.input.count == 3 && f.fuel.count == 2);
        var shards = new Furnace { input = ItemStack.Make(ItemId.EtherShard, 2), fuel = ItemStack.Make(ItemId.CoalItem) };
        Run(shards, 10f);                                                  // 3 éclats par lingot
        // Two shards are not enough for a cook, so the coal is never lit and fuel stays at 1.
        Assert.True(shards.output.Empty && shards.fuel.count == 1);
        shards.input.count = 3;
        // With 3 shards, 6 s gives one ether ingot and empties the input.
        Run(shards, 6f);
        Assert.True(shards.input.Empty && shards.output.id == ItemId.EtherIngot);
    }

    [Fact]
    public void FurnaceContentsSurviveASaveAndAReload()
    {
        string dir = Path.Combine(Path.GetTempPath(), "ralnolin-tests", Guid.NewGuid().ToString("N"));
        try
        {
            var cell = new Vector3Int(12, 40, -7);
            var store = new FurnaceStore(dir);
            // Open returns the furnace at that cell. A cell never filled comes back with an empty
            // input, as the last assert shows.
            Furnace f = store.Open(cell);
            f.input = ItemStack.Make(ItemId.IronOre, 9); f.fuel = ItemStack.Make(ItemId.CoalItem, 3);
            f.output = ItemStack.Make(ItemId.IronIngot, 4); f.burn = 20f; f.burnMax = 48f; f.progress = 2f;
            store.Save();
            Furnace g = new FurnaceStore(dir).Open(cell);
            Assert.Equal((ItemId.IronOre, 9, ItemId.CoalItem, 3, ItemId.IronIngot, 4), (g.input.id, g.input.count, g.fuel.id, g.fuel.count, g.output.id, g.output.count));
            Assert.Equal((20f, 48f, 2f), (g.burn, g.burnMax, g.progress));
            Assert.True(new FurnaceStore(dir).Open(new Vector3Int(0, 40, 0)).input.Empty);
        }
        finally { if (Directory.Exists(dir)) Directory.Delete(dir, true); }
    }
}
