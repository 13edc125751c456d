using System;
using System.Collections.Generic;
using UnityEngine;

namespace RalnoLin
{
    // Une ruine en surface : un coffre de butin et la place de la statue du gardien, près du coffre.
    public class Ruin
    {
        public int id, cx, cz, gy, kind;     // gy : niveau du sol ; kind 0 tour écroulée, 1 colonnade de marbre, 2 maison éventrée
        public Vector3Int chest;
        public Vector3 guard;                // où se dresse le gardien (Mob.dungeonId = id)
    }

    // Ruines sur une grille de 208 blocs, chacune dans sa case, loin des villages et des donjons.
    // Les zones gardées à une génération d'avant la 5 n'en reçoivent pas.
    public static class RuinGen
    {
        const int Cell = 208, Margin = 24;
        static readonly GenCache<Ruin> cache = new GenCache<Ruin>();

        // La ruine de la case (gx, gz) de la grille, ou null.
        public static Ruin Get(int gx, int gz)
        {
            Ruin r = cache.Get(gx, gz, Make);
            return r != null && WorldGen.GenAt(r.cx, r.cz) >= WorldGen.StructGen ? r : null;
        }

        // Les ruines à moins de r blocs.
        public static List<Ruin> Near(float x, float z, float r) { return WorldGen.Near(x, z, r, Cell, Get, u => new Vector2(u.cx, u.cz)); }

        internal static string ChestTable(Vector3Int p)
        {
            Ruin r = Get(WorldGen.Floor(p.x, Cell), WorldGen.Floor(p.z, Cell));
            return r != null && r.chest == p ? "ruin" : null;
        }

        static Ruin Make(int gx, int gz)
        {
            if (WorldGen.Rand(gx, 0, gz, 700) > 0.55f) return null;
            System.Random rnd = WorldGen.Rnd(gx, gz, 701);
            int kind = rnd.Next(3);
            for (int t = 0; t < 5; t++)
            {
                int x = gx * Cell + Margin + rnd.Next(Cell - 2 * Margin), z = gz * Cell + Margin + rnd.Next(Cell - 2 * Margin);
                int h = WorldGen.Height(x, z);
                if (h <= WorldGen.SeaLevel + 1 || h >= 56 || !Even(x, z, h)) continue;
                if (VillageGen.Near(x, z, 70).Count > 0 || DungeonGen.Near(x, z, 60).Count > 0) continue;
                var r = new Ruin { id = (1 << 30) | (gx & 0x7FFF) << 15 | (gz & 0x7FFF), cx = x, cz = z, gy = h, kind = kind };
                int cx = kind == 2 ? 2 : kind == 1 ? 0 : 1, cz = kind == 1 ? 0 : 1, gxo = kind == 1 ? -2 : -1, gzo = kind == 1 ? 0 : -1;
                r.chest = new Vector3Int(x + cx, h + 1, z + cz);
                r.guard = new Vector3(x + gxo + 0.5f, h + 1.02f, z + gzo + 0.5f);
                return r;
            }
            return null;
        }

        static bool Even(int x, int z, int h)
        {
            for (int k = 0; k < 4; k++)
                if (Math.Abs(WorldGen.Height(x + (k < 2 ? -4 : 4), z + (k % 2 == 0 ? -4 : 4)) - h) > 3) return false;
            return true;
        }

        internal static void Stamp(Chunk c)
        {
            for (int gz = WorldGen.Floor(c.cz * 16, Cell); gz <= WorldGen.Floor(c.cz * 16 + 15, Cell); gz++)
                for (int gx = WorldGen.Floor(c.cx * 16, Cell); gx <= WorldGen.Floor(c.cx * 16 + 15, Cell); gx++)
                {
                    Ruin r = Get(gx, gz);
                    if (r != null && WorldGen.Crosses(c, r.cx - 6, r.cz - 6, r.cx + 6, r.cz + 6)) Build(c, r);
                }
        }

        static B Worn(int x, int y, int z, B b)
        {
            float q = WorldGen.Rand(x, y, z, 702);
            return q < 0.3f ? B.MossyCobble : q < 0.4f ? B.Cobble : b;
        }

        static void Build(Chunk c, Ruin r)
        {
            int g = r.gy;
            // sol remis à niveau, arbres et bosses dégagés
            for (int dz = -6; dz <= 6; dz++)
                for (int dx = -6; dx <= 6; dx++)
                {
                    int x = r.cx + dx, z = r.cz + dz, h = WorldGen.Height(x, z);
                    if (!WorldGen.Crosses(c, x, z, x, z)) continue;
                    for (int y = Math.Min(h, g - 3); y < g; y++) if (WorldGen.At(c, x, y, z) == B.Air) WorldGen.Put(c, x, y, z, B.Dirt);
                    WorldGen.Put(c, x, g, z, WorldGen.Surface(x, z, g, WorldGen.Temperature(x, z)));
                    for (int y = g + 1; y <= g + 14; y++) WorldGen.Put(c, x, y, z, B.Air);
                }
            for (int dz = -5; dz <= 5; dz++)
                for (int dx = -5; dx <= 5; dx++)
                {
                    int x = r.cx + dx, z = r.cz + dz;
                    if (!WorldGen.Crosses(c, x, z, x, z)) continue;
                    float q = WorldGen.Rand(x, g, z, 703);
                    int ax = Math.Abs(dx), az = Math.Abs(dz);
                    if (r.kind == 0)
                    {
                        // tour carrée de 7 × 7, murs écroulés à des hauteurs diverses, une porte au sud
                        if (ax <= 3 && az <= 3) WorldGen.Put(c, x, g, z, Worn(x, g, z, B.StoneBrick));
                        if ((ax == 3 || az == 3) && ax <= 3 && az <= 3 && !(dz == -3 && dx == 0))
                            for (int y = g + 1; y <= g + 3 + (int)(q * 8f); y++) WorldGen.Put(c, x, y, z, Worn(x, y, z, B.StoneBrick));
                        else if (ax >= 4 && q < 0.12f) WorldGen.Put(c, x, g + 1, z, B.MossyCobble);     // éboulis
                    }
                    else if (r.kind == 1)
                    {
                        // colonnade de marbre : dallage, deux rangées de colonnes, linteaux sur les colonnes entières
                        if (ax <= 4 && az <= 3) WorldGen.Put(c, x, g, z, (dx + dz & 1) == 0 ? B.Marble : B.SmoothStone);
                        if (az == 3 && ax <= 4 && (dx & 1) == 0)
                        {
                            int top = Full(r, dx, dz) ? g + 5 : g + 1 + (int)(q * 3f);
                            for (int y = g + 1; y <= top; y++) WorldGen.Put(c, x, y, z, B.Marble);
                        }
                        if (az == 3 && ax <= 4 && Full(r, dx - (dx & 1), dz) && Full(r, dx + (dx & 1), dz))
                            WorldGen.Put(c, x, g + 6, z, B.SmoothStone);
                    }
                    else
                    {
                        // maison éventrée : murs de pavés et de planches de 1 à 3 blocs, plancher troué, sans toit
                        if (ax <= 3 && dz >= -2 && dz <= 3)
                        {
                            bool wall = ax == 3 || dz == -2 || dz == 3;
                            if (!wall && q < 0.7f) WorldGen.Put(c, x, g, z, B.Planks);
                            if (wall && !(dz == -2 && ax <= 0))
                                for (int y = g + 1; y <= g + 1 + (int)(q * 3f); y++) WorldGen.Put(c, x, y, z, y == g + 1 ? Worn(x, y, z, B.Cobble) : B.Planks);
                        }
                    }
                }
            WorldGen.Put(c, r.chest.x, r.chest.y, r.chest.z, B.Chest);
        }

        // Colonne restée entière (porte un linteau).
        static bool Full(Ruin r, int dx, int dz) { return WorldGen.Rand(r.cx + dx, r.gy, r.cz + dz, 704) < 0.5f; }
    }
}
