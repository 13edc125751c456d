/*
 * Maps block codes of the B enum to atlas tiles, French names, physics and lighting flags, and
 * collision or render boxes. Most queries are range tests on B. Variant blocks such as rails,
 * fluids, crops, stairs, doors and trapdoors store their state in the offset from a first member,
 * so builders (Crop, Stairs, Door, Trap) and decoders (CropStage, DoorOpen, TrapTop…) must use the
 * same arithmetic and the same enum order. Tile, NameFr and Boxes handle plain blocks explicitly
 * first, then fall back to the shape, rail and crop helpers. Geometry is written into
 * caller-supplied min/max arrays and the number of boxes is returned; ShapeOverlaps fills the
 * shared BoxMin/BoxMax arrays, and OverlapsAny then reads them.
 */
using System;
using UnityEngine;

namespace RalnoLin
{
    // Tuiles d'atlas. Faces : 0 dessus, 1 côté, autre dessous.
    public static class Blocks
    {
        /// <summary>
        /// Atlas indices used by Tile. TerraBase, HutSide0 and CropBase start runs of consecutive
        /// tiles that are addressed as base plus offset. ShapeMats is a count, not a tile: it
        /// matches the eight entries of ShapeBase and MatNames.
        /// </summary>
        public const int GrassTop = 0, GrassSide = 1, DirtT = 2, StoneT = 3, SandT = 4,
            LogSide = 5, LogTop = 6, LeavesT = 7, PlanksT = 8, CobbleT = 9, WaterT = 10,
            BedrockT = 11, SnowTop = 12, SnowSide = 13, CoalT = 14, BrickT = 15,
            CactusSide = 29, CactusTop = 30, IceT = 31, GlassT = 32, IronOreT = 33,
            GoldOreT = 34, DiamondOreT = 35, TableTop = 36, TableSide = 37,
            FurnaceFront = 38, FurnaceSide = 39, FurnaceTop = 40, GravelT = 58,
            TorchSide = 60, ChestTop = 61, ChestSide = 62, BedTop = 63, BedSide = 64,
            LavaT = 65, FarmTop = 83, CropBase = 84,
            PoppyT = 110, DandelionT = 111, CornflowerT = 112, MushroomT = 113, TallGrassT = 114,
            SandstoneT = 115, EtherStoneT = 116, EtherGrassTop = 117, EtherGrassSide = 118, EtherLogSide = 119,
            EtherLogTop = 120, EtherLeavesT = 121, EtherOreT = 122, EtherBrickT = 123, RuneStoneT = 124,
            PortalT = 125, GlowCrystalT = 126,
            StoneBrickT = 139, MossyCobbleT = 140, SmoothStoneT = 141, SandstoneCutT = 142, DarkPlanksT = 143,
            TerraBase = 144, LampT = 150, MarbleT = 151,
            RailStraightT = 161, RailCurveT = 162,
            SaddleT = 163, MinecartT = 164, BoatT = 165, TownHallTop = 166, TownHallSide = 167, HutSide0 = 168, HutTop = 173,
            SaplingT = 174, WeaponT0 = 175, ShapeMats = 8;
        /// <summary>
        /// Tiles for roofs, door halves and trapdoors. Tile and ShapeTile select them directly
        /// instead of going through a base block.
        /// </summary>
        public const int RoofRedT = 152, RoofSlateT = 153, DoorLowerT = 154, DoorUpperT = 155,
            TrapT = 156, TrapDarkT = 157, BucketT = 158, WaterBucketT = 159, LavaBucketT = 160;
        // ---- Bâtiments multi‑blocs & rails (codes réservés 196..208) ----
        public static bool IsHut(B b) { return b >= B.HutLumber && b <= B.HutGuard; }
        /// <summary>
        /// Rail codes form one span, Rail0..Rail5, with one code for each row of RailSides.
        /// </summary>
        public static bool IsRail(B b) { return b >= B.Rail0 && b <= B.Rail5; }
        /// <summary>
        /// Byte overload of the same span test, for callers that hold raw block codes.
        /// </summary>
        public static bool IsRail(byte b) { return b >= (byte)B.Rail0 && b <= (byte)B.Rail5; }
        /// <summary>
        /// RailShape and Rail are inverses. Rail(3) gives Rail0 + 3, and RailShape of that gives 3.
        /// The shape is not range-checked, so values outside 0..5 leave the rail span.
        /// </summary>
        public static int RailShape(B b) { return b - B.Rail0; }
        public static B Rail(int shape) { return B.Rail0 + shape; }
        /// <summary>
        /// Each row holds the two sides a rail shape joins (0 +Z, 1 +X, 2 -Z, 3 -X). Shapes 0 and 1
        /// are straight along Z and X, and shapes 2..5 join adjacent sides. That is why Tile uses
        /// the curve tile when RailShape is 2 or more.
        /// </summary>
        public static readonly int[,] RailSides = new int[,] { { 0, 2 }, { 1, 3 }, { 0, 1 }, { 1, 2 }, { 2, 3 }, { 3, 0 } };

        // ---- Fluides : 8 niveaux (Water = source) ----
        public static bool IsWater(B b) { return b == B.Water || (b >= B.Flow1 && b <= B.Flow7); }
        /// <summary>
        /// Byte twin of IsWater, used by IsOpaque, which works on raw codes.
        /// </summary>
        public static bool IsWater(byte b) { return b == (byte)B.Water || (b >= (byte)B.Flow1 && b <= (byte)B.Flow7); }
        public static bool IsFlow(B b) { return b >= B.Flow1 && b <= B.Flow7; }
        /// <summary>
        /// Level 0 is the source block, Flow1..Flow7 give 1..7, and any non-water code gives 8. For
        /// example, Flow3 gives 3 and Stone gives 8.
        /// </summary>
        public static int WaterLevel(B b) { return b == B.Water ? 0 : (IsFlow(b) ? (b - B.Flow1) + 1 : 8); }
        /// <summary>
        /// The level is clamped to 1..7, so Flow(0) returns Flow1 and Flow(9) returns Flow7. This
        /// function never produces the Water source.
        /// </summary>
        public static B Flow(int level) { return B.Flow1 + Mathf.Clamp(level, 1, 7) - 1; }

        /// <summary>
        /// Air, fluids, torches, portals, crops, plants, rails and open doors are not solid. An
        /// open door becomes non-solid, while a closed one stays solid.
        /// </summary>
        public static bool IsSolid(B b) { return b != B.Air && !IsWater(b) && b != B.Lava && b != B.Torch && b != B.Portal && !IsCrop(b) && !IsPlant(b) && !IsRail(b) && !(IsDoor(b) && DoorOpen(b)); }

        // ---- Plantes (codes Poppy..TallGrass), rendu croisé ----
        public static bool IsPlant(B b) { return (b >= B.Poppy && b <= B.TallGrass) || b == B.Sapling; }
        /// <summary>
        /// Sapling lies outside the Poppy..TallGrass span, so both overloads test it separately.
        /// </summary>
        public static bool IsPlant(byte b) { return (b >= (byte)B.Poppy && b <= (byte)B.TallGrass) || b == (byte)B.Sapling; }

        // ---- Cultures : grain/carotte/pomme de terre (codes 28..39, 4 stades) ----
        public static bool IsCrop(B b) { return b >= B.Wheat0 && b <= B.PotatoM; }
        /// <summary>
        /// Crop codes pack type * 4 + stage from Wheat0. CropType and CropStage unpack them with
        /// integer division and remainder.
        /// </summary>
        public static bool IsCrop(byte b) { return b >= (byte)B.Wheat0 && b <= (byte)B.PotatoM; }
        public static int CropType(B b) { return (b - B.Wheat0) / 4; }
        public static int CropStage(B b) { return (b - B.Wheat0) % 4; }
        /// <summary>
        /// Only the stage is clamped; the type is not checked. Crop(1, 5) gives Wheat0 + 4 + 3.
        /// CropType of that returns 7 / 4 = 1 and CropStage returns 7 % 4 = 3, which is ripe.
        /// </summary>
        public static B Crop(int type, int stage) { return B.Wheat0 + type * 4 + Mathf.Clamp(stage, 0, 3); }
        public static bool IsRipe(B b) { return IsCrop(b) && CropStage(b) == 3; }

        /// <summary>
        /// A zero code counts as not opaque. Shaped blocks, rails, glass, torches, lava, portals,
        /// crops and plants also let light and face culling through.
        /// </summary>
        public static bool IsOpaque(byte b) { return b != 0 && !IsWater(b) && !IsShaped(b) && !IsRail(b) && !(b == (byte)B.Glass || b == (byte)B.Torch || b == (byte)B.Lava || b == (byte)B.Portal || IsCrop(b) || IsPlant(b)); }

        // ---- Lumière ----
        public static bool IsGlow(byte b)
        {
            // These are the light-emitting codes. The list is separate from IsOpaque, so lava and
            // portals both glow and are non-opaque.
            return b == (byte)B.Torch || b == (byte)B.Lava || b == (byte)B.Portal || b == (byte)B.Lamp || b == (byte)B.GlowCrystal;
        }

        /// <summary>
        /// For blocks with distinct faces, face 1 is a side, face 0 is the top, and any other value
        /// is the bottom. Grass, Snow and EtherGrass use a dirt bottom, while Table, Bed, TownHall
        /// and the huts use a planks bottom.
        /// </summary>
        public static int Tile(B b, int face)
        {
            switch (b)
            {
                case B.Grass: return face == 1 ? GrassSide : (face == 0 ? GrassTop : DirtT);
                case B.Dirt: return DirtT;
                case B.Stone: return StoneT;
                case B.Sand: return SandT;
                case B.Log: return face == 1 ? LogSide : LogTop;
                case B.Leaves: return LeavesT;
                case B.Planks: return PlanksT;
                case B.Cobble: return CobbleT;
                // All eight water levels share one tile.
                case B.Water: case B.Flow1: case B.Flow2: case B.Flow3: case B.Flow4: case B.Flow5: case B.Flow6: case B.Flow7: return WaterT;
                case B.Bedrock: return BedrockT;
                case B.Snow: return face == 1 ? SnowSide : (face == 0 ? SnowTop : DirtT);
                case B.Coal: return CoalT;
                case B.Brick: return BrickT;
                case B.Cactus: return face == 1 ? CactusSide : CactusTop;
                case B.Ice: return IceT;
                case B.Glass: return GlassT;
                case B.IronOre: return IronOreT;
                case B.GoldOre: return GoldOreT;
                case B.DiamondOre: return DiamondOreT;
                case B.Table: return face == 1 ? TableSide : (face == 0 ? TableTop : PlanksT);
                // Every side uses the front tile, and top and bottom share FurnaceTop.
                case B.Furnace: return face == 1 ? FurnaceFront : FurnaceTop;
                case B.Gravel: return GravelT;
                case B.Torch: return TorchSide;
                case B.Chest: return face == 1 ? ChestSide : ChestTop;
                case B.Bed: return face == 1 ? BedSide : (face == 0 ? BedTop : PlanksT);
                case B.Lava: return LavaT;
                case B.Farmland: return face == 0 ? FarmTop : DirtT;
                case B.Poppy: return PoppyT;
                case B.Dandelion: return DandelionT;
                case B.Cornflower: return CornflowerT;
                case B.Mushroom: return MushroomT;
                case B.TallGrass: return TallGrassT;
                case B.Sandstone: return SandstoneT;
                case B.EtherStone: return EtherStoneT;
                case B.EtherGrass: return face == 1 ? EtherGrassSide : (face == 0 ? EtherGrassTop : DirtT);
                case B.EtherLog: return face == 1 ? EtherLogSide : EtherLogTop;
                case B.EtherLeaves: return EtherLeavesT;
                case B.EtherOre: return EtherOreT;
                case B.EtherBrick: return EtherBrickT;
                case B.RuneStone: return RuneStoneT;
                case B.Portal: return PortalT;
                case B.GlowCrystal: return GlowCrystalT;
                case B.StoneBrick: return StoneBrickT;
                case B.MossyCobble: return MossyCobbleT;
                case B.SmoothStone: return SmoothStoneT;
                case B.SandstoneCut: return SandstoneCutT;
                case B.DarkPlanks: return DarkPlanksT;
                case B.TerraWhite: case B.TerraRed: case B.TerraBlue: case B.TerraGreen: case B.TerraYellow: case B.TerraBlack:
                    // The six colours take consecutive tiles, so TerraRed maps to TerraBase + 1.
                    return TerraBase + (b - B.TerraWhite);
                case B.Lamp: return LampT;
                case B.Marble: return MarbleT;
                case B.RoofRed: return RoofRedT;
                case B.RoofSlate: return RoofSlateT;
                case B.TownHall: return face == 1 ? TownHallSide : (face == 0 ? TownHallTop : PlanksT);
                case B.Sapling: return SaplingT;
                case B.HutLumber: case B.HutFarmer: case B.HutMiner: case B.HutBaker: case B.HutGuard:
                    // Each hut has its own side tile, so HutBaker's side is HutSide0 + 3. All huts
                    // share one top tile.
                    return face == 1 ? HutSide0 + (b - B.HutLumber) : (face == 0 ? HutTop : PlanksT);
            }
            // Shaped blocks go through ShapeTile, which may call Tile again with the full base
            // block.
            if (IsShaped(b)) return ShapeTile(b, face);
            // Straight shapes 0 and 1 use one tile, and the four curves share another.
            if (IsRail(b)) return RailShape(b) >= 2 ? RailCurveT : RailStraightT;
            // Each type and stage has its own tile. For example, potatoes at stage 2 map to
            // CropBase + 10.
            if (IsCrop(b)) return CropBase + (b - B.Wheat0);
            // Any code not handled above falls back to the stone tile.
            return StoneT;
        }

        /// <summary>
        /// Passes the French name to Loc.T, so NameFr is the key for every displayed block name.
        /// </summary>
        public static string Name(B b) { return Loc.T(NameFr(b)); }
        public static string NameFr(B b)
        {
            switch (b)
            {
                case B.Grass: return "Herbe";
                case B.Dirt: return "Terre";
                case B.Stone: return "Pierre";
                case B.Sand: return "Sable";
                case B.Log: return "Tronc";
                case B.Leaves: return "Feuilles";
                case B.Planks: return "Planches";
                case B.Cobble: return "Pavé";
                case B.Water: case B.Flow1: case B.Flow2: case B.Flow3: case B.Flow4: case B.Flow5: case B.Flow6: case B.Flow7: return "Eau";
                case B.Bedrock: return "Socle";
                case B.Snow: return "Neige";
                case B.Coal: return "Charbon";
                case B.Brick: return "Brique";
                case B.Cactus: return "Cactus";
                case B.Ice: return "Glace";
                case B.Glass: return "Verre";
                case B.IronOre: return "Minerai de fer";
                case B.GoldOre: return "Minerai d'or";
                case B.DiamondOre: return "Minerai de diamant";
                case B.Table: return "Établi";
                case B.Furnace: return "Four";
                case B.Gravel: return "Gravier";
                case B.Torch: return "Torche";
                case B.Chest: return "Coffre";
                case B.Bed: return "Lit";
                case B.Lava: return "Lave";
                case B.Farmland: return "Terre labourée";
                case B.Poppy: return "Coquelicot";
                case B.Dandelion: return "Pissenlit";
                case B.Cornflower: return "Bleuet";
                case B.Mushroom: return "Champignon";
                case B.TallGrass: return "Herbe haute";
                case B.Sandstone: return "Grès";
                case B.EtherStone: return "Pierre d'éther";
                case B.EtherGrass: return "Herbe d'éther";
                case B.EtherLog: return "Tronc d'éther";
                case B.EtherLeaves: return "Feuilles d'éther";
                case B.EtherOre: return "Cristal d'éther";
                case B.EtherBrick: return "Brique d'éther";
                case B.RuneStone: return "Pierre runique";
                case B.Portal: return "Portail";
                case B.GlowCrystal: return "Cristal lumineux";
                case B.StoneBrick: return "Briques de pierre";
                case B.MossyCobble: return "Pavé moussu";
                case B.SmoothStone: return "Pierre lisse";
                case B.SandstoneCut: return "Grès taillé";
                case B.DarkPlanks: return "Planches sombres";
                case B.TerraWhite: return "Terre cuite blanche";
                case B.TerraRed: return "Terre cuite rouge";
                case B.TerraBlue: return "Terre cuite bleue";
                case B.TerraGreen: return "Terre cuite verte";
                case B.TerraYellow: return "Terre cuite jaune";
                case B.TerraBlack: return "Terre cuite noire";
                case B.Lamp: return "Lampe";
                case B.Marble: return "Marbre";
                case B.RoofRed: return "Tuiles rouges";
                case B.RoofSlate: return "Tuiles d'ardoise";
                case B.TownHall: return "Hôtel de ville";
                case B.Sapling: return "Pousse d'arbre";
                case B.HutLumber: return "Hutte de bûcheron";
                case B.HutFarmer: return "Hutte de fermier";
                case B.HutMiner: return "Hutte de mineur";
                case B.HutBaker: return "Hutte de boulanger";
                case B.HutGuard: return "Hutte de garde";
            }
            if (IsShaped(b)) return ShapeNameFr(b);
            if (IsRail(b)) return "Rail";
            // The name is chosen by type, and the ripe suffix is added at stage 3. For example,
            // carrots at stage 3 give "Carottes (mûr)".
            if (IsCrop(b)) { string[] cn = { "Blé", "Carottes", "Pommes de terre" }; return cn[CropType(b)] + (CropStage(b) == 3 ? " (mûr)" : ""); }
            // Codes with no name, including unhandled ones, return an empty string.
            return "";
        }

        // ---- Formes : dalles / dalles hautes / escaliers, 8 matériaux ----
        public static bool IsSlab(B b) { return b >= B.SlabPlanks && b <= B.SlabRoofSlate; }
        /// <summary>
        /// Bottom and top slabs are two parallel spans in material order, so ShapeMat subtracts the
        /// matching first code.
        /// </summary>
        public static bool IsSlabTop(B b) { return b >= B.TopSlabPlanks && b <= B.TopSlabRoofSlate; }
        public static bool IsAnySlab(B b) { return IsSlab(b) || IsSlabTop(b); }
        /// <summary>
        /// Stairs pack material * 4 + facing side, from StairsPlanks0.
        /// </summary>
        public static bool IsStairs(B b) { return b >= B.StairsPlanks0 && b <= B.StairsRoofSlate3; }

        // ---- Portes : moitié basse/haute × (ouverte/fermée) × 4 côtés,
        //      + variante miroir (gauche/droite s'inversent) ----
        public static bool IsDoor(B b)
        {
            // Normal and mirrored doors are two separate spans with the same internal layout.
            return (b >= B.DoorClosed0L && b <= B.DoorOpen3U) || (b >= B.DoorMirClosed0L && b <= B.DoorMirOpen3U);
        }
        public static bool DoorMirror(B b) { return b >= B.DoorMirClosed0L && b <= B.DoorMirOpen3U; }
        /// <summary>
        /// Gives the offset within the door's own span, so both variants decode side, open and half
        /// with the same arithmetic.
        /// </summary>
        static int DoorIndex(B b) { return DoorMirror(b) ? b - B.DoorMirClosed0L : b - B.DoorClosed0L; }

        // ---- Clôtures & murets : poteau façonné (2 et 5 matériaux) ----
        public static bool IsFence(B b) { return b == B.FenceWood || b == B.FenceDark; }
        /// <summary>
        /// The wall span follows the order of WallBase and WallNames.
        /// </summary>
        public static bool IsWall(B b) { return b >= B.WallCobble && b <= B.WallSandstone; }

        // ---- Trappes : 2×2 états (bas/haut × fermée/ouverte) × 4 côtés, 2 matériaux ----
        public static bool IsTrap(B b) { return b >= B.TrapWoodClosed0 && b <= B.TrapDarkOpenN3; }

        /// <summary>
        /// Tile, NameFr and IsOpaque treat SlabPlanks..DoorMirOpen3U as the span of shaped blocks.
        /// </summary>
        public static bool IsShaped(B b) { return b >= B.SlabPlanks && b <= B.DoorMirOpen3U; }
        public static bool IsShaped(byte b) { return b >= (byte)B.SlabPlanks && b <= (byte)B.DoorMirOpen3U; }
        public static B Slab(int mat) { return B.SlabPlanks + mat; }
        public static B SlabTop(int mat) { return B.TopSlabPlanks + mat; }
        /// <summary>
        /// Stairs(2, 5) gives StairsPlanks0 + 8 + 1, because the side wraps with &amp; 3.
        /// </summary>
        public static B Stairs(int mat, int side) { return B.StairsPlanks0 + mat * 4 + (side & 3); }
        public static B Door(int side, bool open, bool upper, bool mirror = false)
        {
            B first = mirror ? B.DoorMirClosed0L : B.DoorClosed0L;
            // The offset is (side * 2 + open) * 2 + upper. For example, side 2, open, upper gives
            // 11. DoorSide then returns 11 / 4 = 2, DoorOpen returns 11 / 2 % 2 = 1, and DoorUpper
            // returns 11 % 2 = 1.
            return first + ((side & 3) * 2 + (open ? 1 : 0)) * 2 + (upper ? 1 : 0);
        }
        public static B Trap(int mat, bool top, bool open, int side)
        {
            // For example, material 1, top, closed, side 3 gives ((2 + 1) * 2 + 0) * 4 + 3 = 27.
            // TrapSide, TrapOpen, TrapTop and TrapMat then return 3, false, true and 1.
            return B.TrapWoodClosed0 + ((mat * 2 + (top ? 1 : 0)) * 2 + (open ? 1 : 0)) * 4 + (side & 3);
        }

        /// <summary>
        /// Only slabs and stairs have a material here; every other code returns 0.
        /// </summary>
        public static int ShapeMat(B b)
        {
            if (IsSlab(b)) return b - B.SlabPlanks;
            if (IsSlabTop(b)) return b - B.TopSlabPlanks;
            if (IsStairs(b)) return (b - B.StairsPlanks0) / 4;
            return 0;
        }
        public static int StairsSide(B b) { return (b - B.StairsPlanks0) % 4; }
        public static int DoorSide(B b) { return DoorIndex(b) / 4; }
        /// <summary>
        /// Bit 1 of the door offset is the open flag, and bit 0 is the upper half.
        /// </summary>
        public static bool DoorOpen(B b) { return (DoorIndex(b)) / 2 % 2 == 1; }
        public static bool DoorUpper(B b) { return DoorIndex(b) % 2 == 1; }
        /// <summary>
        /// These decoders do not check IsTrap, so callers test the code first.
        /// </summary>
        public static int TrapSide(B b) { return (b - B.TrapWoodClosed0) % 4; }
        public static bool TrapOpen(B b) { return (b - B.TrapWoodClosed0) / 4 % 2 == 1; }
        public static bool TrapTop(B b) { return (b - B.TrapWoodClosed0) / 8 % 2 == 1; }
        public static int TrapMat(B b) { return (b - B.TrapWoodClosed0) / 16; }

        // Base pleine d'une forme (pour les tuiles d'atlas).
        public static B Base(B b)
        {
            // Slabs and stairs take their look from ShapeBase, every door from planks, and fences,
            // walls and trapdoors from their own tables. Non-shape blocks are returned unchanged.
            if (IsAnySlab(b) || IsStairs(b)) return ShapeBase[ShapeMat(b)];
            if (IsDoor(b)) return B.Planks;
            if (IsFence(b)) return FenceBase[b - B.FenceWood];
            if (IsWall(b)) return WallBase[b - B.WallCobble];
            if (IsTrap(b)) return TrapBase[TrapMat(b)];
            return b;
        }

        // Côté de porte/trappe déduit de l'orientation du joueur.
        public static int SideFromYaw(float yaw) { return ((Mathf.RoundToInt(yaw / 90f) % 4) + 4) % 4; }

        // 4 directions (0 +Z, 1 +X, 2 -Z, 3 -X) en coordonnées bloc.
        public static readonly int[] SideDx = { 0, 1, 0, -1 };
        /// <summary>
        /// SideDx and SideDz are indexed by side and give the neighbouring block in that direction.
        /// </summary>
        public static readonly int[] SideDz = { 1, 0, -1, 0 };
        /// <summary>
        /// Indexed by shape material 0..7, in the same order as MatNames.
        /// </summary>
        public static readonly B[] ShapeBase = { B.Planks, B.Cobble, B.StoneBrick, B.Sandstone, B.Brick, B.DarkPlanks, B.RoofRed, B.RoofSlate };
        public static readonly B[] FenceBase = { B.Planks, B.DarkPlanks };
        public static readonly B[] WallBase = { B.Cobble, B.MossyCobble, B.StoneBrick, B.Brick, B.Sandstone };
        public static readonly B[] TrapBase = { B.Planks, B.DarkPlanks };
        /// <summary>
        /// Material suffixes in ShapeBase order; both ShapeNameFr and ShapeItemName index into this
        /// array.
        /// </summary>
        static readonly string[] MatNames = { "en planches", "en pavé", "en briques de pierre", "en grès", "en brique", "en planches sombres", "de toit rouge", "de toit en ardoise" };
        static readonly string[] WallNames = { "Muret en pavé", "Muret moussu", "Muret en briques de pierre", "Muret en brique", "Muret en grès" };
        /// <summary>
        /// Builds the name from the shape kind plus the material. Non-shape codes get an empty
        /// string.
        /// </summary>
        static string ShapeNameFr(B b)
        {
            if (IsDoor(b)) return "Porte";
            if (IsAnySlab(b)) return "Dalle " + MatNames[ShapeMat(b)];
            if (IsStairs(b)) return "Escalier " + MatNames[ShapeMat(b)];
            if (IsFence(b)) return b == B.FenceWood ? "Clôture" : "Clôture sombre";
            if (IsWall(b)) return WallNames[b - B.WallCobble];
            if (IsTrap(b)) return TrapMat(b) == 0 ? "Trappe en planches" : "Trappe en planches sombres";
            return "";
        }
        /// <summary>
        /// Combines an item kind with a material suffix. The mat value must be between 0 and 7.
        /// </summary>
        public static string ShapeItemName(string kind, int mat) { return kind + " " + MatNames[mat]; }
        public static string ShapeName(B b) { return ShapeNameFr(b); }
        /// <summary>
        /// Doors and trapdoors have dedicated tiles; every other shape reuses its base block's tile
        /// for the same face.
        /// </summary>
        static int ShapeTile(B b, int face)
        {
            if (IsDoor(b)) return DoorUpper(b) ? DoorUpperT : DoorLowerT;
            if (IsTrap(b)) return TrapMat(b) == 0 ? TrapT : TrapDarkT;
            return Tile(Base(b), face);
        }

        // ---- Collisions et boîtes de rendu ----
        public static readonly Vector3[] BoxMin = new Vector3[10], BoxMax = new Vector3[10];

        /// <summary>
        /// Writes the shape's boxes in unit-block coordinates into mins and maxs and returns how
        /// many were written. A return of 0 means the block has no shape geometry. Stairs and posts
        /// are shown here without neighbours; ShapeBoxes adds them.
        /// </summary>
        public static int Boxes(B b, Vector3[] mins, Vector3[] maxs)
        {
            if (IsSlab(b)) { mins[0] = Vector3.zero; maxs[0] = new Vector3(1, .5f, 1); return 1; }
            if (IsSlabTop(b)) { mins[0] = new Vector3(0, .5f, 0); maxs[0] = Vector3.one; return 1; }
            // A stair is a bottom slab plus an upper half on its facing side.
            if (IsStairs(b)) { mins[0] = Vector3.zero; maxs[0] = new Vector3(1, .5f, 1); HalfBox(StairsSide(b), out mins[1], out maxs[1]); return 2; }
            if (IsDoor(b))
            {
                int s = DoorSide(b);
                // An open door swings to the next side: +1 for normal doors and +3 (that is, −1)
                // for mirrored ones. For example, a closed side-0 door becomes a plate on side 1
                // when opened.
                if (DoorOpen(b)) s = DoorMirror(b) ? (s + 3) & 3 : (s + 1) & 3;
                // The door is a 3/16-thick plate against the side's edge, one block high. Both
                // halves use the same box.
                PlateBox(s, 3f / 16, 0, 1, out mins[0], out maxs[0]);
                return 1;
            }
            if (IsTrap(b))
            {
                // An open trapdoor stands as a plate on its side. A closed one lies flat, 3/16
                // thick, against the top or bottom of the cell.
                if (TrapOpen(b)) PlateBox(TrapSide(b), 3f / 16, 0, 1, out mins[0], out maxs[0]);
                else if (TrapTop(b)) { mins[0] = new Vector3(0, 13f / 16, 0); maxs[0] = Vector3.one; }
                else { mins[0] = Vector3.zero; maxs[0] = new Vector3(1, 3f / 16, 1); }
                return 1;
            }
            // With no world access, a fence or wall gets only its centre post.
            if (IsFence(b) || IsWall(b)) return PostBoxes(b, null, 0, 0, 0, false, mins, maxs);
            return 0;
        }

        /// <summary>
        /// Returns the upper half block on the given side. For example, side 0 (+Z) spans z from .5
        /// to 1 and y from .5 to 1.
        /// </summary>
        static void HalfBox(int side, out Vector3 mn, out Vector3 mx)
        {
            switch (side & 3)
            {
                case 0: mn = new Vector3(0, .5f, .5f); mx = Vector3.one; break;
                case 1: mn = new Vector3(.5f, .5f, 0); mx = Vector3.one; break;
                case 2: mn = new Vector3(0, .5f, 0); mx = new Vector3(1, 1, .5f); break;
                default: mn = new Vector3(0, .5f, 0); mx = new Vector3(.5f, 1, 1); break;
            }
        }
        /// <summary>
        /// A plate of thickness th, from height y0 to y1, against the given side's edge. Side 0
        /// covers z from 1 − th to 1.
        /// </summary>
        static void PlateBox(int side, float th, float y0, float y1, out Vector3 mn, out Vector3 mx)
        {
            switch (side & 3)
            {
                case 0: mn = new Vector3(0, y0, 1 - th); mx = new Vector3(1, y1, 1); break;
                case 1: mn = new Vector3(1 - th, y0, 0); mx = new Vector3(1, y1, 1); break;
                case 2: mn = new Vector3(0, y0, 0); mx = new Vector3(1, y1, th); break;
                default: mn = new Vector3(0, y0, 0); mx = new Vector3(th, y1, 1); break;
            }
        }

        // Forme avec accès monde (escaliers : coins ; poteaux : bras de connexion).
        public static int ShapeBoxes(B b, Func<int, int, int, B> get, int x, int y, int z, bool collision, Vector3[] mins, Vector3[] maxs)
        {
            // Stairs and posts need their neighbours; everything else falls back to Boxes.
            if (IsStairs(b)) return StairBoxes(b, get, x, y, z, mins, maxs);
            if (IsFence(b) || IsWall(b)) return PostBoxes(b, get, x, y, z, collision, mins, maxs);
            return Boxes(b, mins, maxs);
        }

        // Le voisin est un escalier tourné vers le côté back.
        static bool IsStairAt(B b, int back) { return IsStairs(b) && StairsSide(b) == back; }

        /// <summary>
        /// Box 0 is the bottom slab. The upper part is the full half when there is no corner, a
        /// quarter when the stair in front is perpendicular, or three quarters when the stair
        /// behind is perpendicular. It returns 2 or 3 boxes.
        /// </summary>
        static int StairBoxes(B b, Func<int, int, int, B> get, int x, int y, int z, Vector3[] mins, Vector3[] maxs)
        {
            int side = StairsSide(b);
            mins[0] = Vector3.zero; maxs[0] = new Vector3(1, .5f, 1);
            int dk = 0, adj = 0; // 1: droite, 2: gauche
            if (get != null)
            {
                B rf = get(x + SideDx[side], y, z + SideDz[side]);
                B rb = get(x - SideDx[side], y, z - SideDz[side]);
                if (IsStairs(rf))
                {
                    int o = StairsSide(rf);
                    // (o - side & 1) parses as ((o - side) & 1), which is true for perpendicular
                    // sides. No corner forms if the block on the far side of this stair, away from
                    // o, is a stair facing the same way.
                    if ((o - side & 1) == 1 && !IsStairAt(get(x - SideDx[o], y, z - SideDz[o]), side)) { dk = 1; adj = o; }
                }
                if (dk == 0 && IsStairs(rb))
                {
                    int o = StairsSide(rb);
                    if ((o - side & 1) == 1 && !IsStairAt(get(x + SideDx[o], y, z + SideDz[o]), side)) { dk = 2; adj = o; }
                }
            }
            HalfBox(side, out Vector3 fmn, out Vector3 fmx);
            if (dk == 0) { mins[1] = fmn; maxs[1] = fmx; return 2; }
            HalfBox(adj, out Vector3 amn, out Vector3 amx);
            // Intersecting the two halves keeps one quarter. For example, side 0 with adj 1 keeps
            // x .5..1 and z .5..1.
            if (dk == 1) { mins[1] = Vector3.Max(fmn, amn); maxs[1] = Vector3.Min(fmx, amx); return 2; }
            mins[1] = fmn; maxs[1] = fmx;
            HalfBox((side + 2) & 3, out Vector3 kmn, out Vector3 kmx);
            // Adds the quarter where adj's half meets the half opposite this stair's side. With
            // side 0 and adj 1 this is x .5..1, z 0..0.5, which makes an L shape.
            mins[2] = Vector3.Max(amn, kmn); maxs[2] = Vector3.Min(amx, kmx);
            return 3;
        }

        /// <summary>
        /// Box 0 is the post, and each connected side adds one or two arm boxes. At most 9 boxes
        /// are written, which fits the 10-entry BoxMin/BoxMax.
        /// </summary>
        static int PostBoxes(B b, Func<int, int, int, B> get, int x, int y, int z, bool collision, Vector3[] mins, Vector3[] maxs)
        {
            bool fence = IsFence(b);
            float th = fence ? 4f / 16 : 8f / 16;
            // Fences have a 4/16 post, so lo = 6/16 and hi = 10/16. Walls have an 8/16 post, so lo
            // = 4/16 and hi = 12/16.
            float lo = 0.5f - th * 0.5f, hi = 1 - lo;
            // The collision post is 1.5 high, so it blocks even though it only draws one block
            // high.
            float colH = collision ? 1.5f : 1f;
            int k = 0;
            mins[k] = new Vector3(lo, 0, lo); maxs[k] = new Vector3(hi, colH, hi); k++;
            // With no world access, the result stops at the post.
            if (get == null) return k;
            for (int s = 0; s < 4; s++)
            {
                if (!Connects(b, get(x + SideDx[s], y, z + SideDz[s]))) continue;
                // Collision shapes and walls use one solid arm per side, 6/16..10/16 wide. It is
                // 1.5 high for collision and 14/16 for rendering.
                if (collision || !fence)
                {
                    float h = collision ? 1.5f : 14f / 16;
                    float w0 = 6f / 16, w1 = 10f / 16;
                    mins[k] = ArmMin(s, hi, w0, 0); maxs[k] = ArmMax(s, hi, w1, h); k++;
                }
                else
                {
                    // Drawn fences get two thin rails per side, at heights 6/16..9/16 and
                    // 12/16..15/16.
                    mins[k] = ArmMin(s, hi, 7f / 16, 6f / 16); maxs[k] = ArmMax(s, hi, 9f / 16, 9f / 16); k++;
                    mins[k] = ArmMin(s, hi, 7f / 16, 12f / 16); maxs[k] = ArmMax(s, hi, 9f / 16, 15f / 16); k++;
                }
            }
            return k;
        }

        /// <summary>
        /// The arm runs from the post's edge to the block's edge on side s. Along the other axis it
        /// spans from w0, at height y0.
        /// </summary>
        static Vector3 ArmMin(int s, float postHi, float w0, float y0)
        {
            switch (s)
            {
                case 0: return new Vector3(w0, y0, postHi);
                case 1: return new Vector3(postHi, y0, w0);
                case 2: return new Vector3(w0, y0, 0);
                default: return new Vector3(0, y0, w0);
            }
        }
        /// <summary>
        /// The far corner of the arm. For sides 2 and 3 the arm ends at the post's low edge, 1 −
        /// postHi.
        /// </summary>
        static Vector3 ArmMax(int s, float postHi, float w1, float y1)
        {
            float postLo = 1 - postHi;
            switch (s)
            {
                case 0: return new Vector3(w1, y1, 1);
                case 1: return new Vector3(1, y1, w1);
                case 2: return new Vector3(w1, y1, postLo);
                default: return new Vector3(postLo, y1, w1);
            }
        }
        /// <summary>
        /// Fences join fences, and walls join walls. Both also join opaque blocks other than the
        /// two leaf kinds.
        /// </summary>
        static bool Connects(B self, B n)
        {
            if (IsFence(self)) return IsFence(n) || (IsOpaque((byte)n) && n != B.Leaves && n != B.EtherLeaves);
            return IsWall(n) || (IsOpaque((byte)n) && n != B.Leaves && n != B.EtherLeaves);
        }

        // Chevauchement AABB du joueur avec les boîtes de la forme (test terrain).
        public static bool ShapeOverlaps(B b, int cx, int cy, int cz, float minX, float minY, float minZ, float maxX, float maxY, float maxZ)
        {
            // Fills the shared BoxMin/BoxMax arrays with the shape's unit boxes and tests them
            // against the given bounds.
            return OverlapsAny(Boxes(b, BoxMin, BoxMax), cx, cy, cz, minX, minY, minZ, maxX, maxY, maxZ);
        }
        /// <summary>
        /// Reads the first n entries of the static BoxMin/BoxMax, so a caller must fill them first,
        /// for example through ShapeBoxes with those arrays. The cx, cy, cz arguments move the unit
        /// boxes to the block's position.
        /// </summary>
        public static bool OverlapsAny(int n, int cx, int cy, int cz, float minX, float minY, float minZ, float maxX, float maxY, float maxZ)
        {
            // The comparisons are strict, so bounds that only touch a box face do not count as
            // overlap.
            for (int i = 0; i < n; i++)
                if (maxX > cx + BoxMin[i].x && minX < cx + BoxMax[i].x &&
                    maxY > cy + BoxMin[i].y && minY < cy + BoxMax[i].y &&
                    maxZ > cz + BoxMin[i].z && minZ < cz + BoxMax[i].z) return true;
            return false;
        }
    }
}
