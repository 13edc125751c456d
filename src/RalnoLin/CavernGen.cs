/*
 * Carves large ellipsoid caverns deep underground: each cell of a 144-block grid may hold one
 * cavern, built by Make from seeded random values and kept in a cache. Get re-checks the zone's
 * generation on every call, so a cached cavern can still be hidden. Stamp runs per chunk, finds
 * the grid cells the chunk overlaps and hands each cavern whose padded footprint reaches the chunk
 * to Carve, which fills the chunk's columns with air, lake liquid and stone columns, then adds
 * crystals and mushrooms.
 */
using System;
using UnityEngine;

namespace RalnoLin
{
    // Grandes cavernes en ellipse, loin sous la surface, sur une grille de 144 blocs : un lac au fond
    // (de lave quand il descend sous le niveau 10), des cristaux lumineux au plafond, des colonnes de
    // pierre et des champignons. Les zones gardées à une génération d'avant la 5 n'en reçoivent pas.
    public static class CavernGen
    {
        /// <summary>
        /// Margin keeps the centre at least 32 blocks inside its cell: rnd.Next(80) puts it at
        /// offsets 32 to 111.
        /// </summary>
        const int Cell = 144, Margin = 32;

        class Cavern
        {
            public int x, y, z, a, b, c, fluid;     // centre, demi-axes (x, z, hauteur), dernier niveau du lac
            public bool lava;
            public Vector2Int[] columns;
        }

        static readonly GenCache<Cavern> cache = new GenCache<Cavern>();

        static Cavern Get(int gx, int gz)
        {
            Cavern k = cache.Get(gx, gz, Make);
            // The cache stores the cavern whatever the generation; the generation test runs on
            // each lookup.
            return k != null && WorldGen.GenAt(k.x, k.z) >= WorldGen.StructGen ? k : null;
        }

        // La caverne de la case (gx, gz) : un point d'air en son centre et son demi-grand axe.
        public static bool Info(int gx, int gz, out Vector3Int place, out float size)
        {
            Cavern k = Get(gx, gz);
            place = k != null ? new Vector3Int(k.x, k.y, k.z) : Vector3Int.zero;
            size = k != null ? k.a : 0f;
            return k != null;
        }

        static Cavern Make(int gx, int gz)
        {
            // A cell whose roll is above 0.45 gets no cavern.
            if (WorldGen.Rand(gx, 0, gz, 710) > 0.45f) return null;
            System.Random rnd = WorldGen.Rnd(gx, gz, 711);
            var k = new Cavern { a = 14 + rnd.Next(11), b = 10 + rnd.Next(9), c = 6 + rnd.Next(4) };
            k.x = gx * Cell + Margin + rnd.Next(Cell - 2 * Margin);
            k.z = gz * Cell + Margin + rnd.Next(Cell - 2 * Margin);
            // The lowest surface height among the centre and the four axis tips is used, so the
            // roof clears the lowest ground above the ellipse.
            int low = WorldGen.Height(k.x, k.z);
            for (int i = 0; i < 4; i++)
                low = Math.Min(low, WorldGen.Height(k.x + (i == 0 ? k.a : i == 1 ? -k.a : 0), k.z + (i == 2 ? k.b : i == 3 ? -k.b : 0)));
            // Keeps the roof (y + c) at least 9 below that low point: with low 40 and c 7, y is at
            // most 24.
            k.y = Math.Min(12 + rnd.Next(16), low - 9 - k.c);
            // Caverns too close to the world bottom are dropped.
            if (k.y - k.c < 3) return null;
            // The lake fills the lowest part: y 20, c 8 gives ceil(14.4) + 1 = 16.
            k.fluid = (int)Math.Ceiling(k.y - 0.7f * k.c) + 1;
            k.lava = k.fluid < 10;
            k.columns = new Vector2Int[2 + rnd.Next(4)];
            for (int i = 0; i < k.columns.Length; i++)
            {
                // Factor f of 0.35 to 0.75 keeps each column well inside the ellipse.
                double ang = rnd.NextDouble() * Math.PI * 2, f = 0.35 + rnd.NextDouble() * 0.4;
                k.columns[i] = new Vector2Int(k.x + (int)Math.Round(Math.Cos(ang) * k.a * f), k.z + (int)Math.Round(Math.Sin(ang) * k.b * f));
            }
            return k;
        }

        internal static void Stamp(Chunk ch)
        {
            // A chunk's 16 blocks span one grid cell, or two at a cell boundary.
            for (int gz = WorldGen.Floor(ch.cz * 16, Cell); gz <= WorldGen.Floor(ch.cz * 16 + 15, Cell); gz++)
                for (int gx = WorldGen.Floor(ch.cx * 16, Cell); gx <= WorldGen.Floor(ch.cx * 16 + 15, Cell); gx++)
                {
                    Cavern k = Get(gx, gz);
                    if (k != null && WorldGen.Crosses(ch, k.x - k.a - 4, k.z - k.b - 4, k.x + k.a + 4, k.z + k.b + 4)) Carve(ch, k);
                }
        }

        static void Carve(Chunk ch, Cavern k)
        {
            byte[] d = ch.data;
            for (int lz = 0; lz < 16; lz++)
                for (int lx = 0; lx < 16; lx++)
                {
                    int x = ch.cx * 16 + lx, z = ch.cz * 16 + lz;
                    float nx = (x - k.x) / (float)k.a, nz = (z - k.z) / (float)k.b;
                    // Noise scales q, so the cavern's edge wobbles instead of being a smooth
                    // ellipse.
                    float q = (nx * nx + nz * nz) * (1f + 0.2f * WorldGen.Noise(x / 9f, z / 9f, 712));
                    if (q >= 1f) continue;
                    float hh = k.c * Mathf.Sqrt(1f - q);
                    // The floor sinks only 0.7 of the local half-height, so it is flatter than the
                    // roof; Max(1) leaves y = 0 untouched.
                    int bottom = Math.Max(1, Mathf.CeilToInt(k.y - hh * 0.7f)), top = (int)(k.y + hh);
                    bool column = false;
                    // Distance squared at most 2 covers a full 3 × 3 square around each column
                    // point.
                    foreach (Vector2Int p in k.columns) column |= (x - p.x) * (x - p.x) + (z - p.y) * (z - p.y) <= 2;
                    for (int y = bottom; y <= top; y++)
                        d[WorldGen.Idx(lx, y, lz)] = (byte)(column ? B.Stone : y > k.fluid ? B.Air : k.lava ? B.Lava : B.Water);
                    if (column) continue;
                    int ceil = WorldGen.Idx(lx, top + 1, lz), floor = WorldGen.Idx(lx, bottom - 1, lz);
                    // The crystal replaces the ceiling block only when that block is not 0, water
                    // or lava.
                    if (WorldGen.Rand(x, top, z, 713) < 0.05f && d[ceil] != 0 && d[ceil] != (byte)B.Water && d[ceil] != (byte)B.Lava)
                        d[ceil] = (byte)B.GlowCrystal;
                    // Mushrooms grow only on a dry floor above the lake, placed in the bottom air
                    // cell itself.
                    if (bottom > k.fluid && WorldGen.Rand(x, bottom, z, 714) < 0.05f && d[floor] != 0 && d[floor] != (byte)B.Lava)
                        d[WorldGen.Idx(lx, bottom, lz)] = (byte)B.Mushroom;
                }
        }
    }
}
