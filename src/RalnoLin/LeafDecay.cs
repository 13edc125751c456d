using System.Collections.Generic;
using UnityEngine;

namespace RalnoLin
{
    // Quand on coupe un tronc, le feuillage qui ne tient plus à aucun tronc (à 4 feuilles près)
    // tombe peu à peu, avec ce qu'il laisse (bâton, pomme, pousse). Chez l'hôte ou en solo :
    // un client envoie le tronc coupé à l'hôte.
    public static class LeafDecay
    {
        struct Timed { public Vector3Int cell; public float t; }
        static readonly List<Timed> cuts = new List<Timed>(), falls = new List<Timed>();
        static readonly HashSet<Vector3Int> queued = new HashSet<Vector3Int>();
        static readonly Queue<KeyValuePair<Vector3Int, int>> bfs = new Queue<KeyValuePair<Vector3Int, int>>();
        static readonly HashSet<Vector3Int> seen = new HashSet<Vector3Int>();
        static readonly List<ItemStack> loot = new List<ItemStack>();
        static readonly Vector3Int[] Dirs = { Vector3Int.up, Vector3Int.down, Vector3Int.left, Vector3Int.right, new Vector3Int(0, 0, 1), new Vector3Int(0, 0, -1) };

        // Feuilles en attente de chute (et coupes pas encore examinées).
        public static int Pending => cuts.Count + falls.Count;

        // Appelé avant ou après que la case se vide : on regarde un peu plus tard.
        public static void OnLogBroken(B b, Vector3Int cell)
        {
            if (b != B.Log && b != B.EtherLog) return;
            cuts.Add(new Timed { cell = cell, t = 0.5f });
        }

        static bool IsLeaf(B b) { return b == B.Leaves || b == B.EtherLeaves; }

        // Chaque image (hôte ou partie seule).
        public static void Tick(VoxelWorld w, float dt)
        {
            for (int i = cuts.Count - 1; i >= 0; i--)
            {
                Timed c = cuts[i];
                c.t -= dt; cuts[i] = c;
                if (c.t > 0f) continue;
                cuts.RemoveAt(i);
                Scan(w, c.cell);
            }
            for (int i = falls.Count - 1; i >= 0; i--)
            {
                Timed f = falls[i];
                f.t -= dt; falls[i] = f;
                if (f.t > 0f) continue;
                falls.RemoveAt(i);
                queued.Remove(f.cell);
                Fall(w, f.cell);
            }
        }

        static void Scan(VoxelWorld w, Vector3Int at)
        {
            for (int dy = -2; dy <= 6; dy++)
                for (int dz = -4; dz <= 4; dz++)
                    for (int dx = -4; dx <= 4; dx++)
                    {
                        var p = new Vector3Int(at.x + dx, at.y + dy, at.z + dz);
                        if (!IsLeaf(w.GetBlock(p.x, p.y, p.z)) || queued.Contains(p) || Held(w, p)) continue;
                        queued.Add(p);
                        falls.Add(new Timed { cell = p, t = Random.Range(0.3f, 6f) });
                    }
        }

        // Un tronc à 4 pas au plus, en passant de feuille en feuille.
        static bool Held(VoxelWorld w, Vector3Int start)
        {
            bfs.Clear(); seen.Clear();
            bfs.Enqueue(new KeyValuePair<Vector3Int, int>(start, 0));
            seen.Add(start);
            while (bfs.Count > 0)
            {
                var cur = bfs.Dequeue();
                foreach (Vector3Int d in Dirs)
                {
                    Vector3Int n = cur.Key + d;
                    if (!seen.Add(n)) continue;
                    B b = w.GetBlock(n.x, n.y, n.z);
                    if (b == B.Log || b == B.EtherLog) return true;
                    if (IsLeaf(b) && cur.Value < 3) bfs.Enqueue(new KeyValuePair<Vector3Int, int>(n, cur.Value + 1));
                }
            }
            return false;
        }

        static void Fall(VoxelWorld w, Vector3Int p)
        {
            B b = w.GetBlock(p.x, p.y, p.z);
            if (!IsLeaf(b) || Held(w, p)) return;                 // remplacée, ou un tronc a été reposé
            w.SetBlock(p.x, p.y, p.z, B.Air);
            Game g = Game.I;
            if (g == null) return;                                // monde sans partie : rien à lâcher
            var at = new Vector3(p.x + 0.5f, p.y + 0.5f, p.z + 0.5f);
            loot.Clear();
            Items.Drops(b, null, loot);
            foreach (ItemStack s in loot) g.drops.Spawn(s, at, new Vector3(Random.Range(-1f, 1f), 1f, Random.Range(-1f, 1f)), 0.5f);
            if (g.leafFx != null) g.leafFx.Spawn(at, b == B.EtherLeaves, 3);
        }
    }
}
