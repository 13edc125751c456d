/*
 * Checks WorldGen output chunk by chunk without a VoxelWorld: thread independence, ore and lava
 * depth limits, zones that keep older generations, and the layout of dungeons, villages and the
 * second dimension's portal, arrival point and citadels. Each test sets the static WorldGen.Seed,
 * and where needed Gen, zones or Dimension, before filling chunks. Zones and Dimension are reset
 * in finally blocks so later tests in the collection don't see them.
 */
using System.Threading.Tasks;
using RalnoLin;
using UnityEngine;
using Xunit;

namespace RalnoLin.Tests
{
    // Le terrain et les structures, tirés de WorldGen sans VoxelWorld. Graine, zones et dimension
    // sont partagées : ces tests passent l'un après l'autre avec ceux du monde.
    [Collection("WorldGen")]
    public class WorldGenTests
    {
        /// <summary>
        /// Builds a new chunk on every call and keeps nothing between calls.
        /// </summary>
        static Chunk Fill(int cx, int cz)
        {
            var c = new Chunk(cx, cz);
            WorldGen.Fill(c);
            return c;
        }

        /// <summary>
        /// Chunk bytes run 16 by 16 per layer, indexed (y·16 + z)·16 + x; the shift floors
        /// negatives, so x = -1 gives chunk -1 and local x 15.
        /// </summary>
        static B Block(int x, int y, int z) { return (B)Fill(x >> 4, z >> 4).data[(y * 16 + (z & 15)) * 16 + (x & 15)]; }

        [Fact]
        public void ChunksFilledOnSeveralThreadsAtOnceMatchOneByOne()
        {
            WorldGen.Seed = 424243;                                  // fiches de structures pas encore faites
            var par = new Chunk[64];
            // 64 chunks in an 8×8 block, i = 0 giving (-4, -4) and i = 63 giving (3, 3), filled in
            // parallel and then again one at a time to compare.
            Parallel.For(0, 64, i => par[i] = Fill(i % 8 - 4, i / 8 - 4));
            for (int i = 0; i < 64; i++) Assert.Equal(Fill(i % 8 - 4, i / 8 - 4).data, par[i].data);
        }

        [Fact]
        public void TerrainKeepsTheWikiDepths()
        {
            WorldGen.Seed = 20261006;
            // One counter per byte value tallies block ids over the 128×128 area.
            int[] found = new int[256];
            for (int cx = -4; cx < 4; cx++)
                for (int cz = -4; cz < 4; cz++)
                {
                    Chunk c = Fill(cx, cz);
                    for (int i = 0; i < c.data.Length; i++)
                    {
                        B b = (B)c.data[i];
                        // 256 cells per layer, so the index divided by 256 is the height.
                        int y = i / 256;
                        found[(int)b]++;
                        if (y == 0) Assert.Equal(B.Bedrock, b);
                        // Iron only below 48, gold below 32, diamond below 18, lava below 10.
                        Assert.False(b == B.IronOre && y >= 48 || b == B.GoldOre && y >= 32 || b == B.DiamondOre && y >= 18, b + " à " + y);
                        Assert.False(b == B.Lava && y >= 10, "lave à " + y);
                    }
                }
            // Each listed block must appear at least once in the area.
            foreach (B b in new[] { B.Coal, B.IronOre, B.GoldOre, B.DiamondOre, B.Gravel, B.Lava, B.Log, B.Leaves })
                Assert.True(found[(int)b] > 0, "aucun " + b);
        }

        [Fact]
        public void ZoneKeepsItsOldGenerationWithoutRuinsOrCaverns()
        {
            WorldGen.Seed = 777;
            WorldGen.Gen = 5;
            try
            {
                var zone = new GenZone { x = 100, z = -40, r = 150, gen = 1 };
                WorldGen.SetZones(new[] { zone });
                // Zone centre (100, -40), radius 150: (249, -40) and (100, -189) are 149 away and
                // keep generation 1, while (251, -40) is 151 away and gets the global 5.
                Assert.Equal(1, WorldGen.GenAt(249, -40));
                Assert.Equal(1, WorldGen.GenAt(100, -189));
                Assert.Equal(5, WorldGen.GenAt(251, -40));
                // (220, 80) lies inside the 150 square but about 170 from the centre, so the zone
                // is a disc.
                Assert.Equal(5, WorldGen.GenAt(220, 80));
                // The overload given 3 and no zones answers 3.
                Assert.Equal(3, WorldGen.GenAt(3, null, 0, 0));

                Ruin ruin = null;
                // Scans positions five to a row, (0,0), (1,0) … (4,0), (0,1), until RuinGen
                // returns a ruin.
                for (int g = 0; ruin == null; g++) ruin = RuinGen.Get(g % 5, g / 5);
                Assert.Equal(B.Chest, Block(ruin.chest.x, ruin.chest.y, ruin.chest.z));
                Assert.Equal("ruin", WorldGen.ChestTable(ruin.chest));
                int cg = 0;
                while (!CavernGen.Info(cg, 0, out _, out _)) cg++;
                CavernGen.Info(cg, 0, out Vector3Int hall, out _);
                Assert.Equal(B.Air, Block(hall.x, hall.y, hall.z));

                // Generation 4 over the ruin and 2 over the hall remove both: the chest and its
                // table go, Info reports no cavern and the hall cell is filled.
                WorldGen.SetZones(new[] { zone, new GenZone { x = ruin.cx, z = ruin.cz, r = 20, gen = 4 }, new GenZone { x = hall.x, z = hall.z, r = 20, gen = 2 } });
                Assert.Null(WorldGen.ChestTable(ruin.chest));
                Assert.NotEqual(B.Chest, Block(ruin.chest.x, ruin.chest.y, ruin.chest.z));
                Assert.False(CavernGen.Info(cg, 0, out _, out _));
                Assert.NotEqual(B.Air, Block(hall.x, hall.y, hall.z));
            }
            finally { WorldGen.SetZones(null); }
        }

        [Fact]
        public void DungeonChestsStandInTheirRoomAndNameTheirLoot()
        {
            WorldGen.Seed = 20261006;
            int bosses = 0, rooms = 0;
            foreach (Dungeon d in DungeonGen.Near(0, 0, 400))
            {
                rooms++;
                if (d.boss) bosses++;
                // Chests and their table names are parallel lists with at least two entries.
                Assert.Equal(d.chests.Count, d.chestTables.Count);
                Assert.True(d.chests.Count >= 2);
                for (int i = 0; i < d.chests.Count; i++)
                {
                    Vector3Int p = d.chests[i];
                    // Each chest stands strictly inside the room's half-size on both axes, one
                    // above the floor.
                    Assert.True(Mathf.Abs(p.x - d.cx) < d.half && Mathf.Abs(p.z - d.cz) < d.half && p.y == d.floorY + 1);
                    Assert.Equal(B.Chest, Block(p.x, p.y, p.z));
                    Assert.Equal(d.chestTables[i], WorldGen.ChestTable(p));
                    // The table is bound to the chest's exact cell; the cell above has none.
                    Assert.Null(WorldGen.ChestTable(new Vector3Int(p.x, p.y + 1, p.z)));
                }
                // A boss room has exactly one boss table, other rooms none; across the area some
                // rooms, not all, have a boss.
                Assert.Equal(d.boss ? 1 : 0, d.chestTables.FindAll(t => t == "boss").Count);
                Assert.Equal(B.Air, Block(d.cx, d.floorY + 1, d.cz));
                Assert.Equal(B.Torch, Block(d.leftX, d.leftY, d.leftZ));
                Assert.Equal(B.Torch, Block(d.rightX, d.rightY, d.rightZ));
            }
            Assert.True(bosses > 0 && bosses < rooms);
        }

        [Fact]
        public void VillageHousesFaceTheWellAndHoldTheirChests()
        {
            WorldGen.Seed = 987654;
            Village v = VillageGen.Nearest(0, 0, 3);
            Assert.NotNull(v);
            // Asking around a point 10 off on each axis returns the very same instance first.
            Assert.Same(v, VillageGen.Near(v.cx + 10, v.cz - 10, 20)[0]);
            Assert.InRange(v.houses.Count, 5, 8);
            // Well water sits at the centre at height vh; doors stand one above that.
            Assert.Equal(B.Water, Block(v.cx, v.vh, v.cz));
            foreach (Village.House h in v.houses)
            {
                // la porte est au milieu du mur tourné vers le puits
                int dx = h.door == 1 ? h.x0 + h.w - 1 : h.door == 3 ? h.x0 : h.x0 + h.w / 2;
                int dz = h.door == 0 ? h.z0 + h.d - 1 : h.door == 2 ? h.z0 : h.z0 + h.d / 2;
                // An abandoned village may lack the door block.
                Assert.True(Blocks.IsDoor(Block(dx, v.vh + 1, dz)) || v.abandoned);
                // The vector from door to well, dotted with that door side's direction, must be
                // positive.
                Assert.True((v.cx - dx) * Blocks.SideDx[h.door] + (v.cz - dz) * Blocks.SideDz[h.door] > 0);
            }
            foreach (Vector3Int p in v.chests)
            {
                Assert.Equal(B.Chest, Block(p.x, p.y, p.z));
                Assert.Equal("village", WorldGen.ChestTable(p));
            }
        }

        [Fact]
        public void EtherArrivalIslandHasItsReturnPortalAndCitadelsTheirTreasure()
        {
            WorldGen.Seed = 777;
            // Dimension 1 makes the fills produce the other dimension; finally sets it back to 0.
            WorldGen.Dimension = 1;
            try
            {
                // A rune-stone frame over x -1 to 2, y 52 to 56 at z 0 surrounds a 2×3 portal at x
                // 0 to 1, y 53 to 55.
                for (int y = 52; y <= 56; y++)
                    for (int x = -1; x <= 2; x++)
                    {
                        bool inside = x >= 0 && x <= 1 && y >= 53 && y <= 55;
                        Assert.Equal(inside ? B.Portal : B.RuneStone, Block(x, y, 0));
                    }
                Vector3 a = EtherGen.ArrivalPos;
                int ax = Mathf.FloorToInt(a.x), ay = Mathf.FloorToInt(a.y), az = Mathf.FloorToInt(a.z);
                // The arrival cell is open and rests on a solid block.
                Assert.Equal(B.Air, Block(ax, ay, az));
                Assert.True(Blocks.IsSolid(Block(ax, ay - 1, az)));

                // The nearest citadel is a boss room whose first chest uses the ether table.
                Dungeon cit = EtherGen.Nearest(0, 0, 3);
                Assert.True(cit.boss);
                Assert.Equal(B.Air, Block(cit.cx, cit.floorY + 1, cit.cz));
                Assert.Equal(B.Chest, Block(cit.chests[0].x, cit.chests[0].y, cit.chests[0].z));
                Assert.Equal("ether", WorldGen.ChestTable(cit.chests[0]));
            }
            finally { WorldGen.Dimension = 0; }
        }
    }
}
