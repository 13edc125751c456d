/*
 * End-to-end tests that run the game through GameProcess and play it with text commands: click by
 * label, key, hold, look, mouse, point, field, wait and screen. They assert on the dumped screen
 * text and on files the game writes under its data folder. Player writes settings so the intro and
 * news are skipped. Saved adds a world with world.json and player.json, so "Continuer" resumes at
 * a chosen position, view, mode, time, hunger and inventory. Need fails with the current screen
 * and the end of the log. The class is in the "Jeu" collection, so these runs happen one after
 * another. The last tests call UpdateCheck and Game.AllBlocks directly, with a local HTTP server.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;
using Xunit;

namespace RalnoLin.Tests
{
    /// <summary>
    /// Les métiers du jeu solo, joués comme un joueur : le programme lancé avec ses propres dossiers, piloté
    /// par les commandes de l'hôte, lu à l'écran (F3, messages, boutons) et dans ce qu'il imprime.
    /// </summary>
    [Collection("Jeu")]
    public class GameTests
    {
        // ---------------------------------------------------------------- aides
        // Un joueur qui a déjà vu l'intro et les nouveautés (réglages du jeu), sans autre donnée.
        static string Player(string lang = "fr")
        {
            string root = TestEnv.NewDir();
            Directory.CreateDirectory(Path.Combine(root, "data"));
            File.WriteAllText(Path.Combine(root, "data", "settings.json"),
                JsonUtility.ToJson(new GameSettings { introSeen = Game.Version, newsSeen = Game.Version, lang = lang }));
            return root;
        }

        // Une partie laissée là par le joueur (monde « Fixture »), qu'il reprend par « Continuer ».
        static string Saved(int seed, Vector3 pos, float yaw, float pitch, int mode = 1, int difficulty = 1, float time = 0.12f,
                            float food = 20f, bool fly = false, params ItemStack[] inv)
        {
            string root = Player(), dir = Path.Combine(root, "data", "worlds", "w");
            Directory.CreateDirectory(dir);
            File.WriteAllText(Path.Combine(dir, "world.json"), JsonUtility.ToJson(new WorldInfo
                { id = "w", name = "Fixture", gameVersion = Game.Version, seed = seed, gen = 5, mode = mode, difficulty = difficulty }));
            // The inventory arrays hold 36 slots and the armour arrays 4. The sx/sy/sz fields get
            // the same position as x/y/z.
            var m = new SaveMeta
            {
                seed = seed, x = pos.x, y = pos.y, z = pos.z, yaw = yaw, pitch = pitch, time = time, fly = fly, health = 20f, food = food,
                mode = mode, invIds = new int[36], invCounts = new int[36], invDurs = new int[36],
                armorIds = new int[4], armorCounts = new int[4], armorDurs = new int[4], sx = pos.x, sy = pos.y, sz = pos.z
            };
            // The given stacks fill the first slots in order; every other slot stays at id 0 and
            // count 0.
            for (int i = 0; i < inv.Length; i++) { m.invIds[i] = (int)inv[i].id; m.invCounts[i] = inv[i].count; m.invDurs[i] = inv[i].dur; }
            File.WriteAllText(Path.Combine(dir, "player.json"), JsonUtility.ToJson(m));
            return root;
        }

        static ItemStack It(ItemId id, int n = 1) { return ItemStack.Make(id, n); }

        // L'écran dès qu'il montre ce texte (null au bout du délai).
        static string WaitScreen(GameProcess g, string text, double seconds = 40)
        {
            var end = DateTime.UtcNow.AddSeconds(seconds);
            while (DateTime.UtcNow < end)
            {
                // Each poll sends a fresh screen command, so the text reflects the game as it is
                // now.
                string s = g.Screen();
                if (s.Contains(text)) return s;
                Thread.Sleep(150);
            }
            return null;
        }

        // Comme WaitScreen, mais l'absence du texte fait échouer le test (avec l'écran et la fin du journal).
        static string Need(GameProcess g, string text, double seconds = 40)
        {
            string s = WaitScreen(g, text, seconds);
            if (s == null)
            {
                string o = g.Output;
                // Only the last 3000 characters of the log are shown; Math.Max keeps the start at
                // 0 for a shorter log.
                Assert.Fail("« " + text + " » absent de l'écran :\n" + g.Screen() + "\n--- journal\n" + o.Substring(Math.Max(0, o.Length - 3000)));
            }
            return s;
        }

        // La partie est chargée : la barre d'objets est là. F3 affiche la position.
        static void Play(GameProcess g, bool resume = true)
        {
            if (resume) { Need(g, "Continuer"); g.Send("click Continuer"); }
            // F3 toggles the overlay, so it is pressed only when the loaded screen doesn't already
            // show XYZ.
            if (!Need(g, "label \"9\"").Contains("XYZ")) g.Send("key F3");
            Need(g, "XYZ");
        }

        static Vector3 Pos(GameProcess g)
        {
            // The position has one decimal with a comma, so it is parsed with the fr-FR culture.
            Match m = Regex.Match(g.Screen(), @"XYZ (-?\d+,\d) / (-?\d+,\d) / (-?\d+,\d)");
            Assert.True(m.Success, "pas de position à l'écran");
            float F(int i) => float.Parse(m.Groups[i].Value, new CultureInfo("fr-FR"));
            return new Vector3(F(1), F(2), F(3));
        }

        // Vise un point du monde depuis les yeux du joueur (souris : 2 degrés par unité, la sensibilité par défaut).
        sealed class Aim
        {
            readonly GameProcess g; float yaw, pitch; readonly Vector3 eye;
            public Aim(GameProcess g, Vector3 feet, float yaw, float pitch) { this.g = g; eye = feet + Vector3.up * 1.62f; this.yaw = yaw; this.pitch = pitch; }
            public void At(float x, float y, float z)
            {
                Vector3 d = new Vector3(x, y, z) - eye;
                // Yaw comes from atan2(x, z), so yaw 0 faces +z. Pitch is the negated elevation,
                // so looking up gives a negative pitch.
                float ty = Mathf.Atan2(d.x, d.z) * Mathf.Rad2Deg, tp = -Mathf.Atan2(d.y, new Vector2(d.x, d.z).magnitude) * Mathf.Rad2Deg;
                // DeltaAngle takes the short way round: going from yaw 10 to yaw 350 gives -20,
                // sent as a look of -10 units at 2 degrees per unit.
                float dy = Mathf.DeltaAngle(yaw, ty);
                g.Send(string.Format(CultureInfo.InvariantCulture, "look {0:0.####} {1:0.####}", dy / 2f, -(tp - pitch) / 2f), "wait 0.15");
                // The stored yaw and pitch take the target values as if the turn were exact, so
                // the next call turns from the expected heading, not from a measured one.
                yaw += dy; pitch = tp;
            }
            public void Click(int button, float x, float y, float z) { At(x, y, z); g.Send("mouse " + button, "wait 0.3"); }
        }

        // ---------------------------------------------------------------- démarrage
        [Fact]
        public void FirstStartPlaysTheIntroThenTheNewsThenTheMenuAndOffersANewerVersion()
        {
            string root = TestEnv.NewDir();
            // The local server answers with version 9.9.9, newer than the game's, so the menu must
            // offer it. Afterwards the settings must record the intro and news as seen.
            Serve("9.9.9\nhttp://127.0.0.1/telecharger\n", url => FirstStart(root, url));
            string set = File.ReadAllText(Path.Combine(root, "data", "settings.json"));
            Assert.Contains("\"introSeen\":\"" + Game.Version + "\"", set);
            Assert.Contains("\"newsSeen\":\"" + Game.Version + "\"", set);
        }

        static string FirstStart(string root, string url)
        {
            using var g = new GameProcess("", root, env: new Dictionary<string, string> { ["RALNOLIN_UPDATE_URL"] = url });
            Need(g, "Une touche ou un clic : passer");
            // The pause lets the intro reach the point where a key skips it; Space then moves on
            // to the news page.
            g.Send("wait 1.5", "key Space");
            Need(g, "Version 2.7.0 — le journal des mises à jour");
            g.Send("click Retour");
            string menu = Need(g, "Nouvelle version 9.9.9 disponible");
            Assert.Contains("button \"Nouveau monde\"", menu);
            g.Send("click Quitter le jeu");
            Assert.True(g.WaitExit(20));
            // The empty result only fits the Func<string, string> that Serve expects.
            return "";
        }

        // ---------------------------------------------------------------- mondes
        [Fact]
        public void ANewWorldIsPlayedSavedContinuedWhereItWasLeftAndDeleted()
        {
            using var g = new GameProcess("", Player());
            Need(g, "Nouveau monde");
            // Field 0 is the world name and field 1 the seed.
            g.Send("click Nouveau monde", "wait 0.3", "field 0 Ma Partie", "field 1 12345", "click Survie", "click Difficile", "click Créer et jouer");
            Play(g, false);
            Assert.Contains("Survie   Graine 12345", g.Screen());
            Vector3 p0 = Pos(g);
            g.Send("key Space", "wait 0.2");
            Assert.True(Pos(g).y > p0.y + 0.5f, "le saut ne soulève pas le joueur");
            // Holding S walks backwards, toward -z since yaw 0 faces +z. At least 2 blocks of
            // travel counts as walking.
            g.Send("wait 1", "hold S 1", "wait 1.3");
            Vector3 p1 = Pos(g);
            Assert.True(p1.z < p0.z - 2f, "le joueur n'a pas marché");

            g.Send("key Escape");
            Need(g, "Ma Partie  —  Survie, Difficile");
            g.Send("click Sauvegarder", "click Reprendre");
            Need(g, "Partie sauvegardée.", 5);
            g.Send("key Escape", "click Sauvegarder et retour au menu");
            Need(g, "Continuer : Ma Partie");
            Play(g);
            Vector3 back = Pos(g);
            // After save, menu and Continue, the position must be within 0.2 of where the walk
            // ended.
            Assert.True((back - p1).magnitude < 0.2f, "la partie ne reprend pas où elle a été laissée : " + back + " / " + p1);

            g.Send("key Escape", "click Sauvegarder et retour au menu", "click Mes mondes", "click Supprimer", "click Oui, supprimer");
            string list = Need(g, "button \"Nouveau monde\"");
            Assert.DoesNotContain("Ma Partie", list);
            // Un nom vide : le monde s'appelle « Nouveau monde ».
            g.Send("click Nouveau monde", "wait 0.3", "field 0 ", "click Créer et jouer");
            Play(g, false);
            g.Send("key Escape");
            Need(g, "Nouveau monde  —  Survie, Normal");
        }

        // La confirmation de suppression ouverte, son « Annuler » passe avant le « Jouer » de la ligne qu'il couvre.
        [Fact]
        public void CancellingADeleteOverAWorldRowStartsNoWorld()
        {
            string root = Player();
            // Four worlds make the list long enough for the delete confirmation's Annuler button
            // to overlap the last row's Jouer button.
            for (int i = 1; i <= 4; i++)
            {
                string dir = Path.Combine(root, "data", "worlds", "w" + i);
                Directory.CreateDirectory(dir);
                File.WriteAllText(Path.Combine(dir, "world.json"), JsonUtility.ToJson(new WorldInfo { id = "w" + i, name = "Monde " + i, gameVersion = Game.Version, seed = i, gen = 5 }));
            }
            using var g = new GameProcess("", root);
            Need(g, "Mes mondes");
            g.Send("click Mes mondes", "wait 0.3", "click Supprimer");
            string s = Need(g, "button \"Annuler\"", 5);
            Rect R(Match m) => new Rect(float.Parse(m.Groups[1].Value), float.Parse(m.Groups[2].Value), float.Parse(m.Groups[3].Value), float.Parse(m.Groups[4].Value));
            MatchCollection plays = Regex.Matches(s, "button \"Jouer\" (\\d+),(\\d+),(\\d+),(\\d+)");
            Rect cancel = R(Regex.Match(s, "button \"Annuler\" (\\d+),(\\d+),(\\d+),(\\d+)")), play = R(plays[plays.Count - 1]);
            // The point clicked is the centre of the overlap of the two rectangles, taking the
            // midpoint of the overlap on each axis.
            float x = (Mathf.Max(cancel.x, play.x) + Mathf.Min(cancel.xMax, play.xMax)) / 2f, y = (Mathf.Max(cancel.y, play.y) + Mathf.Min(cancel.yMax, play.yMax)) / 2f;
            Assert.True(cancel.Contains(new Vector2(x, y)) && play.Contains(new Vector2(x, y)), cancel + " / " + play);
            // The point command takes y from the bottom of a 720-high screen, while the dump gives
            // it from the top, so y is flipped.
            g.Send(string.Format(CultureInfo.InvariantCulture, "point {0} {1}", x, 720f - y), "mouse 0", "wait 1");
            string after = Need(g, "Mes mondes", 5);
            // The confirmation is closed and the list is still shown with its last world, so
            // Annuler took the click and no world started.
            Assert.DoesNotContain("Supprimer définitivement", after);
            Assert.Contains("Monde 4", after);
        }

        // ---------------------------------------------------------------- créatif, barre d'objets
        [Fact]
        public void InCreativeThePlayerFliesPicksBlocksFromTheHotbarPlacesAndBreaks()
        {
            using var g = new GameProcess("", Player());
            Need(g, "Nouveau monde");
            g.Send("click Nouveau monde", "wait 0.3", "field 0 Bac à sable", "field 1 7", "click Créatif", "click Créer et jouer");
            Play(g, false);
            Vector3 p0 = Pos(g);
            // F toggles flying; holding Space while flying must lift the player more than 5
            // blocks.
            g.Send("key F", "hold Space 1", "wait 1.2");
            Assert.Contains("(vol)", g.Screen());
            Assert.True(Pos(g).y > p0.y + 5f, "le vol ne monte pas");
            // F again turns flying off; after 2 s the player must be back within 0.6 of the
            // starting height.
            g.Send("key F", "wait 2");
            Assert.True(Math.Abs(Pos(g).y - p0.y) < 0.6f, "sans le vol, le joueur ne redescend pas");

            g.Send("key Alpha2");
            Need(g, "\"Terre\"", 5);
            g.Send("scroll -1");
            Need(g, "\"Pierre\"", 5);
            g.Send("key Alpha1");
            // In creative, B steps the held block through the creative cycle; 23 presses from the
            // first slot reach the chest.
            for (int i = 0; i < 23; i++) g.Send("key B");
            Need(g, "\"Coffre\"", 10);
            // 22.5 units is 45 degrees further down. A chest is placed there, and its hint must go
            // once the left click breaks it.
            g.Send("look 0 -22.5", "mouse 1");
            Need(g, "Clic droit : ouvrir le coffre", 5);
            g.Send("mouse 0", "wait 0.3");
            Assert.DoesNotContain("ouvrir le coffre", g.Screen());
        }

        // ---------------------------------------------------------------- survie : miner, ramasser, fabriquer
        [Fact]
        public void InSurvivalThePlayerMinesPicksUpPlacesAndCraftsWithATableAndANearbyChest()
        {
            using var g = new GameProcess("", Saved(7, new Vector3(-18.5f, 29.05f, 50.5f), 0f, 45f, 1, 0, inv: new[] { It(ItemId.Log, 3), It(ItemId.Table), It(ItemId.Chest) }));
            Play(g);
            // Miner l'herbe devant soi : la terre tombe et se ramasse.
            g.Send("hold-mouse 0 1.2", "wait 1.2", "hold W 0.3", "wait 1.5", "key Alpha4");
            Need(g, "\"Terre\"", 5);
            // Placing the single dirt block empties that slot.
            g.Send("mouse 1", "wait 0.3", "key Alpha4", "wait 0.2");
            Assert.DoesNotContain("\"Terre\"", g.Screen());

            // 2×2 : deux troncs donnent huit planches.
            g.Send("key E", "click Fabriquer", "wait 0.2", "click Fabriquer");
            Need(g, "Vous en avez : 8", 5);
            // L'établi posé à côté débloque ses recettes.
            g.Send("key Escape", "key Alpha2", "look 45 0", "wait 0.2", "mouse 1", "wait 0.3", "key E");
            Need(g, "● Établi à portée", 5);
            // Les planches rangées dans un coffre proche servent encore à fabriquer.
            g.Send("key Escape", "key Alpha3", "look 45 0", "wait 0.2", "mouse 1", "wait 0.5", "mouse 1");
            Need(g, "Tout prendre", 5);
            // The planks are shift-clicked into the chest. Searching for the stick recipe must
            // then count that chest as a source.
            g.Send("hold LeftShift 0.5", "point 599 214", "mouse 0", "wait 0.3", "key Escape", "key E", "field 0 Bâton");
            Need(g, "1 coffre(s) à moins de 20 blocs", 5);
            g.Send("wait 0.3", "click Fabriquer");
            Need(g, "Vous en avez : 4", 5);
            // À l'établi, une pioche en bois : les planches du coffre et les bâtons.
            g.Send("field 0 Pioche en bois", "wait 0.3", "click Fabriquer");
            Need(g, "Vous en avez : 1", 5);
        }

        // Debout sur une dalle posée devant lui, le joueur vise ses pieds : la dalle ne se complète pas sur lui.
        [Fact]
        public void ASlabIsNotCompletedUnderThePlayerWhoStandsOnIt()
        {
            using var g = new GameProcess("", Saved(7, new Vector3(-18.5f, 29.05f, 50.5f), 0f, 45f, 1, 0, inv: new[] { It(ItemId.SlabCobble, 3) }));
            Play(g);
            g.Send("mouse 1", "wait 0.5", "hold W 0.42", "wait 1.2");
            Vector3 p = Pos(g);
            // Standing on the slab puts the feet at y 29.5, and z between 52 and 53 is the cell
            // where the slab went.
            Assert.True(Math.Abs(p.y - 29.5f) < 0.05f && p.z > 52f && p.z < 53f, "pas sur la dalle : " + p);
            g.Send("look 0 -30", "wait 0.3", "mouse 1", "wait 0.5");
            // Looking down and using the slab again must not fill the slab under the player; the
            // hotbar label must still read 2.
            Assert.Matches("label \"2\" \\d+,\\d+,41,42", g.Screen());      // deux dalles restent en main
        }

        // ---------------------------------------------------------------- manger, four
        [Fact]
        public void EatingFillsHungerAndAFurnaceSmeltsOre()
        {
            using var g = new GameProcess("", Saved(7, new Vector3(-18.5f, 29.05f, 50.5f), 0f, 45f, 1, 0, food: 10f,
                inv: new[] { It(ItemId.Furnace), It(ItemId.IronOre), It(ItemId.CoalItem), It(ItemId.Apple, 5) }));
            Play(g);
            g.Send("key Alpha4", "mouse 1", "wait 0.7", "key E");
            // One apple raises hunger from 10 to 14; two more would give 22, and the screen must
            // show 20.
            Need(g, "Faim : 14 / 20", 5);
            g.Send("key Escape", "mouse 1", "wait 0.7", "mouse 1", "wait 0.7", "key E");
            Need(g, "Faim : 20 / 20", 5);
            g.Send("key Escape", "key Alpha1", "mouse 1", "wait 0.5", "mouse 1");
            Need(g, "À cuire", 5);
            // After the furnace is placed and opened, the clicks move ore and coal into it. Seven
            // seconds cover one 6 s cook, and a shift-click takes the ingot out.
            g.Send("point 517 192", "mouse 0", "point 535 511", "mouse 0", "point 558 192", "mouse 0", "point 535 424", "mouse 0",
                   "wait 7", "hold LeftShift 0.5", "point 714 480", "mouse 0", "wait 0.3", "key Escape", "key Alpha1");
            Need(g, "\"Lingot de fer\"", 15);
        }

        // ---------------------------------------------------------------- vie, mort, lits, portes
        [Fact]
        public void AFallKillsTheSurvivorWhoRespawnsAtHisBedWithFullHealth()
        {
            using var g = new GameProcess("", Player());
            Need(g, "Nouveau monde");
            g.Send("click Nouveau monde", "wait 0.3", "field 0 Chute", "field 1 7", "click Créatif", "click Créer et jouer");
            Play(g, false);
            // 24 presses of B reach the bed in the creative cycle.
            for (int i = 0; i < 24; i++) g.Send("key B");
            Need(g, "\"Lit", 10);
            g.Send("look 0 -22.5", "mouse 1", "wait 0.5", "mouse 1");
            Need(g, "Point de réapparition défini.", 5);
            // The player flies up for 2.5 s, then the mode is switched from the pause menu, so the
            // fall that follows kills.
            g.Send("key F", "hold Space 2.5", "wait 2.7", "key Escape", "click Mode", "click Reprendre");
            Need(g, "Vous êtes mort", 10);
            g.Send("wait 1", "click Réapparaître", "wait 0.5");
            Vector3 p = Pos(g);
            // Respawn must be within 0.2 of the bed's column at (-18.5, 52.5), and below y 32.
            Assert.True(Math.Abs(p.x - -18.5f) < 0.2f && Math.Abs(p.z - 52.5f) < 0.2f && p.y < 32f, "pas de retour au lit : " + p);
            g.Send("key E");
            Need(g, "Santé : 20 / 20", 5);
        }

        [Fact]
        public void ABedAtNightSleepsUntilDawnAndADoorOpensTheWay()
        {
            using var g = new GameProcess("", Saved(7, new Vector3(-18.5f, 29.05f, 50.5f), 0f, 45f, 1, 0, time: 0.6f,
                inv: new[] { It(ItemId.Door), It(ItemId.Bed) }));
            Play(g);
            // The door goes in front of the player. Walking forward for 1 s must stop short of z
            // 52 while it is closed.
            g.Send("mouse 1", "wait 0.5", "hold W 1", "wait 1.2");
            Assert.True(Pos(g).z < 52f, "la porte fermée laisse passer");
            g.Send("key Alpha2", "look 45 0", "wait 0.2", "mouse 1", "wait 0.5", "mouse 1");
            Need(g, "Zzz", 5);
            Need(g, "Heure 0,5", 8);
            Need(g, "Dormeur", 5);
            // Turning back to the door, right-clicking opens it, and the same walk must now pass
            // beyond z 53.
            g.Send("look -45 0", "wait 0.2", "mouse 1", "wait 0.5", "hold W 1", "wait 1.2");
            Assert.True(Pos(g).z > 53f, "la porte ouverte ne laisse pas passer");
        }

        // ---------------------------------------------------------------- seaux, culture, pêche
        [Fact]
        public void TheHoeTillsSeedsArePlantedBucketsCarryWaterAndTheRodCatchesSomething()
        {
            var feet = new Vector3(-18.5f, 29.05f, 50.5f);
            using var g = new GameProcess("", Saved(7, feet, 0f, 45f, 1, 0,
                inv: new[] { It(ItemId.WoodHoe), It(ItemId.Seeds, 3), It(ItemId.WaterBucket), It(ItemId.Bucket), It(ItemId.FishingRod) }));
            Play(g);
            g.Send("mouse 1");
            Need(g, "Terre labourée", 5);
            g.Send("key Alpha2", "mouse 1");
            Need(g, "Pousse… (1/4)", 5);

            // Aim starts from the feet, yaw and pitch given to Saved, so its own bookkeeping
            // matches the loaded view.
            var aim = new Aim(g, feet, 0f, 45f);
            g.Send("key Alpha3");
            // The water is poured two blocks to the side; picking it up again in the next step
            // must turn the empty bucket into a water bucket.
            aim.Click(1, -20.5f, 29f, 52.5f);                  // l'eau versée à côté
            g.Send("key Alpha4");
            Need(g, "\"Seau\"", 5);
            aim.Click(1, -20.5f, 29.5f, 52.5f);                // et reprise
            g.Send("key Alpha3");
            Need(g, "\"Seau d'eau\"", 5);
            g.Send("mouse 1", "wait 1", "key Alpha5", "mouse 1");
            Need(g, "Ça mord !", 20);
            g.Send("mouse 1", "wait 0.3", "key Alpha3");
            string s = null;
            // A catch can be any of four items. Each name is looked for for 1 s, and ??= stops
            // after the first one found.
            foreach (string catchName in new[] { "Poisson cru", "Bâton", "Cuir", "Lingot d'or" })
                s ??= WaitScreen(g, "\"" + catchName + "\"", 1);
            Assert.NotNull(s);
        }

        // ---------------------------------------------------------------- portail
        [Fact]
        public void ARuneStoneFrameOpensAPortalToTheEtherAndItsReturnPortalLeadsBack()
        {
            var feet = new Vector3(-16.5f, 31f, 51f);
            using var g = new GameProcess("", Saved(7, feet, 0f, 0f, 2, 0, fly: true));
            Play(g);
            // 58 presses of B reach the rune stone in the creative cycle.
            for (int i = 0; i < 58; i++) g.Send("key B");
            Need(g, "\"Pierre runique", 10);
            var aim = new Aim(g, feet, 0f, 0f);
            foreach (int x in new[] { -17, -16 })
            {
                // At each bottom cell the grass is broken, then rune stone is placed below it.
                aim.Click(0, x + 0.5f, 29f, 53.5f);            // l'herbe cède la place au bas du cadre
                aim.Click(1, x + 0.5f, 28f, 53.75f);
            }
            foreach (int x in new[] { -18, -15 })
                for (int y = 28; y < 32; y++) aim.Click(1, x + 0.5f, y + 1f, 53.5f);
            aim.Click(1, -17f, 32.5f, 53.5f);
            aim.Click(1, -15f, 32.5f, 53.5f);
            aim.Click(1, -17.5f, 30.5f, 53f);
            Need(g, "Le portail s'ouvre", 5);
            g.Send("key F", "wait 1.5");
            aim.At(-16.5f, 30.6f, 60f);
            g.Send("hold W 0.5");
            Need(g, "Dimension : l'Éther", 15);
            Need(g, "Voyageur de l'Éther", 5);
            // The arrival point in the Ether must be within 0.3 of (1, 53, 3.5).
            Assert.True((Pos(g) - new Vector3(1f, 53f, 3.5f)).magnitude < 0.3f);
            g.Send("wait 4", "hold S 0.7");
            Need(g, "Vous voilà de retour", 15);
            // Walking back through the return portal must land within a block of the frame's base,
            // at (-16.5, 29, 53.5).
            Assert.True((Pos(g) - new Vector3(-16.5f, 29f, 53.5f)).magnitude < 1f);
            // Resté dans le portail, on repasse ; mort dans l'Éther, on réapparaît dans le monde normal.
            Need(g, "Dimension : l'Éther", 20);
            g.Send("key F", "hold Space 2.5", "wait 2.7", "key Escape", "click Mode", "click Reprendre");
            Need(g, "Vous êtes mort", 10);
            g.Send("wait 1", "click Réapparaître");
            Need(g, "Vous voilà de retour", 15);
            Assert.DoesNotContain("Dimension : l'Éther", g.Screen());
        }
        // ---------------------------------------------------------------- pages du jeu
        [Fact]
        public void TheWikiNewsCreditsSkinMapAchievementsAndTheirToastsShowTheirPages()
        {
            string root = Saved(7, new Vector3(-18.5f, 29.05f, 50.5f), 0f, 45f, 1, 0, inv: It(ItemId.Chest));
            using var g = new GameProcess("", root);
            Need(g, "Wiki du jeu");
            g.Send("click Wiki du jeu", "click Créatures");
            Need(g, "20 points de vie, 3 dégâts par coup", 5);
            g.Send("click Retour", "click Nouveautés");
            Need(g, "À venir, en priorité", 5);
            g.Send("click Retour", "click Crédits");
            Need(g, "Merci d'avoir joué !", 5);
            g.Send("click Retour", "click Personnage", "click Long", "click Terminé");
            Need(g, "Continuer", 5);
            // Picking the "Long" character style is saved right away as skinStyle 1.
            Assert.Contains("\"skinStyle\":1", File.ReadAllText(Path.Combine(root, "data", "settings.json")));

            Play(g);
            // The chest is placed and opened, which must show the achievement toast; the map then
            // reports the player's position.
            g.Send("mouse 1", "wait 0.5", "mouse 1");
            Need(g, "Succès débloqué !", 5);
            Assert.Contains("Bien rangé", g.Screen());
            g.Send("key Escape", "key M");
            Need(g, "Position : X -19   Z 50", 5);
            g.Send("key Escape", "key Escape", "click Succès");
            // The achievements page must count 1 unlocked out of 32.
            Need(g, "Succès  1 / 32", 5);
            g.Send("click Retour");
            Need(g, "Reprendre", 5);
        }

        [Fact]
        public void EachOptionIsAppliedAtOnceAndKeptForTheNextStart()
        {
            string root = Player();
            using (var g = new GameProcess("", root))
            {
                Need(g, "Options");
                g.Send("click Options");
                foreach (string b in new[] { "Mode léger", "Musique", "Aide à l'écran", "Flash et secousses", "Avis de nouvelle version",
                                             "Plein écran", "Synchronisation verticale", "Lissage des bords" })
                    g.Send("click " + b);
                // Curseurs : volume à 30 %, champ de vision au maximum, sensibilité 2,5, distance 8.
                g.Send("point 390 515.5", "mouse 0", "point 628 375.5", "mouse 0", "point 480 425.5", "mouse 0", "point 900 515.5", "mouse 0", "click Langue");
                Need(g, "Language: English", 5);
                g.Send("click Back", "click New world", "wait 0.3", "field 1 7", "click Create and play");
                Play(g, false);
                Assert.DoesNotContain("ZQSD", g.Screen());                   // plus d'aide à l'écran
                int chunks = 0;
                // The chunk count in the overlay is polled every 200 ms for up to 100 reads, until
                // it passes 177.
                for (int i = 0; i < 100 && chunks <= 177; i++, Thread.Sleep(200))      // 177 chunks à la distance 6
                    chunks = int.Parse(Regex.Match(g.Screen(), @"Chunks (\d+)").Groups[1].Value);
                Assert.True(chunks > 177, "la distance d'affichage n'est pas appliquée : " + chunks);
                g.Send("quit");
                Assert.True(g.WaitExit(20));
            }
            string set = File.ReadAllText(Path.Combine(root, "data", "settings.json"));
            // Every changed option must be written to settings.json with its new value.
            foreach (string kept in new[] { "\"volume\":30", "\"renderDistance\":8", "\"fov\":100", "\"sensitivity\":2.5", "\"vsync\":false", "\"msaa\":2",
                                            "\"hints\":false", "\"screenShake\":false", "\"musicOff\":true", "\"fullscreen\":true", "\"lite\":true",
                                            "\"lang\":\"en\"", "\"checkUpdates\":false" })
                Assert.Contains(kept, set);
            using (var g = new GameProcess("", root))
            {
                Need(g, "Continue: ");
                g.Send("click Options");
                // On restart the options page is in English and shows each saved value: music off,
                // a slider at 100 and 2x edge smoothing.
                string page = Need(g, "Music: no", 5);
                Assert.Contains("slider \"100\"", page);
                Assert.Contains("Edge smoothing: 2x", page);
            }
        }

        // ---------------------------------------------------------------- contrôles du jeu, anglais
        [Fact]
        public void TheGamesOwnSelfTestPassesEveryCheckAtThePositionGivenOnTheCommandLine()
        {
            using var g = new GameProcess("--qa-shot x --qa-pos -3.5,0,3.25 --qa-look 90,12.5 --qa-selftest");
            // The game runs its own checks and exits by itself; this waits up to 120 s for that.
            Assert.True(g.WaitExit(120));
            string o = g.Output;
            // The log must show the position from the command line (-3.50 and 3.25) and zero
            // failures, and it must include the passing chest check.
            Assert.True(Regex.IsMatch(o, @"QA state .* pos=\(-3\.50, \d+\.\d+, 3\.25\)") && Regex.IsMatch(o, @"QA TEST RESULT pass=\d+ fail=0")
                        && !o.Contains("QA TEST FAIL") && o.Contains("QA TEST PASS un coffre s'ouvre"), o);
        }

        [Fact]
        public void TheGamesOwnPersistenceTestPassesEveryCheck()
        {
            using var g = new GameProcess("--qa-shot x --qa-persisttest");
            Assert.True(g.WaitExit(180));
            Assert.True(Regex.IsMatch(g.Output, @"QA TEST RESULT pass=\d+ fail=0") && !g.Output.Contains("QA TEST FAIL"), g.Output);
        }

        // En anglais, les menus, le jeu, l'inventaire, la pause et le wiki n'affichent aucun texte français sans anglais.
        [Fact]
        public void InEnglishTheMenusHudInventoryAndWikiShowNoFrenchWithoutEnglish()
        {
            using var g = new GameProcess("--qa-shot x --qa-lang en --qa-menu --qa-screen main", lang: "en_US.UTF-8");
            Need(g, "New world");
            g.Send("click Game wiki", "click Creatures", "click Back", "click What's new", "click Back", "click Credits", "click Back",
                   "click Character", "click Done", "click Multiplayer", "click Back", "click Options", "click Back", "click New world");
            Need(g, "Create and play", 10);
            g.Send("click Create and play");
            Need(g, "label \"9\"");
            g.Send("key E", "key Escape", "key Escape", "click Achievements", "click Back", "click Game wiki", "click Blocks", "click Back",
                   "click Options", "click Back", "click Resume", "key M");
            Need(g, "Scale 1:", 10);
            Assert.True(g.WaitExit(60));
            // The whole English run must log no line containing "Loc: ".
            Assert.DoesNotContain("Loc: ", g.Output);
        }
        // ---------------------------------------------------------------- règles
        // Le petit serveur de version, sur la boucle locale ; null = aucune réponse.
        static string Serve(string body, Func<string, string> run)
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            // Binding to port 0 makes the system pick a free port, which is read and then released
            // for the HttpListener.
            probe.Start(); int port = ((IPEndPoint)probe.LocalEndpoint).Port; probe.Stop();
            string url = "http://127.0.0.1:" + port + "/version.txt";
            // A null body starts no listener, so the address points at a port where nothing
            // answers.
            if (body == null) return run(url);
            using var http = new HttpListener();
            http.Prefixes.Add("http://127.0.0.1:" + port + "/");
            http.Start();
            // The server answers a single request and stops. Errors are swallowed, as when the
            // listener is disposed before any request arrives.
            Task.Run(() =>
            {
                try
                {
                    HttpListenerContext c = http.GetContext();
                    byte[] b = Encoding.UTF8.GetBytes(body);
                    c.Response.OutputStream.Write(b, 0, b.Length);
                    c.Response.Close();
                }
                catch (Exception) { }
            });
            // run executes while the listener is alive; the using disposes it once run returns.
            return run(url);
        }

        // UpdateCheck.Run comme le moteur le fait tourner : une étape par image jusqu'à la fin.
        static string Check(string url, string mine)
        {
            // Both static results are reset first, so a result from an earlier check can't leak
            // into this one; the environment variable is restored in finally.
            UpdateCheck.NewVersion = UpdateCheck.PageUrl = "";
            string old = Environment.GetEnvironmentVariable("RALNOLIN_UPDATE_URL");
            Environment.SetEnvironmentVariable("RALNOLIN_UPDATE_URL", url);
            try
            {
                var co = UpdateCheck.Run(mine);
                var end = DateTime.UtcNow.AddSeconds(20);
                // Each MoveNext stands for one frame; frames are 10 ms apart and the check must
                // finish within 20 s.
                while (co.MoveNext()) { Assert.True(DateTime.UtcNow < end, "la vérification ne se termine pas"); Thread.Sleep(10); }
            }
            finally { Environment.SetEnvironmentVariable("RALNOLIN_UPDATE_URL", old); }
            return UpdateCheck.NewVersion + "|" + UpdateCheck.PageUrl;
        }

        [Fact]
        public void TheUpdateCheckOffersOnlyANewerVersionAndOtherwiseDoesNothing()
        {
            // Versions compare by number: 2.10.0 is newer than 2.9.1, although "2.10.0" sorts
            // before "2.9.1" as text.
            Assert.Equal("2.10.0|http://127.0.0.1/dl", Serve("2.10.0\nhttp://127.0.0.1/dl\n", u => Check(u, "2.9.1")));
            Assert.Equal("|", Serve("2.7.0\nhttp://127.0.0.1/dl\n", u => Check(u, "2.7.0")));
            Assert.Equal("|", Serve("pas une version", u => Check(u, "2.7.0")));
            Assert.Equal("|", Serve(null, u => Check(u, "2.7.0")));       // personne n'écoute
            // With no address, no check runs and nothing is offered.
            Assert.Equal("|", Check("", "2.7.0"));                           // pas d'adresse
        }

        [Fact]
        public void TheCreativeBlockCycleHoldsEachBlockOnce()
        {
            var seen = new HashSet<B>();
            // HashSet.Add returns false for a block already seen, so a duplicate fails with its
            // name. The second loop requires every value of B to appear in the cycle.
            foreach (B b in Game.AllBlocks) Assert.True(seen.Add(b), "deux fois : " + b);
            foreach (B b in Enum.GetValues(typeof(B))) Assert.Contains(b, seen);
        }
    }
}
