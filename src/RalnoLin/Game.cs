/*
 * Runs the pre-game intro setup, records which parts of the map the player has explored, and draws
 * every Unity immediate-mode GUI screen for the game. OnGUI is the entry point: it scales the GUI,
 * then before play draws exactly one of splash, loading, intro or menus, and during play stacks
 * the HUD and open panels. DrawHud draws its heart, food, armour and air icons with Bar, using
 * textures that MakeHudTextures builds through Icon, so those textures must exist before the HUD
 * first draws. StartIntro clears the scene and calls PickIntroSite, which sets introGround and
 * introSite for placing the viewer and the player. Say stores a message and its timer, and DrawHud
 * counts that timer down and fades the message.
 */
using UnityEngine;

namespace RalnoLin;

/// <summary>
/// Assemblage : génération du monde, boucle de jeu et rendu des menus.
/// </summary>
public partial class Game : MonoBehaviour
{
    public bool IntroOn => introOn;
    /// <summary>
    /// True only when qa is off and the stored settings.introSeen differs from the current Version.
    /// </summary>
    bool ShouldPlayIntro => !qa && settings.introSeen != Version;

    /// <summary>
    /// Resets all intro flags and timers before anything else, so a restarted intro never inherits
    /// a half-finished fade, skip or freeze.
    /// </summary>
    void StartIntro()
    {
        introOn = true;
        introReady = false;
        introSkipping = false;
        introFreeze = false;
        introZombies = false;
        introT = 0;
        introFade = 0;
        introWait = 0;
        // Mobs, drops, vehicles and colony are emptied before the site is chosen, so the intro
        // scene starts with no leftover entities.
        mobs.ResetAll();
        drops.Clear();
        vehicles.Clear();
        colony.Clear();
        PickIntroSite();
        // The +0.5 puts the point at the centre of the chosen column; introGround is already one
        // block above the surface.
        Vector3 at = new Vector3(introSite.x + 0.5f, introGround, introSite.z + 0.5f);
        menuViewer.position = at;
        player.pos = at;
        player.frozen = true;
        // time is a fraction of the day, shown as time * 24 in the debug overlay, so 0.04 is about
        // 0.96 hours.
        time = 0.04f;
        screen = Page.Main;
        // The music clip is built on the first intro only and reused on later ones.
        if (introClip == null) introClip = IntroMusic.Build();
        UpdateCursor();
    }

    /// <summary>
    /// Searches a spiral of up to 900 points for a site with a moderate height (28–52), a moderate
    /// temperature (0.38–0.58) and level ground; the first point that passes every test wins.
    /// </summary>
    void PickIntroSite()
    {
        int bx = 0, bz = 0, by = 0;
        bool found = false;
        for (int i = 0; i < 900 && !found; i++)
        {
            // Each step turns 2.4 radians and the radius grows as 6·√i + 24, so the points range
            // from 24 blocks out (i = 0) to about 204 blocks (i = 899). For example, i = 1 gives
            // radius 30 and lands on (-22, 20).
            float ang = i * 2.4f;
            float rad = 6 * Mathf.Sqrt(i) + 24;
            int tx = Mathf.RoundToInt(Mathf.Cos(ang) * rad), tz = Mathf.RoundToInt(Mathf.Sin(ang) * rad);
            int h = WorldGen.Height(tx, tz);
            if (h < 28 || h > 52) continue;
            float temp = WorldGen.Temperature(tx, tz);
            if (temp < 0.38f || temp > 0.58f) continue;
            bool flat = true;
            for (int k = 0; k < 8 && flat; k++)
            {
                // Eight samples on a ring 24 blocks from the candidate, spaced about 0.785 radians
                // (an eighth of a turn) apart.
                int sx = tx + Mathf.RoundToInt(Mathf.Cos(k * 0.785f) * 24), sz = tz + Mathf.RoundToInt(Mathf.Sin(k * 0.785f) * 24);
                int sh = WorldGen.Height(sx, sz);
                // The site is rejected if any ring sample differs from the centre by more than 5
                // blocks or lies below height 27.
                if (Mathf.Abs(sh - h) > 5 || sh < 27) flat = false;
            }
            if (flat) { bx = tx; bz = tz; by = h; found = true; }
        }
        if (!found)
        {
            // Fallback when none of the 900 candidates passes: the regular spawn point is used,
            // with its height read again from WorldGen.
            Vector3 sp = FindSpawn();
            bx = Mathf.FloorToInt(sp.x); bz = Mathf.FloorToInt(sp.z); by = WorldGen.Height(bx, bz);
        }
        // introGround is one above the surface height, and introSite stores that same y.
        introGround = by + 1;
        introSite = new Vector3Int(bx, introGround, bz);
    }

    /// <summary>
    /// Every 0.8 seconds, marks a disc of explore keys around the player. Every 45 seconds of
    /// accumulated time, it saves the explored set.
    /// </summary>
    void ExploreTick(float dt)
    {
        exploreT -= dt;
        exploreSaveT += dt;
        if (exploreT <= 0)
        {
            exploreT = 0.8f;
            int bx = Mathf.FloorToInt(player.pos.x), bz = Mathf.FloorToInt(player.pos.z);
            // Offsets run over a grid with 8-block steps, and dx² + dz² ≤ 64 keeps 197 of the 289
            // offsets, a disc 64 blocks in radius.
            for (int dz = -8; dz <= 8; dz++)
                for (int dx = -8; dx <= 8; dx++)
                    if (dx * dx + dz * dz <= 64 && explored.Add(ExploreKey(bx + dx * 8, bz + dz * 8)))
                        exploredDirty = true;
        }

        if (exploreSaveT > 45)
        {
            exploreSaveT = 0;
            SaveExplored();
        }
    }

    /// <summary>
    /// Both strings go through Loc.T, and a new call replaces the current message. The message
    /// lasts 4.5 seconds, and DrawHud fades it out over the last half second.
    /// </summary>
    public void Say(string who, string text)
    {
        sayWho = Loc.T(who);
        sayText = Loc.T(text);
        sayT = 4.5f;
    }

    /// <summary>
    /// Nothing is drawn until both world and player exist.
    /// </summary>
    void OnGUI()
    {
        if (world == null || player == null) return;
        Ui.Init();
        float k = Ui.Scale();
        // Everything is drawn in logical units: with k = 2 on a 1920×1080 screen, sw and sh become
        // 960×540.
        GUI.matrix = Matrix4x4.Scale(new Vector3(k, k, 1));
        float sw = Screen.width / k, sh = Screen.height / k;

        // Before play, only the first matching screen is drawn: splash, then loading, then intro,
        // then menus.
        if (!started)
        {
            if (SplashOn) { DrawSplash(sw, sh); return; }
            if (loadingWorld) { DrawLoading(sw, sh); return; }
            if (introOn) { DrawIntro(sw, sh); return; }
            DrawMenus(sw, sh);
            return;
        }
        // In play, draw order sets stacking, so later calls appear on top. HUD pieces and panels
        // are skipped while paused, the pause menu is drawn over the death screen, and the
        // achievement toast always comes last.
        if (!paused) DrawHud(sw, sh);
        if (!paused) { DrawNameTags(sw, sh); DrawChat(sw, sh); DrawClaimTag(sw, sh); DrawBoard(sw, sh); DrawAdmin(sw, sh); }
        if (invOpen && !paused) invUI.Draw();
        if (mapOpen && !paused) DrawMap(sw, sh);
        // The colony panel shows either the hut view or the main colony view, depending on
        // colony.HutOpen.
        if (colonyOpen && !paused) { if (colony.HutOpen) colony.DrawHut(sw, sh); else colony.Draw(sw, sh); }
        if (player.dead) DrawDeath(sw, sh);
        if (paused) DrawMenus(sw, sh);
        Ach.DrawToast(sw, sh, world.Atlas, Ui.label, Ui.small);
    }

    void DrawLoading(float sw, float sh)
    {
        Ui.DimScreen(sw, sh, 0.55f);
        Ui.Shadowed(new Rect(0, sh * 0.34f, sw, 80), "RalnoLin", Ui.big);
        Ui.Shadowed(new Rect(0, sh * 0.34f + 84, sw, 34), "Génération du monde…", Ui.center);
        // Progress is the chunk count against a fixed 70, clamped to 0–1. For example, 35 chunks
        // fills 198 of the 396 pixels.
        float ratio = Mathf.Clamp01(world.ChunkCount / 70f);
        var tex = Texture2D.whiteTexture;
        GUI.color = new Color(0, 0, 0, 0.6f);
        GUI.DrawTexture(new Rect(sw / 2 - 200, sh * 0.34f + 132, 400, 12), tex);
        GUI.color = Ui.Accent;
        // The accent fill is inset by 2 pixels inside the dark 400×12 track.
        GUI.DrawTexture(new Rect(sw / 2 - 198, sh * 0.34f + 134, 396 * ratio, 8), tex);
        GUI.color = Color.white;
        // A tip is picked when none is set, and again whenever frameCount % 600 equals 1, so it
        // changes about every 600 frames.
        if (loadTip == null || Time.frameCount % 600 == 1) loadTip = Tips[Random.Range(0, Tips.Length)];
        Ui.Shadowed(new Rect(0, sh * 0.34f + 170, sw, 30), Loc.T("Astuce : ") + Loc.T(loadTip), new GUIStyle(Ui.small) { alignment = TextAnchor.MiddleCenter });
    }

    /// <summary>
    /// Builds a pixel-art texture from text rows. '.' is transparent, 'w' takes the highlight
    /// colour, and any other character takes the fill colour. Every row is read with rows[0]'s
    /// width.
    /// </summary>
    static Texture2D Icon(string[] rows, Color fill, Color hi)
    {
        // A 1-pixel border is added on each side, so a 9×8 pattern becomes an 11×10 texture with
        // room for the outline.
        int h = rows.Length, w = rows[0].Length, pad = 1;
        Texture2D t = new Texture2D(w + pad * 2, h + pad * 2, TextureFormat.RGBA32, false);
        t.filterMode = FilterMode.Point;
        t.wrapMode = TextureWrapMode.Clamp;
        var cols = new Color[t.width * t.height];
        // Rows are read with h - 1 - y because the first string is the top row, while texture row
        // 0 is at the bottom.
        System.Func<int, int, bool> cell = (x, y) => x >= 0 && y >= 0 && x < w && y < h && rows[h - 1 - y][x] != '.';
        for (int y = -pad; y < h + pad; y++)
            for (int x = -pad; x < w + pad; x++)
            {
                Color c = Color.clear;
                // An empty pixel that touches a filled cell on any of its four sides becomes a
                // near-black outline pixel.
                if (cell(x, y)) c = rows[h - 1 - y][x] == 'w' ? hi : fill;
                else if (cell(x - 1, y) || cell(x + 1, y) || cell(x, y - 1) || cell(x, y + 1)) c = new Color(0.08f, 0.02f, 0.02f, 0.95f);
                // The index maps padded coordinates (from -pad up to w + pad - 1) onto the flat
                // pixel array, row by row.
                cols[(y + pad) * (w + pad * 2) + (x + pad)] = c;
            }
        t.SetPixels(cols); t.Apply();
        return t;
    }

    /// <summary>
    /// Each full icon has an empty twin with the same shape in darker colours. Bar draws the empty
    /// twin under the full one.
    /// </summary>
    void MakeHudTextures()
    {
        string[] heart = {
            ".rr...rr.", "rwrr.rrrr", "rwrrrrrrr", "rrrrrrrrr", ".rrrrrrr.", "..rrrrr..", "...rrr...", "....r...." };
        string[] thigh = {
            "....rrr..", "...rwrrr.", "...rrrrr.", "...rrrr..", "..rrrr...", ".www.....", "www......", ".w......." };
        string[] bubble = {
            "..rrr..", ".r...r.", "r.....r", "r.....r", "r.....r", ".r...r.", "..rrr.." };
        string[] shield = {
            "rrrrrrrrr", "rwwrrrrrr", "rwrrrrrrr", "rrrrrrrrr", ".rrrrrrr.", "..rrrrr..", "...rrr...", "....r...." };
        heartTex = Icon(heart, new Color(0.9f, 0.1f, 0.12f), new Color(1f, 0.6f, 0.6f));
        heartEmpty = Icon(heart, new Color(0.22f, 0.12f, 0.13f), new Color(0.3f, 0.2f, 0.2f));
        foodTex = Icon(thigh, new Color(0.82f, 0.5f, 0.2f), new Color(0.95f, 0.9f, 0.8f));
        foodEmpty = Icon(thigh, new Color(0.25f, 0.2f, 0.15f), new Color(0.3f, 0.28f, 0.25f));
        bubbleTex = Icon(bubble, new Color(0.55f, 0.8f, 1f), new Color(1f, 1f, 1f));
        shieldTex = Icon(shield, new Color(0.6f, 0.78f, 0.95f), new Color(0.95f, 0.98f, 1f));
        shieldEmpty = Icon(shield, new Color(0.15f, 0.18f, 0.22f), new Color(0.25f, 0.28f, 0.32f));
    }

    /// <summary>
    /// Draws ten 22-pixel icons, 23 pixels apart, where each icon is worth 2 points, so value runs
    /// from 0 to 20. Example: value 7 gives v = 7 - slot·2, so slots 0–2 are full, slot 3 is half
    /// (v = 1), and slots 4–9 are empty.
    /// </summary>
    void Bar(float x, float y, float value, Texture2D full, Texture2D empty, bool rightToLeft)
    {
        for (int k = 0; k < 10; k++)
        {
            // In right-to-left mode, the leftmost icon is slot 9, so the icons fill from the right
            // edge.
            int slot = rightToLeft ? 9 - k : k;
            float sx = x + k * 23;
            // Subtracting 0.001 before Ceil keeps a value a hair above a whole number from showing
            // an extra half icon.
            float v = Mathf.Ceil(value - 0.001f) - slot * 2;
            GUI.color = Color.white;
            GUI.DrawTexture(new Rect(sx, y, 22, 22), empty);
            if (v >= 2) GUI.DrawTexture(new Rect(sx, y, 22, 22), full);
            else if (v >= 1) GUI.DrawTextureWithTexCoords(new Rect(sx, y, 11, 22), full, new Rect(0, 0, 0.5f, 1));
        }
    }

    void DrawHud(float sw, float sh)
    {
        var tex = Texture2D.whiteTexture;
        DrawWeather(sw, sh);
        // The red hurt flash appears only when the screenShake setting is on, and its alpha is at
        // most 0.55.
        if (player.hurtFlash > 0 && settings.screenShake)
        {
            GUI.color = new Color(0.8f, 0.05f, 0.05f, Mathf.Clamp01(player.hurtFlash) * 0.55f);
            GUI.DrawTexture(new Rect(0, 0, sw, sh), tex);
        }
        if (player.inLava)
        {
            GUI.color = new Color(1f, 0.4f, 0.05f, 0.45f);
            GUI.DrawTexture(new Rect(0, 0, sw, sh), tex);
        }
        if (player.portalT > 0.02f)
        {
            // The portal tint ramps up over 1.5 units of portalT, to a maximum alpha of 0.65.
            GUI.color = new Color(0.45f, 0.25f, 0.95f, Mathf.Clamp01(player.portalT / 1.5f) * 0.65f);
            GUI.DrawTexture(new Rect(0, 0, sw, sh), tex);
        }

        if (sleeping)
        {
            // The sleep fade follows a sine arch over 2.4 units of sleepT, and the ×1.6 holds it
            // fully black through the middle. For example, sleepT 0.3 gives alpha about 0.61.
            float f = Mathf.Sin(Mathf.Clamp01(sleepT / 2.4f) * Mathf.PI);
            GUI.color = new Color(0, 0, 0, Mathf.Clamp01(f * 1.6f));
            GUI.DrawTexture(new Rect(0, 0, sw, sh), tex);
            GUI.color = new Color(1, 1, 1, Mathf.Clamp01(f * 1.6f));
            Ui.Shadowed(new Rect(0, sh * 0.45f, sw, 60), "Zzz…", Ui.big);
        }
        GUI.color = player.targetingMob ? new Color(1f, 0.25f, 0.2f, 0.95f) : new Color(1, 1, 1, 0.85f);
        GUI.DrawTexture(new Rect(sw / 2 - 9, sh / 2 - 1, 18, 2), tex);
        GUI.DrawTexture(new Rect(sw / 2 - 1, sh / 2 - 9, 2, 18), tex);
        // The mining bar and bow bar share one rectangle, and the bow bar is drawn second. The bow
        // bar turns gold once the charge reaches 0.2.
        if (survival && player.mineProgress > 0.01f)
            Ui.Bar(new Rect(sw / 2 - 34, sh / 2 + 22, 68, 12), player.mineProgress, new Color(1, 1, 1, 0.92f));
        if (survival && player.BowCharge > 0.01f)
            Ui.Bar(new Rect(sw / 2 - 34, sh / 2 + 22, 68, 12), player.BowCharge, player.BowCharge >= 0.2f ? new Color(1f, 0.82f, 0.3f, 0.95f) : new Color(0.7f, 0.7f, 0.7f, 0.8f));

        // The hint comes from the first case that matches: villager, wolf, guardian, food the
        // targeted mob likes (survival only), then the targeted block. No hint shows while a UI is
        // open.
        string hint = null;
        if (!UiOpen)
        {
            if (player.targetMob != null && player.targetMob.kind == MobKind.Villager)
                hint = player.targetMob.citizen != null
                    ? Loc.F("{0}{1} — humeur {2}/10 — clic droit : parler", player.targetMob.citizen.name, player.targetMob.citizen.job >= 0 ? " (" + Loc.T(Colony.JobNames[player.targetMob.citizen.job]).ToLowerInvariant() + ")" : "", player.targetMob.citizen.mood.ToString("0.#"))
                    : "Clic droit : échanger";
            else if (player.targetMob != null && player.targetMob.kind == MobKind.Wolf)
                hint = !player.targetMob.tame ? (MobManager.WolfFood(player.inv.slots[player.slot].id) ? "Clic droit : donner de la viande pour l'apprivoiser" : "Un loup sauvage : de la viande peut l'apprivoiser")
                    : player.targetMob.sitting ? "Clic droit : le faire se lever" : "Clic droit : lui dire de rester assis";
            else if (player.targetMob != null && player.targetMob.kind == MobKind.Guardian)
                hint = player.targetMob.dormant ? "Une statue de pierre… n'approchez pas trop." : "Gardien des ruines : frappez fort !";
            else if (player.targetMob != null && survival && MobManager.Likes(player.targetMob.kind, player.inv.slots[player.slot].id))
                hint = player.targetMob.baby ? "Clic droit : nourrir (il grandit plus vite)" : "Clic droit : nourrir pour qu'il se reproduise";
            else if (player.HasHit)
            {
                var hitCell = player.HitCell;
                switch (world.GetBlock(hitCell.x, hitCell.y, hitCell.z))
                {
                    case B.Chest: hint = "Clic droit : ouvrir le coffre"; break;
                    case B.Bed: hint = "Clic droit : dormir (la nuit) et définir le point de réapparition"; break;
                    case B.Table: hint = "Clic droit : fabriquer"; break;
                    case B.TownHall: hint = "Clic droit : ouvrir le panneau de la colonie"; break;
                    case B.HutLumber: case B.HutFarmer: case B.HutMiner: case B.HutBaker: case B.HutGuard: hint = "Clic droit : gérer la hutte (travailleur, niveau)"; break;
                    case B.Furnace: hint = "Clic droit : ouvrir le four (cuisson)"; break;
                    case B.RuneStone: hint = survival ? "Pierre runique : clic droit avec un diamant pour ouvrir le portail (cadre de 2 sur 3)" : "Pierre runique : clic droit pour ouvrir le portail"; break;
                    case B.Farmland: hint = "Terre labourée : clic droit avec des graines, une carotte ou une pomme de terre pour planter"; break;
                    default:
                        // Crops show their stage as CropStage + 1 out of 4 until ripe.
                        var bhere = world.GetBlock(hitCell.x, hitCell.y, hitCell.z);
                        if (Blocks.IsCrop(bhere))
                            hint = Blocks.IsRipe(bhere) ? "Mûr : cassez pour récolter" : Loc.F("Pousse… ({0}/4), plus vite près de l'eau", Blocks.CropStage(bhere) + 1);
                        break;
                }
            }
        }
        if (hint != null)
        {
            string txt = Loc.T(hint);
            // The hint box is the text width plus 44, capped at the screen width minus 40.
            float wdt = Mathf.Min(sw - 40, Ui.small.CalcSize(new GUIContent(txt)).x + 44);
            Ui.Box(new Rect((sw - wdt) / 2, sh / 2 + 40, wdt, 32), Ui.bubble);
            Ui.ShadowedColor(new Rect((sw - wdt) / 2, sh / 2 + 40, wdt, 32), txt, new GUIStyle(Ui.small) { alignment = TextAnchor.MiddleCenter }, Color.white);
        }

        float slotW = 58, gap = 6;
        // Nine 58-pixel slots with eight 6-pixel gaps make 570 pixels, centred horizontally, 22
        // pixels above the bottom edge.
        float totalW = 9 * slotW + 8 * gap;
        float sx0 = (sw - totalW) / 2, sy0 = sh - slotW - 22;
        Ui.Box(new Rect(sx0 - 10, sy0 - 10, totalW + 20, slotW + 20), Ui.bubble);
        for (int i = 0; i < 9; i++)
        {
            var r = new Rect(sx0 + i * (slotW + gap), sy0, slotW, slotW);
            bool sel = i == player.slot;
            // The selected slot is drawn 3 pixels larger on every side.
            Ui.Box(sel ? new Rect(r.x - 3, r.y - 3, r.width + 6, r.height + 6) : r, sel ? Ui.slotSel : Ui.slot);
            if (survival)
                InventoryUI.DrawStack(r, player.inv.slots[i], world.Atlas, Ui.label, true, 1f);
            else
            {
                // Creative mode samples one tile of a 16×16 atlas: column tile % 16 and row tile /
                // 16, each 1/16 wide. Grass uses face 0, and every other block uses face 1.
                int tile = Blocks.Tile(hotbar[i], hotbar[i] == B.Grass ? 0 : 1);
                if (hotbar[i] == B.Torch) tile = 66;
                float step = 1f / 16;
                GUI.color = Color.white;
                GUI.DrawTextureWithTexCoords(new Rect(r.x + 5, r.y + 5, r.width - 10, r.height - 10), world.Atlas,
                    new Rect((tile % 16) * step, (tile / 16) * step, step, step));
            }
            var ns = new GUIStyle(Ui.small) { alignment = TextAnchor.UpperLeft, fontSize = 12 };
            Ui.ShadowedColor(new Rect(r.x + 5, r.y + 2, 20, 18), (i + 1).ToString(), ns, sel ? Ui.Gold : new Color(1, 1, 1, 0.55f));
        }
        GUI.color = Color.white;
        // In survival, an empty held slot gives an empty name, which hides the label below.
        string name = survival ? (player.inv.slots[player.slot].Empty ? "" : Items.Info(player.inv.slots[player.slot].id).name)
                               : Blocks.Name(hotbar[player.slot]) + (player.fly ? Loc.T("   (vol)") : "");
        if (survival)
        {
            Bar(sx0, sy0 - 36, player.health, heartTex, heartEmpty, false);
            // The food row's last icon ends at x + 229, so the +1 lines it up with the hotbar's
            // right edge.
            Bar(sx0 + totalW - 230 + 1, sy0 - 36, player.food, foodTex, foodEmpty, true);
            int arm = player.inv.ArmorPoints;
            // The armour row sits above the hearts and appears only when ArmorPoints is above
            // zero.
            if (arm > 0) Bar(sx0, sy0 - 62, arm, shieldTex, shieldEmpty, false);
            if (player.air < 9.9f)
            {
                // Air bubbles appear only below 9.9 and are rounded up, so air 4.2 shows 5 bubbles
                // placed leftward from the right edge, 21 pixels apart.
                int bubbles = Mathf.CeilToInt(player.air);
                for (int b = 0; b < bubbles; b++)
                {
                    GUI.color = Color.white;
                    GUI.DrawTexture(new Rect(sx0 + totalW - (b + 1) * 21, sy0 - 62, 19, 19), bubbleTex);
                }
            }
        }
        if (name.Length > 0)
        {
            float wc = Ui.small.CalcSize(new GUIContent(name)).x + 40;
            // The item label sits higher in survival so it clears the bar rows.
            float wy = sy0 - (survival ? 98 : 44);
            Ui.Box(new Rect((sw - wc) / 2, wy, wc, 30), Ui.bubble);
            Ui.ShadowedColor(new Rect((sw - wc) / 2, wy, wc, 30), name, new GUIStyle(Ui.small) { alignment = TextAnchor.MiddleCenter }, Color.white);
        }

        var boss = mobs.FindBoss();
        if (boss != null)
        {
            float bw = Mathf.Min(560f, sw - 80f), bx = (sw - bw) / 2f;
            Ui.Shadowed(new Rect(0, 12, sw, 28), boss.style == 1 ? "Seigneur de l'Éther" : "Roi Zombie", Ui.center);
            // The bar fill is hp / maxHp. Style 1 selects the other title and a blue fill.
            Ui.Bar(new Rect(bx, 44, bw, 20), boss.hp / boss.maxHp, boss.style == 1 ? new Color(0.35f, 0.8f, 1f) : new Color(0.85f, 0.15f, 0.15f));
        }
        if (colony != null && colony.RaidOn && !UiOpen)
        {
            string txt = Loc.F("⚠ Raid sur la colonie : {0} monstres", colony.RaidersLeft);
            float w = Ui.small.CalcSize(new GUIContent(txt)).x + 44;
            // The raid banner moves below the boss bar when a boss is shown. Its alpha pulses
            // between 0.5 and 1.
            float wy = boss != null ? 76 : 14;
            float pulse = 0.75f + 0.25f * Mathf.Sin(Time.unscaledTime * 5f);
            GUI.color = new Color(1, 1, 1, pulse);
            GUI.Box(new Rect((sw - w) / 2, wy, w, 34), GUIContent.none, Ui.pillBad);
            GUI.color = Color.white;
            Ui.ShadowedColor(new Rect((sw - w) / 2, wy, w, 34), txt, new GUIStyle(Ui.small) { alignment = TextAnchor.MiddleCenter }, Color.white);
        }
        if (sayT > 0f)
        {
            // The timer counts down only on Repaint events, because OnGUI runs for several events
            // per frame and would otherwise drain it too fast. Unscaled time keeps it independent
            // of the game's time scale.
            if (Event.current.type == EventType.Repaint) sayT -= Time.unscaledDeltaTime;
            var ss = new GUIStyle(Ui.label) { alignment = TextAnchor.MiddleCenter, wordWrap = true, fontSize = 20 };
            float bw = Mathf.Min(760f, sw - 80f); var br = new Rect((sw - bw) / 2, sy0 - 175, bw, 62);
            GUI.color = new Color(1, 1, 1, Mathf.Clamp01(sayT * 2f));
            GUI.Box(br, GUIContent.none, Ui.bubble);
            // With a speaker, the text reads "name : « text »"; without one, only the text is
            // shown.
            string full = string.IsNullOrEmpty(sayWho) ? sayText : sayWho + " : « " + sayText + " »";
            Ui.Shadowed(new Rect(br.x + 16, br.y + 2, br.width - 32, br.height - 4), full, ss);
            GUI.color = Color.white;
        }

        // The help box is shown only while hints are enabled and helpTimer is under 30.
        if (settings.hints && helpTimer < 30)
        {
            string text = survival
                ? Loc.T("ZQSD / WASD : bouger     Espace : sauter     Maj : courir     Clic maintenu : miner     Clic gauche : attaquer     Clic droit : poser / manger / utiliser\n") + Loc.T("E : inventaire et fabrication     Molette / 1-9 : objet en main     G : jeter     M : carte     F3 : infos     F1 : masquer l'aide     Échap : menu (wiki, succès, options)\n") + Loc.T("Conseil : récoltez du bois, fabriquez planches et établi (E), posez l'établi à côté de vous pour fabriquer les outils. Posez des torches la nuit. Bonne chance !")
                : Loc.T("ZQSD / WASD : bouger     Espace : sauter (2x = voler)     Maj : courir     Ctrl : descendre en vol\n") + Loc.T("Clic gauche : casser     Clic droit : poser / utiliser     Molette / 1-9 : choisir     B : changer le bloc de l'emplacement     Clic molette : copier le bloc visé     F : voler     F3 : infos     Échap : menu");
            Ui.Box(new Rect(10, 8, sw - 20, 76), Ui.bubble);
            Ui.Shadowed(new Rect(24, 14, sw - 48, 84), text, Ui.small);
        }

        if (debug)
        {
            string info = "RalnoLin " + Version + "   " + fps.ToString("0") + " FPS   " + Loc.T(survival ? "Survie" : "Créatif")
                        + Loc.T("   Graine ") + currentSeed
                        + "\nXYZ " + player.pos.x.ToString("0.0") + " / " + player.pos.y.ToString("0.0") + " / " + player.pos.z.ToString("0.0")
                        + "\nChunks " + world.ChunkCount + Loc.T("   Monstres ") + mobs.mobs.Count + Loc.T("   Heure ") + (time * 24).ToString("0.0");
            // In dimension 1, the overlay reports the nearest citadel; elsewhere, it reports the
            // nearest village and dungeon. The `is { }` pattern passes null when nothing is found.
            if (CurrentDimension == 1)
                info += Loc.T("\nDimension : l'Éther") + NearestInfo("Citadelle", EtherGen.Nearest(player.pos.x, player.pos.z, 3) is { } ct
                    ? new Vector3(ct.cx, ct.floorY, ct.cz) : (Vector3?)null);
            else
            {
                info += NearestInfo("Village", VillageGen.Nearest(player.pos.x, player.pos.z, 3) is { } vl ? vl.Center : (Vector3?)null);
                var d = DungeonGen.Nearest(player.pos.x, player.pos.z, 3);
                info += NearestInfo("Donjon", d != null ? new Vector3(d.cx, d.floorY, d.cz) : (Vector3?)null);
            }
            // The debug text moves down to 108 when the help box occupies the top of the screen.
            Ui.Shadowed(new Rect(16, settings.hints && helpTimer < 30 ? 108 : 12, 900, 100), info, Ui.small);
        }
    }

    /// <summary>
    /// Returns an empty string when there is no target. Otherwise, it returns a new line with the
    /// horizontal distance, one of eight compass labels and the target's x and z.
    /// </summary>
    string NearestInfo(string what, Vector3? target)
    {
        if (!target.HasValue) return "";
        Vector3 v = target.Value;
        float dx = v.x - player.pos.x, dz = v.z - player.pos.z;
        float dist = Mathf.Sqrt(dx * dx + dz * dz);
        string[] dirs = { "E", "NE", "N", "NO", "O", "SO", "S", "SE" };
        // The angle is divided into 45° sectors and rounded: dz = 10, dx = 0 gives π/2, so 2,
        // which is "N".
        int d = Mathf.RoundToInt(Mathf.Atan2(dz, dx) / (Mathf.PI / 4));
        // Wraps negative sectors into 0–7: dx = dz = -10 gives -3, which becomes 5, which is "SO";
        // both π and -π end as 4, which is "O".
        d = ((d % 8) + 8) % 8;
        return "\n" + Loc.F("{0} le plus proche : {1} blocs, direction {2}  (x {3}, z {4})", Loc.T(what), Mathf.RoundToInt(dist), Loc.T(dirs[d]), Mathf.RoundToInt(v.x), Mathf.RoundToInt(v.z));
    }

    void DrawDeath(float sw, float sh)
    {
        var tex = Texture2D.whiteTexture;
        // The red overlay reaches its 0.6 maximum after about 0.67 seconds, when deathT × 1.5
        // reaches 1.
        GUI.color = new Color(0.45f, 0, 0, Mathf.Clamp01(deathT * 1.5f) * 0.6f);
        GUI.DrawTexture(new Rect(0, 0, sw, sh), tex);
        GUI.color = Color.white;
        Ui.Shadowed(new Rect(0, sh * 0.28f, sw, 80), "Vous êtes mort", Ui.big);
        // The respawn and menu buttons appear only after 0.8 seconds.
        if (deathT > 0.8f)
        {
            if (Ui.Button(new Rect((sw - 340) / 2, sh * 0.28f + 110, 340, 50), "Réapparaître", true, 20, false)) Respawn();
            if (Ui.Button(new Rect((sw - 340) / 2, sh * 0.28f + 172, 340, 50), "Menu principal", true, 20, false)) ReturnToMenu();
        }
    }
}
