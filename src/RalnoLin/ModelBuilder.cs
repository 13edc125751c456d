/*
 * Builds mesh geometry by appending quads, four vertices at a time, to parallel lists of
 * positions, UVs, colors and triangle indices, then copies them into a Unity Mesh with ToMesh. The
 * chainable instance methods add shaded boxes, flat atlas quads and per-pixel extrusions of a
 * tile's alpha, with tiles addressed as cells of a 16×16 atlas grid. ExtrudedMesh wraps Extruded
 * in a static cache keyed by tile, size and thickness, which it empties whenever a different atlas
 * is passed. Signature hashes the accumulated geometry.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace RalnoLin
{
    /// <summary>Geometry builder for boxes, quads and extruded atlas tiles.</summary>
    public class ModelBuilder
    {
        /// <summary>
        /// Vertex i owns uv[i] and col[i], so every method that adds a vertex adds to all three
        /// lists; Signature and ToMesh read them by that shared index.
        /// </summary>
        private readonly List<Vector3> v = new List<Vector3>();
        private readonly List<Vector2> uv = new List<Vector2>();
        private readonly List<Color32> col = new List<Color32>();
        private readonly List<int> tri = new List<int>();
        /// <summary>
        /// Static, so every builder shares one cache and one current atlas.
        /// </summary>
        private static Texture2D extAtlas;
        /// <summary>
        /// Tile code -1 gives every vertex UV (0.5, 0.5), so the colour comes from the per-face
        /// shaded vertex tint.
        /// </summary>
        public ModelBuilder Box(Vector3 center, Vector3 size, Color c)
        { AddBox(center, size, c, -1, -1, -1); return this; }
        /// <summary>
        /// Top, side and bottom are atlas tile indices, e.g. 17 is column 1, row 1.
        /// </summary>
        public ModelBuilder TexBox(Vector3 center, Vector3 size, int top, int side, int bottom)
        { AddBox(center, size, Color.white, top, side, bottom); return this; }
        /// <summary>
        /// Code -2 maps the whole 0..1 UV square onto each face.
        /// </summary>
        public ModelBuilder FullUvBox(Vector3 center, Vector3 size)
        { AddBox(center, size, Color.white, -2, -2, -2); return this; }

        /// <summary>
        /// Adds a Quad, then a second copy of the same four vertices whose triangles run b, b+2,
        /// b+1, the reverse winding, so the tile shows from both sides.
        /// </summary>
        public ModelBuilder QuadDouble(float size, int tile)
        {
            Quad(size, tile);
            // Tile 37 gives column tx = 5 and row ty = 2; tc is one cell's width in UV space.
            int tx = tile % 16, ty = tile / 16;
            float h = size / 2f, tc = 1f / 16f;
            int b = v.Count;
            Vector3[] p = { new Vector3(-h, -h, 0), new Vector3(-h, h, 0), new Vector3(h, h, 0), new Vector3(h, -h, 0) };
            Vector2[] m = { new Vector2(0, 0), new Vector2(0, 1), new Vector2(1, 1), new Vector2(1, 0) };
            for (int i = 0; i < 4; i++)
            {
                v.Add(p[i]);
                // Same 1%-inset UVs as Quad, e.g. u runs from 5.01/16 to 5.99/16 for tx = 5.
                uv.Add(new Vector2((tx + .01f + m[i].x * .98f) * tc, (ty + .01f + m[i].y * .98f) * tc));
                col.Add(new Color32(255, 255, 255, 255));
            }
            tri.Add(b); tri.Add(b + 2); tri.Add(b + 1); tri.Add(b); tri.Add(b + 3); tri.Add(b + 2);
            return this;
        }

        public ModelBuilder Quad(float size, int tile)
        {
            int tx = tile % 16, ty = tile / 16;
            float h = size / 2f, tc = 1f / 16f;
            int b = v.Count;
            Vector3[] p = { new Vector3(-h, -h, 0), new Vector3(-h, h, 0), new Vector3(h, h, 0), new Vector3(h, -h, 0) };
            Vector2[] m = { new Vector2(0, 0), new Vector2(0, 1), new Vector2(1, 1), new Vector2(1, 0) };
            for (int i = 0; i < 4; i++)
            {
                v.Add(p[i]);
                // UVs are inset 1% on each edge of the cell, keeping samples off the neighbouring
                // tiles.
                uv.Add(new Vector2((tx + .01f + m[i].x * .98f) * tc, (ty + .01f + m[i].y * .98f) * tc));
                col.Add(new Color32(255, 255, 255, 255));
            }
            tri.Add(b); tri.Add(b + 1); tri.Add(b + 2);
            tri.Add(b); tri.Add(b + 2); tri.Add(b + 3);
            return this;
        }

        /// <summary>
        /// o is the box's minimum corner; Mesher.F rows supply each face's unit-box base corner
        /// (columns 9..11) and two edge vectors (3..5 and 6..8), scaled by size.
        /// </summary>
        private void AddBox(Vector3 center, Vector3 size, Color c, int top, int side, int bottom)
        {
            Vector3 o = center - size * 0.5f;
            for (int f = 0; f < 6; f++)
            {
                int[,] F = Mesher.F;
                int b = v.Count;
                // Face 0 takes top, face 1 takes bottom, every other face takes side.
                int s = (f == 0) ? top : ((f == 1) ? bottom : side);
                float shade = Mesher.FaceShade[f];
                for (int k = 0; k < 4; k++)
                {
                    // Corners k = 0..3 map to (dfl, dup) = (0,0), (0,1), (1,1), (1,0).
                    int dfl = (k == 2 || k == 3) ? 1 : 0;
                    int dup = (k == 1 || k == 2) ? 1 : 0;
                    float x = F[f, 9] + dfl * F[f, 3] + dup * F[f, 6];
                    float y = F[f, 10] + dfl * F[f, 4] + dup * F[f, 7];
                    float z = F[f, 11] + dfl * F[f, 5] + dup * F[f, 8];
                    v.Add(o + new Vector3(x * size.x, y * size.y, z * size.z));
                    // Faces 3 and 4 swap the two UV axes.
                    if (s == -2)
                        uv.Add(new Vector2((f == 3 || f == 4) ? dup : dfl, (f == 3 || f == 4) ? dfl : dup));
                    else if (s < 0)
                        uv.Add(new Vector2(0.5f, 0.5f));
                    else
                    {
                        float u = (f == 3 || f == 4) ? dup : dfl, t2 = (f == 3 || f == 4) ? dfl : dup;
                        float tc = 1f / 16f;
                        // Tile UVs are inset 5% per edge; for s = 17 and u = 0 this is 1.05/16.
                        uv.Add(new Vector2((s % 16 + .05f + u * .9f) * tc, (s / 16 + .05f + t2 * .9f) * tc));
                    }
                    // The face shade scales the tint; each channel is clamped to 0..1 before the
                    // byte conversion, and alpha is always 255.
                    Color cc = c * shade;
                    col.Add(new Color32((byte)(Mathf.Clamp01(cc.r) * 255), (byte)(Mathf.Clamp01(cc.g) * 255), (byte)(Mathf.Clamp01(cc.b) * 255), 255));
                }
                tri.Add(b); tri.Add(b + 1); tri.Add(b + 2); tri.Add(b); tri.Add(b + 2); tri.Add(b + 3);
            }
        }

        // ------------------- extruded item models from atlas alpha -------------------
        private static readonly Dictionary<long, Mesh> extCache = new Dictionary<long, Mesh>();

        public static Mesh ExtrudedMesh(Texture2D atlas, int tile, float size, float thick)
        {
            // Every cached mesh is destroyed on an atlas change, so meshes returned for the
            // previous atlas stop being usable.
            if (extAtlas != atlas)
            {
                foreach (Mesh m in extCache.Values) if (m != null) UnityEngine.Object.Destroy(m);
                extCache.Clear();
                extAtlas = atlas;
            }
            // Tile fills the high 32 bits; size and thick in thousandths fill the low bits, e.g.
            // size 1, thick 0.0625 gives 1000·4096 + 63 = 4096063.
            long key = ((long)tile << 32) | (uint)((Mathf.RoundToInt(size * 1000f) * 4096) + Mathf.RoundToInt(thick * 1000f));
            Mesh mesh;
            // An entry destroyed elsewhere compares equal to null and is rebuilt.
            if (extCache.TryGetValue(key, out mesh) && mesh != null) return mesh;
            mesh = new ModelBuilder().Extruded(atlas, tile, size, thick).ToMesh("item" + tile);
            extCache[key] = mesh;
            return mesh;
        }

        public ModelBuilder Extruded(Texture2D atlas, int tile, float size, float thick)
        {
            // Assumes 16 tiles across; a 512-wide atlas gives res 32 and stp 2, so cell x samples
            // pixel x·2 + 1.
            int res = atlas.width / 16;
            int stp = Mathf.Max(1, res / 16);
            Color[] px;
            // GetPixels throws on an unreadable texture or an out-of-range block; the fallback is
            // a flat double-sided quad.
            try { px = atlas.GetPixels((tile % 16) * res, (tile / 16) * res, res, res); }
            catch (Exception) { return QuadDouble(size, tile); }
            bool[,] a = new bool[16, 16];
            for (int y = 0; y < 16; y++)
                for (int x = 0; x < 16; x++)
                    a[x, y] = px[Mathf.Min(res - 1, y * stp + stp / 2) * res + Mathf.Min(res - 1, x * stp + stp / 2)].a > 0.5f;
            float cell = size / 16f, half = thick * 0.5f;
            int tx = tile % 16, ty = tile / 16;

            for (int y = 0; y < 16; y++)
                for (int x = 0; x < 16; x++)
                {
                    if (!a[x, y]) continue;
                    // Every face of a cell uses the UV of its single sample pixel's centre, so the
                    // cell shows that one texel's colour.
                    Vector2 uvc = new Vector2((tx * res + x * stp + stp * 0.5f) / atlas.width, (ty * res + y * stp + stp * 0.5f) / atlas.height);
                    float x0 = -size / 2 + x * cell, x1 = x0 + cell;
                    float y0 = -size / 2 + y * cell, y1 = y0 + cell;
                    Vector3 A0 = new Vector3(x0, y0, -half), A1 = new Vector3(x1, y0, -half);
                    Vector3 A2 = new Vector3(x1, y1, -half), A3 = new Vector3(x0, y1, -half);
                    Vector3 B0 = new Vector3(x0, y0, half), B1 = new Vector3(x1, y0, half);
                    Vector3 B2 = new Vector3(x1, y1, half), B3 = new Vector3(x0, y1, half);
                    // Front and back are always emitted; the four side faces appear only at the
                    // grid edge or beside a transparent cell, so no walls lie between solid
                    // neighbours.
                    QuadN(B0, B1, B2, B3, Vector3.forward, uvc, 1.00f); // front
                    QuadN(A0, A1, A2, A3, Vector3.back, uvc, 0.85f); // back
                    if (x == 0 || !a[x - 1, y]) QuadN(A0, B0, B3, A3, Vector3.left, uvc, 0.70f);
                    if (x == 15 || !a[x + 1, y]) QuadN(A1, B1, B2, A2, Vector3.right, uvc, 0.70f);
                    if (y == 0 || !a[x, y - 1]) QuadN(A0, A1, B1, B0, Vector3.down, uvc, 0.60f);
                    if (y == 15 || !a[x, y + 1]) QuadN(A3, A2, B2, B3, Vector3.up, uvc, 0.95f);
                }
            return this;
        }

        private void QuadN(Vector3 p0, Vector3 p1, Vector3 p2, Vector3 p3, Vector3 outward, Vector2 uvc, float shade)
        {
            // If the winding's cross product opposes outward, swapping p1 and p3 reverses the
            // order so the face points the intended way.
            if (Vector3.Dot(Vector3.Cross(p1 - p0, p2 - p0), outward) < 0)
            { Vector3 tmp = p1; p1 = p3; p3 = tmp; }
            int b = v.Count;
            v.Add(p0); v.Add(p1); v.Add(p2); v.Add(p3);
            byte cc = (byte)(Mathf.Clamp01(shade) * 255);
            for (int i = 0; i < 4; i++) { uv.Add(uvc); col.Add(new Color32(cc, cc, cc, 255)); }
            tri.Add(b); tri.Add(b + 1); tri.Add(b + 2);
            tri.Add(b); tri.Add(b + 2); tri.Add(b + 3);
        }

        /// <summary>Stable signature of the geometry (positions, colors, UVs, triangles).</summary>
        public long Signature()
        {
            // FNV-1a 64-bit offset basis and prime; unchecked lets the multiply wrap.
            long h = 1469598103934665603;
            unchecked
            {
                for (int i = 0; i < v.Count; i++)
                {
                    // Positions and UVs are rounded to 1/4096 steps, so tiny float differences
                    // hash alike.
                    h = (h ^ Mathf.RoundToInt(v[i].x * 4096f)) * 1099511628211L;
                    h = (h ^ Mathf.RoundToInt(v[i].y * 4096f)) * 1099511628211L;
                    h = (h ^ Mathf.RoundToInt(v[i].z * 4096f)) * 1099511628211L;
                    h = (h ^ (col[i].r | (col[i].g << 8) | (col[i].b << 16) | (col[i].a << 24))) * 1099511628211L;
                    h = (h ^ Mathf.RoundToInt(uv[i].x * 4096f)) * 1099511628211L;
                    h = (h ^ Mathf.RoundToInt(uv[i].y * 4096f)) * 1099511628211L;
                }
                for (int i = 0; i < tri.Count; i++) h = (h ^ tri[i]) * 1099511628211L;
            }
            return h;
        }

        /// <summary>
        /// Copies the lists into a new mesh; the builder keeps its data.
        /// </summary>
        public Mesh ToMesh(string name)
        {
            Mesh m = new Mesh();
            m.name = name;
            m.SetVertices(v);
            m.SetUVs(0, uv);
            m.SetColors(col);
            m.SetTriangles(tri, 0);
            m.RecalculateBounds();
            return m;
        }
    }
}
