/*
 * Axis-aligned box collision against a voxel grid, plus a slab-method ray-box test. Collides scans
 * every cell the box overlaps, plus one row below it that counts only for fence and wall blocks.
 * Shaped blocks are tested box by box against the same bounds. MoveAxis uses Collides to try a
 * full step along one axis, then binary-searches the largest free fraction of that step.
 */
using UnityEngine;

namespace RalnoLin
{
    public static class Phys
    {
        /// <summary>
        /// Shared world read by getW; Collides sets it just before ShapeBoxes, so one cached
        /// delegate serves every call.
        /// </summary>
        static VoxelWorld cw;
        static readonly System.Func<int, int, int, B> getW = (x, y, z) => cw.GetBlock(x, y, z);

        public static bool Collides(VoxelWorld w, Vector3 p, float half, float height)
        {
            // The 0.001 inset keeps a box lying flush with a cell face from counting the next
            // cell, e.g. p.x 2.5, half 0.5 gives minX 2 and maxX 2, not 3.
            int minX = Mathf.FloorToInt(p.x - half + 0.001f), maxX = Mathf.FloorToInt(p.x + half - 0.001f);
            int minY = Mathf.FloorToInt(p.y + 0.001f), maxY = Mathf.FloorToInt(p.y + height - 0.001f);
            int minZ = Mathf.FloorToInt(p.z - half + 0.001f), maxZ = Mathf.FloorToInt(p.z + half - 0.001f);
            // Starts one row below the feet; cells in that row are skipped unless they hold a
            // fence or wall block.
            for (int y = minY - 1; y <= maxY; y++)
                for (int z = minZ; z <= maxZ; z++)
                    for (int x = minX; x <= maxX; x++)
                    {
                        B b = w.GetBlock(x, y, z);
                        if (y < minY && !(Blocks.IsFence(b) || Blocks.IsWall(b))) continue;
                        if (Blocks.IsShaped(b))
                        {
                            cw = w;
                            if (Blocks.OverlapsAny(Blocks.ShapeBoxes(b, getW, x, y, z, true, Blocks.BoxMin, Blocks.BoxMax), x, y, z,
                                p.x - half + 0.001f, p.y + 0.001f, p.z - half + 0.001f, p.x + half - 0.001f, p.y + height - 0.001f, p.z + half - 0.001f)) return true;
                        }
                        else if (Blocks.IsSolid(b)) return true;
                    }
            return false;
        }

        public static bool MoveAxis(VoxelWorld w, ref Vector3 pos, Vector3 axis, float delta, float half, float height)
        {
            // A zero step leaves pos unchanged and reports no collision.
            if (delta == 0f) return false;
            Vector3 t = pos + axis * delta;
            if (!Collides(w, t, half, height)) { pos = t; return false; }
            // Twelve halvings narrow the free fraction to within 1/4096 of delta; lo is the
            // largest fraction tested free, or 0 if none was.
            float lo = 0f, hi = 1f;
            for (int i = 0; i < 12; i++)
            {
                float mid = (lo + hi) * 0.5f;
                if (Collides(w, pos + axis * (delta * mid), half, height)) hi = mid; else lo = mid;
            }
            pos = pos + axis * (delta * lo);
            // True means the move was blocked, even when lo stays 0 and pos does not change.
            return true;
        }

        public static bool RayBox(Vector3 o, Vector3 d, Vector3 min, Vector3 max, out float t)
        {
            // t is measured in units of d; tmin starts at 0, so an origin inside the box returns t
            // 0.
            float tmin = 0f, tmax = float.MaxValue;
            for (int i = 0; i < 3; i++)
            {
                float O = o[i], D = d[i], mn = min[i], mx = max[i];
                // A ray parallel to this axis misses unless its origin lies within the slab.
                if (Mathf.Abs(D) < 1e-8f) { if (O < mn || O > mx) { t = 0f; return false; } continue; }
                float t1 = (mn - O) / D, t2 = (mx - O) / D;
                if (t1 > t2) { float s = t1; t1 = t2; t2 = s; }
                tmin = Mathf.Max(tmin, t1); tmax = Mathf.Min(tmax, t2);
                if (tmin > tmax) { t = 0f; return false; }
            }
            t = tmin; return true;
        }
    }
}
