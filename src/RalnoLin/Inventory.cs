using System.Collections.Generic;
using UnityEngine;

namespace RalnoLin
{
    // Inventaire du joueur : 36 cases (0..8 la barre d'objets), 4 d'armure (casque, plastron,
    // jambières, bottes), l'objet tenu par la souris, et les coffres proches qui servent de réserve
    // à la fabrication (remplis par le jeu : coffres à moins de Game.CraftChestRadius).
    public class Inventory
    {
        public ItemStack[] slots = new ItemStack[36];
        public ItemStack[] armor = new ItemStack[4];
        public ItemStack cursor;
        public List<ItemStack[]> pool = new List<ItemStack[]>();

        /// <summary>Range n objets : d'abord sur les piles entamées, puis dans les cases vides.
        /// Renvoie ce qui n'a pas trouvé de place. dur -1 : solidité neuve.</summary>
        public int Add(ItemId id, int n = 1, int dur = -1)
        {
            ItemInfo info = Items.Info(id);
            // An unknown id or a count of zero places nothing and reports all n as left over. A
            // negative count reports 0.
            if (info == null || n <= 0) return n < 0 ? 0 : n;
            // Items with durability get their full value when dur is -1. Other items keep dur
            // exactly as passed.
            if (dur < 0 && info.durability > 0) dur = info.durability;
            int max = info.maxStack;
            // Only stackable items top up partial stacks. A merged stack keeps its own dur and the
            // incoming dur is dropped.
            if (max > 1)
                for (int i = 0; i < slots.Length && n > 0; i++)
                    if (!slots[i].Empty && slots[i].id == id && slots[i].count < max)
                    {
                        int put = Mathf.Min(n, max - slots[i].count);
                        slots[i].count += put;
                        n -= put;
                    }
            for (int i = 0; i < slots.Length && n > 0; i++)
                if (slots[i].Empty)
                {
                    // Each empty slot takes at most one full stack: 100 items with maxStack 64
                    // fill one slot with 64 and the next with 36.
                    int put = Mathf.Min(n, max);
                    slots[i] = new ItemStack { id = id, count = put, dur = dur };
                    n -= put;
                }
            return n;
        }

        /// <summary>Retire n objets des cases (le sac avant la barre d'objets).</summary>
        public void Remove(ItemId id, int n)
        {
            // Walks from slot 35 down, so the bag (9..35) is drained before the hotbar (0..8).
            for (int i = slots.Length - 1; i >= 0 && n > 0; i--) n = Take(ref slots[i], id, n);
        }

        /// <summary>
        /// Takes up to n of id from one stack and returns how many are still owed. A stack brought
        /// to zero becomes empty.
        /// </summary>
        static int Take(ref ItemStack st, ItemId id, int n)
        {
            if (st.Empty || st.id != id) return n;
            int t = Mathf.Min(n, st.count);
            st.count -= t;
            if (st.count <= 0) st = default;
            return n - t;
        }

        public void Consume(int slot, int n)
        {
            slots[slot].count -= n;
            // Taking n or more empties the slot.
            if (slots[slot].count <= 0) slots[slot] = default;
        }

        /// <summary>Nombre de cet objet dans les cases.</summary>
        public int Count(ItemId id)
        {
            int c = 0;
            foreach (ItemStack st in slots) if (!st.Empty && st.id == id) c += st.count;
            return c;
        }

        /// <summary>Nombre utilisable pour fabriquer : les cases et les coffres de la réserve.</summary>
        public int CountCraft(ItemId id)
        {
            int c = Count(id);
            foreach (ItemStack[] chest in pool)
                if (chest != null)
                    foreach (ItemStack st in chest) if (!st.Empty && st.id == id) c += st.count;
            return c;
        }

        public bool CanCraft(Recipe r)
        {
            for (int k = 0; k < r.ing.Length; k++)
                if (CountCraft(r.ing[k]) < r.n[k]) return false;
            return true;
        }

        /// <summary>Fabrique une fois : prend dans les cases, puis dans les coffres ; extra = ce qui ne rentre pas.</summary>
        public bool Craft(Recipe r, out int extra)
        {
            extra = 0;
            // Checked up front, so an ingredient is never partly taken: slots plus pool already
            // hold every amount.
            if (!CanCraft(r)) return false;
            for (int k = 0; k < r.ing.Length; k++)
            {
                int n = r.n[k];
                // Slots first, from the end, then each pool chest in list order.
                for (int i = slots.Length - 1; i >= 0 && n > 0; i--) n = Take(ref slots[i], r.ing[k], n);
                foreach (ItemStack[] chest in pool)
                    for (int i = 0; chest != null && i < chest.Length && n > 0; i++) n = Take(ref chest[i], r.ing[k], n);
            }
            // The result goes to slots only. What does not fit is returned to the caller.
            extra = Add(r.result, r.count);
            return true;
        }

        public int ArmorPoints
        {
            get
            {
                int p = 0;
                foreach (ItemStack st in armor) if (!st.Empty) p += Items.Info(st.id).armorPoints;
                return p;
            }
        }

        /// <summary>Pièces d'armure d'éthérite portées (4 : la panoplie annule les chutes).</summary>
        public int EtherPieces
        {
            get
            {
                int p = 0;
                // Counts on ItemId holding the ether pieces as one contiguous range from
                // EtherHelmet to EtherBoots.
                foreach (ItemStack st in armor) if (!st.Empty && st.id >= ItemId.EtherHelmet && st.id <= ItemId.EtherBoots) p++;
                return p;
            }
        }

        public void Clear()
        {
            for (int i = 0; i < slots.Length; i++) slots[i] = default;
            for (int i = 0; i < armor.Length; i++) armor[i] = default;
            cursor = default;
            pool.Clear();
        }
    }
}
