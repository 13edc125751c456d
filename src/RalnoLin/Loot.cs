/*
 * Turns a table name into a fixed list of item entries and scatters them into a chest's slot
 * array. Fill walks the entries in order and rolls each one's chance. For each entry that passes,
 * it finds an empty slot starting from a random index and places a stack sized between the entry's
 * min and max, inclusive. All randomness comes from the System.Random the caller passes. Filling
 * stops as soon as the chest has no empty slot, so earlier entries take precedence over later
 * ones.
 */
namespace RalnoLin
{
    // Butin des coffres que la génération du monde pose : villages, donjons, salle du Roi Zombie,
    // ruines, citadelle de l'Éther (ce qu'en dit le wiki). La première ligne de chaque table est sûre.
    public static class Loot
    {
        struct Entry
        {
            public ItemId id; public int min, max; public float chance;
            public Entry(ItemId id, int min, int max, float chance) { this.id = id; this.min = min; this.max = max; this.chance = chance; }
        }

        /// <summary>
        /// Chance defaults to 1, which Fill's roll never rejects because NextDouble stays below 1.
        /// </summary>
        static Entry E(ItemId id, int min, int max, float chance = 1f) { return new Entry(id, min, max, chance); }

        /// <summary>
        /// A new array is built on every call, and an unrecognised name falls through to null.
        /// </summary>
        static Entry[] Table(string name)
        {
            switch (name)
            {
                case "village": return new[] { E(ItemId.Bread, 1, 3), E(ItemId.Seeds, 2, 5, 0.6f), E(ItemId.Wheat, 2, 6, 0.5f),
                    E(ItemId.Apple, 1, 4, 0.5f), E(ItemId.Carrot, 1, 3, 0.3f), E(ItemId.Potato, 1, 3, 0.3f), E(ItemId.Torch, 2, 8, 0.4f),
                    E(ItemId.CoalItem, 2, 6, 0.4f), E(ItemId.IronIngot, 1, 3, 0.3f), E(ItemId.GoldIngot, 1, 2, 0.25f) };
                case "dungeon": return new[] { E(ItemId.IronIngot, 2, 6), E(ItemId.GoldIngot, 1, 4, 0.5f), E(ItemId.Diamond, 1, 2, 0.25f),
                    E(ItemId.CoalItem, 3, 8, 0.5f), E(ItemId.Bread, 1, 3, 0.4f), E(ItemId.Arrow, 4, 12, 0.3f), E(ItemId.IronPick, 1, 1, 0.15f),
                    E(ItemId.IronSword, 1, 1, 0.15f), E(ItemId.IronHelmet, 1, 1, 0.1f), E(ItemId.IronChest, 1, 1, 0.1f),
                    E(ItemId.IronLegs, 1, 1, 0.1f), E(ItemId.IronBoots, 1, 1, 0.1f) };
                case "boss": return new[] { E(ItemId.Diamond, 2, 5), E(ItemId.GoldIngot, 3, 8), E(ItemId.IronIngot, 4, 10, 0.8f),
                    E(ItemId.Apple, 2, 4, 0.6f), E(ItemId.DiamondSword, 1, 1, 0.3f), E(ItemId.DiamondPick, 1, 1, 0.2f),
                    E(ItemId.DiamondChest, 1, 1, 0.2f), E(ItemId.MaceIron, 1, 1, 0.2f) };
                case "ruin": return new[] { E(ItemId.Rail, 4, 12), E(ItemId.Bucket, 1, 1, 0.4f), E(ItemId.Saddle, 1, 1, 0.35f),
                    E(ItemId.Minecart, 1, 1, 0.3f), E(ItemId.Diamond, 1, 2, 0.15f), E(ItemId.IronIngot, 1, 4, 0.4f), E(ItemId.GoldIngot, 1, 3, 0.3f) };
                case "ether": return new[] { E(ItemId.EtherIngot, 1, 3), E(ItemId.EtherShard, 3, 8, 0.8f), E(ItemId.Diamond, 2, 4, 0.7f),
                    E(ItemId.GoldIngot, 3, 8, 0.8f), E(ItemId.EtherHeart, 1, 1, 0.25f) };
            }
            return null;
        }

        /// <summary>Remplit les cases vides d'un coffre avec la table de butin (inconnue : rien).</summary>
        public static void Fill(ItemStack[] slots, string table, System.Random rnd)
        {
            Entry[] t = Table(table);
            if (t == null) return;
            for (int k = 0; k < t.Length; k++)
            {
                // Keeps the entry with a probability equal to its chance: with 0.25, any roll of
                // 0.25 or more skips it.
                if (rnd.NextDouble() >= t[k].chance) continue;
                int slot = rnd.Next(slots.Length);
                // Probes forward from the random slot, wrapping at the end, for at most one full
                // lap; if the last slot is taken, the next probe is slot 0.
                for (int i = 0; i < slots.Length && !slots[slot].Empty; i++) slot = (slot + 1) % slots.Length;
                // After a lap finds no empty slot, the remaining entries are dropped.
                if (!slots[slot].Empty) return;
                // The upper bound of Next is exclusive, hence max + 1: min 2 and max 6 give a
                // count from 2 to 6.
                slots[slot] = ItemStack.Make(t[k].id, rnd.Next(t[k].min, t[k].max + 1));
            }
        }
    }
}
