/*
 * Shows short-lived falling leaves as small textured quads: Spawn creates up to 240 leaf objects
 * sharing one material and one of two meshes, built on the first call. Update moves each unlanded
 * leaf with a swaying drift, marks it landed when it enters a solid or water block, and destroys
 * it when its life runs out. Clear destroys them all at once.
 */
using System.Collections.Generic;
using UnityEngine;

namespace RalnoLin
{
    // Feuilles qui tombent en voletant (feuillage qui se défait), puis se posent et s'effacent.
    public class FallingLeaves : MonoBehaviour
    {
        public VoxelWorld world;
        const int Max = 240;

        class Leaf { public Transform t; public Vector3 pos, vel; public float life, phase, spin; public bool landed; }
        readonly List<Leaf> list = new List<Leaf>();
        Mesh green, ether;
        Material mat;

        Mesh Quad(int tile)
        {
            // A 0.18-wide quad whose UVs pick one tile of a 16 × 16 atlas: tile 17 gives u = v =
            // 1/16.
            float h = 0.09f, u = (tile % 16) / 16f, v = (tile / 16) / 16f, s = 1f / 16f;
            var m = new Mesh { name = "feuille" };
            m.SetVertices(new List<Vector3> { new Vector3(-h, 0, -h), new Vector3(-h, 0, h), new Vector3(h, 0, h), new Vector3(h, 0, -h) });
            m.SetUVs(0, new List<Vector2> { new Vector2(u, v), new Vector2(u, v + s), new Vector2(u + s, v + s), new Vector2(u + s, v) });
            m.SetColors(new List<Color32> { new Color32(255, 255, 255, 255), new Color32(255, 255, 255, 255), new Color32(255, 255, 255, 255), new Color32(255, 255, 255, 255) });
            m.SetTriangles(new List<int> { 0, 1, 2, 0, 2, 3 }, 0);
            m.RecalculateBounds();
            return m;
        }

        // n feuilles autour de pos ; ether : feuillage turquoise de l'Éther.
        public void Spawn(Vector3 pos, bool ether, int n)
        {
            // The first Spawn builds the material and both meshes; later calls reuse them.
            if (mat == null)
            {
                mat = Mats.Make("Shaders/AetherionVoxel", world != null ? world.Atlas : null);
                mat.SetFloat("_Cull", 0f); mat.SetFloat("_Cutoff", 0.5f);
                green = Quad(Blocks.LeavesT); this.ether = Quad(Blocks.EtherLeavesT);
            }
            // Once the list holds Max leaves, the rest of n is dropped.
            for (int i = 0; i < n && list.Count < Max; i++)
            {
                var go = new GameObject("Feuille");
                go.transform.SetParent(transform, false);
                // The parameter ether shadows the mesh field, so the mesh is reached through
                // this.ether.
                go.AddComponent<MeshFilter>().sharedMesh = ether ? this.ether : green;
                go.AddComponent<MeshRenderer>().sharedMaterial = mat;
                var l = new Leaf
                {
                    t = go.transform,
                    pos = pos + new Vector3(Random.Range(-0.4f, 0.4f), Random.Range(-0.3f, 0.3f), Random.Range(-0.4f, 0.4f)),
                    vel = new Vector3(Random.Range(-0.3f, 0.3f), -Random.Range(0.6f, 1.1f), Random.Range(-0.3f, 0.3f)),
                    life = Random.Range(5f, 8f), phase = Random.Range(0f, 6.3f), spin = Random.Range(-120f, 120f)
                };
                l.t.position = l.pos;
                list.Add(l);
            }
        }

        public void Clear()
        {
            foreach (Leaf l in list) if (l.t != null) Destroy(l.t.gameObject);
            list.Clear();
        }

        void Update()
        {
            // Follows the world's atlas if it changes after the material was made.
            if (mat != null && world != null && mat.mainTexture != world.Atlas) mat.mainTexture = world.Atlas;
            // Capping dt at 0.05 limits a leaf's fall per frame to about 0.055 blocks after a long
            // frame.
            float dt = Mathf.Min(Time.deltaTime, 0.05f), now = Time.time;
            // Walking backward lets RemoveAt drop a leaf without skipping the next one.
            for (int i = list.Count - 1; i >= 0; i--)
            {
                Leaf l = list[i];
                l.life -= dt;
                if (l.life <= 0f) { if (l.t != null) Destroy(l.t.gameObject); list.RemoveAt(i); continue; }
                if (!l.landed)
                {
                    l.pos += new Vector3(l.vel.x + Mathf.Sin(now * 2.1f + l.phase) * 0.7f, l.vel.y, l.vel.z + Mathf.Cos(now * 1.7f + l.phase) * 0.5f) * dt;
                    int x = Mathf.FloorToInt(l.pos.x), y = Mathf.FloorToInt(l.pos.y), z = Mathf.FloorToInt(l.pos.z);
                    B b = world != null ? world.GetBlock(x, y, z) : B.Air;
                    // Below y = -20 a leaf lands too, so one falling into the void still ends.
                    if (Blocks.IsSolid(b) || Blocks.IsWater(b) || l.pos.y < -20f)
                    {
                        l.landed = true;
                        // A landed leaf rests just above the block it entered and keeps at most
                        // 1.5 seconds of life.
                        l.pos.y = y + 1.02f;
                        l.life = Mathf.Min(l.life, 1.5f);
                    }
                }
                l.t.position = l.pos;
                // Landed leaves lie flat with a fixed yaw; falling ones tumble on all three axes.
                l.t.rotation = l.landed ? Quaternion.Euler(0, l.phase * 57f, 0)
                    : Quaternion.Euler(Mathf.Sin(now * 3f + l.phase) * 40f, l.phase * 57f + now * l.spin, Mathf.Cos(now * 2.5f + l.phase) * 30f);
            }
        }
    }
}
