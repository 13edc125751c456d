using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Threading;
using UnityEngine;
using Xunit;

namespace RalnoLin.Tests
{
    /// <summary>
    /// Multijoueur entre processus : un serveur dédié (--server --port N) sur un port libre de la boucle locale,
    /// des joueurs (--join, ou la page Multijoueur) chacun avec ses dossiers, et des clients bruts qui parlent
    /// le protocole avec NetConn et NetManager.Pack pour en éprouver les règles.
    /// </summary>
    public class NetTests
    {
        static int FreePort()
        {
            // Port 0 makes the system pick a free loopback port. It is released at once so the
            // server can bind it.
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        // Le serveur dédié, server.json posé d'avance s'il est donné ; prêt quand son journal annonce le port.
        static GameProcess Server(out int port, string config = null)
        {
            port = FreePort();
            string root = TestEnv.NewDir();
            if (config != null)
            {
                Directory.CreateDirectory(Path.Combine(root, "data"));
                File.WriteAllText(Path.Combine(root, "data", "server.json"), config);
            }
            var srv = new GameProcess("--server --port " + port, root);
            // Starting the server can take up to 120 s. It is ready only once its log announces
            // the port.
            Assert.True(LogHas(srv, "Partie ouverte au multijoueur (port " + port + ")", 120), srv.Output);
            return srv;
        }

        static string DataFile(GameProcess p, string name) { return Path.Combine(p.Root, "data", name); }

        static bool LogHas(GameProcess srv, string text, double seconds = 30, string file = "server-log.txt")
        {
            // Polls every 200 ms. The do-while reads at least once even when seconds is 0.
            var end = DateTime.UtcNow.AddSeconds(seconds);
            do
            {
                // An IOException while the server holds the file is ignored and the read retried.
                try { if (File.ReadAllText(DataFile(srv, file)).Contains(text)) return true; }
                catch (IOException) { }
                Thread.Sleep(200);
            } while (DateTime.UtcNow < end);
            return false;
        }

        // Une commande de la console du serveur, par son fichier de commandes.
        static void Console(GameProcess srv, string line)
        {
            // Commands go through a single file. Wait up to 20 s for the server to consume the
            // previous one (the file disappears).
            string path = DataFile(srv, "server-commands.txt");
            var end = DateTime.UtcNow.AddSeconds(20);
            while (File.Exists(path) && DateTime.UtcNow < end) Thread.Sleep(100);
            // Writing to a .tmp and then moving it means the server never reads a half-written
            // line.
            File.WriteAllText(path + ".tmp", line + "\n");
            File.Move(path + ".tmp", path);
        }

        /// <summary>
        /// T opens the chat, field 0 takes the text, and Return sends it.
        /// </summary>
        static void Chat(GameProcess p, string text) { p.Send("key T", "wait 0.3", "field 0 " + text, "key Return", "wait 0.8"); }

        static string ScreenWith(GameProcess p, string text, double seconds = 30)
        {
            var end = DateTime.UtcNow.AddSeconds(seconds);
            string s;
            // On timeout the last screen is still returned, so the caller's assert can show it.
            do { s = p.Screen(); if (s.Contains(text)) return s; Thread.Sleep(300); } while (DateTime.UtcNow < end);
            return s;
        }

        // Hauteur du joueur lue sur l'écran F3.
        static float Y(GameProcess p)
        {
            // The F3 screen may use a decimal comma: "XYZ 3,5 / 64,25 / " gives 64.25 once the
            // comma becomes a dot and is parsed invariant.
            Match m = Regex.Match(ScreenWith(p, "XYZ"), @"XYZ (-?[\d,]+) / (-?[\d,]+) / ");
            Assert.True(m.Success, p.Output);
            return float.Parse(m.Groups[2].Value.Replace(',', '.'), CultureInfo.InvariantCulture);
        }

        static float WaitY(GameProcess p, Func<float, bool> ok, double seconds = 20)
        {
            var end = DateTime.UtcNow.AddSeconds(seconds);
            float y;
            do { y = Y(p); if (ok(y)) return y; Thread.Sleep(300); } while (DateTime.UtcNow < end);
            return y;
        }

        /// <summary>Un joueur sans jeu : il parle le protocole avec les classes du jeu et garde ce qu'il reçoit.</summary>
        sealed class Raw : IDisposable
        {
            /// <summary>
            /// NetConn fills inbox from its own thread, hence the concurrent queue. got keeps what
            /// no call has consumed yet, so a message skipped by one Next stays available to a
            /// later one.
            /// </summary>
            readonly ConcurrentQueue<KeyValuePair<NetConn, byte[]>> inbox = new ConcurrentQueue<KeyValuePair<NetConn, byte[]>>();
            readonly List<byte[]> got = new List<byte[]>();
            readonly NetConn conn;
            public Vector3 spawn;
            public string name;                                              // le pseudo que l'hôte lui donne

            public Raw(int port)
            {
                var tcp = new TcpClient();
                tcp.Connect(IPAddress.Loopback, port);
                conn = new NetConn(tcp, inbox);
            }

            public Raw(TcpClient accepted) { conn = new NetConn(accepted, inbox); }

            /// <summary>
            /// The first byte of each packet is its Msg type. Body skips it.
            /// </summary>
            public void Send(Msg t, Action<BinaryWriter> fill = null) { conn.Send(NetManager.Pack(t, fill)); }

            public void Hello(string name, string pass = "", string key = "", bool register = false, int proto = NetManager.Proto, string ver = Game.Version)
            {
                // Hello field order: protocol, version, name, password, key, the int -1, and a
                // register byte. It must match what the host reads.
                Send(Msg.Hello, w => { w.Write(proto); w.Write(ver); w.Write(name); w.Write(pass); w.Write(key); w.Write(-1); w.Write((byte)(register ? 1 : 0)); });
            }

            // Le premier message reçu de ce type qui convient (il est retiré) ; null passé le délai.
            public BinaryReader Next(Msg t, Func<BinaryReader, bool> ok = null, double seconds = 30)
            {
                var end = DateTime.UtcNow.AddSeconds(seconds);
                do
                {
                    while (inbox.TryDequeue(out KeyValuePair<NetConn, byte[]> kv)) if (kv.Value != null) got.Add(kv.Value);
                    for (int i = 0; i < got.Count; i++)
                    {
                        // The filter consumes its own reader, so a fresh one is built for the
                        // caller.
                        if (got[i][0] != (byte)t || (ok != null && !ok(Body(got[i])))) continue;
                        BinaryReader r = Body(got[i]);
                        // Only the matched message is removed. Earlier messages of other types
                        // stay queued.
                        got.RemoveAt(i);
                        return r;
                    }
                    Thread.Sleep(50);
                } while (DateTime.UtcNow < end);
                return null;
            }

            // Le dernier message reçu de ce type (les plus anciens sont oubliés) ; null s'il n'y en a pas.
            public BinaryReader Latest(Msg t)
            {
                while (inbox.TryDequeue(out KeyValuePair<NetConn, byte[]> kv)) if (kv.Value != null) got.Add(kv.Value);
                // Only the newest of type t is returned, and every older one is dropped with it.
                int i = got.FindLastIndex(m => m[0] == (byte)t);
                if (i < 0) return null;
                BinaryReader r = Body(got[i]);
                got.RemoveAll(m => m[0] == (byte)t);
                return r;
            }

            static BinaryReader Body(byte[] b) { return new BinaryReader(new MemoryStream(b, 1, b.Length - 1)); }

            /// <summary>
            /// Returns the refusal reason, or a fixed marker when no Kick arrives within 30 s, so
            /// the assert shows the cause.
            /// </summary>
            public string Kick() { BinaryReader r = Next(Msg.Kick); return r == null ? "(pas de refus)" : r.ReadString(); }

            // Entré : Welcome lu jusqu'au pseudo donné, puis la fin du monde envoyé.
            public bool Joined()
            {
                BinaryReader r = Next(Msg.Welcome, null, 60);
                if (r == null) return false;
                // Skips the Welcome fields before the spawn: four scalars, then nz groups of 4
                // ints plus 2 more ints, then a float. Any change to the host's Welcome layout
                // must be mirrored here.
                r.ReadInt32(); r.ReadString(); r.ReadInt32(); r.ReadInt32();
                int nz = r.ReadInt32();
                for (int i = 0; i < nz * 4 + 2; i++) r.ReadInt32();
                r.ReadSingle();
                spawn = new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
                r.ReadString(); r.ReadString();
                name = r.ReadString();
                // Joined only once WorldDone also arrives, within 60 s.
                return Next(Msg.WorldDone, null, 60) != null;
            }

            /// <summary>
            /// State: an int 0, the position, then two zero floats.
            /// </summary>
            public void State(Vector3 p) { Send(Msg.State, w => { w.Write(0); w.Write(p.x); w.Write(p.y); w.Write(p.z); w.Write(0f); w.Write(0f); }); }

            // La réponse du serveur à une ligne de chat qui contient text.
            public bool Says(string text, double seconds = 20)
            {
                return Next(Msg.Chat, r => { r.ReadString(); return r.ReadString().Contains(text); }, seconds) != null;
            }

            // Une ligne de chat (le serveur en prend une par 0,6 s), puis sa réponse.
            public bool Ask(string line, string reply)
            {
                // The host accepts one chat line per 0.6 s, so each line waits 0.7 s first.
                Thread.Sleep(700);
                Send(Msg.Chat, w => w.Write(line));
                return Says(reply);
            }

            public void Dispose() { conn.Close(); }
        }

        static Vector3Int Cell(BinaryReader r) { return new Vector3Int(r.ReadInt32(), r.ReadInt32(), r.ReadInt32()); }

        static void WriteCell(BinaryWriter w, Vector3Int c) { w.Write(c.x); w.Write(c.y); w.Write(c.z); }

        // Le bloc relayé par l'hôte, s'il est de cette sorte : sa case.
        static Func<BinaryReader, bool> Placed(B b) { return r => { r.ReadInt32(); r.ReadByte(); r.ReadInt32(); return r.ReadByte() == (byte)b; }; }

        /// <summary>
        /// y travels as a byte, so relayed heights stay within 0..255.
        /// </summary>
        static Vector3Int PlacedCell(BinaryReader r) { return new Vector3Int(r.ReadInt32(), r.ReadByte(), r.ReadInt32()); }

        // Les mobs d'un instantané de l'hôte (MobManager.WriteSnapshot) : numéro, espèce, place, vie.
        static List<(int id, MobKind kind, Vector3 pos, float hp)> Mobs(BinaryReader r)
        {
            var l = new List<(int, MobKind, Vector3, float)>();
            // The count is a UInt16. Each record is: int id, byte kind, a byte, 3 floats of
            // position, a float, float hp, a byte. It must follow MobManager.WriteSnapshot
            // exactly.
            int n = r.ReadUInt16();
            for (int i = 0; i < n; i++)
            {
                int id = r.ReadInt32();
                var k = (MobKind)r.ReadByte();
                r.ReadByte();
                var p = new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
                r.ReadSingle();
                float hp = r.ReadSingle();
                r.ReadByte();
                l.Add((id, k, p, hp));
            }
            return l;
        }

        static void WriteStacks(BinaryWriter w, params ItemStack[] a)
        {
            // The stack count is one byte, so at most 255 stacks. Each stack is ushort id, ushort
            // count, short -1.
            w.Write((byte)a.Length);
            foreach (ItemStack s in a) { w.Write((ushort)s.id); w.Write((ushort)s.count); w.Write((short)-1); }
        }

        [Fact]
        public void DedicatedServerSharesItsWorldEditsChatAndDropsAndKeepsALeavingPlayer()
        {
            using GameProcess srv = Server(out int port);
            // Le joueur du serveur (que personne ne voit) creuse sous lui : le bloc tombe en objet au sol.
            // 1,2 s à mains nues : un bloc d'herbe (0,9 s) ou de terre (0,75 s), pas deux.
            srv.Send("key F3", "look 0 -1000", "wait 0.5");
            // Looking straight down makes the dig hit the block underfoot. The height drops only
            // once it is gone.
            float top = Y(srv);
            srv.Send("hold-mouse 0 1.2", "wait 2");
            float hole = WaitY(srv, y => y < top);
            Assert.True(hole < top);

            using (var bob = new GameProcess("--join 127.0.0.1:" + port + " --name Bob"))
            {
                Assert.Contains("Multijoueur : 1 joueur(s)", ScreenWith(bob, "Multijoueur : 1 joueur(s)", 90));
                Assert.True(LogHas(srv, "Bob a rejoint la partie."));
                bob.Send("key F3", "look 0 -1000");
                // Exact float equality holds because both sides read the same displayed value.
                Assert.Equal(hole, WaitY(bob, y => y == hole));               // le monde reçu porte le trou
                Assert.Contains("\"Terre\"", ScreenWith(bob, "\"Terre\""));   // l'objet déjà au sol, ramassé
                // The status file lists the player count, then each name with its address.
                Assert.True(LogHas(srv, "joueurs 1\nBob (127.0.0.1)", 15, "server-status.txt"));

                Chat(bob, "/list");
                Assert.Contains("<Serveur> 1 joueur(s) : Bob", ScreenWith(bob, "<Serveur> 1 joueur(s)"));
                Chat(bob, "bonjour");
                Assert.True(LogHas(srv, "<Bob> bonjour"));
                Console(srv, "/say bienvenue");
                Assert.Contains("<Serveur> bienvenue", ScreenWith(bob, "<Serveur> bienvenue"));
                Console(srv, "/time nuit");
                Assert.Matches(@"Heure 1[67],", ScreenWith(bob, "Heure 1"));  // 0,7 du jour : 16,8 h

                // Bob creuse : le serveur tombe avec lui ; le serveur creuse : Bob tombe.
                bob.Send("hold-mouse 0 1.2", "wait 1.5");
                float b1 = WaitY(bob, y => y < hole);
                Assert.True(b1 < hole);
                Assert.Equal(b1, WaitY(srv, y => y == b1));
                srv.Send("hold-mouse 0 1.2", "wait 1.5");
                float s2 = WaitY(srv, y => y < b1);
                Assert.True(s2 < b1);
                Assert.Equal(s2, WaitY(bob, y => y == s2));
                bob.Send("wait 1", "quit");
                Assert.True(bob.WaitExit(30));
            }
            Assert.True(LogHas(srv, "Bob a quitté la partie."));
            // The saved player file uses the lowercased name.
            Assert.True(File.Exists(Path.Combine(srv.Root, "data", "worlds", "serveur-de-test", "players", "bob.json")));

            // Bob revient d'un autre dossier : l'hôte lui rend son sac et sa place.
            using var again = new GameProcess("--join 127.0.0.1:" + port + " --name Bob");
            Assert.Contains("\"Terre\"", ScreenWith(again, "\"Terre\"", 90));
            again.Send("key F3");
            float back = Y(again);
            // Both players fell through the same holes, so the restored place matches the server
            // player's height within 0.01.
            Assert.True(Math.Abs(back - Y(srv)) < 0.01f, back + " / " + Y(srv));
        }

        // Un server.json qu'une faute de frappe rend illisible : remplacé par les réglages par défaut, gardé à côté.
        [Fact]
        public void AnUnreadableServerJsonIsKeptBesideTheDefaults()
        {
            // The trailing comma makes the JSON invalid.
            string typo = "{\"password\":\"secret\",\"bans\":[\"Mallory\"],}";
            File.WriteAllText(ServerConfig.Path, typo);
            // The defaults have an empty password. The unreadable text is kept unchanged in the
            // .bak file.
            Assert.Equal("", ServerConfig.Load().password);
            Assert.Equal(typo, File.ReadAllText(ServerConfig.Path + ".bak"));
        }

        [Fact]
        public void HelloRefusalsThenClaimsTrustPlayerCommandsAndOperatorRights()
        {
            string zip = Path.Combine(TestEnv.NewDir(), "maj.zip");
            var bytes = new byte[120000];
            // The seeded random content makes any lost, doubled or reordered byte show up in the
            // comparison.
            new System.Random(5).NextBytes(bytes);
            File.WriteAllBytes(zip, bytes);
            using GameProcess srv = Server(out int port, "{\"password\":\"secret\",\"maxPlayers\":2,\"bans\":[\"Mallory\"],\"gmKey\":\"cle-gm\",\"updateZip\":\"" + zip + "\"}");

            // Un client plus ancien se voit offrir la mise à jour, qui arrive entière.
            using (var old = new Raw(port))
            {
                old.Hello("Ancien", "secret", ver: "2.6.0");
                BinaryReader r = old.Next(Msg.Update);
                Assert.Equal(Game.Version, r.ReadString());
                Assert.Equal(bytes.Length, r.ReadInt64());
                old.Send(Msg.UpdateAccept);
                var all = new MemoryStream();
                while (all.Length < bytes.Length && (r = old.Next(Msg.UpdateData)) != null) all.Write(r.ReadBytes(r.ReadInt32()));
                Assert.Equal(bytes, all.ToArray());
            }
            using (var c = new Raw(port)) { c.Hello("Vieux", "secret", proto: NetManager.Proto - 1); Assert.StartsWith("Version différente", c.Kick()); }
            using (var c = new Raw(port)) { c.Hello("Mallory", "secret"); Assert.Equal("Vous êtes banni de ce serveur.", c.Kick()); }
            using (var c = new Raw(port)) { c.Hello("Eve", "faux"); Assert.Equal("Mot de passe incorrect.", c.Kick()); }
            using (var c = new Raw(port)) { c.Hello("Talbevo", "secret", "autre"); Assert.Equal("Ce pseudo est réservé au GameMaster.", c.Kick()); }

            using var gm = new Raw(port);
            gm.Hello("Talbevo", "secret", "cle-gm");
            Assert.True(gm.Joined());
            using var bob = new Raw(port);
            bob.Hello("Bob", "secret");
            Assert.True(bob.Joined());
            // maxPlayers is 2 and two are in, so a third is refused.
            using (var c = new Raw(port)) { c.Hello("Carol", "secret"); Assert.Equal("La partie est pleine.", c.Kick()); }
            Console(srv, "/list");
            Assert.True(LogHas(srv, "2 joueur(s) : Talbevo, Bob"));

            // La zone de Talbevo refuse le bloc de Bob (il reçoit le bloc tel qu'il est), pas celui de Talbevo.
            Vector3 at = gm.spawn;
            gm.State(at);
            bob.State(at);
            Assert.True(gm.Ask("/claim 5", "Zone protégée créée"));
            // y - 1 is the block under the spawn point's feet.
            int x = Mathf.FloorToInt(at.x), y = Mathf.FloorToInt(at.y) - 1, z = Mathf.FloorToInt(at.z);
            Action<Raw, B> edit = (c, b) => c.Send(Msg.Block, w => { w.Write(x); w.Write((byte)y); w.Write(z); w.Write((byte)b); });
            // Matches a relayed Block at that exact cell holding the given block type.
            Func<byte, Func<BinaryReader, bool>> here = b => r => r.ReadInt32() == x && r.ReadByte() == y && r.ReadInt32() == z && r.ReadByte() == b;
            edit(bob, B.Air);
            Assert.True(bob.Says("Zone protégée par Talbevo."));
            // A refused edit is answered with the block actually there, so the client can undo its
            // own change.
            Assert.NotNull(bob.Next(Msg.Block, r => r.ReadInt32() == x && r.ReadByte() == y && r.ReadInt32() == z && r.ReadByte() != (byte)B.Air));
            edit(gm, B.Air);
            Assert.NotNull(bob.Next(Msg.Block, here((byte)B.Air)));

            // Invité par /trust, Bob bâtit dans la zone ; /tpa puis /tpaccept l'amènent à Talbevo ; maison, départ, retour.
            Assert.True(gm.Ask("/trust Bob", "Bob peut maintenant construire ici."));
            edit(bob, B.Stone);
            Assert.NotNull(gm.Next(Msg.Block, here((byte)B.Stone)));
            Assert.True(bob.Ask("/tpa Talbevo", "Demande envoyée à Talbevo."));
            Assert.True(gm.Says("Bob veut se téléporter vers vous"));
            Assert.True(gm.Ask("/tpaccept", "Bob vous rejoint."));
            Assert.NotNull(bob.Next(Msg.Teleport));
            Assert.True(gm.Ask("/sethome", "Maison enregistrée ici."));
            Assert.True(gm.Ask("/spawn", "Vous voilà au point de départ."));
            Assert.True(gm.Ask("/back", "Retour à votre position précédente."));
            Assert.True(gm.Ask("/home", "Vous voilà chez vous."));

            // Les commandes d'opérateur : refusées à Bob, permises une fois /op donné par la console.
            Assert.True(bob.Ask("/time nuit", "Commande réservée aux opérateurs."));
            Console(srv, "/op Bob");
            Assert.True(LogHas(srv, "Bob est opérateur."));
            Assert.True(bob.Ask("/ban Talbevo", "Talbevo banni."));
            Assert.Equal("Banni par Bob.", gm.Kick());
            using (var c = new Raw(port)) { c.Hello("Dave", "secret"); Assert.Equal("Vous êtes banni de ce serveur.", c.Kick()); }   // 127.0.0.1 aussi
        }

        [Fact]
        public void AccountsAndTheGameMasterKeyFromTheMultiPageThenTheAdminPanelBoardAndNameTags()
        {
            using GameProcess srv = Server(out int port, "{\"requireAccount\":true,\"gmKey\":\"cle-gm\"}");
            // With requireAccount, an unknown name is refused unless it registers, and a password
            // must have at least 6 characters.
            using (var c = new Raw(port)) { c.Hello("Zed", "secret1"); Assert.Equal("Aucun compte à ce pseudo : cochez « Créer un compte ».", c.Kick()); }
            using (var c = new Raw(port)) { c.Hello("Zed", "court", register: true); Assert.Equal("Le mot de passe doit faire au moins 6 caractères.", c.Kick()); }
            using var zed = new Raw(port);
            zed.Hello("Zed", "secret1", register: true);
            Assert.True(zed.Joined());
            Assert.True(LogHas(srv, "compte créé : Zed"));
            // Account names match case-insensitively, so "zed" meets Zed's account and fails on
            // the password.
            using (var c = new Raw(port)) { c.Hello("zed", "secret2"); Assert.Equal("Mot de passe incorrect.", c.Kick()); }

            // Talbevo, GameMaster, crée son compte depuis la page Multijoueur.
            using var tal = new GameProcess();
            tal.Send("wait 4", "key Space", "wait 1", "click Retour", "wait 1", "click Multijoueur", "wait 0.5",
                "field 0 Talbevo", "field 1 127.0.0.1:" + port, "field 2 motdepasse", "field 3 cle-gm", "click Créer un compte", "wait 0.3", "click Rejoindre");
            Assert.Contains("Multijoueur : 2 joueur(s)", ScreenWith(tal, "Multijoueur : 2 joueur(s)", 90));
            Assert.True(LogHas(srv, "compte créé : Talbevo"));
            Assert.NotNull(zed.Next(Msg.Join, r => { r.ReadInt32(); return r.ReadString() == "Talbevo" && r.ReadByte() == 1; }));

            // Zed devant lui : son nom flotte au-dessus de sa tête ; Tab montre la tablette du serveur.
            zed.State(zed.spawn + new Vector3(0f, 0f, 4f));
            Assert.Contains("label \"Zed\"", ScreenWith(tal, "label \"Zed\""));
            tal.Send("hold Tab 3", "wait 0.5");
            // The config sets no maxPlayers, so the board shows 8 as the limit.
            string board = ScreenWith(tal, "Joueurs (2 / 8)", 10);
            Assert.Contains("Joueurs (2 / 8)", board);
            Assert.Contains("\"Zed\"", board);

            // La tablette le dit opérateur : son panneau d'administration (F4) met Zed en créatif, puis l'amène.
            tal.Send("wait 2.5", "key F4");
            Assert.Contains("button \"→ Créatif\"", ScreenWith(tal, "Administration du serveur"));
            tal.Send("click → Créatif");
            Assert.NotNull(zed.Next(Msg.Mode, r => r.ReadBoolean()));
            tal.Send("wait 0.7", "click Amener");                            // une ligne de chat par 0,6 s
            Assert.NotNull(zed.Next(Msg.Teleport));
            tal.Send("key F4", "wait 0.7");
            Chat(tal, "bonjour");
            Assert.NotNull(zed.Next(Msg.Chat, r => r.ReadString() == "[GameMaster] Talbevo" && r.ReadString() == "bonjour"));
            zed.Send(Msg.Chat, w => w.Write("salut"));
            Assert.Contains("<Zed> salut", ScreenWith(tal, "<Zed> salut"));
        }

        [Fact]
        public void ChestsFurnacesArrowsAndMobsGoThroughTheHost()
        {
            using GameProcess srv = Server(out int port);
            using var bob = new GameProcess("--join 127.0.0.1:" + port + " --name Bob");
            Assert.Contains("Multijoueur : 1 joueur(s)", ScreenWith(bob, "Multijoueur : 1 joueur(s)", 90));
            using var zed = new Raw(port);
            zed.Hello("Zed");
            Assert.True(zed.Joined());
            // BOB clashes with Bob when case is ignored, so the host renames it BOB2.
            using (var twin = new Raw(port)) { twin.Hello("BOB"); Assert.True(twin.Joined()); Assert.Equal("BOB2", twin.name); }   // Bob, à la casse près
            zed.State(zed.spawn);
            Console(srv, "/op Bob");
            Assert.True(LogHas(srv, "Bob est opérateur."));
            foreach (string give in new[] { "/give Chest 1", "/give Furnace 1", "/give Bow 1", "/give Arrow 8" }) Chat(bob, give);
            Assert.Contains("8 × Flèche donné(s).", ScreenWith(bob, "Flèche donné"));

            // Bob pose un coffre ; Zed y range 17 charbons ; Bob l'ouvre et les voit.
            bob.Send("look 0 -1000", "look 0 22", "key Alpha1", "wait 0.3", "mouse 1");
            BinaryReader r = zed.Next(Msg.Block, Placed(B.Chest));
            Assert.NotNull(r);
            Vector3Int chest = PlacedCell(r);
            zed.Send(Msg.ChestOpen, w => WriteCell(w, chest));
            r = zed.Next(Msg.ChestData);
            Assert.Equal(chest, Cell(r));
            // The chest size comes from ChestData's count byte.
            var slots = new ItemStack[r.ReadByte()];
            slots[0] = new ItemStack { id = ItemId.CoalItem, count = 17 };
            zed.Send(Msg.ChestSet, w => { WriteCell(w, chest); WriteStacks(w, slots); });
            bob.Send("wait 0.5", "mouse 1");
            Assert.Contains("label \"17\"", ScreenWith(bob, "label \"17\""));
            bob.Send("key E", "wait 0.3");

            // Bob pose un four ; Zed le charge : l'hôte cuit et Zed voit sortir les lingots.
            bob.Send("look 30 0", "key Alpha2", "wait 0.3", "mouse 1");
            r = zed.Next(Msg.Block, Placed(B.Furnace));
            Assert.NotNull(r);
            Vector3Int furnace = PlacedCell(r);
            zed.Send(Msg.FurnOpen, w => WriteCell(w, furnace));
            zed.Send(Msg.FurnSet, w => { WriteCell(w, furnace); WriteStacks(w, new ItemStack { id = ItemId.IronOre, count = 2 }, new ItemStack { id = ItemId.CoalItem, count = 1 }, default); });
            Assert.NotNull(zed.Next(Msg.FurnData, d =>
            {
                // A furnace has 3 stacks. The first two are skipped and the third must hold iron
                // ingots.
                if (Cell(d) != furnace || d.ReadByte() != 3) return false;
                for (int i = 0; i < 2; i++) { d.ReadUInt16(); d.ReadUInt16(); d.ReadInt16(); }
                return d.ReadUInt16() == (ushort)ItemId.IronIngot;
            }, 20));

            // La flèche de Bob passe par l'hôte jusqu'à Zed.
            bob.Send("key Alpha3", "wait 0.2", "hold-mouse 1 1", "wait 1.5");
            Assert.NotNull(zed.Next(Msg.Arrow));

            // La nuit, Zed frappe un zombie de l'hôte (sa vie baisse), puis le zombie le frappe.
            Console(srv, "/time nuit");
            (int id, MobKind kind, Vector3 pos, float hp) z = default;
            // Snapshots from before the night are discarded so the search sees live zombies.
            zed.Latest(Msg.Mobs);                                            // les instantanés d'avant sont vieux
            // A default tuple has id 0, which here means not found. hp >= 10 leaves room for a
            // full 5-point drop.
            Assert.NotNull(zed.Next(Msg.Mobs, d => (z = Mobs(d).Find(m => m.kind == MobKind.Zombie && m.hp >= 10f)).id != 0, 60));
            zed.State(z.pos);
            zed.Send(Msg.HurtMob, w => { w.Write(z.id); w.Write(5f); w.Write(1f); w.Write(0f); w.Write(1f); });
            var after = new List<(int id, MobKind kind, Vector3 pos, float hp)>();
            Assert.True(zed.Next(Msg.Mobs, d => (after = Mobs(d)).Exists(m => m.id == z.id && m.hp <= z.hp - 5f)) != null,
                        z + " : " + string.Join(", ", after.FindAll(m => m.kind == MobKind.Zombie)));
            var end = DateTime.UtcNow.AddSeconds(30);
            BinaryReader hit = null;
            string seen = "";
            // Each round sends the zombie's latest position as Zed's own, to stay close enough for
            // it to hit, then waits 0.2 s for Damage.
            while (hit == null && DateTime.UtcNow < end)
            {
                r = zed.Latest(Msg.Mobs);
                var me = r == null ? default : Mobs(r).Find(m => m.id == z.id);
                if (me.id != 0) { zed.State(me.pos); seen = me.pos + " " + me.hp; }
                hit = zed.Next(Msg.Damage, null, 0.2);
            }
            Assert.True(hit != null, "zombie " + z.id + " : " + seen);
            Assert.True(hit.ReadSingle() > 0f);
        }

        [Fact]
        public void ANewerHostsUpdateArrivesWholeAndItsInstallerNeedsWindowsPowershell()
        {
            // The test acts as the host: it listens on a free port and waits up to 90 s for the
            // client to connect.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            var zip = new byte[100000];
            new System.Random(8).NextBytes(zip);
            using var bob = new GameProcess("--join 127.0.0.1:" + port + " --name Bob");
            var end = DateTime.UtcNow.AddSeconds(90);
            while (!listener.Pending() && DateTime.UtcNow < end) Thread.Sleep(100);
            Assert.True(listener.Pending(), bob.Output);

            // Un hôte plus récent (simulé ici) : il reçoit Hello et offre sa version.
            using var host = new Raw(listener.AcceptTcpClient());
            listener.Stop();
            BinaryReader r = host.Next(Msg.Hello, null, 30);
            Assert.Equal(NetManager.Proto, r.ReadInt32());
            Assert.Equal(Game.Version, r.ReadString());
            Assert.Equal("Bob", r.ReadString());
            host.Send(Msg.Update, w => { w.Write("2.8.0"); w.Write((long)zip.Length); });
            Assert.Contains("Le serveur joue en version 2.8.0 (la vôtre : 2.7.0).", ScreenWith(bob, "2.8.0"));
            bob.Send("click Installer et se reconnecter");
            Assert.NotNull(host.Next(Msg.UpdateAccept));
            for (int at = 0; at < zip.Length; at += 48000)
            {
                int from = at, n = Math.Min(48000, zip.Length - at);
                host.Send(Msg.UpdateData, w => { w.Write(n); w.Write(zip, from, n); });
            }

            // L'archive est écrite entière ; l'installeur (un script PowerShell qui revient sur le même hôte)
            // ne peut pas démarrer ici : le client le dit une fois l'offre refermée.
            string cache = Path.Combine(bob.Root, "cache");
            Assert.Contains("Mise à jour… 100 %", ScreenWith(bob, "100 %"));
            bob.Send("click Refuser");
            Assert.Contains("Mise à jour impossible : ", ScreenWith(bob, "Mise à jour impossible"));
            Assert.Equal(zip, File.ReadAllBytes(Path.Combine(cache, "update-2.8.0.zip")));
            // The installer script reconnects to the same host and port.
            Assert.Contains("'--join', '127.0.0.1:" + port + "'", File.ReadAllText(Path.Combine(cache, "installer-mise-a-jour.ps1")));
        }
    }
}
