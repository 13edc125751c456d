/*
 * Holds the shared state of the Game MonoBehaviour: references to its subsystems, menu, intro,
 * map, network and test flags, plus a few methods that use them. Explored map cells are kept as
 * packed long keys in the explored set, which is loaded and saved as JSON. For multiplayer,
 * NetAdminKeys turns key presses into the showBoard and adminOpen flags. The Draw methods then
 * render immediate-mode panels while those flags are set, and the admin tabs turn clicks into
 * slash-command text sent through chat. Portal travel has three steps: TryPortal opens a frame,
 * UsePortal calls TravelTo to swap the dimension and stores travelMsg, and FinishTravel shows that
 * message once loading is over.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;

namespace RalnoLin
{
    public partial class Game : MonoBehaviour
    {
        /// <summary>
        /// Static handle to a Game instance, readable from any code without holding a reference.
        /// </summary>
        public static Game I;
        /// <summary>
        /// Version du jeu.
        /// </summary>
        public const string Version = "2.7.0";

        public VoxelWorld world;
        public PlayerController player;
        public MobManager mobs;
        public Vehicles vehicles;
        public Projectiles projectiles;
        public FallingLeaves leafFx;
        public Colony colony;
        public Drops drops;
        public HeldView held;
        public BlockFx fx;
        public AudioManager audio;
        public Achievements Ach;
        Camera cam;
        string rootDir;
        int currentSeed;
        Vector3 loadPos;

        public ChestStore chests; public FurnaceStore furnaces; public WorldInfo cur;
        InventoryUI invUI; SkyManager sky;
        Vector3Int chestPos; Vector3Int furnacePos;
        public float portalGrace;
        bool started, loadingWorld;
        float autosave, deathT, sleepT, playTimer;
        public bool paused, invOpen, sleeping;
        const int MenuSeed = 777001;
        Transform menuViewer; Vector3 menuCenter; float menuAngle, menuCamY;

        ResourcePack.Loaded packLoaded;
        bool noSave;
        public const float CraftChestRadius = 20f;
        bool chestOpened, colonyOpen;
        float helpTimer;
        bool debug;

        bool adminOpen, showBoard;
        int adminTab;
        Vector2 adminScroll;
        Texture2D boardLogo;
        List<ItemId> adminItems;
        float exploreT, exploreSaveT;
        bool exploredDirty;
        float sayT;
        Texture2D heartTex, heartEmpty, foodTex, foodEmpty, bubbleTex, shieldTex, shieldEmpty;

        /// <summary>
        /// Enum.GetValues returns one entry per declared member, so members that share a numeric
        /// value would appear twice; Distinct leaves each block value once.
        /// </summary>
        public static readonly B[] AllBlocks = ((B[])Enum.GetValues(typeof(B))).Distinct().ToArray();
        const float DayLength = 840f;

        /// <summary>
        /// Packs the dimension into bits 56 and up, the x cell into bits 24 to 47 and the z cell
        /// into bits 0 to 23. Each cell is 8 by 8 blocks (x &gt;&gt; 3). Adding 2^23 makes negative
        /// cells non-negative so the fields never overlap. For example, x = -1 gives -1 + 8388608 =
        /// 8388607, and z = 17 gives 2 + 8388608 = 8388610.
        /// </summary>
        long ExploreKey(int x, int z) { return ((long)CurrentDimension << 56) | ((long)((x >> 3) + (1 << 23)) << 24) | (long)((z >> 3) + (1 << 23)); }
        /// <summary>
        /// True when any block in the same 8-block cell and dimension has been marked explored.
        /// </summary>
        public bool IsExplored(int x, int z) { return explored.Contains(ExploreKey(x, z)); }
        /// <summary>
        /// A multiplayer client keeps one file per seed under the persistent data path, since the
        /// world folder belongs to the server; otherwise the file sits in the world's root folder.
        /// </summary>
        string ExploredPath { get { if (NetManager.IsClient) return Path.Combine(Application.persistentDataPath, "explored-mp-" + currentSeed + ".json"); return Path.Combine(rootDir, "explored.json"); } }
        void LoadExplored()
        {
            // Clearing first means a skipped or failed load leaves an empty set rather than data
            // from the previous world.
            explored.Clear(); exploredDirty = false;
            if (qa) return; // tests : ne jamais toucher au sauvegardes
            // A missing file leaves the set empty; any read or parse error is swallowed, keeping
            // whatever keys were already added.
            try { string p = ExploredPath; if (File.Exists(p)) foreach (long k in JsonUtility.FromJson<ExploredSave>(File.ReadAllText(p)).cells) explored.Add(k); }
            catch (Exception) { }
        }
        public void SaveExplored()
        {
            // Skips the write when nothing changed since the last load or save, or when no world
            // is loaded.
            if (qa || !exploredDirty || cur == null) return;
            // Copies the set into an array because ExploredSave stores the cells as a long array.
            try { long[] a = new long[explored.Count]; explored.CopyTo(a);
                // The folder may not exist yet on a first save, for instance the client path under
                // persistent data.
                Directory.CreateDirectory(Path.GetDirectoryName(ExploredPath));
                // The dirty flag is cleared only after the write succeeds, so a failed write is
                // attempted again at the next save.
                File.WriteAllText(ExploredPath, JsonUtility.ToJson(new ExploredSave { cells = a })); exploredDirty = false; }
            catch (Exception) { }
        }

        // ---------------------------------------------------------------- Administration
        void CloseAdmin() { adminOpen = false; GUI.FocusControl(null); UpdateCursor(); }
        void NetAdminKeys()
        {
            // Outside multiplayer, the board and admin panel are forced closed so neither stays
            // open after leaving a session.
            if (!NetManager.Active) { showBoard = false; if (adminOpen) CloseAdmin(); return; }
            // Tableau : Tab maintenu (tous les joueurs)
            showBoard = Input.GetKey(KeyCode.Tab) && !chatOpen && !adminOpen && !paused && !player.dead;
            // F4 toggles the panel. Closing works for anyone, while opening needs operator status
            // from the server board.
            if (Input.GetKeyDown(KeyCode.F4) && !paused && !player.dead && !sleeping && !invOpen
                && !chatOpen && !invUI.TextFocus)
            {
                if (adminOpen) { CloseAdmin(); return; }
                if (net.board.isOp) { adminOpen = true; adminTab = 0; UpdateCursor(); }
                else Say("Serveur", "L'administration est réservée aux opérateurs.");
            }
        }
        /// <summary>
        /// Drops leftover seconds. For example, 3725 s gives h = 1 and m = 2, shown as "1 h 02";
        /// 125 s gives "2 min".
        /// </summary>
        static string Clock(float seconds)
        {
            int s = Mathf.FloorToInt(seconds); int h = s / 3600, m = (s / 60) % 60;
            return h > 0 ? h + " h " + m.ToString("00") : m + " min";
        }

        /// <summary>
        /// Scoreboard shown while Tab is held. Its height grows by 28 px per player row on top of a
        /// fixed 270 px. Three players give 250 + 84 + 20 = 354.
        /// </summary>
        void DrawBoard(float sw, float sh)
        {
            if (!showBoard || !NetManager.Active) return;
            BoardInfo board = net.board;
            float w = 620f;
            // At least one row, so an empty player list still leaves the panel a sane height.
            float rows = Mathf.Max(1, board.players.Count);
            float h = 250f + rows * 28f + 20f;
            Rect r = new Rect((sw - w) / 2f, 40f, w, h);
            Ui.Panel(r);
            // Loaded on first draw; while the resource is absent the load is tried again on each
            // draw, and the logo is simply left out.
            if (boardLogo == null) boardLogo = Resources.Load<Texture2D>("Branding/icon-512");
            float x = r.x + 24f, y = r.y + 18f;
            if (boardLogo != null) { GUI.color = Color.white; GUI.DrawTexture(new Rect(x, y, 64f, 64f), boardLogo, ScaleMode.ScaleToFit, true); }
            Ui.ShadowedColor(new Rect(x + 78f, y, w - 130f, 34f), string.IsNullOrEmpty(board.serverName) ? "Serveur" : board.serverName,
                new GUIStyle(Ui.label) { fontSize = 26, alignment = TextAnchor.MiddleLeft }, Ui.Gold);
            Ui.Shadowed(new Rect(x + 78f, y + 36f, w - 130f, 26f), string.IsNullOrEmpty(board.motd) ? Loc.F("RalnoLin {0}", new object[] { Version }) : board.motd,
                new GUIStyle(Ui.small) { alignment = TextAnchor.MiddleLeft });
            y += 82f;
            Ui.Shadowed(new Rect(x, y, w - 48f, 24f), Loc.F("Joueurs ({0} / {1})", new object[] { board.players.Count, board.max }),
                new GUIStyle(Ui.label) { fontSize = 19, alignment = TextAnchor.MiddleLeft });
            y += 30f;
            foreach (BoardPlayer p in board.players)
            {
                // Rank 1 marks a game master, shown with a star and gold text.
                bool gm = p.rank == 1;
                Ui.ShadowedColor(new Rect(x + 8f, y, 380f, 26f), (gm ? "★ [GameMaster] " : "") + p.name,
                    new GUIStyle(Ui.small) { alignment = TextAnchor.MiddleLeft, fontSize = 17 }, gm ? new Color(1f, 0.85f, 0.35f) : Color.white);
                Ui.ShadowedColor(new Rect(x + 400f, y, 160f, 26f), "♥ " + p.hp + " / " + PlayerController.MaxHealth,
                    new GUIStyle(Ui.small) { alignment = TextAnchor.MiddleRight, fontSize = 16 }, new Color(1f, 0.55f, 0.55f));
                y += 28f;
            }
            y += 10f;
            GUI.color = new Color(1f, 1f, 1f, 0.18f);
            GUI.DrawTexture(new Rect(x, y, w - 48f, 1f), Texture2D.whiteTexture);
            GUI.color = Color.white;
            y += 10f;
            GUIStyle st = new GUIStyle(Ui.small) { alignment = TextAnchor.MiddleLeft, fontSize = 16 };
            // Looks up the claim under the player's floored x and z, with no regard to height.
            Claim claim = net.claims.At(Mathf.FloorToInt(player.pos.x), Mathf.FloorToInt(player.pos.z));
            Ui.Shadowed(new Rect(x, y, 280f, 24f), Loc.T("Vous"), new GUIStyle(st) { fontStyle = FontStyle.Bold });
            Ui.Shadowed(new Rect(x + 300f, y, 280f, 24f), Loc.T("Serveur"), new GUIStyle(st) { fontStyle = FontStyle.Bold });
            y += 26f;
            Ui.Shadowed(new Rect(x, y, 290f, 24f), Loc.F("Vie {0}   Faim {1}", new object[] { Mathf.RoundToInt(player.health), Mathf.RoundToInt(player.food) }), st);
            Ui.Shadowed(new Rect(x + 300f, y, 280f, 24f), Loc.F("En ligne depuis {0}", new object[] { Clock(board.uptime) }), st);
            y += 24f;
            Ui.Shadowed(new Rect(x, y, 290f, 24f), Loc.F("Position {0}, {1}, {2}", new object[] { Mathf.FloorToInt(player.pos.x), Mathf.FloorToInt(player.pos.y), Mathf.FloorToInt(player.pos.z) }), st);
            // Daylight above 0.55 counts as day.
            Ui.Shadowed(new Rect(x + 300f, y, 280f, 24f), Loc.F("Heure : {0}", new object[] { Loc.T(Daylight > 0.55f ? "jour" : "nuit") }), st);
            y += 24f;
            Ui.Shadowed(new Rect(x, y, 290f, 24f), Loc.F("Mode : {0}", new object[] { Loc.T(survival ? "Survie" : "Créatif") }), st);
            Ui.Shadowed(new Rect(x + 300f, y, 280f, 24f), Loc.F("Créatures : {0}", new object[] { board.mobs }), st);
            y += 24f;
            Ui.Shadowed(new Rect(x, y, 290f, 24f), claim != null ? Loc.F("Zone de {0}", new object[] { claim.owner }) : Loc.T("Terrain libre"), st);
            Ui.Shadowed(new Rect(x + 300f, y, 280f, 24f), Loc.F("Version {0}", new object[] { Version }), st);
        }

        /// <summary>
        /// Top-centre banner showing who owns the land under the player, green when building is
        /// allowed and red otherwise.
        /// </summary>
        void DrawClaimTag(float sw, float sh)
        {
            // Skipped while the board is up, because both are drawn at the same height of 40 px.
            if (!NetManager.Active || net.claims == null || net.claims.list.Count == 0 || showBoard) return;
            int px = Mathf.FloorToInt(player.pos.x), pz = Mathf.FloorToInt(player.pos.z);
            Claim claim = net.claims.At(px, pz);
            if (claim == null) return;
            // Operators and the host pass an override flag, so they may build inside other
            // players' claims.
            bool canBuild = net.claims.CanBuild(net.MyName, net.board.isOp || NetManager.IsHost, px, pz);
            Ui.ShadowedColor(new Rect(0f, 40f, sw, 26f), (canBuild ? "✔ " : "✖ ") + Loc.F("Zone protégée : {0}", new object[] { claim.owner }),
                new GUIStyle(Ui.small) { alignment = TextAnchor.MiddleCenter, fontSize = 16 },
                canBuild ? new Color(0.65f, 1f, 0.65f) : new Color(1f, 0.55f, 0.5f));
        }

        void DrawAdmin(float sw, float sh)
        {
            if (!adminOpen || !NetManager.Active) return;
            Ui.DimScreen(sw, sh, 0.45f);
            // The panel is capped at 820 by 560 and keeps a 30 px margin on each side on small
            // screens.
            float w = Mathf.Min(820f, sw - 60f);
            float h = Mathf.Min(560f, sh - 60f);
            Rect r = new Rect((sw - w) / 2f, (sh - h) / 2f, w, h);
            Ui.Panel(r);
            Ui.Shadowed(new Rect(r.x + 24f, r.y + 12f, 400f, 34f), "Administration du serveur", new GUIStyle(Ui.label) { fontSize = 24, alignment = TextAnchor.MiddleLeft });
            // Returns right after closing so the tabs and body are not drawn for a panel that is
            // no longer open.
            if (Ui.Button(new Rect(r.xMax - 120f, r.y + 12f, 96f, 34f), "Fermer", true, 20, false)) { CloseAdmin(); return; }
            string[] tabs = { "Joueurs", "Objets", "Commandes", "Serveur" };
            // Splits the width left after 24 px side margins and three 6 px gaps among four tabs.
            // At w = 820 each tab is (820 - 66) / 4 = 188.5 px.
            float tw = (w - 48f - 18f) / 4f;
            for (int t = 0; t < 4; t++)
                if (Ui.Button(new Rect(r.x + 24f + t * (tw + 6f), r.y + 56f, tw, 34f), tabs[t], t == adminTab, 17, false))
                { adminTab = t; adminScroll = Vector2.zero; }
            Rect body = new Rect(r.x + 24f, r.y + 100f, w - 48f, h - 124f);
            switch (adminTab)
            {
                case 0: AdminPlayers(body); break;
                case 1: AdminItems(body); break;
                case 2: AdminCommands(body); break;
                // Any tab index other than 0 to 2 falls back to the server tab.
                default: AdminServer(body); break;
            }
        }

        /// <summary>
        /// Admin actions are plain slash-command text sent through the chat channel; the server
        /// decides whether to run them.
        /// </summary>
        void AdminSend(string cmd) { net.SendChat(cmd); }

        void AdminPlayers(Rect r)
        {
            List<BoardPlayer> list = net.board.players;
            float rowH = 44f;
            // Content height is at least the viewport height, so short lists do not get a scroll
            // bar.
            Rect view = new Rect(0f, 0f, r.width - 24f, Mathf.Max(r.height, list.Count * rowH));
            adminScroll = GUI.BeginScrollView(r, adminScroll, view);
            for (int i = 0; i < list.Count; i++)
            {
                BoardPlayer p = list[i];
                float y = i * rowH;
                bool me = p.name == net.MyName;
                Ui.ShadowedColor(new Rect(6f, y, 230f, rowH - 6f), (p.rank == 1 ? "★ " : "") + p.name,
                    new GUIStyle(Ui.small) { alignment = TextAnchor.MiddleLeft, fontSize = 17 }, p.rank == 1 ? new Color(1f, 0.85f, 0.35f) : Color.white);
                Ui.ShadowedColor(new Rect(230f, y, 70f, rowH - 6f), "♥ " + p.hp,
                    new GUIStyle(Ui.small) { alignment = TextAnchor.MiddleLeft }, new Color(1f, 0.55f, 0.55f));
                // The local player's own row shows name and health but no action buttons.
                if (me) continue;
                float bx = 300f, bw = 84f;
                if (Ui.Button(new Rect(bx, y, bw, rowH - 6f), "Aller", false, 15, false)) AdminSend("/tp " + p.name);
                if (Ui.Button(new Rect(bx + (bw + 4f), y, bw, rowH - 6f), "Amener", false, 15, false)) AdminSend("/bring " + p.name);
                if (Ui.Button(new Rect(bx + 2f * (bw + 4f), y, bw, rowH - 6f), "Expulser", false, 15, false)) AdminSend("/kick " + p.name);
                if (Ui.Button(new Rect(bx + 3f * (bw + 4f), y, bw, rowH - 6f), "Bannir", false, 15, false)) AdminSend("/ban " + p.name);
                // Sends the opposite mode of the player's current one, using the French mode
                // words.
                if (Ui.Button(new Rect(bx + 4f * (bw + 4f), y, bw + 10f, rowH - 6f), p.creative ? "→ Survie" : "→ Créatif", false, 14, false))
                    AdminSend("/gamemode " + (p.creative ? "survie" : "creatif") + " " + p.name);
            }
            GUI.EndScrollView();
        }

        void AdminItems(Rect r)
        {
            // Built once and cached. It holds every id from 1 to 255 that has item info, so id 0
            // is never listed.
            if (adminItems == null)
            {
                adminItems = new List<ItemId>();
                for (int i = 1; i < 256; i++)
                    if (Items.Info((ItemId)i) != null) adminItems.Add((ItemId)i);
            }
            Ui.Shadowed(new Rect(r.x, r.y, 120f, 30f), "Rechercher", Ui.small);
            adminFilter = GUI.TextField(new Rect(r.x + 110f, r.y, r.width - 110f, 32f), adminFilter ?? "", 30, Ui.field);
            Rect area = new Rect(r.x, r.y + 42f, r.width, r.height - 42f);
            List<ItemId> shown = new List<ItemId>();
            string q = (adminFilter ?? "").Trim();
            foreach (ItemId id in adminItems)
            {
                ItemInfo info = Items.Info(id);
                // Case-insensitive match on either the display name or the enum name; a blank
                // query keeps every item.
                if (q.Length == 0 || info.name.IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0 || id.ToString().IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0)
                    shown.Add(id);
            }
            int cols = 4;
            float cw = (area.width - 28f) / cols;
            float ch = 50f;
            // Ceiling division for four columns, so 9 items give (9 + 3) / 4 = 3 rows.
            int rows = (shown.Count + cols - 1) / cols;
            Rect view = new Rect(0f, 0f, area.width - 24f, Mathf.Max(area.height, rows * ch));
            adminScroll = GUI.BeginScrollView(area, adminScroll, view);
            for (int i = 0; i < shown.Count; i++)
            {
                ItemId id = shown[i];
                ItemInfo info = Items.Info(id);
                // Fills row by row: item 5 sits at column 1 of row 1.
                Rect cell = new Rect(i % cols * cw, i / cols * ch, cw - 6f, ch - 6f);
                if (Ui.Button(cell, "", false, 14, false))
                    AdminSend("/give " + id + " " + (info.maxStack > 1 ? 64 : 1));
                InventoryUI.DrawStack(new Rect(cell.x + 6f, cell.y + 5f, cell.height - 10f, cell.height - 10f), ItemStack.Make(id, 1, -1), world.Atlas, null, false, 1f);
                Ui.Shadowed(new Rect(cell.x + cell.height, cell.y, cell.width - cell.height - 4f, cell.height), info.name,
                    new GUIStyle(Ui.small) { alignment = TextAnchor.MiddleLeft, fontSize = 14 });
            }
            GUI.EndScrollView();
        }

        /// <summary>
        /// Console tab: the last 13 chat lines above a command field.
        /// </summary>
        void AdminCommands(Rect r)
        {
            GUIStyle st = new GUIStyle(Ui.small) { alignment = TextAnchor.UpperLeft, fontSize = 15, wordWrap = true };
            float y = r.y;
            int n = net.chat.Count;
            // Starts at n - 13, clamped to 0, so fewer than 13 lines are all shown.
            for (int i = Mathf.Max(0, n - 13); i < n; i++)
            {
                ChatLine line = net.chat[i];
                Ui.ShadowedColor(new Rect(r.x, y, r.width, 24f), string.IsNullOrEmpty(line.who) ? line.text : "<" + line.who + "> " + line.text, st,
                    line.who != null && line.who.StartsWith("[GameMaster]") ? new Color(1f, 0.85f, 0.35f) : Color.white);
                y += 24f;
            }
            Event ev = Event.current;
            // Enter counts only while the command field named below has keyboard focus.
            bool enter = ev.type == EventType.KeyDown && (ev.keyCode == KeyCode.Return || ev.keyCode == KeyCode.KeypadEnter)
                && GUI.GetNameOfFocusedControl() == "admincmd";
            GUI.SetNextControlName("admincmd");
            adminCmd = GUI.TextField(new Rect(r.x, r.yMax - 40f, r.width - 130f, 36f), adminCmd ?? "", 140, Ui.field);
            if (Ui.Button(new Rect(r.xMax - 120f, r.yMax - 40f, 120f, 36f), "Envoyer", true, 16, false) | enter)
            {
                if ((adminCmd ?? "").Trim().Length > 0)
                {
                    string cmd = adminCmd.Trim();
                    // A missing leading slash is added, so "list" is sent as "/list".
                    AdminSend(cmd[0] == '/' ? cmd : "/" + cmd);
                    adminCmd = "";
                }
                // Consumes the key event so no other control reacts to the same Enter.
                if (enter) ev.Use();
            }
            Ui.Shadowed(new Rect(r.x, r.yMax - 66f, r.width, 22f), "Exemples : /help, /list, /kick Nom, /ban Nom, /give Planks 64, /time nuit", new GUIStyle(st) { fontSize = 13 });
        }

        void AdminServer(Rect r)
        {
            float x = r.x, y = r.y;
            // Two equal button columns separated by 12 px.
            float bw = (r.width - 12f) / 2f;
            if (Ui.Button(new Rect(x, y, bw, 44f), "Passer au jour", true, 20, false)) AdminSend("/time jour");
            if (Ui.Button(new Rect(x + bw + 12f, y, bw, 44f), "Passer à la nuit", true, 20, false)) AdminSend("/time nuit");
            y += 54f;
            if (Ui.Button(new Rect(x, y, bw, 44f), "Définir le départ ici", true, 20, false)) AdminSend("/setspawn");
            if (Ui.Button(new Rect(x + bw + 12f, y, bw, 44f), "Aller au départ", true, 20, false)) AdminSend("/spawn");
            y += 54f;
            if (Ui.Button(new Rect(x, y, bw, 44f), "Mes zones protégées", true, 20, false)) AdminSend("/claims");
            if (Ui.Button(new Rect(x + bw + 12f, y, bw, 44f), "Liste des joueurs", true, 20, false)) AdminSend("/list");
            y += 64f;
            Ui.Shadowed(new Rect(x, y, r.width, 24f), "Annonce à tous les joueurs", Ui.small);
            adminSay = GUI.TextField(new Rect(x, y + 28f, r.width - 140f, 36f), adminSay ?? "", 140, Ui.field);
            if (Ui.Button(new Rect(r.xMax - 130f, y + 28f, 130f, 36f), "Annoncer", true, 16, false))
            {
                // Blank announcements are ignored, and the field is cleared after sending.
                if ((adminSay ?? "").Trim().Length > 0) { AdminSend("/say " + adminSay.Trim()); adminSay = ""; }
            }
            y += 84f;
            Ui.Shadowed(new Rect(x, y, r.width, 70f),
                Loc.F("{0} joueur(s) sur {1} — {2} créature(s) — en ligne depuis {3}", new object[] { net.board.players.Count, net.board.max, net.board.mobs, Clock(net.board.uptime) }),
                new GUIStyle(Ui.small) { alignment = TextAnchor.UpperLeft });
        }

        // ---------------------------------------------------------------- portails
        public void UsePortal(Vector3Int cell)
        {
            // While portalGrace is above zero the call returns at once, so standing in a portal
            // after arriving does not send the player straight back.
            if (!started || portalGrace > 0f || player.dead || cur == null) return;
            if (CurrentDimension == Dim.Overworld)
            {
                // The return point is the centre of the portal cell, just above its floor, used
                // later when coming back from dimension 1.
                OverworldReturn = new Vector3(cell.x + 0.5f, cell.y + 0.05f, cell.z + 0.5f);
                TravelTo(1, EtherGen.ArrivalPos, "L'Éther", "Des îles flottent dans le vide. Le portail de retour est derrière vous.");
                return;
            }
            // Any dimension other than the overworld leads back to the stored overworld point.
            TravelTo(Dim.Overworld, OverworldReturn, "Monde normal", "Vous voilà de retour.");
        }

        public void TravelTo(int dim, Vector3 target, string title, string text)
        {
            // Travel is refused in multiplayer. The grace value makes UsePortal return early for a
            // while instead of repeating the message.
            if (NetManager.Active)
            {
                portalGrace = 3f;
                Say("Multijoueur", "Le portail ne fonctionne pas en multijoueur.");
                return;
            }
            if (!started || cur == null) return;
            // Saving happens before CurrentDimension changes, so the current dimension's state is
            // written under its own folder.
            SaveGame();
            CurrentDimension = dim;
            WorldGen.Dimension = dim;
            // Mobs, drops, vehicles, colony and fishing belong to one dimension and are cleared
            // before the new one loads.
            mobs.ResetAll();
            drops.Clear();
            vehicles.Clear();
            colony.Clear();
            colonyOpen = false;
            Fishing.Reset();
            world.SwitchTo(currentSeed, DimDir, !noSave);
            // The chest store checks that a position still holds a chest block in the newly
            // switched world.
            chests = new ChestStore(DimDir, currentSeed) { IsChest = c => world.GetBlock(c.x, c.y, c.z) == B.Chest };
            furnaces = new FurnaceStore(DimDir);
            // With saving disabled, tame mobs, vehicles and colony are not read back from disk.
            if (!noSave)
            {
                mobs.LoadTame(DimDir);
                vehicles.LoadFrom(DimDir);
                colony.LoadFrom(DimDir);
            }
            loadPos = target;
            player.pos = target;
            player.transform.position = target;
            player.vel = Vector3.zero;
            // The player is frozen, started is cleared and loadingWorld is set, so the game goes
            // through world loading again.
            player.frozen = true;
            started = false;
            loadingWorld = true;
            // Title and text are joined with '|' and split apart again in FinishTravel.
            travelMsg = title + "|" + text;
            audio.Play2D("ding", 0.6f, 0.6f);
            UpdateCursor();
        }

        void FinishTravel()
        {
            string[] parts = travelMsg.Split('|');
            Say(parts[0], parts.Length > 1 ? parts[1] : "");
            travelMsg = "";
            // A 4 s grace plus a reset portal timer keeps the arrival portal from firing again at
            // once.
            portalGrace = 4f;
            player.portalT = 0f;
            if (CurrentDimension == 1) Ach.Unlock("ether");
        }

        public void OnVoidFall()
        {
            // In dimension 1 a fall returns the player to the arrival island with 6 damage;
            // elsewhere the player goes to the respawn point unharmed.
            if (CurrentDimension == 1)
            {
                player.pos = EtherGen.ArrivalPos;
                player.vel = Vector3.zero;
                player.FreeFromBlocks();
                // Damage with no knockback direction.
                player.Damage(6f, Vector3.zero, true);
                Say("Éther", "Vous avez chuté dans le vide : l'Éther vous a ramené à l'île d'arrivée.");
                return;
            }
            player.pos = RespawnPos;
            player.vel = Vector3.zero;
            player.FreeFromBlocks();
        }

        void OnEtherLordKilled()
        {
            Ach.Unlock("etherlord");
            Say("Seigneur de l'Éther", "Le vide... m'appelle... Prenez mon cœur.");
            // Achievements are persisted right away, so the boss unlock survives without waiting
            // for a save.
            Ach.Persist();
        }

        /// <summary>
        /// Returns true when the click was used by portal logic. In survival without a diamond it
        /// returns false. An invalid frame returns false in creative, but true in survival with a
        /// diamond after a hint. A valid frame opens the portal and uses one diamond only in
        /// survival.
        /// </summary>
        bool TryPortal(Vector3Int cell)
        {
            ItemStack held = player.inv.slots[player.slot];
            bool diamond = survival && held.id == ItemId.Diamond;
            if (survival && !diamond) return false;
            if (!Portals.TryActivate(world, cell))
            {
                if (diamond) Say("Portail", "Le cadre n'est pas valide : 2 de large sur 3 de haut en pierres runiques, les coins restent vides.");
                return diamond;
            }
            if (survival) player.inv.Consume(player.slot, 1);
            audio.Play("ding", new Vector3(cell.x + 0.5f, cell.y + 0.5f, cell.z + 0.5f), 1f, 0.7f);
            fx.Burst(new Color(0.55f, 0.35f, 1f), new Vector3(cell.x + 0.5f, cell.y + 1.5f, cell.z + 0.5f), 30, 0.2f, 3f);
            Ach.Unlock("portal");
            Say("Portail", "Le portail s'ouvre. Restez dedans quelques secondes pour passer de l'autre côté.");
            return true;
        }

        bool splashThenIntro;
        Texture2D splashTex;
        AudioSource splashSrc;
        bool introOn, introReady, introSkipping, introFreeze;
        bool introZombies;
        float introT, introFade, introWait;
        Vector3Int introSite;
        int introGround;
        static AudioClip introClip;
        GUIStyle iHuge, iBig, iCap, iSmall;
        Texture2D introLogo;
        const float TLogoEnd = 3.5f, TShotB = 11f, TShotC = 19f, TShotD = 26f, TFinale = 34.5f;
        static readonly int[] MapScales = { 1, 2, 3, 4, 6 }; bool mapOpen; Texture2D mapTex; Texture2D arrowTex; Color32[] mapPx;
        int mapCx, mapCz; const int MapSize = 256; GUIStyle mapHint;
        bool mapHasSel; int mapSelX, mapSelZ;
        Vector2 worldScroll, achScroll, creditScroll;

        WorldInfo pendingDelete;
        Texture2D gradTex; Texture2D wordmark, logoFull, logoFullEn; bool wordmarkTried;

        // ---------- réseau
        public NetManager net;
        bool chatOpen;
        bool chatJustOpened;
        bool joinRegister;
        public const string OfficialServer = "";
        /// <summary>
        /// Read once when the type is first used: true when the exact argument "--server" is on the
        /// command line.
        /// </summary>
        public static readonly bool ServerMode = Array.IndexOf(Environment.GetCommandLineArgs(), "--server") >= 0;
        public static readonly string JoinTarget = ArgValue("--join");
        static readonly string[] Tips = {
            "Posez des torches : les zombies n'apparaissent pas à moins de 7 blocs d'une torche.",
            "E ouvre l'inventaire : on y fabrique les planches, les bâtons et l'établi.",
            "Un établi à moins de 4 blocs débloque les outils, les armures et les constructions.",
            "À l'établi, les coffres à moins de 20 blocs servent de réserve.",
            "Dormez dans un lit pour passer la nuit : il devient aussi votre point de réapparition.",
            "Un cadre de pierres runiques de 2 sur 3 et un diamant ouvrent un portail vers l'Éther.",
            "Les villageois échangent leurs marchandises contre des lingots d'or.",
            "Labourez l'herbe avec une houe et plantez des graines : près de l'eau, elles poussent plus vite.",
            "M affiche la carte des régions explorées.",
            "Le wiki du jeu est dans le menu (Échap) : blocs, recettes, créatures.",
            "Un hôtel de ville fonde une colonie : des citoyens arrivent tant qu'il reste des lits libres.",
            "De la viande apprivoise un loup : il vous suit et vous défend."
        };
        Vector3 mpStart;

        static readonly List<NewsEntry> News = new List<NewsEntry>();
        const string NewsNextFr = "Nourriture et bonheur, hôtel de ville évolutif, constructeur, plus de métiers et toujours plus de créatures. Tout cela sera développé en priorité.";
        const string NewsNextEn = "Food and happiness, an upgradable town hall, the builder, more jobs and ever more creatures. All of it will be developed as a top priority.";
        Vector2 newsScroll;
        GUIStyle newsBullet, newsTitle;

        // ---------- QA : tests instrumentés
        bool qa, qaNoFly, qaMobs, qaCreative, qaInv, qaMobsDone, qaDone, qaBossRoom, qaLeaves, qaOldVillage, qaItems;
        bool qaCrack;
        bool qaBurst, qaSwing, qaSelfTest, qaSelfTestRan, qaPause, qaAnimals, qaVillage, qaDungeon, qaMenu, qaTorches, qaFarm, qaBreed, qaVillageClose;
        bool qaShowcase, qaBenchReset, qaPersist, qaPersistRan;
        int qaBench, qaRain; bool qaWater, qaShapes, qaMap, qaRuin, qaCavern, qaColony, qaVillageFarm, qaCreatures;
        bool qaEther;
        int qaVillageBiome; float qaFxT, qaIdle, qaLog, qaHold;
        string qaShot, qaPack, qaBiome, qaFind, qaScreen, qaLang;
        Vector3? qaPos; Vector2? qaLook;
        bool qaGodFlag;
    }
}
