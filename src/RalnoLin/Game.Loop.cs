/*
 * Drives each frame of the game: Update clamps the frame time and sends the frame to world-loading
 * completion, to the menu or intro, or to PlayTick, then recomputes daylight. PlayTick reads keys
 * and, unless the simulation is paused, advances time, weather, achievements, exploring and
 * fishing; only the host (anything that is not a network client, single player included) also
 * steps the colony, furnaces, farming, leaf decay and water. Panels share open flags, and each
 * open or close ends in UpdateCursor so the cursor lock follows them. Block-use, place and break
 * hooks keep chests, furnaces, doors and the colony consistent; saving and a self-test coroutine
 * close the loop.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using UnityEngine;

namespace RalnoLin
{
    /// <summary>
    /// Boucle de jeu : menus, chargement, partie (touches, temps, simulation, sommeil, mort, sauvegarde),
    /// et les blocs qu'on utilise d'un clic droit.
    /// </summary>
    public partial class Game : MonoBehaviour
    {
        public GameSettings settings;
        /// <summary>
        /// True is survival, written as mode 1; false is creative, written as mode 2 by ToggleMode
        /// and SaveGame.
        /// </summary>
        public bool survival = true;
        public B[] hotbar = { B.Grass, B.Dirt, B.Stone, B.Cobble, B.Planks, B.Log, B.Glass, B.Torch, B.Brick };
        /// <summary>
        /// SetPaused sets backScreen to Pause, and Escape calls Back when paused on any page other
        /// than Pause.
        /// </summary>
        Page screen = Page.Main, backScreen = Page.Main;
        /// <summary>
        /// time is the fraction of the day in [0, 1): ApplyAtmosphere gives full light at 0.25 and
        /// none at 0.75, so the starting 0.2 is late morning; fps is a smoothed display value.
        /// </summary>
        float time = 0.2f, fps = 60f;
        readonly HashSet<long> explored = new HashSet<long>();
        List<string> hostAddrs = new List<string>();
        string joinPass = "", chatText = "";
        List<WorldInfo> worldList = new List<WorldInfo>();
        string newName = "", newSeed = "";
        int newMode = 1, newDiff = 1;
        string sayWho = "", sayText = "", loadTip;
        string adminCmd = "", adminFilter = "", adminSay = "";
        string travelMsg = "", curPack = "";
        float fitW;
        int mapZoom = 1, mapClaimR = 12;
        bool mapDirty = true;
        readonly List<Village> mapVillages = new List<Village>();
        readonly List<Ruin> mapRuins = new List<Ruin>();
        readonly Color32[] tileAvg = new Color32[256];
        readonly bool[] tileAvgDone = new bool[256];
        float splashT = -1f, splashLen = 3.4f;
        Color splashBg = Color.black;
        int qaDifficulty = 1, qaHouseType = -1, qaHover = -1, qaSlot = -1;
        float qaFood = -1f, qaIntroAt = -1f, qaTime = -1f;
        Mob etherLord;

        /// <summary>
        /// Reads p[i] as a float with the invariant culture, so "1.5" parses on a comma-decimal
        /// system; a missing index or unparsable text gives 0 instead of throwing.
        /// </summary>
        static float F(string[] p, int i)
        {
            float v;
            return i < p.Length && float.TryParse(p[i], NumberStyles.Float, CultureInfo.InvariantCulture, out v) ? v : 0f;
        }

        // ---------------------------------------------------------------- boucle
        void Update()
        {
            // A 2-second stall still advances the simulation by only 0.1 s; fps floors the
            // unscaled delta at 1 ms to avoid dividing by zero and moves 10% toward the new value
            // each frame.
            float dt = Mathf.Min(Time.deltaTime, 0.1f);
            fps = Mathf.Lerp(fps, 1f / Mathf.Max(Time.unscaledDeltaTime, 0.001f), 0.1f);
            if (qa) QaUpdate();
            SplashTick();
            // While loading, nothing else runs until world.Ready; WorldReady sets started, so
            // PlayTick begins on the following frame.
            if (loadingWorld) { if (world.Ready) WorldReady(); }
            else if (!started) { if (introOn) { if (!SplashOn) IntroUpdate(); } else MenuCamera(); }
            else PlayTick(dt);
            // Runs in every state, so Daylight follows time and dimension in menus as well.
            ApplyAtmosphere();
        }

        void WorldReady()
        {
            loadingWorld = false;
            started = true;
            player.frozen = false;
            player.FreeFromBlocks();
            helpTimer = 0f;
            // A non-empty travelMsg marks a dimension change in progress, completed only once the
            // destination world is ready.
            if (travelMsg != "") FinishTravel();
            QaOnReady();
            UpdateCursor();
            // In server mode with no active session, hosting starts here; if it fails, the error
            // is logged and the application quits.
            if (ServerMode && !NetManager.Active && !net.StartHost(out string err)) { Debug.LogWarning(err); Application.Quit(); }
        }

        void PlayTick(float dt)
        {
            // Game keys are ignored while chat is open, but network and admin keys still run.
            if (!chatOpen) PlayKeys();
            NetPlayKeys();
            NetAdminKeys();
            if (mapOpen) MapKeys();
            if (invOpen && !paused) invUI.Tick();
            // deathT counts time since death; OnPlayerDied and Respawn reset it.
            if (player.dead) deathT += dt;
            // portalGrace falls every frame, paused or not, and is not clamped at zero.
            portalGrace -= dt;
            if (!paused) helpTimer += dt;
            if (!SimPaused)
            {
                bool host = !NetManager.IsClient;
                // Only the host advances the clock; the modulo wraps it, so 0.999 plus a step of
                // 0.002 becomes 0.001.
                if (host) time = (time + dt / DayLength) % 1f;
                playTimer += dt;
                Weather.Tick(dt, this);
                Ach.Tick(dt);
                ExploreTick(dt);
                // Fishing runs on clients too, since it only reads the local player and their held
                // rod.
                Fishing.Tick(player);
                if (host)
                {
                    // World simulation stays on the host; furnaces step wherever they are, near
                    // the player or not.
                    colony.Tick(dt);
                    furnaces.StepAll(dt);
                    Farming.Tick(world, dt);
                    LeafDecay.Tick(world, dt);
                    Fluids.Tick(world, dt);
                }
                if (sleeping) SleepTick(dt);
                WatchEtherLord();
                autosave += dt;
                // autosave accumulates simulated time only; SaveGame resets it, and with noSave it
                // keeps growing without saving.
                if (autosave > 120f && !noSave) SaveGame();
            }
        }

        void PlayKeys()
        {
            // While a text field (inventory search or colony name) has focus, E and M must not
            // toggle panels.
            bool typing = invUI.TextFocus || GUI.GetNameOfFocusedControl() == "colonyName";
            // The else-if chain allows one panel action per frame, with Escape taking priority.
            if (Input.GetKeyDown(KeyCode.Escape)) Escape();
            else if (Input.GetKeyDown(KeyCode.E) && !typing && !paused && !player.dead && !sleeping && !mapOpen && !adminOpen)
            {
                // E closes the inventory first, otherwise the colony panel, and only then opens
                // the inventory.
                if (invOpen) CloseInventory();
                else if (colonyOpen) CloseColony();
                else OpenInventory();
            }
            else if (Input.GetKeyDown(KeyCode.M) && !typing && !paused && !player.dead && !sleeping && !invOpen && !colonyOpen && !adminOpen)
                ToggleMap();
            // Restarting helpTimer lets the hints show again from the start.
            if (Input.GetKeyDown(KeyCode.F1)) { settings.hints = !settings.hints; helpTimer = 0f; }
            if (Input.GetKeyDown(KeyCode.F3)) debug = !debug;
        }

        /// <summary>
        /// Closes the topmost panel in the order admin, inventory, map, colony; when paused, the
        /// Pause page unpauses and other pages go Back; otherwise it pauses unless the player is
        /// dead or asleep.
        /// </summary>
        void Escape()
        {
            if (adminOpen) CloseAdmin();
            else if (invOpen) CloseInventory();
            else if (mapOpen) ToggleMap();
            else if (colonyOpen) CloseColony();
            else if (paused) { if (screen == Page.Pause) SetPaused(false); else Back(); }
            else if (!player.dead && !sleeping) SetPaused(true);
        }

        void OpenInventory()
        {
            invUI.OpenInventory();
            invOpen = true;
            // Nearby chests are gathered after the panel opens, both for E and for a crafting
            // table.
            FillPool();
            UpdateCursor();
        }

        // Les coffres à moins de CraftChestRadius blocs servent de réserve à la fabrication.
        void FillPool()
        {
            // Clearing first drops chests from an earlier opening; clients leave the pool empty,
            // so crafting from nearby chests happens only on the host or in single player.
            player.inv.pool.Clear();
            if (NetManager.IsClient) return;
            // The radius is truncated to an int and the box is clipped to world height, then
            // filtered to a sphere: with r = 4, a chest offset by (3, 2, 2) gives 9 + 4 + 4 = 17 >
            // 16 and is left out.
            int r = (int)CraftChestRadius;
            int px = Mathf.FloorToInt(player.pos.x), py = Mathf.FloorToInt(player.pos.y), pz = Mathf.FloorToInt(player.pos.z);
            for (int y = Mathf.Max(0, py - r); y <= Mathf.Min(VoxelWorld.H - 1, py + r); y++)
                for (int z = pz - r; z <= pz + r; z++)
                    for (int x = px - r; x <= px + r; x++)
                        if (world.GetBlock(x, y, z) == B.Chest
                            && (x - px) * (x - px) + (y - py) * (y - py) + (z - pz) * (z - pz) <= r * r)
                            player.inv.pool.Add(chests.Open(new Vector3Int(x, y, z)));
        }

        void CloseInventory()
        {
            invUI.Close();
            invOpen = false;
            player.inv.pool.Clear();
            // Called in every case, whatever panel was open.
            net.ClientCloseContainer();
            // The closing sound plays only when UseBlock opened a chest, at that chest's centre.
            if (chestOpened) { chestOpened = false; audio.Play("chestclose", chestPos + new Vector3(0.5f, 0.5f, 0.5f)); }
            UpdateCursor();
        }

        void SleepTick(float dt)
        {
            float before = sleepT;
            sleepT += dt;
            // Testing the crossing of 1.2 s makes the jump to time 0.02 happen once, halfway
            // through the 2.4-second sleep; sleep itself starts only on a host, since UseBed
            // refuses it on clients.
            if (before < 1.2f && sleepT >= 1.2f) time = 0.02f;
            if (sleepT >= 2.4f)
            {
                sleeping = false;
                Ach.Unlock("bed");
                UpdateCursor();
            }
        }

        // Le Seigneur de l'Éther (boss de style 1) : sa mort ne se voit qu'ici.
        void WatchEtherLord()
        {
            Mob boss = mobs.FindBoss();
            // The reference is kept even when FindBoss later returns null, so the death is still
            // seen.
            if (boss != null && boss.style == 1) etherLord = boss;
            // Clearing the field first makes OnEtherLordKilled fire once per boss.
            if (etherLord != null && etherLord.dead) { etherLord = null; OnEtherLordKilled(); }
        }

        public void SetPaused(bool p)
        {
            paused = p;
            screen = p ? Page.Pause : Page.None;
            // Back from any sub-page of the pause menu returns to the Pause page.
            backScreen = Page.Pause;
            if (p)
            {
                // Pausing closes the inventory and hides the map; unpausing sets the screen to
                // None.
                if (invOpen) CloseInventory();
                if (mapOpen) mapOpen = false;
            }
            UpdateCursor();
        }

        public void UpdateCursor()
        {
            // The cursor is free in menus and whenever a panel is open, and locked during play.
            bool free = !started || UiOpen;
            Cursor.lockState = free ? CursorLockMode.None : CursorLockMode.Locked;
            Cursor.visible = free;
        }

        // Lumière du jour : 1 à midi (0,25), 0 à minuit (0,75) ; l'Éther reste au crépuscule.
        public void ApplyAtmosphere()
        {
            // time 0.25 gives cos 0 = 1, full light; 0.75 gives cos π = -1, dark; 0 and 0.5 give
            // 0.5; dimension 1 stays fixed at 0.45.
            Daylight = CurrentDimension == 1 ? 0.45f : 0.5f + 0.5f * Mathf.Cos(2f * Mathf.PI * (time - 0.25f));
        }

        void ToggleMode()
        {
            survival = !survival;
            if (cur != null) cur.mode = survival ? 1 : 2;
            // Going back to survival also stops flying.
            if (survival) player.fly = false;
            Say("Mode", survival ? "Vous êtes en mode survie." : "Mode créatif.");
        }

        // ---------------------------------------------------------------- vie et mort
        public void OnPlayerDied()
        {
            deathT = 0f;
            if (invOpen) CloseInventory();
            if (colonyOpen) CloseColony();
            mapOpen = false;
            sleeping = false;
            // Death also takes the player off any mount and closes every panel.
            player.Dismount();
            UpdateCursor();
        }

        void Respawn()
        {
            deathT = 0f;
            player.Respawn();
            // Mort dans l'Éther : on revient dans le monde normal.
            if (CurrentDimension == 1) TravelTo(Dim.Overworld, HasBedSpawn ? SpawnPoint : OverworldReturn, "Monde normal", "Vous voilà de retour.");
            // The transform is synced to pos after respawn or travel.
            player.transform.position = player.pos;
            UpdateCursor();
        }

        // ---------------------------------------------------------------- colonie, échanges
        void OpenColony()
        {
            // Closing any hut view first makes the town hall open on the colony page.
            colony.CloseHut();
            colonyOpen = true;
            UpdateCursor();
        }

        void OpenHut(Vector3Int cell)
        {
            colony.SelectHut(cell);
            // If SelectHut opens no hut view, the panel stays closed.
            colonyOpen = colony.HutOpen;
            UpdateCursor();
        }

        public void CloseColony()
        {
            colony.CloseEdit();
            colony.CloseHut();
            colonyOpen = false;
            // Dropping GUI focus ends the "colonyName" typing state tested in PlayKeys.
            GUI.FocusControl(null);
            UpdateCursor();
        }

        // Le métier suit la robe, comme les échanges (Trades.For) : style modulo 4.
        static readonly string[] Professions = { "Fermier", "Forgeron", "Mineur", "Bâtisseur" };

        public void OpenTrade(Mob m)
        {
            // (style % 4 + 4) % 4 keeps the index in 0..3 for negative styles: -1 gives -1, then
            // 3, "Bâtisseur"; 6 gives 2, "Mineur".
            invUI.OpenTrade(Trades.For(m.style), Professions[(m.style % 4 + 4) % 4], "Bonjour, voyageur !");
            invOpen = true;
            Ach.Unlock("talk");
            audio.Play("villager", m.pos);
            UpdateCursor();
        }

        // Un établi ou un four à moins de 4 blocs.
        public bool Near(Station st)
        {
            // No station needed counts as always near.
            if (st == Station.None) return true;
            B want = st == Station.Table ? B.Table : B.Furnace;
            // The scan centres on the cell one block above the feet and keeps only block centres
            // strictly within 4 units of pos + up, so a centre exactly 4 away fails.
            int px = Mathf.FloorToInt(player.pos.x), py = Mathf.FloorToInt(player.pos.y + 1f), pz = Mathf.FloorToInt(player.pos.z);
            for (int y = py - 4; y <= py + 4; y++)
                for (int z = pz - 4; z <= pz + 4; z++)
                    for (int x = px - 4; x <= px + 4; x++)
                        if (world.GetBlock(x, y, z) == want
                            && (new Vector3(x + 0.5f, y + 0.5f, z + 0.5f) - (player.pos + Vector3.up)).sqrMagnitude < 16f) return true;
            return false;
        }

        // ---------------------------------------------------------------- blocs utilisables
        public bool UseBlock(B at, Vector3Int cell)
        {
            Vector3 centre = cell + new Vector3(0.5f, 0.5f, 0.5f);
            switch (at)
            {
                case B.Chest:
                {
                    ItemStack[] arr;
                    // A client gets contents from the server into a fresh 27-slot array; the host
                    // hands the stored array itself to the panel, so edits land directly in the
                    // chest.
                    if (NetManager.IsClient) { arr = new ItemStack[27]; net.ClientOpenChest(cell, arr); }
                    else arr = chests.Open(cell);
                    invUI.OpenChest(arr);
                    // chestOpened and chestPos tell CloseInventory where to play the closing
                    // sound.
                    invOpen = true; chestOpened = true; chestPos = cell;
                    Ach.Unlock("chest");
                    audio.Play("chest", centre);
                    UpdateCursor();
                    return true;
                }
                case B.Furnace:
                {
                    Furnace f;
                    // furnaces.Open creates an empty furnace if needed and returns the stored one,
                    // so what the panel puts in is what StepAll cooks.
                    if (NetManager.IsClient) { f = new Furnace(); net.ClientOpenFurnace(cell, f); }
                    else f = furnaces.Open(cell);
                    invUI.OpenFurnace(f);
                    invOpen = true; furnacePos = cell;
                    UpdateCursor();
                    return true;
                }
                // A table opens the normal inventory; whether table recipes work depends on
                // Near(Station.Table).
                case B.Table:
                    OpenInventory();
                    return true;
                case B.Bed:
                    // The click counts as used even when sleep is refused.
                    UseBed(cell);
                    return true;
                case B.TownHall:
                    // Clients get no colony panel, but the click is still consumed.
                    if (!NetManager.IsClient) OpenColony();
                    return true;
                case B.RuneStone:
                    return TryPortal(cell);
            }
            // Returning false means the block has no use here.
            if (Blocks.IsHut(at)) { if (!NetManager.IsClient) OpenHut(cell); return true; }
            if (Blocks.IsDoor(at)) return ToggleDoor(cell);
            if (Blocks.IsTrap(at))
            {
                bool open = !Blocks.TrapOpen(at);
                // The trapdoor is rebuilt with the same material, top and side, only the open flag
                // flipped.
                world.SetBlock(cell.x, cell.y, cell.z, Blocks.Trap(Blocks.TrapMat(at), Blocks.TrapTop(at), open, Blocks.TrapSide(at)));
                audio.Play(open ? "dooropen" : "doorclose", centre);
                return true;
            }
            return false;
        }

        void UseBed(Vector3Int cell)
        {
            // The spawn is set on every use, one block above the bed's centre.
            HasBedSpawn = true;
            SpawnPoint = new Vector3(cell.x + 0.5f, cell.y + 1f, cell.z + 0.5f);
            // Sleep needs Daylight below 0.4, which is time between about 0.532 and 0.968, and a
            // non-client game.
            if (Daylight >= 0.4f || NetManager.IsClient) { Say("", "Point de réapparition défini."); return; }
            // Any living, non-passive mob within 14 blocks (squared distance 196) prevents sleep.
            foreach (Mob m in mobs.mobs)
                if (!m.dead && !m.Passive && (m.pos - player.pos).sqrMagnitude < 14f * 14f)
                { Say("", "Impossible de dormir : des monstres rôdent."); return; }
            sleeping = true;
            sleepT = 0f;
            if (invOpen) CloseInventory();
            UpdateCursor();
        }

        // Ouvre ou ferme les deux moitiés d'une porte (la case donnée peut être l'une ou l'autre).
        public bool ToggleDoor(Vector3Int lower)
        {
            B b = world.GetBlock(lower.x, lower.y, lower.z);
            // Given the upper half, the cell steps down one so both halves are handled from the
            // lower one.
            if (Blocks.IsDoor(b) && Blocks.DoorUpper(b)) { lower.y--; b = world.GetBlock(lower.x, lower.y, lower.z); }
            if (!Blocks.IsDoor(b)) return false;
            bool open = !Blocks.DoorOpen(b), mirror = Blocks.DoorMirror(b);
            int side = Blocks.DoorSide(b);
            // Both halves keep their side and mirror; the upper one is rewritten only if a door
            // block is still above.
            world.SetBlock(lower.x, lower.y, lower.z, Blocks.Door(side, open, false, mirror));
            if (Blocks.IsDoor(world.GetBlock(lower.x, lower.y + 1, lower.z)))
                world.SetBlock(lower.x, lower.y + 1, lower.z, Blocks.Door(side, open, true, mirror));
            // The sound plays at the seam between the two halves.
            audio.Play(open ? "dooropen" : "doorclose", lower + new Vector3(0.5f, 1f, 0.5f));
            return true;
        }

        public void OnBlockPlaced(B b, Vector3Int cell)
        {
            Ach.OnPlace(b);
            if (b == B.TownHall) colony.Found(cell);
            else if (Blocks.IsHut(b)) colony.OnHutPlaced(b, cell);
            else if (b == B.Bed) colony.MarkBedsDirty();
            else if (b == B.Chest && !NetManager.IsClient) chests.Place(cell);
        }

        // Appelé avant que le bloc ne devienne de l'air.
        public void OnBlockBroken(B b, Vector3Int cell, ItemInfo tool)
        {
            Ach.OnBreak(b, tool);
            // The block still exists here, so its contents can be read by cell; a client-broken
            // container reaches the host through HostContainerBroken.
            if ((b == B.Chest || b == B.Furnace) && !NetManager.IsClient) SpillContainer(b, cell);
            else if (b == B.TownHall) colony.OnHallBroken(cell);
            else if (Blocks.IsHut(b)) colony.OnHutBroken(cell);
            else if (b == B.Bed) colony.MarkBedsDirty();
            else if (b == B.Log || b == B.EtherLog)
            {
                // Clients forward log breaks so leaf decay runs on the host.
                if (NetManager.IsClient) net.SendLogBroken(b, cell);
                else LeafDecay.OnLogBroken(b, cell);
            }
            else if (b == B.RuneStone) Portals.Collapse(world, cell);
            else if (Blocks.IsDoor(b))
            {
                // The other half is one cell below an upper half and one above a lower half.
                int oy = Blocks.DoorUpper(b) ? -1 : 1;
                if (Blocks.IsDoor(world.GetBlock(cell.x, cell.y + oy, cell.z))) world.SetBlock(cell.x, cell.y + oy, cell.z, B.Air);
            }
        }

        // L'hôte : un client a cassé un coffre ou un four.
        public void HostContainerBroken(B old, Vector3Int cell) { SpillContainer(old, cell); }

        void SpillContainer(B b, Vector3Int cell)
        {
            // Items fly from the cell centre, 2.5 upward with a random sideways push.
            Vector3 at = cell + new Vector3(0.5f, 0.5f, 0.5f);
            if (b == B.Chest)
            {
                ItemStack[] arr = chests.Open(cell);
                for (int i = 0; i < arr.Length; i++)
                    if (!arr[i].Empty) { drops.Spawn(arr[i], at, new Vector3(UnityEngine.Random.Range(-1f, 1f), 2.5f, UnityEngine.Random.Range(-1f, 1f))); arr[i] = default; }
            }
            else if (b == B.Furnace)
            {
                Furnace f = furnaces.Open(cell);
                foreach (ItemStack st in new[] { f.input, f.fuel, f.output })
                    if (!st.Empty) drops.Spawn(st, at, new Vector3(UnityEngine.Random.Range(-1f, 1f), 2.5f, UnityEngine.Random.Range(-1f, 1f)));
                // The furnace entry stays in the store, but Save skips furnaces that are empty and
                // unlit.
                f.input = f.fuel = f.output = default;
                f.progress = f.burn = f.burnMax = 0f;
            }
        }

        // ---------------------------------------------------------------- sauvegarde
        public void SaveGame()
        {
            // Nothing is saved before play starts, without a current slot, or with noSave;
            // autosave is reset only past this guard.
            if (!started || cur == null || noSave) return;
            autosave = 0f;
            try
            {
                // An empty slot is written with id 0; there are 36 inventory slots and 4 armour
                // slots.
                var m = new SaveMeta
                {
                    seed = currentSeed, x = player.pos.x, y = player.pos.y, z = player.pos.z,
                    yaw = player.yaw, pitch = player.pitch, time = time, slot = player.slot, fly = player.fly,
                    health = player.health, food = player.food, mode = survival ? 1 : 2,
                    hasSpawn = HasBedSpawn, sx = SpawnPoint.x, sy = SpawnPoint.y, sz = SpawnPoint.z,
                    dim = CurrentDimension, rx = OverworldReturn.x, ry = OverworldReturn.y, rz = OverworldReturn.z,
                    invIds = new int[36], invCounts = new int[36], invDurs = new int[36],
                    armorIds = new int[4], armorCounts = new int[4], armorDurs = new int[4]
                };
                ItemStack[] s = player.inv.slots, a = player.inv.armor;
                for (int i = 0; i < 36; i++) { m.invIds[i] = s[i].Empty ? 0 : (int)s[i].id; m.invCounts[i] = s[i].count; m.invDurs[i] = s[i].dur; }
                for (int i = 0; i < 4; i++) { m.armorIds[i] = a[i].Empty ? 0 : (int)a[i].id; m.armorCounts[i] = a[i].count; m.armorDurs[i] = a[i].dur; }
                // Only player.json is inside the try, so a failure there is logged and the rest of
                // the save still runs.
                Directory.CreateDirectory(rootDir);
                File.WriteAllText(MetaPath, JsonUtility.ToJson(m));
            }
            catch (Exception e) { Debug.LogWarning("player.json non sauvegardé : " + e.Message); }
            Directory.CreateDirectory(DimDir);
            world.SaveAll();
            chests.Save();
            furnaces.Save();
            mobs.SaveTame(DimDir);
            vehicles.SaveTo(DimDir);
            colony.SaveTo(DimDir);
            Ach.Persist();
            SaveExplored();
            // Play time since the last save is added to the slot before WorldSlots.Save writes it.
            cur.playSeconds += playTimer;
            playTimer = 0f;
            cur.lastPlayed = WorldSlots.Now();
            WorldSlots.Save(cur);
        }

        void OnApplicationQuit()
        {
            // Saving comes before net.Stop, while the session is still up.
            SaveGame();
            SaveSettings();
            net.Stop();
        }

        // ---------------------------------------------------------------- contrôles du jeu (--qa-selftest)
        IEnumerator SelfTest()
        {
            int pass = 0, fail = 0;
            // Each check logs PASS or FAIL and bumps a counter; the run continues after a failure.
            void Check(string name, bool ok) { if (ok) pass++; else fail++; Debug.Log("QA TEST " + (ok ? "PASS " : "FAIL ") + name); }

            Check("le monde est chargé autour du joueur", started && world.Ready && world.ChunkCount > 0);
            int px = Mathf.FloorToInt(player.pos.x), py = Mathf.FloorToInt(player.pos.y), pz = Mathf.FloorToInt(player.pos.z);
            // A flying player passes without ground below.
            Check("le joueur se tient sur le sol", Blocks.IsSolid(world.GetBlock(px, py - 1, pz)) || player.fly);

            var drops0 = new List<ItemStack>();
            Items.Drops(B.Stone, null, drops0);
            var drops1 = new List<ItemStack>();
            Items.Drops(B.Stone, Items.Info(ItemId.WoodPick), drops1);
            // Stone drops nothing by hand and exactly one cobble with a wooden pickaxe.
            Check("la pierre ne donne rien à mains nues, du pavé à la pioche",
                drops0.Count == 0 && drops1.Count == 1 && drops1[0].id == ItemId.Cobble);

            Recipe table = null;
            foreach (Recipe r in Items.Recipes) if (r.result == ItemId.Table) table = r;
            var inv = new Inventory();
            inv.Add(ItemId.Planks, 4);
            // && short-circuits, so Craft runs only if CanCraft; all 4 planks must be used up.
            Check("4 planches font un établi", table != null && inv.CanCraft(table) && inv.Craft(table, out _) && inv.Count(ItemId.Table) == 1 && inv.Count(ItemId.Planks) == 0);
            ItemStack ingot = QaSmelt(ItemId.IronOre, 2, 13f);
            Check("le four cuit le minerai de fer en lingots", ingot.id == ItemId.IronIngot && ingot.count == 2);

            // Des blocs posés dans le ciel au-dessus du joueur, puis retirés.
            var c = new Vector3Int(px, Mathf.Min(py + 12, VoxelWorld.H - 4), pz);
            world.SetBlock(c.x, c.y, c.z, B.Table);
            // A table 12 blocks up (lowered if that nears the world top) must be in range only
            // when within 4 blocks vertically.
            bool near = Near(Station.Table) == (c.y - py <= 4);
            world.SetBlock(c.x, c.y, c.z, B.Air);
            var at = new Vector3Int(px + 2, py, pz);
            world.SetBlock(at.x, at.y, at.z, B.Table);
            // A table two blocks to the side at foot level must be in range.
            Check("un établi à moins de 4 blocs est à portée, pas au-delà", near && Near(Station.Table));
            world.SetBlock(at.x, at.y, at.z, B.Air);

            world.SetBlock(c.x, c.y, c.z, B.Chest);
            OnBlockPlaced(B.Chest, c);
            bool opened = UseBlock(B.Chest, c) && invOpen;
            // Writing into the stored array is what the break must spill: one stack of 3 apples
            // collected within 2 units.
            chests.Open(c)[0] = ItemStack.Make(ItemId.Apple, 3);
            CloseInventory();
            OnBlockBroken(B.Chest, c, null);
            world.SetBlock(c.x, c.y, c.z, B.Air);
            var spilled = new List<ItemStack>();
            drops.CollectNear(c + new Vector3(0.5f, 0.5f, 0.5f), 2f, spilled);
            Check("un coffre s'ouvre d'un clic droit et répand son contenu quand on le casse",
                opened && !invOpen && spilled.Count == 1 && spilled[0].id == ItemId.Apple && spilled[0].count == 3);

            // Stone goes under the door's lower half, and is removed again after the door test.
            world.SetBlock(c.x, c.y - 1, c.z, B.Stone);
            world.SetBlock(c.x, c.y, c.z, Blocks.Door(0, false, false));
            world.SetBlock(c.x, c.y + 1, c.z, Blocks.Door(0, false, true));
            // Toggling through the upper cell must open both halves; UseBlock on the lower cell
            // then closes them.
            bool open = ToggleDoor(c + Vector3Int.up) && Blocks.DoorOpen(world.GetBlock(c.x, c.y, c.z)) && Blocks.DoorOpen(world.GetBlock(c.x, c.y + 1, c.z));
            bool shut = UseBlock(world.GetBlock(c.x, c.y, c.z), c) && !Blocks.DoorOpen(world.GetBlock(c.x, c.y + 1, c.z));
            // Breaking the lower half must also clear the upper one.
            OnBlockBroken(world.GetBlock(c.x, c.y, c.z), c, null);
            world.SetBlock(c.x, c.y, c.z, B.Air);
            Check("une porte s'ouvre et se ferme en entier, et disparaît en entier", open && shut && world.GetBlock(c.x, c.y + 1, c.z) == B.Air);
            world.SetBlock(c.x, c.y - 1, c.z, B.Air);

            float keep = time;
            time = 0.25f; ApplyAtmosphere(); bool day = Daylight > 0.9f;
            time = 0.75f; ApplyAtmosphere(); bool night = Daylight < 0.1f;
            // The real time is restored after probing noon and midnight.
            time = keep; ApplyAtmosphere();
            Check("le jour et la nuit suivent l'heure", day && night);

            float h = player.health;
            player.Damage(4f, Vector3.zero, true);
            // The damage check passes in creative or with QaGod; health is then reset to 20.
            Check("les dégâts retirent de la vie en survie", !survival || QaGod || player.health < h);
            player.health = 20f;
            Check("l'encyclopédie se construit", Wiki.EntryCount > 0);

            Debug.Log($"QA TEST RESULT pass={pass} fail={fail}");
            // The half-second wait lets the result line be written before quitting.
            yield return new WaitForSeconds(0.5f);
            Application.Quit();
        }
    }
}
