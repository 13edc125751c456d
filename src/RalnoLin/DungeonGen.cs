/*
 * Generates underground dungeons on a 176-block grid, with at most one per grid cell, and writes
 * them into chunks. Make, reached through the GenCache in Get, tries up to six entrance spots and
 * keeps the first whose room stays buried and lies away from villages. Plan then records the ramp
 * columns, cairn, chests, torches and bounding box on the Dungeon. Stamp finds the grid cells a
 * chunk overlaps, and Build writes only the blocks inside that chunk, so a dungeon spanning
 * several chunks is drawn one piece at a time. ChestTable lets chest storage ask which loot table
 * a generated chest gets.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace RalnoLin
{
    // Donjons sur une grille de 176 blocs, chacun tout entier dans sa case : un cairn de deux piliers
    // de pavés surmontés de torches, une rampe d'escaliers de 2 blocs de large qui descend vers une
    // salle de pierre avec ses coffres. Un sur quatre est le repaire du Roi Zombie (quatre piliers).
    public static class DungeonGen
    {
        /// <summary>
        /// Entrances are drawn 48 to 127 blocks into the cell on each axis.
        /// </summary>
        const int Cell = 176, Margin = 48;
        static readonly GenCache<Dungeon> cache = new GenCache<Dungeon>();

        internal static Dungeon Get(int gx, int gz) { return cache.Get(gx, gz, Make); }

        // Les donjons dont la salle est à moins de r blocs.
        public static List<Dungeon> Near(float x, float z, float r) { return WorldGen.Near(x, z, r, Cell, Get, At); }

        // Le plus proche dans les cases à moins de `cells` cases de la position.
        public static Dungeon Nearest(float x, float z, int cells) { return WorldGen.Nearest(x, z, cells, Cell, Get, At); }
        internal static Vector2 At(Dungeon d) { return new Vector2(d.cx, d.cz); }

        /// <summary>
        /// Puts x in the high 32 bits and z, as unsigned, in the low 32. For example, (1, -1) packs
        /// to 0x00000001FFFFFFFF, and Build unpacks it with a shift and a cast through uint.
        /// </summary>
        internal static long Key(int x, int z) { return ((long)x << 32) | (uint)z; }

        internal static string ChestTable(Vector3Int p)
        {
            Dungeon d = Get(WorldGen.Floor(p.x, Cell), WorldGen.Floor(p.z, Cell));
            // Returns null when the cell has no dungeon or the position is not one of its chests;
            // chests and chestTables share indices.
            int i = d != null ? d.chests.IndexOf(p) : -1;
            return i >= 0 ? d.chestTables[i] : null;
        }

        static Dungeon Make(int gx, int gz)
        {
            if (WorldGen.Rand(gx, 0, gz, 600) > 0.7f) return null;
            System.Random rnd = WorldGen.Rnd(gx, gz, 601);
            // The masked grid coordinates plus one make the id at least 1.
            var d = new Dungeon { id = ((gx & 0x7FFF) << 15 | (gz & 0x7FFF)) + 1, boss = rnd.NextDouble() < 0.25 };
            // The boss room spans 15 blocks, and the others span 9 or 11.
            d.half = d.boss ? 7 : 4 + rnd.Next(2);
            d.height = d.boss ? 6 : 4;
            for (int t = 0; t < 6; t++)
            {
                int ex = gx * Cell + Margin + rnd.Next(Cell - 2 * Margin), ez = gz * Cell + Margin + rnd.Next(Cell - 2 * Margin);
                int dir = rnd.Next(4), h0 = WorldGen.Height(ex, ez);
                // floorY draws from rnd before the height check. Each rejected attempt therefore
                // still uses the same draws, which keeps later attempts deterministic.
                int floorY = Math.Max(12, h0 - 13 - rnd.Next(4));
                if (h0 <= WorldGen.SeaLevel + 2 || h0 > 62) continue;
                // Example: h0 40, floorY 26 and half 4 give reach 19. That is 14 steps, the door
                // at i = 15 on the room wall, and the centre 4 further on.
                int reach = h0 - floorY + 1 + d.half;
                int cx = ex + Blocks.SideDx[dir] * reach, cz = ez + Blocks.SideDz[dir] * reach;
                // The ground must stand at least three blocks above the ceiling, which Build
                // places at floorY + height + 1.
                if (!Buried(cx, cz, d.half, floorY + d.height + 3) || VillageGen.Near((ex + cx) / 2, (ez + cz) / 2, 110).Count > 0) continue;
                d.cx = cx; d.cz = cz; d.floorY = floorY; d.dir = dir;
                d.entrance = new Vector3Int(ex, h0, ez);
                Plan(d);
                return d;
            }
            return null;
        }

        // La salle reste sous terre : le sol au-dessus de ses coins et de son centre est plus haut que `top`.
        static bool Buried(int cx, int cz, int half, int top)
        {
            for (int k = 0; k < 5; k++)
            {
                // Point k = 0 is the centre; k = 1..4 are the corners (-h,-h), (-h,+h), (+h,-h)
                // and (+h,+h).
                int x = cx + (k == 0 ? 0 : k < 3 ? -half : half), z = cz + (k == 0 ? 0 : k % 2 == 1 ? -half : half);
                if (WorldGen.Height(x, z) < top) return false;
            }
            return true;
        }

        // Rampe, cairn, coffres, torches et bornes de la fiche.
        static void Plan(Dungeon d)
        {
            // (fx, fz) points down the ramp, and (px, pz) is the next side index, which sets the
            // second lane and the room's v axis.
            int fx = Blocks.SideDx[d.dir], fz = Blocks.SideDz[d.dir], px = Blocks.SideDx[(d.dir + 1) & 3], pz = Blocks.SideDz[(d.dir + 1) & 3];
            int ex = d.entrance.x, ez = d.entrance.z, steps = d.entrance.y - d.floorY;
            d.minX = d.maxX = d.cx; d.minZ = d.maxZ = d.cz;
            for (int i = 0; i <= steps + 1; i++)
                for (int lane = 0; lane < 2; lane++)
                {
                    int x = ex + fx * i + px * lane, z = ez + fz * i + pz * lane;
                    // The floor drops one block per step and is clamped at floorY, so i = steps
                    // and i = steps + 1 both lie at room level.
                    d.tunnel[Key(x, z)] = Math.Max(d.entrance.y - i, d.floorY);
                    Extend(d, x, z);
                }
            d.doorX = ex + fx * (steps + 1); d.doorZ = ez + fz * (steps + 1);
            // The pillars sit just outside the two lanes, at offsets -1 and +2. Y is the surface +
            // 3, so cobble fills +1 and +2 and the torch crowns them.
            d.leftX = ex - px; d.leftZ = ez - pz; d.leftY = WorldGen.Height(d.leftX, d.leftZ) + 3;
            d.rightX = ex + 2 * px; d.rightZ = ez + 2 * pz; d.rightY = WorldGen.Height(d.rightX, d.rightZ) + 3;
            Extend(d, d.leftX, d.leftZ); Extend(d, d.rightX, d.rightZ);
            // Both room corners go into the box so Stamp also reaches chunks that only the room
            // overlaps.
            Extend(d, d.cx - d.half, d.cz - d.half); Extend(d, d.cx + d.half, d.cz + d.half);
            // b = half - 1 is the last row inside the walls, where chests and torches stand.
            int b = d.half - 1;
            if (d.boss)
            {
                Chest(d, b, 1, "boss");
                Chest(d, 1, -b, "dungeon");
                Chest(d, 1, b, "dungeon");
            }
            else
            {
                Chest(d, b, -2, "dungeon");
                Chest(d, b, 2, "dungeon");
                // Seeded by position, so this third chest is the same every time the dungeon is
                // regenerated.
                if (WorldGen.Rand(d.cx, d.floorY, d.cz, 603) < 0.5f) Chest(d, 1, -b, "dungeon");
            }
            for (int k = 0; k < 4; k++) d.torches.Add(Local(d, k < 2 ? -b : b, k % 2 == 0 ? -b : b, 1));
        }

        static void Extend(Dungeon d, int x, int z)
        {
            d.minX = Math.Min(d.minX, x); d.maxX = Math.Max(d.maxX, x);
            d.minZ = Math.Min(d.minZ, z); d.maxZ = Math.Max(d.maxZ, z);
        }

        // Case de la salle en repère local : u vers le fond (sens de la rampe), v sur le côté.
        static Vector3Int Local(Dungeon d, int u, int v, int dy)
        {
            int p = (d.dir + 1) & 3;
            return new Vector3Int(d.cx + Blocks.SideDx[d.dir] * u + Blocks.SideDx[p] * v, d.floorY + dy,
                                  d.cz + Blocks.SideDz[d.dir] * u + Blocks.SideDz[p] * v);
        }

        static void Chest(Dungeon d, int u, int v, string table)
        {
            d.chests.Add(Local(d, u, v, 1));
            d.chestTables.Add(table);
        }

        static B Stone(int x, int y, int z)
        {
            float r = WorldGen.Rand(x, y, z, 602);
            // Rolls below 0.25 give mossy cobble, those below 0.4 give cobble, and the rest give
            // stone brick.
            return r < 0.25f ? B.MossyCobble : r < 0.4f ? B.Cobble : B.StoneBrick;
        }

        internal static void Stamp(Chunk c)
        {
            // Flooring the first and last block of the 16-block chunk yields the one or two grid
            // cells it touches on each axis.
            for (int gz = WorldGen.Floor(c.cz * 16, Cell); gz <= WorldGen.Floor(c.cz * 16 + 15, Cell); gz++)
                for (int gx = WorldGen.Floor(c.cx * 16, Cell); gx <= WorldGen.Floor(c.cx * 16 + 15, Cell); gx++)
                {
                    Dungeon d = Get(gx, gz);
                    if (d != null && WorldGen.Crosses(c, d.minX, d.minZ, d.maxX, d.maxZ)) Build(c, d);
                }
        }

        static void Build(Chunk c, Dungeon d)
        {
            int top = d.floorY + d.height + 1;
            for (int u = -d.half; u <= d.half; u++)
                for (int v = -d.half; v <= d.half; v++)
                {
                    Vector3Int p = Local(d, u, v, 0);
                    if (!WorldGen.Crosses(c, p.x, p.z, p.x, p.z)) continue;
                    // The walls lie on the room's edge. The boss room also gets four inner pillars
                    // at |u| = |v| = 3, and everything else between floor and ceiling becomes air.
                    bool wall = Math.Abs(u) == d.half || Math.Abs(v) == d.half || (d.boss && Math.Abs(u) == 3 && Math.Abs(v) == 3);
                    for (int y = d.floorY; y <= top; y++)
                        WorldGen.Put(c, p.x, y, p.z, wall || y == d.floorY || y == top ? Stone(p.x, y, p.z) : B.Air);
                }
            // la rampe : une marche d'escalier par bloc de descente, de l'air au-dessus, la porte de la salle
            int steps = d.entrance.y - d.floorY;
            B stair = Blocks.Stairs(2, (d.dir + 2) & 3);
            foreach (KeyValuePair<long, int> t in d.tunnel)
            {
                int x = (int)(t.Key >> 32), z = (int)(uint)t.Key, fy = t.Value;
                if (!WorldGen.Crosses(c, x, z, x, z)) continue;
                // i is the distance down the ramp from the entrance. Only 1..steps get a stair; i
                // = 0 and the floor-level columns stay flat.
                int i = (x - d.entrance.x) * Blocks.SideDx[d.dir] + (z - d.entrance.z) * Blocks.SideDz[d.dir];
                bool step = i >= 1 && i <= steps;
                WorldGen.Put(c, x, fy, z, Stone(x, fy, z));
                if (step) WorldGen.Put(c, x, fy + 1, z, stair);
                for (int y = fy + (step ? 2 : 1); y <= fy + 4; y++) WorldGen.Put(c, x, y, z, B.Air);
            }
            // le cairn
            for (int k = 0; k < 2; k++)
            {
                int x = k == 0 ? d.leftX : d.rightX, y = k == 0 ? d.leftY : d.rightY, z = k == 0 ? d.leftZ : d.rightZ;
                WorldGen.Put(c, x, y - 2, z, B.Cobble);
                WorldGen.Put(c, x, y - 1, z, B.Cobble);
                WorldGen.Put(c, x, y, z, B.Torch);
            }
            // Chests and torches go last so that they overwrite the air carved above.
            foreach (Vector3Int p in d.chests) WorldGen.Put(c, p.x, p.y, p.z, B.Chest);
            foreach (Vector3Int p in d.torches) WorldGen.Put(c, p.x, p.y, p.z, B.Torch);
        }
    }
}
