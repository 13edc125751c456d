using System;
using System.Collections.Generic;
using UnityEngine;

namespace RalnoLin
{
    // L'Éther : des îles flottantes au-dessus du vide (pierre et herbe d'éther, minerai, arbres d'éther,
    // cristaux lumineux sous les îles). L'île d'arrivée porte le portail de retour, dont l'intérieur
    // est x 0..1, y 53..55, z 0. Sur de grandes îles plates, des citadelles de briques d'éther gardées
    // par le Seigneur de l'Éther, avec un coffre de trésors au fond de la cour.
    public static class EtherGen
    {
        const int Cell = 56, CitCell = 320;

        struct Island
        {
            public int x, z, top, r, depth;
            public bool flat, trees;
        }

        static readonly GenCache<Dungeon> citadels = new GenCache<Dungeon>();

        // Devant le portail de retour, dos à lui.
        public static Vector3 ArrivalPos => new Vector3(1f, 53.05f, 3.5f);

        // La citadelle la plus proche dans les cases (de 320 blocs) à moins de `cells` cases ; une fiche
        // Dungeon (boss, centre de la cour, coffre de trésors).
        public static Dungeon Nearest(float x, float z, int cells) { return WorldGen.Nearest(x, z, cells, CitCell, Citadel, DungeonGen.At); }

        internal static string ChestTable(Vector3Int p)
        {
            Dungeon d = Citadel(WorldGen.Floor(p.x, CitCell), WorldGen.Floor(p.z, CitCell));
            return d != null && d.chests.Contains(p) ? "ether" : null;
        }

        static Dungeon Citadel(int gx, int gz) { return citadels.Get(gx, gz, MakeCitadel); }

        static Dungeon MakeCitadel(int gx, int gz)
        {
            if (WorldGen.Rand(gx, 0, gz, 800) > 0.75f) return null;
            System.Random rnd = WorldGen.Rnd(gx, gz, 801);
            int x = gx * CitCell + 60 + rnd.Next(CitCell - 120), z = gz * CitCell + 60 + rnd.Next(CitCell - 120);
            if (x * x + z * z < 140 * 140) return null;                 // loin de l'île d'arrivée
            var d = new Dungeon
            {
                id = -(((gx & 0x7FFF) << 15 | (gz & 0x7FFF)) + 1), cx = x, cz = z, floorY = 44 + rnd.Next(14),
                dir = rnd.Next(4), half = 11, height = 6, boss = true,
                minX = x - 24, maxX = x + 24, minZ = z - 24, maxZ = z + 24
            };
            d.entrance = new Vector3Int(x + Blocks.SideDx[d.dir] * d.half, d.floorY + 1, z + Blocks.SideDz[d.dir] * d.half);
            d.chests.Add(new Vector3Int(x - Blocks.SideDx[d.dir] * (d.half - 2), d.floorY + 1, z - Blocks.SideDz[d.dir] * (d.half - 2)));
            d.chestTables.Add("ether");
            return d;
        }

        static Island CitadelIsland(Dungeon d)
        {
            return new Island { x = d.cx, z = d.cz, top = d.floorY, r = 24, depth = 16, flat = true };
        }

        // L'île de la case (gx, gz) de la grille de 56 blocs : l'île d'arrivée à l'origine ; ailleurs
        // aucune si elle touche l'île d'arrivée ou une citadelle.
        static bool IslandAt(int gx, int gz, out Island isl)
        {
            isl = new Island { x = 1, z = 3, top = 52, r = 14, depth = 13, flat = true, trees = true };
            if (gx == 0 && gz == 0) return true;
            if (WorldGen.Rand(gx, 0, gz, 802) > 0.6f) return false;
            isl.r = 6 + (int)(WorldGen.Rand(gx, 1, gz, 802) * 10f);
            isl.x = gx * Cell + 12 + (int)(WorldGen.Rand(gx, 2, gz, 802) * (Cell - 24));
            isl.z = gz * Cell + 12 + (int)(WorldGen.Rand(gx, 3, gz, 802) * (Cell - 24));
            isl.top = 36 + (int)(WorldGen.Rand(gx, 4, gz, 802) * 30f);
            isl.depth = isl.r * 4 / 5 + 3;
            isl.flat = false;
            if (Sq(isl.x - 1) + Sq(isl.z - 3) < Sq(isl.r + 22)) return false;
            for (int cz = WorldGen.Floor(isl.z - 60, CitCell); cz <= WorldGen.Floor(isl.z + 60, CitCell); cz++)
                for (int cx = WorldGen.Floor(isl.x - 60, CitCell); cx <= WorldGen.Floor(isl.x + 60, CitCell); cx++)
                {
                    Dungeon d = Citadel(cx, cz);
                    if (d != null && Sq(isl.x - d.cx) + Sq(isl.z - d.cz) < Sq(isl.r + 32)) return false;
                }
            return true;
        }

        static int Sq(int v) { return v * v; }

        // La colonne (x, z) de l'île : sol herbu en haut, dessous effilé et irrégulier.
        static bool Column(Island isl, int x, int z, out int top, out int bottom, out float e)
        {
            float dist = Mathf.Sqrt(Sq(x - isl.x) + Sq(z - isl.z));
            e = dist / (isl.r * (isl.flat ? 1f : 1f + 0.2f * WorldGen.Noise(x / 8f, z / 8f, 803)));
            top = bottom = 0;
            if (e >= 1f) return false;
            top = isl.top + (isl.flat ? 0 : (int)((1f - e) * 3f));
            bottom = isl.top - 1 - (int)(isl.depth * (1f - e) * (0.8f + 0.4f * WorldGen.Rand(x, 0, z, 804)));
            return true;
        }

        internal static void Fill(Chunk c)
        {
            int x0 = c.cx * 16, z0 = c.cz * 16;
            var list = new List<Island>();
            for (int gz = WorldGen.Floor(z0 - 40, Cell); gz <= WorldGen.Floor(z0 + 56, Cell); gz++)
                for (int gx = WorldGen.Floor(x0 - 40, Cell); gx <= WorldGen.Floor(x0 + 56, Cell); gx++)
                    if (IslandAt(gx, gz, out Island isl) && WorldGen.Crosses(c, isl.x - isl.r - 6, isl.z - isl.r - 6, isl.x + isl.r + 6, isl.z + isl.r + 6))
                        list.Add(isl);
            var cits = new List<Dungeon>();
            for (int gz = WorldGen.Floor(z0 - 30, CitCell); gz <= WorldGen.Floor(z0 + 46, CitCell); gz++)
                for (int gx = WorldGen.Floor(x0 - 30, CitCell); gx <= WorldGen.Floor(x0 + 46, CitCell); gx++)
                {
                    Dungeon d = Citadel(gx, gz);
                    if (d != null && WorldGen.Crosses(c, d.minX, d.minZ, d.maxX, d.maxZ)) { cits.Add(d); list.Add(CitadelIsland(d)); }
                }
            byte[] data = c.data;
            foreach (Island isl in list)
                for (int lz = 0; lz < 16; lz++)
                    for (int lx = 0; lx < 16; lx++)
                    {
                        int x = x0 + lx, z = z0 + lz;
                        if (!Column(isl, x, z, out int top, out int bottom, out float e)) continue;
                        for (int y = Math.Max(1, bottom); y <= top; y++)
                            data[WorldGen.Idx(lx, y, lz)] = (byte)(y == top ? B.EtherGrass
                                : y < top - 3 && WorldGen.Rand(x, y, z, 805) < 0.025f ? B.EtherOre : B.EtherStone);
                        if (bottom > 1 && WorldGen.Rand(x, bottom, z, 806) < 0.03f) data[WorldGen.Idx(lx, bottom - 1, lz)] = (byte)B.GlowCrystal;
                    }
            // arbres d'éther : au plus un par case de 6 × 6, sur les îles qui en portent
            for (int gz = WorldGen.Floor(z0 - 2, 6); gz <= WorldGen.Floor(z0 + 17, 6); gz++)
                for (int gx = WorldGen.Floor(x0 - 2, 6); gx <= WorldGen.Floor(x0 + 17, 6); gx++)
                {
                    uint r = WorldGen.Hash(gx, 6, gz, 807);
                    int tx = gx * 6 + (int)(r % 6), tz = gz * 6 + (int)(r >> 4 & 15) % 6;
                    if ((r >> 8 & 0xFF) > 90 || Math.Abs(tx - 1) < 9 && Math.Abs(tz - 2) < 9) continue;
                    foreach (Island isl in list)
                        if (isl.trees && Column(isl, tx, tz, out int top, out _, out float e) && e < 0.7f)
                        {
                            WorldGen.Tree(c, tx, top + 1, tz, 4 + (int)(r >> 16) % 3, B.EtherLog, B.EtherLeaves);
                            break;
                        }
                }
            // le portail de retour, cadre de pierres runiques compris
            for (int y = 52; y <= 56; y++)
                for (int x = -1; x <= 2; x++)
                    WorldGen.Put(c, x, y, 0, x == -1 || x == 2 || y == 52 || y == 56 ? B.RuneStone : B.Portal);
            foreach (Dungeon d in cits) Build(c, d);
        }

        // Citadelle : cour dallée, enceinte crénelée, tours d'angle coiffées de cristal, porte du côté
        // `dir`, coffre de trésors au fond entre deux pierres runiques, lampes de cristal dans la cour.
        static void Build(Chunk c, Dungeon d)
        {
            int f = d.floorY, top = f + d.height, fx = Blocks.SideDx[d.dir], fz = Blocks.SideDz[d.dir];
            int px = Blocks.SideDx[(d.dir + 1) & 3], pz = Blocks.SideDz[(d.dir + 1) & 3];
            for (int u = -d.half - 2; u <= d.half + 2; u++)
                for (int v = -d.half - 2; v <= d.half + 2; v++)
                {
                    int x = d.cx + fx * u + px * v, z = d.cz + fz * u + pz * v, au = Math.Abs(u), av = Math.Abs(v);
                    if (!WorldGen.Crosses(c, x, z, x, z)) continue;
                    bool tower = au >= d.half - 2 && av >= d.half - 2;
                    if (tower)
                    {
                        for (int y = f; y <= top + 4; y++) WorldGen.Put(c, x, y, z, B.EtherBrick);
                        if (au == d.half && av == d.half) WorldGen.Put(c, x, top + 5, z, B.GlowCrystal);
                        continue;
                    }
                    if (au > d.half || av > d.half) continue;
                    WorldGen.Put(c, x, f, z, B.EtherBrick);
                    if (au == d.half || av == d.half)
                    {
                        bool gate = u == d.half && av <= 1;
                        for (int y = f + 1; y <= top; y++) WorldGen.Put(c, x, y, z, gate && y <= f + 4 ? B.Air : B.EtherBrick);
                        if ((u + v & 1) == 0) WorldGen.Put(c, x, top + 1, z, B.EtherBrick);
                    }
                    else if (au == d.half - 4 && av == d.half - 4)
                    {
                        WorldGen.Put(c, x, f + 1, z, B.EtherBrick);
                        WorldGen.Put(c, x, f + 2, z, B.GlowCrystal);
                    }
                }
            Vector3Int ch = d.chests[0];
            WorldGen.Put(c, ch.x, ch.y, ch.z, B.Chest);
            WorldGen.Put(c, ch.x + px, ch.y, ch.z + pz, B.RuneStone);
            WorldGen.Put(c, ch.x - px, ch.y, ch.z - pz, B.RuneStone);
        }
    }
}
