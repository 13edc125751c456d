/*
 * Places villages on a 400-block grid and writes them into chunks. Make rolls whether a cell gets
 * a village and lays out a plan around the origin with Layout. It then tries up to eight random
 * centers until Flat accepts the ground, shifts the houses and field to that center, and records
 * where loot chests will go. Results are cached per cell, so Stamp can ask for them from any
 * chunk; it picks the villages whose flattened area reaches the chunk, and Build writes ground,
 * well, paths, houses, roofs and field. Every random choice comes from cell-seeded generators or
 * position hashes, so each chunk redraws its share of a village the same way.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace RalnoLin
{
    // Un village : puits couvert au centre (cx, cz), maisons dont la porte regarde le puits, chemins de
    // gravier, torches, souvent un champ à l'écart.
    public class Village
    {
        /// <summary>
        /// The footprint spans x0..x0+w-1 by z0..z0+d-1, relative to the well until Make adds the
        /// center.
        /// </summary>
        public class House
        {
            public int type, x0, z0, w, d;   // type 0 chaumière, 1 grande maison, 2 forge, 3 grenier
            public int door;                 // côté de la porte : 0 +Z, 1 +X, 2 -Z, 3 -X
        }

        /// <summary>
        /// r is set by Layout before a center exists; it covers every house and the fenced field,
        /// plus 3 blocks.
        /// </summary>
        public int cx, cz, vh, biome, r;     // vh : niveau du sol ; biome 0 prairie, 1 désert, 2 neige ; r : rayon aplani
        public bool abandoned, hasFarm;
        public Vector2Int farm;              // coin (x, z) du champ de 9 × 7
        public readonly List<House> houses = new List<House>();
        /// <summary>
        /// World positions of chests. Make fills them from the same Furniture and Corners results
        /// that House later places, so ChestTable matches the placed chests.
        /// </summary>
        public readonly List<Vector3Int> chests = new List<Vector3Int>();

        public Vector3 Center => new Vector3(cx + 0.5f, vh + 1.02f, cz + 0.5f);
    }

    // Villages sur une grille de 400 blocs : au plus un par case, sur un terrain plat.
    public static class VillageGen
    {
        const int Cell = 400;
        static readonly GenCache<Village> cache = new GenCache<Village>();
        /// <summary>
        /// Base width and depth per house type; Layout adds 0 or 1 to the width.
        /// </summary>
        static readonly int[] TypeW = { 5, 7, 6, 6 }, TypeD = { 5, 6, 6, 5 };

        // Le village de la case (gx, gz) de la grille, ou null.
        public static Village Get(int gx, int gz) { return cache.Get(gx, gz, Make); }

        // Les villages dont le centre est à moins de r blocs.
        public static List<Village> Near(float x, float z, float r) { return WorldGen.Near(x, z, r, Cell, Get, At); }

        // Le plus proche dans les cases à moins de `cells` cases de la position.
        public static Village Nearest(float x, float z, int cells) { return WorldGen.Nearest(x, z, cells, Cell, Get, At); }
        static Vector2 At(Village v) { return new Vector2(v.cx, v.cz); }

        // La colonne (x, z) est dans un village ou à sa lisière (pas d'arbre qui déborderait dessus).
        internal static bool Covers(int x, int z)
        {
            Village v = Get(WorldGen.Floor(x, Cell), WorldGen.Floor(z, Cell));
            // Only the village of the point's own cell is checked, with a 9-block border past r.
            // For r = 30, a column 38 blocks from the center is covered and one 40 blocks away is
            // not.
            return v != null && (x - v.cx) * (x - v.cx) + (z - v.cz) * (z - v.cz) <= (v.r + 9) * (v.r + 9);
        }

        internal static string ChestTable(Vector3Int p)
        {
            Village v = Get(WorldGen.Floor(p.x, Cell), WorldGen.Floor(p.z, Cell));
            return v != null && v.chests.Contains(p) ? "village" : null;
        }

        static Village Make(int gx, int gz)
        {
            // Cells whose hash is above 0.85 get no village; the others can still get none if all
            // eight center tries fail.
            if (WorldGen.Rand(gx, 0, gz, 500) > 0.85f) return null;
            System.Random rnd = WorldGen.Rnd(gx, gz, 501);
            // The order of draws from rnd fixes every later choice, so reordering them changes
            // every village.
            var v = new Village { abandoned = rnd.NextDouble() < 0.2 };
            Layout(v, rnd);
            for (int t = 0; t < 8; t++)
            {
                // Centers stay 60 blocks inside the cell: for gx = 0, x falls in 60..339.
                int x = gx * Cell + 60 + rnd.Next(Cell - 120), z = gz * Cell + 60 + rnd.Next(Cell - 120);
                if (!Flat(x, z, v.r, out v.vh)) continue;
                v.cx = x; v.cz = z;
                float temp = WorldGen.Temperature(x, z);
                v.biome = WorldGen.Desert(temp) ? 1 : WorldGen.Cold(temp) ? 2 : 0;
                // Shifted even when there is no field; the value is only read when hasFarm is set.
                v.farm = new Vector2Int(v.farm.x + x, v.farm.y + z);
                foreach (Village.House h in v.houses)
                {
                    h.x0 += x; h.z0 += z;
                    // Furniture hashes the house's shifted corner, so it must run after the shift
                    // to agree with the call in House.
                    B[] f = Furniture(v, h);
                    Vector2Int[] spots = Corners(h);
                    for (int i = 0; i < 4; i++)
                        if (f[i] == B.Chest) v.chests.Add(new Vector3Int(spots[i].x, v.vh + 1, spots[i].y));
                }
                return v;
            }
            return null;
        }

        // Plan autour du puits (0, 0) : 5 à 8 maisons en couronne, le champ entre deux d'entre elles.
        static void Layout(Village v, System.Random rnd)
        {
            // Five to eight houses are tried; a house that finds no free spot is dropped.
            int n = 5 + rnd.Next(4);
            double a0 = rnd.NextDouble() * Math.PI * 2;
            for (int i = 0; i < n; i++)
            {
                // Out of 100 rolls: 40 cottages, 25 large houses, 15 forges and 20 granaries.
                int roll = rnd.Next(100), type = roll < 40 ? 0 : roll < 65 ? 1 : roll < 80 ? 2 : 3;
                int w = TypeW[type] + rnd.Next(2), d = TypeD[type];
                // Houses are evenly spaced around the well, each jittered by up to 0.15 radians.
                double a = a0 + i * Math.PI * 2 / n + (rnd.NextDouble() - 0.5) * 0.3;
                double ux = Math.Cos(a), uz = Math.Sin(a);
                for (int dist = 12; dist <= 28; dist += 2)
                {
                    // Each candidate is centered on the point dist blocks out. The door faces the
                    // well along the dominant axis, so a house east of it (ux > 0) gets door 3, on
                    // its -X side.
                    var h = new Village.House
                    {
                        type = type, w = w, d = d,
                        x0 = (int)Math.Round(ux * dist) - w / 2, z0 = (int)Math.Round(uz * dist) - d / 2,
                        door = Math.Abs(ux) > Math.Abs(uz) ? (ux > 0 ? 3 : 1) : (uz > 0 ? 2 : 0)
                    };
                    // The tested rectangle is the footprint grown by 3 blocks on every side; the
                    // first distance from 12 outward that fits wins.
                    if (Free(v, h.x0 - 3, h.z0 - 3, h.x0 + w + 2, h.z0 + d + 2)) { v.houses.Add(h); break; }
                }
            }
            // Four times in five, a field is sought midway between neighboring houses, 22 to 32
            // blocks out, and the first free spot is kept.
            if (rnd.NextDouble() < 0.8)
                for (int i = 0; i < n && !v.hasFarm; i++)
                {
                    double a = a0 + (i + 0.5) * Math.PI * 2 / n;
                    for (int dist = 22; dist <= 32 && !v.hasFarm; dist += 2)
                    {
                        // The offsets of 4 and 3 center the 9 × 7 field on the chosen point.
                        int fx = (int)Math.Round(Math.Cos(a) * dist) - 4, fz = (int)Math.Round(Math.Sin(a) * dist) - 3;
                        // The checked rectangle covers the fence ring, one block out, plus one
                        // more block.
                        if (Free(v, fx - 2, fz - 2, fx + 10, fz + 8)) { v.hasFarm = true; v.farm = new Vector2Int(fx, fz); }
                    }
                }
            int r = 12;
            // Takes the reach of each house and of the fenced field. For example, a house at x0 =
            // 20, z0 = -3, w = 6, d = 5 reaches ceil(sqrt(25² + 3²)) = 26, giving r = 29 if
            // nothing reaches farther.
            foreach (Village.House h in v.houses) r = Math.Max(r, Reach(h.x0, h.z0, h.x0 + h.w - 1, h.z0 + h.d - 1));
            if (v.hasFarm) r = Math.Max(r, Reach(v.farm.x - 1, v.farm.y - 1, v.farm.x + 9, v.farm.y + 7));
            v.r = r + 3;
        }

        static int Reach(int x0, int z0, int x1, int z1)
        {
            // The largest |x| and largest |z| are taken separately, so the result is at least the
            // distance to the farthest corner.
            int ax = Math.Max(Math.Abs(x0), Math.Abs(x1)), az = Math.Max(Math.Abs(z0), Math.Abs(z1));
            return (int)Math.Ceiling(Math.Sqrt(ax * ax + az * az));
        }

        // Le rectangle ne touche ni la place du puits, ni une maison, ni le champ.
        static bool Free(Village v, int x0, int z0, int x1, int z1)
        {
            // The well plaza is the square -5..5 around the origin.
            if (x0 <= 5 && x1 >= -5 && z0 <= 5 && z1 >= -5) return false;
            // Candidates already carry their own margin, so houses are tested without one.
            foreach (Village.House h in v.houses)
                if (x0 <= h.x0 + h.w - 1 && x1 >= h.x0 && z0 <= h.z0 + h.d - 1 && z1 >= h.z0) return false;
            return !(v.hasFarm && x0 <= v.farm.x + 9 && x1 >= v.farm.x - 1 && z0 <= v.farm.y + 7 && z1 >= v.farm.y - 1);
        }

        // Terrain plat et sec sur tout le rayon (hauteurs relevées tous les 6 blocs).
        static bool Flat(int x, int z, int r, out int vh)
        {
            int lo = 999, hi = -1, sum = 0, n = 0;
            vh = 0;
            for (int dz = -r; dz <= r; dz += 6)
                for (int dx = -r; dx <= r; dx += 6)
                {
                    if (dx * dx + dz * dz > r * r) continue;
                    int h = WorldGen.Height(x + dx, z + dz);
                    lo = Math.Min(lo, h); hi = Math.Max(hi, h); sum += h; n++;
                    // Samples every 6 blocks inside the circle. It fails as soon as the spread
                    // exceeds 6, the lowest sample is within one block of sea level, or the
                    // highest reaches 50.
                    if (hi - lo > 6 || lo <= WorldGen.SeaLevel + 1 || hi >= 50) return false;
                }
            // vh is the rounded mean: samples 40, 41 and 43 give (124 + 1) / 3 = 41.
            vh = (sum + n / 2) / n;
            return true;
        }

        static void DoorCell(Village.House h, out int x, out int z)
        {
            // The door cell is the middle of the wall on the door side; for door 0 with x0 = 10, w
            // = 6, z0 = 4, d = 5, the cell is (13, 8).
            x = h.door == 1 ? h.x0 + h.w - 1 : h.door == 3 ? h.x0 : h.x0 + h.w / 2;
            z = h.door == 0 ? h.z0 + h.d - 1 : h.door == 2 ? h.z0 : h.z0 + h.d / 2;
        }

        // Les quatre coins intérieurs, ceux du fond (loin de la porte) d'abord.
        static Vector2Int[] Corners(Village.House h)
        {
            DoorCell(h, out int dx, out int dz);
            int x0 = h.x0 + 1, z0 = h.z0 + 1, x1 = h.x0 + h.w - 2, z1 = h.z0 + h.d - 2;
            var c = new[] { new Vector2Int(x0, z0), new Vector2Int(x1, z0), new Vector2Int(x0, z1), new Vector2Int(x1, z1) };
            // Corners are sorted by squared distance to the door cell, largest first, so furniture
            // index 0 goes to a back corner.
            Array.Sort(c, (p, q) => ((q.x - dx) * (q.x - dx) + (q.y - dz) * (q.y - dz)).CompareTo((p.x - dx) * (p.x - dx) + (p.y - dz) * (p.y - dz)));
            return c;
        }

        // Mobilier des quatre coins : lit, coffre de butin, établi, four, torche selon la maison.
        static B[] Furniture(Village v, Village.House h)
        {
            // Whether the optional chest or torch appears depends on the house's corner and type:
            // the hash must be below 0.35 for cottages and below 0.5 for the other types.
            bool extra = WorldGen.Rand(h.x0, h.type, h.z0, 503) < (h.type == 0 ? 0.35f : 0.5f);
            // Houses in abandoned villages get no torches.
            B light = v.abandoned ? B.Air : B.Torch;
            switch (h.type)
            {
                case 0: return new[] { B.Bed, extra ? B.Chest : B.Air, light, B.Air };
                case 1: return new[] { B.Bed, B.Bed, B.Table, B.Chest };
                case 2: return new[] { B.Furnace, B.Furnace, B.Table, extra ? B.Chest : light };
                default: return new[] { B.Chest, extra ? B.Chest : B.Air, B.Table, light };
            }
        }

        internal static void Stamp(Chunk c)
        {
            int x0 = c.cx * 16, z0 = c.cz * 16;
            // Scans the grid cells about 60 blocks beyond the chunk on each side; the box test
            // below keeps only villages whose area plus 6 reaches the chunk.
            for (int gz = WorldGen.Floor(z0 - 60, Cell); gz <= WorldGen.Floor(z0 + 76, Cell); gz++)
                for (int gx = WorldGen.Floor(x0 - 60, Cell); gx <= WorldGen.Floor(x0 + 76, Cell); gx++)
                {
                    Village v = Get(gx, gz);
                    if (v != null && WorldGen.Crosses(c, v.cx - v.r - 6, v.cz - v.r - 6, v.cx + v.r + 6, v.cz + v.r + 6)) Build(c, v);
                }
        }

        static void Build(Chunk c, Village v)
        {
            int y = v.vh;
            B ground = v.biome == 1 ? B.Sand : v.biome == 2 ? B.Snow : B.Grass, under = v.biome == 1 ? B.Sand : B.Dirt;
            B stone = v.biome == 1 ? B.Sandstone : v.abandoned ? B.MossyCobble : B.Cobble;
            // le sol aplani, raccordé au relief sur 6 blocs ; arbres et bosses dégagés
            for (int lz = 0; lz < 16; lz++)
                for (int lx = 0; lx < 16; lx++)
                {
                    int x = c.cx * 16 + lx, z = c.cz * 16 + lz;
                    float dist = Mathf.Sqrt((x - v.cx) * (x - v.cx) + (z - v.cz) * (z - v.cz));
                    if (dist > v.r + 6) continue;
                    int h = WorldGen.Height(x, z);
                    // Inside r the ground sits at vh; over the next 6 blocks it blends linearly
                    // back to the terrain. For y = 40 and h = 46, a column at r + 3 gets 43.
                    int t = dist <= v.r ? y : Mathf.RoundToInt(y + (h - y) * (dist - v.r) / 6f);
                    // Fills from the old surface or from 3 below the target, whichever is lower,
                    // and never below layer 1, so gaps under raised ground are closed.
                    for (int k = Math.Max(1, Math.Min(h + 1, t - 3)); k < t; k++) c.data[WorldGen.Idx(lx, k, lz)] = (byte)under;
                    c.data[WorldGen.Idx(lx, t, lz)] = (byte)ground;
                    // Clears up to 24 blocks above, but keeps sea water where the original column
                    // was below sea level.
                    for (int k = t + 1; k < VoxelWorld.H && k <= t + 24; k++)
                        c.data[WorldGen.Idx(lx, k, lz)] = (byte)(k <= WorldGen.SeaLevel && h < WorldGen.SeaLevel ? B.Water : B.Air);
                    // The plaza is graveled at vh out to 4.5 blocks.
                    if (dist <= 4.5f) c.data[WorldGen.Idx(lx, y, lz)] = (byte)B.Gravel;      // la place du puits
                }
            // le puits couvert
            for (int dz = -2; dz <= 2; dz++)
                for (int dx = -2; dx <= 2; dx++)
                {
                    int x = v.cx + dx, z = v.cz + dz;
                    bool rim = Math.Max(Math.Abs(dx), Math.Abs(dz)) == 2;
                    // The rim is stone up to y + 1, with fence posts at its four corners. Inside
                    // there is a stone floor at y - 4, water from y - 3 to y, and air above.
                    for (int k = y - 4; k <= y + 3; k++)
                        WorldGen.Put(c, x, k, z, rim ? (k <= y + 1 ? stone : Math.Abs(dx) == 2 && Math.Abs(dz) == 2 ? B.FenceWood : B.Air)
                                                     : k == y - 4 ? stone : k <= y ? B.Water : B.Air);
                    // Slab cover at y + 4; in abandoned villages, slabs are left out where the
                    // hash is 0.6 or more.
                    if (!v.abandoned || WorldGen.Rand(x, y, z, 504) < 0.6f)
                        WorldGen.Put(c, x, y + 4, z, Blocks.Slab(v.biome == 1 ? 3 : 0));
                }
            // Four torch posts stand at the diagonal corners (±4, ±4) of the plaza, only in
            // inhabited villages.
            if (!v.abandoned)
                for (int k = 0; k < 4; k++) Post(c, v.cx + (k < 2 ? -4 : 4), y + 1, v.cz + (k % 2 == 0 ? -4 : 4));
            // chemins de gravier de chaque porte vers la place
            foreach (Village.House h in v.houses)
            {
                DoorCell(h, out int px, out int pz);
                // The path starts one step outside the door.
                px += Blocks.SideDx[h.door]; pz += Blocks.SideDz[h.door];
                int x = px, z = pz;
                // Steps toward the well along the axis with the larger gap until within 4 blocks,
                // graveling only blocks that are still ground.
                while ((x - v.cx) * (x - v.cx) + (z - v.cz) * (z - v.cz) > 16)
                {
                    if (WorldGen.At(c, x, y, z) == ground) WorldGen.Put(c, x, y, z, B.Gravel);
                    if (Math.Abs(v.cx - x) > Math.Abs(v.cz - z)) x += Math.Sign(v.cx - x);
                    else z += Math.Sign(v.cz - z);
                }
                House(c, v, h, stone);
            }
            if (v.hasFarm) Farm(c, v);
        }

        // Poteau de clôture surmonté d'une torche.
        static void Post(Chunk c, int x, int y, int z)
        {
            WorldGen.Put(c, x, y, z, B.FenceWood);
            WorldGen.Put(c, x, y + 1, z, B.Torch);
        }

        static void House(Chunk c, Village v, Village.House h, B stone)
        {
            // Skipped unless the footprint grown by 2 reaches the chunk, which covers the roof's
            // one-block overhang.
            if (!WorldGen.Crosses(c, h.x0 - 2, h.z0 - 2, h.x0 + h.w + 1, h.z0 + h.d + 1)) return;
            int y = v.vh, x1 = h.x0 + h.w - 1, z1 = h.z0 + h.d - 1;
            bool desert = v.biome == 1;
            B wall = desert ? B.Sandstone : h.type == 2 ? B.Cobble : v.biome == 2 ? B.DarkPlanks : B.Planks;
            B post = desert ? B.SandstoneCut : B.Log, floor = desert ? B.SandstoneCut : B.Planks;
            DoorCell(h, out int dx, out int dz);
            for (int z = h.z0; z <= z1; z++)
                for (int x = h.x0; x <= x1; x++)
                {
                    bool edgeX = x == h.x0 || x == x1, edgeZ = z == h.z0 || z == z1;
                    WorldGen.Put(c, x, y, z, edgeX || edgeZ ? stone : floor);
                    if (!edgeX && !edgeZ) continue;
                    for (int k = y + 1; k <= y + 3; k++)
                    {
                        // One window per wall, in its middle column at y + 2, never on a corner
                        // post.
                        bool window = k == y + 2 && !(edgeX && edgeZ) && (edgeZ ? x == h.x0 + h.w / 2 : z == h.z0 + h.d / 2);
                        B b = edgeX && edgeZ ? post : window ? B.Glass : wall;
                        // Abandoned houses lose their glass and every wall block whose hash is
                        // below 0.2.
                        if (v.abandoned && (window || WorldGen.Rand(x, k, z, 505) < 0.2f)) b = B.Air;
                        WorldGen.Put(c, x, k, z, b);
                    }
                }
            // Door blocks overwrite the wall at the door cell; abandoned houses keep only the
            // opening.
            WorldGen.Put(c, dx, y + 1, dz, v.abandoned ? B.Air : Blocks.Door(h.door, false, false));
            WorldGen.Put(c, dx, y + 2, dz, v.abandoned ? B.Air : Blocks.Door(h.door, false, true));
            // The post stands one step out from the door and one step to the side given by the
            // next door index.
            if (!v.abandoned)
                Post(c, dx + Blocks.SideDx[h.door] + Blocks.SideDx[(h.door + 1) & 3], y + 1, dz + Blocks.SideDz[h.door] + Blocks.SideDz[(h.door + 1) & 3]);
            B[] f = Furniture(v, h);
            Vector2Int[] spots = Corners(h);
            // Uses the same Furniture and Corners results as Make, so chests land where v.chests
            // says.
            for (int i = 0; i < 4; i++) WorldGen.Put(c, spots[i].x, y + 1, spots[i].y, f[i]);
            Roof(c, v, h, wall);
        }

        // Toit à deux pans : escaliers de tuiles (rouges ou d'ardoise) ; blocs blancs en marches à la
        // neige ; toit plat à rebord au désert. Un toit sur trois cases manque aux maisons abandonnées.
        static void Roof(Chunk c, Village v, Village.House h, B wall)
        {
            int y = v.vh, x1 = h.x0 + h.w - 1, z1 = h.z0 + h.d - 1;
            // Desert houses get a flat roof at y + 4 with a slab rim at y + 5.
            if (v.biome == 1)
            {
                for (int z = h.z0; z <= z1; z++)
                    for (int x = h.x0; x <= x1; x++)
                    {
                        if (v.abandoned && WorldGen.Rand(x, y, z, 506) < 0.33f) continue;
                        WorldGen.Put(c, x, y + 4, z, B.SandstoneCut);
                        if (x == h.x0 || x == x1 || z == h.z0 || z == z1) WorldGen.Put(c, x, y + 5, z, Blocks.Slab(3));
                    }
                return;
            }
            bool alongX = h.w >= h.d;                       // faîte parallèle à X : pans vers ±Z
            // s runs across the short span, one block past each wall for the eaves.
            int lo = (alongX ? h.z0 : h.x0) - 1, hi = (alongX ? z1 : x1) + 1;
            int mat = WorldGen.Rand(h.x0, 0, h.z0, 507) < 0.5f ? 6 : 7;
            for (int s = lo; s <= hi; s++)
            {
                // k is the distance to the nearer eave. For example, w = 6, d = 5, z0 = 0 gives lo
                // = -1 and hi = 5; at s = 2, k = 3, so 2k equals hi - lo and that ridge row is a
                // full block at y + 6.
                int k = Math.Min(s - lo, hi - s), ry = y + 3 + k;
                // The stairs take one orientation on each side of the ridge; snow roofs use
                // TerraWhite throughout.
                B b = v.biome == 2 ? B.TerraWhite : 2 * k == hi - lo ? (mat == 6 ? B.RoofRed : B.RoofSlate)
                    : Blocks.Stairs(mat, alongX ? (s - lo < hi - s ? 0 : 2) : (s - lo < hi - s ? 1 : 3));
                for (int t = (alongX ? h.x0 : h.z0) - 1; t <= (alongX ? x1 : z1) + 1; t++)
                {
                    int x = alongX ? t : s, z = alongX ? s : t;
                    if (v.abandoned && WorldGen.Rand(x, ry, z, 506) < 0.33f) continue;
                    WorldGen.Put(c, x, ry, z, b);
                    // On the end walls, wall material fills from y + 4 up to the roof row to close
                    // the gables.
                    bool gable = s > lo && s < hi && (alongX ? x == h.x0 || x == x1 : z == h.z0 || z == z1);
                    for (int g = y + 4; gable && g < ry; g++) WorldGen.Put(c, x, g, z, wall);
                }
            }
        }

        // Le champ : terre labourée en trois bandes (blé, carottes, pommes de terre), canal d'eau au
        // milieu, clôture avec une entrée tournée vers le puits.
        static void Farm(Chunk c, Village v)
        {
            int fx = v.farm.x, fz = v.farm.y, y = v.vh;
            if (!WorldGen.Crosses(c, fx - 1, fz - 1, fx + 9, fz + 7)) return;
            // The gate side, in door encoding, faces the well along the dominant axis.
            int gate = Math.Abs(v.cx - (fx + 4)) > Math.Abs(v.cz - (fz + 3)) ? (v.cx > fx + 4 ? 1 : 3) : (v.cz > fz + 3 ? 0 : 2);
            for (int z = fz - 1; z <= fz + 7; z++)
                for (int x = fx - 1; x <= fx + 9; x++)
                {
                    bool border = x == fx - 1 || x == fx + 9 || z == fz - 1 || z == fz + 7;
                    if (border)
                    {
                        bool corner = (x == fx - 1 || x == fx + 9) && (z == fz - 1 || z == fz + 7);
                        // The opening is 2 blocks wide on the Z sides and 1 block on the X sides.
                        bool open = gate == 0 ? z == fz + 7 && (x == fx + 4 || x == fx + 5) : gate == 2 ? z == fz - 1 && (x == fx + 4 || x == fx + 5)
                                  : gate == 1 ? x == fx + 9 && z == fz + 3 : x == fx - 1 && z == fz + 3;
                        if (open) continue;
                        // Corners get torch posts in inhabited villages and plain fence otherwise.
                        if (corner && !v.abandoned) Post(c, x, y + 1, z);
                        else WorldGen.Put(c, x, y + 1, z, B.FenceWood);
                        continue;
                    }
                    // The middle row, fz + 3, is a water channel.
                    if (z == fz + 3) { WorldGen.Put(c, x, y, z, B.Water); continue; }
                    WorldGen.Put(c, x, y, z, B.Farmland);
                    float r = WorldGen.Rand(x, y, z, 508);
                    // (x - fx) / 3 splits the 9 columns into three bands of 3; abandoned fields
                    // keep crops only where the hash is below 0.4.
                    if (!v.abandoned || r < 0.4f) WorldGen.Put(c, x, y + 1, z, Blocks.Crop((x - fx) / 3, (int)(r * 10f) % 4));
                }
        }
    }
}
