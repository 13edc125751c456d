/*
 * Plays the game's opening cutscene over a small village built in the live world. IntroUpdate runs
 * each frame and advances introT. It waits until the chunk under introSite is meshed and the world
 * is idle, then calls BuildIntroSet once. After that, introT drives the time of day, the one-time
 * wolf and zombie spawn, the shot that IntroCamera picks, and the overlays that DrawIntro paints.
 * A key or click sets introSkipping, which fades to black and then calls EndIntro to reset mobs
 * and return to the menu. introT, introReady, introFreeze, introSkipping and introFade are shared
 * between the update, camera and GUI code.
 */
using System;
using UnityEngine;

namespace RalnoLin {

public partial class Game
{
    void BuildIntroSet()
    {
        // y is the first air layer; grass sits at y-1 and every other height below is relative to
        // it.
        int cx = introSite.x, cz = introSite.z, y = introGround;
        // Every block goes through PutQuiet, and the chunks are remeshed in one pass near the end
        // of this method.
        Action<int, int, int, B> P = (x, yy, z, b) => world.PutQuiet(x, yy, z, b, out _);
        // h = 27 makes the cleared square 55 by 55 columns around the site.
        int h = 27;
        for (int dz = -h; dz <= h; dz++)
        for (int dx = -h; dx <= h; dx++)
        {
            int x = cx + dx, z = cz + dz;
            // Clears 17 layers above the ground so terrain or trees cannot block the set or the
            // camera.
            for (int yy = y; yy <= y + 16; yy++) P(x, yy, z, B.Air);
            P(x, y - 1, z, B.Grass);
            for (int d = 2; d <= 7; d++) P(x, y - d, z, B.Dirt);
            // Rand is keyed on the column and seed 91, so the scatter is the same every run. The
            // ranges are [0, 0.070) tall grass, [0.070, 0.082) poppy, [0.082, 0.089) dandelion and
            // [0.089, 0.095) cornflower.
            float r = WorldGen.Rand(x, 0, z, 91);
            if (r < 0.070f) P(x, y, z, B.TallGrass);
            else if (r < 0.095f) P(x, y, z, r < 0.082f ? B.Poppy : r < 0.089f ? B.Dandelion : B.Cornflower);
        }
        for (int dz = -h; dz <= h; dz++)
        for (int dx = -h; dx <= h; dx++)
        {
            // The plaza is a disc of radius √30 ≈ 5.5. Columns with dx²+dz² ≤ 14 (radius about
            // 3.7) get smooth stone, and the rest of the disc gets gravel.
            bool circ = dx * dx + dz * dz <= 30;
            // Two crossing paths, each three blocks wide, reach out to ±22 from the center.
            bool path = (Mathf.Abs(dz) <= 1 && Mathf.Abs(dx) <= h - 5)
                     || (Mathf.Abs(dx) <= 1 && Mathf.Abs(dz) <= h - 5);
            if (!circ && !path) continue;
            P(cx + dx, y - 1, cz + dz, circ && dx * dx + dz * dz <= 14 ? B.SmoothStone : B.Gravel);
            // Removes any flower or tall grass placed on the paving by the first pass.
            P(cx + dx, y, cz + dz, B.Air);
        }
        P(cx, y, cz, B.Torch);
        // The last argument sets which wall gets the door; see IntroHouse.
        IntroHouse(P, cx + 8, cz - 12, 7, 6, B.RoofRed, 3);
        IntroHouse(P, cx - 15, cz + 4, 6, 7, B.RoofSlate, 1);
        IntroHouse(P, cx + 5, cz + 7, 7, 5, B.RoofRed, 2);
        IntroHouse(P, cx - 14, cz - 13, 6, 6, B.RoofSlate, 0);
        // Each lamp post is two leaf blocks topped by a lamp at y+2.
        int[][] lamps = { new[] { 6, 6 }, new[] { -6, 6 }, new[] { 6, -6 }, new[] { -6, -6 }, new[] { 14, 2 }, new[] { -14, -2 }, new[] { 2, 14 }, new[] { -2, -14 } };
        foreach (var L in lamps)
        {
            P(cx + L[0], y, cz + L[1], B.Leaves);
            P(cx + L[0], y + 1, cz + L[1], B.Leaves);
            P(cx + L[0], y + 2, cz + L[1], B.Lamp);
        }
        // Torch posts stand along x+15 every 4 blocks from -12 to 12, which makes 7 posts, and
        // along x+26 every 5 blocks, which makes 5.
        for (int dz = -12; dz <= 12; dz += 4)
        { P(cx + 15, y, cz + dz, B.FenceWood); P(cx + 15, y + 1, cz + dz, B.FenceWood); P(cx + 15, y + 2, cz + dz, B.Torch); }
        for (int dz = -10; dz <= 10; dz += 5)
        { P(cx + 26, y, cz + dz, B.FenceWood); P(cx + 26, y + 1, cz + dz, B.FenceWood); P(cx + 26, y + 2, cz + dz, B.Torch); }
        int[][] trees = { new[] { -22, -4 }, new[] { -21, 14 }, new[] { 20, 18 }, new[] { -8, 22 }, new[] { 11, -22 }, new[] { -20, -20 }, new[] { 21, -14 } };
        foreach (var t in trees)
        {
            int tx = cx + t[0], tz = cz + t[1];
            // The cast truncates, so a Rand value below 0.5 gives a 4-block trunk and a value from
            // 0.5 up to just under 1 gives 5.
            int th = 4 + (int)(WorldGen.Rand(tx, 1, tz, 92) * 2f);
            for (int k = 0; k < th; k++) P(tx, y + k, tz, B.Log);
            for (int k = th - 2; k <= th + 1; k++)
                for (int a = -2; a <= 2; a++)
                    for (int b = -2; b <= 2; b++)
                    {
                        // The two canopy layers below the trunk top are 5×5, and layers th and
                        // th+1 shrink to 3×3.
                        int rr = k >= th ? 1 : 2;
                        if (Mathf.Abs(b) > rr || Mathf.Abs(a) > rr) continue;
                        // Drops the four corners only on layer th-1, the only radius-2 layer that
                        // passes this test, which rounds the crown.
                        if (Mathf.Abs(b) == rr && Mathf.Abs(a) == rr && k >= th - 1 && rr == 2) continue;
                        // Keeps the trunk column free of leaves below the trunk top.
                        if (b == 0 && a == 0 && k < th) continue;
                        P(tx + b, y + k, tz + a, B.Leaves);
                    }
        }
        // Converts block bounds, with a 2-block margin, to chunk indices (>>4, so 16-block
        // chunks). Only chunks that were already meshed are rebuilt so they show the new blocks.
        for (int cz2 = (cz - h - 2) >> 4; cz2 <= (cz + h + 2) >> 4; cz2++)
            for (int cx2 = (cx - h - 2) >> 4; cx2 <= (cx + h + 2) >> 4; cx2++)
            { var ch = world.GetChunk(cx2, cz2); if (ch != null && ch.meshed) Mesher.Build(world, ch); }
        for (int n = 0; n < 7; n++)
        {
            // Villagers start on a spiral. For example, n = 4 gives angle 3.9 rad and radius 4 +
            // 1·3 = 7, and rad cycles through 4, 7 and 10. ang*57 turns the angle into degrees for
            // yaw.
            float ang = n * 0.90f + 0.3f;
            float rad = 4f + (n % 3) * 3f;
            var v = mobs.Create(MobKind.Villager, new Vector3(cx + 0.5f + Mathf.Cos(ang) * rad, y + 0.02f, cz + 0.5f + Mathf.Sin(ang) * rad), 1 + n % 4);
            v.home = new Vector3(cx + 0.5f, y, cz + 0.5f); v.hasHome = true; v.yaw = ang * 57f;
        }
    }

    // House: hollow box, door toward a side, pitched roof of `roof`, lights, benches.
    void IntroHouse(Action<int, int, int, B> P, int x0, int z0, int w, int d, B roof, int doorSide)
    {
        // Walls are three blocks tall starting at ground level, and the floor is cobble laid at
        // y-1.
        int y = introGround;
        for (int x = 0; x < w; x++)
            for (int z = 0; z < d; z++)
            {
                bool wall = x == 0 || x == w - 1 || z == 0 || z == d - 1;
                for (int k = 0; k < 3; k++)
                {
                    if (wall)
                    {
                        // A glass pane goes in the middle row (k == 1) at the center of each of
                        // the four walls.
                        bool win = k == 1 && ((x == w / 2 && (z == 0 || z == d - 1)) || (z == d / 2 && (x == 0 || x == w - 1)));
                        P(x0 + x, y + k, z0 + z, win ? B.Glass : B.Planks);
                    }
                    else P(x0 + x, y + k, z0 + z, B.Air);
                }
                P(x0 + x, y - 1, z0 + z, B.Cobble);
            }
        // door on the chosen wall
        int dx = doorSide == 3 ? 0 : doorSide == 1 ? w - 1 : w / 2;
        // Door side 3 puts the door at x = 0, 1 at x = w-1, 2 at z = 0 and 0 at z = d-1. The door
        // is centered along the other axis.
        int dz = doorSide == 2 ? 0 : doorSide == 0 ? d - 1 : d / 2;
        P(x0 + dx, y, z0 + dz, Blocks.Door(doorSide, false, false, false));
        // The upper door block is the same call with the third flag set, placed one block above
        // the lower one.
        P(x0 + dx, y + 1, z0 + dz, Blocks.Door(doorSide, false, true, false));
        // pitched roof
        for (int k = 0; k < 3; k++)
            for (int x = -1 + k; x <= w - k; x++)
                for (int z = -1 + k; z <= d - k; z++)
                {
                    if (x < -1 + k || z < -1 + k) continue;
                    if (k >= 2 && !(x > 0 && z > 0 && x < w - 1 && z < d - 1)) continue;
                    // The roof steps inward by one block per layer. For w = 7 the layers span x
                    // -1..7, then 0..6, then 1..5, so the bottom layer overhangs the walls by one
                    // block.
                    P(x0 + x, y + 3 + k, z0 + z, roof);
                }
        // interior
        P(x0 + 1, y, z0 + 1, B.SlabPlanks);
        // Slab benches sit in opposite inner corners, and the lamp hangs at the top interior layer
        // in the middle.
        P(x0 + w - 2, y, z0 + d - 2, B.SlabPlanks);
        P(x0 + w / 2, y + 2, z0 + d / 2, B.Lamp);
    }

    /// <summary>
    /// Sets introZombies first so the check in IntroUpdate spawns this group only once.
    /// </summary>
    void SpawnIntroZombies()
    {
        introZombies = true;
        int cx = introSite.x, cz = introSite.z, y = introGround;
        // A walking pack passing along the east path of the square
        for (int i = 0; i < 6; i++)
        {
            // Zombies are staggered along z. i = 0 lands at cz-8.5 and i = 5 at cz+10.6,
            // alternately nudged 1.1 blocks. x steps 0, 1.4 or 2.8 past cx+22.5.
            float zz = cz + 0.5f + (i - 2.5f) * 3.6f + (i % 2) * 1.1f;
            float xx = cx + 22.5f + (i % 3) * 1.4f;
            var z = mobs.Create(MobKind.Zombie, new Vector3(xx, y + 0.02f, zz), 0);
            // All of them face yaw 270, with wanderYaw matching and wanderT set to 999.
            z.yaw = 270f; z.wanderT = 999f; z.wanderYaw = 270f;
        }
        for (int i = 0; i < 3; i++)
        {
            // Three wolves trail just east of the zombies, spaced 4.6 blocks apart in z.
            var w = mobs.Create(MobKind.Wolf, new Vector3(cx + 23.5f + i * 1.3f, y + 0.02f, cz + 0.5f + (i - 1) * 4.6f), 0);
            w.yaw = 270f; w.wanderT = 999f; w.wanderYaw = 270f;
        }
    }

    // --- camera shots ---

    static float Ramp(float t, float a, float b) { return Mathf.Clamp01((t - a) / (b - a)); }
    /// <summary>
    /// Smoothstep. It eases in and out and gives 0.5 at u = 0.5.
    /// </summary>
    static float Smooth(float u) { u = Mathf.Clamp01(u); return u * u * (3 - 2 * u); }
    /// <summary>
    /// Rises from 0 to 1 over [a0, a1] and falls back to 0 over [b0, b1]. For example, Window(12,
    /// 11.7, 12.5, 17.7, 18.5) = 0.375.
    /// </summary>
    static float Window(float t, float a0, float a1, float b0, float b1)
    {
        return Ramp(t, a0, a1) * (1f - Ramp(t, b0, b1));
    }

    void IntroUpdate()
    {
        // Unscaled time capped at 0.05 s means a long frame stall moves the timeline forward by at
        // most 50 ms.
        float dt = Mathf.Min(Time.unscaledDeltaTime, 0.05f);
        menuViewer.position = new Vector3(introSite.x + 0.5f, introGround, introSite.z + 0.5f);
        player.pos = menuViewer.position;

        // build everything once the ground around the shot is meshed
        if (!introReady)
        {
            introWait += dt;
            // While the set is not ready the clock still runs, up to 3.2 s, so the logo beat can
            // play during loading.
            introT = Mathf.Min(introT + dt, 3.2f);
            var ch = world.GetChunk(introSite.x >> 4, introSite.z >> 4);
            // The set is built no sooner than 1.5 s in, and only once the center chunk is meshed
            // and the world reports idle.
            if (introWait > 1.5f && world.Idle && ch != null && ch.meshed)
            {
                BuildIntroSet();
                introReady = true;
                // screenshot mode: jump straight to a given beat, frozen
                if (qaIntroAt >= 0f) { introT = qaIntroAt; introFreeze = true; }
                else
                {
                    introT = Mathf.Max(introT, 0f);
                    audio.PlayMusicClip(introClip, 0.85f);
                }
            }
        }
        else if (!introFreeze) introT += dt;

        // Skipping is ignored for the first 1.2 s and while frozen.
        if (!introSkipping && introReady && !introFreeze && introT > 1.2f)
        {
            if (Input.anyKeyDown || Input.GetMouseButtonDown(0))
            {
                introSkipping = true;
                audio.StopMusicClip(0f);
            }
        }
        if (introSkipping)
        {
            // The fade reaches full black after 0.6 s. The early return skips the camera update on
            // the frame that leaves the intro.
            introFade += dt / 0.6f;
            if (introFade >= 1f) { EndIntro(); return; }
        }

        float t = introT;
        // Time of day jumps between ranges at shot boundaries. The last ramp eases over TShotD to
        // 32 s and then holds at 0.74 until the finale.
        if (t < TShotB) time = Mathf.Lerp(0.02f, 0.12f, Ramp(t, 0f, TShotB));
        else if (t < TShotD) time = Mathf.Lerp(0.20f, 0.32f, Ramp(t, TShotB, TShotD));
        else if (t < TFinale) time = Mathf.Lerp(0.43f, 0.74f, Smooth(Ramp(t, TShotD, 32f)));
        else time = 0.78f;

        // The pack appears at 25 s, just before the east-path shot.
        if (introReady && !introZombies && t >= 25f) SpawnIntroZombies();

        IntroCamera(t);
    }

    // Timeline:
    // 0-3.5 fixed wide shot over the village under the logo
    // 3.5-11 descent toward the square
    // 11-19 low push toward the center
    // 19-26 orbit around the center
    // 26-34.5 low shot on the pack coming along the east path
    // 34.5+ crane up and away for the closing titles
    void IntroCamera(float t)
    {
        // Every shot is placed relative to the top-center of the site's middle block.
        Vector3 c = new Vector3(introSite.x + 0.5f, introGround, introSite.z + 0.5f);
        Vector3 pos; Vector3 look;
        float fov = 60f;

        if (!introReady)
        {
            // Until the set is built, the camera holds the opening wide shot.
            pos = c + new Vector3(-46f, 36f, -42f); look = c + Vector3.up * 3f;
        }
        else if (t < TLogoEnd)
        {
            pos = c + new Vector3(-46f, 36f, -42f); look = c + Vector3.up * 3f;
        }
        else if (t < TShotB)
        {
            float p = Smooth(Ramp(t, TLogoEnd, TShotB));
            pos = Vector3.Lerp(c + new Vector3(-46f, 36f, -42f), c + new Vector3(-17f, 9f, -18f), p);
            look = Vector3.Lerp(c + new Vector3(0f, 3f, 0f), c + new Vector3(0, 3f, 0), p);
            fov = Mathf.Lerp(60, 54, p);
        }
        else if (t < TShotC)
        {
            float p = Smooth(Ramp(t, TShotB, TShotC));
            pos = Vector3.Lerp(c + new Vector3(-19f, 2.4f, 0.6f), c + new Vector3(-6f, 2.0f, 0.5f), p);
            look = Vector3.Lerp(c + new Vector3(2, 3, 0.3f), c + new Vector3(0f, 2.4f, 0.1f), p);
            fov = 62;
        }
        else if (t < TShotD)
        {
            float p = Ramp(t, TShotC, TShotD);
            // The orbit sweeps from 163° to 217° at radius 21 and height 11, around the west side
            // of the plaza.
            float ang = Mathf.Lerp(163f, 217f, Smooth(p)) * Mathf.Deg2Rad;
            pos = c + new Vector3(Mathf.Cos(ang) * 21f, 11f, Mathf.Sin(ang) * 21f);
            look = c + new Vector3(0f, 3f, 0f);
            fov = 58;
        }
        else if (t < TFinale)
        {
            float p = Smooth(Ramp(t, TShotD, TFinale));
            // The camera stays low near the center and looks east toward x ≈ 20, where the pack
            // walks.
            pos = Vector3.Lerp(c + new Vector3(3f, 3.4f, -2f), c + new Vector3(8f, 3.0f, -2f), p);
            look = Vector3.Lerp(c + new Vector3(20.5f, 2.0f, -2f), c + new Vector3(19f, 2.2f, 2f), p);
            fov = 64;
        }
        else
        {
            // The crane move completes at 43.5 s and holds after that.
            float p = Smooth(Ramp(t, TFinale, 43.5f));
            pos = Vector3.Lerp(c + new Vector3(12f, 3.2f, -13f), c + new Vector3(-30f, 24f, -34f), p);
            look = c + new Vector3(0, 3f + p * 1f, 0);
            fov = Mathf.Lerp(62, 56, p);
        }
        // A small sine-based drift, at most about 0.12 blocks, is added to every shot.
        pos += new Vector3(Mathf.Sin(t * 0.7f) * 0.12f, Mathf.Sin(t * 0.9f) * 0.08f, Mathf.Cos(t * 0.6f) * 0.10f);
        cam.transform.position = pos;
        cam.transform.rotation = Quaternion.LookRotation((look - pos).normalized, Vector3.up);
        // The field of view moves 20% of the remaining gap per call, which smooths the jumps
        // between shots.
        cam.fieldOfView = Mathf.Lerp(cam.fieldOfView, fov, 0.2f);
    }

    void EndIntro()
    {
        introOn = false;
        introSkipping = false;
        audio.StopMusicClip(0.0f);
        // introSeen is not stored in qa mode, so test runs keep replaying the intro.
        if (!qa) { settings.introSeen = Version; SaveSettings(); }
        mobs.ResetAll();
        // Whether to show news is decided before EnterMenu, and the news panel opens after the
        // menu has been entered.
        bool shownews = !qa && settings.newsSeen != Version;
        EnterMenu();
        if (shownews) OpenNews();
    }

    // --- cutscene captions and titles ---

    void IntroStyles()
    {
        // The styles and logo are created once; iHuge doubles as the already-initialized flag.
        if (iHuge != null) return;
        iHuge = new GUIStyle(Ui.label) { fontSize = 96, alignment = TextAnchor.MiddleLeft, wordWrap = false };
        iBig = new GUIStyle(Ui.label) { fontSize = 34, alignment = TextAnchor.MiddleLeft, wordWrap = false };
        iCap = new GUIStyle(Ui.label) { fontSize = 22, fontStyle = FontStyle.Normal, alignment = TextAnchor.UpperLeft, wordWrap = true };
        iSmall = new GUIStyle(Ui.label) { fontSize = 18, fontStyle = FontStyle.Normal, alignment = TextAnchor.MiddleLeft };
        introLogo = Resources.Load<Texture2D>(Loc.En ? "Branding/logo-en" : "Branding/logo");
    }

    void FitIntroTitle(float sw, float left)
    {
        // Sizing is recomputed only when the screen width changes.
        if (Mathf.Approximately(fitW, sw)) return;
        fitW = sw;
        var c = new GUIContent(Loc.T("LA COLONIE AU TRAVAIL"));
        // Starts at 96 and steps down by 4 until the title fits in sw-left-60, with a floor of 36.
        iHuge.fontSize = 96;
        while (iHuge.fontSize > 36 && iHuge.CalcSize(c).x > sw - left - 60f) iHuge.fontSize -= 4;
    }

    void IntroText(Rect r, string text, GUIStyle s, Color c, float alpha, float rise = 0f)
    {
        if (alpha <= 0.01f) return;
        c.a *= alpha;
        // Text starts rise pixels lower and slides up as alpha grows. For example, alpha 0.5 with
        // rise 20 draws it 10 px low.
        Ui.ShadowedColor(new Rect(r.x, r.y + rise * (1f - alpha), r.width, r.height), text, s, c);
    }

    void DrawIntro(float sw, float sh)
    {
        IntroStyles();
        FitIntroTitle(sw, sw * 0.07f);
        float t = introT;
        var wt = Texture2D.whiteTexture;

        // curtain: opaque at the start and during the logo beat, then lifts
        float curtain = introReady ? 1f - Ramp(t, 2.9f, 4.3f) : 1f;
        if (curtain > 0f)
        {
            GUI.color = new Color(0.010f, 0.012f, 0.020f, curtain);
            GUI.DrawTexture(new Rect(0, 0, sw, sh), wt);
        }

        // 0-3.5: the logo
        float logoAlpha = Window(t, 0.35f, 1.2f, 2.6f, 3.3f) * (introReady ? 1f : Ramp(t, 0.35f, 1.2f));
        if (introLogo != null && logoAlpha > 0f)
        {
            // The logo grows by 4% over the logo beat. Its height uses a 1600×900 aspect ratio.
            float lw = 640f * (1f + 0.04f * Ramp(t, 0f, TLogoEnd));
            float lh = lw * 900f / 1600f;
            GUI.color = new Color(1, 1, 1, logoAlpha);
            GUI.DrawTexture(new Rect((sw - lw) * 0.5f, sh * 0.5f - lh * 0.62f, lw, lh), introLogo, ScaleMode.ScaleToFit, true);
            GUI.color = Color.white;
        }
        var tagStyle = new GUIStyle(iBig) { alignment = TextAnchor.MiddleCenter };
        IntroText(new Rect(0, sh * 0.5f + 150f, sw, 50f), "Une grosse mise à jour arrive", tagStyle, Ui.Gold,
                  Window(t, 1.5f, 2.3f, 2.6f, 3.3f) * (introReady ? 1f : Ramp(t, 1.5f, 2.3f)), 14f);

        if (introReady)
        {
            // Letterbox bars grow to 10.5% of screen height each between 3.1 and 4.3 s.
            float bar = sh * 0.105f * Smooth(Ramp(t, 3.1f, 4.3f));
            GUI.color = Color.black;
            GUI.DrawTexture(new Rect(0, 0, sw, bar), wt);
            GUI.DrawTexture(new Rect(0, sh - bar, sw, bar), wt);
            GUI.color = Color.white;

            float x = sw * 0.07f;
            // Captions sit 170 px above the bottom bar.
            float capY = sh - bar - 170f;

            // 5-10.6: opening titles
            float titleA = Window(t, 5.0f, 5.9f, 9.6f, 10.6f);
            IntroText(new Rect(x, sh * 0.5f - 110f, 700, 40), Loc.F("VERSION {0}", VersionShort), iBig, Ui.Gold, titleA, 20f);
            IntroText(new Rect(x, sh * 0.5f - 60f, sw - x - 10f, 120), "LA COLONIE AU TRAVAIL", iHuge, Color.white,
                      Ramp(t, 5.3f, 6.3f) * (1f - Ramp(t, 9.6f, 10.6f)), 24f);
            IntroText(new Rect(x, sh * 0.5f + 52f, 900, 40), "Huttes, métiers et gardes : la colonie prend vie", iBig, new Color(0.85f, 0.92f, 1f),
                      Ramp(t, 6.6f, 7.5f) * (1f - Ramp(t, 9.6f, 10.6f)), 14f);

            // 11-19 caption: the jobs
            IntroCaption(x, capY, "Des citoyens au travail",
                         "Posez des huttes : bûcheron, fermier, mineur, boulanger, garde. Chacun travaille tout seul et remplit la réserve.",
                         Window(t, 11.7f, 12.5f, 17.7f, 18.5f));

            // 19-26 caption + crafting mock-up
            float capB = Window(t, 19.4f, 20.2f, 25.1f, 25.8f);
            if (capB > 0.01f)
            {
                IntroCaption(x, capY, "Une interface repensée",
                             "Une table de fabrication moderne : onglets, recettes, fiche détaillée, tout se lit d'un coup d'œil.", capB);
                // The mock-up gets time measured from TShotC so its animation starts with the
                // orbit shot.
                DrawIntroCraftMock(new Rect(sw - 600f - sw * 0.06f, sh * 0.5f - 250f, 600f, 500f), t - TShotC, capB);
            }

            // 27-34.5 caption: nights, new threats
            IntroCaption(x, capY, "La nuit, tout change",
                         "Loups des neiges, gardiens de pierre, raids nocturnes : de nouvelles menaces rôdent aux portes de la colonie…",
                         Window(t, 27.2f, 28.0f, 33.2f, 34.0f));

            // 34.5+ : closing titles
            float fin = Ramp(t, TFinale, 35.3f);
            if (fin > 0.01f)
            {
                // The finale dims the area between the bars to at most 38% black.
                GUI.color = new Color(0, 0, 0, 0.38f * fin);
                GUI.DrawTexture(new Rect(0, bar, sw, sh - 2f * bar), wt);
                GUI.color = Color.white;
                IntroText(new Rect(x, sh * 0.5f - 170f, 800, 40), "RalnoLin", iBig, Ui.Dim, Ramp(t, 34.6f, 35.4f), 14f);
                IntroText(new Rect(x, sh * 0.5f - 130f, 800, 40), Loc.F("VERSION {0}", VersionShort), iBig, Ui.Gold, Ramp(t, 34.8f, 35.6f), 14f);
                IntroText(new Rect(x, sh * 0.5f - 85f, sw - x - 10f, 120),
                          "LA COLONIE AU TRAVAIL", iHuge, Color.white, Ramp(t, 35.1f, 36.1f), 26f);
                var bodyB = new GUIStyle(iCap) { fontSize = 26 };
                IntroText(new Rect(x, sh * 0.5f + 40f, Mathf.Min(900f, sw * 0.8f), 120),
                          "Et ce n'est que le début : nourriture, hôtel de ville évolutif, constructeur, toujours plus de métiers et de créatures… Tout cela sera développé en priorité.", bodyB, new Color(0.85f, 0.92f, 1f), Ramp(t, 36.7f, 37.7f), 14f);
                // The prompt pulses between 0.1 and 1.0 opacity.
                float blink = 0.55f + 0.45f * Mathf.Sin(Time.unscaledTime * 3.2f);
                IntroText(new Rect(x, sh * 0.5f + 170f, 900f, 40f),
                          "Appuyez sur une touche pour jouer", iBig, Ui.Accent, Ramp(t, 38.7f, 39.5f) * blink);
            }

            IntroText(new Rect(sw - 340f, sh - bar + 14f, 320f, 26f), "Une touche ou un clic : passer", new GUIStyle(iSmall) { alignment = TextAnchor.MiddleRight, fontSize = 15 },
                      new Color(1, 1, 1, 0.5f), Ramp(t, 4.0f, 5.0f));
        }

        // The skip fade is drawn last so it covers every other layer.
        if (introFade > 0f)
        {
            GUI.color = new Color(0, 0, 0, Mathf.Clamp01(introFade));
            GUI.DrawTexture(new Rect(0, 0, sw, sh), wt);
            GUI.color = Color.white;
        }
    }

    void IntroCaption(float x, float y, string title, string text, float a)
    {
        if (a <= 0.01f) return;
        GUI.color = new Color(1, 1, 1, a);
        // A 700×150 panel with a 5 px gold stripe down its left edge, inset 8 px at the top and
        // bottom.
        GUI.Box(new Rect(x - 22, y - 14, 700, 150), GUIContent.none, Ui.bubble);
        GUI.color = new Color(1f, 0.82f, 0.28f, a);
        GUI.DrawTexture(new Rect(x - 22, y - 14 + 8, 5, 150 - 16), Texture2D.whiteTexture);
        GUI.color = Color.white;
        IntroText(new Rect(x, y - 4, 660, 44), title, iBig, Ui.Gold, a, 12f);
        IntroText(new Rect(x, y + 44, 650, 90), text, iCap, new Color(0.9f, 0.94f, 1f), a, 8f);
    }
}}
