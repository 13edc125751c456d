using System.Collections.Generic;
using UnityEngine;

namespace RalnoLin
{
    // Écoulement de l'eau par niveaux (Water = source, Flow1..Flow7 de plus en plus loin).
    // Une case d'air ou d'eau courante prend le niveau du voisin le plus haut + 1, ou Flow1 sous
    // de l'eau ; au-delà de Flow7, ou sans voisin qui l'alimente, elle s'assèche. Une eau qui
    // tombe (rien de plein dessous) ne s'étale pas. La lave ne coule pas (wiki : seau de lave).
    // Toute case écrite réveille ses voisines ; chez un client le serveur fait couler l'eau.
    public static class Fluids
    {
        public static bool Enabled = true;
        const float StepTime = 0.25f;
        const int MaxPerStep = 4096;
        static HashSet<Vector3Int> next = new HashSet<Vector3Int>(), now = new HashSet<Vector3Int>();
        static float acc;
        static readonly int[] DX = { 1, -1, 0, 0 }, DZ = { 0, 0, 1, -1 };

        public static void Wake(int x, int y, int z)
        {
            if (!Enabled) return;
            next.Add(new Vector3Int(x, y, z));
            next.Add(new Vector3Int(x + 1, y, z)); next.Add(new Vector3Int(x - 1, y, z));
            next.Add(new Vector3Int(x, y + 1, z)); next.Add(new Vector3Int(x, y - 1, z));
            next.Add(new Vector3Int(x, y, z + 1)); next.Add(new Vector3Int(x, y, z - 1));
        }

        public static void Clear() { next.Clear(); acc = 0f; }

        // Chaque image (hôte ou partie seule) : un pas d'écoulement tous les quarts de seconde.
        public static void Tick(VoxelWorld w, float dt)
        {
            if (!Enabled) return;
            acc = Mathf.Min(acc + dt, 1f);
            while (acc >= StepTime) { acc -= StepTime; Step(w); }
        }

        // Fait couler tout de suite, au plus n pas (une scène posée d'un coup).
        public static void Settle(VoxelWorld w, int n)
        {
            for (int i = 0; i < n && next.Count > 0; i++) Step(w);
        }

        static void Step(VoxelWorld w)
        {
            if (next.Count == 0) return;
            var t = now; now = next; next = t;
            int count = 0;
            foreach (Vector3Int c in now)
            {
                if (++count > MaxPerStep) { next.Add(c); continue; }
                B b = w.GetBlock(c.x, c.y, c.z);
                if (b != B.Air && !Blocks.IsFlow(b)) continue;
                B want = Want(w, c.x, c.y, c.z);
                if (want != b) w.SetBlock(c.x, c.y, c.z, want);
            }
            now.Clear();
        }

        static B Want(VoxelWorld w, int x, int y, int z)
        {
            if (y < 0 || y >= VoxelWorld.H) return B.Air;
            if (Blocks.IsWater(w.GetBlock(x, y + 1, z))) return B.Flow1;
            int best = 8;
            for (int i = 0; i < 4; i++)
            {
                B n = w.GetBlock(x + DX[i], y, z + DZ[i]);
                if (!Blocks.IsWater(n)) continue;
                B under = w.GetBlock(x + DX[i], y - 1, z + DZ[i]);
                if (under == B.Air || Blocks.IsFlow(under)) continue;
                best = Mathf.Min(best, Blocks.WaterLevel(n) + 1);
            }
            return best <= 7 ? Blocks.Flow(best) : B.Air;
        }
    }
}
