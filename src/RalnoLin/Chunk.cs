/*
 * Holds one 16 by 16 column of block bytes, VoxelWorld.H layers high, together with its Unity
 * object, mesh and lamp array. The renderer exists only after EnsureObject has run, so ApplyLights
 * does nothing before then. Destroy releases both the object and the mesh.
 */
using UnityEngine;

namespace RalnoLin
{
    public class Chunk
    {
        public readonly int cx, cz;
        /// <summary>
        /// Layers are stored with y slowest, each taking 256 consecutive bytes, which is the layout
        /// ComputeMaxY scans.
        /// </summary>
        public readonly byte[] data = new byte[16 * 16 * VoxelWorld.H];
        public int maxY;
        public bool modified, meshed;

        public GameObject go;
        public Mesh mesh;
        MeshRenderer mr;
        MaterialPropertyBlock lightBlock;
        public bool lightsDirty = true;
        public readonly Vector4[] lights = new Vector4[16];   // cache des lampes du chunk

        public Chunk(int cx, int cz) { this.cx = cx; this.cz = cz; }

        public void EnsureObject(Transform parent, Material[] mats)
        {
            // A second call keeps the existing object and ignores the new parent and materials.
            if (go != null) return;
            go = new GameObject("Chunk " + cx + "," + cz);
            go.transform.SetParent(parent, false);
            // The chunk coordinates are scaled by 16, so the mesh vertices can stay local to the
            // chunk.
            go.transform.localPosition = new Vector3(cx * 16, 0, cz * 16);
            MeshFilter mf = go.AddComponent<MeshFilter>();
            mr = go.AddComponent<MeshRenderer>();
            mf.sharedMesh = mesh = new Mesh { name = go.name };
            mr.sharedMaterials = mats;
            mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            mr.receiveShadows = false;
        }

        // Pousse les lampes du chunk au shader du monde via un MaterialPropertyBlock.
        public void ApplyLights()
        {
            if (mr == null) return;
            if (lightBlock == null) lightBlock = new MaterialPropertyBlock();
            // All 16 entries are sent on every call, unused ones included.
            lightBlock.SetVectorArray("_AC_Lights", lights);
            mr.SetPropertyBlock(lightBlock);
        }

        public void ComputeMaxY()
        {
            int S = 16;
            // Scans from the top layer down and stops at the first non-zero byte. If only layer 40
            // holds blocks, maxY becomes 40. An all-zero chunk gives 0.
            for (int y = VoxelWorld.H - 1; y >= 0; y--)
            {
                int start = y * S * S;
                for (int i = 0; i < S * S; i++) if (data[start + i] != 0) { maxY = y; return; }
            }
            maxY = 0;
        }

        public void Destroy()
        {
            if (go != null) Object.Destroy(go);
            if (mesh != null) Object.Destroy(mesh);
        }
    }
}
