/*
 * Handles startup, the main menu and world entry for the game's single Game behaviour. A static
 * boot hook creates the Game object, and Awake builds the camera, the voxel world, the player and
 * each manager wired to them. Awake then either opens a QA world or enters the menu, where the
 * world renders around a slowly orbiting camera. StartWorld and the QA path both go through
 * BeginWorld, which resets the player and managers, reads saved player metadata, picks a dimension
 * and start position, and leaves the game loading with the player frozen; ReturnToMenu saves and
 * goes back through EnterMenu. The other methods rely on the objects Awake creates; the file also
 * draws the character screen, the startup splash and the rain or snow overlay, and handles
 * resource pack and settings changes.
 */
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace RalnoLin {
    public partial class Game : MonoBehaviour {
        /// <summary>
        /// Lays out a centred 800x520 panel with the preview on the left and a column of rows on
        /// the right. Each click writes the chosen index into the settings, and y moves down by
        /// each row's height.
        /// </summary>
        private void DrawSkin(float sw, float sh)
        {
            Title(sw, sh * 0.05f, "Personnage", false);
            float pw = 800f, ph = 520f;
            // The panel is centred horizontally: with sw = 1920, px = (1920 - 800) / 2 = 560.
            float px = (sw - pw) / 2f, py = sh * 0.2f;
            Ui.Panel(new Rect(px, py, pw, ph));
            GameSettings s = settings;
            Rect preview = new Rect(px + 40f, py + 40f, 230f, 400f);
            // A translucent dark frame, 14 px larger on every side, sits behind the character
            // preview.
            GUI.color = new Color(0f, 0f, 0f, 0.28f);
            GUI.DrawTexture(new Rect(preview.x - 14f, preview.y - 14f, preview.width + 28f, preview.height + 28f), Texture2D.whiteTexture);
            GUI.color = Color.white;
            Skins.DrawPreview(new Rect(preview.x + 25f, preview.y, preview.width - 50f, preview.height), s.SkinPacked);
            // Controls start 320 px into the panel and are pw - 360 = 440 px wide.
            float x = px + 320f, y = py + 24f, w = pw - 360f;
            GUIStyle label = new GUIStyle(Ui.small) { alignment = TextAnchor.MiddleLeft };

            Ui.Shadowed(new Rect(x, y, w, 22f), "Teint", label);
            for (int n = 0; n < Skins.Tones.Length; n++)
                if (Swatch(new Rect(x + n * 40f, y + 26f, 30f, 30f), Skins.Tones[n], s.skinTone == n)) s.skinTone = n;
            y += 70f;

            Ui.Shadowed(new Rect(x, y, w, 22f), "Coiffure", label);
            // Four hairstyle buttons share the row width minus three 6 px gaps: with w = 440, bw =
            // (440 - 18) / 4 = 105.5.
            float bw = (w - 18f) / 4f;
            for (int n = 0; n < 4; n++)
                if (Ui.Button(new Rect(x + n * (bw + 6f), y + 26f, bw, 34f), Skins.StyleNames[n], s.skinStyle == n, 15, false)) s.skinStyle = n;
            y += 74f;

            Ui.Shadowed(new Rect(x, y, w, 22f), "Cheveux", label);
            for (int n = 0; n < Skins.Hair.Length; n++)
                if (Swatch(new Rect(x + n * 40f, y + 26f, 30f, 30f), Skins.Hair[n], s.skinHair == n)) s.skinHair = n;
            y += 70f;

            Ui.Shadowed(new Rect(x, y, w, 22f), "Chemise", label);
            for (int n = 0; n < Skins.Shirts.Length; n++)
                if (Swatch(new Rect(x + n % 6 * 40f, y + 26f + n / 6 * 38f, 30f, 30f), Skins.Shirts[n], s.skinShirt == n)) s.skinShirt = n;
            y += 108f;

            Ui.Shadowed(new Rect(x, y, w, 22f), "Pantalon", label);
            for (int n = 0; n < Skins.Pants.Length; n++)
                if (Swatch(new Rect(x + n * 40f, y + 26f, 30f, 30f), Skins.Pants[n], s.skinPants == n)) s.skinPants = n;

            float by = py + ph + 20f;
            if (Ui.Button(new Rect(sw / 2f - 330f, by, 320f, 50f), "Au hasard", true, 20, false))
            {
                // Random.Range with ints excludes the upper bound, so style draws 0–3 and hair and
                // pants draw 0–7, while tone and shirt use their array lengths.
                s.skinTone = Random.Range(0, Skins.Tones.Length);
                s.skinStyle = Random.Range(0, 4);
                s.skinHair = Random.Range(0, 8);
                s.skinShirt = Random.Range(0, Skins.Shirts.Length);
                s.skinPants = Random.Range(0, 8);
            }
            if (Ui.Button(new Rect(sw / 2f + 10f, by, 320f, 50f), "Terminé", true, 21, false))
                SkinDone();
        }

        /// <summary>
        /// A negative splashT means no splash is showing; zero or more is the seconds elapsed.
        /// </summary>
        public bool SplashOn { get { return splashT >= 0f; } }
        private void StartSplash()
        {
            // There is no splash in QA or server mode. If the texture is missing, the method
            // returns with splashT untouched.
            if (qa || ServerMode) return;
            splashTex = Resources.Load<Texture2D>("Branding/studio");
            if (splashTex == null) return;
            // Point filtering keeps the logo's pixels as sharp squares when it is scaled up.
            splashTex.filterMode = FilterMode.Point;
            // The background colour is sampled from the logo at pixel (2,2) and forced opaque. If
            // GetPixel throws, splashBg keeps its previous value.
            try { splashBg = splashTex.GetPixel(2, 2); splashBg.a = 1f; } catch (System.Exception) { }
            splashT = 0f;
            AudioClip jingle = Resources.Load<AudioClip>("Branding/studio-jingle");
            if (jingle != null)
            {
                // The AudioSource is created once and reused on later splashes.
                if (splashSrc == null) splashSrc = gameObject.AddComponent<AudioSource>();
                splashSrc.clip = jingle;
                // The 0–100 volume setting maps to 0–1 and is then cut to 40%: a volume of 50
                // plays at 0.2.
                splashSrc.volume = Mathf.Clamp01(settings.volume / 100f) * 0.4f;
                splashSrc.spatialBlend = 0f;
                splashSrc.Play();
                // The splash lasts at least 3.4 s, or the jingle's length plus 0.6 s: a 4 s jingle
                // gives 4.6 s. Without a jingle, splashLen keeps whatever value it already has.
                splashLen = Mathf.Max(3.4f, jingle.length + 0.6f);
            }
        }
        private void SplashTick()
        {
            if (splashT < 0f) return;
            // Unscaled time keeps the splash length independent of Time.timeScale.
            splashT += Time.unscaledDeltaTime;
            // The splash ends on timeout, or on a key or click after the first 0.5 s; input in the
            // first half second is ignored.
            if (splashT > splashLen || (splashT > 0.5f && (Input.anyKeyDown || Input.GetMouseButtonDown(0))))
            {
                splashT = -1f;
                if (splashSrc != null) splashSrc.Stop();            // la couleur disparaît — le son tranche
                // Awake sets splashThenIntro so that the intro waits until the splash has
                // finished.
                if (splashThenIntro) { splashThenIntro = false; StartIntro(); }
            }
        }
        private void DrawSplash(float sw, float sh)
        {
            GUI.color = splashBg;
            GUI.DrawTexture(new Rect(0, 0, sw, sh), Texture2D.whiteTexture);
            // Alpha ramps up over the first 0.7 s and down over the last 0.7 s: at splashT = 0.35
            // it is 0.5, and with splashLen = 4.6 it is 0.5 again at 4.25. An early key press ends
            // the splash without the fade-out.
            float fade = Mathf.Clamp01(Mathf.Min(splashT / 0.7f, (splashLen - splashT) / 0.7f));
            // s is the logo height, capped at 72% of the screen height and at the height whose
            // width fits in 72% of the screen width. For a 2:1 logo on 1920x1080, s = min(777.6,
            // 691.2) = 691.2 and w = 1382.4.
            float s = Mathf.Min(sh * 0.72f, sw * 0.72f * splashTex.height / splashTex.width);
            float w = s * splashTex.width / splashTex.height;
            GUI.color = new Color(1f, 1f, 1f, fade);
            GUI.DrawTexture(new Rect((sw - w) / 2f, (sh - s) / 2f - 10f, w, s), splashTex, ScaleMode.ScaleToFit, true);
            GUI.color = Color.white;
        }
        /// <summary>
        /// Returns the fractional part in [0,1), including for negatives: Frac(-0.25) = 0.75.
        /// </summary>
        private static float Frac(float v) { return v - Mathf.Floor(v); }

        /// <summary>
        /// Keeps no particle state: each flake or drop position is recomputed every frame from its
        /// index and Time.time.
        /// </summary>
        private void DrawWeather(float sw, float sh)
        {
            float inten = Weather.Intensity;
            // Draws nothing below intensity 0.03, outside the overworld, when player.headUnder is
            // set, or when Weather.Exposed is false.
            if (inten < 0.03f || CurrentDimension != Dim.Overworld || player.headUnder || !Weather.Exposed) return;

            Texture2D white = Texture2D.whiteTexture;
            float t = Time.time;
            // The dark tint's alpha scales with intensity, reaching 0.07 at full intensity.
            GUI.color = new Color(0.10f, 0.14f, 0.20f, 0.07f * inten);
            GUI.DrawTexture(new Rect(0, 0, sw, sh), white);

            if (Weather.Cold)
            {
                // Snow has three depth layers; nearer layers have fewer, larger, faster and more
                // opaque flakes. Counts scale with intensity: 0.5 gives 35, 25 and 13 flakes.
                for (int layer = 0; layer < 3; layer++)
                {
                    int flakes = Mathf.RoundToInt((layer == 0 ? 70 : layer == 1 ? 50 : 26) * inten);
                    float flakeSize = layer == 0 ? 2f : layer == 1 ? 3f : 5f;
                    float speed = layer == 0 ? 40f : layer == 1 ? 70f : 110f;
                    GUI.color = new Color(1f, 1f, 1f, layer == 0 ? 0.5f : layer == 1 ? 0.7f : 0.9f);
                    for (int i = 0; i < flakes; i++)
                    {
                        // The per-layer offset keeps the layers from reusing the same positions.
                        float seed = i + layer * 211f;
                        // The fractional part of seed times a fixed factor spreads consecutive
                        // indices across the width. The sine adds sideways sway of 10, 18 or 26 px
                        // depending on the layer.
                        float x = (Frac(seed * 0.6180339f + 0.13f) * sw) + Mathf.Sin(t * (0.5f + 0.2f * layer) + seed) * (10f + 8f * layer);
                        // Each flake falls at its layer speed plus up to 30 px/s of its own. The %
                        // sh wraps it back to the top, so the screen never runs out of flakes.
                        float y = (Frac(seed * 0.7548777f) * sh + t * (speed + 30f * Frac(seed * 3.7f))) % sh;
                        GUI.DrawTexture(new Rect(x, y, flakeSize, flakeSize), white);
                    }
                }
                GUI.color = Color.white;
                // Snow replaces rain, so the rain code below is skipped.
                return;
            }
            // Rain is drawn under an 8 degree rotation about the screen centre. The saved matrix
            // is restored at the end so later GUI drawing is not tilted.
            Matrix4x4 savedMatrix = GUI.matrix;
            RotateGui(8f, new Vector2(sw * 0.5f, sh * 0.5f));
            // The drop area is 1.5 times the screen, starting a quarter screen before each edge,
            // so the rotated rain still covers the corners.
            float areaW = sw * 1.5f;
            float origX = -sw * 0.25f;
            float areaH = sh * 1.5f;
            float origY = -sh * 0.25f;
            for (int layer = 0; layer < 3; layer++)
            {
                int drops = Mathf.RoundToInt((layer == 0 ? 120 : layer == 1 ? 80 : 36) * inten);
                float dropSize = layer == 0 ? 1f : layer == 1 ? 1.4f : 2f;
                float dropLen = layer == 0 ? 11f : layer == 1 ? 20f : 34f;
                float speed = layer == 0 ? 560f : layer == 1 ? 820f : 1150f;
                GUI.color = new Color(0.8f, 0.88f, 1f, layer == 0 ? 0.16f : layer == 1 ? 0.26f : 0.36f);
                for (int i = 0; i < drops; i++)
                {
                    float seed = i + layer * 389f;
                    float x = origX + Frac(seed * 0.6180339f + 0.31f) * areaW;
                    // Drop speed varies in 40 px/s steps by i % 5. The fall wraps within areaH and
                    // is then shifted by origY.
                    float y = origY + ((Frac(seed * 0.7548777f) * areaH + t * (speed + (i % 5) * 40f)) % areaH);
                    // Each drop's length varies between 80% and 120% of its layer's base length.
                    GUI.DrawTexture(new Rect(x, y, dropSize, dropLen * (0.8f + 0.4f * Frac(seed * 2.3f))), white);
                }
            }
            GUI.matrix = savedMatrix;
            GUI.color = Color.white;
        }
        public float Sensitivity { get { return settings.sensitivity; } }
        public float Fov { get { return settings.fov; } }
        public Vector3 StartPos { get; private set; }
        public Vector3 SpawnPoint { get; private set; }
        public bool HasBedSpawn { get; private set; }
        public bool Started { get { return started; } }
        public bool Loading { get { return loadingWorld; } }
        public bool Qa { get { return qa; } }
        public float Daylight { get; private set; }
        public float TimeOfDay { get { return time; } }
        public int CurrentDimension { get; private set; }
        public int Difficulty { get; private set; }
        /// <summary>
        /// Difficulty 0 halves damage and hunger, difficulty 2 scales them by 1.5 and 1.3, and any
        /// other value uses 1.
        /// </summary>
        public float DamageMult { get { return Difficulty == 0 ? 0.5f : Difficulty == 2 ? 1.5f : 1f; } }
        public float HungerMult { get { return Difficulty == 0 ? 0.5f : Difficulty == 2 ? 1.3f : 1f; } }
        public bool UiOpen {
            get {
                // A missing player counts as not dead, so this stays safe to call before Awake
                // finishes wiring.
                return paused || chatOpen || adminOpen || invOpen || mapOpen || colonyOpen || sleeping ||
                       (player != null && player.dead);
            }
        }
        public bool QaMine { get; private set; }
        public bool QaStill { get { return qa && qaBench == 0; } }
        /// <summary>
        /// Server mode always reports QaGod; the setter only writes the flag.
        /// </summary>
        public bool QaGod { get { return qaGodFlag || ServerMode; } private set { qaGodFlag = value; } }
        public Vector3 OverworldReturn { get; private set; }
        /// <summary>
        /// Dimension 1 stores its data in an "ether" subfolder of the world root; every other
        /// dimension uses the root.
        /// </summary>
        public string DimDir { get { return CurrentDimension == 1 ? Path.Combine(rootDir, "ether") : rootDir; } }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void Boot()
        {
            if (I != null) return;
            var go = new GameObject("RalnoLin");
            go.AddComponent<Game>();
        }

        void Awake() {
            I = this;
            DontDestroyOnLoad(gameObject);
            Application.runInBackground = true;
            // Arguments must be parsed first, because the QA flags decide whether settings come
            // from disk.
            ParseArgs();
            // QA runs use fresh in-memory settings, with volume 0 and the language from qaLang or
            // "fr", instead of loading from disk.
            settings = qa ? new GameSettings { volume = 0, hints = true, lang = qaLang ?? "fr" } : GameSettings.Load();
            Loc.Set(settings.lang);
            Loc.LogMissing = qa;
            if (!qa && settings.checkUpdates) StartCoroutine(UpdateCheck.Run(Version));
            if (!qa) settings.ApplyDisplay();
            else { QualitySettings.vSyncCount = 1; QualitySettings.antiAliasing = 4; }
            cam = Camera.main;
            // If the scene has no main camera, one is created, tagged MainCamera and given an
            // AudioListener.
            if (cam == null) {
                GameObject cgo = new GameObject("Camera");
                cgo.tag = "MainCamera";
                cam = cgo.AddComponent<Camera>();
                cgo.AddComponent<AudioListener>();
            }
            cam.clearFlags = CameraClearFlags.SolidColor;
            cam.nearClipPlane = 0.05f;
            cam.farClipPlane = 400f;
            cam.fieldOfView = settings.fov;
            DontDestroyOnLoad(cam.gameObject);

            // In the menu the world streams around this transform; BeginWorld switches the viewer
            // to the player.
            menuViewer = new GameObject("MenuViewer").transform;

            GameObject wgo = new GameObject("World");
            world = wgo.AddComponent<VoxelWorld>();
            world.radius = settings.renderDistance;
            world.persist = false;            // pas de contentieux d'écriture ici : rien n'entre sur le disque
            world.saveDir = "";
            // The pack has to be chosen before world.Init and sky.Init, because both receive
            // packLoaded.
            ChoosePack();
            world.Init(MenuSeed, packLoaded);
            world.viewer = menuViewer;        // le monde visible tourne autour du rendu du menu

            GameObject pgo = new GameObject("Player");
            player = pgo.AddComponent<PlayerController>();
            player.world = world;
            player.cam = cam.transform;
            player.camera_ = cam;

            drops = new GameObject("Drops").AddComponent<Drops>();
            drops.world = world; drops.player = player;
            mobs = new GameObject("Mobs").AddComponent<MobManager>();
            mobs.world = world; mobs.player = player;
            vehicles = new GameObject("Vehicles").AddComponent<Vehicles>();
            vehicles.world = world; vehicles.player = player;
            projectiles = new GameObject("Projectiles").AddComponent<Projectiles>();
            projectiles.world = world; projectiles.mobs = mobs;
            InitNet();
            leafFx = new GameObject("FallingLeaves").AddComponent<FallingLeaves>();
            leafFx.world = world;
            colony = new GameObject("Colony").AddComponent<Colony>();
            colony.world = world; colony.player = player;
            invUI = new InventoryUI(this);
            audio = new GameObject("Audio").AddComponent<AudioManager>();
            audio.Init();
            audio.volume = settings.volume / 100f;
            audio.music = !settings.musicOff;
            fx = new GameObject("Fx").AddComponent<BlockFx>();
            fx.world = world; fx.player = player;
            held = new GameObject("Held").AddComponent<HeldView>();
            held.Init(this, player, cam.transform);
            sky = new GameObject("Sky").AddComponent<SkyManager>();
            sky.Init(cam, packLoaded);
            MakeHudTextures();
            // Menu-time stores point at a "none" path under the temporary cache. BeginWorld
            // replaces all three with per-world instances.
            Ach = new Achievements(this, Path.Combine(Application.temporaryCachePath, "none"));
            chests = new ChestStore(Path.Combine(Application.temporaryCachePath, "none"), 1);
            furnaces = new FurnaceStore(Path.Combine(Application.temporaryCachePath, "none"));

            // QA goes straight into a world unless qaMenu is set. Otherwise the menu opens first,
            // followed by a server world, an auto-join, or the splash and intro.
            if (qa && !qaMenu)
                StartQaWorld();
            else {
                if (!qa) WorldSlots.MigrateLegacy();
                EnterMenu();
                if (ServerMode) StartServerWorld();
                else if (JoinTarget != null) AutoJoin();
                else { StartSplash(); bool menuIntro = ShouldPlayIntro || qaIntroAt >= 0f;
                     // When a splash is showing, the intro is deferred through splashThenIntro to
                     // SplashTick; otherwise it starts immediately.
                     if (SplashOn) splashThenIntro = menuIntro; else if (menuIntro) StartIntro(); }
                if (qa) QaMenuScreen();
            }
            ApplyAtmosphere();
        }

        // ---- packs visuels ----
        private void ChoosePack()
        {
            // The requested pack loads only if it is listed. A missing pack or a failed load
            // leaves curPack empty and packLoaded null, which means the default look.
            List<string> avail = ResourcePack.Available();
            string want = qa ? (qaPack ?? "") : (settings.pack ?? "");
            curPack = "";
            packLoaded = null;
            if (want.Length > 0 && avail.Contains(want))
            {
                packLoaded = ResourcePack.Load(want);
                if (packLoaded != null) curPack = want;
            }
        }

        /// <summary>
        /// Steps through the available packs and then back to none: with packs [a, b], none goes to
        /// a, then b, then none. A current pack that has disappeared gives IndexOf -1, so the next
        /// pack is the first one. The choice is applied to the world and sky and saved immediately.
        /// </summary>
        private void CyclePack()
        {
            List<string> avail = ResourcePack.Available();
            int i = curPack.Length == 0 ? -1 : avail.IndexOf(curPack);
            i++;
            string next = i >= avail.Count ? "" : avail[i];
            packLoaded = next.Length > 0 ? ResourcePack.Load(next) : null;
            curPack = packLoaded != null ? next : "";
            settings.pack = curPack;
            world.SetPack(packLoaded);
            sky.SetPack(packLoaded);
            settings.Save();
        }

        public void SaveSettings() {
            if (qa) return;
            // Live audio values are copied back into settings first, so in-game volume changes are
            // saved. QA never writes settings.
            settings.volume = Mathf.RoundToInt(audio.volume * 100f);
            settings.musicOff = !audio.music;
            settings.Save();
        }
        private void ApplySettings() {
            // Clamping comes first, so out-of-range values never reach the world radius or the
            // audio.
            settings.Clamp();
            world.SetRadius(settings.renderDistance);
            if (!qa) settings.ApplyDisplay();
            audio.volume = settings.volume / 100f;
            audio.music = !settings.musicOff;
        }

        // ---- menu ----
        private void EnterMenu() {
            started = false; loadingWorld = false;
            paused = false; invOpen = false; sleeping = false; colonyOpen = false;
            screen = Page.Main; backScreen = Page.Main;
            // Managers are cleared and the player is frozen high above the terrain, so nothing
            // from a previous world lingers or moves in the menu.
            mobs.ResetAll(); drops.Clear(); vehicles.Clear(); projectiles.Clear();
            leafFx.Clear(); colony.Clear();
            player.frozen = true;
            player.dead = false;
            player.headUnder = false;
            player.pos = new Vector3(0, 200, 0);
            CurrentDimension = Dim.Overworld; WorldGen.Dimension = Dim.Overworld;
            // The menu world uses MenuSeed with an empty directory, so nothing is read from or
            // written to a save.
            world.SwitchTo(MenuSeed, "", false);
            world.viewer = menuViewer;
            Village v = VillageGen.Nearest(0, 0, 3);
            // Falls back to FindSpawn when no village is returned.
            menuCenter = v != null ? v.Center : FindSpawn();
            menuViewer.position = menuCenter;
            // A zero height tells MenuCamera to snap to its first target height instead of easing
            // toward it.
            menuCamY = 0;
            time = 0.20f;
            UpdateCursor();
        }

        private void MenuCamera() {
            // The camera orbits at 3.2 degrees per second on a 38-block radius, a full turn taking
            // about 112 s.
            menuAngle += Time.deltaTime * 3.2f;
            float rad = menuAngle * Mathf.Deg2Rad;
            float r = 38f;
            float x = menuCenter.x + Mathf.Cos(rad) * r;
            float z = menuCenter.z + Mathf.Sin(rad) * r;
            float gh = WorldGen.Height(Mathf.FloorToInt(x), Mathf.FloorToInt(z));
            // The target height is at least 16 above the centre and 11 above the terrain directly
            // below the camera.
            float wanted = Mathf.Max(menuCenter.y + 16f, gh + 11f);
            // l'altitude évolue lentement : la vue ne vibre pas quand un nouveau massif
            // entre dans la vignette.
            menuCamY = menuCamY <= 0f ? wanted : Mathf.Lerp(menuCamY, wanted, Time.deltaTime * 1.5f);
            cam.transform.position = new Vector3(x, menuCamY, z);
            cam.transform.LookAt(menuCenter + Vector3.up * 3f);
            cam.fieldOfView = Mathf.Lerp(cam.fieldOfView, 62f, Time.deltaTime * 3f);
            menuViewer.position = menuCenter;   // le monde visible tourne autour du rendu du menu
        }

        // ---- monde ----
        private void StartQaWorld() {
            // The previous QA folder is deleted, so each QA run starts from a newly generated
            // world. Mode 2 is creative and mode 1 is survival.
            string dir = Path.Combine(Application.persistentDataPath, "qa-world");
            if (Directory.Exists(dir)) Directory.Delete(dir, true);
            WorldInfo info = new WorldInfo { id = "qa", name = "QA", seed = 20261006,
                                              mode = qaCreative ? 2 : 1, difficulty = qaDifficulty, gen = 5 };
            BeginWorld(info, dir, true);
        }

        public void StartWorld(WorldInfo info) {
            // A world saved by another game version is backed up before being stamped with the
            // current one. Saving before BeginWorld records lastPlayed.
            if (info.gameVersion != Version) {
                WorldSlots.BackupForUpdate(info);
                info.gameVersion = Version;
            }
            info.lastPlayed = WorldSlots.Now();
            WorldSlots.Save(info);
            BeginWorld(info, WorldSlots.Dir(info.id), false);
        }

        // mp : partie multijoueur (pas de sauvegarde du monde, arrivée serveur)
        private void BeginWorld(WorldInfo info, string dir, bool isQa, bool mp = false) {
            cur = info;
            rootDir = dir;
            // QA and multiplayer sessions never save the world.
            noSave = isQa || mp;
            // Mode 2 is creative; any other mode plays as survival.
            survival = info.mode != 2;
            Difficulty = info.difficulty;
            currentSeed = info.seed;
            mobs.ResetAll(); drops.Clear(); vehicles.Clear(); projectiles.Clear();
            leafFx.Clear(); colony.Clear();
            player.inv.Clear();
            travelMsg = ""; portalGrace = 0f;
            player.health = PlayerController.MaxHealth; player.food = PlayerController.MaxFood; player.air = PlayerController.MaxAir; player.dead = false;
            player.vel = Vector3.zero; player.fly = false; player.slot = 0; player.headUnder = false;
            player.yaw = 0; player.pitch = 0;
            Weather.Reset();
            invOpen = false; mapOpen = false; colonyOpen = false;
            mapDirty = true;
            paused = false; sleeping = false; deathT = 0; autosave = 0; playTimer = 0;
            HasBedSpawn = false;

            // Metadata is read only for normal worlds. A null result means a new world or an
            // unreadable file, and the defaults below apply.
            SaveMeta m = (isQa || mp) ? null : LoadMeta();
            int dim = isQa ? (qaEther ? 1 : 0) : (m != null ? m.dim : 0);
            CurrentDimension = dim; WorldGen.Dimension = dim;
            OverworldReturn = Vector3.zero;
            string dimDir = DimDir;

            // Worlds with gen below 5 are upgraded once. A 150-radius zone around the saved
            // position records the generator that applied there, and the list keeps at most 16
            // zones, dropping the oldest. The world is then stamped gen 5 and saved.
            if (!isQa && !mp && info.gen < 5)
            {
                if (m != null) {
                    // In dimension 1 the zone centres on the saved return coordinates rx/rz
                    // instead of x/z.
                    int zx = Mathf.RoundToInt(dim == 1 ? m.rx : m.x), zz = Mathf.RoundToInt(dim == 1 ? m.rz : m.z);
                    var zl = new List<GenZone>(info.zones ?? new GenZone[0]);
                    zl.Add(new GenZone { x = zx, z = zz, r = 150, gen = WorldGen.GenAt(info.gen, info.zones, zx, zz) });
                    if (zl.Count > 16) zl.RemoveAt(0);
                    info.zones = zl.ToArray();
                }
                info.gen = 5;
                WorldSlots.Save(info);
            }
            WorldGen.Gen = info.gen;
            WorldGen.SetZones(info.zones);
            world.SwitchTo(info.seed, dimDir, !isQa);
            world.viewer = player.transform;
            // Chests are stored per dimension directory. The IsChest predicate checks that a chest
            // block still exists at the coordinates.
            chests = new ChestStore(dimDir, info.seed) { IsChest = (c) => world.GetBlock(c.x, c.y, c.z) == B.Chest };
            furnaces = new FurnaceStore(dimDir);
            Ach = new Achievements(this, dir);
            if (!isQa && !mp)
            {
                mobs.LoadTame(dimDir);
                vehicles.LoadFrom(dimDir);
                colony.LoadFrom(dimDir);
            }
            // New worlds start at time 0.12; saved worlds overwrite it below.
            time = 0.12f;
            if (m != null)
            {
                // loadPos is always the saved x/y/z where the player resumes. StartPos and
                // OverworldReturn come from the rx/ry/rz fields when in dimension 1.
                StartPos = dim == 1 ? new Vector3(m.rx, m.ry, m.rz) : new Vector3(m.x, m.y, m.z);
                OverworldReturn = new Vector3(m.rx, m.ry, m.rz);
                loadPos = new Vector3(m.x, m.y, m.z);
                player.yaw = m.yaw; player.pitch = m.pitch; time = m.time;
                player.slot = Mathf.Clamp(m.slot, 0, 8);
                player.fly = m.fly && !survival;                 // un monde de survie ne revole pas
                // A saved health of 0 or less keeps full health. Food is restored only when the
                // saved mode is nonzero, clamped to 0–20.
                if (m.health > 0) player.health = m.health;
                if (m.mode != 0) player.food = Mathf.Clamp(m.food, 0f, 20f);
                LoadInventory(m);
                if (m.hasSpawn) { HasBedSpawn = true; SpawnPoint = new Vector3(m.sx, m.sy, m.sz); }
            }
            else
            {
                StartPos = dim == 1 ? EtherGen.ArrivalPos : FindSpawn();
                loadPos = StartPos;
            }
            // Multiplayer ignores local positions and starts at the server-given mpStart.
            if (mp) { StartPos = mpStart; loadPos = StartPos; }
            if (!HasBedSpawn) SpawnPoint = StartPos;
            // A zero vector means unset. In dimension 1 the return point falls back to a spawn
            // search; in the overworld it is the start position.
            if (OverworldReturn == Vector3.zero)
                OverworldReturn = dim == 1 ? FindSpawn() : StartPos;
            if (isQa) { ApplyQaStart(); loadPos = StartPos; }
            player.pos = loadPos;
            player.transform.position = loadPos;
            // The world starts in the loading state with the player frozen and started false.
            player.frozen = true;
            started = false;
            loadingWorld = true;
            LoadExplored();
            screen = Page.None;
            cam.fieldOfView = settings.fov;
            UpdateCursor();
        }

        public Vector3 RespawnPos {
            get {
                // Outside the overworld, the bed spawn is used without checking the block.
                if (HasBedSpawn && CurrentDimension != Dim.Overworld) return SpawnPoint;
                if (HasBedSpawn)   // si le lit est encore là
                {
                    // Checks the block half a unit below the spawn and the one under it. A
                    // SpawnPoint y of 65.06 checks y = 64 and y = 63, and returns StartPos if
                    // neither is a bed.
                    int bx = Mathf.FloorToInt(SpawnPoint.x), by = Mathf.FloorToInt(SpawnPoint.y - 0.5f),
                        bz = Mathf.FloorToInt(SpawnPoint.z);
                    if (world.GetBlock(bx, by, bz) == B.Bed || world.GetBlock(bx, by - 1, bz) == B.Bed) return SpawnPoint;
                }
                return StartPos;
            }
        }

        public void ReturnToMenu() {
            SaveExplored();
            // In a network session the game is saved before the connection stops, then saved again
            // by the general save below.
            if (NetManager.Active) { SaveGame(); net.Stop(null); }
            SaveGame();
            if (invOpen) invUI.Close();
            EnterMenu();
        }

        private Vector3 FindSpawn() {
            // Searches a spiral of 600 columns with angle step 2.4 rad and radius 5√a; a = 4 gives
            // angle 9.6 and radius 10. The first column with ground height in [28, 52) wins,
            // centred and placed 1.05 above the ground. If none qualifies, the fixed point (0.5,
            // 86, 0.5) is used.
            for (int a = 0; a < 600; a++)
            {
                float ang = a * 2.4f, rr = 5f * Mathf.Sqrt(a);
                int x = Mathf.RoundToInt(Mathf.Cos(ang) * rr), z = Mathf.RoundToInt(Mathf.Sin(ang) * rr);
                int gh = WorldGen.Height(x, z);
                if (gh >= 28 && gh < 52) return new Vector3(x + 0.5f, gh + 1.05f, z + 0.5f);
            }
            return new Vector3(0.5f, 86f, 0.5f);
        }

        // ---- sauvegarde ----
        private string MetaPath { get { return Path.Combine(rootDir, "player.json"); } }
        private SaveMeta LoadMeta() {
            // A missing file returns null silently; an unreadable file logs a warning and also
            // returns null.
            try { if (File.Exists(MetaPath)) return JsonUtility.FromJson<SaveMeta>(File.ReadAllText(MetaPath)); }
            catch (System.Exception e) { Debug.LogWarning("player.json illisible : " + e.Message); }
            return null;
        }
        private void LoadInventory(SaveMeta m) {
            // Up to 36 slots and 4 armour pieces are restored. Empty ids and ids that Items.Info
            // does not recognise are skipped, and counts and durability are read at the same index
            // as the id.
            if (m.invIds != null)
                for (int i = 0; i < 36 && i < m.invIds.Length; i++)
                    if (m.invIds[i] != 0 && Items.Info((ItemId)m.invIds[i]) != null)
                        player.inv.slots[i] = new ItemStack { id = (ItemId)m.invIds[i], count = m.invCounts[i], dur = m.invDurs[i] };
            if (m.armorIds != null)
                for (int i = 0; i < 4 && i < m.armorIds.Length; i++)
                    if (m.armorIds[i] != 0 && Items.Info((ItemId)m.armorIds[i]) != null)
                        player.inv.armor[i] = new ItemStack { id = (ItemId)m.armorIds[i], count = m.armorCounts[i], dur = m.armorDurs[i] };
        }
    }
}
