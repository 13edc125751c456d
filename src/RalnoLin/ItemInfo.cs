using System;
using UnityEngine;

namespace RalnoLin
{
    /// <summary>Stats used by the inventory UI (sprite path, stack size, tool/armor/food).</summary>
    public class ItemInfo
    {
        private string rawName;                    // French name (the key Loc.T translates)
        /// <summary>
        /// Only the untranslated key is stored, so every read runs Loc.T and picks up a language
        /// switch without re-registering items.
        /// </summary>
        public string name { get => Loc.T(rawName); set => rawName = value; }
        public int tile;            // block tile id (terrain), -1 if not a block
        public bool isBlock;
        public B block = B.Air;     // if isBlock
        public ToolKind tool = ToolKind.None;
        public int tier;            // tool/armor material tier (0..4)
        public int durability;      // max uses (0 = not a tool/none)
        public int maxStack = 64;
        public string icon;         // Resources path for the 2D inventory sprite ("Icons/..."), null = colour swatch
        public float toolMult = 1f;         // mining speed multiple on the matching block
        public float damage = 3f;           // melee damage when used as a weapon
        public float reach;                 // melee reach (blocks) with this weapon
        public float cooldown;              // seconds between strikes
        public float knock = 0f;            // knockback distance applied to a struck enemy
        public int food;            // saturation granted when eaten (0 = not food)
        public bool flat = false;           // held in-hand as a flat item (held up, no mining/swinging)
        public int armorSlot = -1;  // 0 head,1 chest,2 legs,3 boots (-1 = not armor)
        public int armorPoints;     // damage reduction when worn
        public B plant = B.Air;     // seed/sapling: the tree block this item plants when right-clicked on a dirt-ish surface (B.Air = not plantable)
        public float heal;          // HP restored when eaten (some foods also restore hunger via `food`)
        public int shape;           // icon drawn by InventoryUI.DrawStack: 0 = whole tile, 1 = slab, 2 = stairs, 3 = narrow band (door, fence, wall)
        public Color iconTint = Color.white; // tint applied when drawing the 2D sprite (recolour without a new PNG)
        private Texture2D iconTex;  // cached Resources.Load of `icon` — the inventory/hotbar redraws every icon slot every frame, and Resources.Load does a per-call path resolve + search, so memoize (computed on first read)
        /// <summary>
        /// The load path is "Icons/" + icon, so icon holds the name inside that folder. If the load
        /// finds nothing, the cache stays null and every read searches again.
        /// </summary>
        public Texture2D IconTex => iconTex != null ? iconTex : (icon != null ? iconTex = Resources.Load<Texture2D>("Icons/" + icon) : null);
    }

    /// <summary>A slot/stack: one item id + count + (optional) durability for tools.</summary>
    [Serializable]
    public struct ItemStack
    {
        public ItemId id;
        public int count;
        public int dur;     // remaining uses (tools/armor)
        /// <summary>
        /// A negative count also reads as empty, whatever the id.
        /// </summary>
        public bool Empty => id == ItemId.None || count <= 0;
        /// <summary>
        /// A dur of -1 means "take the item's full durability". An explicit 0 or more is kept as
        /// passed.
        /// </summary>
        public static ItemStack Make(ItemId id, int count = 1, int dur = -1)
        {
            var fi = Items.Info(id);
            // Only items with durability above 0 are filled. Make(WoodPick) gets dur 59, while a
            // stick keeps dur -1.
            if (dur < 0 && fi != null && fi.durability > 0) dur = fi.durability;
            return new ItemStack { id = id, count = count, dur = dur };
        }
    }

}
