/*
 * Builds the blocks of one chunk of the normal world from the global Seed. Fill clears the chunk's
 * byte array and computes height and temperature for each column, which Column turns into layers
 * and water. It then carves Caves, scatters Ores, lets caverns stamp, adds Plants and Trees, and
 * finally stamps villages, dungeons and ruins; dimension 1 goes to EtherGen instead. Randomness
 * here comes from Hash of coordinates, Seed and a per-use salt, never from shared mutable state.
 * GenAt lets stored disc zones report an older generation number. GenCache memoizes per-grid-cell
 * structure records across threads and empties itself when Seed changes.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace RalnoLin
{
    // Zone gardée à l'ancienne génération lors d'une mise à jour : le disque (x, z, r) suit `gen`.
    [Serializable]
    public class GenZone
    {
        /// <summary>
        /// A point whose squared distance to (x, z) is at most r squared, so the circle itself
        /// included, belongs to this zone and gets generation gen from GenAt.
        /// </summary>
        public int x, z, r, gen;
    }

    // Génération du monde normal : relief, biomes, eau, grottes, minerais, plantes et arbres, puis les
    // structures qui traversent le tronçon. Tout dérive de la graine par hachage entier, sans état
    // partagé modifiable : un client multijoueur refait lui-même les tronçons non modifiés.
    public static class WorldGen
    {
        /// <summary>
        /// Columns lower than this are filled with water up to and including this y. Surface, plant
        /// and tree rules compare heights against it, so changing it moves beaches and the tree
        /// line too.
        /// </summary>
        public const int SeaLevel = 26;
        public const int StructGen = 5;        // ruines et cavernes : génération 5 (version 2.4) et suivantes
        public static int Seed;
        /// <summary>
        /// Returned by GenAt wherever no zone covers the position.
        /// </summary>
        public static int Gen = 5;             // génération actuelle
        public static int Dimension;           // 0 monde normal, 1 l'Éther
        /// <summary>
        /// SetZones replaces a null argument with an empty array.
        /// </summary>
        static GenZone[] zones = new GenZone[0];

        public static void SetZones(GenZone[] z) { zones = z ?? new GenZone[0]; }
        /// <summary>
        /// Uses the current Gen and the zones set by SetZones.
        /// </summary>
        public static int GenAt(int x, int z) { return GenAt(Gen, zones, x, z); }

        // La première zone qui contient (x, z) décide : c'est la plus ancienne.
        public static int GenAt(int gen, GenZone[] zs, int x, int z)
        {
            // A null array means no zone, so the default generation applies.
            if (zs == null) return gen;
            foreach (GenZone g in zs)
            {
                if (g == null) continue;
                // Differences and squares are in long so that large coordinates do not overflow
                // int; e.g. dx = 50000 squares to 2.5e9, past the int maximum.
                long dx = x - g.x, dz = z - g.z;
                // Zones are tested in array order and the first one containing the point wins, so
                // an overlapping later zone never applies there.
                if (dx * dx + dz * dz <= (long)g.r * g.r) return g.gen;
            }
            return gen;
        }

        // ---- hasard déterministe ----
        internal static uint Hash(int x, int y, int z, int salt)
        {
            unchecked
            {
                // Seed and salt are mixed first, then each coordinate goes through the same
                // multiply-rotate round, then a final avalanche; unchecked lets every
                // multiplication wrap silently.
                uint h = (uint)Seed * 0x9E3779B1u + (uint)salt * 0x85EBCA77u;
                h = (h ^ (uint)x) * 0xCC9E2D51u; h = (h << 15 | h >> 17) * 0x1B873593u;
                h = (h ^ (uint)y) * 0xCC9E2D51u; h = (h << 15 | h >> 17) * 0x1B873593u;
                h = (h ^ (uint)z) * 0xCC9E2D51u; h = (h << 15 | h >> 17) * 0x1B873593u;
                h ^= h >> 16; h *= 0x85EBCA6Bu; h ^= h >> 13; h *= 0xC2B2AE35u; h ^= h >> 16;
                return h;
            }
        }

        // Nombre de [0, 1) propre à une case et à un usage (salt).
        public static float Rand(int x, int y, int z, int salt) { return (Hash(x, y, z, salt) >> 8) * (1f / 16777216f); }

        /// <summary>
        /// The hash uses y = 0, so the sequence depends only on the column and salt; the uint is
        /// reinterpreted as an int seed, possibly negative.
        /// </summary>
        internal static System.Random Rnd(int x, int z, int salt) { return new System.Random((int)Hash(x, 0, z, salt)); }

        /// <summary>
        /// Quintic smoothstep 6t^5 - 15t^4 + 10t^3: 0 at 0, 1 at 1, 0.5 at 0.5, with flat slopes at
        /// both ends so lattice cells join without visible creases.
        /// </summary>
        static float Fade(float t) { return t * t * t * (t * (t * 6 - 15) + 10); }

        /// <summary>
        /// The low 3 bits of the corner hash pick one of eight directions; the result is their dot
        /// product with the offset (fx, fz) from that corner. Axis directions are scaled by 1.41 to
        /// roughly match the length of the diagonal ones.
        /// </summary>
        static float Grad(int ix, int iz, float fx, float fz, int salt)
        {
            switch (Hash(ix, 0, iz, salt) & 7)
            {
                case 0: return fx + fz;
                case 1: return fx - fz;
                case 2: return fz - fx;
                case 3: return -fx - fz;
                case 4: return fx * 1.41f;
                case 5: return -fx * 1.41f;
                case 6: return fz * 1.41f;
                default: return -fz * 1.41f;
            }
        }

        // Bruit de gradient 2D, environ dans [-1, 1].
        internal static float Noise(float x, float z, int salt)
        {
            x += salt * 0.7548777f; z += salt * 0.5698403f;            // pas de nœud commun à l'origine
            int ix = (int)Math.Floor(x), iz = (int)Math.Floor(z);
            float fx = x - ix, fz = z - iz, u = Fade(fx), v = Fade(fz);
            float a = Grad(ix, iz, fx, fz, salt), b = Grad(ix + 1, iz, fx - 1, fz, salt);
            float c = Grad(ix, iz + 1, fx, fz - 1, salt), d = Grad(ix + 1, iz + 1, fx - 1, fz - 1, salt);
            // Bilinear blend of the four corner values with faded weights, expanded into one
            // expression; the 0.9 factor pulls the result back toward [-1, 1].
            return (a + (b - a) * u + (c - a + (d - c - b + a) * u) * v) * 0.9f;
        }

        /// <summary>
        /// Sums oct octaves, halving the amplitude, multiplying the frequency by 2.03 and
        /// incrementing the salt each time, then divides by the total amplitude. E.g. oct = 3
        /// weighs 1, 0.5 and 0.25 over a norm of 1.75. oct must be at least 1 for norm to be
        /// non-zero.
        /// </summary>
        internal static float Fbm(float x, float z, int oct, int salt)
        {
            float s = 0, amp = 1, norm = 0;
            for (int o = 0; o < oct; o++)
            {
                s += Noise(x, z, salt + o) * amp;
                norm += amp; amp *= 0.5f; x *= 2.03f; z *= 2.03f;
            }
            return s / norm;
        }

        /// <summary>
        /// Hash modulo 12 picks one of twelve edge directions, each the sum or difference of two
        /// offset components.
        /// </summary>
        static float Grad3(int ix, int iy, int iz, float fx, float fy, float fz, int salt)
        {
            switch (Hash(ix, iy, iz, salt) % 12)
            {
                case 0: return fx + fy;
                case 1: return fy - fx;
                case 2: return fx - fy;
                case 3: return -fx - fy;
                case 4: return fx + fz;
                case 5: return fz - fx;
                case 6: return fx - fz;
                case 7: return -fx - fz;
                case 8: return fy + fz;
                case 9: return fz - fy;
                case 10: return fy - fz;
                default: return -fy - fz;
            }
        }

        /// <summary>
        /// Trilinear blend of the eight corner values with faded weights; unlike Noise there is no
        /// salt offset of the coordinates and no final scaling.
        /// </summary>
        static float Noise3(float x, float y, float z, int salt)
        {
            int ix = (int)Math.Floor(x), iy = (int)Math.Floor(y), iz = (int)Math.Floor(z);
            float fx = x - ix, fy = y - iy, fz = z - iz, u = Fade(fx), v = Fade(fy), w = Fade(fz);
            float r0 = Lerp(Lerp(Grad3(ix, iy, iz, fx, fy, fz, salt), Grad3(ix + 1, iy, iz, fx - 1, fy, fz, salt), u),
                            Lerp(Grad3(ix, iy + 1, iz, fx, fy - 1, fz, salt), Grad3(ix + 1, iy + 1, iz, fx - 1, fy - 1, fz, salt), u), v);
            float r1 = Lerp(Lerp(Grad3(ix, iy, iz + 1, fx, fy, fz - 1, salt), Grad3(ix + 1, iy, iz + 1, fx - 1, fy, fz - 1, salt), u),
                            Lerp(Grad3(ix, iy + 1, iz + 1, fx, fy - 1, fz - 1, salt), Grad3(ix + 1, iy + 1, iz + 1, fx - 1, fy - 1, fz - 1, salt), u), v);
            return Lerp(r0, r1, w);
        }

        static float Lerp(float a, float b, float t) { return a + (b - a) * t; }

        // ---- relief et climat (toujours ceux du monde normal) ----

        // Hauteur du dernier bloc plein du terrain naturel (avant grottes et structures).
        public static int Height(int x, int z)
        {
            float b = 31f + Fbm(x / 640f, z / 640f, 3, 10) * 50f;                      // continents
            // Flattens the continent value: above 28 the excess is scaled by 0.55, below 26 the
            // deficit by 0.8. E.g. b = 48 gives 28 + 20 × 0.55 = 39, and b = 6 gives 26 − 20 × 0.8
            // = 10.
            b = b > 28f ? 28f + (b - 28f) * 0.55f : b < 26f ? 26f - (26f - b) * 0.8f : b;
            // 0 where the noise is at most 0.1, 1 where it is at least 0.35, linear in between.
            float m = Mathf.Clamp01((Fbm(x / 380f, z / 380f, 2, 30) - 0.1f) * 4f);    // massifs
            // Peaks at 1 where the noise crosses zero, which gives sharp crests.
            float ridge = 1f - Math.Abs(Noise(x / 70f, z / 70f, 40));
            // Massifs raise the hill amplitude from 9 to 17 and add up to 16 + 20 × ridge blocks
            // through m squared, so mountains appear only where m is high.
            float h = b + Fbm(x / 110f, z / 110f, 3, 20) * (9f + 8f * m) + m * m * (16f + 20f * ridge) + Noise(x / 23f, z / 23f, 50) * 1.3f;
            // Clamped to 3..88 whatever the noise gives.
            return Mathf.Clamp((int)Math.Floor(h), 3, 88);
        }

        // 0 glacial … 1 torride. Désert au-dessus de 0,6 ; froid sous 0,36.
        public static float Temperature(int x, int z)
        {
            // Base 0.5 plus large-scale noise times 0.9, plus a small ±0.02 jitter that breaks up
            // straight biome borders, clamped to [0, 1].
            return Mathf.Clamp01(0.5f + Fbm(x / 720f, z / 720f, 2, 60) * 0.9f + Noise(x / 60f, z / 60f, 70) * 0.02f);
        }

        internal static bool Desert(float t) { return t > 0.6f; }
        internal static bool Cold(float t) { return t < 0.36f; }

        // ---- accès au tronçon en coordonnées du monde ----
        internal static int Idx(int lx, int y, int lz) { return (y * 16 + lz) * 16 + lx; }

        /// <summary>
        /// World coordinates are made chunk-local. The uint casts reject negatives and values of 16
        /// or more in one compare, so writes outside the chunk are dropped. This lets a tree or
        /// structure crossing a border draw only its own part in each chunk.
        /// </summary>
        internal static void Put(Chunk c, int x, int y, int z, B b)
        {
            int lx = x - c.cx * 16, lz = z - c.cz * 16;
            if ((uint)lx < 16 && (uint)lz < 16 && (uint)y < VoxelWorld.H) c.data[(y * 16 + lz) * 16 + lx] = (byte)b;
        }

        /// <summary>
        /// Anything outside the chunk or height range reads as Air.
        /// </summary>
        internal static B At(Chunk c, int x, int y, int z)
        {
            int lx = x - c.cx * 16, lz = z - c.cz * 16;
            if ((uint)lx < 16 && (uint)lz < 16 && (uint)y < VoxelWorld.H) return (B)c.data[(y * 16 + lz) * 16 + lx];
            return B.Air;
        }

        /// <summary>
        /// The bounds are inclusive, compared with the chunk's half-open range [c*16, c*16+16).
        /// </summary>
        internal static bool Crosses(Chunk c, int minX, int minZ, int maxX, int maxZ)
        {
            return maxX >= c.cx * 16 && minX < c.cx * 16 + 16 && maxZ >= c.cz * 16 && minZ < c.cz * 16 + 16;
        }

        /// <summary>
        /// Floors rather than truncates, so negatives map correctly: Floor(-1, 5) is -1, not 0.
        /// </summary>
        internal static int Floor(float v, int cell) { return (int)Math.Floor(v / cell); }

        // Fiches d'une grille de structures (villages, donjons, ruines, citadelles) : `get` donne celle de la
        // case (gx, gz) ou null, `at` sa position (x, z).
        internal static List<T> Near<T>(float x, float z, float r, int cell, Func<int, int, T> get, Func<T, Vector2> at) where T : class
        {
            // Scans every cell overlapping the square [x-r, x+r] × [z-r, z+r]; get may return
            // null. A record is kept only if its position is within r, boundary included.
            var list = new List<T>();
            for (int gz = Floor(z - r, cell); gz <= Floor(z + r, cell); gz++)
                for (int gx = Floor(x - r, cell); gx <= Floor(x + r, cell); gx++)
                {
                    T v = get(gx, gz);
                    if (v != null && (at(v) - new Vector2(x, z)).sqrMagnitude <= r * r) list.Add(v);
                }
            return list;
        }

        // La plus proche dans les cases à moins de `cells` cases de la position.
        internal static T Nearest<T>(float x, float z, int cells, int cell, Func<int, int, T> get, Func<T, Vector2> at) where T : class
        {
            // Scans (2*cells+1)^2 cells around the position's cell; the result is the nearest
            // among those cells only, and null if all are empty.
            T best = null;
            float bd = float.MaxValue;
            int gx0 = Floor(x, cell), gz0 = Floor(z, cell);
            for (int gz = gz0 - cells; gz <= gz0 + cells; gz++)
                for (int gx = gx0 - cells; gx <= gx0 + cells; gx++)
                {
                    T v = get(gx, gz);
                    if (v == null) continue;
                    float d = (at(v) - new Vector2(x, z)).sqrMagnitude;
                    // The strict comparison keeps the first record found on a tie.
                    if (d < bd) { bd = d; best = v; }
                }
            return best;
        }

        // ---- remplissage ----
        public static void Fill(Chunk c)
        {
            // Column writes only into zero cells, so the array must start cleared.
            Array.Clear(c.data, 0, c.data.Length);
            if (Dimension == 1) EtherGen.Fill(c);
            else
            {
                // Heights and temperatures are kept per column, indexed lz*16+lx, for Caves and
                // Plants.
                int[] hs = new int[256];
                float[] ts = new float[256];
                for (int lz = 0; lz < 16; lz++)
                    for (int lx = 0; lx < 16; lx++)
                    {
                        int x = c.cx * 16 + lx, z = c.cz * 16 + lz, i = lz * 16 + lx;
                        hs[i] = Height(x, z);
                        ts[i] = Temperature(x, z);
                        Column(c, lx, lz, x, z, hs[i], ts[i]);
                    }
                // Caves run after the columns so that tunnels cut through finished layers. Ores
                // run after them too, since they only replace remaining Stone and so never appear
                // in carved cells.
                Caves(c, hs);
                Ores(c);
                CavernGen.Stamp(c);
                Plants(c, hs, ts);
                Trees(c);
                VillageGen.Stamp(c);
                DungeonGen.Stamp(c);
                RuinGen.Stamp(c);
            }
            // Called after every write so that the recorded maximum sees trees and structures too.
            c.ComputeMaxY();
        }

        // Bloc de surface du terrain naturel : fonds marins, plages, désert, sommets, montagne, froid, prairie.
        internal static B Surface(int x, int z, int h, float t)
        {
            // Below SeaLevel − 2 the sea floor is patched by noise into gravel, sand or dirt.
            if (h < SeaLevel - 2)
            {
                float f = Noise(x / 19f, z / 19f, 80);
                return f > 0.35f ? B.Gravel : f > -0.3f ? B.Sand : B.Dirt;
            }
            // Beaches and deserts are checked before altitude, so e.g. h = 55 with t = 0.7 gives
            // Sand, not Stone.
            if (h <= SeaLevel + 1 || Desert(t)) return B.Sand;
            if (h >= 58) return B.Snow;
            if (h >= 50) return B.Stone;
            return Cold(t) ? B.Snow : B.Grass;
        }

        // Couches d'une colonne : socle, pierre, sous-sol et surface selon le biome, eau ou glace.
        static void Column(Chunk c, int lx, int lz, int x, int z, int h, float t)
        {
            byte[] d = c.data;
            // && binds tighter than ||: Grass and snow below 58 get Dirt underneath, high snow
            // gets Stone, and every other top repeats itself.
            B top = Surface(x, z, h, t), under = top == B.Grass || top == B.Snow && h < 58 ? B.Dirt : top == B.Snow ? B.Stone : top;
            // 3 or 4 blocks of subsurface per column.
            int depth = 3 + (int)(Rand(x, 0, z, 1) * 2f);
            // Only sand above beach level counts as desert, and it gets a sandstone band below its
            // subsurface.
            bool desert = top == B.Sand && h > SeaLevel + 1;
            d[Idx(lx, 0, lz)] = (byte)B.Bedrock;
            // Bedrock always at y = 0 and in about half the columns at y = 1; the zero-cell check
            // below keeps it.
            if (Rand(x, 1, z, 1) < 0.5f) d[Idx(lx, 1, lz)] = (byte)B.Bedrock;
            for (int y = 1; y <= h; y++)
            {
                int i = Idx(lx, y, lz);
                if (d[i] != 0) continue;
                // E.g. h = 40, depth 3, desert: Sand at 38..40, Sandstone at 34..37, Stone below.
                d[i] = (byte)(y == h ? top : y > h - depth ? under : desert && y > h - depth - 4 ? B.Sandstone : B.Stone);
            }
            // Water from just above the terrain up to SeaLevel, with Ice on top where cold; the
            // loop is empty when h ≥ SeaLevel.
            for (int y = h + 1; y <= SeaLevel; y++)
                d[Idx(lx, y, lz)] = (byte)(y == SeaLevel && Cold(t) ? B.Ice : B.Water);
        }

        // Grottes en tunnels : là où deux bruits 3D passent ensemble près de zéro. Bruit échantillonné
        // tous les 4 blocs puis interpolé. De la lave sous le niveau 10.
        static void Caves(Chunk c, int[] hs)
        {
            int maxH = 0;
            foreach (int h in hs) maxH = Math.Max(maxH, h);
            // Enough 4-block layers to cover the highest column plus the layer above that Tri
            // reads. E.g. maxH = 40 gives 12 layers, reaching y = 44.
            int ny = maxH / 4 + 2;
            float[] A = new float[5 * 5 * ny], Bn = new float[5 * 5 * ny];
            for (int gy = 0; gy < ny; gy++)
                for (int gz = 0; gz < 5; gz++)
                    for (int gx = 0; gx < 5; gx++)
                    {
                        // Lattice points are at local 0, 4, …, 16 in world coordinates, so
                        // neighbouring chunks sample identical values on their shared edge and
                        // tunnels meet.
                        float x = (c.cx * 16 + gx * 4) / 38f, y = gy * 4 / 20f, z = (c.cz * 16 + gz * 4) / 38f;
                        int i = (gy * 5 + gz) * 5 + gx;
                        A[i] = Noise3(x, y, z, 100);
                        Bn[i] = Noise3(x, y, z, 101);
                    }
            byte[] d = c.data;
            for (int lz = 0; lz < 16; lz++)
                for (int lx = 0; lx < 16; lx++)
                {
                    int h = hs[lz * 16 + lx];
                    // E.g. h = 28 is within 3 of sea level, so carving stops at 22.
                    int top = h <= SeaLevel + 3 ? h - 6 : h - 2;      // la surface et les fonds marins restent entiers
                    int gx = lx >> 2, gz = lz >> 2;
                    float fx = (lx & 3) / 4f, fz = (lz & 3) / 4f;
                    for (int y = 1; y <= top; y++)
                    {
                        int gy = y >> 2;
                        float fy = (y & 3) / 4f;
                        float a = Tri(A, gx, gy, gz, fx, fy, fz), b = Tri(Bn, gx, gy, gz, fx, fy, fz);
                        // Both noises must be near zero at once, about |a|, |b| ≤ 0.087, so the
                        // cave follows the line where their two zero surfaces cross, which forms a
                        // tube.
                        if (a * a + b * b > 0.0075f) continue;
                        int i = Idx(lx, y, lz);
                        // Bedrock and water cells are never carved.
                        if (d[i] == (byte)B.Bedrock || d[i] == (byte)B.Water) continue;
                        d[i] = (byte)(y < 10 ? B.Lava : B.Air);
                    }
                }
        }

        /// <summary>
        /// Index steps: +1 for x, +5 for z, +25 for y, matching the fill order in Caves.
        /// </summary>
        static float Tri(float[] g, int gx, int gy, int gz, float fx, float fy, float fz)
        {
            int i = (gy * 5 + gz) * 5 + gx;
            float c00 = Lerp(g[i], g[i + 1], fx), c10 = Lerp(g[i + 5], g[i + 6], fx);
            float c01 = Lerp(g[i + 25], g[i + 26], fx), c11 = Lerp(g[i + 30], g[i + 31], fx);
            return Lerp(Lerp(c00, c10, fz), Lerp(c01, c11, fz), fy);
        }

        // Filons : une marche au hasard depuis un départ tiré par tronçon, qui ne remplace que la pierre.
        // Charbon partout, fer sous 48, or sous 32, diamant sous 18 (près de la lave), poches de gravier.
        static readonly B[] OreB = { B.Coal, B.IronOre, B.GoldOre, B.DiamondOre, B.Gravel };
        /// <summary>
        /// Parallel arrays indexed like OreB: veins per chunk, highest y and walk length range.
        /// Starts run from y = 2 to OreTop + 1, and lengths from 2 to OreLen + 1.
        /// </summary>
        static readonly int[] OreN = { 22, 14, 5, 3, 5 }, OreTop = { 84, 47, 31, 17, 64 }, OreLen = { 9, 7, 6, 5, 22 };

        static void Ores(Chunk c)
        {
            for (int k = 0; k < OreB.Length; k++)
                for (int n = 0; n < OreN[k]; n++)
                {
                    // One hash per vein: bits 0-3 give x, 4-7 give z, 8 and up give y, 20 and up
                    // give the length.
                    uint r = Hash(c.cx, n, c.cz, 200 + k);
                    int x = (int)(r & 15), z = (int)(r >> 4 & 15), y = 2 + (int)((r >> 8) % (uint)(OreTop[k] - 1));
                    int len = 2 + (int)((r >> 20) % (uint)OreLen[k]);
                    for (int s = 0; s < len; s++)
                    {
                        // A walk that leaves the chunk writes nothing for those steps but keeps
                        // moving; veins never continue into a neighbour chunk.
                        if ((uint)x < 16 && (uint)z < 16 && y > 0 && y <= OreTop[k])
                        {
                            int i = Idx(x, y, z);
                            if (c.data[i] == (byte)B.Stone) c.data[i] = (byte)OreB[k];
                        }
                        // Each step moves one block along one of six directions, picked from a
                        // hash of vein, step and mixed chunk coordinates.
                        switch (Hash(n, s, c.cx * 31 + c.cz, 300 + k) % 6)
                        {
                            case 0: x++; break;
                            case 1: x--; break;
                            case 2: z++; break;
                            case 3: z--; break;
                            case 4: y++; break;
                            default: y--; break;
                        }
                    }
                }
        }

        // Herbes hautes, fleurs par taches, champignons, cactus au désert.
        static void Plants(Chunk c, int[] hs, float[] ts)
        {
            byte[] d = c.data;
            for (int lz = 0; lz < 16; lz++)
                for (int lx = 0; lx < 16; lx++)
                {
                    int h = hs[lz * 16 + lx], x = c.cx * 16 + lx, z = c.cz * 16 + lz;
                    // Skips columns without room for a three-block cactus or whose cell above the
                    // ground is occupied.
                    if (h + 4 >= VoxelWorld.H || d[Idx(lx, h + 1, lz)] != 0) continue;
                    B ground = (B)d[Idx(lx, h, lz)];
                    float r = Rand(x, 2, z, 7);
                    if (ground == B.Grass)
                    {
                        if (Noise(x / 13f, z / 13f, 90) > 0.42f && r < 0.35f)
                        {
                            // Flower species is chosen per 24×24 region, so a patch is mostly one
                            // colour.
                            uint f = Hash(Floor(x, 24), 0, Floor(z, 24), 91) % 3;
                            d[Idx(lx, h + 1, lz)] = (byte)(f == 0 ? B.Poppy : f == 1 ? B.Dandelion : B.Cornflower);
                        }
                        else if (r < 0.09f) d[Idx(lx, h + 1, lz)] = (byte)B.TallGrass;
                        else if (r < 0.093f) d[Idx(lx, h + 1, lz)] = (byte)B.Mushroom;
                    }
                    else if (ground == B.Sand && Desert(ts[lz * 16 + lx]) && h > SeaLevel + 1 && r < 0.008f
                             && lx > 0 && lx < 15 && lz > 0 && lz < 15)
                    {
                        // Cactus 1 to 3 blocks tall, never on the chunk's edge columns, at about
                        // 0.8 % of desert columns.
                        int n = 1 + (int)(Rand(x, 3, z, 7) * 3f);
                        for (int k = 1; k <= n; k++) d[Idx(lx, h + k, lz)] = (byte)B.Cactus;
                    }
                }
        }

        // Arbres : au plus un par case de 5×5, décalé au hasard ; forêts là où le bruit de forêt monte.
        static void Trees(Chunk c)
        {
            int x0 = c.cx * 16, z0 = c.cz * 16;
            // Covers 5×5 cells whose tree can land up to 2 blocks outside the chunk, because
            // leaves reach ±2 and those trees must still draw their overhang here.
            for (int gz = Floor(z0 - 2, 5); gz <= Floor(z0 + 17, 5); gz++)
                for (int gx = Floor(x0 - 2, 5); gx <= Floor(x0 + 17, 5); gx++)
                {
                    uint r = Hash(gx, 5, gz, 8);
                    int tx = gx * 5 + (int)(r % 5), tz = gz * 5 + (int)(r >> 3 & 7) % 5;
                    if (tx < x0 - 2 || tx > x0 + 17 || tz < z0 - 2 || tz > z0 + 17) continue;
                    // Forests reach a density of 0.7 against 0.06 elsewhere, halved in cold areas.
                    float dens = Fbm(tx / 160f, tz / 160f, 2, 95) > 0.12f ? 0.7f : 0.06f;
                    float t = Temperature(tx, tz);
                    if (Cold(t)) dens *= 0.5f;
                    // Bits 8-23 of the cell hash give the spawn roll; deserts and ground covered
                    // by villages get no trees.
                    if ((r >> 8 & 0xFFFF) / 65536f >= dens || Desert(t) || VillageGen.Covers(tx, tz)) continue;
                    // Height is recomputed because the tree may stand outside this chunk, where hs
                    // has no entry.
                    int h = Height(tx, tz);
                    if (h <= SeaLevel + 1 || h >= 50) continue;
                    Tree(c, tx, h + 1, tz, 4 + (int)(Rand(tx, 1, tz, 92) * 3f), B.Log, B.Leaves);
                }
        }

        // Tronc puis feuillage en deux étages (comme les arbres du décor d'intro).
        internal static void Tree(Chunk c, int tx, int y, int tz, int th, B log, B leaves)
        {
            // Leaves from th−2 to th+1 above the base: radius 2 in the lower two layers, radius 1
            // in the upper two.
            for (int k = th - 2; k <= th + 1; k++)
                for (int a = -2; a <= 2; a++)
                    for (int b = -2; b <= 2; b++)
                    {
                        int rr = k >= th ? 1 : 2;
                        if (Math.Abs(b) > rr || Math.Abs(a) > rr) continue;
                        // Corners are cut in the top three layers and in about half the cases in
                        // the lowest one; e.g. the radius-1 layers become plus shapes.
                        if (Math.Abs(b) == rr && Math.Abs(a) == rr && (k >= th - 1 || Rand(tx + b, y + k, tz + a, 93) < 0.5f)) continue;
                        // Leaves only fill Air, so they never overwrite terrain or other trees.
                        if (At(c, tx + b, y + k, tz + a) == B.Air) Put(c, tx + b, y + k, tz + a, leaves);
                    }
            // The trunk is drawn last, so logs replace leaves in the central column.
            for (int k = 0; k < th; k++) Put(c, tx, y + k, tz, log);
        }

        // Table de butin d'un coffre posé par la génération à cette case, sinon null.
        public static string ChestTable(Vector3Int cell)
        {
            // Dimension 1 asks EtherGen; otherwise the first non-null among village, dungeon and
            // ruin tables.
            if (Dimension == 1) return EtherGen.ChestTable(cell);
            return VillageGen.ChestTable(cell) ?? DungeonGen.ChestTable(cell) ?? RuinGen.ChestTable(cell);
        }
    }

    // Fiches de structures par case de grille, gardées pour la graine courante. Plusieurs fils de
    // génération y lisent : la fiche est faite hors du verrou, la première rangée gagne.
    class GenCache<T> where T : class
    {
        /// <summary>
        /// Key built from the cell's gx and gz.
        /// </summary>
        readonly Dictionary<long, T> map = new Dictionary<long, T>();
        /// <summary>
        /// Seed the stored records belong to.
        /// </summary>
        int seed;

        public T Get(int gx, int gz, Func<int, int, T> make)
        {
            // gz is cast to uint so its sign does not spread into the high bits: gz = −1 gives
            // 0xFFFFFFFF and leaves gx's half intact.
            long k = ((long)gx << 32) ^ (uint)gz;
            int s = WorldGen.Seed;
            T v;
            lock (map)
            {
                // A changed Seed clears every stored record before lookup.
                if (seed != s) { map.Clear(); seed = s; }
                if (map.TryGetValue(k, out v)) return v;
            }
            // make runs outside the lock so slow generation does not block other threads; two
            // threads may build the same cell.
            T made = make(gx, gz);
            lock (map)
            {
                // If Seed changed during make, the record is returned but not stored.
                if (seed != s) return made;
                // A record stored by another thread meanwhile wins over the one just made.
                if (map.TryGetValue(k, out v)) return v;
                map[k] = made;
            }
            return made;
        }
    }
}
