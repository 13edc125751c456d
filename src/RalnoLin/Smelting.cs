using System.Collections.Generic;

namespace RalnoLin
{
    // Table de cuisson du four : ce qui se cuit, en quoi, et ce qui brûle.
    public static class Smelting
    {
        public class Smelt
        {
            public ItemId input;
            public int inCount;
            public ItemId output;
            public int outCount;
        }

        public static readonly List<Smelt> All = new List<Smelt>
        {
            S(ItemId.IronOre, 1, ItemId.IronIngot),
            S(ItemId.GoldOre, 1, ItemId.GoldIngot),
            S(ItemId.RawMeat, 1, ItemId.CookedMeat),
            S(ItemId.RawFish, 1, ItemId.CookedFish),
            S(ItemId.Potato, 1, ItemId.BakedPotato),
            S(ItemId.Sand, 1, ItemId.Glass),
            S(ItemId.Cobble, 1, ItemId.Stone),
            S(ItemId.EtherShard, 3, ItemId.EtherIngot),     // 3 éclats = 1 lingot d'éthérite
        };

        static Smelt S(ItemId input, int inCount, ItemId output) { return new Smelt { input = input, inCount = inCount, output = output, outCount = 1 }; }

        /// <summary>La cuisson de cet objet, s'il se cuit.</summary>
        public static bool Find(ItemId id, out Smelt s)
        {
            foreach (Smelt x in All)
                if (x.input == id) { s = x; return true; }
            s = null;
            return false;
        }

        /// <summary>Secondes de combustion d'un objet (0 : ne brûle pas). Une cuisson dure 6 s.</summary>
        public static float FuelValue(ItemId id)
        {
            switch (id)
            {
                case ItemId.CoalItem: return 48f;   // 8 cuissons
                case ItemId.Log: return 18f;        // 3
                case ItemId.Planks: return 9f;      // 1,5
                case ItemId.Stick: return 3f;       // 0,5
            }
            return 0f;
        }
    }
}
