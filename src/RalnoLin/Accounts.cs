/*
 * Keeps a list of named accounts with salted password hashes. The list is loaded once from a JSON
 * file when the object is built, and the whole file is rewritten after each successful Create.
 * Check finds the name regardless of case and recomputes the hash with that account's stored salt.
 * A null path keeps everything in memory only.
 */
using UnityEngine;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System;

namespace RalnoLin
{
    [System.Serializable]
    internal class AccountRec { public string name = "", salt = "", hash = ""; public long created; }
    [System.Serializable]
    internal class AccountSave { public List<AccountRec> list = new List<AccountRec>(); }

    // Un système de comptes.
    // Pseudo + mot de passe, stockés dans le dossier de l'application -
    // le mot de passe n'est jamais écrit en clair (sel + SHA-256).
    public class Accounts
    {
        readonly string path;
        readonly List<AccountRec> list = new List<AccountRec>();

        public Accounts(string path)
        {
            this.path = path;
            try
            {
                // A missing or unreadable file leaves the list empty instead of failing
                // construction.
                if (path != null && File.Exists(path))
                {
                    var save = JsonUtility.FromJson<AccountSave>(File.ReadAllText(path));
                    if (save != null) list.AddRange(save.list);
                }
            }
            catch (Exception e) { Debug.LogWarning("accounts.json illisible : " + e.Message); }
        }

        public int Count { get { return list.Count; } }

        /// <summary>
        /// Linear scan with ordinal, case-insensitive comparison, so "Alex" and "ALEX" are the same
        /// account; the first match wins.
        /// </summary>
        AccountRec Find(string name)
        {
            foreach (var a in list)
                if (string.Equals(a.name, name, StringComparison.OrdinalIgnoreCase)) return a;
            return null;
        }

        public bool Exists(string name) { return Find(name) != null; }

        /// <summary>
        /// Salt and password are joined with "|" before hashing, and each of the 32 digest bytes
        /// becomes two hex digits.
        /// </summary>
        static string Hash(string salt, string pw)
        {
            using (var sha = SHA256.Create())
            {
                var bytes = sha.ComputeHash(Encoding.UTF8.GetBytes(salt + "|" + pw));
                var sb = new StringBuilder();
                foreach (var b in bytes) sb.Append(b.ToString("x2"));
                return sb.ToString();
            }
        }

        public bool Create(string name, string pw, out string why)
        {
            why = null;
            // The name is checked first, so a taken name is reported even when the password is
            // also too short.
            if (Exists(name)) { why = "Ce pseudo est déjà pris."; return false; }
            if (pw == null || pw.Length < 6) { why = "Le mot de passe doit faire au moins 6 caractères."; return false; }
            // A fresh GUID in "N" form gives each account its own 32-hex-digit salt.
            var salt = Guid.NewGuid().ToString("N");
            list.Add(new AccountRec { name = name, salt = salt, hash = Hash(salt, pw), created = DateTimeOffset.UtcNow.ToUnixTimeSeconds() });
            Save();
            return true;
        }

        public bool Check(string name, string pw)
        {
            var a = Find(name);
            return a != null && pw != null && a.hash == Hash(a.salt, pw);
        }

        void Save()
        {
            if (path == null) return;
            try { File.WriteAllText(path, JsonUtility.ToJson(new AccountSave { list = list }, true)); }
            catch (Exception e) { Debug.LogWarning("accounts.json non sauvegardé : " + e.Message); }
        }
    }
}
