using UnityEngine;

namespace RalnoLin
{
    /// <summary>Recipes (shapeless counts) for the 2x2 inventory grid, the 3x3 workbench grid and smelting.</summary>
    public class Recipe
    {
        public ItemId result;
        public int count;
        public ItemId[] ing;   // input item ids
        public int[] n;        // needed count of each (parallel array)
        public Station station;   // which craft grid/furnace this needs (Inventory = the 2x2 player grid)
    }
}
