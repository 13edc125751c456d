/*
 * Stores dedicated-server settings and per-player saves as classes that JsonUtility can serialize.
 * ServerConfig.Load reads server.json, repairs nulls and ranges through Fix, and adds a random
 * gmKey if the key is empty. When the file is absent or unreadable, Load writes defaults instead.
 * Each method that changes a list rebuilds its array and saves at once, and all name and IP checks
 * ignore case. PlayerSave copies a PlayerController's 36 slots, 4 armor slots, health, food and
 * position, restores them with validation, and stores them as JSON per player or in a fixed binary
 * layout.
 */
using System;
using System.IO;
using UnityEngine;

namespace RalnoLin
{
    // Réglages d'un serveur dédié (server.json, dans le dossier de données
    // persistantes). Liste blanche, bannissements, opérateurs, mot de passe :
    // le fichier se réécrit à chaque changement de /ban, /op et consorts.
    [Serializable]
    public class ServerConfig
    {
        public string password = "";            // vide = ouvert à tous
        public bool requireAccount;             // compte obligatoire
        public string[] whitelist = new string[0];   // vide = tout le monde rentre
        public string[] bans = new string[0];
        public string[] ops = new string[0];
        /// <summary>
        /// Fix clamps this to 1..32 when the file is loaded.
        /// </summary>
        public int maxPlayers = 8;
        public string serverName = "Serveur RalnoLin";
        /// <summary>
        /// Fix clamps this to 0..50, and maxClaimRadius to 3..128.
        /// </summary>
        public int claimLimit = 3;             // terrains protégés par joueur
        public int maxClaimRadius = 32;
        public string motd = "";

        public float[] spawn = new float[0];       // point d'apparition, vide = par défaut

        // Gamemasters : pseudos reconnus par IsGM. gmKey est générée au premier
        // chargement si elle manque.
        public string[] gamemasters = new string[] { "Talbevo" };
        public string[] creative = new string[0];   // joueurs en créatif
        public string updateZip = "";                // archive de mise à jour
        /// <summary>
        /// When empty, Load fills it with a GUID in "N" format: 32 hex characters without dashes.
        /// </summary>
        public string gmKey = "";

        /// <summary>
        /// Inside this class the name Path means this property, which is why System.IO.Path is
        /// written out in full here.
        /// </summary>
        public static string Path => System.IO.Path.Combine(Application.persistentDataPath, "server.json");

        public static ServerConfig Load()
        {
            try
            {
                // A missing file, or JSON that parses to null, falls through to fresh defaults
                // below.
                if (File.Exists(Path))
                {
                    var c = JsonUtility.FromJson<ServerConfig>(File.ReadAllText(Path));
                    if (c != null)
                    {
                        c.Fix();
                        // Fix runs first so a null key becomes "" and triggers a new key. The file
                        // is rewritten only when a key was created.
                        if (c.gmKey.Length == 0) { c.gmKey = NewKey(); c.Save(); }
                        return c;
                    }
                }
            }
            catch (Exception e)
            {
                // Le fichier illisible est gardé à côté (server.json.bak) : les valeurs par défaut le remplacent.
                Debug.LogWarning("server.json illisible (gardé dans server.json.bak) : " + e.Message);
                // The copy overwrites any earlier .bak file; a failed copy is ignored so loading
                // can go on.
                try { File.Copy(Path, Path + ".bak", true); } catch (Exception) { }
            }
            // Reached after a missing file or a parse error; in both cases the defaults overwrite
            // server.json.
            var fresh = new ServerConfig { gmKey = NewKey() };
            fresh.Save();
            return fresh;
        }

        /// <summary>
        /// JSON may carry explicit nulls or out-of-range numbers. Fix makes every array and string
        /// non-null so Has and the other members never meet null, and it clamps the numbers.
        /// </summary>
        void Fix()
        {
            if (whitelist == null) whitelist = new string[0];
            if (bans == null) bans = new string[0];
            if (ops == null) ops = new string[0];
            if (password == null) password = "";
            if (motd == null) motd = "";
            if (gamemasters == null) gamemasters = new string[0];
            if (gmKey == null) gmKey = "";
            if (creative == null) creative = new string[0];
            if (updateZip == null) updateZip = "";
            // For example, 0 becomes 1 and 100 becomes 32.
            maxPlayers = Mathf.Clamp(maxPlayers, 1, 32);
            if (serverName == null || serverName.Length == 0) serverName = "Serveur RalnoLin";
            claimLimit = Mathf.Clamp(claimLimit, 0, 50);
            maxClaimRadius = Mathf.Clamp(maxClaimRadius, 3, 128);
            if (spawn == null) spawn = new float[0];
        }

        public void Save()
        {
            // Written as indented JSON; if writing fails, a warning is logged and the in-memory
            // values stay as they are.
            try { File.WriteAllText(Path, JsonUtility.ToJson(this, true)); }
            catch (Exception e) { Debug.LogWarning("server.json non sauvegardé : " + e.Message); }
        }

        /// <summary>
        /// A null value never matches, and "Bob" matches "bob".
        /// </summary>
        static bool Has(string[] list, string v)
        {
            if (v == null) return false;
            foreach (var s in list)
                if (string.Equals(s, v, StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }

        static string NewKey() => Guid.NewGuid().ToString("N");

        public bool IsGM(string name) => Has(gamemasters, name);
        /// <summary>
        /// IPs are checked against the same bans list as names, so Ban accepts either form.
        /// </summary>
        public bool IsBanned(string name, string ip) => Has(bans, name) || (ip != null && Has(bans, ip));
        public bool IsOp(string name) => Has(ops, name);
        public bool Allowed(string name) => whitelist.Length == 0 || Has(whitelist, name);

        /// <summary>
        /// A value already present in any letter case is not added again. A new array is returned
        /// and assigned, so the old one is never changed.
        /// </summary>
        static string[] With(string[] list, string v)
        {
            var l = new System.Collections.Generic.List<string>(list);
            if (!Has(list, v)) l.Add(v);
            return l.ToArray();
        }
        /// <summary>
        /// Removes every entry equal to v regardless of case.
        /// </summary>
        static string[] Without(string[] list, string v)
        {
            var l = new System.Collections.Generic.List<string>();
            foreach (var s in list) if (!string.Equals(s, v, StringComparison.OrdinalIgnoreCase)) l.Add(s);
            return l.ToArray();
        }
        public bool IsCreative(string name) => Has(creative, name);
        public void SetCreative(string name, bool on) { creative = on ? With(creative, name) : Without(creative, name); Save(); }

        public void Ban(string v) { bans = With(bans, v); Save(); }
        public void Unban(string v) { bans = Without(bans, v); Save(); }
        public void Op(string v) { ops = With(ops, v); Save(); }
        public void Deop(string v) { ops = Without(ops, v); Save(); }
    }

    // Ce qu'un joueur laisse quand il quitte : inventaire, vie, faim, place.
    // Clé = pseudo.
    [Serializable]
    public class PlayerSave
    {
        public string name = "";
        // 0 = vide.
        public int[] ids = new int[36];
        public int[] counts = new int[36];
        public int[] durs = new int[36];      // usure
        // slots d'armure, 0 = vide
        public int[] aIds = new int[4];
        public int[] aCounts = new int[4];
        public int[] aDurs = new int[4];
        public float health = 20f;
        public float food = 20f;
        public float x, y, z;
        public bool hasPos;

        public static PlayerSave Capture(PlayerController p, string name)
        {
            // hasPos marks x, y and z as meaningful for this save.
            var s = new PlayerSave { name = name, health = p.health, food = p.food, x = p.pos.x, y = p.pos.y, z = p.pos.z, hasPos = true };
            for (int i = 0; i < 36; i++)
            {
                var st = p.inv.slots[i];
                // An empty stack is stored as ItemId.None, and every id goes through a byte cast.
                s.ids[i] = (byte)(st.Empty ? ItemId.None : st.id);
                s.counts[i] = st.count;
                s.durs[i] = st.dur;
            }
            for (int i = 0; i < 4; i++)
            {
                var st = p.inv.armor[i];
                s.aIds[i] = (byte)(st.Empty ? ItemId.None : st.id);
                s.aCounts[i] = st.count;
                s.aDurs[i] = st.dur;
            }
            return s;
        }

        public void ApplyTo(PlayerController p)
        {
            for (int i = 0; i < 36; i++)
            {
                // A slot is restored only for a nonzero id that Items.Info knows; otherwise it
                // gets an empty default stack. Counts are clamped, so 0 becomes 1 and 200 becomes
                // 64.
                p.inv.slots[i] = (ids[i] != 0 && Items.Info((ItemId)(byte)ids[i]) != null)
                    ? new ItemStack { id = (ItemId)(byte)ids[i], count = Mathf.Clamp(counts[i], 1, 64), dur = durs[i] }
                    : default;
            }
            for (int i = 0; i < 4; i++)
            {
                // Armor count is always set to 1, so the saved aCounts are not used on restore.
                p.inv.armor[i] = (aIds[i] != 0 && Items.Info((ItemId)(byte)aIds[i]) != null)
                    ? new ItemStack { id = (ItemId)(byte)aIds[i], count = 1, dur = aDurs[i] }
                    : default;
            }
            // A saved health of 0 or less leaves the controller's current health in place, and
            // anything else is capped at 20.
            if (health > 0) p.health = Mathf.Min(health, 20f);
            p.food = Mathf.Clamp(food, 0f, 20f);
        }

        // Format binaire compact : vie, faim, puis chaque case.
        public void Write(BinaryWriter w)
        {
            // The layout is two floats (8 bytes), then 40 records of ushort id, ushort count and
            // short dur (6 bytes each): 248 bytes in total. Read must follow the same order; name
            // and position are not included.
            w.Write(health);
            w.Write(food);
            for (int i = 0; i < 36; i++) { w.Write((ushort)ids[i]); w.Write((ushort)counts[i]); w.Write((short)durs[i]); }
            for (int i = 0; i < 4; i++) { w.Write((ushort)aIds[i]); w.Write((ushort)aCounts[i]); w.Write((short)aDurs[i]); }
        }

        public void Read(BinaryReader r)
        {
            health = r.ReadSingle();
            food = r.ReadSingle();
            // If either value is NaN, both are reset to 20.
            if (float.IsNaN(health) || float.IsNaN(food)) { health = 20f; food = 20f; }
            for (int i = 0; i < 36; i++) { ids[i] = r.ReadUInt16(); counts[i] = r.ReadUInt16(); durs[i] = r.ReadInt16(); }
            for (int i = 0; i < 4; i++) { aIds[i] = r.ReadUInt16(); aCounts[i] = r.ReadUInt16(); aDurs[i] = r.ReadInt16(); }
        }

        static string Safe(string n)
        {
            // Characters not allowed in file names become '_', and lowercasing makes "Bob" and
            // "bob" share one file.
            foreach (char c in Path.GetInvalidFileNameChars()) n = n.Replace(c, '_');
            return n.ToLowerInvariant();
        }

        public static string PathOf(string dir, string name) => Path.Combine(dir, Safe(name) + ".json");

        public static PlayerSave LoadFrom(string dir, string name)
        {
            try
            {
                var file = PathOf(dir, name);
                // A missing or unreadable file gives null, and any exception is swallowed.
                if (File.Exists(file)) return JsonUtility.FromJson<PlayerSave>(File.ReadAllText(file));
            }
            catch (Exception) { }
            return null;
        }

        public void SaveTo(string dir)
        {
            try
            {
                // Creates the folder if it is absent; the JSON is written without indentation.
                System.IO.Directory.CreateDirectory(dir);
                File.WriteAllText(PathOf(dir, name), JsonUtility.ToJson(this));
            }
            catch (Exception e) { Debug.LogWarning("Joueur non sauvegardé : " + e.Message); }
        }
    }
}
