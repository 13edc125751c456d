/*
 * Runs the multiplayer session as a Unity component, either as a host that accepts TCP clients and
 * holds the authoritative copy of blocks, containers, drops, claims and player saves, or as a
 * client connected to such a host. Socket threads only push received payloads into the shared
 * concurrent inbox. Update drains that inbox on the main thread and hands each message to
 * HandleHost or HandleClient according to the static IsHost/IsClient flags, then runs the timers
 * that send positions, mobs, time, inventories and boards. Pack builds every frame as a 4-byte
 * length, a Msg byte and the payload, and Rd reads a payload starting after the type byte. A join
 * goes Connect (background thread), FinishConnect (Hello), host checks, then Welcome, chunk files,
 * PlayerData and WorldDone in that order, after which the connection is marked ready.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using UnityEngine;

namespace RalnoLin
{
    public class NetManager : MonoBehaviour
    {
        /// <summary>
        /// Sent first in Hello. The host refuses any client whose value differs, and offers an
        /// update archive only when the client's value is at least this one and its version string
        /// is older.
        /// </summary>
        public const int Proto = 3;
        public const int DefaultPort = 7777;
        /// <summary>
        /// Hard cap that counts a playing host. The join check uses the smaller of this and
        /// cfg.maxPlayers.
        /// </summary>
        public const int MaxPlayers = 8;

        public static NetManager I;
        /// <summary>
        /// True in either role. Update and most send helpers do nothing while it is false.
        /// </summary>
        public static bool Active => IsHost || IsClient;
        public static bool IsHost, IsClient;
        /// <summary>
        /// LocalBlock ignores calls while this is set, and ApplyBlock sets it only around
        /// world.SetBlock. A block that came from the network is therefore not sent out again as if
        /// the local player had placed it.
        /// </summary>
        public static bool applying;

        public string status = "";
        public string error = "";
        public string hostName = "";
        /// <summary>
        /// AddChat keeps at most 40 lines and drops the oldest first.
        /// </summary>
        public readonly List<ChatLine> chat = new List<ChatLine>();
        public int Port = DefaultPort;
        public ServerConfig cfg = new ServerConfig();

        public VoxelWorld world;
        public MobManager mobs;

        /// <summary>
        /// Awake fills this with every value of B cast to a byte. A client Block message whose byte
        /// is not in the set is refused.
        /// </summary>
        private readonly HashSet<byte> validBlocks = new HashSet<byte>();
        /// <summary>
        /// StartHost replaces this with one backed by accounts.json under persistentDataPath, or
        /// with a null path again when g.Qa is set.
        /// </summary>
        private Accounts accounts = new Accounts(null);

        private string joinPass = "", joinKey = "";
        /// <summary>
        /// A non-empty value means the host offered an update. While it is set, Update skips the
        /// 45-second silence timeout. AcceptUpdate and DeclineUpdate act on it.
        /// </summary>
        public string offerVersion = "";
        public long offerSize;
        /// <summary>
        /// Open from AcceptUpdate until the UpdateData chunk that brings updGot up to offerSize, at
        /// which point it is closed and handed to InstallUpdate.
        /// </summary>
        private FileStream updStream;
        private string updPath = "";
        private long updGot;

        private string connectHost = "";
        /// <summary>
        /// Each NetConn is given this queue and enqueues (connection, payload) pairs from its own
        /// thread. Update is the only consumer. A null payload is handled as a closed connection by
        /// Handle.
        /// </summary>
        private readonly ConcurrentQueue<KeyValuePair<NetConn, byte[]>> inbox = new ConcurrentQueue<KeyValuePair<NetConn, byte[]>>();
        /// <summary>
        /// Host side. A connection is added only after its Hello passes every check; broadcasts
        /// still skip it until SendWelcome sets ready.
        /// </summary>
        private readonly List<NetConn> clients = new List<NetConn>();
        /// <summary>
        /// Client side: other players by id, written by Join and Leave. PlayerNames and State
        /// updates use it to put names on remote avatars.
        /// </summary>
        private readonly Dictionary<int, string> names = new Dictionary<int, string>();
        private readonly Dictionary<int, int> ranks = new Dictionary<int, int>();
        private readonly Dictionary<int, int> skins = new Dictionary<int, int>();
        /// <summary>
        /// Zero on the host. On a client it is the id from Welcome, used to ignore the host's
        /// echoes of this player's own State and Join.
        /// </summary>
        public int myId;
        private int connectPort;
        private string connectError = "";

        /// <summary>
        /// Time of the last message from the host. Update leaves the session when it is more than
        /// 45 seconds old.
        /// </summary>
        private float lastFromHost;
        private float pingT, saveT;
        private string joinName = "Joueur";
        private bool joinRegister;

        /* Serveur dédié : fichier de commandes, état consultable. */
        private float cmdT, statusT;
        private string mpDir = "";
        /// <summary>
        /// Block edits aimed at chunks that are not loaded yet, grouped by a packed chunk key.
        /// ApplyBlock adds them and OnChunkCreated replays and removes them.
        /// </summary>
        private readonly Dictionary<long, List<KeyValuePair<int, byte>>> pendingEdits = new Dictionary<long, List<KeyValuePair<int, byte>>>();
        /// <summary>
        /// Kick text kept until the socket actually closes, so OnDisconnect can show it instead of
        /// the generic lost-connection message.
        /// </summary>
        private string lastKick = "";
        private float invT;

        private TcpListener listener;
        private NetConn server;

        /* Connexion lancée en tâche de fond : sans elle, le jeu gèlerait sur
         * TcpClient.Connect tant que l'hôte reste injoignable. */
        private volatile bool connecting;
        /// <summary>
        /// Written by the connect thread as its very last step, whether the connect worked or not.
        /// Update then calls FinishConnect on the main thread. Both flags are volatile because one
        /// thread writes them and another reads them.
        /// </summary>
        private volatile bool connectDone;
        /// <summary>
        /// Non-null only after a successful connect. FinishConnect uses this to tell success from
        /// failure.
        /// </summary>
        private TcpClient pendingTcp;

        private float stateT;
        private float mobsT;
        private float timeT;
        /// <summary>
        /// Chunk count announced in Welcome. With filesGot it drives the download status text.
        /// </summary>
        private int filesExpected;
        private int filesGot;
        /// <summary>
        /// joinInfo, joinPos and pendingSave are collected from Welcome and PlayerData and used
        /// only when WorldDone arrives.
        /// </summary>
        private WorldInfo joinInfo;
        private Vector3 joinPos;
        private PlayerSave pendingSave;

        /* Synchronisation des conteneurs : l'hôte tient les coffres et les
         * fours, le client ne garde qu'une copie (le tableau d'un coffre est
         * remplacé, la référence locale serait morte). */
        private Vector3Int openCell;
        private int openKind; // 0 aucun, 1 coffre, 2 four
        private ItemStack[] openArr;
        private Furnace openFurn;
        /// <summary>
        /// Text snapshot of the open container as last sent or last accepted from the host.
        /// FlushOpen sends only when the live snapshot differs from it, and ChestData/FurnData
        /// overwrite slots only when the live contents still match it.
        /// </summary>
        private string lastSnap = "";
        private float openT, furnT;
        /// <summary>
        /// Real time at StartHost. SendBoards subtracts it to report uptime.
        /// </summary>
        private float startedAt;
        private float boardT;

        /* Protection des constructions : zones protégées */
        public ClaimStore claims = new ClaimStore(null);
        /// <summary>Tablette : état du serveur et des joueurs.</summary>
        public BoardInfo board = new BoardInfo();
        /// <summary>
        /// homes is keyed by the player name exactly as passed to /sethome. backs is keyed by the
        /// lower-cased name. tpaPending maps a target's canonical name to the requester.
        /// </summary>
        private readonly Dictionary<string, Vector3> homes = new Dictionary<string, Vector3>();
        private readonly Dictionary<string, Vector3> backs = new Dictionary<string, Vector3>();
        private readonly Dictionary<string, string> tpaPending = new Dictionary<string, string>();

        private string PlayersDir => Path.Combine(world.saveDir, "players");

        /// <summary>
        /// On the host: every client in the list, ready or not, plus one unless dedicated. On a
        /// client: known other players plus itself. Example: a non-dedicated host with 2 clients
        /// reports 3.
        /// </summary>
        public int PlayerCount => IsHost ? clients.Count + (Game.ServerMode ? 0 : 1) : names.Count + 1;
        public bool Connecting => connecting;
        public IEnumerable<string> PlayerNames
        {
            // The host contributes itself (unless dedicated) and its ready clients. The names
            // dictionary is written only by client-side handlers, so the last loop is what fills
            // the list on a client.
            get
            {
                var l = new List<string>();
                if (IsHost && !Game.ServerMode) l.Add(hostName);
                if (IsHost) foreach (NetConn c in clients) if (c.ready) l.Add(c.name);
                foreach (var kv in names) l.Add(kv.Value);
                return l;
            }
        }

        private void Awake()
        {
            // Other scripts and the static helpers reach the manager through this field.
            I = this;
            foreach (B b in Enum.GetValues(typeof(B))) validBlocks.Add((byte)b);
        }

        /* ================== cadre ================== */
        public static byte[] Pack(Msg t, Action<BinaryWriter> fill)
        {
            // Writes an int placeholder and the type byte, lets fill append the payload, then
            // overwrites the first four bytes with the length of what follows them. Example: Ping
            // with no fill gives a 5-byte frame whose prefix is 1.
            var ms = new MemoryStream();
            var w = new BinaryWriter(ms);
            w.Write(0);
            w.Write((byte)t);
            fill?.Invoke(w);
            w.Flush();
            byte[] b = ms.ToArray();
            // The length excludes the prefix itself and counts the type byte plus the payload.
            Array.Copy(BitConverter.GetBytes(b.Length - 4), 0, b, 0, 4);
            return b;
        }

        /// <summary>
        /// The payload here is a frame without its length prefix, as queued in inbox. Offset 1
        /// skips the type byte.
        /// </summary>
        private static BinaryReader Rd(byte[] payload) =>
            new BinaryReader(new MemoryStream(payload, 1, payload.Length - 1));

        /// <summary>
        /// Removes control characters, trims, then cuts to max; null becomes empty. Example: "
        /// Bob\t " with max 16 gives "Bob".
        /// </summary>
        private static string Clean(string s, int max)
        {
            if (s == null) return "";
            var sb = new StringBuilder();
            foreach (char c in s) if (!char.IsControl(c)) sb.Append(c);
            s = sb.ToString().Trim();
            return s.Length > max ? s.Substring(0, max) : s;
        }

        /// <summary>
        /// Same cx_cz form as the chunk file names parsed in SendWelcome and written in
        /// HandleClient.
        /// </summary>
        public static string Key(int cx, int cz) => cx + "_" + cz;

        private void Broadcast(byte[] frame, NetConn except)
        {
            // A null frame is ignored. Clients that are not yet ready, and the except connection,
            // get nothing.
            if (frame == null) return;
            foreach (NetConn c in clients)
                if (c.ready && c != except) c.Send(frame);
        }

        private void AddChat(string who, string text)
        {
            // In dedicated mode every chat line also goes to the server log file, with "<who>" in
            // front when there is a speaker.
            chat.Add(new ChatLine { who = who, text = text, t = Time.unscaledTime });
            ServerLog(string.IsNullOrEmpty(who) ? text : "<" + who + "> " + text);
            if (chat.Count > 40) chat.RemoveAt(0);
        }

        /* ================== hôte : serveur ================== */
        public bool StartHost(out string err)
        {
            // Refuses when a session is already active or the player is outside the Overworld. The
            // listener opens before any state changes, so a port failure leaves the manager as it
            // was.
            err = null;
            Game g = Game.I;
            if (Active) { err = "Déjà en multijoueur."; return false; }
            if (g.CurrentDimension != Dim.Overworld)
            { err = "Le multijoueur n'est possible que dans le monde normal."; return false; }
            try
            {
                listener = new TcpListener(IPAddress.Any, Port);
                listener.Start();
            }
            catch (Exception e) { listener = null; err = Loc.F("Impossible d'ouvrir le port {0} : {1}", Port, e.Message); return false; }

            // Test (Qa) mode uses a default config instead of loading one from disk.
            cfg = g.Qa ? new ServerConfig() : ServerConfig.Load();
            accounts = new Accounts(g.Qa ? null : Path.Combine(Application.persistentDataPath, "accounts.json"));
            IsHost = true;
            IsClient = false;
            // Needs world.saveDir, since claims and homes.json are read from there.
            InitHostExtras();
            myId = 0;
            hostName = Clean(g.settings.playerName, 16);
            if (hostName.Length == 0) hostName = "Hôte";
            // Sets the chunk-created callback and leaves fluids enabled, since the host is not a
            // client.
            Hook();

            // A background thread, so it does not keep the process alive. It stops on its own once
            // Stop replaces or nulls the listener field.
            var th = new Thread(AcceptLoop) { IsBackground = true, Name = "net-accept" };
            th.Start();
            status = "";
            AddChat("", Loc.F("Partie ouverte au multijoueur (port {0}).", Port));
            return true;
        }

        private void AcceptLoop()
        {
            // Works on a local copy of the listener. Stop nulls the field and stops the listener,
            // which makes AcceptTcpClient throw and ends the loop. Each accepted socket is wrapped
            // in a NetConn bound to inbox with 16384 as its third argument (the client side passes
            // 8000000). The object is not kept here; the host only sees it when its first message
            // comes through the inbox.
            TcpListener l = listener;
            while (l != null && listener == l)
            {
                try
                {
                    TcpClient c = l.AcceptTcpClient();
                    c.NoDelay = true;
                    new NetConn(c, inbox, 16384);
                }
                catch (Exception) { break; }
            }
        }

        /// <summary>Adresses locales de la machine, à donner aux amis.</summary>
        public static List<string> LocalAddresses()
        {
            // Only IPv4 addresses that are not loopback. A DNS failure gives an empty list.
            var r = new List<string>();
            try
            {
                foreach (IPAddress a in Dns.GetHostEntry(Dns.GetHostName()).AddressList)
                    if (a.AddressFamily == AddressFamily.InterNetwork && !IPAddress.IsLoopback(a))
                        r.Add(a.ToString());
            }
            catch (Exception) { }
            return r;
        }

        /* ================== client ================== */
        public void Connect(string host, int port, string name, string password = "", string gmKey = "", bool register = false)
        {
            // Ignored while a session is active or a connect is already running. It returns at
            // once; the TCP connect runs on its own thread and Update completes the join on the
            // main thread.
            if (Active || connecting) return;
            error = "";
            status = Loc.F("Connexion à {0}…", host);
            joinName = Clean(name, 16);
            if (joinName.Length == 0) joinName = "Joueur";
            joinPass = password ?? "";
            joinKey = gmKey ?? "";
            connectHost = host;
            connectPort = port;
            offerVersion = "";
            joinRegister = register;

            // These flags are reset before the thread starts, so Update cannot pick up a result
            // left over from a previous attempt.
            connecting = true;
            connectDone = false;
            connectError = "";
            pendingTcp = null;
            var th = new Thread(() =>
            {
                try
                {
                    var tcp = new TcpClient();
                    IAsyncResult ar = tcp.BeginConnect(host, port, null, null);
                    // Waits at most 7 seconds (7000 ms). On timeout the socket is closed and a
                    // TimeoutException carries the message into connectError.
                    if (!ar.AsyncWaitHandle.WaitOne(7000))
                    {
                        try { tcp.Close(); } catch (Exception) { }
                        throw new TimeoutException("délai dépassé");
                    }
                    tcp.EndConnect(ar);
                    tcp.NoDelay = true;
                    // Published only after EndConnect succeeds. Any exception leaves it null and
                    // FinishConnect reports connectError instead.
                    pendingTcp = tcp;
                }
                catch (Exception e) { connectError = e.Message; }
                // Set last in both paths, so Update sees pendingTcp or connectError already
                // written.
                connectDone = true;
            }) { IsBackground = true, Name = "net-connect" };
            th.Start();
        }

        private void FinishConnect()
        {
            // Runs on the main thread from Update. The client role, the NetConn and the Hello
            // frame are all set up here and not on the connect thread.
            connecting = false;
            if (pendingTcp == null)
            {
                error = Loc.F("Connexion impossible : {0}", connectError);
                status = "";
                return;
            }
            server = new NetConn(pendingTcp, inbox, 8000000);
            pendingTcp = null;
            IsClient = true;
            IsHost = false;
            // Drops names from an earlier session before any Join from the new host can arrive.
            names.Clear();
            filesGot = 0;
            filesExpected = 0;
            status = "Connecté, attente de l'hôte…";
            // Copied into locals so the Pack lambda captures the values as they are now.
            string nm = joinName, pw = joinPass, gk = joinKey;
            // Restarts the 45-second silence timer from the moment of connecting.
            lastFromHost = Time.unscaledTime;
            // Field order must match the reads in HandleHost: proto, version, name, password, GM
            // key, packed skin, then the register byte. The host reads the last two only when
            // bytes remain.
            server.Send(Pack(Msg.Hello, w =>
            {
                w.Write(Proto);
                w.Write(Game.Version);
                w.Write(nm);
                w.Write(pw);
                w.Write(gk);
                w.Write(Game.I.settings.SkinPacked);
                w.Write((byte)(joinRegister ? 1 : 0));
            }));
        }

        /// <summary>Quitte proprement. Si l'hôte quitte, la partie disparaît.</summary>
        public void Stop(string reason = null)
        {
            // Taken before the flags are cleared, so the reason is reported only if a session was
            // actually running.
            bool wasActive = Active;
            // Saves online players before their connections close.
            if (IsHost) SavePlayers();
            TcpListener l = listener;
            // Nulled before Stop is called on the listener, so AcceptLoop sees the field no longer
            // matches its copy and exits.
            listener = null;
            if (l != null) { try { l.Stop(); } catch (Exception) { } }
            foreach (NetConn c in clients) c.Close();
            clients.Clear();
            if (server != null)
            {
                /* Le client remet son inventaire en partant : l'hôte le garde pour son retour. */
                PlayerController p = Game.I != null && Game.I.Started ? Game.I.player : null;
                // A connected client sends its final inventory and then closes, so the host's
                // stored copy is current. Otherwise the connection just closes.
                if (IsClient && p != null && !server.closed) { PlayerSave s = PlayerSave.Capture(p, MyName); server.SendAndClose(Pack(Msg.Inv, w => s.Write(w))); }
                else server.Close();
                server = null;
            }
            IsHost = false;
            IsClient = false;
            connecting = false;
            names.Clear();
            ranks.Clear();
            skins.Clear();
            pendingEdits.Clear();
            if (world != null) world.extraViewers.Clear();
            // Throws away queued messages so nothing from this session is handled after a later
            // StartHost or connect.
            while (inbox.TryDequeue(out _)) { }
            Unhook();
            if (mobs != null) mobs.ClearRemote();
            // error is overwritten only when a session was active and a reason was given.
            // DeclineUpdate passes none.
            if (wasActive && reason != null) error = reason;
        }

        private void Hook()
        {
            // Lets OnChunkCreated replay edits that arrived before their chunk existed.
            if (world != null) world.ChunkCreated = OnChunkCreated;
            // Fluids stay off while in the client role. Unhook turns them back on.
            Fluids.Enabled = !IsClient;
        }

        private void Unhook()
        {
            if (world != null) world.ChunkCreated = null;
            Fluids.Enabled = true;
        }

        /* ================== réception : thread principal ================== */
        private void Update()
        {
            // Checked before the Active test, since a connection still in progress is not yet
            // Active.
            if (connecting && connectDone) FinishConnect();

            if (!Active) return;

            // Handles at most 600 messages per frame. The rest stay queued for the next frame.
            int guard = 0;
            while (guard++ < 600 && inbox.TryDequeue(out KeyValuePair<NetConn, byte[]> msg))
                Handle(msg.Key, msg.Value);

            Game g = Game.I;
            float now = Time.unscaledTime;

            if (IsClient && server != null)
            {
                // Pings every 4 seconds of unscaled time. Any message from the host, pongs
                // included, refreshes lastFromHost in Handle.
                pingT -= Time.unscaledDeltaTime;
                if (pingT <= 0) { pingT = 4f; server.Send(Pack(Msg.Ping, null)); }
                // The timeout is skipped while an update offer is pending, because the host sends
                // nothing more until the offer is accepted or declined.
                if (now - lastFromHost > 45f && offerVersion.Length == 0)
                {
                    string m = Loc.T("Connexion perdue avec l'hôte.");
                    Stop(m);
                    g.NetLeft(m);
                    return;
                }
            }

            if (IsHost)
            {
                /* Client muet : il a pu être coupé sans fin nette (réseau
                   abandonné, veille, changement d'adresse). Sans contrôle de
                   vie il reste dans la partie pour de bon. */
                for (int ci = clients.Count - 1; ci >= 0; ci--)
                {
                    var c = clients[ci];
                    // lastMsg is set when Hello passes and refreshed only by messages from ready
                    // connections. A client silent for over 45 seconds is kicked; it leaves the
                    // list when its disconnect is handled.
                    if (c.lastMsg > 0 && now - c.lastMsg > 45f && !c.closed)
                        KickConn(c, Loc.T("Délai dépassé."));
                }
                boardT -= Time.unscaledDeltaTime;
                // Boards go out every 2 seconds, and only once the local game has started.
                if (boardT <= 0f && Game.I.Started) { boardT = 2f; SendBoards(); }
                // Rebuilt every frame from ready clients whose position is known.
                world.extraViewers.Clear();
                foreach (NetConn c in clients) if (c.ready && c.hasPos) world.extraViewers.Add(c.lastPos);
                saveT -= Time.unscaledDeltaTime;
                // Online players are saved every 30 seconds.
                if (saveT <= 0f) { saveT = 30f; SavePlayers(); }
                if (Game.ServerMode)
                {
                    /* Serveur dédié : commandes opérateurs déposées dans un
                     * fichier (/op, /say, /time…), et état consultable. */
                    cmdT -= Time.unscaledDeltaTime;
                    statusT -= Time.unscaledDeltaTime;
                    // Dedicated mode polls the command file every 1.5 seconds and rewrites the
                    // status file every 5 seconds.
                    if (cmdT <= 0f) { cmdT = 1.5f; PollCommandFile(); }
                    if (statusT <= 0f) { statusT = 5f; WriteStatus(); }
                }
            }

            // Everything below needs a running local game, including a player object.
            if (g == null || !g.Started) return;

            float dt = Time.unscaledDeltaTime;
            stateT -= dt;
            mobsT -= dt;
            timeT -= dt;

            PlayerController p = g.player;
            if (stateT <= 0f)
            {
                // Positions go out every 0.1 s. A dedicated host has no player of its own and
                // sends nothing. Client positions are relayed one by one in HandleHost.
                stateT = 0.1f;
                if (IsHost)
                {
                    if (!Game.ServerMode) Broadcast(Pack(Msg.State, w => WriteState(w, 0, p)), null);
                }
                else if (server != null && !server.closed)
                {
                    server.Send(Pack(Msg.State, w => WriteState(w, myId, p)));
                }
            }

            /* L'hôte envoie l'instantané des mobs. */
            if (IsHost && mobsT <= 0f && clients.Count > 0)
            {
                // A mob snapshot goes to all ready clients about six times a second (every 0.16
                // s), but only when at least one client is connected.
                mobsT = 0.16f;
                Broadcast(Pack(Msg.Mobs, w => mobs.WriteSnapshot(w)), null);
            }

            /* Conteneur ouvert côté client : renvoyer à intervalles courts
               tant qu'il a changé. */
            if (IsClient && openKind != 0)
            {
                openT -= dt;
                // The open container is flushed every 0.3 s. FlushOpen sends only if the snapshot
                // changed.
                if (openT <= 0f) { openT = 0.3f; FlushOpen(); }
            }

            /* L'hôte suit les fours ouverts chez ses joueurs. */
            if (IsHost && clients.Count > 0)
            {
                furnT -= dt;
                if (furnT <= 0f)
                {
                    // Every 0.5 s, each ready client with a furnace open gets its current state,
                    // as long as that cell still holds a furnace.
                    furnT = 0.5f;
                    foreach (NetConn c in clients)
                    {
                        if (!c.ready || c.openKind != 2) continue;
                        if (world.GetBlock(c.openCell.x, c.openCell.y, c.openCell.z) != B.Furnace) continue;
                        SendFurnace(c, c.openCell, g.furnaces.Open(c.openCell));
                    }
                }
            }

            /* Inventaire du client remonté à l'hôte régulièrement. */
            if (IsClient && server != null && !server.closed)
            {
                invT -= dt;
                if (invT <= 0f)
                {
                    // The inventory goes up every 8 seconds, well above the host's 2-second limit
                    // on Inv messages.
                    invT = 8f;
                    PlayerSave s = PlayerSave.Capture(g.player, MyName);
                    server.Send(Pack(Msg.Inv, w => s.Write(w)));
                }
            }

            if (IsHost && timeT <= 0f && clients.Count > 0)
            {
                // Game time is pushed every 3 seconds so clients do not drift.
                timeT = 3f;
                float gt = g.GameTime;
                Broadcast(Pack(Msg.Time, w => w.Write(gt)), null);
            }
        }

        private static void WriteState(BinaryWriter w, int id, PlayerController p)
        {
            // Layout shared with the State handlers on both sides: id, position x/y/z, yaw, pitch.
            w.Write(id);
            w.Write(p.pos.x); w.Write(p.pos.y); w.Write(p.pos.z);
            w.Write(p.yaw); w.Write(p.pitch);
        }

        private void Handle(NetConn c, byte[] d)
        {
            // A null payload means the connection ended.
            if (d == null) { OnDisconnect(c); return; }
            var t = (Msg)d[0];
            try
            {
                // While in the client role, messages from any connection other than server are
                // ignored. A payload that fails to parse is logged and dropped, so draining
                // continues with the next message.
                if (IsHost) HandleHost(c, t, d);
                else if (IsClient && c == server) { lastFromHost = Time.unscaledTime; HandleClient(t, d); }
            }
            catch (Exception e)
            {
                Debug.LogWarning("Réseau : message " + t + " illisible : " + e.Message);
            }
        }

        private void OnDisconnect(NetConn c)
        {
            // The save happens before removal. Only a ready connection leads to a Leave broadcast
            // and a chat notice.
            if (IsHost)
            {
                if (c.ready) SavePlayer(c);
                if (clients.Remove(c) && c.ready)
                {
                    mobs.RemoveRemotePlayer(c.id);
                    Broadcast(Pack(Msg.Leave, w => w.Write(c.id)), null);
                    AddChat("", Loc.F("{0} a quitté la partie.", c.name));
                    Game.I.Say("", Loc.F("{0} a quitté la partie.", c.name));
                }
            }
            else if (IsClient && c == server)
            {
                // Uses the kick text if one arrived before the close, then clears it so a later
                // session starts without it.
                string why = lastKick.Length > 0 ? lastKick : Loc.T("Connexion perdue avec l'hôte.");
                lastKick = "";
                Stop(why);
                Game.I.NetLeft(why);
            }
        }

        /* ---------- côté hôte ---------- */
        private void HandleHost(NetConn c, Msg t, byte[] d)
        {
            // Hello is the only message a connection that is not ready can send to get in. The
            // checks run in order: version, ban, shared password, GameMaster key, account, allow
            // list, then capacity. Each refusal sends Kick and closes.
            if (t == Msg.Hello)
            {
                BinaryReader r = Rd(d);
                int proto = r.ReadInt32();
                string ver = r.ReadString();
                string nm = Clean(r.ReadString(), 16);
                string pass = r.ReadString();
                string key = r.ReadString();
                // Skin and register are optional trailing fields. When they are missing, skin is
                // -1 and register is false.
                int skin = r.BaseStream.Position + 4 <= r.BaseStream.Length ? r.ReadInt32() : -1;
                bool register = r.BaseStream.Position + 1 <= r.BaseStream.Length && r.ReadByte() == 1;
                if (proto != Proto || ver != Game.Version)
                {
                    /* Client plus ancien : l'hôte lui propose la mise à jour. */
                    string zip = proto >= Proto && IsOlder(ver, Game.Version) ? FindUpdateZip() : null;
                    // An archive is offered only when the client's proto is not lower and its
                    // version compares older. The connection then stays open, waiting for
                    // UpdateAccept.
                    if (zip != null)
                    {
                        c.updateZip = zip;
                        long len = new FileInfo(zip).Length;
                        c.Send(Pack(Msg.Update, w => { w.Write(Game.Version); w.Write(len); }));
                        return;
                    }
                    c.SendAndClose(Pack(Msg.Kick, w => w.Write(Loc.F("Version différente : l'hôte joue en {0}, vous en {1}.", Game.Version, ver))));
                    return;
                }
                if (nm.Length == 0) nm = "Joueur";
                if (cfg.IsBanned(nm, c.ip))
                {
                    c.SendAndClose(Pack(Msg.Kick, w => w.Write(Loc.T("Vous êtes banni de ce serveur."))));
                    return;
                }
                // The shared server password applies only when accounts are not required. With
                // accounts, the same field is checked as the account password further down.
                if (!cfg.requireAccount && cfg.password.Length > 0 && pass != cfg.password)
                {
                    c.SendAndClose(Pack(Msg.Kick, w => w.Write(Loc.T("Mot de passe incorrect."))));
                    return;
                }
                int rank = 0;
                if (cfg.IsGM(nm))
                {
                    // With gmKey empty no key is checked, and the reserved name alone gives rank
                    // 1.
                    if (cfg.gmKey.Length > 0 && key != cfg.gmKey)
                    {
                        c.SendAndClose(Pack(Msg.Kick, w => w.Write(Loc.T("Ce pseudo est réservé au GameMaster."))));
                        return;
                    }
                    rank = 1;
                }
                if (cfg.requireAccount)
                {
                    if (register)
                    {
                        // Registration fails with a reason from Accounts, which is translated and
                        // sent as the kick text.
                        if (!accounts.Create(nm, pass, out string why))
                        {
                            string reason = Loc.T(why);
                            c.SendAndClose(Pack(Msg.Kick, w => w.Write(reason)));
                            return;
                        }
                        ServerLog("compte créé : " + nm);
                    }
                    else
                    {
                        if (!accounts.Exists(nm))
                        {
                            c.SendAndClose(Pack(Msg.Kick, w => w.Write(Loc.T("Aucun compte à ce pseudo : cochez « Créer un compte »."))));
                            return;
                        }
                        if (!accounts.Check(nm, pass))
                        {
                            c.SendAndClose(Pack(Msg.Kick, w => w.Write(Loc.T("Mot de passe incorrect."))));
                            return;
                        }
                    }
                }
                if (!cfg.Allowed(nm))
                {
                    c.SendAndClose(Pack(Msg.Kick, w => w.Write(Loc.T("Ce serveur est réservé à une liste de joueurs."))));
                    return;
                }
                // Example: cfg.maxPlayers 4 and a non-dedicated host with 3 clients gives 3 + 1 >=
                // 4, so the newcomer is refused.
                if (clients.Count + (Game.ServerMode ? 0 : 1) >= Mathf.Min(cfg.maxPlayers, MaxPlayers))
                {
                    c.SendAndClose(Pack(Msg.Kick, w => w.Write(Loc.T("La partie est pleine."))));
                    return;
                }
                /* Pseudo déjà pris : suffixe numéroté. */
                string baseName = nm;
                // Example: "Bob" matches an existing name, so "Bob2" is tried, then "Bob3", and so
                // on. Comparisons ignore case, and the host's name counts as taken.
                int suffix = 2;
                while (string.Equals(nm, hostName, StringComparison.OrdinalIgnoreCase) || clients.Exists(o => string.Equals(o.name, nm, StringComparison.OrdinalIgnoreCase))) nm = baseName + suffix++;
                c.name = nm;
                // The id is assigned before the connection is added, so NextId does not see it.
                c.id = NextId();
                c.lastMsg = Time.unscaledTime;
                c.rank = rank;
                c.skin = skin;
                clients.Add(c);
                // ready becomes true inside SendWelcome, after all initial data is queued.
                SendWelcome(c);
                return;
            }
            // Accepted only from a connection that was offered an archive. StreamUpdate clears
            // updateZip, so a second UpdateAccept does nothing.
            if (t == Msg.UpdateAccept && c.updateZip != null) { StreamUpdate(c); return; }
            // Every other message is ignored until SendWelcome marks the connection ready.
            if (!c.ready) return;

            float now = Time.unscaledTime;
            // Only messages from ready connections keep the 45-second timeout from firing.
            c.lastMsg = now;
            switch (t)
            {
                case Msg.ChestOpen:
                case Msg.FurnOpen:
                {
                    BinaryReader r = Rd(d);
                    var cell = new Vector3Int(r.ReadInt32(), r.ReadInt32(), r.ReadInt32());
                    // A negative y is the close signal sent by ClientCloseContainer. It only
                    // resets the open kind.
                    if (cell.y < 0) { c.openKind = 0; return; }
                    // Near measures from the player's eye, 1.6 above the stored position, with a
                    // 10-block limit.
                    if (!Near(c, cell.x + 0.5f, cell.y + 0.5f, cell.z + 0.5f, 10f)) { Strike(c, "conteneur trop loin"); return; }
                    if (!CanEdit(c, cell.x, cell.z)) { ClaimNotice(c, cell.x, cell.z); return; }
                    if (t == Msg.ChestOpen && world.GetBlock(cell.x, cell.y, cell.z) == B.Chest)
                    {
                        c.openCell = cell;
                        c.openKind = 1;
                        // The array returned by chests.Open is the stored contents. The same
                        // object is sent here and overwritten by ChestSet.
                        SendChest(c, cell, Game.I.chests.Open(cell));
                    }
                    else if (t == Msg.FurnOpen && world.GetBlock(cell.x, cell.y, cell.z) == B.Furnace)
                    {
                        c.openCell = cell;
                        c.openKind = 2;
                        SendFurnace(c, cell, Game.I.furnaces.Open(cell));
                    }
                    break;
                }
                case Msg.ChestSet:
                {
                    BinaryReader r = Rd(d);
                    var cell = new Vector3Int(r.ReadInt32(), r.ReadInt32(), r.ReadInt32());
                    // ReadStacks returns null when the count byte exceeds 54.
                    ItemStack[] arr = ReadStacks(r, 54);
                    if (!Near(c, cell.x + 0.5f, cell.y + 0.5f, cell.z + 0.5f, 10f) || world.GetBlock(cell.x, cell.y, cell.z) != B.Chest || !CanEdit(c, cell.x, cell.z))
                    {
                        Strike(c, "coffre refusé");
                        return;
                    }
                    ItemStack[] store = Game.I.chests.Open(cell);
                    // An array of the wrong length is dropped quietly, without a strike.
                    if (arr == null || arr.Length != store.Length) break;
                    // The incoming slots are copied into the stored array, so references to it
                    // elsewhere see the change.
                    Array.Copy(arr, store, store.Length);
                    /* Les autres joueurs qui regardent ce coffre suivent. */
                    foreach (NetConn o in clients)
                        if (o != c && o.ready && o.openKind == 1 && o.openCell == cell) SendChest(o, cell, store);
                    break;
                }
                case Msg.FurnSet:
                {
                    BinaryReader r = Rd(d);
                    var cell = new Vector3Int(r.ReadInt32(), r.ReadInt32(), r.ReadInt32());
                    ItemStack[] arr = ReadStacks(r, 3);
                    if (!Near(c, cell.x + 0.5f, cell.y + 0.5f, cell.z + 0.5f, 10f) || world.GetBlock(cell.x, cell.y, cell.z) != B.Furnace || arr == null || arr.Length != 3 || !CanEdit(c, cell.x, cell.z))
                    {
                        Strike(c, "four refusé");
                        return;
                    }
                    Furnace f = Game.I.furnaces.Open(cell);
                    // Slot order is input, fuel, output, the same order WriteStacks uses when
                    // sending furnaces.
                    f.input = arr[0]; f.fuel = arr[1]; f.output = arr[2];
                    break;
                }
                case Msg.DropReq:
                {
                    BinaryReader r = Rd(d);
                    // Field order matches SendDropReq: id (ushort), count, durability (short),
                    // position, velocity.
                    int id = r.ReadUInt16();
                    int n = r.ReadInt32();
                    int dur = r.ReadInt16();
                    var pos = new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
                    var vel = new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
                    // Refused when the id is unknown, the count is outside 1..64, any component is
                    // NaN, or the speed exceeds 30 (sqrMagnitude 900).
                    if (Items.Info((ItemId)id) == null || n < 1 || n > 64 || float.IsNaN(pos.x + pos.y + pos.z + vel.x + vel.y + vel.z) || vel.sqrMagnitude > 900f)
                    {
                        Strike(c, "objet refusé");
                        return;
                    }
                    // The 14-block distance check applies only once a State has given this client
                    // a position.
                    if (c.hasPos && !Near(c, pos.x, pos.y, pos.z, 14f)) { Strike(c, "objet trop loin"); return; }
                    Game.I.drops.Spawn(new ItemStack { id = (ItemId)id, count = n, dur = dur }, pos, vel, 0.5f);
                    break;
                }
                case Msg.Pickup:
                {
                    int did = Rd(d).ReadInt32();
                    ItemStack got;
                    // The pickup radius is 6 around the known position. Before any State, the
                    // radius is 100000 around the origin.
                    if (!Game.I.drops.TryTakeNet(did, c.hasPos ? c.lastPos : Vector3.zero, c.hasPos ? 6f : 100000f, out got)) break;
                    // The item goes back as Give. Any part that does not fit is dropped again by
                    // the client through SendDropReq.
                    c.Send(Pack(Msg.Give, w => { w.Write((ushort)got.id); w.Write(got.count); w.Write((short)got.dur); }));
                    break;
                }
                case Msg.Arrow:
                {
                    BinaryReader r = Rd(d);
                    var from = new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
                    var vel = new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
                    // Arrows faster than 60 (sqrMagnitude 3600) or with NaN values are dropped
                    // without a strike.
                    if (float.IsNaN(from.x + from.y + from.z + vel.x + vel.y + vel.z) || vel.sqrMagnitude > 3600f) break;
                    Game.I.projectiles.Shoot(from, vel, vel.magnitude, 0f, true);
                    Broadcast(Pack(Msg.Arrow, w =>
                    {
                        w.Write(from.x); w.Write(from.y); w.Write(from.z);
                        w.Write(vel.x); w.Write(vel.y); w.Write(vel.z);
                    }), c);
                    break;
                }
                case Msg.Inv:
                {
                    // At most one Inv every 2 seconds is kept; extra ones are discarded. The first
                    // one creates the save record if the player had none.
                    if (now - c.invT < 2f) break;
                    c.invT = now;
                    if (c.save == null) c.save = new PlayerSave { name = c.name };
                    c.save.Read(Rd(d));
                    break;
                }
                case Msg.Block:
                {
                    /* Seau de jetons : un client ne pose pas plus de 40 blocs par seconde. */
                    c.blockTok = Mathf.Min(80f, c.blockTok + (now - c.blockT) * 40f);
                    // Tokens refill at 40 per second up to 80, and each block uses one. Example:
                    // with 0 tokens, a message 0.05 s later adds 2 tokens, so it is allowed and
                    // leaves 1.
                    c.blockT = now;
                    if (c.blockTok < 1f) { Strike(c, "trop de blocs"); return; }
                    c.blockTok--;
                    BinaryReader r = Rd(d);
                    int x = r.ReadInt32();
                    // y travels as one byte, so it can only be 0..255. The next check also bounds
                    // it by VoxelWorld.H.
                    int y = r.ReadByte();
                    int z = r.ReadInt32();
                    byte b = r.ReadByte();
                    // The distance check is skipped until the first State gives a position.
                    bool ok = y >= 0 && y < VoxelWorld.H && validBlocks.Contains(b) && (!c.hasPos || Near(c, x + 0.5f, y + 0.5f, z + 0.5f, 10f));
                    // Bedrock can neither be removed nor placed by clients.
                    if (ok && (world.GetBlock(x, y, z) == B.Bedrock || b == (byte)B.Bedrock)) ok = false;
                    bool claimed = false;
                    if (ok && !CanEdit(c, x, z))
                    {
                        ok = false;
                        claimed = true;
                        ClaimNotice(c, x, z);
                    }
                    // Any refusal sends the host's current block back to this client, so its world
                    // matches the host again. Claim refusals give a notice instead of a strike.
                    if (!ok)
                    {
                        if (!claimed) Strike(c, "bloc refusé");
                        /* Le client reçoit le bloc tel qu'il est chez l'hôte. */
                        byte cur = (byte)world.GetBlock(x, y, z);
                        c.Send(Pack(Msg.Block, w => { w.Write(x); w.Write((byte)y); w.Write(z); w.Write(cur); }));
                        return;
                    }
                    // Read before ApplyBlock so a chest or furnace that was replaced can be
                    // reported with its old type.
                    B old = world.GetBlock(x, y, z);
                    ApplyBlock(x, y, z, b);
                    if ((old == B.Chest || old == B.Furnace) && b != (byte)old)
                        Game.I.HostContainerBroken(old, new Vector3Int(x, y, z));
                    // The original payload is relayed unchanged to everyone except the sender.
                    Broadcast(Repack(d), c);
                    break;
                }
                case Msg.State:
                {
                    BinaryReader r = Rd(d);
                    // The id written by the client is read and discarded. The connection's own id
                    // is used instead.
                    r.ReadInt32();
                    float x = r.ReadSingle(), y = r.ReadSingle(), z = r.ReadSingle();
                    float yaw = r.ReadSingle(), pitch = r.ReadSingle();
                    // NaN values, |x| or |z| above 3e7, or y outside -100..400 count as a strike,
                    // and the message is dropped.
                    if (float.IsNaN(x + y + z + yaw + pitch) || Mathf.Abs(x) > 3e7f || Mathf.Abs(z) > 3e7f || y < -100f || y > 400f)
                    {
                        Strike(c, "position invalide");
                        return;
                    }
                    c.lastPos = new Vector3(x, y, z);
                    c.hasPos = true;
                    mobs.SetRemotePlayer(c.id, c.name, new Vector3(x, y, z), yaw, pitch, c.rank, c.skin);
                    Broadcast(Pack(Msg.State, w =>
                    {
                        w.Write(c.id);
                        w.Write(x); w.Write(y); w.Write(z);
                        w.Write(yaw); w.Write(pitch);
                    }), c);
                    break;
                }
                case Msg.Chat:
                {
                    // Chat is limited to one line per 0.6 s and 140 characters after cleaning. The
                    // text is cleaned before the rate check.
                    string text = Clean(Rd(d).ReadString(), 140);
                    if (now - c.chatT < 0.6f) break;
                    c.chatT = now;
                    if (text.Length == 0) break;
                    if (text[0] == '/')
                    {
                        // A command reply can span several lines. Each line goes to the author as
                        // its own "Serveur" chat message, and commands are not broadcast.
                        foreach (string line in Command(c.name, c.rank == 1 || cfg.IsOp(c.name), text, c).Split('\n'))
                            c.Send(Pack(Msg.Chat, w => { w.Write("Serveur"); w.Write(line); }));
                        return;
                    }
                    Say(c.rank == 1 ? "[GameMaster] " + c.name : c.name, text);
                    break;
                }
                case Msg.HurtMob:
                {
                    BinaryReader r = Rd(d);
                    int id = r.ReadInt32();
                    // Damage is clamped to 0..40 and knockback to 0.5..3. Hits use a token bucket
                    // that refills 10 per second, capped at 12.
                    float dmg = Mathf.Clamp(r.ReadSingle(), 0f, 40f);
                    float dx = r.ReadSingle(), dz = r.ReadSingle();
                    float knock = Mathf.Clamp(r.ReadSingle(), 0.5f, 3f);
                    c.hurtTok = Mathf.Min(12f, c.hurtTok + (now - c.hurtT) * 10f);
                    c.hurtT = now;
                    if (c.hurtTok < 1f) { Strike(c, "trop de coups"); return; }
                    c.hurtTok--;
                    // The last argument is 70 for damage up to 10, 9 above that, and 1e6 while no
                    // position is known. Example: a 12-damage hit passes 9.
                    mobs.HurtByNet(id, dmg, new Vector3(dx, 0f, dz), knock, c.hasPos ? c.lastPos : Vector3.zero, c.hasPos ? (dmg <= 10f ? 70f : 9f) : 1e6f);
                    break;
                }
                case Msg.LogBroken:
                {
                    BinaryReader r = Rd(d);
                    int x = r.ReadInt32(), y = r.ReadInt32(), z = r.ReadInt32();
                    // Passed on to LeafDecay without any distance or claim check.
                    LeafDecay.OnLogBroken((B)r.ReadByte(), new Vector3Int(x, y, z));
                    break;
                }
            }
        }

        private int NextId()
        {
            // Returns the smallest free id from 1 up, so ids of departed players get reused.
            // Example: ids 1 and 3 in use gives 2.
            int id = 1;
            while (clients.Exists(o => o.id == id)) id++;
            return id;
        }

        private static byte[] Repack(byte[] payload)
        {
            // Puts back the length prefix in front of a queued payload, giving a frame that can be
            // relayed byte for byte.
            var full = new byte[payload.Length + 4];
            Array.Copy(BitConverter.GetBytes(payload.Length), 0, full, 0, 4);
            Array.Copy(payload, 0, full, 4, payload.Length);
            return full;
        }

        private void SendWelcome(NetConn c)
        {
            Game g = Game.I;
            // Chunks are saved first, so the files read below include every edit made so far.
            world.SaveAll();
            WorldInfo info = g.cur;
            var files = new List<string>();
            string dir = Path.Combine(world.saveDir, "chunks");
            if (Directory.Exists(dir)) files.AddRange(Directory.GetFiles(dir, "*.bin"));
            Vector3 hp = SpawnPos();

            // The count written in Welcome is taken here, before any file is skipped.
            int n = files.Count;
            c.Send(Pack(Msg.Welcome, w =>
            {
                w.Write(c.id);
                w.Write(Game.Version);
                w.Write(info.seed);
                w.Write(info.gen);
                // A null zone list is sent as zero zones.
                GenZone[] zs = info.zones ?? new GenZone[0];
                w.Write(zs.Length);
                foreach (GenZone z in zs) { w.Write(z.x); w.Write(z.z); w.Write(z.r); w.Write(z.gen); }
                w.Write(info.mode);
                w.Write(info.difficulty);
                w.Write(g.GameTime);
                w.Write(hp.x); w.Write(hp.y); w.Write(hp.z);
                w.Write(info.name ?? "");
                w.Write(hostName);
                w.Write(c.name);
                w.Write(n);
            }));

            foreach (string file in files)
            {
                int cx, cz;
                // Only names of the form cx_cz with two integers are sent. Unreadable files are
                // skipped.
                string[] parts = Path.GetFileNameWithoutExtension(file).Split('_');
                if (parts.Length != 2 || !int.TryParse(parts[0], out cx) || !int.TryParse(parts[1], out cz)) { n--; continue; }
                byte[] bytes;
                try { bytes = File.ReadAllBytes(file); }
                catch (Exception) { continue; }
                c.Send(Pack(Msg.ChunkFile, w =>
                {
                    w.Write(cx); w.Write(cz);
                    w.Write(bytes.Length);
                    w.Write(bytes);
                }));
            }

            /* Sauvegarde du joueur. */
            PlayerSave save = PlayerSave.LoadFrom(PlayersDir, c.name);
            // Null when the player has no save on disk. A later Inv message creates one.
            c.save = save;
            c.Send(Pack(Msg.PlayerData, w =>
            {
                // A flag first, then the save, hasPos and coordinates. This matches the PlayerData
                // reader on the client.
                w.Write(save != null);
                if (save != null)
                {
                    save.Write(w);
                    w.Write(save.hasPos);
                    w.Write(save.x); w.Write(save.y); w.Write(save.z);
                }
            }));
            // Sent after the player data: the client builds its world from the downloaded files
            // when this arrives.
            c.Send(Pack(Msg.WorldDone, null));

            if (cfg.IsCreative(c.name))
                c.Send(Pack(Msg.Mode, w => w.Write(true)));
            SendDrops(c);
            SendClaims(c);
            if (!Game.ServerMode)
            {
                // The playing host is announced as id 0 with its rank and skin. A dedicated host
                // has no avatar, so it sends none.
                c.Send(Pack(Msg.Join, w => { w.Write(0); w.Write(hostName); w.Write((byte)HostRank); w.Write(Game.I.settings.SkinPacked); }));
            }
            foreach (NetConn o in clients)
                if (o != c && o.ready)
                {
                    // Copied to locals so each lambda captures this player's values.
                    int oid = o.id; string oname = o.name; byte orank = (byte)o.rank; int oskin = o.skin;
                    c.Send(Pack(Msg.Join, w => { w.Write(oid); w.Write(oname); w.Write(orank); w.Write(oskin); }));
                }
            {
                int cid = c.id; string cname = c.name; byte crank = (byte)c.rank; int cskin = c.skin;
                // The newcomer is announced to everyone else before it is marked ready, which is
                // also why Broadcast skips it here.
                Broadcast(Pack(Msg.Join, w => { w.Write(cid); w.Write(cname); w.Write(crank); w.Write(cskin); }), c);
            }
            // From here on the connection gets broadcasts, its other messages are handled, and it
            // counts in boards and saves.
            c.ready = true;
            // The avatar starts one unit east (Vector3.right) of the spawn point until its first
            // State.
            mobs.SetRemotePlayer(c.id, c.name, hp + Vector3.right, 0, 0, c.rank, c.skin);
            AddChat("", Loc.F("{0} a rejoint la partie.", c.name));
            g.Say("", Loc.F("{0} a rejoint la partie.", c.name));
            if (cfg.motd.Length > 0)
            {
                string motd = cfg.motd;
                c.Send(Pack(Msg.Chat, w => { w.Write("Serveur"); w.Write(motd); }));
            }
        }

        /// <summary>
        /// A dedicated host has no player, so its rank is 0. Otherwise the rank follows the GM
        /// list.
        /// </summary>
        private int HostRank
        {
            get
            {
                if (Game.ServerMode) return 0;
                return cfg.IsGM(hostName) ? 1 : 0;
            }
        }

        private bool Near(NetConn c, float x, float y, float z, float max)
        {
            // Distance from the eye (position + 1.6 on y), compared squared. Example: standing at
            // y 64, a block centre at y 75.5 with the same x and z is 9.9 away, which passes a 10
            // limit.
            float dx = c.lastPos.x - x, dy = c.lastPos.y + 1.6f - y, dz = c.lastPos.z - z;
            return dx * dx + dy * dy + dz * dz <= max * max;
        }

        private void Strike(NetConn c, string why)
        {
            // Strikes never go down here. The 61st one sends a kick naming the last reason.
            c.strikes++;
            if (c.strikes > 60) KickConn(c, Loc.T("Comportement suspect.") + " (" + why + ")");
        }

        private void KickConn(NetConn c, string why)
        {
            // The kick text is sent before closing, so the client can show it from lastKick.
            c.SendAndClose(Pack(Msg.Kick, w => w.Write(why)));
        }

        /// <summary>L'hôte enregistre les joueurs en ligne à intervalles réguliers :
        /// leur progression appartient au monde.</summary>
        private void SavePlayers()
        {
            // Skipped when the world has no save folder.
            if (world == null || string.IsNullOrEmpty(world.saveDir)) return;
            foreach (NetConn c in clients) SavePlayer(c);
        }

        private void SavePlayer(NetConn c)
        {
            // Only ready connections with a save record are written. A known position replaces the
            // stored one.
            if (world == null || string.IsNullOrEmpty(world.saveDir) || !c.ready || c.save == null) return;
            c.save.name = c.name;
            if (c.hasPos) { c.save.x = c.lastPos.x; c.save.y = c.lastPos.y; c.save.z = c.lastPos.z; c.save.hasPos = true; }
            c.save.SaveTo(PlayersDir);
        }

        private NetConn FindClient(string name)
        {
            foreach (NetConn c in clients)
                if (string.Equals(c.name, name, StringComparison.OrdinalIgnoreCase)) return c;
            return null;
        }

        /// <summary>Commandes de chat : celles des joueurs d'abord, puis celles
        /// des opérateurs. Renvoie le texte à montrer à l'auteur.</summary>
        public string Command(string who, bool op, string line, NetConn conn = null)
        {
            // Splits at the first space after the slash. Example: "/give iron 5" gives cmd "give"
            // and arg "iron 5".
            string[] p = line.Substring(1).Split(new[] { ' ' }, 2);
            string cmd = p[0].ToLowerInvariant();
            string arg = p.Length > 1 ? p[1].Trim() : "";
            // PlayerCommand returns null for names it does not know; its op-only cases do their
            // own checks.
            string own = PlayerCommand(who, conn, op, cmd, arg);
            if (own != null) return own;
            // /list is open to everyone.
            if (cmd == "list")
            {
                var names = new List<string>(PlayerNames);
                return Loc.F("{0} joueur(s) : {1}", names.Count, string.Join(", ", names.ToArray()));
            }
            if (!op) return Loc.T("Commande réservée aux opérateurs.");
            switch (cmd)
            {
                case "say":
                    if (arg.Length > 0) Say("Serveur", arg);
                    return "ok";
                case "kick":
                {
                    NetConn t = FindClient(arg);
                    if (t == null) return Loc.T("Joueur introuvable.");
                    KickConn(t, Loc.F("Expulsé par {0}.", who));
                    return Loc.F("{0} expulsé.", t.name);
                }
                case "ban":
                {
                    NetConn t = FindClient(arg);
                    // An online target is banned by name and by IP, then kicked. An offline name
                    // is only added to the ban list.
                    if (t != null) { cfg.Ban(t.name); if (t.ip.Length > 0) cfg.Ban(t.ip); KickConn(t, Loc.F("Banni par {0}.", who)); return Loc.F("{0} banni.", t.name); }
                    cfg.Ban(arg); return Loc.F("{0} banni.", arg);
                }
                case "unban":
                    cfg.Unban(arg);
                    return Loc.F("{0} débanni.", arg);
                case "op":
                    cfg.Op(arg);
                    return Loc.F("{0} est opérateur.", arg);
                case "deop":
                    cfg.Deop(arg);
                    return Loc.F("{0} n'est plus opérateur.", arg);
                case "time":
                    // Any argument starting with "n" sets 0.7, anything else 0.2. The value is
                    // applied locally and broadcast at once.
                    float tm = arg.StartsWith("n") ? 0.7f : 0.2f;
                    Game.I.NetSetTime(tm);
                    Broadcast(Pack(Msg.Time, w => w.Write(tm)), null);
                    return "ok";
                case "stop":
                    // Only the host's own name or the command file ("console") may stop the
                    // session. A dedicated server also quits the application.
                    if (who != hostName && who != "console") return Loc.T("Réservé à l'hôte.");
                    if (Game.ServerMode) { Stop(); Application.Quit(); }
                    else Stop();
                    return "ok";
            }
            return Loc.T("Commande inconnue. /help");
        }

        private static string LogPath => Path.Combine(Application.persistentDataPath, "server-log.txt");

        /// <summary>En mode dédié, tout ce qui se dit passe aussi par un fichier :
        /// sinon on ne verrait ni les joueurs arriver ni les commandes.</summary>
        public static void ServerLog(string line)
        {
            if (!Game.ServerMode) return;
            // Each line is written with a timestamp. Write failures are ignored.
            try { File.AppendAllText(LogPath, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "  " + line + "\n"); }
            catch (Exception) { }
        }

        /// <summary>L'hôte relit `server-commands.txt` à chaque passage : chaque ligne non vide
        /// est une commande opérateur exécutée au nom de la console ; le résultat rejoint le
        /// journal. Fichier supprimé aussitôt lu.</summary>
        private void PollCommandFile()
        {
            // The file sits in persistentDataPath. Lines are read and the file deleted in one
            // step, so no command runs twice.
            string path = Path.Combine(Application.persistentDataPath, "server-commands.txt");
            if (!File.Exists(path)) return;
            string[] lines;
            try { lines = File.ReadAllLines(path); File.Delete(path); } catch (Exception) { return; }
            foreach (string raw in lines)
            {
                string line = raw.Trim();
                if (line.Length == 0) continue;
                // A missing slash is added. Example: "say hello" runs as "/say hello" with op
                // rights as "console".
                if (line[0] != '/') line = "/" + line;
                ServerLog("> " + line + "  =>  " + Command("console", true, line));
            }
        }

        /// <summary>État suivi par un outil extérieur. Le serveur dédié n'a pas
        /// de console à surveiller, tout se lit ici.</summary>
        private void WriteStatus()
        {
            try
            {
                // Output: a port line, a player count, one "name (ip)" line per ready player, then
                // the update time. The file is overwritten each time.
                var sb = new System.Text.StringBuilder();
                sb.Append("port ").Append(Port).Append("\n");
                var names = new List<string>();
                foreach (NetConn c in clients) if (c.ready) names.Add(c.name + " (" + c.ip + ")");
                sb.Append("joueurs ").Append(names.Count).Append("\n");
                sb.Append(string.Join("\n", names.ToArray())).Append("\n");
                sb.Append("maj ").Append(DateTime.Now.ToString("HH:mm:ss")).Append("\n");
                File.WriteAllText(Path.Combine(Application.persistentDataPath, "server-status.txt"), sb.ToString());
            }
            catch (Exception) { }
        }

        /* ---------- côté client ---------- */
        private void HandleClient(Msg t, byte[] d)
        {
            Game g = Game.I;
            switch (t)
            {
                case Msg.Kick:
                    // Only the text is kept. Leaving happens when the host closes the socket and
                    // OnDisconnect runs.
                    lastKick = Rd(d).ReadString();
                    break;

                case Msg.Update:
                {
                    BinaryReader r = Rd(d);
                    // Clears status so the offer replaces the connecting message. The game stays
                    // on hold until AcceptUpdate or DeclineUpdate.
                    offerVersion = r.ReadString();
                    offerSize = r.ReadInt64();
                    status = "";
                    break;
                }
                case Msg.UpdateData:
                {
                    BinaryReader r = Rd(d);
                    int n = r.ReadInt32();
                    byte[] data = r.ReadBytes(n);
                    // Chunks are ignored unless AcceptUpdate opened the file. Example: offerSize
                    // 96000 in two 48000-byte chunks shows 50 %, then 100 %, then installs.
                    if (updStream != null)
                    {
                        updStream.Write(data, 0, data.Length);
                        updGot += data.Length;
                        status = Loc.F("Mise à jour… {0} %", Mathf.RoundToInt(100f * updGot / Mathf.Max(1, offerSize)));
                        if (updGot >= offerSize)
                        {
                            updStream.Close();
                            updStream = null;
                            string path = updPath;
                            // The connection target is passed along with the archive path and
                            // offered version.
                            g.InstallUpdate(path, offerVersion, connectHost, connectPort);
                        }
                    }
                    break;
                }

                case Msg.Welcome:
                {
                    BinaryReader r = Rd(d);
                    // Read order must mirror the Welcome writer in SendWelcome field for field.
                    myId = r.ReadInt32();
                    string hostVersion = r.ReadString();
                    var info = new WorldInfo { id = "mp", seed = r.ReadInt32(), gen = r.ReadInt32() };
                    int nz = r.ReadInt32();
                    info.zones = new GenZone[nz];
                    for (int i = 0; i < nz; i++)
                        info.zones[i] = new GenZone { x = r.ReadInt32(), z = r.ReadInt32(), r = r.ReadInt32(), gen = r.ReadInt32() };
                    // The host's mode value is read and discarded; the client sets info.mode to 1.
                    r.ReadInt32();
                    info.mode = 1;
                    info.difficulty = r.ReadInt32();
                    float time = r.ReadSingle();
                    joinPos = new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
                    info.name = r.ReadString();
                    hostName = r.ReadString();
                    string name = r.ReadString();
                    filesExpected = r.ReadInt32();
                    filesGot = 0;
                    info.gameVersion = hostVersion;
                    joinInfo = info;
                    g.NetSetTime(time);

                    // The world folder under temporaryCachePath is wiped and recreated on every
                    // join, so no chunks from an earlier host remain.
                    mpDir = Path.Combine(Application.temporaryCachePath, "mp-world");
                    try
                    {
                        if (Directory.Exists(mpDir)) Directory.Delete(mpDir, true);
                        Directory.CreateDirectory(Path.Combine(mpDir, "chunks"));
                    }
                    catch (Exception) { }
                    // The host may have given a numbered name, so the local name is replaced with
                    // it.
                    joinName = name;
                    status = Loc.F("Téléchargement du monde… {0} / {1}", 0, filesExpected);
                    break;
                }
                case Msg.ChunkFile:
                {
                    BinaryReader r = Rd(d);
                    int cx = r.ReadInt32(), cz = r.ReadInt32();
                    int len = r.ReadInt32();
                    byte[] bytes = r.ReadBytes(len);
                    // A chunk that fails to write is still counted as received.
                    try { File.WriteAllBytes(Path.Combine(mpDir, "chunks", cx + "_" + cz + ".bin"), bytes); }
                    catch (Exception) { }
                    filesGot++;
                    status = Loc.F("Téléchargement du monde… {0} / {1}", filesGot, filesExpected);
                    break;
                }
                case Msg.PlayerData:
                {
                    BinaryReader r = Rd(d);
                    pendingSave = null;
                    // A false flag leaves pendingSave null and joinPos at the spawn from Welcome.
                    if (r.ReadBoolean())
                    {
                        var s = new PlayerSave { name = joinName };
                        s.Read(r);
                        bool has = r.ReadBoolean();
                        float x = r.ReadSingle(), y = r.ReadSingle(), z = r.ReadSingle();
                        // The stored position replaces the spawn only when hasPos is true and no
                        // coordinate is NaN.
                        if (has && !float.IsNaN(x) && !float.IsNaN(y) && !float.IsNaN(z))
                            joinPos = new Vector3(x, y, z);
                        pendingSave = s;
                    }
                    break;
                }
                case Msg.WorldDone:
                {
                    status = Loc.T("Chargement du monde…");
                    // Cleared here, before the Join messages that SendWelcome sends after
                    // WorldDone.
                    names.Clear();
                    Hook();
                    g.JoinRemote(joinInfo, mpDir, joinPos, joinName);
                    if (pendingSave != null)
                    {
                        // Applied after JoinRemote and then cleared so it is used only once.
                        pendingSave.ApplyTo(g.player);
                        pendingSave = null;
                    }
                    break;
                }

                case Msg.Block:
                {
                    BinaryReader r = Rd(d);
                    int x = r.ReadInt32();
                    int y = r.ReadByte();
                    int z = r.ReadInt32();
                    byte b = r.ReadByte();
                    // Chunks that are not loaded keep the edit in pendingEdits.
                    ApplyBlock(x, y, z, b);
                    break;
                }

                case Msg.State:
                {
                    BinaryReader r = Rd(d);
                    int id = r.ReadInt32();
                    float x = r.ReadSingle(), y = r.ReadSingle(), z = r.ReadSingle();
                    float yaw = r.ReadSingle(), pitch = r.ReadSingle();
                    // The host echoes everyone's state. This player's own id is skipped.
                    if (id == myId) break;
                    names.TryGetValue(id, out string nm);
                    ranks.TryGetValue(id, out int rk);
                    // Unknown ids show as "?", with rank 0 and skin -1.
                    int sk = skins.TryGetValue(id, out int s) ? s : -1;
                    mobs.SetRemotePlayer(id, nm ?? "?", new Vector3(x, y, z), yaw, pitch, rk, sk);
                    break;
                }

                case Msg.Join:
                {
                    BinaryReader r = Rd(d);
                    int id = r.ReadInt32();
                    string nm = r.ReadString();
                    byte gm = r.ReadByte();
                    // Skin is optional and defaults to -1 when the message ends after the rank
                    // byte.
                    int sk = r.BaseStream.Position + 4 <= r.BaseStream.Length ? r.ReadInt32() : -1;
                    if (id == myId) break;
                    names[id] = nm;
                    ranks[id] = gm;
                    skins[id] = sk;
                    AddChat("", Loc.F("{0} est dans la partie.", nm));
                    break;
                }
                case Msg.Leave:
                {
                    int id = Rd(d).ReadInt32();
                    // The chat notice appears only for known ids. The avatar is removed either
                    // way.
                    if (names.TryGetValue(id, out string nm))
                    {
                        AddChat("", Loc.F("{0} a quitté la partie.", nm));
                        names.Remove(id);
                        ranks.Remove(id);
                    }
                    mobs.RemoveRemotePlayer(id);
                    break;
                }
                case Msg.Chat:
                {
                    BinaryReader r = Rd(d);
                    string who = r.ReadString();
                    string text = r.ReadString();
                    AddChat(who, text);
                    break;
                }
                case Msg.Time:
                    g.NetSetTime(Rd(d).ReadSingle());
                    break;

                case Msg.DropSpawn:
                {
                    BinaryReader r = Rd(d);
                    int did = r.ReadInt32();
                    int id = r.ReadUInt16();
                    int n = r.ReadInt32();
                    int dur = r.ReadInt16();
                    Vector3 pos = new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
                    Vector3 vel = new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
                    if (Items.Info((ItemId)id) == null) break;
                    // Count is clamped to 1..64. Unknown item ids are dropped.
                    g.drops.SpawnNet(did, new ItemStack { id = (ItemId)id, count = Mathf.Clamp(n, 1, 64), dur = dur }, pos, vel);
                    break;
                }
                case Msg.DropGone:
                    g.drops.RemoveNet(Rd(d).ReadInt32());
                    break;
                case Msg.Mode:
                    g.NetSetCreative(Rd(d).ReadBoolean());
                    break;
                case Msg.Teleport:
                {
                    BinaryReader r = Rd(d);
                    var p2 = new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
                    if (!g.Started) break;
                    if (float.IsNaN(p2.x) || float.IsNaN(p2.y) || float.IsNaN(p2.z)) break;
                    var pc = g.player;
                    // Velocity is zeroed so the move is not carried on by previous momentum.
                    pc.pos = p2; pc.transform.position = p2; pc.vel = Vector3.zero;
                    break;
                }
                case Msg.Board:
                    ReadBoard(Rd(d));
                    break;
                case Msg.Claims:
                    claims.Read(Rd(d));
                    break;
                case Msg.Give:
                {
                    BinaryReader r = Rd(d);
                    int id = r.ReadUInt16();
                    int n = r.ReadInt32();
                    int dur = r.ReadInt16();
                    if (Items.Info((ItemId)id) == null || !g.Started) break;
                    // Add returns what did not fit. If anything fit, the pickup sound plays. The
                    // rest is sent back to the host as a drop one unit above the player.
                    int left = g.player.inv.Add((ItemId)id, n, dur);
                    if (left < n) g.audio.Play2D("pickup", 0.5f);
                    if (left > 0) SendDropReq(new ItemStack { id = (ItemId)id, count = left, dur = dur }, g.player.pos + Vector3.up, Vector3.up * 2f);
                    break;
                }
                case Msg.Arrow:
                {
                    BinaryReader r = Rd(d);
                    var from = new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
                    var vel = new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
                    if (!g.Started) break;
                    g.projectiles.Shoot(from, vel, vel.magnitude, 0f, true);
                    break;
                }

                /* Conteneurs distants : coffres et fours. */
                case Msg.ChestData:
                {
                    BinaryReader r = Rd(d);
                    var cell = new Vector3Int(r.ReadInt32(), r.ReadInt32(), r.ReadInt32());
                    ItemStack[] arr = ReadStacks(r, 54);
                    // Applied only when this exact chest is still open here and the array passed
                    // to ClientOpenChest is still held.
                    if (arr == null || openKind != 1 || cell != openCell || openArr == null) break;
                    /* On n'applique qu'un contenu qu'aucun changement du joueur
                       n'a recouvert. */
                    if (Snap(openArr) != lastSnap) break;
                    // Copied into the local array in place, then the snapshot is updated so the
                    // next FlushOpen does not send it back.
                    Array.Copy(arr, openArr, Mathf.Min(arr.Length, openArr.Length));
                    lastSnap = Snap(openArr);
                    break;
                }
                case Msg.FurnData:
                {
                    BinaryReader r = Rd(d);
                    var cell = new Vector3Int(r.ReadInt32(), r.ReadInt32(), r.ReadInt32());
                    ItemStack[] arr = ReadStacks(r, 3);
                    float prog = r.ReadSingle(), burn = r.ReadSingle(), burnMax = r.ReadSingle();
                    // Progress and burn values are taken every time. The three slots are taken
                    // only when the local slots still match lastSnap.
                    if (arr == null || arr.Length != 3 || openKind != 2 || cell != openCell || openFurn == null) break;
                    /* Même garde pour les fours : un état tardif ne doit pas
                       remplacer un changement en cours côté joueur. */
                    openFurn.progress = prog; openFurn.burn = burn; openFurn.burnMax = burnMax;
                    if (SnapF(openFurn) != lastSnap) break;
                    openFurn.input = arr[0]; openFurn.fuel = arr[1]; openFurn.output = arr[2];
                    lastSnap = SnapF(openFurn);
                    break;
                }
                case Msg.Mobs:
                    // Mob positions and states come only from the host.
                    mobs.ApplySnapshot(Rd(d));
                    break;
                case Msg.Damage:
                {
                    BinaryReader r = Rd(d);
                    float amt = r.ReadSingle();
                    Vector3 dir = new Vector3(r.ReadSingle(), 0f, r.ReadSingle());
                    // Damage is ignored before the game starts or while the player is dead.
                    if (!g.Started || g.player.dead) break;
                    g.player.Damage(amt, dir, false);
                    break;
                }

                case Msg.Loot:
                {
                    /* Un mob est tombé quelque part : chacun le voit, ramasse ou non. */
                    BinaryReader r = Rd(d);
                    // A loot message spawns a local drop with a random sideways push and upward
                    // speed 3, without durability.
                    int id = r.ReadUInt16(), n = r.ReadInt32();
                    var p = new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
                    if (Items.Info((ItemId)id) == null || !g.Started) break;
                    g.drops.Spawn(ItemStack.Make((ItemId)id, Mathf.Clamp(n, 1, 64)), p,
                        new Vector3(UnityEngine.Random.Range(-1f, 1f), 3f, UnityEngine.Random.Range(-1f, 1f)), 0.5f);
                    break;
                }
            }
        }

        /* ---------- envoi ---------- */
        public void SendChat(string text)
        {
            // Cleaned to 140 characters first. Nothing is sent when the result is empty or no
            // session is active.
            text = Clean(text, 140);
            if (text.Length == 0 || !Active) return;
            if (IsHost && text[0] == '/')
            {
                // Host commands run with op rights, and the replies are shown only in the host's
                // own chat.
                foreach (string l in Command(hostName, true, text).Split('\n')) AddChat("", l);
                return;
            }
            if (IsHost) { Say(HostRank == 1 ? "[GameMaster] " + hostName : hostName, text); return; }
            // Clients send only the text. The host adds the speaker name and relays it.
            server?.Send(Pack(Msg.Chat, w => w.Write(text)));
        }

        /// <summary>L'hôte montre le message chez lui puis le relaie à tous.</summary>
        private void Say(string who, string text)
        {
            // Shown locally first, then sent to every ready client.
            AddChat(who, text);
            Broadcast(Pack(Msg.Chat, w => { w.Write(who); w.Write(text); }), null);
        }

        public void LocalBlock(int x, int y, int z, byte b)
        {
            // The host sends its edits straight to every client. A client sends to the host, which
            // checks and relays them.
            if (applying || !Active) return;
            byte[] frame = Pack(Msg.Block, w => { w.Write(x); w.Write((byte)y); w.Write(z); w.Write(b); });
            if (IsHost) Broadcast(frame, null);
            else server?.Send(frame);
        }

        public void SendLogBroken(B b, Vector3Int cell)
        {
            // Client only. On the host, leaf decay runs locally.
            if (!IsClient || server == null) return;
            server.Send(Pack(Msg.LogBroken, w => { w.Write(cell.x); w.Write(cell.y); w.Write(cell.z); w.Write((byte)b); }));
        }

        public void SendHurtMob(int id, float dmg, Vector3 dir, float knock)
        {
            if (!IsClient || server == null) return;
            server.Send(Pack(Msg.HurtMob, w => { w.Write(id); w.Write(dmg); w.Write(dir.x); w.Write(dir.z); w.Write(knock); }));
        }

        /// <summary>L'hôte inflige des dégâts au joueur visé.</summary>
        public void DamagePlayer(int playerId, float amount, Vector3 dir)
        {
            // Sent only to a ready client with that id. Unknown ids do nothing.
            if (!IsHost) return;
            foreach (NetConn c in clients)
                if (c.id == playerId && c.ready)
                {
                    c.Send(Pack(Msg.Damage, w => { w.Write(amount); w.Write(dir.x); w.Write(dir.z); }));
                    return;
                }
        }

        /// <summary>L'hôte envoie le butin d'un mob à tous les joueurs.</summary>
        public void ShareLoot(ItemStack st, Vector3 pos)
        {
            // Skipped when there are no clients or the stack is empty.
            if (!IsHost || clients.Count == 0 || st.Empty) return;
            Broadcast(Pack(Msg.Loot, w => { w.Write((ushort)st.id); w.Write(st.count); w.Write(pos.x); w.Write(pos.y); w.Write(pos.z); }), null);
        }

        public void SendDropReq(ItemStack st, Vector3 pos, Vector3 vel)
        {
            // The host answers with DropSpawn for everyone once the request passes its checks.
            if (!IsClient || server == null || st.Empty) return;
            server.Send(Pack(Msg.DropReq, w =>
            {
                w.Write((ushort)st.id); w.Write(st.count); w.Write((short)st.dur);
                w.Write(pos.x); w.Write(pos.y); w.Write(pos.z);
                w.Write(vel.x); w.Write(vel.y); w.Write(vel.z);
            }));
        }

        public void BroadcastDrop(int did, ItemStack st, Vector3 pos, Vector3 vel)
        {
            // did is the host's drop id, which clients use later for Pickup and DropGone.
            if (!IsHost || clients.Count == 0) return;
            Broadcast(Pack(Msg.DropSpawn, w =>
            {
                w.Write(did); w.Write((ushort)st.id); w.Write(st.count); w.Write((short)st.dur);
                w.Write(pos.x); w.Write(pos.y); w.Write(pos.z); w.Write(vel.x); w.Write(vel.y); w.Write(vel.z);
            }), null);
        }

        public void BroadcastDropGone(int did)
        {
            if (!IsHost || clients.Count == 0) return;
            Broadcast(Pack(Msg.DropGone, w => w.Write(did)), null);
        }

        public void SendPickup(int did)
        {
            // The host decides who gets the item and answers with Give.
            if (IsClient && server != null) server.Send(Pack(Msg.Pickup, w => w.Write(did)));
        }

        public void SendArrow(Vector3 from, Vector3 vel)
        {
            // The host broadcasts directly. A client sends to the host, which relays to everyone
            // but the shooter.
            byte[] f = Pack(Msg.Arrow, w =>
            {
                w.Write(from.x); w.Write(from.y); w.Write(from.z);
                w.Write(vel.x); w.Write(vel.y); w.Write(vel.z);
            });
            if (IsHost) Broadcast(f, null);
            else if (IsClient && server != null) server.Send(f);
        }

        private void SendDrops(NetConn c)
        {
            // Existing drops are sent with zero velocity, since they are already lying on the
            // ground.
            Game.I.drops.ForEachNet((did, st, pos) => c.Send(Pack(Msg.DropSpawn, w =>
            {
                w.Write(did); w.Write((ushort)st.id); w.Write(st.count); w.Write((short)st.dur);
                w.Write(pos.x); w.Write(pos.y); w.Write(pos.z); w.Write(0f); w.Write(0f); w.Write(0f);
            })));
        }

        /* ================== conteneurs ================== */
        private static void WriteStacks(BinaryWriter w, ItemStack[] a)
        {
            // The count fits in one byte. Each slot takes 6 bytes: id, count, durability. Example:
            // a 54-slot chest is 1 + 54 × 6 = 325 bytes after the cell.
            w.Write((byte)a.Length);
            foreach (ItemStack s in a)
            {
                w.Write((ushort)(s.Empty ? ItemId.None : s.id));
                w.Write((ushort)(s.Empty ? 0 : s.count));
                w.Write((short)s.dur);
            }
        }

        private static ItemStack[] ReadStacks(BinaryReader r, int max)
        {
            // Returns null when the count exceeds max. Slots with an unknown id, or a count
            // outside 1..maxStack, are left at their default value.
            int n = r.ReadByte();
            if (n > max) return null;
            var a = new ItemStack[n];
            for (int i = 0; i < n; i++)
            {
                int id = r.ReadUInt16();
                int count = r.ReadUInt16();
                int dur = r.ReadInt16();
                ItemInfo info = id == 0 ? null : Items.Info((ItemId)id);
                if (info != null && count >= 1 && count <= info.maxStack)
                    a[i] = new ItemStack { id = (ItemId)id, count = count, dur = dur };
            }
            return a;
        }

        private static string Snap(ItemStack[] a)
        {
            var sb = new StringBuilder();
            // One "id:count:dur," entry per slot, with empty slots written as None:0. Example: 10
            // of item 3 with durability -1 gives "3:10:-1,".
            foreach (ItemStack s in a) sb.Append((int)(s.Empty ? ItemId.None : s.id)).Append(':').Append(s.Empty ? 0 : s.count).Append(':').Append(s.dur).Append(',');
            return sb.ToString();
        }

        /// <summary>
        /// Furnace slots in input, fuel, output order, the same order used on the wire.
        /// </summary>
        private static string SnapF(Furnace f) => Snap(new[] { f.input, f.fuel, f.output });

        private static void WriteCell(BinaryWriter w, Vector3Int c) { w.Write(c.x); w.Write(c.y); w.Write(c.z); }

        private void SendChest(NetConn c, Vector3Int cell, ItemStack[] arr) =>
            c.Send(Pack(Msg.ChestData, w => { WriteCell(w, cell); WriteStacks(w, arr); }));

        private void SendFurnace(NetConn c, Vector3Int cell, Furnace f) =>
            c.Send(Pack(Msg.FurnData, w =>
            {
                WriteCell(w, cell);
                WriteStacks(w, new[] { f.input, f.fuel, f.output });
                w.Write(f.progress); w.Write(f.burn); w.Write(f.burnMax);
            }));

        /* ---------- côté client ---------- */
        public void ClientOpenChest(Vector3Int cell, ItemStack[] arr)
        {
            if (!IsClient || server == null) return;
            // Keeps a reference to the array the UI edits, so host updates and flushes work on the
            // live contents.
            openKind = 1; openCell = cell; openArr = arr; openFurn = null;
            // The snapshot starts at the current contents, so only later changes are sent. The
            // first check runs 0.3 s later.
            lastSnap = Snap(arr); openT = 0.3f;
            server.Send(Pack(Msg.ChestOpen, w => WriteCell(w, cell)));
        }

        public void ClientOpenFurnace(Vector3Int cell, Furnace f)
        {
            if (!IsClient || server == null) return;
            openKind = 2; openCell = cell; openFurn = f; openArr = null;
            lastSnap = SnapF(f); openT = 0.3f;
            server.Send(Pack(Msg.FurnOpen, w => WriteCell(w, cell)));
        }

        public void ClientCloseContainer()
        {
            // Does nothing when no container is open. Pending changes are flushed first, then the
            // host is told with the y = -1 cell, sent as ChestOpen for both kinds.
            if (openKind == 0) return;
            FlushOpen();
            openKind = 0;
            openArr = null;
            openFurn = null;
            if (server != null) server.Send(Pack(Msg.ChestOpen, w => WriteCell(w, new Vector3Int(0, -1, 0))));
        }

        private void FlushOpen()
        {
            // Sends the whole container only when its snapshot differs from the last one sent or
            // accepted.
            if (server == null || openKind == 0) return;
            string snap = openKind == 1 ? Snap(openArr) : SnapF(openFurn);
            if (snap == lastSnap) return;
            lastSnap = snap;
            Vector3Int cell = openCell;
            if (openKind == 1)
            {
                ItemStack[] arr = openArr;
                server.Send(Pack(Msg.ChestSet, w => { WriteCell(w, cell); WriteStacks(w, arr); }));
            }
            else
            {
                Furnace f = openFurn;
                server.Send(Pack(Msg.FurnSet, w => { WriteCell(w, cell); WriteStacks(w, new[] { f.input, f.fuel, f.output }); }));
            }
        }

        private void ApplyBlock(int x, int y, int z, byte b)
        {
            // Out-of-range heights are ignored. x >> 4 floors negative values: x = -1 gives chunk
            // -1 and local 15.
            if (y < 0 || y >= VoxelWorld.H || world == null) return;
            if (world.GetChunk(x >> 4, z >> 4) == null)
            {
                // Packs chunk x in the high half and chunk z in the low 32 bits. OnChunkCreated
                // builds the same key. Example: chunk (2, -1) gives (2 << 32) ^ 0xFFFFFFFF.
                long key = ((long)(x >> 4) << 32) ^ (uint)(z >> 4);
                if (!pendingEdits.TryGetValue(key, out List<KeyValuePair<int, byte>> l))
                    pendingEdits[key] = l = new List<KeyValuePair<int, byte>>();
                // Index into the chunk data as (y × 16 + local z) × 16 + local x. Example: y 1, z
                // 2, x 3 gives 291.
                int idx = ((y << 4) + (z & 15)) << 4 | (x & 15);
                l.Add(new KeyValuePair<int, byte>(idx, b));
                return;
            }
            // Cleared in finally, so an exception inside SetBlock cannot leave LocalBlock
            // silenced.
            applying = true;
            try { world.SetBlock(x, y, z, (B)b); }
            finally { applying = false; }
        }

        private void OnChunkCreated(Chunk c)
        {
            // Writes bytes straight into the new chunk's data, marks it modified, recomputes its
            // height, then forgets the edits.
            if (pendingEdits.Count == 0) return;
            long key = ((long)c.cx << 32) ^ (uint)c.cz;
            if (!pendingEdits.TryGetValue(key, out List<KeyValuePair<int, byte>> l)) return;
            foreach (KeyValuePair<int, byte> e in l) c.data[e.Key] = e.Value;
            c.modified = true;
            c.ComputeMaxY();
            pendingEdits.Remove(key);
        }

        /// <summary>
        /// The host's cleaned name, or the client name as last confirmed by Welcome.
        /// </summary>
        public string MyName => IsHost ? hostName : joinName;

        /* Mise à jour pilotée par l'hôte */

        private static bool IsOlder(string a, string b)
        {
            // Compares the first three dot-separated numbers. Missing or non-numeric parts count
            // as 0. Example: "2.6.9" against "2.7.0" is older, because 6 < 7.
            int[] pa = VersionParts(a), pb = VersionParts(b);
            for (int i = 0; i < 3; i++) if (pa[i] != pb[i]) return pa[i] < pb[i];
            return false;
        }

        private static int[] VersionParts(string v)
        {
            int[] r = new int[3];
            string[] p = (v ?? "").Split('.');
            for (int i = 0; i < 3 && i < p.Length; i++) int.TryParse(p[i], out r[i]);
            return r;
        }

        /// <summary>L'archive fournie par l'hôte (server.json `updateZip`), sinon celle du
        /// build courant, cherchée près de l'exécutable.</summary>
        private string FindUpdateZip()
        {
            // A configured path wins if the file exists. Otherwise a fixed archive name is looked
            // for under Release three folders above dataPath, then in dataPath's parent.
            if (!string.IsNullOrEmpty(cfg.updateZip) && File.Exists(cfg.updateZip)) return cfg.updateZip;
            string file = "RalnoLin-v2.7.0-Windows.zip";
            try
            {
                string path = Path.Combine(Path.GetFullPath(Path.Combine(Application.dataPath, "..", "..", "..")), "Release", file);
                if (File.Exists(path)) return path;
                path = Path.Combine(Path.GetFullPath(Path.Combine(Application.dataPath, "..")), file);
                if (File.Exists(path)) return path;
            }
            catch (Exception) { }
            return null;
        }

        private void StreamUpdate(NetConn c)
        {
            // updateZip is cleared first so the archive is sent only once. The file goes out in
            // chunks of up to 48000 bytes, each in its own UpdateData frame, all queued during
            // this call.
            string path = c.updateZip;
            c.updateZip = null;
            try
            {
                using (var fs = File.OpenRead(path))
                {
                    var buf = new byte[48000];
                    int n;
                    while ((n = fs.Read(buf, 0, buf.Length)) > 0)
                    {
                        var part = new byte[n];
                        Array.Copy(buf, part, n);
                        c.Send(Pack(Msg.UpdateData, w => { w.Write(part.Length); w.Write(part); }));
                    }
                }
                ServerLog(c.ip + " : mise à jour envoyée");
            }
            catch (Exception e) { ServerLog("mise à jour impossible : " + e.Message); }
        }

        public void AcceptUpdate()
        {
            if (server == null || offerVersion.Length == 0) return;
            // Characters not allowed in file names become "_". Example: version "1/2" gives
            // update-1_2.zip.
            string ver = string.Join("_", offerVersion.Split(Path.GetInvalidFileNameChars()));
            updPath = Path.Combine(Application.temporaryCachePath, "update-" + ver + ".zip");
            try { updStream = File.Create(updPath); }
            catch (Exception e) { error = e.Message; return; }
            updGot = 0;
            status = Loc.F("Mise à jour… {0} %", 0);
            // The host starts streaming only after this message.
            server.Send(Pack(Msg.UpdateAccept, null));
        }

        public void DeclineUpdate()
        {
            // Clearing the offer first lets the silence timeout apply again; Stop then ends the
            // session without a reason.
            offerVersion = "";
            Stop();
        }

        /* ---------- extensions du serveur ---------- */
        public Vector3 SpawnPos() =>
            cfg.spawn != null && cfg.spawn.Length == 3 ? new Vector3(cfg.spawn[0], cfg.spawn[1], cfg.spawn[2]) : Game.I.StartPos;

        private void InitHostExtras()
        {
            // Claims are loaded from the world save folder. homes.json holds names and coordinates
            // in parallel arrays.
            startedAt = Time.realtimeSinceStartup;
            claims = new ClaimStore(world.saveDir);
            homes.Clear(); backs.Clear(); tpaPending.Clear();
            if (string.IsNullOrEmpty(world.saveDir)) return;
            try
            {
                string f = Path.Combine(world.saveDir, "homes.json");
                if (File.Exists(f))
                {
                    var h = JsonUtility.FromJson<HomeSave>(File.ReadAllText(f));
                    // Index i of each array belongs to the same home.
                    for (int i = 0; i < h.names.Length; i++) homes[h.names[i]] = new Vector3(h.xs[i], h.ys[i], h.zs[i]);
                }
            }
            catch (Exception) { }
        }

        private void SaveHomes()
        {
            if (string.IsNullOrEmpty(world.saveDir)) return;
            try
            {
                // Unity's JsonUtility does not serialize dictionaries, so homes are written as
                // four arrays of the same length.
                var h = new HomeSave { names = new string[homes.Count], xs = new float[homes.Count], ys = new float[homes.Count], zs = new float[homes.Count] };
                int i = 0;
                foreach (KeyValuePair<string, Vector3> kv in homes) { h.names[i] = kv.Key; h.xs[i] = kv.Value.x; h.ys[i] = kv.Value.y; h.zs[i] = kv.Value.z; i++; }
                File.WriteAllText(Path.Combine(world.saveDir, "homes.json"), JsonUtility.ToJson(h));
            }
            catch (Exception) { }
        }

        /// <summary>
        /// True only for a playing host's own name, compared without case.
        /// </summary>
        private bool HostPlays(string name) => !Game.ServerMode && string.Equals(name, hostName, StringComparison.OrdinalIgnoreCase);

        /// <summary>Position de n'importe qui, hôte compris.</summary>
        private bool PosOf(string name, out Vector3 pos)
        {
            // The host's live position, or a client's last reported one. Clients with no State yet
            // give false.
            pos = Vector3.zero;
            if (HostPlays(name)) { pos = Game.I.player.pos; return true; }
            NetConn c = FindClient(name);
            if (c != null && c.hasPos) { pos = c.lastPos; return true; }
            return false;
        }

        /// <summary>Nom tel qu'il est connu, hôte compris.</summary>
        private string CanonName(string name)
        {
            // Returns the name as registered, in its stored case, or null when nobody matches.
            if (HostPlays(name)) return hostName;
            NetConn c = FindClient(name);
            return c?.name;
        }

        private void Tell(string name, string text)
        {
            // The host sees the text in local chat. A client gets it as a "Serveur" line, and
            // unknown names are ignored.
            if (HostPlays(name)) AddChat("", text);
            else { NetConn c = FindClient(name); if (c != null) c.Send(Pack(Msg.Chat, w => { w.Write("Serveur"); w.Write(text); })); }
        }

        private void TeleportPlayer(string name, Vector3 pos)
        {
            // A client's lastPos is updated at once, so distance checks and further commands use
            // the new place before its next State.
            if (HostPlays(name))
            {
                PlayerController p = Game.I.player;
                p.pos = pos; p.transform.position = pos; p.vel = Vector3.zero;
                return;
            }
            NetConn c = FindClient(name);
            if (c != null)
            {
                c.lastPos = pos;
                c.Send(Pack(Msg.Teleport, w => { w.Write(pos.x); w.Write(pos.y); w.Write(pos.z); }));
            }
        }

        private string Tp(string who, Vector3 pos, string ok)
        {
            // The old position goes into backs under the lower-cased name, which /back looks up
            // later.
            if (PosOf(who, out Vector3 from)) backs[who.ToLowerInvariant()] = from;
            TeleportPlayer(who, pos);
            return ok;
        }

        private static ItemId ParseItem(string name)
        {
            // Tries the enum name with spaces removed and case ignored, then an exact display
            // name, then the first display name containing the text. Example: "iron ingot" is
            // tried as "ironingot" first.
            if (Enum.TryParse<ItemId>(name.Replace(" ", ""), true, out ItemId id) && id != ItemId.None && Items.Info(id) != null) return id;
            ItemId partial = ItemId.None;
            // Scans ids 1 to 255 and skips those without item info.
            for (int i = 1; i < 256; i++)
            {
                ItemInfo info = Items.Info((ItemId)i);
                if (info == null) continue;
                if (string.Equals(info.name, name, StringComparison.OrdinalIgnoreCase)) return (ItemId)i;
                if (partial == ItemId.None && info.name.IndexOf(name, StringComparison.OrdinalIgnoreCase) >= 0) partial = (ItemId)i;
            }
            return partial;
        }

        private void GiveTo(string name, ItemId id, int n)
        {
            // The host's own inventory is filled directly. Clients get Give with durability -1 and
            // handle overflow themselves.
            if (HostPlays(name)) { Game.I.player.inv.Add(id, n); return; }
            NetConn c = FindClient(name);
            if (c != null) c.Send(Pack(Msg.Give, w => { w.Write((ushort)id); w.Write(n); w.Write((short)-1); }));
        }

        private bool IsOpName(string name)
        {
            // A playing host always counts as op. Clients count when they have rank 1 or are on
            // the op list.
            if (HostPlays(name)) return true;
            NetConn c = FindClient(name);
            return c != null && (c.rank == 1 || cfg.IsOp(c.name));
        }

        /// <summary>
        /// GameMasters and ops are passed as privileged to the claim check.
        /// </summary>
        private bool CanEdit(NetConn c, int x, int z) =>
            claims.CanBuild(c.name, c.rank == 1 || cfg.IsOp(c.name), x, z);

        private void ClaimNotice(NetConn c, int x, int z)
        {
            // Shares chatT with chat. Setting it 0.3 s back means the next chat line is allowed
            // 0.3 s later, and the next notice 1.2 s later.
            if (Time.unscaledTime - c.chatT < 1.5f) return;
            c.chatT = Time.unscaledTime - 0.3f;
            Claim cl = claims.At(x, z);
            string who = cl != null ? cl.owner : "?";
            c.Send(Pack(Msg.Chat, w => { w.Write("Serveur"); w.Write(Loc.F("Zone protégée par {0}.", who)); }));
        }

        /// <summary>Vrai si le joueur local ne peut pas poser/casser ici.</summary>
        public bool ClaimBlocks(int x, int z)
        {
            // A local pre-check before sending an edit. The host and clients whose board says op
            // are never blocked here; the host checks again with CanEdit.
            if (!Active || claims == null || claims.list.Count == 0) return false;
            if (IsHost || board.isOp) return false;
            return !claims.CanBuild(MyName, false, x, z);
        }

        /// <summary>L'hôte tient les zones de tout le monde : un joueur qui vient d'entrer les reçoit.</summary>
        private void SendClaims(NetConn c) =>
            c.Send(Pack(Msg.Claims, w => claims.Write(w)));

        private void BroadcastClaims()
        {
            // Every change is sent to all ready clients and saved.
            Broadcast(Pack(Msg.Claims, w => claims.Write(w)), null);
            claims.Save();
        }

        /// <summary>L'hôte envoie à chacun l'état du serveur avec ses pouvoirs.</summary>
        private void SendBoards()
        {
            // Builds one player list, then writes it separately for each client, since the op flag
            // differs between them.
            Game g = Game.I;
            var list = new List<BoardPlayer>();
            if (!Game.ServerMode)
                list.Add(new BoardPlayer { id = 0, name = hostName, rank = HostRank, hp = Mathf.RoundToInt(g.player.health), creative = !g.survival });
            foreach (NetConn c in clients)
            {
                if (!c.ready) continue;
                // Client health comes from its last uploaded save, or 20 when there is none.
                int hp = c.save != null ? Mathf.RoundToInt(c.save.health) : 20;
                list.Add(new BoardPlayer { id = c.id, name = c.name, rank = c.rank, hp = hp, creative = cfg.IsCreative(c.name) });
            }
            float up = Time.realtimeSinceStartup - startedAt;
            int mobCount = mobs.mobs.Count;
            /* Un paquet par destinataire : chacun a son propre isOp. */
            Action<BinaryWriter, bool> write = (w, op) =>
            {
                w.Write(cfg.serverName);
                w.Write(cfg.motd);
                w.Write(cfg.maxPlayers);
                w.Write(up);
                w.Write(mobCount);
                w.Write(op);
                // At most 40 players are listed. hp is clamped to 0..255 to fit a byte.
                w.Write((byte)Mathf.Min(40, list.Count));
                for (int i = 0; i < list.Count && i < 40; i++)
                {
                    w.Write(list[i].id);
                    w.Write(list[i].name);
                    w.Write((byte)list[i].rank);
                    w.Write((byte)Mathf.Clamp(list[i].hp, 0, 255));
                    w.Write(list[i].creative);
                }
            };
            foreach (NetConn c in clients)
            {
                if (!c.ready) continue;
                bool op = c.rank == 1 || cfg.IsOp(c.name);
                c.Send(Pack(Msg.Board, w => write(w, op)));
            }
            /* Le serveur se regarde lui aussi, sinon sa tablette reste vide. */
            {
                // The host writes the same bytes with op true and reads them back through
                // ReadBoard, so its own board uses the same code path as clients.
                var ms = new MemoryStream();
                var w = new BinaryWriter(ms);
                write(w, true);
                w.Flush();
                ReadBoard(new BinaryReader(new MemoryStream(ms.ToArray())));
            }
        }

        private void ReadBoard(BinaryReader r)
        {
            // A fresh BoardInfo replaces the old one, so readers never see a half-filled board.
            var b = new BoardInfo();
            b.serverName = r.ReadString();
            b.motd = r.ReadString();
            b.max = r.ReadInt32();
            b.uptime = r.ReadSingle();
            b.mobs = r.ReadInt32();
            b.isOp = r.ReadBoolean();
            int n = r.ReadByte();
            for (int i = 0; i < n; i++)
                b.players.Add(new BoardPlayer { id = r.ReadInt32(), name = r.ReadString(), rank = r.ReadByte(), hp = r.ReadByte(), creative = r.ReadBoolean() });
            board = b;
        }

        /// <summary>Commandes de tous (joueur ou hôte).</summary>
        private string PlayerCommand(string who, NetConn conn, bool op, string cmd, string arg)
        {
            // Returns null when cmd is not one of these, so Command can try the operator commands.
            string opOnly = Loc.T("Commande réservée aux opérateurs.");
            switch (cmd)
            {
                case "help":
                    return "Joueurs : /spawn, /sethome, /home, /back, /tpa <nom>, /tpaccept, /claim [rayon], /unclaim, /trust <nom>, /untrust <nom>, /claims, /claiminfo, /list\nOpérateurs : /say, /kick, /ban, /unban, /op, /deop, /time jour|nuit, /tp <nom>, /bring <nom>, /give <objet> [nombre], /setspawn, /stop";
                case "spawn":
                    return Tp(who, SpawnPos(), Loc.T("Vous voilà au point de départ."));
                case "setspawn":
                    if (!op) return opOnly;
                    if (!PosOf(who, out Vector3 sp)) return Loc.T("Position inconnue.");
                    // The stored spawn is raised by 0.1 above the player's position.
                    cfg.spawn = new[] { sp.x, sp.y + 0.1f, sp.z };
                    cfg.Save();
                    return Loc.T("Point de départ défini ici.");
                case "sethome":
                    if (!PosOf(who, out Vector3 h)) return Loc.T("Position inconnue.");
                    // Keyed by the name exactly as given, and saved to homes.json at once.
                    homes[who] = h;
                    SaveHomes();
                    return Loc.T("Maison enregistrée ici. /home pour y revenir.");
                case "home":
                    if (!homes.TryGetValue(who, out Vector3 home)) return Loc.T("Pas de maison : utilisez /sethome.");
                    return Tp(who, home, Loc.T("Vous voilà chez vous."));
                case "back":
                    if (!backs.TryGetValue(who.ToLowerInvariant(), out Vector3 back)) return Loc.T("Rien à retrouver.");
                    return Tp(who, back, Loc.T("Retour à votre position précédente."));
                case "tpa":
                {
                    // Keyed by the target's canonical name, so a newer request to the same target
                    // replaces the older one.
                    string t = CanonName(arg);
                    if (t == null) return Loc.T("Joueur introuvable.");
                    if (string.Equals(t, who, StringComparison.OrdinalIgnoreCase)) return Loc.T("C'est vous !");
                    tpaPending[t] = who;
                    Tell(t, Loc.F("{0} veut se téléporter vers vous : /tpaccept pour accepter.", who));
                    return Loc.F("Demande envoyée à {0}.", t);
                }
                case "tpaccept":
                {
                    // The request is removed before checks, so a failed accept does not leave it
                    // pending.
                    if (!tpaPending.TryGetValue(who, out string from)) return Loc.T("Aucune demande en attente.");
                    tpaPending.Remove(who);
                    if (!PosOf(who, out Vector3 to) || CanonName(from) == null) return Loc.T("Joueur introuvable.");
                    Tp(from, to, "");
                    Tell(from, Loc.F("{0} a accepté : vous voilà près de lui.", who));
                    return Loc.F("{0} vous rejoint.", from);
                }
                case "tp":
                {
                    if (!op) return opOnly;
                    if (CanonName(arg) == null || !PosOf(arg, out Vector3 to)) return Loc.T("Joueur introuvable.");
                    // The op teleports to the target. Its old place is kept for /back.
                    return Tp(who, to, Loc.F("Téléporté près de {0}.", arg));
                }
                case "bring":
                {
                    if (!op) return opOnly;
                    string t = CanonName(arg);
                    if (t == null || !PosOf(who, out Vector3 here)) return Loc.T("Joueur introuvable.");
                    Tp(t, here, "");
                    return Loc.F("{0} amené ici.", t);
                }
                case "give":
                {
                    if (!op) return opOnly;
                    var parts = new List<string>(arg.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries));
                    int n = 1;
                    // A trailing number is the count only when more than one word is present.
                    // Example: "iron 5" gives n = 5 and name "iron", while "5" alone is used as
                    // the name.
                    if (parts.Count > 1 && int.TryParse(parts[parts.Count - 1], out n)) parts.RemoveAt(parts.Count - 1);
                    else n = 1;
                    ItemId id = ParseItem(string.Join(" ", parts.ToArray()));
                    if (id == ItemId.None) return Loc.T("Objet inconnu.");
                    ItemInfo info = Items.Info(id);
                    // The count is clamped to 1..maxStack of that item.
                    n = Mathf.Clamp(n, 1, info.maxStack);
                    GiveTo(who, id, n);
                    return Loc.F("{0} × {1} donné(s).", n, info.name);
                }
                case "gamemode":
                {
                    if (!op) return opOnly;
                    string[] a = arg.Split(new[] { ' ' }, 2, StringSplitOptions.RemoveEmptyEntries);
                    if (a.Length == 0) return "Usage : /gamemode creatif|survie [joueur]";
                    string m = a[0].ToLowerInvariant();
                    // Anything starting with "c", or "1", means creative. Otherwise survival.
                    // Without a player name, the command applies to the caller.
                    bool cre = m.StartsWith("c") || m == "1";
                    string t = a.Length > 1 ? CanonName(a[1]) : CanonName(who);
                    if (t == null) return Loc.T("Joueur introuvable.");
                    cfg.SetCreative(t, cre);
                    if (HostPlays(t)) Game.I.NetSetCreative(cre);
                    else { NetConn c = FindClient(t); if (c != null) c.Send(Pack(Msg.Mode, w => w.Write(cre))); }
                    return Loc.F(cre ? "{0} est en mode créatif." : "{0} est en mode survie.", t);
                }
                case "claim":
                {
                    if (!PosOf(who, out Vector3 here)) return Loc.T("Position inconnue.");
                    string[] a = arg.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                    int rayon = 12;
                    // Default radius 12, clamped to 3..cfg.maxClaimRadius. The square side is 2 ×
                    // radius + 1; example: 12 gives 25 × 25.
                    if (a.Length > 0 && !int.TryParse(a[0], out rayon)) rayon = 12;
                    rayon = Mathf.Clamp(rayon, 3, cfg.maxClaimRadius);
                    int cx = Mathf.FloorToInt(here.x), cz = Mathf.FloorToInt(here.z);
                    /* Coordonnées de la case : on peut protéger ailleurs que
                       sous ses pieds (bâtir autour d'une ferme existante). */
                    if (a.Length >= 3 && int.TryParse(a[1], out int ix) && int.TryParse(a[2], out int iz))
                    {
                        // Non-ops may claim around given coordinates only within 200 blocks of
                        // where they stand.
                        if (!op && new Vector2(ix - here.x, iz - here.z).magnitude > 200f)
                            return Loc.T("Trop loin : 200 blocs au plus.");
                        cx = ix; cz = iz;
                    }
                    // Ops get a limit of 999 claims. Others use cfg.claimLimit. A null result
                    // carries a reason.
                    Claim made = claims.Create(who, cx, cz, rayon, op ? 999 : cfg.claimLimit, out string erreur);
                    if (made == null) return Loc.T(erreur);
                    BroadcastClaims();
                    return Loc.F("Zone protégée créée : {0} × {0} blocs autour de vous. /trust <nom> pour inviter quelqu'un.", 2 * rayon + 1);
                }
                case "unclaim":
                {
                    if (!PosOf(who, out Vector3 here)) return Loc.T("Position inconnue.");
                    int cx = Mathf.FloorToInt(here.x), cz = Mathf.FloorToInt(here.z);
                    string[] a = arg.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                    // Optional coordinates pick the zone. Otherwise the block under the player is
                    // used.
                    if (a.Length >= 2 && int.TryParse(a[0], out int ix) && int.TryParse(a[1], out int iz)) { cx = ix; cz = iz; }
                    Claim cl = claims.At(cx, cz);
                    if (cl == null) return Loc.T("Vous n'êtes dans aucune zone protégée.");
                    if (!op && !string.Equals(cl.owner, who, StringComparison.OrdinalIgnoreCase)) return Loc.F("Cette zone appartient à {0}.", cl.owner);
                    claims.Remove(cl);
                    BroadcastClaims();
                    return Loc.T("Zone protégée supprimée.");
                }
                case "trust":
                case "untrust":
                {
                    if (!PosOf(who, out Vector3 here) || arg.Length == 0) return Loc.T("Usage : /trust <nom>");
                    Claim cl = claims.At(Mathf.FloorToInt(here.x), Mathf.FloorToInt(here.z));
                    if (cl == null) return Loc.T("Vous n'êtes dans aucune zone protégée.");
                    if (!op && !string.Equals(cl.owner, who, StringComparison.OrdinalIgnoreCase)) return Loc.F("Cette zone appartient à {0}.", cl.owner);
                    // Any existing entry is removed first, so /trust never lists a name twice and
                    // /untrust removes every copy.
                    cl.trusted.RemoveAll(t => string.Equals(t, arg, StringComparison.OrdinalIgnoreCase));
                    if (cmd == "trust") cl.trusted.Add(arg);
                    BroadcastClaims();
                    return cmd == "trust" ? Loc.F("{0} peut maintenant construire ici.", arg) : Loc.F("{0} ne peut plus construire ici.", arg);
                }
                case "claims":
                {
                    var sb = new StringBuilder();
                    foreach (Claim cl in claims.list)
                        if (string.Equals(cl.owner, who, StringComparison.OrdinalIgnoreCase)) sb.Append(Loc.F("Zone {0} : x {1} à {2}, z {3} à {4}", cl.id, cl.x1, cl.x2, cl.z1, cl.z2)).Append('\n');
                    return sb.Length == 0 ? Loc.T("Vous n'avez aucune zone protégée.") : sb.ToString().TrimEnd('\n');
                }
                case "claiminfo":
                {
                    if (!PosOf(who, out Vector3 here)) return Loc.T("Position inconnue.");
                    Claim cl = claims.At(Mathf.FloorToInt(here.x), Mathf.FloorToInt(here.z));
                    if (cl == null) return Loc.T("Terrain libre.");
                    return Loc.F("Zone de {0}. Invités : {1}", cl.owner, cl.trusted.Count == 0 ? "-" : string.Join(", ", cl.trusted.ToArray()));
                }
            }
            return null;
        }
    }

    /// <summary>
    /// One chat entry. t is the unscaled time when AddChat stored it.
    /// </summary>
    public class ChatLine
    {
        public string who;
        public string text;
        public float t;
    }
}
