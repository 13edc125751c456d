/*
 * Builds one 16×16-tile atlas texture, where each tile's pixels come either from a loaded resource
 * pack or from a procedural generator keyed by the tile's index. Build walks all 256 tile slots
 * and copies each tile's pixels into one shared Color32 buffer, which it uploads to the GPU in a
 * single call. For generated tiles, Pixel sends the tile index by number range to family helpers
 * (blocks, crops, farm items, decorative blocks, armor, tools, weapons). All helpers draw from the
 * same hash H and brightness scaler Sh, and some call Pixel again to reuse the cobble, plank or
 * red-roof pattern. H uses no random state, so repeated builds give identical pixels.
 */
using UnityEngine;

namespace RalnoLin
{
    /// <summary>Generates a 256-tile atlas texture in code (16x16 grid, pixel-art style).</summary>
    public static class TextureAtlas
    {
        /// <summary>
        /// Atlas width and height in tiles; Build lays out 16 × 16 = 256 tile slots.
        /// </summary>
        public const int Tiles = 16;
        /// <summary>
        /// Pixel size of one generated tile. Every generator draws on a 0..15 grid, so all of their
        /// coordinate tests assume this value.
        /// </summary>
        public const int T = 16;
        /// <summary>
        /// Highest tile index with its own generator. Build draws any slot above this one with the
        /// stone pattern, and Pixel hands 175 up to this value to Weapon.
        /// </summary>
        const int LastTile = 182;
        /// <summary>
        /// Fully transparent black. Generators return it for pixels outside an icon's shape, so
        /// item icons and glass keep see-through backgrounds.
        /// </summary>
        static readonly Color Clear = new Color(0, 0, 0, 0);
        /// <summary>
        /// Shared wood-brown colour for stick-like parts such as tool handles, the fishing rod, the
        /// apple stem and weapon shafts.
        /// </summary>
        static readonly Color Wood = new Color(0.52f, 0.37f, 0.2f);

        /// <summary>
        /// Human-readable names whose array index is the tile number used by Pixel and its helpers.
        /// With the marked entries, Sapling sits at 174 and the last eight names fill 175–182, so
        /// the list ends at LastTile. Inserting a name shifts every later index and breaks that
        /// match.
        /// </summary>
        public static readonly string[] TileNames = {
            "GrassTop", "GrassSide", "Dirt", "Stone", "Sand", "LogSide", "LogTop", "Leaves",
            "Planks", "Cobble", "Water", "Bedrock", "SnowTop", "SnowSide", "Coal", "Brick",
            "Stick", "CoalItem", "Apple", "Flesh", "WoodPick", "StonePick", "WoodSword", "StoneSword",
            "WoodAxe", "StoneAxe", "WoodShovel", "StoneShovel", "SlimeBall", "CactusSide",
            "CactusTop", "Ice", "Glass", "IronOre", "GoldOre", "DiamondOre",
            "TableTop", "TableSide", "FurnaceFront", "FurnaceSide", "FurnaceTop",
            "IronIngot", "GoldIngot", "Diamond",
            "IronPick", "GoldPick", "DiamondPick", "IronSword", "GoldSword", "DiamondSword",
            "IronAxe", "GoldAxe", "DiamondAxe", "IronShovel", "GoldShovel", "DiamondShovel",
            "RawMeat", "CookedMeat", "Gravel", "Leather", "TorchSide", "ChestTop", "ChestSide",
            "BedTop", "BedSide", "Lava", "TorchIcon",
            "LeatherHelmet", "LeatherChest", "LeatherLegs", "LeatherBoots",
            "IronHelmet", "IronChest", "IronLegs", "IronBoots",
            "GoldHelmet", "GoldChest", "GoldLegs", "GoldBoots",
            "DiamondHelmet", "DiamondChest", "DiamondLegs", "DiamondBoots",
            "FarmlandTop", "Wheat0", "Wheat1", "Wheat2", "Wheat3",
            "Carrot0", "Carrot1", "Carrot2", "Carrot3",
            "Potato0", "Potato1", "Potato2", "Potato3",
            "Seeds", "Wheat", "Bread", "Carrot", "Potato", "BakedPotato", "RawFish", "CookedFish",
            "FishingRod", "WoodHoe", "StoneHoe", "IronHoe", "GoldHoe", "DiamondHoe",
            "Poppy", "Dandelion", "Cornflower", "Mushroom", "TallGrass", "Sandstone",
            // extension
            "EtherStone", "EtherGrassTop", "EtherGrassSide", "EtherLogSide", "EtherLogTop", "EtherLeaves",
            "EtherOre", "EtherBrick", "RuneStone", "Portal", "GlowCrystal", "EtherShard",
            "EtherIngot", "EtherPick", "EtherSword", "EtherAxe", "EtherShovel", "EtherHoe",
            "EtherHelmet", "EtherChest", "EtherLegs", "EtherBoots", "EtherHeart",
            "StoneBrick", "MossyCobble", "SmoothStone", "SandstoneCut", "DarkPlanks",
            "TerraWhite", "TerraRed", "TerraBlue", "TerraGreen", "TerraYellow", "TerraBlack",
            "Lamp", "Marble", "RoofRed", "RoofSlate", "DoorLower", "DoorUpper",
            "Trapdoor", "TrapdoorDark", "Bucket", "WaterBucket", "LavaBucket",
            "RailStraight", "RailCurve", "Saddle", "Minecart", "Boat",
            "TownHallTop", "TownHallSide", "HutLumber", "HutFarmer", "HutMiner", "HutBaker", "HutGuard", "HutTop",
            "Sapling", // 174
            "Bow", "Arrow", "SpearStone", "SpearIron", "SpearDiamond", "MaceIron", "MaceDiamond", "Shears"  // 175-182
        };

        /// <summary>
        /// Returns a square RGBA32 texture with no mipmaps that holds all 256 tiles. When pack is
        /// null, every tile is generated. Otherwise pack.tileSize sets the tile resolution, and any
        /// slot whose pack.tiles entry is non-null is copied from the pack instead of generated.
        /// </summary>
        public static Texture2D Build(ResourcePack.Loaded pack = null)
        {
            // This local T hides the class constant T, so the constant has to be written as
            // TextureAtlas.T in this method.
            int T = pack != null ? pack.tileSize : TextureAtlas.T;  // pack textures are T x T per tile
            // Atlas edge in pixels. For example, 16 tiles × 16 px = 256, and a 32-px pack gives
            // 512.
            int S = Tiles * T;
            var tex = new Texture2D(S, S, TextureFormat.RGBA32, false, false);
            // Staging buffer for the whole atlas, uploaded in one SetPixels32 call instead of one
            // per pixel.
            var px = new Color32[S * S];
            // Upscale factor for generated tiles: tile pixel (x, y) samples generator pixel
            // (x/dup, y/dup). At T = 32, dup = 2 and each generator pixel fills a 2×2 block; at T
            // = 64, dup = 4. The integer division gives 1 for any T from 16 to 31, so those sizes
            // map one to one.
            int dup = Mathf.Max(1, T / TextureAtlas.T);  // pixel-art size preserved at high res
            // The count of 256 is fixed and equals Tiles × Tiles, so the pack's tile array is read
            // at indices 0..255.
            for (int t = 0; t < 256; t++)
            {
                // Tile slot to grid cell, filled row by row. For example, t = 17 gives cx = 1, cy
                // = 1.
                int cx = t % 16, cy = t / 16;
                // A pack slot with a null entry falls back to the generator for that tile only, so
                // a pack can replace just some tiles.
                var preset = pack != null ? pack.tiles[t] : null;
                // Tiles above LastTile are drawn with the stone generator, so every slot gets a
                // pattern.
                int genLast = t <= LastTile ? t : Blocks.StoneT;  // tiles added after base generation reuse Stone
                for (int y = 0; y < T; y++)
                    for (int x = 0; x < T; x++)
                    {
                        // The pack array is read row-major with T pixels per row. The generator
                        // returns a float Color, and the conversion to Color32 clamps channels
                        // into 0..1, so Sh results above 1 saturate at 255.
                        Color32 c = preset != null ? preset[y * T + x] : (Color32)Pixel(genLast, x / dup, y / dup);  // texture-pack pixel or generated one
                        // Scales the pack's water alpha by the same 0.62 that the generated water
                        // uses. For example, 255 becomes 158 (158.1 truncated by the byte cast).
                        if (preset != null && t == Blocks.WaterT) c.a = (byte)(c.a * 0.62f);  // water: opaque-ish pack keeps its transparency
                        // Places tile pixel (x, y) at atlas row cy·T + y and column cx·T + x. With
                        // T = 16 and S = 256, tile 17 pixel (0, 0) lands at index 16·256 + 16 =
                        // 4112. Unity reads SetPixels32 arrays from the bottom-left, so tile 0
                        // sits in the bottom-left cell and y grows upward within each tile.
                        px[(cy * T + y) * S + cx * T + x] = c;
                    }
            }
            tex.SetPixels32(px);
            // Point filtering keeps hard pixel-art edges at 32 px per tile or less. Bilinear
            // smooths larger pack textures.
            tex.filterMode = T <= 32 ? FilterMode.Point : FilterMode.Bilinear;
            // Clamp stops sampling at the atlas border from wrapping to the opposite edge.
            tex.wrapMode = TextureWrapMode.Clamp;
            // Uploads the buffer without regenerating mipmaps (the texture has none). The second
            // false leaves the texture readable on the CPU.
            tex.Apply(false, false);
            return tex;
        }

        // deterministic noise [0,1)
        static float H(int x, int y, int s)
        {
            // Mixes the three inputs with large odd multipliers; the int products wrap on
            // overflow. The seed s gives separate noise streams, so two calls on the same pixel
            // with different seeds are unrelated.
            int n = x * 374761393 + y * 668265263 + s * 1274126177;
            // The casts through uint make the shifts logical, so the sign bit is not smeared into
            // the mixed bits.
            n = (n ^ (int)((uint)n >> 13)) * 1274126177;
            n = n ^ (int)((uint)n >> 16);
            // Keeps the low 24 bits and divides by 2^24, giving a value in [0, 1). For example,
            // H(0, 0, 0) hashes to 0 and returns 0.
            return (n & 0xFFFFFF) / 16777216f;
        }

        /// <summary>
        /// Multiplies RGB by (1 + v) and keeps alpha. v = -0.25 darkens to 75%, v = 0.12 brightens
        /// to 112%. The pattern (H - 0.5)·amp used throughout gives v in [-amp/2, amp/2).
        /// </summary>
        static Color Sh(Color c, float v) { return new Color(c.r * (1 + v), c.g * (1 + v), c.b * (1 + v), c.a); }

        /// <summary>
        /// Shared dirt texture, also used under the grass, snow and ether-grass side bands.
        /// </summary>
        static Color DirtPx(int x, int y)
        {
            Color c = Sh(new Color(0.47f, 0.33f, 0.21f), (H(x, y, 1) - 0.5f) * 0.3f);
            // About 8% of pixels (seed 7 below 0.08) get an extra 25% darkening as small clods.
            if (H(x, y, 7) < 0.08f) c = Sh(c, -0.25f);
            return c;
        }

        static Color StonePx(int x, int y)
        {
            // Two noise layers: a coarse term from 4×4 cells (x/4, y/4) of ±0.09 gives blotches,
            // and a per-pixel term of ±0.07 adds grain.
            return Sh(new Color(0.50f, 0.50f, 0.50f), (H(x / 4, y / 4, 2) - 0.5f) * 0.18f + (H(x, y, 3) - 0.5f) * 0.14f);
        }

        static Color Pixel(int tile, int x, int y)
        {
            // The range checks run from the highest index down and use >=, so each family helper
            // only receives tiles not claimed by an earlier branch. Reordering the lines changes
            // which helper draws a tile.
            if (tile >= Blocks.WeaponT0 && tile <= LastTile) return Weapon(tile - Blocks.WeaponT0, x, y);  // 175-182
            if (tile >= Blocks.PoppyT) return More(tile, x, y);
            if (tile >= Blocks.FarmTop) return Farm(tile, x, y);
            if (tile >= Blocks.CactusSide && tile <= Blocks.FurnaceTop) return CactusToFurnace(tile, x, y);
            if (tile >= Blocks.TorchSide && tile <= Blocks.LavaT) return TorchToLava(tile, x, y);
            // Gravel uses three stone tones picked by 2×2-cell noise in equal thirds, plus ±0.08
            // per-pixel grain.
            if (tile == Blocks.GravelT) // gravel
            {
                float n = H(x / 2, y / 2, 70);
                Color c = n < 0.33f ? new Color(0.46f, 0.45f, 0.44f) : n < 0.66f ? new Color(0.58f, 0.56f, 0.53f) : new Color(0.4f, 0.36f, 0.33f);
                return Sh(c, (H(x, y, 71) - 0.5f) * 0.16f);
            }
            // Any remaining index above 15 goes to Item, which returns Clear for numbers it does
            // not recognise. Indices 0..15 fall through to the switch below.
            if (tile > 15) return Item(tile, x, y);
            switch (tile)
            {
                case 0: return Sh(new Color(0.36f, 0.64f, 0.24f), (H(x, y, 1) - 0.5f) * 0.35f); // grass top
                case 1: // grass side
                {
                    // The green band depth varies per column between 3 and 5 rows (floor of H·3 is
                    // 0, 1 or 2). For example, H = 0.5 gives a band of 4, covering rows 12–15.
                    int band = 3 + (int)(H(x, 0, 5) * 3f);
                    if (y >= 16 - band) return Sh(new Color(0.36f, 0.64f, 0.24f), (H(x, y, 2) - 0.5f) * 0.35f);
                    return DirtPx(x, y);
                }
                case 2: return DirtPx(x, y);
                case 3: return StonePx(x, y);
                case 4: return Sh(new Color(0.86f, 0.80f, 0.56f), (H(x, y, 4) - 0.5f) * 0.12f); // sand
                case 5: // log side
                    return Sh(new Color(0.40f, 0.28f, 0.16f), (H(x, 0, 9) - 0.25f) * 0.6f + (H(x, y, 4) - 0.5f) * 0.1f);
                case 6: // log top
                {
                    // Distance from the tile centre at 7.5. Beyond 7 is the bark rim; inside it,
                    // the floor of r·1.1 alternates light and dark rings about 0.91 px wide.
                    float dx = x - 7.5f, dy = y - 7.5f;
                    float r = Mathf.Sqrt(dx * dx + dy * dy);
                    if (r > 7f) return Sh(new Color(0.40f, 0.28f, 0.16f), (H(x, y, 4) - 0.5f) * 0.2f);
                    Color c = (((int)(r * 1.1f)) % 2 == 0) ? new Color(0.66f, 0.53f, 0.32f) : new Color(0.54f, 0.41f, 0.24f);
                    return Sh(c, (H(x, y, 6) - 0.5f) * 0.08f);
                }
                case 7: // leaves translucent
                {
                    Color c = Sh(new Color(0.20f, 0.52f, 0.16f), (H(x, y, 3) - 0.5f) * 0.5f);
                    if (H(x, y, 8) < 0.12f) c = Sh(c, -0.45f);
                    return c;
                }
                case 8: // planks
                {
                    Color c = Sh(new Color(0.72f, 0.56f, 0.33f), (H(x, y, 5) - 0.5f) * 0.1f);
                    // Horizontal seams every fourth row (y % 4 == 3). Vertical joints sit at x = 0
                    // on even board rows and at x = 8 on odd ones, because the (y/4 % 2)·8 offset
                    // staggers the boards.
                    if (y % 4 == 3 || (x + (y / 4 % 2) * 8) % 16 == 0) c = Sh(c, -0.25f);
                    return c;
                }
                case 9: // cobble
                {
                    // Odd stone rows are shifted by 2 px so the 4×4 stones stagger. Mortar lines
                    // (u or y divisible by 4) get a 0.30 darkening on top of the per-stone and
                    // per-pixel noise.
                    int u = x + (y / 4 % 2) * 2;
                    float n = (H(u / 4, y / 4, 11) - 0.5f) * 0.35f + (H(x, y, 12) - 0.5f) * 0.08f;
                    if (u % 4 == 0 || y % 4 == 0) n -= 0.30f;
                    return Sh(new Color(0.48f, 0.48f, 0.48f), n);
                }
                // Water's 0.62 alpha survives Sh, which keeps alpha, giving the translucency that
                // Build matches for pack water.
                case 10: return Sh(new Color(0.2f, 0.42f, 0.88f, 0.62f), (H(x, y, 14) - 0.5f) * 0.08f); // water
                // Amplitude 1.0 gives bedrock the strongest contrast of the base tiles, ±50%
                // around dark grey.
                case 11: return Sh(new Color(0.25f, 0.25f, 0.25f), (H(x, y, 15) - 0.5f) * 1.0f);        // bedrock
                case 12: return Sh(new Color(0.95f, 0.97f, 1f), (H(x, y, 16) - 0.5f) * 0.05f);          // snow top
                case 13: // snow side
                {
                    // The snow band is one row deeper than the grass band: 4 to 5 rows per column.
                    int band = 4 + (int)(H(x, 0, 17) * 3f);
                    if (y >= 16 - band) return Sh(new Color(0.95f, 0.97f, 1f), (H(x, y, 18) - 0.5f) * 0.05f);
                    return DirtPx(x, y);
                }
                case 14: return OrePx(x, y, new Color(0.10f, 0.10f, 0.10f), 20);                        // coal
                case 15: // brick
                {
                    // Mortar rows sit at y % 4 == 3, and vertical joints fall every 8 px, offset
                    // by 4 on alternate courses to give a running bond.
                    if (y % 4 == 3 || (x + (y / 4 % 2) * 4) % 8 == 7) return new Color(0.74f, 0.72f, 0.66f);
                    return Sh(new Color(0.64f, 0.26f, 0.2f), (H(x, y, 22) - 0.5f) * 0.2f);
                }
                // Magenta marks an index with no case here.
                default: return Color.magenta;
            }
        }

        /// <summary>
        /// Draws ore specks on stone. Each salt picks a separate noise stream, and salt+1 and
        /// salt+2 keep the speck mask and speck shading independent.
        /// </summary>
        static Color OrePx(int x, int y, Color ore, int salt)
        {
            // A pixel is ore when its 3×3 cell scores below 0.28 and its own roll is below 0.8, so
            // specks form ragged clusters instead of single dots.
            if (H(x / 3, y / 3, salt) < 0.28f && H(x, y, salt + 1) < 0.8f)
                return Sh(ore, (H(x, y, salt + 2) - 0.5f) * 0.3f);
            return StonePx(x, y);
        }

        static Color CactusToFurnace(int tile, int x, int y)
        {
            switch (tile)
            {
                case 29: // cactus side (spines)
                {
                    Color c = Sh(new Color(0.12f, 0.50f, 0.20f), (H(x, 0, 40) - 0.5f) * 0.3f + (H(x, y, 41) - 0.5f) * 0.08f);
                    // Spine dots on a grid every 5 columns and 4 rows, starting at (2, 1).
                    if (x % 5 == 2 && y % 4 == 1) return new Color(0.85f, 0.85f, 0.6f);
                    return c;
                }
                case 30: // cactus top
                {
                    // The outermost two pixels on each side form the darker rim.
                    bool edge = x < 2 || y < 2 || x > 13 || y > 13;
                    return Sh(new Color(0.14f, 0.55f, 0.22f), (edge ? -0.25f : 0f) + (H(x, y, 42) - 0.5f) * 0.1f);
                }
                case 31: return Sh(new Color(0.65f, 0.85f, 1f), (H(x / 3, y / 3, 43) - 0.5f) * 0.12f + ((x + y) % 7 == 0 ? 0.1f : 0f)); // ice
                case 32: // glass
                {
                    // Only the one-pixel frame and a short diagonal glint are opaque. The rest of
                    // the glass tile is fully transparent.
                    if (x == 0 || y == 0 || x == 15 || y == 15) return new Color(0.85f, 0.93f, 1f, 1f);
                    if ((x == y || x == y + 1) && x > 2 && x < 7) return new Color(1f, 1f, 1f, 1f); // diagonal reflection
                    return Clear;
                }
                case 33: return OrePx(x, y, new Color(0.82f, 0.62f, 0.5f), 50);
                case 34: return OrePx(x, y, new Color(0.98f, 0.82f, 0.2f), 55);
                case 35: return OrePx(x, y, new Color(0.35f, 0.9f, 0.95f), 60);
                case 36: // crafting table top
                {
                    Color c = Sh(new Color(0.62f, 0.45f, 0.26f), (H(x, y, 44) - 0.5f) * 0.1f);
                    // Darkens the border and a vertical divider at x = 8. The next line overwrites
                    // a light rectangle at x 10..13, y 4..11.
                    if (x == 0 || y == 0 || x == 15 || y == 15 || x == 8) c = Sh(c, -0.3f);
                    if (y > 3 && y < 12 && x > 9 && x < 14) c = new Color(0.9f, 0.86f, 0.7f);
                    return c;
                }
                case 37: // table side
                {
                    Color c = Sh(new Color(0.72f, 0.56f, 0.33f), (H(x, y, 5) - 0.5f) * 0.1f);
                    if (y > 11) c = Sh(new Color(0.55f, 0.40f, 0.22f), (H(x, y, 45) - 0.5f) * 0.1f);
                    if (y % 4 == 3) c = Sh(c, -0.2f);
                    return c;
                }
                case 38: // furnace front
                {
                    // Furnace tiles reuse the cobble generator through Pixel, so changing cobble
                    // changes them too.
                    Color c = Pixel(Blocks.CobbleT, x, y);
                    // The opening covers x 4..11, y 3..10. Its y < 6 rows, x 6..9, are the orange
                    // fire and the rest is near-black.
                    if (x > 3 && x < 12 && y > 2 && y < 11) c = (y < 6 && x > 5 && x < 10) ? new Color(1f, 0.55f, 0.15f) : new Color(0.08f, 0.08f, 0.09f);
                    return c;
                }
                case 39: return Pixel(Blocks.CobbleT, x, y);           // furnace side
                case 40: return Sh(Pixel(Blocks.CobbleT, x, y), -0.15f); // furnace top
                default: return Color.magenta;
            }
        }

        static Color TorchToLava(int tile, int x, int y)
        {
            switch (tile)
            {
                case 60: // torch side (flame on top)
                {
                    if (y >= 10)
                    {
                        // The flame is an ellipse centred at (7.5, 12.5) with radii 4 and 3. e
                        // below 0.35 is the yellow core, below 1.1 is orange, and the remaining
                        // rows at y ≥ 10 are deep orange.
                        float fx = (x - 7.5f) / 4f, fy = (y - 12.5f) / 3f, e = fx * fx + fy * fy;
                        if (e < 0.35f) return new Color(1f, 0.93f, 0.45f);
                        if (e < 1.1f) return new Color(1f, 0.62f, 0.15f);
                        return new Color(0.95f, 0.38f, 0.08f);
                    }
                    return Sh(new Color(0.42f, 0.28f, 0.15f), (H(x, y, 80) - 0.5f) * 0.25f);
                }
                case 61: // chest top
                {
                    bool outline = x == 0 || y == 0 || x == 15 || y == 15;
                    Color c = Sh(new Color(0.60f, 0.42f, 0.22f), (H(x, y, 81) - 0.5f) * 0.1f);
                    return outline ? Sh(c, -0.35f) : c;
                }
                case 62: // chest side (with lock)
                {
                    bool outline = x == 0 || y == 0 || x == 15 || y == 15 || y == 10;
                    Color c = Sh(new Color(0.60f, 0.42f, 0.22f), (H(x, y, 82) - 0.5f) * 0.1f);
                    // A 2-px-wide lock over rows 8..11, whose y = 8 row is dark. It is checked
                    // before the outline, so it also covers the y = 10 seam.
                    if (x >= 7 && x <= 8 && y >= 8 && y <= 11) return (y == 8) ? new Color(0.35f, 0.30f, 0.10f) : new Color(0.95f, 0.80f, 0.25f);
                    return outline ? Sh(c, -0.35f) : c;
                }
                case 63: // bed top (wool + pillow)
                {
                    if (x == 0 || y == 0 || x == 15 || y == 15) return new Color(0.55f, 0.10f, 0.12f);
                    // Rows 11 and up are the white pillow. Wool rows with y % 5 == 0 are 8% darker
                    // stripes.
                    if (y >= 11) return Sh(new Color(0.94f, 0.94f, 0.9f), (H(x, y, 83) - 0.5f) * 0.05f);
                    return Sh(new Color(0.78f, 0.16f, 0.20f), (H(x, y, 84) - 0.5f) * 0.1f + (y % 5 == 0 ? -0.08f : 0));
                }
                case 64: // bed side (wool + pillow edge + planks under)
                {
                    // Red wool fills rows 6 and up. Row 5 is the pillow edge and rows 0..4 reuse
                    // the plank colour with seed 5, matching the plank tile's grain.
                    if (y >= 6) return Sh(new Color(0.78f, 0.16f, 0.20f), (H(x, y, 85) - 0.5f) * 0.1f);
                    bool pillow = y == 5;
                    Color plank = Sh(new Color(0.72f, 0.56f, 0.33f), (H(x, y, 5) - 0.5f) * 0.1f);
                    return pillow ? new Color(0.94f, 0.94f, 0.9f) : plank;
                }
                case 65: // lava
                {
                    // Lava uses three tones chosen on 2×2 cells: about 22% bright yellow, 48%
                    // orange and 30% dark red.
                    float n = H(x / 2, y / 2, 86);
                    Color c = n < 0.22f ? new Color(1f, 0.85f, 0.25f) : n < 0.7f ? new Color(0.98f, 0.45f, 0.06f) : new Color(0.70f, 0.15f, 0.02f);
                    return Sh(c, (H(x, y, 87) - 0.5f) * 0.12f);
                }
                default: return Color.magenta;
            }
        }

        static Color Farm(int tile, int x, int y)
        {
            // Farmland repeats a four-row cycle: a dark furrow at y % 4 == 0, then a lit ridge
            // row, then two plain rows.
            if (tile == Blocks.FarmTop) // farmland: plowed, moist rows
            {
                Color c = Sh(new Color(0.34f, 0.22f, 0.13f), (H(x, y, 120) - 0.5f) * 0.22f);
                if (y % 4 == 0) c = Sh(c, -0.3f);
                else if (y % 4 == 1) c = Sh(c, 0.12f);
                return c;
            }
            // Farm tiles below 96 are crops, indexed from Blocks.CropBase. From 96 on, FarmItem
            // draws the items. Crop expects type·4 + stage.
            if (tile < 96) return Crop(tile - Blocks.CropBase, x, y);
            return FarmItem(tile, x, y);
        }

        // crops: idx = type*4 + stage; type 0 wheat, 1 carrot, 2 potato; stage 3 ripe
        static Color Crop(int idx, int x, int y)
        {
            // For example, idx 6 gives type 1 (carrot) at stage 2.
            int type = idx / 4, stage = idx % 4;
            Color leafC = Sh(new Color(0.30f, 0.66f, 0.20f), (H(x, y, 121) - 0.5f) * 0.3f);
            switch (type)
            {
                case 0: // wheat: stalks grow taller and golden when ripe
                {
                    // The base top row for each stage. Each column then loses 0 to 2 rows of
                    // noise, so stalk tops are uneven.
                    int[] top = { 3, 7, 12, 15 };
                    // Stalks stand in columns 2, 5, 8, 11 and 14. At the ripe stage, columns 0, 3,
                    // 6, 9, 12 and 15 also fill from row 11 up to the stalk height.
                    if (((x + 1) % 3) != 0 && !(stage == 3 && (x + 1) % 3 == 1 && y >= 11)) return Clear;
                    int h = top[stage] - (int)(H(x, 0, 122) * 2.5f);
                    if (y >= h) return Clear;
                    if (stage == 3)
                    {
                        // The top four rows of each ripe stalk are the light golden ear; the rest
                        // are a duller straw colour.
                        if (y >= h - 4) return Sh(new Color(0.92f, 0.76f, 0.27f), (H(x, y, 123) - 0.5f) * 0.2f);
                        return Sh(new Color(0.74f, 0.62f, 0.24f), (H(x, y, 124) - 0.5f) * 0.2f);
                    }
                    return stage == 2 ? Sh(new Color(0.55f, 0.70f, 0.22f), (H(x, y, 125) - 0.5f) * 0.2f) : leafC;
                }
                case 1: // carrot: flat lacy leaves; carrots show at ripe
                {
                    int[] top = { 3, 6, 9, 11 };
                    // At the ripe stage, orange carrot tops show in rows 0–1 at columns 4, 9 and
                    // 13, before any leaf test.
                    if (stage == 3 && y <= 1 && (x == 4 || x == 9 || x == 13)) return Sh(new Color(0.95f, 0.55f, 0.12f), (H(x, y, 126) - 0.5f) * 0.15f); // carrot tops
                    int h = top[stage] - (int)(H(x, 1, 127) * 2f);
                    // Spines run up columns 2, 6, 10 and 14 to height h. Fronds stick out from the
                    // odd columns every third row, between row 2 and h - 2.
                    bool spine = x % 4 == 2, frond = (x % 4 == 1 || x % 4 == 3) && y % 3 == 1 && y < h - 1 && y > 1;
                    return (spine && y < h || frond) ? leafC : Clear;
                }
                default: // potato: mound of leaves
                {
                    int[] r = { 2, 4, 7, 9 };
                    int h = r[stage];
                    // Half-width of the leaf mound: it starts at 2 + 1.6·stage and narrows each
                    // row, but never goes below 1. For example, stage 3 at y = 0 gives 6.8, and
                    // stage 0 at y = 1 gives 1.8. Noise then moves each edge by up to ±1 px.
                    float cx = 7.5f, rr = Mathf.Max(1f, (2f + stage * 1.6f) - y * (stage == 0 ? 0.2f : 0.28f));
                    if (y < h && Mathf.Abs(x - cx) < rr + (H(x, y, 128) - 0.5f) * 2f)
                        return (stage == 3 && H(x, y, 129) < 0.12f) ? new Color(0.95f, 0.92f, 0.75f) /* flower */ : Sh(new Color(0.22f, 0.50f, 0.17f), (H(x, y, 130) - 0.5f) * 0.35f);
                    return Clear;
                }
            }
        }

        static Color FarmItem(int tile, int x, int y)
        {
            // d = x + y is the diagonal index used for the diagonal item shapes here and in Item
            // and Weapon.
            int d = x + y;
            switch (tile)
            {
                case 96: // seeds: scattered dots
                    // Each seed is two pixels wide: the left pixel is light and the right one
                    // dark. Row and column pairs are listed in the array.
                    int[,] dots = { { 4, 5 }, { 7, 8 }, { 10, 6 }, { 6, 11 }, { 11, 10 }, { 8, 4 }, { 4, 9 } };
                    for (int i = 0; i < dots.GetLength(0); i++)
                        if (y == dots[i, 1] && (x == dots[i, 0] || x == dots[i, 0] + 1))
                            return (x == dots[i, 0]) ? new Color(0.78f, 0.68f, 0.38f) : new Color(0.55f, 0.45f, 0.22f);
                    return Clear;
                case 97: // wheat
                    if (y >= 5 && y <= 6 && x >= 4 && x <= 11) return new Color(0.50f, 0.32f, 0.16f);
                    for (int i = 0; i < 3; i++)
                    {
                        // Stalks start at columns 4, 8 and 12. Below row 7 they are unchanged;
                        // from row 7 on they shift by -1, 0 and +1, so the outer stalks lean out.
                        // Rows 5–6 draw the tie across x 4..11 before this loop.
                        int cx = 4 + i * 4 + (y >= 7 ? i - 1 : 0);
                        if (y >= 1 && y <= 13 && x == cx) return y < 9 ? new Color(0.74f, 0.62f, 0.25f) : new Color(0.93f, 0.78f, 0.28f);
                        if (y >= 9 && y <= 13 && Mathf.Abs(x - cx) == 1 && (y % 2 == 1)) return new Color(0.88f, 0.70f, 0.22f);
                    }
                    return Clear;
                case 98: // bread
                {
                    // The loaf is an ellipse with radii 6.8 and 4. Its outer ring (e > 0.72) is
                    // dark crust, and rows below 6 are shaded 15% darker.
                    float bx = (x - 7.5f) / 6.8f, by = (y - 7f) / 4f, e = bx * bx + by * by;
                    if (e >= 1f) return Clear;
                    if (e > 0.72f) return new Color(0.52f, 0.30f, 0.12f);
                    Color c = new Color(0.80f, 0.52f, 0.22f);
                    if (y >= 8 && (x + y) % 5 == 0) c = new Color(0.95f, 0.80f, 0.50f);
                    return Sh(c, (y < 6 ? -0.15f : 0f) + (H(x, y, 131) - 0.5f) * 0.1f);
                }
                case 99: // carrot
                {
                    if (d >= 23 && d <= 28 && Mathf.Abs(x - y) <= 3) return Sh(new Color(0.30f, 0.66f, 0.20f), (H(x, y, 132) - 0.5f) * 0.3f);
                    // The carrot body widens along the diagonal: the allowed |x - y| is 0.7 at d =
                    // 5 (only x = y) and about 2.57 at d = 22. Every fourth diagonal is darker to
                    // form rings.
                    if (d >= 5 && d <= 22 && Mathf.Abs(x - y) <= 0.7f + (d - 5) * 0.11f)
                        return Sh(new Color(0.96f, 0.56f, 0.12f), ((d % 4 == 0) ? -0.2f : 0f) + (H(x, y, 133) - 0.5f) * 0.1f);
                    return Clear;
                }
                case 100: case 101: // potato / baked
                {
                    bool baked = tile == 101;
                    // Both potatoes use an ellipse with radii 6 and 4.6. The baked one has a pale
                    // band in rows 8–10, and the raw one has dark eyes from 2×2-cell noise.
                    float bx = (x - 7.5f) / 6f, by = (y - 7.5f) / 4.6f;
                    if (bx * bx + by * by >= 1f) return Clear;
                    if (baked)
                    {
                        if (y >= 8 && y <= 10 && Mathf.Abs(x - 7.5f) < 3.5f) return new Color(0.99f, 0.92f, 0.55f); // exposed flesh
                        return Sh(new Color(0.7f, 0.45f, 0.2f), (H(x, y, 134) - 0.5f) * 0.2f);
                    }
                    Color c = Sh(new Color(0.8f, 0.62f, 0.36f), (y > 8 ? 0.1f : -0.05f) + (H(x, y, 135) - 0.5f) * 0.1f);
                    if (H(x / 2, y / 2, 136) < 0.14f) c = Sh(c, -0.35f); // eyes
                    return c;
                }
                case 102: case 103: // fish raw / cooked
                {
                    bool cooked = tile == 103;
                    float fx = (x - 9f) / 5.6f, fy = (y - 8f) / 3.3f;
                    // The body is an ellipse centred at (9, 8). The tail is a triangle over x 2..4
                    // whose half-height is 6 - x: 4 rows at x = 2, 2 rows at x = 4. The eye is at
                    // (12, 9).
                    bool body = fx * fx + fy * fy < 1f, tail = x >= 2 && x <= 4 && Mathf.Abs(y - 8) <= (5 - x + 1);
                    if (!body && !tail) return Clear;
                    if (body && x == 12 && y == 9) return new Color(0.05f, 0.05f, 0.08f);
                    Color c = cooked ? new Color(0.72f, 0.42f, 0.18f) : new Color(0.38f, 0.55f, 0.70f);
                    Color light = cooked ? new Color(0.92f, 0.74f, 0.45f) : new Color(0.82f, 0.88f, 0.92f);
                    // Rows below 7 take the lighter tone. For cooked fish, every fourth column of
                    // the body gets a dark grill mark.
                    Color hs = y < 7 ? light : c;
                    if (cooked && x % 4 == 0 && body) hs = new Color(0.35f, 0.17f, 0.08f); // grill marks
                    return Sh(hs, (H(x, y, 137) - 0.5f) * 0.1f);
                }
                case 104: // fishing rod (diagonal)
                    if (Mathf.Abs(x - y) <= 1 && d >= 4 && d <= 24) return Sh(Wood, (H(x, y, 138) - 0.5f) * 0.2f);
                    if (x == 14 && y >= 5 && y <= 14) return new Color(0.88f, 0.90f, 0.92f); // line
                    if (x >= 13 && x <= 14 && y == 4) return new Color(0.88f, 0.15f, 0.12f); // bobber red
                    if (x >= 13 && x <= 14 && y == 3) return new Color(0.96f, 0.96f, 0.96f); // white
                    return Clear;
                default: // 105-109 hoes wood..diamond, 133 ether hoe
                {
                    // Material index into the palette below: tiles 105..109 give 0..4 (wood,
                    // stone, iron, gold, diamond) and tile 133 gives 5. The palette matches the
                    // one in Item's tool branch.
                    int mat = (tile == 133) ? 5 : tile - 105;
                    Color m = new Color[] { new Color(0.68f, 0.52f, 0.3f), new Color(0.6f, 0.6f, 0.62f),
                        new Color(0.86f, 0.86f, 0.9f), new Color(0.98f, 0.82f, 0.2f), new Color(0.35f, 0.9f, 0.95f), new Color(0.58f, 0.50f, 1f) }[mat];
                    // The hoe handle runs along the diagonal for d 4..19. The blade is a two-row
                    // bar over x 8..14 with a darker y = 12 row, joined to the handle by a darker
                    // stub at x 8..9, y 9..11.
                    if (Mathf.Abs(x - y) <= 1 && d >= 4 && d <= 19) return Sh(Wood, (H(x, y, 139) - 0.5f) * 0.15f);
                    if (y >= 12 && y <= 13 && x >= 8 && x <= 14) return (y == 12) ? Sh(m, -0.25f) : m;
                    if (x >= 8 && x <= 9 && y >= 9 && y <= 11) return Sh(m, -0.15f);
                    return Clear;
                }
            }
        }

        static Color Flower(int x, int y, Color petal, Color center)
        {
            // Flower layout: a two-pixel stem up to row 8, leaf pixels at rows 3–4, and the head
            // centred at (7.5, 10.5). Squared distance below 2.2 is the centre and below 12 is the
            // petals, with the y > 10.5 half 8% brighter.
            if ((x == 7 || x == 8) && y <= 8) return Sh(new Color(0.25f, 0.60f, 0.20f), (H(x, y, 150) - 0.5f) * 0.25f);
            if (y == 3 && (x == 5 || x == 6 || x == 9 || x == 10)) return new Color(0.30f, 0.66f, 0.22f);
            if (y == 4 && (x == 4 || x == 11)) return new Color(0.30f, 0.66f, 0.22f);
            float dx = x - 7.5f, dy = y - 10.5f, r2 = dx * dx + dy * dy;
            if (r2 < 2.2f) return center;
            if (r2 < 12f) return Sh(petal, (H(x, y, 151) - 0.5f) * 0.2f + (dy > 0 ? 0.08f : -0.08f));
            return Clear;
        }

        /// <summary>
        /// Base colour with per-pixel noise of ±amp/2 from the given seed.
        /// </summary>
        static Color Plain(Color c, int x, int y, int seed, float amp) { return Sh(c, (H(x, y, seed) - 0.5f) * amp); }

        static Color More(int tile, int x, int y)
        {
            switch (tile)
            {
                case 110: return Flower(x, y, new Color(0.86f, 0.10f, 0.12f), new Color(0.2f, 0.05f, 0.05f));
                case 111: return Flower(x, y, new Color(0.98f, 0.85f, 0.15f), new Color(0.95f, 0.55f, 0.1f));
                case 112: return Flower(x, y, new Color(0.25f, 0.38f, 0.92f), new Color(0.1f, 0.1f, 0.35f));
                case 113: // mushroom
                {
                    if (x >= 6 && x <= 9 && y <= 5) return Plain(new Color(0.9f, 0.85f, 0.72f), x, y, 152, 0.15f);
                    float dx = (x - 7.5f) / 5.5f, dy = (y - 5f) / 4.5f;
                    if (y >= 5 && dx * dx + dy * dy < 1)
                    {
                        if ((x == 5 && y == 7) || (x == 9 && y == 8) || (x == 7 && y == 6))
                            return new Color(0.92f, 0.88f, 0.82f);
                        return Plain(new Color(0.62f, 0.33f, 0.2f), x, y, 153, 0.25f);
                    }
                    return Clear;
                }
                case 114: // tall grass
                {
                    // Every third column (x % 3 == 1) is empty, so blades stand in pairs with
                    // gaps.
                    if (x % 3 == 1) return Clear;
                    // Blade heights range from 5 to 13 per column. The first shade term brightens
                    // blades as y rises, going from -0.175 at y = 0 to about +0.29 at y = 13.
                    int h = 5 + (int)(H(x, 1, 154) * 9f);
                    if (y < h) return Sh(new Color(0.30f, 0.66f, 0.20f), (y / 14f - 0.35f) * 0.5f + (H(x, y, 155) - 0.5f) * 0.2f);
                    return Clear;
                }
                case 115: // sandstone
                {
                    Color c = Plain(new Color(0.83f, 0.75f, 0.50f), x, y, 156, 0.1f);
                    if (y % 5 == 0) c = Sh(c, -0.14f);
                    return c;
                }
                case 116: // ether stone
                {
                    Color c = Plain(new Color(0.42f, 0.40f, 0.64f), x, y, 157, 0.22f);
                    if (H(x, y, 158) < 0.05f) c = new Color(0.55f, 0.95f, 1f); // glowing flecks
                    return c;
                }
                case 117: // ether grass top
                {
                    Color c = Plain(new Color(0.22f, 0.78f, 0.72f), x, y, 159, 0.3f);
                    if (H(x, y, 160) < 0.06f) c = new Color(0.75f, 1f, 0.95f);
                    return c;
                }
                case 118: // ether grass side (fungal rim)
                {
                    int band = 3 + (int)(H(x, 0, 161) * 3f);
                    if (y >= 16 - band) return Plain(new Color(0.22f, 0.78f, 0.72f), x, y, 162, 0.3f);
                    return DirtPx(x, y);
                }
                case 119: // ether log side
                {
                    Color c = Sh(new Color(0.30f, 0.22f, 0.42f), (H(x, 0, 163) - 0.3f) * 0.6f + (H(x, y, 164) - 0.5f) * 0.1f);
                    // Glow streaks use y/3, so a lit fleck stretches over about three rows along
                    // the bark.
                    if (H(x, y / 3, 165) < 0.07f) c = new Color(0.45f, 0.9f, 0.95f);
                    return c;
                }
                case 120: // ether log top (dark, glowing rings)
                {
                    float dx = x - 7.5f, dy = y - 7.5f, r = Mathf.Sqrt(dx * dx + dy * dy);
                    if (r > 7f) return Plain(new Color(0.30f, 0.22f, 0.42f), x, y, 166, 0.2f);
                    Color c = (((int)(r * 1.1f)) % 2 == 0) ? new Color(0.55f, 0.40f, 0.75f) : new Color(0.40f, 0.28f, 0.6f);
                    // The glowing core within 1.5 px of the centre replaces the ring colour chosen
                    // just above.
                    if (r < 1.5f) return new Color(0.5f, 1f, 0.95f);
                    return Sh(c, (H(x, y, 167) - 0.5f) * 0.08f);
                }
                case 121: // ether leaves (swirling fungal canopy)
                {
                    Color c = Plain(new Color(0.20f, 0.66f, 0.68f), x, y, 168, 0.5f);
                    if (H(x, y, 169) < 0.12f) c = new Color(0.7f, 1f, 0.95f);
                    else if (H(x, y, 170) < 0.12f) c = Sh(c, -0.4f); // dark gaps
                    return c;
                }
                case 122: // ether ore (crystal cluster)
                {
                    Color c = Plain(new Color(0.42f, 0.40f, 0.64f), x, y, 171, 0.2f);
                    // Crystal clusters form in 3×3 cells (22% chance). About 30% of their pixels
                    // are near-white highlights.
                    if (H(x / 3, y / 3, 172) < 0.22f) return H(x, y, 173) < 0.3f ? new Color(0.85f, 1f, 1f) : new Color(0.35f, 0.9f, 1f);
                    return c;
                }
                case 123: // ether brick
                {
                    // Mortar at every fourth row, with vertical joints at x % 8 == 0 on even
                    // courses and shifted by 4 on odd ones. Stone brick and the town-hall wall use
                    // the same test.
                    if ((y % 4 == 0) || ((y / 4 % 2 == 0) ? x % 8 == 0 : (x + 4) % 8 == 0)) return new Color(0.24f, 0.22f, 0.38f);
                    return Plain(new Color(0.42f, 0.38f, 0.62f), x, y, 174, 0.16f);
                }
                case 124: // rune stone (stone with glowing sigil)
                {
                    Color c = Plain(new Color(0.28f, 0.28f, 0.34f), x, y, 175, 0.12f);
                    // The sigil combines a plus sign through the centre with a diamond ring where
                    // the floor of |dx| + |dy| is 5. It is drawn in the same violet as the inset
                    // frame at 1 and 14.
                    bool sigil = ((x == 7 || x == 8) && y >= 4 && y <= 11) || ((y == 7 || y == 8) && x >= 4 && x <= 11) || ((int)(Mathf.Abs(x - 7.5f) + Mathf.Abs(y - 7.5f)) == 5);
                    bool frame = x == 1 || x == 14 || y == 1 || y == 14;
                    return (sigil || frame) ? new Color(0.72f, 0.50f, 1f) : c;
                }
                case 125: // portal swirl
                {
                    float fx = x - 7.5f, fy = y - 7.5f, rr = Mathf.Sqrt(fx * fx + fy * fy), ang = Mathf.Atan2(fy, fx);
                    // A spiral phase: sin(1.1·r + 2·angle) mapped from -1..1 into 0..1 blends deep
                    // violet and cyan. About 6% of pixels are white sparkles.
                    float s = (Mathf.Sin(rr * 1.1f + ang * 2f) + 1f) / 2f;
                    Color c = Color.Lerp(new Color(0.32f, 0.08f, 0.7f), new Color(0.25f, 0.85f, 1f), s);
                    if (H(x, y, 176) < 0.06f) c = Color.white;
                    return c;
                }
                case 126: // glow crystal
                {
                    // Both diagonals and the border are drawn as dark facet lines. Pixels within
                    // radius 3 of the centre are near-white.
                    bool star = (x == y || x + y == 15 || x == 0 || y == 0 || x == 15 || y == 15);
                    float dx = x - 7.5f, dy = y - 7.5f;
                    Color c2 = new Color(0.55f, 0.95f, 1f);
                    if (dx * dx + dy * dy < 9f) c2 = new Color(0.9f, 1f, 1f);
                    return star ? new Color(0.3f, 0.72f, 0.92f) : Sh(c2, (H(x, y, 177) - 0.5f) * 0.1f);
                }
                case 127: // ether shard
                {
                    float ax = Mathf.Abs(x - 7.5f) / 3.8f, ay = Mathf.Abs(y - 7.5f) / 7.2f;
                    // A diamond shape where |dx|/3.8 + |dy|/7.2 < 1. The lower-left quadrant is
                    // brightened and the upper-right darkened for a faceted look.
                    return (ax + ay < 1f) ? Sh(new Color(0.4f, 0.95f, 1f), (x < 7 && y > 7) ? 0.35f : ((x > 8 && y < 7) ? -0.25f : 0f)) : Clear;
                }
                case 128: // ether ingot
                {
                    // An integer-slanted trapezoid: the row at y = 10 covers x 2..12, and each two
                    // rows down move both edges right by one, so y = 4 covers x 5..15. The y = 10
                    // row is brightened and the y = 4 row darkened.
                    if (y >= 4 && y <= 10 && x >= 2 + (10 - y) / 2 && x <= 12 + (10 - y) / 2)
                        return Sh(new Color(0.56f, 0.50f, 1f), ((y == 10) ? 0.25f : ((y == 4) ? -0.25f : 0f)) + (H(x, y, 178) - 0.5f) * 0.06f);
                    return Clear;
                }
                // IsTool maps 129..132 to pick, sword, axe and shovel in the ether material (index
                // 5).
                case 129: case 130: case 131: case 132: return Item(tile, x, y); // ether tools
                case 133: return FarmItem(133, x, y);
                // Armor index 16..19 gives tier 4 (the violet hue) for pieces 0..3.
                case 134: case 135: case 136: case 137: return Armor(16 + tile - 134, x, y); // ether armor (reuse shape gen)
                case 138: // ether heart
                {
                    float dx = (x - 7.5f) / 6.2f, dy = (y - 7f) / 6.2f;
                    float h = dx * dx + dy * dy - 1f;
                    // Uses the implicit heart curve (x² + y² - 1)³ - x²·y³ < 0. The Lerp parameter
                    // rises with y plus 0.15 on the left side, and Color.Lerp clamps it to 0..1.
                    if (h * h * h - dx * dx * dy * dy * dy < 0)
                        return Color.Lerp(new Color(0.35f, 0.2f, 0.95f), new Color(0.5f, 1f, 0.95f), (y - 2f) / 12f + (x < 6 ? 0.15f : 0f));
                    return Clear;
                }
                case 139: // stone brick
                {
                    if ((y % 4 == 0) || ((y / 4 % 2 == 0) ? x % 8 == 0 : (x + 4) % 8 == 0)) return new Color(0.30f, 0.30f, 0.31f);
                    return Sh(StonePx(x, y), 0.12f);
                }
                case 140: // mossy cobblestone
                {
                    Color c = Pixel(Blocks.CobbleT, x, y);
                    // 2×2 cells scoring below 0.38 are blended 75% toward moss green over the
                    // cobble pattern.
                    if (H(x / 2, y / 2, 179) < 0.38f) c = Color.Lerp(c, new Color(0.25f, 0.50f, 0.18f), 0.75f);
                    return c;
                }
                case 141: return Plain(new Color(0.63f, 0.63f, 0.65f), x, y, 180, 0.06f); // smooth stone
                case 142: // sandstone cut
                {
                    Color c = Plain(new Color(0.86f, 0.78f, 0.54f), x, y, 181, 0.06f);
                    if (x == 0 || y == 0 || x == 15 || y == 15 || y == 7 || y == 8) c = Sh(c, -0.15f);
                    return c;
                }
                case 143: return Sh(Pixel(Blocks.PlanksT, x, y), -0.5f); // dark planks
                case 144: case 145: case 146: case 147: case 148: case 149: // terracotta colours
                {
                    Color[] hue = { new Color(0.93f, 0.9f, 0.85f), new Color(0.72f, 0.22f, 0.16f), new Color(0.20f, 0.32f, 0.72f), new Color(0.26f, 0.5f, 0.2f), new Color(0.92f, 0.73f, 0.2f), new Color(0.12f, 0.12f, 0.15f) };
                    // The index is tile - 144, so tiles 144..149 pick white, red, blue, green,
                    // yellow and black. The one-pixel border is 10% darker.
                    Color cc = Plain(hue[tile - 144], x, y, 182, 0.07f);
                    if (x == 0 || y == 0 || x == 15 || y == 15) cc = Sh(cc, -0.1f);
                    return cc;
                }
                case 150: // lamp (warm glow)
                {
                    if (x <= 1 || y <= 1 || x >= 14 || y >= 14 || x == 7 || x == 8 || y == 7 || y == 8) return new Color(0.36f, 0.26f, 0.16f);
                    // The glow blends toward pale yellow with noise up to 0.5, and the lower-right
                    // quadrant (x, y > 8) is pushed 0.2 further.
                    return Color.Lerp(new Color(1f, 0.78f, 0.3f), new Color(1f, 0.96f, 0.7f), H(x, y, 183) * 0.5f + ((x > 8 && y > 8) ? 0.2f : 0));
                }
                case 151: // polished marble
                {
                    Color c = Plain(new Color(0.94f, 0.94f, 0.96f), x, y, 184, 0.04f);
                    // Veins are drawn where a slanted sine crosses zero (|sin| < 0.11). Its phase
                    // is bent by 4×4-cell noise so the lines wander.
                    return (Mathf.Abs(Mathf.Sin(x * 0.55f + y * 0.35f + H(x / 4, y / 4, 185) * 4f)) < 0.11f) ? new Color(0.68f, 0.68f, 0.75f) : c; // veins
                }
                case 152: case 153: // roof tiles red/slate
                {
                    bool red = tile == 152;
                    // Shingle courses are four rows tall, and odd courses are shifted 4 px. Each
                    // course draws its grain from its own seed (190 + row).
                    int row = y / 4, off = (row % 2) * 4;
                    bool shade = y % 4 == 0 || ((x + off) % 8 == 0);
                    Color hue = red ? new Color(0.7f, 0.25f, 0.17f) : new Color(0.30f, 0.33f, 0.4f);
                    if (shade) return Sh(hue, -0.45f);
                    // The last row of each course (y % 4 == 3) gets an extra 12% brightness as the
                    // shingle's lit lip.
                    return Sh(hue, (H(x, y, 190 + row) - 0.5f) * 0.16f + ((y % 4 == 3) ? 0.12f : 0f));
                }
                case 166: // townhall top (gold-crowned tower roof, bell centre)
                {
                    if (x == 0 || y == 0 || x == 15 || y == 15) return Sh(new Color(0.34f, 0.21f, 0.11f), (H(x, y, 230) - 0.5f) * 0.2f);
                    // Zones by distance from the centre: bell within 2.3, gold ring at 5.3 ± 0.95,
                    // dark red inside the ring, and the red roof pattern (called through Pixel)
                    // outside it.
                    float cx = x - 7.5f, cy = y - 7.5f, d = Mathf.Sqrt(cx * cx + cy * cy);
                    if (d < 2.3f) return Sh(new Color(1f, 0.86f, 0.30f), (cx < 0 && cy > 0) ? 0.18f : -0.06f); // bell
                    if (Mathf.Abs(d - 5.3f) < 0.95f) return Sh(new Color(0.9f, 0.7f, 0.2f), (H(x, y, 231) - 0.5f) * 0.12f); // gold ring
                    if (d < 5.3f) return Sh(new Color(0.5f, 0.1f, 0.09f), (H(x, y, 232) - 0.5f) * 0.12f);
                    return Pixel(Blocks.RoofRedT, x, y); // red roof outside
                }
                case 167: // townhall side - stone wall, blue door
                {
                    if (x <= 1 || x >= 14 || y <= 1 || y >= 14) return Sh(new Color(0.36f, 0.23f, 0.12f), (H(x, y, 233) - 0.5f) * 0.2f + (((x + y) % 5 == 0) ? -0.12f : 0));
                    // Half-width of the doorway by row: 0.5 at y = 3, 1.5 at y = 4, and 2.5 from y
                    // = 5 up to 12. Its outermost pixels and rows 3 and 12 are gold, with a gold
                    // diamond inside the blue door.
                    float hw = y >= 5 ? 2.5f : (y == 4 ? 1.5f : 0.5f);
                    if (y >= 3 && y <= 12 && Mathf.Abs(x - 7.5f) <= hw)
                        return (y == 12 || y == 3 || Mathf.Abs(x - 7.5f) >= hw - 0.01f) ? new Color(0.92f, 0.72f, 0.2f) // gold doorway
                            : (Mathf.Abs(x - 7.5f) + Mathf.Abs(y - 8f) < 2.7f ? Sh(new Color(1f, 0.87f, 0.35f), (x < 7) ? 0.15f : -0.05f) : Sh(new Color(0.17f, 0.26f, 0.62f), (H(x, y, 234) - 0.5f) * 0.12f));
                    if (!(y % 4 == 0 || ((y / 4 % 2 == 0) ? x % 8 == 0 : (x + 4) % 8 == 0))) return Sh(new Color(0.64f, 0.60f, 0.52f), (H(x, y, 235) - 0.5f) * 0.14f);
                    return new Color(0.33f, 0.31f, 0.28f);
                }
                case 174: // sapling
                {
                    if ((x == 7 || x == 8) && y <= 6) return Sh(new Color(0.40f, 0.27f, 0.14f), (H(x, y, 260) - 0.5f) * 0.2f);
                    float rx = (x - 7.5f) / 4.6f, ry = (y - 9.5f) / 4.1f;
                    if (rx * rx + ry * ry < 1f && H(x, y, 261) > 0.12f) return Sh(new Color(0.26f, 0.60f, 0.20f), (H(x, y, 262) - 0.5f) * 0.35f + (y > 10 ? 0.12f : -0.05f));
                    return Clear;
                }
                case 173: // hut top (plank shingles)
                {
                    int row = y / 4, off = (row % 2) * 4;
                    bool g = y % 4 == 0 || ((x + off) % 8 == 0);
                    Color plank = new Color(0.50f, 0.34f, 0.18f);
                    return g ? Sh(plank, -0.4f) : Sh(plank, (H(x, y, 241 + row) - 0.5f) * 0.18f + ((y % 4 == 3) ? 0.10f : 0f));
                }
                case 168: case 169: case 170: case 171: case 172: // huts: lumber, farmer, miner, baker, guard
                {
                    int v = tile - 168;
                    // The outer two pixels form the wood frame. Inside, a plank ring lies beyond
                    // radius 5.7, gold trim lies between 4.7 and 5.7, and the coloured medallion
                    // takes the rest.
                    if (x <= 1 || x >= 14 || y <= 1 || y >= 14) return Sh(new Color(0.36f, 0.23f, 0.12f), (H(x, y, 240) - 0.5f) * 0.2f);
                    float rx = x - 7.5f, ry = y - 7.5f, r = Mathf.Sqrt(rx * rx + ry * ry);
                    if (r >= 5.7f) return Sh(Pixel(Blocks.PlanksT, x, y), -0.08f);
                    if (r > 4.7f) return new Color(0.95f, 0.80f, 0.30f); // gold trim
                    // v = tile - 168 picks the medallion colour and the icon in the switch below.
                    // An icon pixel returns early; any other pixel keeps c.
                    Color c = Sh(new Color[] { new Color(0.30f, 0.52f, 0.24f), new Color(0.92f, 0.78f, 0.25f), new Color(0.38f, 0.45f, 0.62f), new Color(0.86f, 0.52f, 0.22f), new Color(0.72f, 0.22f, 0.20f) }[v], (H(x, y, 250 + v) - 0.5f) * 0.1f);
                    switch (v)
                    {
                        case 0: if ((x == 7 || x == 8) && y >= 3 && y <= 11) return new Color(0.40f, 0.26f, 0.12f); if (x >= 9 && x <= 11 && y >= 7 && y <= 11 && (x != 11 || y != 7)) return new Color(0.88f, 0.90f, 0.94f); break; // lumber: handle and axe head
                        case 1: if (x == 8 && y >= 3 && y <= 11) return new Color(0.22f, 0.40f, 0.12f); if ((x == 7 || x == 9) && (y == 8 || y == 10 || y == 6) || (x == 8 && y == 12)) return new Color(0.50f, 0.32f, 0.08f); break; // farmer: wheat stalk
                        case 2: if (y >= 10 && y <= 11 && x >= 4 && x <= 11 && (x != 4 && x != 11 || y != 11)) return new Color(0.88f, 0.90f, 0.94f); if ((x == 7 || x == 8) && y >= 3 && y <= 9) return new Color(0.40f, 0.26f, 0.12f); break; // miner: pick
                        case 3: { float e = (rx / 4.1f) * (rx / 4.1f) + ((ry + 0.3f) / 2.5f) * ((ry + 0.3f) / 2.5f); if (e < 1) return e > 0.7f ? new Color(0.58f, 0.36f, 0.14f) : Sh(new Color(0.9f, 0.7f, 0.36f), ((x + y) % 3 == 0) ? -0.1f : 0.05f); } break; // baker: bread loaf
                        default: if (Mathf.Abs(rx) < 3.4f - Mathf.Max(0f, -ry - 1f) * 0.9f && ry > -4f && ry < 3.8f) return (x == 7 || x == 8 || y == 8 || y == 9) ? new Color(0.45f, 0.10f, 0.08f) : new Color(0.9f, 0.91f, 0.94f); break; // guard: shield
                    }
                    return c;
                }
                case 161: // straight rail
                {
                    // Two rails, each two pixels wide, at x 3–4 and 11–12, with the outer pixel of
                    // each lit. Ties span x 2..13 on two out of every four rows.
                    bool rail = x == 3 || x == 4 || x == 11 || x == 12;
                    bool tie = x >= 2 && x <= 13 && (y % 4 == 0 || y % 4 == 1);
                    if (rail) return Sh(new Color(0.72f, 0.74f, 0.8f), (x == 3 || x == 11) ? 0.12f : -0.12f);
                    if (tie) return Sh(new Color(0.45f, 0.30f, 0.15f), (H(x, y, 210) - 0.5f) * 0.2f);
                    return Clear;
                }
                case 162: // curved rail
                {
                    // Coordinates are measured from the (16, 16) corner at pixel centres, so the
                    // two rail arcs (radii about 4.2 and 11.3) curve around that corner.
                    float rx = (x + 0.5f) - 16, ry = (y + 0.5f) - 16, r = Mathf.Sqrt(rx * rx + ry * ry);
                    bool ring = Mathf.Abs(r - 4.2f) < 0.9f || Mathf.Abs(r - 11.3f) < 0.9f;
                    float ang = Mathf.Atan2(-ry, -rx);
                    // Inside the tile, the angle runs from 0 to π/2. Splitting it into 7 steps and
                    // keeping the even ones draws alternating tie segments between the rails.
                    bool rune = r > 3f && r < 12.5f && Mathf.FloorToInt(ang / (Mathf.PI / 2) * 7) % 2 == 0;
                    if (ring) return Sh(new Color(0.72f, 0.74f, 0.8f), (r < 8) ? 0.12f : -0.12f);
                    if (rune) return Sh(new Color(0.45f, 0.30f, 0.15f), (H(x, y, 211) - 0.5f) * 0.2f);
                    return Clear;
                }
                case 163: // saddle
                {
                    Color wood = new Color(0.50f, 0.30f, 0.15f), hole = new Color(0.30f, 0.17f, 0.08f);
                    // x == 3 and x == 12 are excluded again at the end, so the small grey marks
                    // cover x 4–5 and 10–11 in rows 1–2.
                    bool run = (x == 3 || x == 4 || x == 5 || x == 10 || x == 11 || x == 12) && y >= 1 && y <= 2 && x != 3 && x != 12;
                    bool belt = y >= 9 && y <= 11 && x >= 5 && x <= 10;
                    bool leg = y >= 5 && y <= 9 && x >= 2 && x <= 13;
                    bool leak = (x == 4 || x == 11) && y >= 1 && y <= 5;
                    if (run) return new Color(0.75f, 0.77f, 0.82f);
                    if (belt) return Sh(wood, 0.1f + (H(x, y, 212) - 0.5f) * 0.1f);
                    if (leg) return Sh((y == 5 || x == 2 || x == 13) ? hole : wood, (H(x, y, 213) - 0.5f) * 0.12f);
                    if (leak) return hole;
                    return Clear;
                }
                case 164: // minecart
                {
                    Color met = new Color(0.55f, 0.57f, 0.62f);
                    // The cart body widens 0.12 px per row above y = 4. Its outer pixel column is
                    // darker, its y = 11 row is lighter, and two dark wheel disks sit near (4, 3)
                    // and (11, 3).
                    float topW = 5.2f + (y - 4) * 0.12f;
                    bool body = y >= 4 && y <= 11 && Mathf.Abs(x - 7.5f) <= topW;
                    bool drill = (x - 4f) * (x - 4f) + (y - 3f) * (y - 3f) <= 3.2f || (x - 11f) * (x - 11f) + (y - 3f) * (y - 3f) <= 3.2f;
                    if (drill) return new Color(0.18f, 0.18f, 0.2f);
                    if (body) return Sh(met, (y == 11) ? 0.25f : (Mathf.Abs(x - 7.5f) > topW - 1 ? -0.3f : (H(x, y, 214) - 0.5f) * 0.12f));
                    return Clear;
                }
                case 165: // boat
                {
                    Color met2 = new Color(0.58f, 0.40f, 0.20f), shade2 = new Color(0.38f, 0.25f, 0.12f);
                    // top is a parabola, 4 at the centre and 8 at the edges. The hull is the band
                    // between top and 7 + 4·|dx| over x 1..14, and its lower part is the darker
                    // shade.
                    float dx = (x - 7.5f) / 7f, top = 4 + dx * dx * 4;
                    bool rim = y >= top && y <= 11 && x >= 1 && x <= 14 && y <= 7 + Mathf.Abs(dx) * 4;
                    bool body = y >= 6.5f + Mathf.Abs(dx) * 4f;
                    bool handled = x == 7 && y >= 7 && y <= 11;
                    if (!rim) return handled ? shade2 : Clear;
                    return (body) ? shade2 : Sh(met2, ((x + y) % 3 == 0) ? 0.1f : -0.05f);
                }
                case 156: case 157: // trapdoor / dark trapdoor
                {
                    Color c = Sh(Pixel(Blocks.PlanksT, x, y), -0.1f);
                    Color outline = (x <= 1 || x >= 14 || y <= 1 || y >= 14 || x == 7 || x == 8 || y == 7 || y == 8) ? Sh(c, -0.3f) : Sh(c, 0.05f);
                    if (tile == 157) outline = Sh(outline, -0.45f);
                    return outline;
                }
                case 158: case 159: case 160: // bucket / water bucket / lava bucket
                {
                    // The bucket body narrows toward y = 2: the half-width is 3 at row 2 and grows
                    // 0.24 per row, reaching 4.92 at row 10.
                    float tip = 7.5f, heel = 3f + (y - 2) * 0.24f;
                    bool body = y >= 2 && y <= 10 && Mathf.Abs(x - tip) <= heel;
                    if (body)
                    {
                        // Only tiles 159 and 160 fill rows 9–10 with water or lava. The outer
                        // pixel on each side stays grey metal.
                        if (y >= 9 && tile != 158) return (Mathf.Abs(x - tip) > heel - 0.9f) ? new Color(0.45f, 0.47f, 0.52f)
                            : (tile == 159 ? Sh(new Color(0.22f, 0.45f, 0.95f), ((x + y) % 3 == 0) ? 0.12f : 0f) : Sh(new Color(1f, 0.5f, 0.1f), ((x + y) % 3 == 0) ? 0.2f : 0f));
                        Color c = Sh(new Color(0.68f, 0.70f, 0.76f), ((x < tip) ? 0.12f : -0.12f) + (H(x, y, 200) - 0.5f) * 0.1f);
                        if (y == 10 || Mathf.Abs(x - tip) > heel - 0.9f) c = Sh(c, (y == 10) ? 0.15f : -0.25f);
                        if (y == 2) c = Sh(c, -0.3f);
                        return c;
                    }
                    // A handle outside the body: a bar on row 13 and side posts at x 4 and 11 over
                    // rows 10–12.
                    return (y == 13 && x >= 5 && x <= 10 || ((x == 4 || x == 11) && y >= 11 && y <= 12) || ((x == 4 || x == 11) && y == 10)) ? new Color(0.30f, 0.31f, 0.35f) : Clear;
                }
                case 154: case 155: // door lower / upper (window in upper)
                {
                    bool icing = tile == 155;
                    Color top = new Color(0.50f, 0.34f, 0.18f), shade = new Color(0.30f, 0.20f, 0.10f);
                    if (x <= 1 || x >= 14 || y == 0 || y == 15) return shade;
                    // The upper door half has a window at x 3..12, y 4..12 split by muntins at x
                    // 7–8 and y 8. Its glass brightens along x + y.
                    if (icing && x >= 3 && x <= 12 && y >= 4 && y <= 12) return (x == 7 || x == 8 || y == 8) ? shade : Color.Lerp(new Color(0.62f, 0.80f, 0.92f), new Color(0.85f, 0.93f, 1f), (x + y) / 28f);
                    if (!icing && x == 11 && (y == 8 || y == 9)) return new Color(0.90f, 0.75f, 0.25f); // handle
                    if (x == 7 || x == 8) return Sh(top, -0.25f); // split
                    return Sh(top, (H(x, y, 195) - 0.5f) * 0.14f);
                }
                default: return Color.magenta;
            }
        }

        static bool ArmorMask(int piece, int x, int y)
        {
            // Coordinates outside the tile count as empty. This lets Armor test neighbours past
            // the edge and outline border pixels.
            if (x < 0 || y < 0 || x > 15 || y > 15) return false;
            switch (piece)
            {
                // Pieces follow TileNames order: 0 helmet, 1 chestplate, 2 leggings, 3 boots. Each
                // case is a union of rectangles with cut-outs, such as the helmet's face opening
                // at x 6..9, y 5..8.
                case 0: return y == 12 ? (x >= 5 && x <= 10) : ((y >= 5 && y <= 11) && !(y <= 8 && x >= 6 && x <= 9) && x >= 3 && x <= 12);
                case 1: return (y >= 11 && y <= 13) ? (x >= 2 && x <= 13 && !(y >= 12 && x >= 6 && x <= 9)) : (y >= 3 && y <= 10 && (x >= 4 && x <= 11));
                case 2: return (y >= 10 && y <= 13) ? (x >= 3 && x <= 12) : (y >= 2 && y <= 9 && ((x >= 3 && x <= 6) || (x >= 9 && x <= 12)));
                default: return (y >= 5 && y <= 8) ? ((x >= 3 && x <= 6) || (x >= 9 && x <= 12)) : (y >= 3 && y <= 4 && ((x >= 1 && x <= 6) || (x >= 9 && x <= 14)));
            }
        }

        static Color Armor(int idx, int x, int y)
        {
            // idx = tier·4 + piece. Tiers 0..4 are leather, iron, gold, diamond and ether. For
            // example, idx 9 is gold (tier 2) leggings (piece 1... piece 9 % 4 = 1, the
            // chestplate).
            int tier = idx / 4, piece = idx % 4;
            Color[] hue = { new Color(0.55f, 0.33f, 0.2f), new Color(0.84f, 0.86f, 0.9f), new Color(0.98f, 0.82f, 0.25f), new Color(0.35f, 0.9f, 0.95f), new Color(0.58f, 0.50f, 1f) };
            if (!ArmorMask(piece, x, y)) return Clear;
            // A mask pixel with any empty 4-neighbour becomes the 50%-darker outline.
            bool edge = !ArmorMask(piece, x - 1, y) || !ArmorMask(piece, x + 1, y) || !ArmorMask(piece, x, y - 1) || !ArmorMask(piece, x, y + 1);
            if (edge) return Sh(hue[tier], -0.5f);
            // Interior pixels that are two steps from empty on the left or at y + 2 get a 12%
            // highlight.
            bool hi = !ArmorMask(piece, x - 2, y) || !ArmorMask(piece, x, y + 2); // top-left highlight
            return Sh(hue[tier], (H(x, y, 90 + idx) - 0.5f) * 0.1f + (hi ? 0.12f : 0f));
        }

        static bool IsTool(int tile, out int kind, out int tier)
        {
            kind = 0; tier = 0;
            // Tiles 20..27 come in wood/stone pairs. The chained conditional yields (tile - 20)/2,
            // so kind is 0 pick, 1 sword, 2 axe or 3 shovel, and tier is 0 for wood or 1 for
            // stone.
            if (tile >= 20 && tile <= 27) { kind = ((tile - 20) / 2) == 0 ? 0 : ((tile - 20) / 2) == 1 ? 1 : ((tile - 20) / 2) == 2 ? 2 : 3; tier = (tile - 20) % 2; return true; }
            // Tiles 44..55 are in groups of three by kind; tier 2, 3 and 4 picks iron, gold or
            // diamond. For example, 50 gives kind 2 (axe) at tier 2.
            if (tile >= 44 && tile <= 55) { kind = (tile - 44) / 3; tier = 2 + (tile - 44) % 3; return true; }
            if (tile >= 129 && tile <= 132) { kind = tile - 129; tier = 5; return true; }
            return false;
        }

        // ranged weapons + throw gear (175-182)
        static Color Weapon(int idx, int x, int y)
        {
            // Weapons are drawn along the x = y diagonal. stick marks the three-pixel-wide shaft
            // band and w is its shaded wood.
            int d = x + y;
            bool stick = Mathf.Abs(x - y) <= 1;
            Color w = Sh(Wood, (H(x, y, 270) - 0.5f) * 0.15f);
            switch (idx)
            {
                case 0: // bow (diagonal arc + string)
                {
                    // The bow limb is an arc of radius 11 around (2, 2). Where it meets d 17..21
                    // near the diagonal, it thickens to ±1.5 as a darker grip. The string is the
                    // straight d = 15 line across x 3..12.
                    float cx = x - 2f, cy = y - 2f;
                    float r = Mathf.Sqrt(cx * cx + cy * cy);
                    bool staff = Mathf.Abs(x - y) <= 2 && d >= 17 && d <= 21;
                    if (Mathf.Abs(r - 11f) < (staff ? 1.5f : 0.95f) && x >= 1 && y >= 1)
                        return staff ? Sh(new Color(0.34f, 0.22f, 0.12f), (H(x, y, 271) - 0.5f) * 0.1f) : Sh(new Color(0.58f, 0.4f, 0.22f), (H(x, y, 272) - 0.5f) * 0.2f + ((x < y) ? 0.08f : -0.06f));
                    if (d == 15 && x >= 3 && x <= 12) return new Color(0.92f, 0.9f, 0.82f); // string
                    return Clear;
                }
                case 1: // arrow
                {
                    if (stick && d >= 6 && d <= 21) return w; // shaft
                    if (d >= 22 && d <= 28)
                    {
                        // The arrowhead narrows by diagonal: half-width 2 for d up to 24, 1 for d
                        // 25–26, and 0 for d 27–28. Rows below d 25 are grey steel and the tip is
                        // brighter.
                        int wd = Mathf.Abs(x - y), half = d > 24 ? (d > 26 ? 0 : 1) : 2; // head
                        if (wd <= half) return d < 25 ? Sh(new Color(0.6f, 0.6f, 0.63f), x < y ? 0.12f : -0.1f) : new Color(0.78f, 0.80f, 0.84f);
                    }
                    if (d >= 3 && d <= 8 && Mathf.Abs(x - y) <= 2) // fletching
                        return (Mathf.Abs(x - y) == 2 || d % 2 == 0) ? ((Mathf.Abs(x - y) == 2) ? new Color(0.9f, 0.9f, 0.92f) : new Color(0.85f, 0.2f, 0.18f)) : Clear;
                    return Clear;
                }
                case 2: case 3: case 4: // spears stone / iron / diamond
                {
                    // idx 2, 3 and 4 pick the stone, iron or diamond head colour.
                    Color head = new Color[] { new Color(0.6f, 0.6f, 0.62f), new Color(0.86f, 0.86f, 0.9f), new Color(0.35f, 0.9f, 0.95f) }[idx - 2];
                    if (stick && d >= 3 && d <= 21) return w;
                    if (d == 22 || d == 23) return (Mathf.Abs(x - y) <= 1) ? new Color(0.38f, 0.26f, 0.14f) : Clear; // binding
                    if (d >= 24 && d <= 30)
                    {
                        // Spearhead half-width by diagonal: 2 for d 24–25, 3 for d 26–27, 1 for d
                        // 28–29, and 0 at d 30. Pixels exactly at that width are darkened as the
                        // edge.
                        int wd = d <= 25 ? 2 : (d <= 27 ? 3 : (d <= 29 ? 1 : 0));
                        if (Mathf.Abs(x - y) <= wd - (d <= 25 ? 0 : 0))
                            return (Mathf.Abs(x - y) == wd && wd > 0) ? Sh(head, -0.25f) : Sh(head, (x < y) ? 0.1f : -0.08f);
                    }
                    return Clear;
                }
                case 7: // shears
                {
                    // Two ring handles of radius 2.1 centred at (3, 6) and (6, 3), a dark pivot
                    // over d 7..9, and two blades one pixel off the diagonal out to d 27.
                    float rr1 = Mathf.Sqrt((x - 3f) * (x - 3f) + (y - 6f) * (y - 6f)), rr2 = Mathf.Sqrt((x - 6f) * (x - 6f) + (y - 3f) * (y - 3f));
                    if (Mathf.Abs(rr1 - 2.1f) < 0.75f || Mathf.Abs(rr2 - 2.1f) < 0.75f) return Sh(new Color(0.82f, 0.16f, 0.14f), (H(x, y, 274) - 0.5f) * 0.15f);
                    if ((d >= 7 && d <= 9) && stick) return Sh(new Color(0.3f, 0.3f, 0.34f), 0f);
                    if (d >= 10 && d <= 27 && (y - x == 1 || x - y == 1)) return Sh(new Color(0.82f, 0.84f, 0.88f), (y - x == 1 ? 0.1f : -0.1f) + (d > 24 ? 0.08f : 0f));
                    return Clear;
                }
                default: // maces
                {
                    // Only idx 5 gets the iron head. Every other index reaching this default,
                    // including 6, gets the diamond colour.
                    Color head = (idx == 5) ? new Color(0.78f, 0.78f, 0.84f) : new Color(0.35f, 0.9f, 0.95f);
                    if (stick && d >= 3 && d <= 19) return w;
                    // The mace head is a disk of squared radius 8 with a dark rim out to 11,
                    // centred at (11, 11). Flanges run along its axes between squared distances 9
                    // and 28, and spikes sit at offsets of ±3 on both axes.
                    float mr = x - 11f, my = y - 11f, md = mr * mr + my * my;
                    bool plug = (Mathf.Abs(mr) <= 0.5f || Mathf.Abs(my) <= 0.5f) && md <= 28f && md > 9f;
                    bool spike = Mathf.Abs(mr) == 3f && Mathf.Abs(my) == 3f;
                    if (md <= 11f) return (md <= 8f) ? Sh(head, ((mr < 0 && my > 0) ? 0.18f : 0f) + (H(x, y, 273) - 0.5f) * 0.08f) : Sh(head, -0.3f);
                    if (plug || spike) return Sh(head, -0.12f);
                    return Clear;
                }
            }
        }

        static Color Item(int tile, int x, int y)
        {
            // Same diagonal conventions as Weapon: stick is the three-wide band around x = y, and
            // d is the distance along it.
            bool stick = Mathf.Abs(x - y) <= 1;
            int d = x + y;
            switch (tile)
            {
                case 16: // stick
                    return (stick && d >= 4 && d <= 26) ? Sh(Wood, (H(x, y, 30) - 0.5f) * 0.2f) : Clear;
                case 17: // coal
                {
                    float rx = x - 7.5f, ry = y - 7.5f;
                    // A disk of squared radius 30 with about 15% of 2×2 cells left out, which
                    // roughens the lump's outline.
                    return (rx * rx + ry * ry < 30 && H(x / 2, y / 2, 31) < 0.85f) ? Sh(new Color(0.14f, 0.14f, 0.15f), (H(x, y, 32) - 0.5f) * 0.5f) : Clear;
                }
                case 18: // apple
                {
                    float rx = x - 7.5f, ry = y - 6.5f;
                    if (rx * rx + ry * ry < 25) return Sh(new Color(0.80f, 0.12f, 0.10f), ((x < 6 && y > 6) ? 0.25f : 0f) + (H(x, y, 33) - 0.5f) * 0.1f);
                    if (x == 8 && y >= 12 && y <= 13) return Wood;
                    if (x >= 9 && x <= 11 && y >= 12 && y <= 13) return new Color(0.25f, 0.6f, 0.2f);
                    return Clear;
                }
                case 19: // flesh
                {
                    float dx = (x - 7.5f) / 6f, dy = (y - 7.5f) / 4.5f;
                    if (dx * dx + dy * dy < 1) return Sh(new Color(0.55f, 0.45f, 0.30f), (H(x, y, 34) - 0.5f) * 0.35f + ((y > 9) ? 0.15f : 0));
                    return Clear;
                }
                case 28: // slime ball
                {
                    float rx = x - 7.5f, ry = y - 7.5f;
                    if (rx * rx + ry * ry < 24) return Sh(new Color(0.35f, 0.8f, 0.3f), ((x < 7 && y > 8) ? 0.35f : 0f) + (H(x, y, 35) - 0.5f) * 0.1f);
                    return Clear;
                }
                case 41: case 42: // iron / gold ingot
                {
                    Color c = (tile == 41) ? new Color(0.85f, 0.85f, 0.88f) : new Color(0.98f, 0.80f, 0.20f);
                    // The trailing -3 + 3 cancels, so this is the same slanted trapezoid as the
                    // ether ingot: x 2..12 at y = 10, shifting right one pixel every two rows
                    // down.
                    if (y >= 4 && y <= 10 && x >= 2 + (10 - y) / 2 && x <= 12 + (10 - y) / 2 - 3 + 3)
                        return Sh(c, ((y == 10) ? 0.2f : ((y == 4) ? -0.25f : 0f)) + (H(x, y, 36) - 0.5f) * 0.06f);
                    return Clear;
                }
                case 56: case 57: // meat raw / cooked
                {
                    bool cooked = tile == 57;
                    float mx = (x - 8f) / 6.5f, my = (y - 8.5f) / 4.6f;
                    float e = mx * mx + my * my;
                    // A small bone triangle in the low corner is tested before the meat ellipse,
                    // so it stays visible.
                    if (x < 4 && y < 5 && x + y > 1 && x + y < 7) return new Color(0.93f, 0.9f, 0.82f); // bone nub
                    if (e < 1)
                    {
                        if (e > 0.72f) return cooked ? new Color(0.35f, 0.17f, 0.08f) : new Color(0.96f, 0.80f, 0.78f);
                        Color w = cooked ? new Color(0.62f, 0.33f, 0.16f) : new Color(0.86f, 0.30f, 0.35f);
                        if (cooked && (x + y) % 5 == 0) w = new Color(0.33f, 0.16f, 0.08f);
                        return Sh(w, (H(x, y, 37) - 0.5f) * 0.12f);
                    }
                    return Clear;
                }
                case 59: // leather
                {
                    float dx = (x - 7.5f) / 6.5f, dy = (y - 7.5f) / 5.2f;
                    if (dx * dx + dy * dy < 1f) return ((x == 4 || x == 11) && y % 3 == 0) ? new Color(0.88f, 0.8f, 0.55f) : Sh(new Color(0.6f, 0.36f, 0.2f), (H(x, y, 38) - 0.5f) * 0.2f);
                    return Clear;
                }
                case 66: // torch
                {
                    if (x >= 7 && x <= 8 && y >= 2 && y <= 10) return Sh(new Color(0.45f, 0.3f, 0.16f), (H(x, y, 39) - 0.5f) * 0.2f);
                    float dx = (x - 7.5f) / 3.2f, dy = (y - 12f) / 3.4f, e = dx * dx + dy * dy;
                    return (e < 0.3f) ? new Color(1f, 0.93f, 0.45f) : ((e < 1f) ? new Color(1f, 0.6f, 0.15f) : Clear);
                }
                case 67: case 68: case 69: case 70: case 71: case 72: case 73: case 74: case 75: case 76: case 77: case 78:
                case 79: case 80: case 81: case 82: // armor 67-82
                    // Tiles 67..82 map to Armor indices 0..15, which are leather through diamond,
                    // four pieces each.
                    return Armor(tile - 67, x, y);
                case 43: // diamond gem
                {
                    // A diamond where |dx|/6 + |dy|/7 < 1, with the same light-lower-left and
                    // dark-upper-right facet shading as the ether shard.
                    float dx = Mathf.Abs(x - 7.5f) / 6f, dy = Mathf.Abs(y - 7.5f) / 7f;
                    return (dx + dy < 1f) ? Sh(new Color(0.35f, 0.9f, 0.95f), (x < 7 && y > 7) ? 0.3f : ((x > 8 && y < 7) ? -0.2f : 0f)) : Clear;
                }
                default: // tools 20-27, 44-55, 129-132
                {
                    int kind, mat;
                    if (!IsTool(tile, out kind, out mat)) return Clear;
                    // Palette by IsTool tier: 0 wood, 1 stone, 2 iron, 3 gold, 4 diamond, 5 ether.
                    // eg is the 25%-darker edge tone.
                    Color m = new Color[] { new Color(0.68f, 0.52f, 0.3f), new Color(0.6f, 0.6f, 0.62f), new Color(0.86f, 0.86f, 0.9f), new Color(0.98f, 0.82f, 0.2f), new Color(0.35f, 0.9f, 0.95f), new Color(0.58f, 0.50f, 1f) }[mat];
                    Color eg = Sh(m, -0.25f);
                    Color shaft = Sh(Wood, (H(x, y, 36) - 0.5f) * 0.15f);
                    switch (kind)
                    {
                        case 0: // pick
                            if (stick && d >= 4 && d <= 20) return shaft;
                            // The pick head is a band across the diagonal at d 21..23, reaching up
                            // to 8 pixels either side. The outer columns and the d = 23 row use
                            // the edge tone.
                            if (d >= 21 && d <= 23 && Mathf.Abs(x - y) <= 8) return (Mathf.Abs(x - y) < 7 && d != 23) ? m : eg;
                            return Clear;
                        case 1: // sword
                            if (stick && d >= 4 && d <= 11) return shaft;
                            if (d >= 12 && d <= 14 && Mathf.Abs(x - y) <= 4) return eg;
                            // The sword has a handle over d 4..11, a crossguard over d 12..14, and
                            // a blade over d 15..29. Stone and wood blades use fixed grey and tan,
                            // not the palette entry.
                            if (Mathf.Abs(x - y) <= 1 && d >= 15 && d <= 29)
                                return mat == 1 ? new Color(0.75f, 0.76f, 0.8f) : ((mat == 0) ? new Color(0.82f, 0.66f, 0.4f) : m);
                            return Clear;
                        case 2: // axe
                            if (stick && d >= 4 && d <= 22) return shaft;
                            // The axe head sits on one side of the handle only (x - y from 2 to 7)
                            // over d 19..25. Its far column and the d = 25 row are darker.
                            if (d >= 19 && d <= 25 && (x - y) >= 2 && (x - y) <= 7) return ((x - y) < 6 && d < 25) ? m : eg;
                            return Clear;
                        default: // shovel
                            if (stick && d >= 4 && d <= 20) return shaft;
                            float rx = x - 12f, ry = y - 12f;
                            // The shovel blade is a disk of squared radius 8 around (12, 12),
                            // trimmed to d ≥ 20 where it meets the handle.
                            if (rx * rx + ry * ry <= 8 && (x + y) >= 20) return m;
                            return Clear;
                    }
                }
            }
        }
    }
}
