/*
 * Checks the localisation layer: the wiki is rebuilt in French and English and scanned for
 * leftover French, English formatting and the fallback for unknown texts are checked, and each
 * English entry must keep its French key's {n} placeholders. Tests restore French in finally
 * because the language is process-wide state.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Text.RegularExpressions;
using UnityEngine;
using Xunit;

namespace RalnoLin.Tests
{
    // La langue est un réglage global : ces tests ne tournent en même temps qu'aucun autre.
    [CollectionDefinition("Langue", DisableParallelization = true)]
    public class LangueCollection { }

    [Collection("Langue")]
    public class LocTests
    {
        [Fact]
        public void WikiBuildsInBothLanguagesWithNoFrenchLeftInEnglish()
        {
            TextWriter console = Console.Out;
            var log = new StringWriter();
            try
            {
                Loc.Set("fr");
                Wiki.Rebuild();
                int pages = Wiki.EntryCount;
                // In French, Leaks must find something; this proves the check works before it is
                // trusted to report zero in English.
                Assert.True(Wiki.Leaks(out _) > 0);             // le contrôle voit bien le français

                Loc.Set("en");
                Loc.LogMissing = true;
                Wiki.Rebuild();
                Assert.Equal(pages, Wiki.EntryCount);
                Assert.True(Wiki.Leaks(out string first) == 0, first);
                // Console output is captured only around Draw, so any "Loc:" line printed there by
                // LogMissing means a text was drawn without an English entry.
                Console.SetOut(log);
                Wiki.Draw(new Rect(0, 0, 1200, 640), Texture2D.whiteTexture);
                Assert.DoesNotContain("Loc:", log.ToString());
            }
            finally
            {
                Console.SetOut(console);
                Loc.LogMissing = false;
                Loc.Set("fr");
                Wiki.Rebuild();
            }
        }

        [Fact]
        public void EnglishFormatsInEnglishAndAnUnknownTextComesBackUnchanged()
        {
            try
            {
                Loc.Set("en");
                Assert.Equal("You have: 1 gold ingots, 2 iron ingots, 3 diamonds",
                    Loc.F("Vous avez : {0} lingots d'or, {1} lingots de fer, {2} diamants", 1, 2, 3));
                // A key with no entry comes back unchanged instead of failing.
                Assert.Equal("Une phrase qui n'a pas d'entrée", Loc.T("Une phrase qui n'a pas d'entrée"));
                Assert.Equal("Wooden Pickaxe", Items.Info(ItemId.WoodPick).name);
            }
            finally { Loc.Set("fr"); }
        }

        // Une traduction qui perd ou ajoute un {n} ferait échouer Loc.F en plein jeu.
        [Fact]
        public void EveryEnglishTextKeepsThePlaceholdersOfItsFrenchKey()
        {
            using Stream s = typeof(Loc).Assembly.GetManifestResourceStream("RalnoLin.Lang.en.json");
            var table = JsonSerializer.Deserialize<Dictionary<string, string>>(s);
            // Stops a near-empty or wrong resource from letting the loop below pass with nothing
            // to check.
            Assert.True(table.Count > 700);
            foreach (var kv in table)
                Assert.True(Holes(kv.Key) == Holes(kv.Value), kv.Key);
        }

        /// <summary>
        /// Returns the set of placeholders, sorted and comma-joined, so "{1} a {0} {0}" gives
        /// "{0},{1}"; order and repeats are ignored.
        /// </summary>
        static string Holes(string s)
        {
            var found = new SortedSet<string>();
            foreach (Match m in Regex.Matches(s, @"\{\d+\}")) found.Add(m.Value);
            return string.Join(",", found);
        }
    }
}
