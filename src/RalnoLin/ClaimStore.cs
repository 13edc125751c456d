/*
 * Stores rectangular build-protection zones on the XZ plane, each with an owner name and trusted
 * names, and decides who may build on a column. The list loads from claims.json in the given
 * directory and is rewritten after each successful Create or Remove. An empty directory disables
 * both reading and saving. Write and Read carry the same list in a separate binary form, and Read
 * replaces the list. Name comparisons ignore case, and operators pass every build check.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace RalnoLin
{
    // Protection de zone : un rectangle appartenant a un joueur et a ses membres de
    // confiance. Qui n'est pas membre ne construit pas ; l'operateur passe outre.
    // Les zones sont sauvegardees dans claims.json.

    [Serializable]
    public class Claim
    {
        public int id;
        public string owner = "";                      // nom du proprietaire (exact)
        public List<string> trusted = new List<string>();
        public int x1, z1, x2, z2;                     // inclus, normalises (x1<=x2, z1<=z2)

        public bool Contains(int x, int z) { return x >= x1 && x <= x2 && z >= z1 && z <= z2; }
        public bool Overlaps(int ax1, int az1, int ax2, int az2)
        {
            // Bounds are inclusive, so ranges that share only a border count as overlapping. For
            // example, x 0..4 and 4..8 overlap at 4.
            return !(ax2 < x1 || ax1 > x2 || az2 < z1 || az1 > z2);
        }
        public bool IsMember(string name)
        {
            // Case is ignored for the owner and for trusted names alike.
            if (string.Equals(owner, name, StringComparison.OrdinalIgnoreCase)) return true;
            foreach (string t in trusted)
                if (string.Equals(t, name, StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }
    }

    [Serializable]
    class ClaimSave { public List<Claim> list = new List<Claim>(); public int next = 1; }

    public class ClaimStore
    {
        string path;
        public readonly List<Claim> list = new List<Claim>();
        int next = 1;

        public ClaimStore(string dir)
        {
            if (string.IsNullOrEmpty(dir)) return;
            path = Path.Combine(dir, "claims.json");
            // A missing or unreadable file only logs a warning, and the store starts empty.
            try
            {
                if (File.Exists(path))
                {
                    ClaimSave d = JsonUtility.FromJson<ClaimSave>(File.ReadAllText(path));
                    // A stored counter of 0 or below still restarts ids at 1.
                    if (d != null) { list.AddRange(d.list); next = Mathf.Max(1, d.next); }
                }
            }
            catch (Exception e) { Debug.LogWarning("claims.json illisible : " + e.Message); }
        }

        public void Save()
        {
            if (path == null) return;
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                File.WriteAllText(path, JsonUtility.ToJson(new ClaimSave { list = list, next = next }));
            }
            catch (Exception e) { Debug.LogWarning("claims.json non sauvegardé : " + e.Message); }
        }

        // Zone qui couvre (x,z) ; la premiere trouvee.
        public Claim At(int x, int z)
        {
            // Linear scan in list order. Returns null when no claim covers the column.
            for (int i = 0; i < list.Count; i++) if (list[i].Contains(x, z)) return list[i];
            return null;
        }
        public bool CanBuild(string name, bool op, int x, int z)
        {
            if (op) return true;
            Claim c = At(x, z);
            // Unclaimed columns are open to everyone.
            return c == null || c.IsMember(name);
        }
        public int CountOf(string owner)
        {
            int n = 0;
            for (int i = 0; i < list.Count; i++)
                if (string.Equals(list[i].owner, owner, StringComparison.OrdinalIgnoreCase)) n++;
            return n;
        }
        // Protege le carre de rayon r autour de (cx,cz) (2r+1 de cote). Null + raison sinon.
        public Claim Create(string owner, int cx, int cz, int r, int limit, out string why)
        {
            why = null;
            // The limit counts the owner's claims ignoring case, so a limit of 3 refuses a fourth.
            if (CountOf(owner) >= limit) { why = Loc.F("Vous avez déjà {0} zones protégées.", limit); return null; }
            // For cx=10, cz=-5 and r=2, the claim covers x 8..12 and z -7..-3, a 5 by 5 square.
            int x1 = cx - r, x2 = cx + r, z1 = cz - r, z2 = cz + r;
            for (int i = 0; i < list.Count; i++)
                if (list[i].Overlaps(x1, z1, x2, z2)) { why = Loc.F("Cette zone touche celle de {0}.", list[i].owner); return null; }
            // Takes the counter and then advances it, so removing a claim does not free its id.
            Claim c = new Claim { id = next++, owner = owner, x1 = x1, z1 = z1, x2 = x2, z2 = z2 };
            list.Add(c);
            Save();
            return c;
        }
        public bool Remove(Claim c)
        {
            bool ok = list.Remove(c);
            if (ok) Save();
            return ok;
        }

        public void Write(BinaryWriter w)
        {
            // Record order is count, then id, owner, bounds, trusted count and names. Read expects
            // exactly this order.
            w.Write((ushort)list.Count);
            for (int i = 0; i < list.Count; i++)
            {
                Claim c = list[i];
                w.Write(c.id); w.Write(c.owner);
                w.Write(c.x1); w.Write(c.z1); w.Write(c.x2); w.Write(c.z2);
                // At most 40 trusted names are written per claim, so a receiver sees only the
                // first 40.
                int n = Mathf.Min(40, c.trusted.Count);
                w.Write((byte)n);
                for (int j = 0; j < n; j++) w.Write(c.trusted[j]);
            }
        }
        public void Read(BinaryReader r)
        {
            // Replaces the whole list. The id counter is left unchanged.
            list.Clear();
            int n = r.ReadUInt16();
            for (int i = 0; i < n; i++)
            {
                Claim c = new Claim();
                c.id = r.ReadInt32(); c.owner = r.ReadString();
                c.x1 = r.ReadInt32(); c.z1 = r.ReadInt32(); c.x2 = r.ReadInt32(); c.z2 = r.ReadInt32();
                int t = r.ReadByte();
                for (int j = 0; j < t; j++) c.trusted.Add(r.ReadString());
                list.Add(c);
            }
        }
    }
}
