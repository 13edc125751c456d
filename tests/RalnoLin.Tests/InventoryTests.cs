/*
 * Checks Inventory crafting and adding. Crafting counts and takes ingredients from the inventory's
 * own slots first and then from chest arrays added to its pool. Adding tops up partial stacks,
 * then uses empty slots, and returns how many items did not fit. Each test builds a new Inventory,
 * so the tests share no state.
 */
using RalnoLin;
using Xunit;

public class InventoryTests
{
    [Fact]
    public void CraftingTakesFromTheSlotsThenFromAPoolChestAndRefusesWhenShort()
    {
        var inv = new Inventory();
        inv.Add(ItemId.Planks, 5);
        var chest = new ItemStack[27];
        chest[3] = ItemStack.Make(ItemId.Planks, 10);
        inv.pool.Add(chest);
        Recipe r = Items.Recipes.Find(x => x.result == ItemId.Chest);       // 8 planches
        // 5 planks in the slots plus 10 in the pooled chest gives 15.
        Assert.Equal(15, inv.CountCraft(ItemId.Planks));
        Assert.True(inv.Craft(r, out int extra));
        Assert.Equal(0, extra);
        Assert.Equal(0, inv.Count(ItemId.Planks));
        // The slots give up all 5 planks first, so only 3 come from the chest: 10 - 3 = 7 remain.
        Assert.Equal(7, chest[3].count);
        Assert.Equal(1, inv.Count(ItemId.Chest));
        // With 7 planks left the recipe is short, so Craft refuses and changes nothing.
        Assert.False(inv.CanCraft(r));
        Assert.False(inv.Craft(r, out extra));
        Assert.Equal(7, chest[3].count);
        Assert.Equal(1, inv.Count(ItemId.Chest));
    }

    [Fact]
    public void AddFillsStacksThenEmptySlotsAndGivesBackWhatDoesNotFit()
    {
        var inv = new Inventory();
        for (int i = 0; i < 36; i++) inv.slots[i] = ItemStack.Make(ItemId.Dirt, 64);
        inv.slots[20] = ItemStack.Make(ItemId.Dirt, 60);
        // Slot 20 has room for 4, and every other slot is full, so 10 - 4 = 6 come back.
        Assert.Equal(6, inv.Add(ItemId.Dirt, 10));
        Assert.Equal(64, inv.slots[20].count);
        Assert.Equal(1, inv.Add(ItemId.IronPick));
        inv.slots[5] = default;
        Assert.Equal(0, inv.Add(ItemId.IronPick));                         // solidité neuve (dur -1)
        Assert.Equal(Items.Info(ItemId.IronPick).durability, inv.slots[5].dur);
        // Slot 5 now holds the first pick, so the inventory is full again and this pick is
        // returned.
        Assert.Equal(1, inv.Add(ItemId.IronPick, 1, 12));
        inv.Clear();
        Assert.Equal(0, inv.Add(ItemId.Cobble, 100));
        // 100 cobble splits into a full stack of 64 and a remainder of 36.
        Assert.Equal(new[] { 64, 36 }, new[] { inv.slots[0].count, inv.slots[1].count });
        Assert.Equal(0, inv.Add(ItemId.IronSword, 2));                     // un outil par case
        Assert.Equal(new[] { 1, 1 }, new[] { inv.slots[2].count, inv.slots[3].count });
        inv.Remove(ItemId.Cobble, 40);
        // Removing 40 takes all 36 from slot 1, then 4 from slot 0.
        Assert.True(inv.slots[1].Empty && inv.slots[0].count == 60);
    }
}
