using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using UnityEngine;

namespace RalnoLin
{
    /// <summary>
    /// Langue de l'interface. Le français est la langue du code : chaque texte français sert de clé
    /// à son anglais (Lang/en.json ; pages entières du wiki : Lang/en-wiki.json).
    /// </summary>
    public static class Loc
    {
        public static bool En { get; private set; }
        /// <summary>QA : signale (une fois) chaque texte français sans anglais.</summary>
        public static bool LogMissing;

        static Dictionary<string, string> texts;
        static Dictionary<string, string[]> pages;
        static HashSet<string> english, logged;

        public static void Set(string lang) { En = lang == "en"; }

        public static string T(string fr)
        {
            if (!En || string.IsNullOrEmpty(fr)) return fr;
            Load();
            if (texts.TryGetValue(fr, out string en)) return en;
            if (LogMissing) Missing(fr);
            return fr;
        }

        public static string F(string frFormat, params object[] a)
        {
            string s = string.Format(T(frFormat), a);
            if (En && LogMissing) english.Add(s);
            return s;
        }

        public static string AchTitle(string id, string fr) { return T(fr); }
        public static string AchDesc(string id, string fr) { return T(fr); }
        public static string BlockNote(B b, string fr) { return T(fr); }
        public static string ItemNote(ItemId id, string fr) { return T(fr); }

        /// <summary>Page du wiki réécrite en entier dans la langue courante.</summary>
        public static bool WikiPage(string frTitle, out string title, out string body)
        {
            title = body = null;
            if (!En || frTitle == null) return false;
            Load();
            if (!pages.TryGetValue(frTitle, out string[] p)) return false;
            title = p[0]; body = p[1];
            return true;
        }

        // Un texte déjà anglais (traduit, ou formaté par F) repasse par T sans être signalé,
        // même assemblé avec d'autres (un nom traduit suivi d'un nombre, des morceaux traduits bout à bout).
        static void Missing(string s)
        {
            if (english.Contains(s) || !logged.Add(s) || !HasLetter(Strip(s))) return;
            Debug.LogWarning("Loc: pas d'anglais pour « " + s + " »");
        }

        // Retire du texte tous les morceaux anglais connus, les plus longs d'abord.
        static string Strip(string s)
        {
            List<string> parts = new List<string>(english);
            parts.Sort((a, b) => b.Length.CompareTo(a.Length));
            foreach (string e in parts)
                if (e.Length > 1 && s.Contains(e)) s = s.Replace(e, "");
            return s;
        }

        static bool HasLetter(string s)
        {
            foreach (char c in s) if (char.IsLetter(c)) return true;
            return false;
        }

        static void Load()
        {
            if (texts != null) return;
            texts = Read<Dictionary<string, string>>("en.json") ?? new Dictionary<string, string>();
            pages = Read<Dictionary<string, string[]>>("en-wiki.json") ?? new Dictionary<string, string[]>();
            english = new HashSet<string>(texts.Values);
            foreach (string[] p in pages.Values) english.Add(p[0]);   // titres du wiki, repassés par Ui
            logged = new HashSet<string>();
        }

        static T0 Read<T0>(string file)
        {
            using (Stream s = typeof(Loc).Assembly.GetManifestResourceStream("RalnoLin.Lang." + file))
                return s == null ? default(T0) : JsonSerializer.Deserialize<T0>(s);
        }
    }
}
