using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace RalnoLin
{
    /// <summary>
    /// The saved form of one chest cell: its coordinates and only its own 27 slots. A double chest
    /// is saved as two of these and joined again on the next Open.
    /// </summary>
    [Serializable]
    class ChestCell { public int x, y, z; public ItemStack[] slots; }

    [Serializable]
    class ChestSave { public List<ChestCell> list = new List<ChestCell>(); }

    // Le contenu des coffres d'une dimension, par case ; chests.json dans le dossier de la dimension.
    // Un coffre que la génération du monde a posé se remplit une fois, au premier regard (Loot),
    // d'après la graine et la case. Deux coffres côte à côte ne font qu'un (54 cases).
    public class ChestStore
    {
        /// <summary>
        /// Slot count of a single chest. A double chest is one shared array of 2 × 27 = 54 slots.
        /// </summary>
        const int Size = 27;
        /// <summary>
        /// When this is null, Settle never splits a double chest, Open never joins two chests, and
        /// Save never forgets a cell.
        /// </summary>
        public Func<Vector3Int, bool> IsChest;    // le bloc de cette case est-il encore un coffre ?

        // Une case : son tableau (27, ou 54 partagé avec le coffre voisin) et où commence sa moitié.
        class Box { public ItemStack[] slots; public int off; }

        readonly string path;
        readonly int seed;
        /// <summary>
        /// Each cell of a double chest has its own Box, but both Boxes point at the same 54-slot
        /// array. Partner finds the other half through that shared array.
        /// </summary>
        readonly Dictionary<Vector3Int, Box> map = new Dictionary<Vector3Int, Box>();
        /// <summary>
        /// Only the four horizontal neighbours count. Chests stacked vertically never join.
        /// </summary>
        static readonly Vector3Int[] Sides = { new Vector3Int(1, 0, 0), new Vector3Int(-1, 0, 0), new Vector3Int(0, 0, 1), new Vector3Int(0, 0, -1) };

        /// <summary>
        /// With no directory, path stays null. The store then lives in memory only, and Save
        /// neither writes nor prunes.
        /// </summary>
        public ChestStore(string dir, int seed)
        {
            this.seed = seed;
            if (string.IsNullOrEmpty(dir)) return;
            path = Path.Combine(dir, "chests.json");
            try
            {
                if (File.Exists(path))
                {
                    ChestSave d = JsonUtility.FromJson<ChestSave>(File.ReadAllText(path));
                    if (d != null && d.list != null)
                        foreach (ChestCell c in d.list)
                        {
                            var a = new ItemStack[Size];
                            // Saved arrays are cut or padded to 27. Every loaded cell starts as a
                            // single chest with off 0.
                            if (c.slots != null) Array.Copy(c.slots, a, Mathf.Min(Size, c.slots.Length));
                            map[new Vector3Int(c.x, c.y, c.z)] = new Box { slots = a };
                        }
                }
            }
            catch (Exception e)
            {
                // Gardé à côté : la prochaine sauvegarde réécrit chests.json.
                Debug.LogWarning("chests.json illisible (gardé dans chests.json.bak) : " + e.Message);
                // This overwrites any earlier .bak. Errors here are ignored so that a failed copy
                // never stops loading.
                try { File.Copy(path, path + ".bak", true); } catch (Exception) { }
            }
        }

        /// <summary>Un coffre posé par le joueur : vide, sans butin.</summary>
        public void Place(Vector3Int cell) { map[cell] = new Box { slots = new ItemStack[Size] }; }

        // La case, créée au premier regard : remplie par la table de butin si la génération l'a posée.
        Box Get(Vector3Int c)
        {
            Box b;
            // A cell already in the map is returned as it is, so loot is rolled at most once per
            // cell.
            if (map.TryGetValue(c, out b)) return b;
            // The cell is registered before filling. Save keeps loot cells even when they are
            // empty, so a looted chest is not filled again after reload.
            map[c] = b = new Box { slots = new ItemStack[Size] };
            string table = WorldGen.ChestTable(c);
            // Multiplication binds tighter than ^, so this is seed ^ (x·73856093) ^ (y·19349663) ^
            // (z·83492791), with int overflow wrapping. The same seed and cell always give the
            // same loot.
            if (table != null) Loot.Fill(b.slots, table, new System.Random(seed ^ c.x * 73856093 ^ c.y * 19349663 ^ c.z * 83492791));
            return b;
        }

        /// <summary>
        /// Always a fresh 27-slot copy starting at off. For a single chest (off 0) this copies the
        /// whole array.
        /// </summary>
        static ItemStack[] Half(Box b)
        {
            var h = new ItemStack[Size];
            Array.Copy(b.slots, b.off, h, 0, Size);
            return h;
        }

        /// <summary>
        /// Finds the other half of a double chest: a neighbour with a different Box but the same
        /// slots array. When there is none, n is c and nb is null.
        /// </summary>
        bool Partner(Vector3Int c, Box b, out Vector3Int n, out Box nb)
        {
            foreach (Vector3Int s in Sides)
            {
                n = c + s;
                if (map.TryGetValue(n, out nb) && nb != b && nb.slots == b.slots) return true;
            }
            n = c; nb = null;
            return false;
        }

        // Un double coffre dont le voisin n'est plus un coffre (ou a été reposé) : chacun reprend sa moitié.
        void Settle(Vector3Int c, Box b)
        {
            // Single chests have nothing to split.
            if (b.slots.Length <= Size) return;
            Vector3Int n; Box nb;
            bool found = Partner(c, b, out n, out nb);
            // Stays joined only while the partner is found and is still a chest, or when there is
            // no IsChest check.
            if (found && (IsChest == null || IsChest(n))) return;
            // The partner is split too, so each cell keeps only its own 27 slots and the two no
            // longer share an array.
            if (found) { nb.slots = Half(nb); nb.off = 0; }
            b.slots = Half(b); b.off = 0;
        }

        /// <summary>Les cases du coffre de cette case : 27, ou 54 pour un double coffre.</summary>
        public ItemStack[] Open(Vector3Int cell)
        {
            Box b = Get(cell);
            Settle(cell, b);
            // A chest that is already double, or has no IsChest check, is never joined again.
            if (b.slots.Length > Size || IsChest == null) return b.slots;
            foreach (Vector3Int s in Sides)
            {
                Vector3Int n = cell + s;
                if (!IsChest(n)) continue;
                Box nb = Get(n);
                Settle(n, nb);
                // A neighbour already joined to another chest is skipped, so a chest joins at most
                // one neighbour.
                if (nb.slots.Length > Size) continue;
                // La moitié de la case la plus à l'ouest (puis au nord) vient en premier.
                bool first = cell.x < n.x || (cell.x == n.x && cell.z < n.z);
                var a = new ItemStack[Size * 2];
                // Example: cell (5,y,3) with neighbour (6,y,3) gives first = true. The cell's
                // slots go to 0–26, the neighbour's to 27–53, and the offsets are 0 and 27.
                Array.Copy(b.slots, 0, a, first ? 0 : Size, Size);
                Array.Copy(nb.slots, 0, a, first ? Size : 0, Size);
                // Both Boxes now hold this one array, so a change seen through either cell reaches
                // the same slots. Partner relies on this reference equality.
                b.slots = nb.slots = a;
                b.off = first ? 0 : Size;
                nb.off = first ? Size : 0;
                return a;
            }
            return b.slots;
        }

        static bool IsEmpty(ItemStack[] a)
        {
            foreach (ItemStack st in a) if (!st.Empty) return false;
            return true;
        }

        // Une case qui n'est plus un coffre et ne contient rien est oubliée : un coffre cassé a rendu
        // son contenu. Celle qui contient encore quelque chose est gardée (tronçon non chargé), comme
        // celle d'un coffre de butin (sinon il se remplirait de nouveau).
        public void Save()
        {
            // No directory: nothing is written and no cell is pruned.
            if (path == null) return;
            var d = new ChestSave();
            var gone = new List<Vector3Int>();
            foreach (KeyValuePair<Vector3Int, Box> kv in map)
            {
                Vector3Int c = kv.Key;
                // Only this cell's half is stored, so the two cells of a double chest become two
                // 27-slot entries.
                ItemStack[] slots = Half(kv.Value);
                // A cell is forgotten only if all of these hold: its block is no longer a chest,
                // its half is empty, and world generation put no loot table there.
                if (IsChest != null && !IsChest(c) && IsEmpty(slots) && WorldGen.ChestTable(c) == null) { gone.Add(c); continue; }
                d.list.Add(new ChestCell { x = c.x, y = c.y, z = c.z, slots = slots });
            }
            // Removed after the loop, since a Dictionary can't change while it is being
            // enumerated.
            foreach (Vector3Int c in gone) map.Remove(c);
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                File.WriteAllText(path, JsonUtility.ToJson(d));
            }
            catch (Exception e) { Debug.LogWarning("chests.json non sauvegardé : " + e.Message); }
        }
    }
}
