/*
 * Round-trip checks for the Blocks encoders. Each constructor for shaped blocks (stairs, slabs,
 * doors, trapdoors) and for crops builds a B value, and the matching readers must give back every
 * parameter. Fixed codes and the names in the shape range are then pinned, so other code can rely
 * on them.
 */
using Xunit;

namespace RalnoLin.Tests
{
    public class BlocksTests
    {
        [Fact]
        public void ShapedStatesEncodeAndDecode()
        {
            // Every side is crossed with every shape material, every open/upper/mirror door
            // combination and both trapdoor materials, so two fields sharing bits would show up as
            // a mismatch for some combination.
            for (int side = 0; side < 4; side++)
            {
                for (int mat = 0; mat < Blocks.ShapeMats; mat++)
                {
                    B st = Blocks.Stairs(mat, side);
                    Assert.True(Blocks.IsStairs(st) && Blocks.IsShaped(st));
                    Assert.Equal(side, Blocks.StairsSide(st));
                    // ShapeBase maps a shape material to its full block, and Base must read that
                    // same block back from the stairs value.
                    Assert.Equal(Blocks.ShapeBase[mat], Blocks.Base(st));
                    Assert.Equal(mat, Blocks.ShapeMat(Blocks.Slab(mat)));
                    Assert.True(Blocks.IsSlabTop(Blocks.SlabTop(mat)));
                }
                foreach (bool open in new[] { false, true })
                    foreach (bool upper in new[] { false, true })
                        foreach (bool mirror in new[] { false, true })
                        {
                            B d = Blocks.Door(side, open, upper, mirror);
                            Assert.True(Blocks.IsDoor(d));
                            // Comparing the four fields as one tuple catches a setter that
                            // overwrites a neighbouring field, not just a wrong reader.
                            Assert.Equal((side, open, upper, mirror), (Blocks.DoorSide(d), Blocks.DoorOpen(d), Blocks.DoorUpper(d), Blocks.DoorMirror(d)));
                            for (int mat = 0; mat < 2; mat++)
                            {
                                B t = Blocks.Trap(mat, upper, open, side);
                                Assert.True(Blocks.IsTrap(t));
                                Assert.Equal((mat, upper, open, side), (Blocks.TrapMat(t), Blocks.TrapTop(t), Blocks.TrapOpen(t), Blocks.TrapSide(t)));
                            }
                        }
            }
            // Une porte ouverte laisse passer, une fermée non.
            Assert.False(Blocks.IsSolid(Blocks.Door(0, true, false)));
            Assert.True(Blocks.IsSolid(Blocks.Door(0, false, false)));
        }

        [Fact]
        public void CropsAndWallsKeepTheirCodes()
        {
            for (int type = 0; type < 3; type++)
                for (int stage = 0; stage < 4; stage++)
                {
                    B c = Blocks.Crop(type, stage);
                    // Three types times four stages is twelve codes, exactly the range 28 to 39.
                    // Stage 3 is the only ripe stage.
                    Assert.InRange((int)c, 28, 39);
                    Assert.Equal((type, stage), (Blocks.CropType(c), Blocks.CropStage(c)));
                    Assert.Equal(stage == 3, Blocks.IsRipe(c));
                }
            Assert.Equal(1, Blocks.CropType(B.Carrot1));
            // Le banc d'essai des formes pose (B)(143 + i) : les cinq murets.
            for (int i = 0; i < 5; i++) Assert.True(Blocks.IsWall((B)(143 + i)));
            // Chaque code de la plage des formes en est une (sinon Tile boucle sans fin).
            for (int b = (int)B.SlabPlanks; b <= (int)B.DoorMirOpen3U; b++)
                Assert.NotEqual("", Blocks.Name((B)b));
        }
    }
}
