/*
 * Lists, creates, deletes and backs up world folders under Root, each identified by its folder
 * name and described by a world.json holding a WorldInfo. Create turns the world name into a free
 * folder name through FreeId and writes the new record with Save. MigrateLegacy moves the old
 * single save folder into this layout under a new id. File errors are logged as warnings and never
 * thrown to callers.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using UnityEngine;

namespace RalnoLin
{
    // Les mondes du joueur : un dossier par monde sous {persistentDataPath}/worlds, avec sa
    // fiche world.json, ses tronçons et ses sauvegardes.
    public static class WorldSlots
    {
        public static string Root => Path.Combine(Application.persistentDataPath, "worlds");
        public static string Dir(string id) { return Path.Combine(Root, id); }
        /// <summary>
        /// Unix seconds, the unit of WorldInfo.lastPlayed.
        /// </summary>
        public static long Now() { return DateTimeOffset.UtcNow.ToUnixTimeSeconds(); }

        // Les mondes, le dernier joué en tête.
        public static List<WorldInfo> List()
        {
            var list = new List<WorldInfo>();
            try
            {
                if (!Directory.Exists(Root)) return list;
                foreach (string dir in Directory.GetDirectories(Root))
                {
                    string file = Path.Combine(dir, "world.json");
                    if (!File.Exists(file)) continue;
                    // Each world file is read in its own try, so one unreadable world.json skips
                    // only that world.
                    try
                    {
                        var w = JsonUtility.FromJson<WorldInfo>(File.ReadAllText(file));
                        if (w == null) continue;
                        // The id always comes from the folder name and not from the file, so it
                        // matches the folder that Dir(id) resolves to.
                        w.id = Path.GetFileName(dir);
                        list.Add(w);
                    }
                    catch (Exception e) { Debug.LogWarning(file + " illisible : " + e.Message); }
                }
            }
            catch (Exception e) { Debug.LogWarning("Mondes illisibles : " + e.Message); }
            // Sorted by lastPlayed in descending order, so the most recent world comes first.
            list.Sort((a, b) => b.lastPlayed.CompareTo(a.lastPlayed));
            return list;
        }

        public static WorldInfo Create(string name, int seed, int mode, int difficulty)
        {
            // A blank name becomes a translated default, and other names lose surrounding spaces.
            name = string.IsNullOrWhiteSpace(name) ? Loc.T("Nouveau monde") : name.Trim();
            var info = new WorldInfo
            {
                id = FreeId(name), name = name, seed = seed, gen = 5, mode = mode, difficulty = difficulty,
                gameVersion = Game.Version, lastPlayed = Now()
            };
            Save(info);
            return info;
        }

        // Un nom de dossier tiré du nom du monde, sans doublon.
        static string FreeId(string name)
        {
            var sb = new StringBuilder();
            // FormD splits accented letters into a base letter and a combining mark. The mark is
            // above 127 and gets dropped, so "Été" becomes "ete", and other non-ASCII letters
            // vanish.
            foreach (char ch in name.Normalize(NormalizationForm.FormD).ToLowerInvariant())
            {
                if (ch < 128 && char.IsLetterOrDigit(ch)) sb.Append(ch);
                else if (sb.Length > 0 && sb[sb.Length - 1] != '-' && (ch == ' ' || ch == '-' || ch == '_')) sb.Append('-');
                // Names are capped at 24 characters, and the trim below then removes any trailing
                // hyphen.
                if (sb.Length >= 24) break;
            }
            string id = sb.ToString().Trim('-');
            if (id.Length == 0) id = "monde";
            string free = id;
            // Taken names get a counter suffix: "monde", then "monde-2", "monde-3" and so on.
            for (int i = 2; Directory.Exists(Dir(free)); i++) free = id + "-" + i;
            return free;
        }

        public static void Save(WorldInfo info)
        {
            try
            {
                Directory.CreateDirectory(Dir(info.id));
                File.WriteAllText(Path.Combine(Dir(info.id), "world.json"), JsonUtility.ToJson(info, true));
            }
            catch (Exception e) { Debug.LogWarning("world.json non sauvegardé : " + e.Message); }
        }

        public static void Delete(string id)
        {
            // The empty-id check matters because Dir("") resolves to Root itself, and the
            // recursive delete would then remove every world.
            try { if (!string.IsNullOrEmpty(id) && Directory.Exists(Dir(id))) Directory.Delete(Dir(id), true); }
            catch (Exception e) { Debug.LogWarning("Monde non supprimé : " + e.Message); }
        }

        // Vide : une graine au hasard ; un nombre : lui-même ; un texte : son empreinte.
        public static int ParseSeed(string s)
        {
            s = (s ?? "").Trim();
            // Random.Next excludes its upper bound, so int.MaxValue is never drawn.
            if (s.Length == 0) return new System.Random().Next(int.MinValue, int.MaxValue);
            if (int.TryParse(s, out int n)) return n;
            int h = 0;
            // A wrapping base-31 hash of the text, for example "ab" gives 97 × 31 + 98 = 3105.
            foreach (char ch in s) h = unchecked(h * 31 + ch);
            return h;
        }

        // Avant de jouer un monde venu d'une autre version : une copie de précaution sous
        // _sauvegardes/{id}-{version d'avant}.
        public static void BackupForUpdate(WorldInfo info)
        {
            string src = Dir(info.id);
            if (!Directory.Exists(src)) return;
            // Backups go under Root but are nested one level deeper, so List finds no world.json
            // directly in _sauvegardes and skips it.
            string dst = Path.Combine(Root, "_sauvegardes", info.id + "-" + info.gameVersion);
            try { Copy(src, dst); }
            catch (Exception e) { Debug.LogWarning("Copie de précaution impossible : " + e.Message); }
        }

        static void Copy(string src, string dst)
        {
            Directory.CreateDirectory(dst);
            // Overwriting is allowed, so a second backup to the same name replaces the first one's
            // files.
            foreach (string f in Directory.GetFiles(src)) File.Copy(f, Path.Combine(dst, Path.GetFileName(f)), true);
            foreach (string d in Directory.GetDirectories(src)) Copy(d, Path.Combine(dst, Path.GetFileName(d)));
        }

        /// <summary>
        /// Only seed and mode are read from the old player.json.
        /// </summary>
        [Serializable] class LegacyMeta { public int seed, mode; }

        // L'ancienne sauvegarde unique ({persistentDataPath}/world) devient un monde de la liste,
        // à la génération 1 : BeginWorld garde alors l'ancien terrain autour du joueur.
        public static void MigrateLegacy()
        {
            string old = Path.Combine(Application.persistentDataPath, "world");
            try
            {
                // When the old folder has neither a player file nor chunks, there is nothing to
                // migrate.
                if (!File.Exists(Path.Combine(old, "player.json")) && !Directory.Exists(Path.Combine(old, "chunks"))) return;
                LegacyMeta m = null;
                string meta = Path.Combine(old, "player.json");
                if (File.Exists(meta)) m = JsonUtility.FromJson<LegacyMeta>(File.ReadAllText(meta));
                string name = Loc.T("Mon monde");
                var info = new WorldInfo
                {
                    id = FreeId(name), name = name, seed = m != null ? m.seed : 0, gen = 1,
                    mode = m != null && m.mode == 2 ? 2 : 1, difficulty = 1, gameVersion = "ancienne", lastPlayed = Now()
                };
                Directory.CreateDirectory(Root);
                // Moving the folder, rather than copying it, removes the old path, so later
                // launches find nothing to migrate. The world.json is written into it afterwards.
                Directory.Move(old, Dir(info.id));
                Save(info);
                Debug.Log("Ancienne sauvegarde reprise dans « " + info.name + " »");
            }
            catch (Exception e) { Debug.LogWarning("Ancienne sauvegarde non reprise : " + e.Message); }
        }
    }
}
