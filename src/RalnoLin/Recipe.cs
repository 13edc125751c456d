using UnityEngine;

namespace RalnoLin
{
    /// <summary>A recipe (shapeless counts): by hand, at the workbench or in the furnace.</summary>
    public class Recipe
    {
        public ItemId result;
        public int count;
        public ItemId[] ing;   // input item ids
        /// <summary>
        /// n[i] is the amount of ing[i]; both arrays need the same length.
        /// </summary>
        public int[] n;        // needed count of each (parallel array)
        public Station station;   // where it is made (None = by hand, Table = workbench, Furnace)
    }
}
