/*
 * Multiplayer glue and screens for the game, plus command-line handling. The pause menu and the
 * join page start or stop sessions through the shared `net` component. `NetManager` calls back
 * into `JoinRemote`, `NetLeft`, `NetSetTime`, `NetSetCreative` and `InstallUpdate` to change the
 * local game state. The chat overlay, name tags and host info read `net` and `mobs` on every GUI
 * pass. Startup code reads the process arguments for auto-join, the dedicated server and the QA
 * switches. `settings`, `joinPass`, `joinRegister` and `hostAddrs` carry values between the join
 * page, `AutoJoin` and the self-update relaunch.
 */
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;
using System.IO;
using System.Diagnostics;

namespace RalnoLin
{
    public partial class Game : MonoBehaviour
    {
        /// <summary>
        /// Buttons are stacked with `y + gap * i++`, so each button that is drawn takes the next
        /// slot and the hidden conditional ones leave no hole. The info line and the host info are
        /// placed after the last slot used.
        /// </summary>
        void DrawPause(float sw, float sh)
        {
            // With no current world (`cur` null) the title is empty.
            Title(sw, sh * 0.08f, cur != null ? cur.name + "  —  " + Loc.T(cur.ModeName) + ", " + Loc.T(cur.DifficultyName) : "", false);
            float bw = 420f, bh = 48f, x = (sw - bw) / 2f, y = sh * 0.30f, gap = bh + 8f;
            int i = 0;
            if (Ui.Button(new Rect(x, y + gap * i++, bw, bh), "Reprendre", true, 21)) SetPaused(false);
            if (Ui.Button(new Rect(x, y + gap * i++, bw, bh), Loc.F("Succès  ({0} / {1})", Ach.Count, Achievements.All.Length), true, 20)) Open(Page.Achievements);
            if (Ui.Button(new Rect(x, y + gap * i++, bw, bh), "Wiki du jeu", true, 20)) Open(Page.Wiki);
            if (Ui.Button(new Rect(x, y + gap * i++, bw, bh), "Personnage", true, 20)) Open(Page.Skin);
            if (Ui.Button(new Rect(x, y + gap * i++, bw, bh), "Options", true, 20)) Open(Page.Options);
            // Only solo players and the host may switch mode or save; a client has neither button.
            if (!NetManager.IsClient)
            {
                if (Ui.Button(new Rect(x, y + gap * i++, bw, bh), Loc.F("Mode : {0}  (changer)", Loc.T(survival ? "Survie" : "Créatif")), true, 19)) ToggleMode();
                if (Ui.Button(new Rect(x, y + gap * i++, bw, bh), "Sauvegarder", true, 20)) { SaveGame(); Say("", "Partie sauvegardée."); }
            }
            // Opening is offered only with no session; closing is offered only to the host, so a
            // client sees neither.
            if (!NetManager.Active)
            { if (Ui.Button(new Rect(x, y + gap * i++, bw, bh), "Ouvrir au multijoueur", true, 20)) TryHost(); }
            else if (NetManager.IsHost)
            { if (Ui.Button(new Rect(x, y + gap * i++, bw, bh), "Fermer le multijoueur", true, 20)) { net.Stop(); Say("Multijoueur", "Multijoueur fermé."); } }
            if (Ui.Button(new Rect(x, y + gap * i++, bw, bh), NetManager.IsClient ? "Quitter la partie" : "Sauvegarder et retour au menu", true, 20)) ReturnToMenu();
            if (Ui.Button(new Rect(x, y + gap * i++, bw, bh), "Quitter le jeu", true, 20)) QuitGame();

            // Shown play time is the saved total plus this session's timer; with no world the
            // saved part counts as 0.
            string info = Loc.F("Graine : {0}    Temps de jeu : {1}", currentSeed, PlayTime((cur != null ? cur.playSeconds : 0f) + playTimer));
            Ui.Shadowed(new Rect(0, y + gap * i + 12, sw, TShotD), info, Ui.center);
            // Drawn 40 units below the last button slot, under the seed line.
            if (NetManager.Active) DrawHostInfo(sw, x, y + gap * i + 40f, bw);
        }

        /// <summary>
        /// Pausing stops the simulation only offline; while any session is active the world keeps
        /// running behind the menu.
        /// </summary>
        public bool SimPaused { get { return paused && !NetManager.Active; } }

        // ---- Hook for NetManager (time sync of a client's world) ----
        public float GameTime { get { return time; } }
        /// <summary>
        /// Only the fractional part is kept as the time of day, e.g. a host value of 2.25 becomes
        /// 0.25.
        /// </summary>
        public void NetSetTime(float t) { time = t % 1f; }

        /// <summary>
        /// Returns the token right after the first exact match of `key`, or null when the key is
        /// absent or is the last argument; for "--name Bob" it returns "Bob".
        /// </summary>
        static string ArgValue(string key)
        {
            string[] a = Environment.GetCommandLineArgs();
            int i = Array.IndexOf(a, key);
            return (i >= 0 && i + 1 < a.Length) ? a[i + 1] : null;
        }

        void AutoJoin()
        {
            string host = JoinTarget; int port = NetManager.DefaultPort;
            int colon = host.LastIndexOf(':');
            if (colon > 0 && int.TryParse(host.Substring(colon + 1), out int p)) { port = p; host = host.Substring(0, colon); }
            // A non-empty `--name` overrides the saved player name; a missing `--pass` becomes an
            // empty password.
            string nm = ArgValue("--name"); if (!string.IsNullOrEmpty(nm)) settings.playerName = nm;
            string pass = ArgValue("--pass") ?? "";
            // Switches to the join page so connection status and errors are visible while
            // connecting; the account-creation flag is always false here.
            screen = Page.Multi;
            net.Connect(host, port, string.IsNullOrEmpty(settings.playerName) ? "Joueur" : settings.playerName, pass, settings.gmKey ?? "", false);
        }

        /// <summary>Démarre directement le monde serveur (mode dédié, sans menu). Le port est lu sur
        /// la ligne de commande (--port).</summary>
        void StartServerWorld()
        {
            string[] a = Environment.GetCommandLineArgs();
            // A missing or non-numeric `--port` leaves `net.Port` unchanged.
            int i = Array.IndexOf(a, "--port"); if (i >= 0 && i + 1 < a.Length && int.TryParse(a[i + 1], out int port)) net.Port = port;
            // A dedicated server does not need a high frame rate: cap it, without vsync.
            Application.targetFrameRate = 30;
            // vSync is turned off because it would override `targetFrameRate`.
            QualitySettings.vSyncCount = 0;
            settings.renderDistance = 4;                          // less chunk memory on the host
            // The world radius is applied before `StartWorld` so the reduced distance is in effect
            // from the first loaded chunk.
            world.SetRadius(settings.renderDistance);
            // The slot is looked up by name so a restarted server reopens the same save instead of
            // creating a new one each time; only when none exists is one created with a fixed
            // seed.
            WorldInfo wi = null; foreach (WorldInfo x in WorldSlots.List()) if (x.name == "Serveur de test") { wi = x; break; }
            if (wi == null) wi = WorldSlots.Create("Serveur de test", 20261008, 1, 1);
            StartWorld(wi);
        }

        /// <summary>A GM or an admin grants/revokes free flight (creative).</summary>
        public void NetSetCreative(bool creative)
        {
            // Returns early when already in the requested mode, so repeated grants do not repeat
            // the message.
            if (survival == !creative) return;
            survival = !creative;
            // Leaving creative also cancels flight, so the player does not stay airborne in
            // survival.
            if (survival) player.fly = false;
            Say("Mode", creative ? "Un administrateur vous a accordé le mode créatif." : "Vous êtes en mode survie.");
        }

        /// <summary>
        /// Writes a PowerShell script that waits for this process to end and unpacks `zip` into a
        /// temp folder. It then copies the folder holding RalnoLin.exe over the install directory
        /// and relaunches with --join/--name/--pass, which `AutoJoin` reads. After starting the
        /// script, it stops networking and quits, which lets the script's wait finish. Any
        /// exception before that shows its message on the join page and stops the connection.
        /// </summary>
        public void InstallUpdate(string zip, string version, string host, int port)
        {
            try
            {
                // The install directory is the parent of `Application.dataPath`.
                string dir = Path.GetFullPath(Path.Combine(Application.dataPath, ".."));
                string exe = Path.Combine(dir, "RalnoLin.exe");
                string ps = Path.Combine(Application.temporaryCachePath, "installer-mise-a-jour.ps1");
                // The process id lets `Wait-Process` hold off the copy until this game has exited
                // and released its files.
                string me = System.Diagnostics.Process.GetCurrentProcess().Id.ToString();
                // Reopen exactly where we were: back to the same server.
                string nm = (settings.playerName ?? "Joueur").Replace("'", "");
                string pw = joinPass.Replace("'", "");
                string script =
                    "$ErrorActionPreference = 'Stop'\r\n" +
                    "Wait-Process -Id " + me + " -ErrorAction SilentlyContinue\r\n" +
                    "Start-Sleep 1\r\n" +
                    "$tmp = Join-Path $env:TEMP 'ralnolin-maj'\r\n" +
                    "if (Test-Path $tmp) { Remove-Item $tmp -Recurse -Force }\r\n" +
                    "Expand-Archive -Path '" + zip.Replace("'", "''") + "' -DestinationPath $tmp -Force\r\n" +
                    "$src = (Get-ChildItem $tmp -Recurse -Filter RalnoLin.exe | Select-Object -First 1).Directory.FullName\r\n" +
                    "Copy-Item (Join-Path $src '*') '" + dir.Replace("'", "''") + "' -Recurse -Force\r\n" +
                    "Remove-Item $tmp -Recurse -Force\r\n" +
                    "Start-Process '" + exe.Replace("'", "''") + "' -ArgumentList @('--join', '" + (host ?? "").Replace("'", "''") + ":" + port + "', '--name', '\"" + nm + "\"', '--pass', '\"" + pw + "\"')\r\n";
                // A UTF-8 byte-order mark lets Windows PowerShell read accented characters in the
                // paths as UTF-8.
                File.WriteAllText(ps, script, new UTF8Encoding(true));
                // The script runs with no profile, execution policy bypassed and no visible
                // window.
                Process.Start(new ProcessStartInfo("powershell.exe", "-NoProfile -ExecutionPolicy Bypass -WindowStyle Hidden -File \"" + ps + "\"") { CreateNoWindow = true, UseShellExecute = false });
                // Networking is stopped before quitting so the session ends before the update
                // script takes over.
                net.Stop();
                Application.Quit();
            }
            catch (Exception ex) { net.error = Loc.T("Mise à jour impossible : ") + ex.Message; net.Stop(); }
        }

        void InitNet()
        {
            // `NetManager` lives on its own GameObject and receives the same `world` and `mobs`
            // instances, so network updates act on the data the game draws.
            net = new GameObject("Net").AddComponent<NetManager>();
            net.world = world; net.mobs = mobs;
        }

        /// <summary>Client side: start playing on the host's world (called by NetManager on join).</summary>
        public void JoinRemote(WorldInfo info, string dir, Vector3 pos, string name)
        {
            // The host-given position is stored in `mpStart` before the world begins.
            mpStart = pos;
            BeginWorld(info, dir, false, true);
        }

        public void NetLeft(string why)
        {
            // Leaves the world only when one is running or loading. The join page is set
            // afterwards so it is what shows, with the disconnect reason as the error.
            if (started || loadingWorld) EnterMenu();
            screen = Page.Multi;
            net.error = why;
        }

        void TryHost()
        {
            // On success the local addresses are collected once for `DrawHostInfo`; on failure the
            // message from `StartHost` is shown instead.
            if (net.StartHost(out string err))
            {
                hostAddrs = NetManager.LocalAddresses();
                Say("Multijoueur", Loc.F("Partie ouverte : les autres joueurs peuvent rejoindre (port {0}).", net.Port));
            }
            else Say("Multijoueur", err);
        }

        // ------------------------------ multiplayer page ------------------------------
        void DrawMulti(float sw, float sh)
        {
            // Join form: name, address, password, account-creation toggle and GameMaster key. It
            // hands off to `JoinFromPage`, or it shows a pending update offer instead.
            Title(sw, sh * 0.05f, "Rejoindre une partie", false);
            float w = 700f, x = (sw - w) / 2f, y = sh * 0.20f;
            Ui.Panel(new Rect(x, y, w, 690));
            float cx = x + 30f, cw = w - 60f, yy = y + 24;
            // While connecting or in a session the fields are disabled, and "Rejoindre" is
            // replaced by the status text and a Cancel button.
            bool busy = net.Connecting || NetManager.Active;

            // A pending update offer takes over the whole page and returns early, so the form
            // stays hidden until the offer is accepted or declined.
            if (net.offerVersion.Length > 0)
            {
                // The server runs a newer version than ours: we can fix that ourselves, without leaving.
                Ui.Shadowed(new Rect(cx, yy, cw, 30), Loc.F("Le serveur joue en version {0} (la vôtre : {1}).", net.offerVersion, Version), Ui.center); yy += 30;
                // Size is shown in MiB, rounded: 10,485,760 bytes shows as 10.
                Ui.Shadowed(new Rect(cx, yy, cw, 56), Loc.F("Il propose de vous envoyer la mise à jour ({0} Mo). N'acceptez que d'un serveur de confiance.", Mathf.RoundToInt(net.offerSize / 1048576f)), new GUIStyle(Ui.small) { wordWrap = true, alignment = TextAnchor.UpperCenter }); yy += 66;
                if (Ui.Button(new Rect(cx, yy, cw / 2 - 6f, 50), "Installer et se reconnecter", true, 18)) net.AcceptUpdate();
                if (Ui.Button(new Rect(cx + cw / 2 + 6f, yy, cw / 2 - 6f, 50), "Refuser", true, 20)) net.DeclineUpdate();
                if (!string.IsNullOrEmpty(net.status)) Ui.Shadowed(new Rect(cx, yy + 56, cw, 30), net.status, Ui.center);
                return;
            }

            Ui.Shadowed(new Rect(cx, yy, cw, 24), "Votre nom", Ui.small);
            // `GUI.enabled` is set false before each editable field and reset right after, so the
            // Join, Cancel and Back buttons stay usable.
            GUI.enabled = !busy;
            // Text limits: name 16 characters, address 64, password 32, GameMaster key 40.
            settings.playerName = GUI.TextField(new Rect(cx, yy + 26, cw, 36), settings.playerName ?? "", 16, Ui.field);
            yy += 82;
            Ui.Shadowed(new Rect(cx, yy, cw, 24), "Adresse de l'hôte (ex. 192.168.1.20 ou 192.168.1.20:7777)", Ui.small);
            settings.lastAddr = GUI.TextField(new Rect(cx, yy + 26, cw, 36), settings.lastAddr ?? "", 64, Ui.field);
            GUI.enabled = true; yy += 82;
            Ui.Shadowed(new Rect(cx, yy, cw, 24), "Mot de passe (si le serveur en demande un)", Ui.small);
            GUI.enabled = !busy;
            joinPass = GUI.PasswordField(new Rect(cx, yy + 26, cw, 36), joinPass ?? "", '*', 32, Ui.field);
            GUI.enabled = true; yy += 82;

            // The checkbox is a toggle button; its state is the last argument passed to
            // `net.Connect` by `JoinFromPage`.
            if (Ui.Button(new Rect(cx, yy - 8, cw, 32), joinRegister ? "☑  Créer un compte avec ce pseudo et ce mot de passe" : "☐  Créer un compte (première connexion sur ce serveur)", joinRegister, 15)) joinRegister = !joinRegister;
            yy += 34;

            Ui.Shadowed(new Rect(cx, yy, cw, 24), "Clé GameMaster (facultatif)", Ui.small);
            GUI.enabled = !busy;
            settings.gmKey = GUI.PasswordField(new Rect(cx, yy + 26, cw, 36), settings.gmKey ?? "", '*', 40, Ui.field);
            GUI.enabled = true; yy += 82;

            if (!busy)
            {
                if (Ui.Button(new Rect(cx, yy, cw, 50), "Rejoindre", true, 21)) JoinFromPage();
            }
            else
            {
                Ui.Shadowed(new Rect(cx, yy, cw, 30), net.status, Ui.center);
                if (Ui.Button(new Rect(cx, yy + 36, cw, 44), "Annuler", true, 20)) net.Stop();
            }
            yy += 92;
            if (!string.IsNullOrEmpty(net.error)) Ui.ShadowedColor(new Rect(cx, yy, cw, 30), net.error, Ui.center, new Color(1, .5f, .45f));
            yy += 36;
            GUIStyle small = new GUIStyle(Ui.small) { wordWrap = true, alignment = TextAnchor.UpperLeft };
            Ui.Shadowed(new Rect(cx, yy, cw, 120), Loc.T("L'hôte ouvre sa partie depuis le menu Pause (Échap), bouton « Ouvrir au multijoueur ». Sur le même réseau, utilisez l'adresse locale affichée. Par Internet, l'hôte doit rediriger le port 7777 (TCP) vers son PC, ou utiliser un réseau privé virtuel comme Radmin ou Hamachi. Les deux joueurs doivent avoir la même version du jeu."), small);

            // The error is cleared on leaving so a stale message does not greet the next visit.
            if (Ui.Button(new Rect(sw / 2 - 160, y + 710, 320, 50), "Retour", true, 20)) { net.error = ""; Back(); }
        }

        void JoinFromPage()
        {
            string addr = (settings.lastAddr ?? "").Trim();
            if (addr.Length == 0) { net.error = Loc.T("Entrez l'adresse de l'hôte."); return; }
            int port = NetManager.DefaultPort;
            int colon = addr.LastIndexOf(':');
            if (colon > 0 && colon < addr.Length - 1 && int.TryParse(addr.Substring(colon + 1), out int p) && p > 0 && p < 65536)
            {
                port = p;
                addr = addr.Substring(0, colon);
            }
            // A blank name is replaced by "Joueur" and stored.
            if (string.IsNullOrWhiteSpace(settings.playerName)) settings.playerName = "Joueur";
            settings.Save();
            net.Connect(addr, port, settings.playerName, joinPass ?? "", settings.gmKey ?? "", joinRegister);
        }

        void DrawHostInfo(float sw, float x, float y, float w)
        {
            // Each local address gets ":port" and they are joined with three spaces; an empty list
            // yields an empty string.
            string addrs = hostAddrs.Count > 0 ? string.Join("   ", hostAddrs.ConvertAll(a => a + ":" + net.Port).ToArray()) : "";
            Ui.Shadowed(new Rect(0, y, sw, 24), Loc.F("Multijoueur ouvert : {0} joueur(s) — adresse locale {1}", net.PlayerCount, addrs), Ui.center);
        }

        // ----------------------------------------------------------------------
        // Multiplayer community: chat, names, news
        // ----------------------------------------------------------------------
        void OpenChat() { chatOpen = true; chatText = ""; chatJustOpened = true; UpdateCursor(); }
        /// <summary>
        /// Clearing the focus takes keyboard input away from the chat field before the cursor state
        /// is updated.
        /// </summary>
        void CloseChat() { chatOpen = false; GUI.FocusControl(null); UpdateCursor(); }

        void NetPlayKeys()
        {
            // Chat opens only during a session, and only when neither chat nor the admin panel is
            // open.
            if (!NetManager.Active || chatOpen || adminOpen) return;
            // T is ignored while paused, dead, sleeping, with inventory, map or colony panels
            // open, or while an inventory text field has focus.
            if (Input.GetKeyDown(KeyCode.T) && !paused && !player.dead && !sleeping && !invOpen && !mapOpen && !colonyOpen && !invUI.TextFocus) OpenChat();
        }

        /// <summary>
        /// Walks the chat from newest to oldest and draws at most 8 lines, stacked upward.
        /// </summary>
        void DrawChat(float sw, float sh)
        {
            if (!NetManager.Active) return;
            float now = Time.unscaledTime;
            // Recent lines, drawn last messages at the bottom edge.
            int shown = 0;
            for (int i = net.chat.Count - 1; i >= 0 && shown < 8; i--)
            {
                ChatLine line = net.chat[i];
                float age = now - line.t;
                // With chat closed, a line stays opaque up to age 10 s, is at half alpha at 11 s,
                // and is gone at 12 s. Open chat shows the last 8 lines fully opaque.
                float alpha = chatOpen ? 1f : Mathf.Clamp01((12f - age) / 2f);
                // Faded lines are skipped before `shown` is incremented, so they do not use up one
                // of the 8 places.
                if (alpha <= 0) continue;
                shown++;
                // The newest line sits 24 units above the base line. An open chat lifts everything
                // 42 units to clear the input field.
                float y = sh - 150f - shown * 24f - (chatOpen ? 42f : 0f);
                Rect r = new Rect(16f, y, 700f, 24f);
                GUI.color = new Color(0, 0, 0, 0.35f * alpha);
                GUI.DrawTexture(new Rect(r.x - 4, r.y, 640, 24f), Texture2D.whiteTexture);
                GUI.color = Color.white;
                string text = string.IsNullOrEmpty(line.who) ? line.text : "<" + line.who + "> " + line.text;
                // Lines whose sender starts with "[GameMaster]" are drawn in gold.
                bool gmLine = line.who != null && line.who.StartsWith("[GameMaster]");
                Ui.ShadowedColor(r, text, Ui.small, gmLine ? new Color(1f, .82f, .25f, alpha) : new Color(1, 1, 1, alpha));
            }
            // player counter, top right (players)
            Ui.ShadowedColor(new Rect(0, 8, sw - 14, 24), Loc.F("Multijoueur : {0} joueur(s)", net.PlayerCount) + (NetManager.IsHost ? "" : " — " + net.hostName), new GUIStyle(Ui.small) { alignment = TextAnchor.MiddleRight }, new Color(.7f, .95f, .7f));
            if (chatOpen)
            {
                Event e = Event.current;
                // Enter and Escape are handled before the TextField is drawn and consumed with
                // `Use`, so the field never receives them. Enter sends the text, then closes the
                // chat.
                if (e.type == EventType.KeyDown && (e.keyCode == KeyCode.Return || e.keyCode == KeyCode.KeypadEnter)) { net.SendChat(chatText); CloseChat(); e.Use(); return; }
                if (e.type == EventType.KeyDown && e.keyCode == KeyCode.Escape) { CloseChat(); e.Use(); return; }
                GUI.SetNextControlName("chatfield");
                chatText = GUI.TextField(new Rect(16, sh - 150f, 640, 34), chatText, 140, Ui.field);
                // Focus is forced on every pass so typing always lands in the chat field.
                GUI.FocusControl("chatfield");
                // On the first repaint after opening, the text is cleared so the T key that opened
                // the chat does not stay in the field.
                if (chatJustOpened && e.type == EventType.Repaint) { chatJustOpened = false; chatText = ""; }
            }
        }

        /// <summary>A floating name above every other player's head.</summary>
        void DrawNameTags(float sw, float sh)
        {
            if (!NetManager.Active || cam == null) return;
            // Converts real screen pixels into the GUI's width-based coordinate space.
            float scale = sw / Screen.width;
            foreach (Mob m in mobs.mobs)
            {
                // Only living player mobs get a tag.
                if (m.kind != MobKind.Player || m.dead) continue;
                Vector3 head = m.pos + Vector3.up * 2.15f;
                Vector3 sp = cam.WorldToScreenPoint(head);
                // Heads behind or very close to the camera (depth ≤ 0.5) or farther than 64 units
                // get no tag.
                if (sp.z <= 0.5f || sp.z > 64f) continue;
                // Screen y is flipped because `WorldToScreenPoint` counts from the bottom and GUI
                // coordinates from the top.
                float px = sp.x * scale, py = (Screen.height - sp.y) * scale;
                Rect r = new Rect(px - 120f, py - 14f, 240f, 26f);
                GUI.color = new Color(0, 0, 0, 0.4f);
                // Backdrop width is estimated from the name length at 8.8 units per character plus
                // 16, centred; "Alex" gives 51.2.
                GUI.DrawTexture(new Rect(r.center.x - 8f - m.name.Length * 4.4f, r.y + 2, 16f + m.name.Length * 8.8f, 22), Texture2D.whiteTexture);
                GUI.color = Color.white;
                // Rank 1 adds a GameMaster banner above the name and tints the name gold.
                bool gm = m.rank == 1;
                if (gm) Ui.ShadowedColor(new Rect(r.x, r.y - 20f, r.width, 24f), "★ GameMaster ★", new GUIStyle(Ui.small) { alignment = TextAnchor.MiddleCenter, fontSize = 15, fontStyle = FontStyle.Bold }, new Color(1f, .82f, .25f));
                Ui.ShadowedColor(r, m.name, new GUIStyle(Ui.small) { alignment = TextAnchor.MiddleCenter, fontSize = 15 }, gm ? new Color(1, .9f, .5f) : Color.white);
            }
        }

        void OpenNews()
        {
            Open(Page.News);
            newsScroll = Vector2.zero;
            // Marks the current version as seen and saves only when it changed, which clears
            // `NewsUnseen`.
            if (settings.newsSeen != Version) { settings.newsSeen = Version; SaveSettings(); }
        }

        bool NewsUnseen { get { return settings.newsSeen != Version; } }

        /// <summary>
        /// Two passes over `News`: the first measures each entry with the same style and width used
        /// for drawing, and the second draws using those stored heights. This keeps the scroll
        /// content height equal to what is drawn.
        /// </summary>
        void DrawNews(float sw, float sh)
        {
            Title(sw, 8f, "Nouveautés", false);
            // Styles are built once, on the first call, and reused afterwards.
            if (newsBullet == null)
            {
                // Autolayout: height depends on the column width (bound below). Scroll inside the card below,
                // otherwise the "à venir" box runs off the 720p screen.
                newsBullet = new GUIStyle(Ui.small) { fontSize = 16, wordWrap = true, alignment = TextAnchor.UpperLeft };
                newsTitle = new GUIStyle(Ui.label) { fontSize = 22, alignment = TextAnchor.MiddleLeft };
            }
            // The card is at most 920 wide and at least 440 tall.
            float cardW = Mathf.Min(920f, sw - 60f), cardH = Mathf.Max(440f, sh - 218f);
            Rect card = new Rect((sw - cardW) / 2f, 108f, cardW, cardH);
            Ui.Panel(card);
            Ui.ShadowedColor(new Rect(card.x + 28f, card.y + 14f, card.width - 56f, 30f), Loc.F("Version {0} — le journal des mises à jour", Version), Ui.small, Ui.Dim);

            Rect viewport = new Rect(card.x + 14f, card.y + 52f, card.width - 28f, card.height - 66f);
            float colW = viewport.width - 22f;
            float bulletW = colW - 56f;
            // First pass: content height.
            List<float> heights = new List<float>();
            float totalH = 0f;
            foreach (NewsEntry e in News)
            {
                // Each entry's height is 72 plus, for every bullet, its measured height plus 4;
                // entries are separated by 12.
                float h = 72f; // bandeau de version + titre + marge basse
                // The language chosen here must match the one used when drawing, or the stored
                // heights would not fit the drawn rows.
                foreach (string b in (Loc.En ? e.en : e.fr)) h += newsBullet.CalcHeight(new GUIContent("•  " + b), bulletW) + 4f;
                heights.Add(h); totalH += h + 12f;
            }
            // Height of the "upcoming" box: 58 plus the measured text height plus 18.
            float nextH = 58f + newsBullet.CalcHeight(new GUIContent(Loc.En ? NewsNextEn : NewsNextFr), bulletW) + 18f;
            totalH += nextH + 12f;

            // The content rectangle uses the measured total height, so the scroll range ends
            // exactly after the "upcoming" box.
            newsScroll = GUI.BeginScrollView(viewport, newsScroll, new Rect(0, 0, colW, totalH));
            float ny = 0f;
            for (int i = 0; i < News.Count; i++)
            {
                NewsEntry e = News[i];
                Rect row = new Rect(0f, ny, colW, heights[i]);
                // The first entry is treated as the newest: highlighted card, active pill and a
                // "NOUVEAU" badge.
                Ui.Box(row, i == 0 ? Ui.cardOk : Ui.card);
                // version pill
                Rect pill = new Rect(row.x + 16f, row.y + 14f, 78f, 28f);
                Ui.Box(pill, i == 0 ? Ui.pillOn : Ui.pill);
                Ui.ShadowedColor(pill, e.version, new GUIStyle(Ui.small) { alignment = TextAnchor.MiddleCenter, fontSize = 15 }, Color.white);
                if (i == 0)
                {
                    Rect badge = new Rect(row.xMax - 16f - 96f, row.y + 14f, 96f, 28f);
                    Ui.Box(badge, Ui.pillWarn);
                    Ui.ShadowedColor(badge, "NOUVEAU", new GUIStyle(Ui.small) { alignment = TextAnchor.MiddleCenter, fontSize = 13 }, Ui.Gold);
                }
                Ui.ShadowedColor(new Rect(row.x + 106f, row.y + 10f, row.width - 230f, 36f), Loc.En ? e.titleEn : e.titleFr, newsTitle, Ui.Gold);
                float by = row.y + 56f;
                foreach (string bullet in (Loc.En ? e.en : e.fr))
                {
                    string text = "•  " + bullet;
                    float h = newsBullet.CalcHeight(new GUIContent(text), bulletW);
                    Ui.ShadowedColor(new Rect(row.x + 28f, by, bulletW + 8f, h + 2f), text, newsBullet, new Color(0.9f, 0.94f, 1f));
                    by += h + 4f;
                }
                // Advances by the height measured in the first pass plus the 12 gap, matching
                // `totalH`.
                ny += heights[i] + 12f;
            }
            // "À venir" box at the end.
            Rect next = new Rect(0f, ny, colW, nextH);
            GUI.color = new Color(1f, .82f, .28f, .14f);
            GUI.DrawTexture(next, Texture2D.whiteTexture);
            GUI.color = new Color(1f, .82f, .28f, .85f);
            GUI.DrawTexture(new Rect(next.x, next.y, 4f, next.height), Texture2D.whiteTexture);
            GUI.color = Color.white;
            Ui.ShadowedColor(new Rect(next.x + 20f, next.y + 10f, next.width - 40f, 36f), "À venir, en priorité", newsTitle, Ui.Gold);
            Ui.ShadowedColor(new Rect(next.x + 20f, next.y + 50f, bulletW + 8f, nextH - 56f), Loc.En ? NewsNextEn : NewsNextFr, newsBullet, new Color(0.9f, 0.94f, 1f));
            GUI.EndScrollView();

            // Fixed "Return" button below the card.
            if (Ui.Button(new Rect((sw - 260f) / 2f, card.yMax + 14f, 260f, 46f), "Retour", true, 20)) Back();
        }
        /// <summary>
        /// Scans all arguments once. Options that take a value consume the next token with `++i`,
        /// so a value is never read as a flag, and they are skipped when they are the last token.
        /// Unknown arguments are ignored, and a later repeat overrides an earlier one. Several
        /// switches imply others: the old-village, house-type, village-close, village-farm and
        /// village-biome options also set `qaVillage`, and boss-room also sets `qaDungeon`. Rain is
        /// 1, storm is 2, and a pack named "none" becomes an empty string.
        /// </summary>
        void ParseArgs()
        {
            string[] a = Environment.GetCommandLineArgs();
            for (int i = 0; i < a.Length; i++)
            {
                if (a[i] == "--qa-shot" && i + 1 < a.Length) { qa = true; qaShot = a[++i]; }
                else if (a[i] == "--qa-pos" && i + 1 < a.Length)
                { string[] p = a[++i].Split(','); qaPos = new Vector3(F(p, 0), F(p, 1), F(p, 2)); }
                else if (a[i] == "--qa-look" && i + 1 < a.Length)
                { string[] p = a[++i].Split(','); qaLook = new Vector2(F(p, 0), F(p, 1)); }
                else if (a[i] == "--qa-nofly") qaNoFly = true;
                else if (a[i] == "--qa-mobs") qaMobs = true;
                else if (a[i] == "--qa-creative") qaCreative = true;
                else if (a[i] == "--qa-inv") qaInv = true;
                else if (a[i] == "--qa-god") QaGod = true;
                else if (a[i] == "--qa-selftest") qaSelfTest = true;
                else if (a[i] == "--qa-pause") qaPause = true;
                else if (a[i] == "--qa-animals") qaAnimals = true;
                else if (a[i] == "--qa-village") qaVillage = true;
                else if (a[i] == "--qa-oldvillage") { qaVillage = true; qaOldVillage = true; }
                else if (a[i] == "--qa-housetype" && i + 1 < a.Length) { qaVillage = true; qaOldVillage = true; qaHouseType = (int)F(new string[] { a[++i] }, 0); }
                else if (a[i] == "--qa-village-close") { qaVillage = true; qaVillageClose = true; }
                else if (a[i] == "--qa-village-farm") { qaVillage = true; qaVillageFarm = true; }
                else if (a[i] == "--qa-dungeon") qaDungeon = true;
                else if (a[i] == "--qa-leaves") qaLeaves = true;
                else if (a[i] == "--qa-bossroom") { qaDungeon = true; qaBossRoom = true; }
                else if (a[i] == "--qa-items") qaItems = true;
                else if (a[i] == "--qa-mine") QaMine = true;
                else if (a[i] == "--qa-crack") qaCrack = true;
                else if (a[i] == "--qa-burst") qaBurst = true;
                else if (a[i] == "--qa-swing") qaSwing = true;
                else if (a[i] == "--qa-menu") qaMenu = true;
                else if (a[i] == "--qa-persisttest") qaPersist = true;
                else if (a[i] == "--qa-torches") qaTorches = true;
                else if (a[i] == "--qa-farm") qaFarm = true;
                else if (a[i] == "--qa-breed") qaBreed = true;
                else if (a[i] == "--qa-showcase") qaShowcase = true;
                else if (a[i] == "--qa-ether") qaEther = true;
                else if (a[i] == "--qa-lang" && i + 1 < a.Length) qaLang = a[++i];
                else if (a[i] == "--qa-village-biome" && i + 1 < a.Length) { qaVillage = true; qaVillageBiome = (int)F(new string[] { a[++i] }, 0); }
                else if (a[i] == "--qa-screen" && i + 1 < a.Length) qaScreen = a[++i];
                else if (a[i] == "--qa-slot" && i + 1 < a.Length) qaSlot = (int)F(new string[] { a[++i] }, 0);
                else if (a[i] == "--qa-water") qaWater = true;
                else if (a[i] == "--qa-map") qaMap = true;
                else if (a[i] == "--qa-ruin") qaRuin = true;
                else if (a[i] == "--qa-cavern") qaCavern = true;
                else if (a[i] == "--qa-colony") qaColony = true;
                else if (a[i] == "--qa-creatures") qaCreatures = true;
                else if (a[i] == "--qa-bench" && i + 1 < a.Length) qaBench = (int)F(new string[] { a[++i] }, 0);
                else if (a[i] == "--qa-intro" && i + 1 < a.Length) qaIntroAt = F(new string[] { a[++i] }, 0);
                else if (a[i] == "--qa-rain") qaRain = 1;
                else if (a[i] == "--qa-storm") qaRain = 2;
                else if (a[i] == "--qa-hover" && i + 1 < a.Length) qaHover = (int)F(new string[] { a[++i] }, 0);
                else if (a[i] == "--qa-shapes") qaShapes = true;
                else if (a[i] == "--qa-food" && i + 1 < a.Length) qaFood = F(new string[] { a[++i] }, 0);
                else if (a[i] == "--qa-difficulty" && i + 1 < a.Length) qaDifficulty = (int)F(new string[] { a[++i] }, 0);
                else if (a[i] == "--qa-biome" && i + 1 < a.Length) qaBiome = a[++i];
                else if (a[i] == "--qa-find" && i + 1 < a.Length) qaFind = a[++i];
                else if (a[i] == "--qa-pack" && i + 1 < a.Length) qaPack = (a[++i] == "none") ? "" : a[i];
                else if (a[i] == "--qa-time" && i + 1 < a.Length) qaTime = F(new string[] { a[++i] }, 0);
                else if (a[i] == "--qa-hold" && i + 1 < a.Length) qaHold = F(new string[] { a[++i] }, 0);
            }
        }
    }
}
