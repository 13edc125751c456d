/*
 * Builds a static registry of items once, in its static constructor, then answers lookups from it.
 * BuildBlocks fills the per-id info table and the block-to-item table, BuildItems adds tools, food
 * and armor to the info table, and BuildRecipes fills Recipes. The order matters because shape and
 * wall recipes read the block-to-item table. Hardness is one table that HarvestLevel, BreakTime
 * and Drops all read, so changing a block there changes its mining speed, required pick and drops
 * together.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace RalnoLin
{
    // Registre des objets : fiche de chaque ItemId, recettes, temps de cassage et gains des blocs.
    // Les chiffres viennent du wiki (Wiki.cs) : nourriture, niveaux, allonge, solidités.
    public static class Items
    {
        /// <summary>
        /// Indexed by (int)ItemId. Ids never passed to Put stay null. Index 0 is never returned by
        /// Info. An id of 256 or more would throw in Put during static initialisation.
        /// </summary>
        static readonly ItemInfo[] infos = new ItemInfo[256];
        /// <summary>
        /// Reverse map from (int)B to the item that places that block. It is only written by Block,
        /// and a later registration of the same block overwrites an earlier one. Unregistered
        /// blocks keep the enum's default value, and FromBlock returns that value as is.
        /// </summary>
        static readonly ItemId[] byBlock = new ItemId[256];
        /// <summary>
        /// Filled in the order of the R calls. It is public and mutable, so outside code can add or
        /// remove recipes.
        /// </summary>
        public static readonly List<Recipe> Recipes = new List<Recipe>();

        // Matériaux des outils : bois, pierre, fer, or, diamant, éthérite (ordre des ItemId).
        static readonly string[] ToolMat = { "Wood", "Stone", "Iron", "Gold", "Diamond", "Ether" };
        /// <summary>
        /// ToolMat, ToolMatFr, ToolTier, ToolDur, ToolSpeed and ToolIng are parallel arrays indexed
        /// by material m. Their six entries match the stride of 6 in the ItemId.WoodPick + k * 6 +
        /// m layout.
        /// </summary>
        static readonly string[] ToolMatFr = { "en bois", "en pierre", "en fer", "en or", "en diamant", "en éthérite" };
        /// <summary>
        /// Tier is compared against a block's harvest level in CanHarvest. Gold is tier 1 like
        /// wood, so a gold pick cannot harvest iron ore, which needs level 2.
        /// </summary>
        static readonly int[] ToolTier = { 1, 2, 3, 1, 4, 4 };
        static readonly int[] ToolDur = { 59, 131, 250, 32, 1561, 2031 };
        /// <summary>
        /// Becomes toolMult, and only for picks, axes and shovels. BreakTime divides by it when the
        /// tool kind matches the block.
        /// </summary>
        static readonly float[] ToolSpeed = { 2f, 4f, 6f, 12f, 8f, 9f };
        static readonly ItemId[] ToolIng = { ItemId.Planks, ItemId.Cobble, ItemId.IronIngot, ItemId.GoldIngot, ItemId.Diamond, ItemId.EtherIngot };
        // Pioche, épée, hache, pelle, houe : dégâts par matériau.
        static readonly float[][] ToolDmg = {
            new[] { 3f, 3.5f, 4f, 3f, 5f, 5.5f }, new[] { 4f, 5f, 6f, 4f, 7f, 8f }, new[] { 3.5f, 4.5f, 5f, 3.5f, 6f, 7f },
            new[] { 3f, 3f, 3.5f, 3f, 4f, 4.5f }, new[] { 3f, 3f, 3f, 3f, 3f, 3f } };
        // Armures : cuir, fer, or, diamant, éthérite × casque, plastron, jambières, bottes.
        static readonly string[] ArmorMat = { "Leather", "Iron", "Gold", "Diamond", "Ether" };
        /// <summary>
        /// ArmorMatFr, ArmorTier, ArmorFactor, ArmorPts and ArmorIng are indexed by armor material
        /// m. The inner arrays of ArmorPts follow slot order helmet, chest, legs, boots.
        /// </summary>
        static readonly string[] ArmorMatFr = { "en cuir", "en fer", "en or", "en diamant", "en éthérite" };
        static readonly int[] ArmorTier = { 1, 3, 1, 4, 4 };
        /// <summary>
        /// Multiplied by the per-slot base durability in BuildItems, for example iron chest 16 × 15
        /// = 240 uses.
        /// </summary>
        static readonly int[] ArmorFactor = { 5, 15, 7, 33, 37 };
        static readonly int[][] ArmorPts = { new[] { 1, 3, 2, 1 }, new[] { 2, 6, 5, 2 }, new[] { 2, 5, 3, 1 }, new[] { 3, 7, 6, 2 }, new[] { 4, 8, 6, 2 } };
        static readonly ItemId[] ArmorIng = { ItemId.Leather, ItemId.IronIngot, ItemId.GoldIngot, ItemId.Diamond, ItemId.EtherIngot };

        /// <summary>
        /// Runs once, on first use of Items. If a step throws, for example Enum.Parse in
        /// BuildBlocks, every later access fails with a TypeInitializationException.
        /// </summary>
        static Items()
        {
            BuildBlocks();
            BuildItems();
            BuildRecipes();
        }

        /// <summary>Fiche d'un objet, null pour un code qui n'est pas un objet.</summary>
        public static ItemInfo Info(ItemId id)
        {
            // Negative, zero and too-large ids return null instead of throwing. Callers must
            // null-check, as ItemStack.Make does.
            int i = (int)id;
            return i > 0 && i < infos.Length ? infos[i] : null;
        }

        /// <summary>
        /// Array.IndexOf yields -1 when the atlas has no tile with that name.
        /// </summary>
        static int Tile(string name) { return Array.IndexOf(TextureAtlas.TileNames, name); }

        /// <summary>
        /// The name setter stores the raw French string, which Loc.T translates each time name is
        /// read. A second Put for the same id replaces the earlier info.
        /// </summary>
        static ItemInfo Put(ItemId id, string fr, int tile)
        {
            var it = new ItemInfo { name = fr, tile = tile };
            infos[(int)id] = it;
            return it;
        }

        // ---- Blocs posables : le nom est celui du bloc ----
        static ItemInfo Block(ItemId id, B b, int shape = 0, bool flat = false)
        {
            // Snow passes 0 as the second argument to Blocks.Tile and every other block passes 1.
            // The item's name comes from the block's French name.
            var it = Put(id, Blocks.NameFr(b), Blocks.Tile(b, b == B.Snow ? 0 : 1));
            it.isBlock = true; it.block = b; it.shape = shape; it.flat = flat;
            // Lets FromBlock and the shape/wall recipes find the placing item from a block.
            byBlock[(int)b] = id;
            return it;
        }

        static void BuildBlocks()
        {
            // Dirt..Rail portent le nom de leur bloc (le rail se pose droit, puis se raccorde).
            for (ItemId id = ItemId.Dirt; id <= ItemId.Rail; id++)
            {
                // Every ItemId from Dirt to Rail except Rail must have a B member with the same
                // name, or Enum.Parse throws during static initialisation. Rail maps to its first
                // variant Rail0.
                B b = id == ItemId.Rail ? B.Rail0 : (B)Enum.Parse(typeof(B), id.ToString());
                bool flat = Blocks.IsPlant(b) || b == B.Torch || b == B.Rail0;
                var it = Block(id, b, 0, flat);
                // Replaces the tile that Block chose for the torch.
                if (b == B.Torch) it.tile = 66;
                // A sapling item plants its own block.
                if (b == B.Sapling) it.plant = B.Sapling;
            }
            // Slab and stair ItemIds are consecutive per shape material, in the same order as
            // Blocks.Slab(m) and Blocks.Stairs(m, 0).
            for (int m = 0; m < Blocks.ShapeMats; m++)
            {
                Block(ItemId.SlabPlanks + m, Blocks.Slab(m), 1);
                Block(ItemId.StairsPlanks + m, Blocks.Stairs(m, 0), 2);
            }
            // The door item is registered against one canonical state, DoorClosed0L. FromBlock
            // folds every door state into that state.
            Block(ItemId.Door, B.DoorClosed0L, 3, true);
            Block(ItemId.FencePlanks, B.FenceWood, 3);
            Block(ItemId.FenceDark, B.FenceDark, 3);
            // Both B.WallCobble + m and ItemId.WallCobble + m must be consecutive, in WallBase
            // order.
            for (int m = 0; m < Blocks.WallBase.Length; m++) Block(ItemId.WallCobble + m, B.WallCobble + m, 3);
            // Trapdoors are registered by the canonical state Trap(mat, false, false, 0), which
            // FromBlock also produces.
            Block(ItemId.TrapPlanks, Blocks.Trap(0, false, false, 0), 0, true);
            Block(ItemId.TrapDark, Blocks.Trap(1, false, false, 0), 0, true);
        }

        static ItemInfo Item(ItemId id, string fr, string tileName, int maxStack = 64)
        {
            var it = Put(id, fr, Tile(tileName));
            it.maxStack = maxStack;
            return it;
        }

        /// <summary>
        /// Returns nothing, so extra fields such as heal are set afterwards through Info.
        /// </summary>
        static void Food(ItemId id, string fr, string tileName, int food, B plant = B.Air)
        {
            var it = Item(id, fr, tileName);
            it.food = food; it.plant = plant;
        }

        /// <summary>
        /// Weapons and tools never stack, because maxStack is 1. Reach and cooldown of 0 mean the
        /// item is not a melee weapon in this table.
        /// </summary>
        static ItemInfo Weapon(ItemId id, string fr, string tileName, ToolKind kind, int tier, int dur, float dmg, float reach, float cd, float knock = 0f)
        {
            var it = Item(id, fr, tileName, 1);
            it.tool = kind; it.tier = tier; it.durability = dur; it.damage = dmg; it.reach = reach; it.cooldown = cd; it.knock = knock;
            return it;
        }

        static void BuildItems()
        {
            Item(ItemId.Stick, "Bâton", "Stick");
            Item(ItemId.CoalItem, "Charbon", "CoalItem");
            Item(ItemId.IronIngot, "Lingot de fer", "IronIngot");
            Item(ItemId.GoldIngot, "Lingot d'or", "GoldIngot");
            Item(ItemId.Diamond, "Diamant", "Diamond");
            Item(ItemId.EtherShard, "Éclat d'éther", "EtherShard");
            Item(ItemId.EtherIngot, "Lingot d'éthérite", "EtherIngot");
            Item(ItemId.Leather, "Cuir", "Leather");
            Item(ItemId.SlimeBall, "Boule de slime", "SlimeBall");
            // Right-clicking seeds plants the first wheat growth stage.
            Item(ItemId.Seeds, "Graines de blé", "Seeds").plant = B.Wheat0;
            Item(ItemId.Wheat, "Blé", "Wheat");
            Item(ItemId.Arrow, "Flèche", "Arrow");
            Item(ItemId.Saddle, "Selle", "Saddle", 1);
            Item(ItemId.Boat, "Bateau", "Boat", 1);
            Item(ItemId.Minecart, "Wagonnet", "Minecart", 1);
            Item(ItemId.Bucket, "Seau", "Bucket", 16);
            Item(ItemId.WaterBucket, "Seau d'eau", "WaterBucket", 1);
            Item(ItemId.LavaBucket, "Seau de lave", "LavaBucket", 1);
            // A non-zero durability makes ItemStack.Make start the rod at 64 uses.
            Item(ItemId.FishingRod, "Canne à pêche", "FishingRod", 1).durability = 64;

            // Nourriture (page « Faim et santé ») ; le cœur d'éther rend toute la vie.
            Food(ItemId.Bread, "Pain", "Bread", 6);
            Food(ItemId.BakedPotato, "Pomme de terre cuite", "BakedPotato", 6);
            Food(ItemId.CookedFish, "Poisson cuit", "CookedFish", 6);
            Food(ItemId.CookedMeat, "Viande cuite", "CookedMeat", 8);
            Food(ItemId.Apple, "Pomme", "Apple", 4);
            Food(ItemId.Carrot, "Carotte", "Carrot", 3, B.Carrot0);
            Food(ItemId.RawMeat, "Viande crue", "RawMeat", 3);
            Food(ItemId.Flesh, "Chair de zombie", "Flesh", 3);
            Food(ItemId.RawFish, "Poisson cru", "RawFish", 2);
            Food(ItemId.Potato, "Pomme de terre", "Potato", 1, B.Potato0);
            Food(ItemId.EtherHeart, "Cœur d'éther", "EtherHeart", 4);
            // The ether heart both feeds, with 4 food, and restores 20 HP.
            Info(ItemId.EtherHeart).heal = 20f;

            // Pioches, épées, haches, pelles, houes.
            string[] kinds = { "Pick", "Sword", "Axe", "Shovel", "Hoe" };
            string[] kindsFr = { "Pioche", "Épée", "Hache", "Pelle", "Houe" };
            ToolKind[] tk = { ToolKind.Pick, ToolKind.Sword, ToolKind.Axe, ToolKind.Shovel, ToolKind.Hoe };
            for (int k = 0; k < kinds.Length; k++)
                for (int m = 0; m < ToolMat.Length; m++)
                {
                    bool sword = tk[k] == ToolKind.Sword;
                    // The id is WoodPick + k * 6 + m, so an iron axe (k = 2, m = 2) is WoodPick +
                    // 14, named "Hache en fer" with tile "IronAxe". Only swords get reach 4 and a
                    // 0.42 s cooldown.
                    var it = Weapon(ItemId.WoodPick + k * 6 + m, kindsFr[k] + " " + ToolMatFr[m], ToolMat[m] + kinds[k], tk[k],
                        ToolTier[m], ToolDur[m], ToolDmg[k][m], sword ? 4f : 0f, sword ? 0.42f : 0f);
                    // Indices 0, 2 and 3 are pick, axe and shovel. Swords and hoes keep toolMult
                    // 1, so they never speed up mining.
                    if (k == 0 || k == 2 || k == 3) it.toolMult = ToolSpeed[m];
                }
            // Tier 0 never passes CanHarvest for a level above 0, and no block names Shears as its
            // kind. Shears only matter through their leaf checks in BreakTime and Drops.
            Weapon(ItemId.Shears, "Cisailles", "Shears", ToolKind.Shears, 0, 238, 3f, 0f, 0f);
            Weapon(ItemId.Bow, "Arc", "Bow", ToolKind.Bow, 0, 320, 3f, 0f, 0f);
            // Lances : plus d'allonge et des coups plus rapides qu'une épée ; masses : lentes, fortes, grand recul.
            Weapon(ItemId.SpearStone, "Lance en pierre", "SpearStone", ToolKind.Spear, 2, 131, 5f, 5.2f, 0.4f);
            Weapon(ItemId.SpearIron, "Lance en fer", "SpearIron", ToolKind.Spear, 3, 250, 6.5f, 5.3f, 0.38f);
            Weapon(ItemId.SpearDiamond, "Lance en diamant", "SpearDiamond", ToolKind.Spear, 4, 1561, 8f, 5.4f, 0.36f);
            // Only maces pass the knockback argument. All other weapons keep knock 0.
            Weapon(ItemId.MaceIron, "Masse en fer", "MaceIron", ToolKind.Mace, 3, 250, 9f, 4f, 1f, 3f);
            Weapon(ItemId.MaceDiamond, "Masse en diamant", "MaceDiamond", ToolKind.Mace, 4, 1561, 11.5f, 4f, 1.1f, 4.5f);

            string[] parts = { "Helmet", "Chest", "Legs", "Boots" };
            string[] partsFr = { "Casque", "Plastron", "Jambières", "Bottes" };
            int[] baseDur = { 11, 16, 15, 13 };
            for (int m = 0; m < ArmorMat.Length; m++)
                for (int p = 0; p < 4; p++)
                {
                    // The id is LeatherHelmet + m * 4 + p, so diamond boots (m = 3, p = 3) are
                    // LeatherHelmet + 15, with 13 × 33 = 429 durability and 2 armor points.
                    var it = Item(ItemId.LeatherHelmet + m * 4 + p, partsFr[p] + " " + ArmorMatFr[m], ArmorMat[m] + parts[p], 1);
                    it.armorSlot = p; it.armorPoints = ArmorPts[m][p]; it.tier = ArmorTier[m]; it.durability = baseDur[p] * ArmorFactor[m];
                }
        }

        // ---- Recettes : R(poste, résultat, nombre, n1, ingrédient1, n2, ingrédient2…) ----
        static void R(Station st, ItemId result, int count, params object[] ing)
        {
            // The arguments are (count, id) pairs. With an odd number of arguments the last one is
            // dropped by the integer division.
            var r = new Recipe { result = result, count = count, station = st, ing = new ItemId[ing.Length / 2], n = new int[ing.Length / 2] };
            // The cast and unbox (int) throws InvalidCastException if a pair is written as (id,
            // count).
            for (int i = 0; i < r.ing.Length; i++) { r.n[i] = (int)ing[2 * i]; r.ing[i] = (ItemId)ing[2 * i + 1]; }
            Recipes.Add(r);
        }

        static void BuildRecipes()
        {
            const Station No = Station.None, T = Station.Table;
            R(No, ItemId.Planks, 4, 1, ItemId.Log);
            R(No, ItemId.Stick, 4, 2, ItemId.Planks);
            R(No, ItemId.Table, 1, 4, ItemId.Planks);
            R(No, ItemId.Torch, 4, 1, ItemId.CoalItem, 1, ItemId.Stick);

            R(T, ItemId.Chest, 1, 8, ItemId.Planks);
            R(T, ItemId.Furnace, 1, 8, ItemId.Cobble);
            R(T, ItemId.Bed, 1, 3, ItemId.Planks, 3, ItemId.Leather);
            R(T, ItemId.Lamp, 1, 1, ItemId.Glass, 2, ItemId.Torch);
            // The town hall needs a chest and a bed, which are themselves crafted above.
            R(T, ItemId.TownHall, 1, 8, ItemId.Planks, 1, ItemId.Chest, 1, ItemId.Bed, 2, ItemId.GoldIngot);
            ItemId[] hutTools = { ItemId.WoodAxe, ItemId.WoodHoe, ItemId.WoodPick, ItemId.Furnace, ItemId.StoneSword };
            // Hut items are consecutive ItemIds from HutLumber. Each costs 8 planks plus the
            // matching entry of hutTools.
            for (int i = 0; i < hutTools.Length; i++) R(T, ItemId.HutLumber + i, 1, 8, ItemId.Planks, 1, hutTools[i]);

            // Outils et armes : pioche 3 + 2 bâtons, épée 2 + 1, hache 3 + 2, pelle 1 + 2, houe 2 + 2.
            int[] toolN = { 3, 2, 3, 1, 2 }, stickN = { 2, 1, 2, 2, 2 };
            // Loops by material first, unlike BuildItems, but uses the same k * 6 + m formula, so
            // each recipe still matches its item. For example, the iron pick costs 3 iron ingots
            // and 2 sticks.
            for (int m = 0; m < ToolMat.Length; m++)
                for (int k = 0; k < toolN.Length; k++)
                    R(T, ItemId.WoodPick + k * 6 + m, 1, toolN[k], ToolIng[m], stickN[k], ItemId.Stick);
            R(T, ItemId.SpearStone, 1, 2, ItemId.Cobble, 3, ItemId.Stick);
            R(T, ItemId.SpearIron, 1, 2, ItemId.IronIngot, 3, ItemId.Stick);
            R(T, ItemId.SpearDiamond, 1, 2, ItemId.Diamond, 3, ItemId.Stick);
            R(T, ItemId.MaceIron, 1, 5, ItemId.IronIngot, 1, ItemId.Stick);
            R(T, ItemId.MaceDiamond, 1, 5, ItemId.Diamond, 1, ItemId.Stick);
            R(T, ItemId.Bow, 1, 3, ItemId.Stick, 2, ItemId.Leather);
            R(T, ItemId.Arrow, 6, 2, ItemId.Stick, 1, ItemId.Gravel);
            R(T, ItemId.Shears, 1, 2, ItemId.IronIngot);
            R(T, ItemId.FishingRod, 1, 3, ItemId.Stick, 2, ItemId.Wheat);
            R(T, ItemId.Bucket, 1, 3, ItemId.IronIngot);
            int[] partN = { 5, 8, 7, 4 };
            for (int m = 0; m < ArmorMat.Length; m++)
                for (int p = 0; p < 4; p++) R(T, ItemId.LeatherHelmet + m * 4 + p, 1, partN[p], ArmorIng[m]);
            R(T, ItemId.Bread, 1, 3, ItemId.Wheat);

            // Transports.
            R(T, ItemId.Boat, 1, 5, ItemId.Planks);
            R(T, ItemId.Rail, 16, 6, ItemId.IronIngot, 1, ItemId.Stick);
            R(T, ItemId.Minecart, 1, 5, ItemId.IronIngot);
            R(T, ItemId.Saddle, 1, 5, ItemId.Leather, 1, ItemId.IronIngot);

            // Construction.
            R(T, ItemId.Brick, 2, 4, ItemId.Dirt);
            R(T, ItemId.Sandstone, 1, 4, ItemId.Sand);
            R(T, ItemId.SandstoneCut, 4, 4, ItemId.Sandstone);
            R(T, ItemId.StoneBrick, 4, 4, ItemId.Stone);
            R(T, ItemId.MossyCobble, 1, 1, ItemId.Cobble, 1, ItemId.Leaves);
            R(T, ItemId.DarkPlanks, 4, 4, ItemId.Planks, 1, ItemId.CoalItem);
            R(T, ItemId.Marble, 4, 4, ItemId.SmoothStone, 1, ItemId.Snow);
            ItemId[] dyes = { ItemId.Snow, ItemId.Poppy, ItemId.Cornflower, ItemId.Leaves, ItemId.Dandelion, ItemId.CoalItem };
            // Terracotta ItemIds are consecutive from TerraWhite. Each recipe turns 4 bricks plus
            // one dye item into 4 blocks.
            for (int i = 0; i < dyes.Length; i++) R(T, ItemId.TerraWhite + i, 4, 4, ItemId.Brick, 1, dyes[i]);
            R(T, ItemId.RoofRed, 4, 4, ItemId.TerraRed);
            R(T, ItemId.RoofSlate, 4, 4, ItemId.SmoothStone);
            R(T, ItemId.EtherBrick, 4, 4, ItemId.EtherStone);
            R(T, ItemId.RuneStone, 4, 4, ItemId.Cobble, 1, ItemId.Diamond);
            R(T, ItemId.GlowCrystal, 1, 4, ItemId.EtherShard);
            // « S'obtient au four : 2 pierres + 1 charbon = 2 pierres lisses » : le charbon est un ingrédient.
            R(Station.Furnace, ItemId.SmoothStone, 2, 2, ItemId.Stone, 1, ItemId.CoalItem);

            // Formes : dalles 3 → 6, escaliers 6 → 4, porte, clôtures, murets 6 → 6, trappes.
            for (int m = 0; m < Blocks.ShapeMats; m++)
            {
                // Reads byBlock, so BuildBlocks must already have run. A base block with no
                // registered item would make the enum's default value the ingredient.
                ItemId mat = byBlock[(int)Blocks.ShapeBase[m]];
                R(T, ItemId.SlabPlanks + m, 6, 3, mat);
                R(T, ItemId.StairsPlanks + m, 4, 6, mat);
            }
            R(T, ItemId.Door, 3, 6, ItemId.Planks);
            R(T, ItemId.FencePlanks, 3, 4, ItemId.Planks, 2, ItemId.Stick);
            R(T, ItemId.FenceDark, 3, 4, ItemId.DarkPlanks, 2, ItemId.Stick);
            for (int m = 0; m < Blocks.WallBase.Length; m++) R(T, ItemId.WallCobble + m, 6, 6, byBlock[(int)Blocks.WallBase[m]]);
            R(T, ItemId.TrapPlanks, 2, 6, ItemId.Planks);
            R(T, ItemId.TrapDark, 2, 6, ItemId.DarkPlanks);
        }

        /// <summary>Nom (traduit) du poste d'une recette.</summary>
        public static string StationName(Station st)
        {
            // The French text is the key that Loc.T translates. Any station other than Table or
            // Furnace is shown as by hand.
            return Loc.T(st == Station.Table ? "Établi" : st == Station.Furnace ? "Four" : "Sans établi");
        }

        /// <summary>L'objet qui pose ce bloc (toutes ses formes), ItemId.None s'il n'y en a pas.</summary>
        public static ItemId FromBlock(B b)
        {
            // Folds every variant into the one state Block registered. A top slab becomes its
            // slab, stairs in any orientation become orientation 0, doors become DoorClosed0L,
            // trapdoors become their closed canonical state, and rails become Rail0. For example,
            // a rotated dark stair resolves to StairsPlanks + its material.
            if (Blocks.IsSlabTop(b)) b = Blocks.Slab(Blocks.ShapeMat(b));
            else if (Blocks.IsStairs(b)) b = Blocks.Stairs(Blocks.ShapeMat(b), 0);
            else if (Blocks.IsDoor(b)) b = B.DoorClosed0L;
            else if (Blocks.IsTrap(b)) b = Blocks.Trap(Blocks.TrapMat(b), false, false, 0);
            else if (Blocks.IsRail(b)) b = B.Rail0;
            return byBlock[(int)b];
        }

        // Dureté (secondes ×1,5 à la main quand il se récolte), outil adapté et niveau de récolte
        // (0 : tout ; 1 : une pioche ; 2 : pioche en pierre ; 3 : pioche en fer). Infini : ne se casse pas.
        static float Hardness(B b, out ToolKind kind, out int level)
        {
            // Defaults mean no preferred tool and harvestable by hand.
            kind = ToolKind.None; level = 0;
            // Infinite hardness makes BreakTime return infinity, so these blocks cannot be broken.
            if (b == B.Air || b == B.Bedrock || b == B.Lava || b == B.Portal || Blocks.IsWater(b)) return float.PositiveInfinity;
            // Hardness 0 still takes 0.05 s because of the floor in BreakTime. Level 0 means
            // anything harvests these blocks.
            if (Blocks.IsPlant(b) || Blocks.IsCrop(b) || b == B.Torch) return 0f;
            // Rails prefer a pick but keep level 0, so they drop even when broken by hand.
            if (Blocks.IsRail(b)) { kind = ToolKind.Pick; return 0.7f; }
            // Huts share the town hall's hardness and axe preference.
            if (Blocks.IsHut(b)) b = B.TownHall;
            switch (Blocks.Base(b))
            {
                case B.Grass: case B.Farmland: case B.EtherGrass: case B.Gravel: kind = ToolKind.Shovel; return 0.6f;
                case B.Dirt: case B.Sand: kind = ToolKind.Shovel; return 0.5f;
                case B.Snow: kind = ToolKind.Shovel; return 0.2f;
                case B.Log: case B.EtherLog: case B.Planks: case B.DarkPlanks: kind = ToolKind.Axe; return 2f;
                case B.Table: case B.Chest: case B.TownHall: kind = ToolKind.Axe; return 2.5f;
                case B.Bed: kind = ToolKind.Axe; return 0.2f;
                case B.Leaves: case B.EtherLeaves: return 0.2f;
                case B.Cactus: return 0.4f;
                case B.Glass: case B.Lamp: case B.GlowCrystal: return 0.3f;
                case B.Ice: kind = ToolKind.Pick; return 0.5f;
                // Level 2 needs a stone pick or better, that is tier 2 or higher.
                case B.IronOre: kind = ToolKind.Pick; level = 2; return 3f;
                // Level 3 means only iron, diamond or ether picks, with tiers 3 and 4, can harvest
                // these.
                case B.GoldOre: case B.DiamondOre: case B.EtherOre: kind = ToolKind.Pick; level = 3; return 3f;
                case B.Coal: case B.RuneStone: kind = ToolKind.Pick; level = 1; return 3f;
                case B.Furnace: kind = ToolKind.Pick; level = 1; return 3.5f;
                case B.Sandstone: case B.SandstoneCut: kind = ToolKind.Pick; level = 1; return 0.8f;
                case B.Cobble: case B.MossyCobble: case B.SmoothStone: case B.Brick: case B.EtherBrick: kind = ToolKind.Pick; level = 1; return 2f;
                case B.TerraWhite: case B.TerraRed: case B.TerraBlue: case B.TerraGreen: case B.TerraYellow: case B.TerraBlack: case B.RoofRed:
                    kind = ToolKind.Pick; level = 1; return 1.25f;
                // Any block not listed above needs a pick, level 1, with hardness 1.5.
                default: kind = ToolKind.Pick; level = 1; return 1.5f;   // pierre, briques de pierre, marbre, ardoise, pierre d'éther
            }
        }

        /// <summary>Niveau de pioche qu'il faut pour récolter le bloc (0 : aucun).</summary>
        public static int HarvestLevel(B b)
        {
            Hardness(b, out _, out int level);
            return level;
        }

        static bool CanHarvest(int level, ItemInfo tool)
        {
            // Level 0 passes even for a bare hand (null). Otherwise the tool must be a pick whose
            // tier is at least the level, and an axe of high tier does not count.
            return level == 0 || (tool != null && tool.tool == ToolKind.Pick && tool.tier >= level);
        }

        /// <summary>Secondes pour casser le bloc avec cet outil (null : à la main).</summary>
        public static float BreakTime(B b, ItemInfo tool)
        {
            // Example for stone (1.5, Pick, level 1): by hand 1.5 × 5 / 1 = 7.5 s, with a wood
            // pick 1.5 × 1.5 / 2 = 1.125 s. Iron ore with a wood pick fails the harvest check, so
            // it takes 3 × 5 / 2 = 7.5 s.
            float h = Hardness(b, out ToolKind kind, out int level);
            if (float.IsInfinity(h)) return h;
            // Checked before any speed calculation, so shears clear both leaf kinds in the minimum
            // time.
            if (tool != null && tool.tool == ToolKind.Shears && (b == B.Leaves || b == B.EtherLeaves)) return 0.05f;   // d'un coup
            // The tool's multiplier applies only when the block has a preferred kind and the tool
            // is of that kind. A sword on dirt uses 1.
            float speed = tool != null && kind != ToolKind.None && tool.tool == kind ? tool.toolMult : 1f;
            return Mathf.Max(0.05f, h * (CanHarvest(level, tool) ? 1.5f : 5f) / speed);
        }

        /// <summary>
        /// Built through ItemStack.Make, so a dropped tool starts with full durability.
        /// </summary>
        static void Add(List<ItemStack> into, ItemId id, int n = 1) { into.Add(ItemStack.Make(id, n)); }

        /// <summary>Ce que laisse le bloc cassé avec cet outil (rien si l'outil est trop faible).</summary>
        public static void Drops(B b, ItemInfo tool, List<ItemStack> into)
        {
            // Nothing drops when the tool is too weak, for example diamond ore broken with a stone
            // pick.
            if (!CanHarvest(HarvestLevel(b), tool)) return;
            if (Blocks.IsCrop(b))
            {
                // Indexed by CropType, 0 to 2. Unripe crops return one seed item. Ripe wheat gives
                // 1 wheat plus 1 to 3 seeds, because Random.Range with ints excludes its maximum.
                // Ripe carrots and potatoes give 2 to 4 of themselves.
                ItemId[] seed = { ItemId.Seeds, ItemId.Carrot, ItemId.Potato };
                int type = Blocks.CropType(b);
                if (!Blocks.IsRipe(b)) Add(into, seed[type]);
                else if (type == 0) { Add(into, ItemId.Wheat); Add(into, ItemId.Seeds, UnityEngine.Random.Range(1, 4)); }
                else Add(into, seed[type], UnityEngine.Random.Range(2, 5));
                return;
            }
            switch (b)
            {
                // Grass and farmland drop dirt, not themselves.
                case B.Grass: case B.EtherGrass: case B.Farmland: Add(into, ItemId.Dirt); return;
                case B.Stone: Add(into, ItemId.Cobble); return;
                case B.Coal: Add(into, ItemId.CoalItem); return;
                case B.DiamondOre: Add(into, ItemId.Diamond); return;
                // One or two shards.
                case B.EtherOre: Add(into, ItemId.EtherShard, UnityEngine.Random.Range(1, 3)); return;
                // 12.5% chance of seeds, and nothing otherwise.
                case B.TallGrass: if (UnityEngine.Random.value < 0.125f) Add(into, ItemId.Seeds); return;
                case B.Leaves: case B.EtherLeaves:
                    ItemId self = b == B.Leaves ? ItemId.Leaves : ItemId.EtherLeaves;
                    // Shears return the leaf block itself and skip the random roll.
                    if (tool != null && tool.tool == ToolKind.Shears) { Add(into, self); return; }
                    // One roll decides the drop. For oak leaves: below 0.06 a sapling, 0.06 to
                    // 0.14 a stick, 0.14 to 0.18 an apple, 0.18 to 0.28 leaves, and nothing
                    // otherwise. Ether leaves skip the sapling and apple checks, giving a stick
                    // below 0.14 and themselves below 0.28.
                    float r = UnityEngine.Random.value;
                    if (b == B.Leaves && r < 0.06f) Add(into, ItemId.Sapling);
                    else if (r < 0.14f) Add(into, ItemId.Stick);
                    else if (b == B.Leaves && r < 0.18f) Add(into, ItemId.Apple);
                    else if (r < 0.28f) Add(into, self);
                    return;
                // Ice and glass drop nothing.
                case B.Ice: case B.Glass: return;
            }
            // Any other block drops the item that places it, after variant folding. Blocks with no
            // item drop nothing only if their unregistered slot holds ItemId.None.
            ItemId id = FromBlock(b);
            if (id != ItemId.None) Add(into, id);
        }
    }
}
