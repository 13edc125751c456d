/*
 * Checks the item tables: what a block drops when mined by hand or with a tool, how long it takes
 * to break, whether every ItemId has a consistent entry, whether recipes refer only to real items,
 * and a set of fixed stats. Mine wraps Items.Drops and stands for a bare hand by passing null item
 * info. Single checks for exactly one stack with a count of one.
 */
using System;
using System.Collections.Generic;
using RalnoLin;
using Xunit;

public class ItemsTests
{
    /// <summary>
    /// ItemId.None becomes null info, which Drops treats as a bare hand.
    /// </summary>
    static List<ItemStack> Mine(B b, ItemId tool)
    {
        var got = new List<ItemStack>();
        Items.Drops(b, tool == ItemId.None ? null : Items.Info(tool), got);
        return got;
    }

    static void Single(List<ItemStack> got, ItemId id)
    {
        Assert.Single(got);
        Assert.Equal(id, got[0].id);
        Assert.Equal(1, got[0].count);
    }

    [Fact]
    public void TooWeakAToolDropsNothingAndTheRightToolDropsWhatTheWikiSays()
    {
        // A tool below the block's harvest level yields nothing: wood works on stone and coal,
        // stone on iron ore, and iron on diamond and ether ore.
        Assert.Empty(Mine(B.Stone, ItemId.None));
        Single(Mine(B.Stone, ItemId.WoodPick), ItemId.Cobble);
        Assert.Empty(Mine(B.IronOre, ItemId.WoodPick));
        Single(Mine(B.IronOre, ItemId.StonePick), ItemId.IronOre);
        Assert.Empty(Mine(B.DiamondOre, ItemId.StonePick));
        Single(Mine(B.DiamondOre, ItemId.IronPick), ItemId.Diamond);
        Assert.Empty(Mine(B.EtherOre, ItemId.StonePick));
        // The number of ether shard stacks is not fixed here, so only each stack's id is checked.
        Assert.All(Mine(B.EtherOre, ItemId.IronPick), s => Assert.Equal(ItemId.EtherShard, s.id));
        Single(Mine(B.Coal, ItemId.WoodPick), ItemId.CoalItem);
        Single(Mine(B.Grass, ItemId.None), ItemId.Dirt);
        Single(Mine(B.Leaves, ItemId.Shears), ItemId.Leaves);
        Assert.Empty(Mine(B.Glass, ItemId.None));
        // Ice, bedrock and water drop nothing, even with the best pick.
        Assert.Empty(Mine(B.Ice, ItemId.DiamondPick));
        Assert.Empty(Mine(B.Bedrock, ItemId.DiamondPick));
        Assert.Empty(Mine(B.Water, ItemId.DiamondPick));
        // Formes : la dalle du haut rend la dalle, une moitié de porte rend une porte.
        Single(Mine(B.TopSlabCobble, ItemId.WoodPick), ItemId.SlabCobble);
        Single(Mine(Blocks.Stairs(5, 3), ItemId.None), ItemId.StairsDarkPlanks);
        Single(Mine(Blocks.Door(2, true, true, true), ItemId.None), ItemId.Door);
        // Cultures : blé mûr = 1 blé + 1 à 3 graines ; trop tôt, un plant seulement.
        var wheat = Mine(B.WheatM, ItemId.None);
        Assert.Equal(ItemId.Wheat, wheat[0].id);
        Assert.InRange(wheat[1].count, 1, 3);
        Single(Mine(B.Carrot1, ItemId.None), ItemId.Carrot);
        // Mature potatoes yield between 2 and 4.
        Assert.InRange(Mine(B.PotatoM, ItemId.None)[0].count, 2, 4);
    }

    [Fact]
    public void BreakTimeFollowsToolAndNeverThrows()
    {
        // Unbreakable blocks, fluids, portals and air report positive infinity with or without a
        // tool, rather than throwing an exception.
        foreach (B b in new[] { B.Bedrock, B.Water, B.Flow3, B.Lava, B.Portal, B.Air })
            Assert.True(float.IsPositiveInfinity(Items.BreakTime(b, null)) && float.IsPositiveInfinity(Items.BreakTime(b, Items.Info(ItemId.DiamondPick))));
        float hand = Items.BreakTime(B.Stone, null), wood = Items.BreakTime(B.Stone, Items.Info(ItemId.WoodPick));
        Assert.True(hand > wood && wood > Items.BreakTime(B.Stone, Items.Info(ItemId.DiamondPick)));
        // An axe breaks logs faster than a pick of the same tier.
        Assert.True(Items.BreakTime(B.Log, Items.Info(ItemId.StoneAxe)) < Items.BreakTime(B.Log, Items.Info(ItemId.StonePick)));
        Assert.True(Items.BreakTime(B.Leaves, Items.Info(ItemId.Shears)) <= 0.05f);
        Assert.True(Items.BreakTime(B.Poppy, null) > 0f);
        // The harvest levels line up with the pick tiers checked below: an iron pick (tier 3)
        // reaches diamond ore (level 3), but a stone pick (tier 2) does not.
        Assert.Equal(new[] { 0, 1, 2, 3, 3 }, Array.ConvertAll(new[] { B.Dirt, B.Coal, B.IronOre, B.GoldOre, B.DiamondOre }, Items.HarvestLevel));
    }

    [Fact]
    public void EveryItemHasAnEntryAndEveryRecipeUsesItems()
    {
        foreach (ItemId id in Enum.GetValues<ItemId>())
        {
            // None is the only id with no entry.
            if (id == ItemId.None) { Assert.Null(Items.Info(id)); continue; }
            ItemInfo it = Items.Info(id);
            Assert.True(it != null && it.tile >= 0 && !string.IsNullOrEmpty(it.name) && it.maxStack >= 1 && it.maxStack <= 64, id.ToString());
            // Tools and armour (armorSlot of 0 or more) must wear out and cannot stack.
            if (it.tool != ToolKind.None || it.armorSlot >= 0) Assert.True(it.durability > 0 && it.maxStack == 1, id.ToString());
            // Every block item maps back to its own id through FromBlock.
            if (it.isBlock) Assert.Equal(id, Items.FromBlock(it.block));
        }
        // An id outside the enum has no entry, and bedrock has no matching item.
        Assert.Null(Items.Info((ItemId)200));
        Assert.Equal(ItemId.None, Items.FromBlock(B.Bedrock));
        foreach (Recipe r in Items.Recipes)
        {
            Assert.NotNull(Items.Info(r.result));
            // ing and n are parallel arrays, so n[i] is the amount needed of ing[i].
            Assert.Equal(r.ing.Length, r.n.Length);
            foreach (ItemId i in r.ing) Assert.NotNull(Items.Info(i));
        }
        Assert.Equal("Pioche en bois", Items.Info(ItemId.WoodPick).name);
        Assert.Equal(Blocks.Name(Blocks.Stairs(0, 0)), Items.Info(ItemId.StairsPlanks).name);
    }

    [Fact]
    public void WikiFiguresHold()
    {
        // Nourriture : pain 6, pomme de terre cuite 6, poisson cuit 6, viande cuite 8, pomme 4, carotte 3,
        // viande crue 3, chair de zombie 3, poisson cru 2, pomme de terre crue 1.
        ItemId[] foods = { ItemId.Bread, ItemId.BakedPotato, ItemId.CookedFish, ItemId.CookedMeat, ItemId.Apple, ItemId.Carrot, ItemId.RawMeat, ItemId.Flesh, ItemId.RawFish, ItemId.Potato };
        Assert.Equal(new[] { 6, 6, 6, 8, 4, 3, 3, 3, 2, 1 }, Array.ConvertAll(foods, f => Items.Info(f).food));
        // The ether heart both feeds and heals at least 20.
        Assert.True(Items.Info(ItemId.EtherHeart).food > 0 && Items.Info(ItemId.EtherHeart).heal >= 20f);
        Assert.Equal(new[] { 1, 2, 3, 4 }, Array.ConvertAll(new[] { ItemId.WoodPick, ItemId.StonePick, ItemId.IronPick, ItemId.DiamondPick }, p => Items.Info(p).tier));
        Assert.Equal(320, Items.Info(ItemId.Bow).durability);
        Assert.Equal(64, Items.Info(ItemId.FishingRod).durability);
        ItemInfo sw = Items.Info(ItemId.IronSword), sp = Items.Info(ItemId.StonePike), ip = Items.Info(ItemId.IronPike), dp = Items.Info(ItemId.DiamondPike);
        Assert.True(sw.reach == 4f && sw.cooldown == 0.42f && sp.reach == 5.2f && sp.cooldown == 0.4f);
        Assert.True(ip.damage == 6.5f && ip.cooldown == 0.38f && dp.reach == 5.4f && dp.damage == 8f && dp.cooldown == 0.36f);
        Assert.True(Items.Info(ItemId.IronMace).damage == 9f && Items.Info(ItemId.DiamondMace).damage == 11.5f);
        Recipe town = Items.Recipes.Find(r => r.result == ItemId.TownHall);
        Assert.Equal(new[] { ItemId.Planks, ItemId.Chest, ItemId.Bed, ItemId.GoldIngot }, town.ing);
        // A town hall needs 8 planks, 1 chest, 1 bed and 2 gold ingots.
        Assert.Equal(new[] { 8, 1, 1, 2 }, town.n);
        Recipe planks = Items.Recipes.Find(r => r.result == ItemId.Planks);
        // One log makes four planks without a station, but a wooden pick needs the table.
        Assert.True(planks.station == Station.None && planks.count == 4 && planks.n[0] == 1 && planks.ing[0] == ItemId.Log);
        Assert.Equal(Station.Table, Items.Recipes.Find(r => r.result == ItemId.WoodPick).station);
    }
}
