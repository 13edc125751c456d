/*
 * Draws two screen-space GUI views: an animated, non-interactive crafting panel for the intro, and
 * the full-screen world map with markers and land-claim overlays. The map is painted into a cached
 * texture by BuildMap, which samples each pixel through MapSample (loaded chunk columns, or the
 * world generator's height and temperature where no chunk is loaded) and MapBlockColor (cached
 * average atlas colours), then applies slope shading. DrawMap rebuilds that texture when mapDirty
 * is set, which ToggleMap and MapKeys do, or when the player has drifted from the centre it was
 * built around. It then places markers with the same world-to-pixel mapping the texture uses.
 * DrawMapClaims overlays claims and turns clicks into a block selection.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace RalnoLin
{
    public partial class Game : MonoBehaviour
    {
        /// <summary>
        /// Everything is faded by alpha and sequenced by t: item cards appear one by one from t =
        /// 0.5, the recipe sheet from t = 3, its ingredient rows after that, and the build button
        /// pulses after t = 5.5. Smooth(Ramp(...)) serves throughout as each part's progress
        /// factor. GUI.color goes back to white at the end so later GUI drawing is not tinted.
        /// </summary>
        private void DrawIntroCraftMock(Rect r, float t, float alpha)
        {
            Ui.Init();
            GUI.color = new Color(1f, 1f, 1f, alpha);
            Ui.Panel(r);
            Ui.ShadowedColor(new Rect(r.x + 24f, r.y + 14f, 300f, 34f), "Fabrication", Ui.title, Color.white * new Color(1f, 1f, 1f, alpha));
            // GUI.color is restated before each box so every box takes the current fade, whatever
            // the previous call left in it.
            GUI.color = new Color(1f, 1f, 1f, alpha);
            Rect craftBadge = new Rect(r.xMax - 24f - 190f, r.y + 20f, 190f, 28f);
            Ui.Box(craftBadge, Ui.pillOn);
            Ui.ShadowedColor(craftBadge, "● Établi à portée", new GUIStyle(Ui.small) { alignment = TextAnchor.MiddleCenter, fontSize = 13 }, Ui.Good * new Color(1f, 1f, 1f, alpha));
            string[] cats = { "Tout", "Blocs", "Outils", "Armures", "Repas", "Divers" };
            // Six category pills share the width left after two 24 px margins and five 5 px gaps;
            // for r.width = 600 each pill is (600 - 48 - 25) / 6 ≈ 87.8 px.
            float cw = (r.width - 48f - 5f * 5f) / 6f;
            for (int i = 0; i < cats.Length; i++)
            {
                Rect cr = new Rect(r.x + 24f + i * (cw + 5f), r.y + 62f, cw, 28f);
                GUI.color = new Color(1f, 1f, 1f, alpha);
                Ui.Box(cr, i == 0 ? Ui.pillOn : Ui.pill);
                Ui.ShadowedColor(cr, cats[i], new GUIStyle(Ui.small) { alignment = TextAnchor.MiddleCenter, fontSize = 12 }, new Color(1f, 1f, 1f, alpha));
            }
            ItemId[] items = { ItemId.Planks, ItemId.Stick, ItemId.Table, ItemId.Chest, ItemId.Furnace, ItemId.Torch, ItemId.Door, ItemId.Bed, ItemId.Lamp,
                ItemId.WoodPick, ItemId.StonePick, ItemId.IronSword, ItemId.DiamondPick, ItemId.TownHall, ItemId.Boat };
            // Index 13 in items is ItemId.TownHall; that card switches to the selected style once
            // t > 3, when the sheet describing it starts to show.
            int sheetIdx = 13;
            float cell = 64f, gap = 8f;
            // The five-column grid is 5 × 64 + 4 × 8 = 352 px wide and centred in the padded
            // width; the 15 items fill three rows.
            float gx = r.x + 24f + (r.width - 48f - (5f * cell + 4f * gap)) / 2f, gy = r.y + 102f;
            Texture2D atlas = world.Atlas;
            for (int i = 0; i < items.Length; i++)
            {
                // Each card's window starts 0.1 later than the previous one: card 0 uses 0.5–0.9,
                // card 14 uses 1.9–2.3. Cards with no progress yet are not drawn at all.
                float ci = Smooth(Ramp(t, 0.5f + i * 0.1f, 0.9f + i * 0.1f));
                if (ci <= 0f) continue;
                Rect cellR = new Rect(gx + (i % 5) * (cell + gap), gy + (i / 5) * (cell + gap), cell, cell);
                // The card grows from 0.6 to full size about its cell centre, so it pops in place
                // instead of sliding.
                float s = Mathf.Lerp(0.6f, 1f, ci);
                Rect cr = new Rect(cellR.center.x - cell * s / 2f, cellR.center.y - cell * s / 2f, cell * s, cell * s);
                bool onSheet = i == sheetIdx && t > 3f;
                GUI.color = new Color(1f, 1f, 1f, alpha * ci);
                Ui.Box(cr, onSheet ? Ui.cardSel : Ui.cardOk);
                InventoryUI.DrawStack(cr, ItemStack.Make(items[i]), atlas, null, false, alpha * ci);
            }
            float sheetShow = Smooth(Ramp(t, 3f, 3.8f)) * alpha;
            // The sheet is 196 px tall, pinned 24 px above the panel's bottom edge, and spans the
            // padded width.
            Rect sheet = new Rect(r.x + 24f, r.yMax - 24f - 196f, r.width - 48f, 196f);
            if (sheetShow > 0.01f)
            {
                GUI.color = new Color(1f, 1f, 1f, sheetShow);
                Ui.Box(sheet, Ui.card);
                Rect sheetIconR = new Rect(sheet.x + 14f, sheet.y + 12f, 64f, 64f);
                Ui.Box(sheetIconR, Ui.slotSel);
                InventoryUI.DrawStack(sheetIconR, ItemStack.Make(ItemId.TownHall), atlas, null, false, sheetShow);
                Ui.ShadowedColor(new Rect(sheet.x + 90f, sheet.y + 10f, sheet.width - 100f, 30f), "Hôtel de ville", new GUIStyle(Ui.label) { fontSize = 22 }, new Color(1f, 1f, 1f, sheetShow));
                Ui.ShadowedColor(new Rect(sheet.x + 90f, sheet.y + 40f, 200f, 20f), "Bloc", new GUIStyle(Ui.small) { fontSize = 13 }, new Color(0.62f, 0.7f, 1f, sheetShow));
                string[] parts = { "Planches", "Coffre", "Lit", "Lingot d'or" };
                // Each count is shown as need/need in the good colour, so the mock always presents
                // a recipe that can be completed.
                int[] need = { 8, 1, 1, 2 };
                ItemId[] partIds = { ItemId.Planks, ItemId.Chest, ItemId.Bed, ItemId.GoldIngot };
                for (int p = 0; p < 4; p++)
                {
                    // Rows are staggered by 0.3 and multiplied by sheetShow, so a row is never
                    // more opaque than the sheet behind it.
                    float pc = Smooth(Ramp(t, 3.6f + p * 0.3f, 4.1f + p * 0.3f)) * sheetShow;
                    float colW = (sheet.width - 28f - 8f) / 2f;
                    // p % 2 picks the column and p / 2 the row; p = 3 lands in the right column of
                    // the second row, 118 px below the sheet top.
                    Rect row = new Rect(sheet.x + 14f + (p % 2) * (colW + 8f), sheet.y + 86f + (p / 2) * 32f, colW, 28f);
                    GUI.color = new Color(1f, 1f, 1f, pc);
                    Ui.Box(row, Ui.pill);
                    InventoryUI.DrawStack(new Rect(row.x + 3f, row.y + 1f, 26f, 26f), ItemStack.Make(partIds[p]), atlas, null, false, pc);
                    Ui.ShadowedColor(new Rect(row.x + 34f, row.y, row.width - 80f, row.height), parts[p], new GUIStyle(Ui.small) { alignment = TextAnchor.MiddleLeft, fontSize = 13 }, new Color(1f, 1f, 1f, pc));
                    Ui.ShadowedColor(new Rect(row.xMax - 54f, row.y, 48f, row.height), need[p] + "/" + need[p], new GUIStyle(Ui.small) { alignment = TextAnchor.MiddleRight, fontSize = 13 }, Ui.Good * new Color(1f, 1f, 1f, pc));
                }
                Rect buildBtn = new Rect(sheet.x + 14f, sheet.yMax - 46f, 160f, 34f);
                // The sine term is scaled by Ramp(t, 5.5f, 6f), so the pulse strength follows that
                // window; the button then scales about its centre by up to ±6 %.
                float bp = 1f + 0.06f * Mathf.Sin(t * 6f) * Ramp(t, 5.5f, 6f);
                Rect bpR = new Rect(buildBtn.center.x - buildBtn.width * bp / 2f, buildBtn.center.y - buildBtn.height * bp / 2f, buildBtn.width * bp, buildBtn.height * bp);
                GUI.color = new Color(1f, 1f, 1f, sheetShow);
                Ui.Box(bpR, Ui.btnPrimary);
                Ui.ShadowedColor(bpR, "Fabriquer", new GUIStyle(Ui.small) { alignment = TextAnchor.MiddleCenter, fontSize = 17 }, new Color(1f, 1f, 1f, sheetShow));
            }
            GUI.color = Color.white;
        }

        /// <summary>
        /// Keeps the first two dot-separated parts of Version, so "1.4.2" gives "1.4"; a version
        /// with no dot comes back unchanged.
        /// </summary>
        private string VersionShort
        {
            get
            {
                string[] parts = Version.Split('.');
                return parts.Length >= 2 ? parts[0] + "." + parts[1] : Version;
            }
        }

        /// <summary>
        /// mapZoom is clamped into MapScales' bounds before indexing. BuildMap takes one sample
        /// every MapScale blocks along each axis.
        /// </summary>
        private int MapScale => MapScales[Mathf.Clamp(mapZoom, 0, MapScales.Length - 1)];

        /// <summary>
        /// Opening marks the map dirty so the next DrawMap rebuilds it rather than showing an image
        /// from an earlier position; closing keeps the texture for reuse.
        /// </summary>
        private void ToggleMap()
        {
            mapOpen = !mapOpen;
            if (mapOpen) mapDirty = true;
            UpdateCursor();
        }

        private void MapKeys()
        {
            // Scrolling up or a plus key lowers mapZoom, and scrolling down or a minus key raises
            // it. Each change happens only within MapScales' bounds and marks the map for
            // rebuilding.
            float scroll = Input.mouseScrollDelta.y;
            if ((scroll > 0f || Input.GetKeyDown(KeyCode.KeypadPlus) || Input.GetKeyDown(KeyCode.Equals) || Input.GetKeyDown(KeyCode.Plus)) && mapZoom > 0)
            { mapZoom--; mapDirty = true; }
            if ((scroll < 0f || Input.GetKeyDown(KeyCode.KeypadMinus) || Input.GetKeyDown(KeyCode.Minus)) && mapZoom < MapScales.Length - 1)
            { mapZoom++; mapDirty = true; }
        }

        /// <summary>
        /// Results are memoised per integer value of b in tileAvg and tileAvgDone. Lava and water
        /// get fixed colours. Other values average the tile Blocks.Tile(b, 0) from the atlas. Grey
        /// is the result when there is no atlas, no pixel passes the alpha test, or reading the
        /// pixels throws, and that grey is cached too.
        /// </summary>
        private Color32 MapBlockColor(B b)
        {
            int key = (int)b;
            if (tileAvgDone[key]) return tileAvg[key];
            Color32 c = new(128, 128, 128, 255);
            if (b == B.Lava) c = new Color32(235, 110, 30, 255);
            else if (Blocks.IsWater(b)) c = new Color32(45, 95, 190, 255);
            else if (world != null && world.Atlas != null)
            {
                try
                {
                    Texture2D atlas = world.Atlas;
                    // The atlas is read as a 16 × 16 grid of square tiles, with tile % 16 as the
                    // column and tile / 16 as the row counted from the bottom, as GetPixels
                    // measures it; a 256 px atlas gives ts = 16, so tile 35 is read at (48, 32).
                    int ts = atlas.width / 16;
                    int tile = Blocks.Tile(b, 0);
                    Color[] px = atlas.GetPixels((tile % 16) * ts, (tile / 16) * ts, ts, ts);
                    float r = 0f, g = 0f, bl = 0f, n = 0f;
                    foreach (Color x in px)
                        if (x.a > 0.4f) { r += x.r; g += x.g; bl += x.b; n++; }
                    if (n > 0f) c = new Color(r / n, g / n, bl / n);
                }
                catch (Exception) { }
            }
            tileAvg[key] = c;
            tileAvgDone[key] = true;
            return c;
        }

        /// <summary>
        /// Gives the surface height and map colour of one world column. In a loaded chunk it scans
        /// down from min(maxY, H − 1) to y = 1, skipping air, plants, crops, torches and portals so
        /// the ground beneath them shows. The &gt;&gt; 4 and &amp; 15 split floors correctly for
        /// negatives: wx = −1 gives chunk −1, local x 15.
        /// </summary>
        private void MapSample(int wx, int wz, out int h, out Color32 col)
        {
            Chunk ch = world.GetChunk(wx >> 4, wz >> 4);
            if (ch != null)
            {
                int lx = wx & 15, lz = wz & 15;
                for (int y = Mathf.Min(ch.maxY, VoxelWorld.H - 1); y >= 1; y--)
                {
                    // Layers are y-major, then z, then x, 16 × 16 per layer (+ binds tighter than
                    // <<): y = 2, lz = 3, lx = 4 gives (32 + 3) × 16 + 4 = 564.
                    int bi = ((y << 4) + lz << 4) + lx;
                    B b = (B)ch.data[bi];
                    if (b == B.Air || Blocks.IsPlant(b) || Blocks.IsCrop(b) || b == B.Torch || b == B.Portal) continue;
                    if (Blocks.IsWater(b))
                    {
                        // Counts up to 14 more water cells below the surface; depth / 14 blends
                        // light blue toward deep blue, so a depth of 7 gives the midpoint.
                        int depth = 0;
                        for (int y2 = y - 1; y2 >= 1 && depth < 14; y2--)
                        {
                            if (!Blocks.IsWater((B)ch.data[((y2 << 4) + lz << 4) + lx])) break;
                            depth++;
                        }
                        float t = Mathf.Clamp01(depth / 14f);
                        h = y;
                        col = Color32.Lerp(new Color32(70, 130, 220, 255), new Color32(15, 35, 100, 255), t);
                        return;
                    }
                    h = y;
                    col = MapBlockColor(b);
                    return;
                }
                // A loaded column in which every cell down to y = 1 is skipped maps to height 0 in
                // near-black.
                h = 0;
                col = new Color32(10, 10, 14, 255);
                return;
            }
            // With no chunk loaded, dimension 1 gets a flat dark colour and other dimensions use
            // the generator's predicted terrain instead.
            if (CurrentDimension == 1)
            {
                h = 0;
                col = new Color32(22, 16, 38, 255);
                return;
            }
            int hh = WorldGen.Height(wx, wz);
            float temp = WorldGen.Temperature(wx, wz);
            // Below sea level the column is drawn as water at SeaLevel height. Depth shading uses
            // SeaLevel − hh. When temp < 0.36 it is drawn as ice instead, at any depth.
            bool snow = hh >= 58 || temp < 0.36f;
            if (hh < WorldGen.SeaLevel)
            {
                float t = Mathf.Clamp01((WorldGen.SeaLevel - hh) / 14f);
                bool ice = temp < 0.36f;
                h = WorldGen.SeaLevel;
                col = ice ? new Color32(190, 225, 245, 255) : Color32.Lerp(new Color32(70, 130, 220, 255), new Color32(15, 35, 100, 255), t);
                return;
            }
            h = hh;
            // Order matters: the sand test (low or hot) wins over snow, then snow, then rock from
            // 50 up, else grass; hh = 60 with temp = 0.7 is drawn as sand despite hh ≥ 58.
            if (hh <= 27 || temp > 0.6f) col = new Color32(222, 205, 140, 255);
            else if (snow) col = new Color32(240, 246, 250, 255);
            else if (hh >= 50) col = new Color32(120, 118, 112, 255);
            else col = new Color32(92, 158, 62, 255);
        }

        /// <summary>
        /// Appends a rotation of angle degrees about the z axis around pivot: points are shifted by
        /// −pivot, rotated, then shifted back. Callers save GUI.matrix before this call and restore
        /// it afterwards.
        /// </summary>
        private static void RotateGui(float angle, Vector2 pivot)
        {
            GUI.matrix = GUI.matrix *
                Matrix4x4.TRS(pivot, Quaternion.Euler(0f, 0f, angle), Vector3.one) *
                Matrix4x4.TRS(-pivot, Quaternion.identity, Vector3.one);
        }

        /// <summary>
        /// Samples a (res + 1)² grid centred on the player's floored position, one sample every
        /// scale blocks; the extra row and column only supply heights for shading. Unexplored
        /// samples become a dark checkerboard at a fixed height of 40, so they shade flat against
        /// each other.
        /// </summary>
        private void BuildMap()
        {
            int res = MapSize, scale = MapScale;
            if (mapTex == null)
            {
                // The texture and pixel buffer are created once at MapSize; point filtering keeps
                // pixels crisp when the texture is stretched.
                mapTex = new Texture2D(res, res, TextureFormat.RGBA32, false) { filterMode = FilterMode.Point, wrapMode = TextureWrapMode.Clamp };
                mapPx = new Color32[res * res];
            }
            mapCx = Mathf.FloorToInt(player.pos.x);
            mapCz = Mathf.FloorToInt(player.pos.z);
            int pitch = res + 1;
            int[] H = new int[pitch * pitch];
            for (int j = 0; j <= res; j++)
                for (int i = 0; i <= res; i++)
                {
                    int wx = mapCx + ((i - res / 2) * scale);
                    int wz = mapCz + ((j - res / 2) * scale);
                    MapSample(wx, wz, out int h, out Color32 c);
                    if (!IsExplored(wx, wz)) { h = 40; c = new Color32((byte)(22 + ((i + j) & 1) * 3), (byte)(26 + ((i + j) & 1) * 3), (byte)(36 + ((i + j) & 1) * 3), 255); }
                    H[j * pitch + i] = h;
                    if (i < res && j < res) mapPx[j * res + i] = c;
                }
            for (int j = 0; j < res; j++)
                for (int i = 0; i < res; i++)
                {
                    int h = H[j * pitch + i];
                    // hN is the height one row up and one column left in the drawn image, clamped
                    // at i = 0. Each block of difference changes brightness by 7 %, capped at ±28
                    // %: h = 64 against hN = 60 gives 1.28.
                    int hN = H[(j + 1) * pitch + Mathf.Max(i - 1, 0)];
                    float shade = 1f + Mathf.Clamp((h - hN) * 0.07f, -0.28f, 0.28f);
                    Color32 c = mapPx[j * res + i];
                    mapPx[j * res + i] = new Color32((byte)Mathf.Clamp(c.r * shade, 0, 255), (byte)Mathf.Clamp(c.g * shade, 0, 255), (byte)Mathf.Clamp(c.b * shade, 0, 255), 255);
                }
            mapTex.SetPixels32(mapPx);
            mapTex.Apply(false, false);
            mapVillages.Clear();
            mapRuins.Clear();
            if (CurrentDimension == Dim.Overworld)
            {
                // Villages and ruins are gathered within 0.75 of the map span, which reaches the
                // square's corners (half-diagonal ≈ 0.707 span). Outside the overworld both lists
                // stay empty.
                mapVillages.AddRange(VillageGen.Near(mapCx, mapCz, (res * scale) * 0.75f));
                mapRuins.AddRange(RuinGen.Near(mapCx, mapCz, (res * scale) * 0.75f));
            }
            mapDirty = false;
        }

        private Texture2D ArrowTexture()
        {
            if (arrowTex != null) return arrowTex;
            // A 16 × 16 white mask built once and tinted via GUI.color when drawn. The body
            // narrows toward y = 14, the top row when drawn, so at zero rotation the arrow points
            // up (+z). The head test cuts a notch from the wide end, leaving a chevron.
            arrowTex = new Texture2D(16, 16, TextureFormat.RGBA32, false) { filterMode = FilterMode.Bilinear, wrapMode = TextureWrapMode.Clamp };
            Color32[] px = new Color32[16 * 16];
            for (int y = 0; y < 16; y++)
                for (int x = 0; x < 16; x++)
                {
                    float half = (15 - y) * 0.5f * 0.62f + 0.4f;
                    bool body = y >= 2 && Mathf.Abs(x - 7.5f) <= half && y <= 14;
                    bool head = y <= 5 && Mathf.Abs(x - 7.5f) < (6 - y) * 0.55f;
                    px[(y * 16) + x] = (body && !head) ? new Color32(255, 255, 255, 255) : new Color32(0, 0, 0, 0);
                }
            arrowTex.SetPixels32(px);
            arrowTex.Apply(false, false);
            return arrowTex;
        }

        private void DrawMap(float sw, float sh)
        {
            // Also rebuilds when the player is more than max(3, 2 × scale) blocks from the built
            // centre on either axis; with scale 4 that is 8 blocks.
            if (mapTex == null || mapDirty) BuildMap();
            if (Mathf.Abs(player.pos.x - mapCx) > Mathf.Max(3f, MapScale * 2f) ||
                Mathf.Abs(player.pos.z - mapCz) > Mathf.Max(3f, MapScale * 2f)) BuildMap();
            Texture2D white = Texture2D.whiteTexture;
            GUI.color = new Color(0f, 0f, 0f, 0.72f);
            GUI.DrawTexture(new Rect(0f, 0f, sw, sh), white);
            // The map square is 60 % of screen height, capped at 90 % of width, and raised 26 px
            // to leave room for the text below; the two rectangles behind it form the frame.
            float size = Mathf.Min(sh * 0.6f, sw * 0.9f);
            Rect r = new(sw / 2f - size / 2f, sh / 2f - size / 2f - 26f, size, size);
            GUI.color = new Color(0.1f, 0.1f, 0.13f, 1f);
            GUI.DrawTexture(new Rect(r.x - 8f, r.y - 8f, r.width + 16f, r.height + 16f), white);
            GUI.color = new Color(0.45f, 0.4f, 0.3f, 1f);
            GUI.DrawTexture(new Rect(r.x - 4f, r.y - 4f, r.width + 8f, r.height + 8f), white);
            GUI.color = Color.white;
            GUI.DrawTexture(r, mapTex, ScaleMode.StretchToFill, false);
            // ppb is screen pixels per block; toPx flips z so that +z points up, matching the
            // texture's row order.
            float ppb = size / (MapSize * MapScale);
            Vector2 centre = r.center;
            System.Func<float, float, Vector2> toPx = delegate (float wx, float wz)
            {
                return new Vector2(centre.x + (wx - mapCx) * ppb, centre.y - (wz - mapCz) * ppb);
            };
            foreach (Village v in mapVillages)
            {
                // +0.5 centres a marker on its block; markers outside the square or on unexplored
                // ground are skipped.
                Vector2 p = toPx(v.cx + 0.5f, v.cz + 0.5f);
                if (!r.Contains(p) || !IsExplored(v.cx, v.cz)) continue;
                GUI.color = new Color(0f, 0f, 0f, 0.9f);
                GUI.DrawTexture(new Rect(p.x - 7f, p.y - 7f, 14f, 14f), white);
                GUI.color = v.abandoned ? new Color(0.62f, 0.3f, 0.28f) : new Color(0.95f, 0.65f, 0.15f);
                GUI.DrawTexture(new Rect(p.x - 5f, p.y - 5f, 10f, 10f), white);
                GUI.color = new Color(0.55f, 0.2f, 0.1f);
                GUI.DrawTexture(new Rect(p.x - 3f, p.y - 5f, 6f, 3f), white);
            }
            foreach (Ruin u in mapRuins)
            {
                Vector2 p = toPx(u.cx + 0.5f, u.cz + 0.5f);
                if (!r.Contains(p) || !IsExplored(u.cx, u.cz)) continue;
                GUI.color = new Color(0f, 0f, 0f, 0.9f);
                GUI.DrawTexture(new Rect(p.x - 6f, p.y - 6f, 12f, 12f), white);
                GUI.color = new Color(0.72f, 0.74f, 0.78f);
                GUI.DrawTexture(new Rect(p.x - 4f, p.y - 4f, 8f, 8f), white);
                GUI.color = new Color(0.35f, 0.4f, 0.35f);
                GUI.DrawTexture(new Rect(p.x - 2f, p.y - 4f, 4f, 5f), white);
            }
            // The colony and bed markers are drawn only in the overworld and only inside the
            // square, with no exploration check.
            if (colony.HasHall && CurrentDimension == Dim.Overworld)
            {
                Vector2 p = toPx(colony.HallCenter.x, colony.HallCenter.z);
                if (r.Contains(p))
                {
                    GUI.color = new Color(0f, 0f, 0f, 0.9f);
                    GUI.DrawTexture(new Rect(p.x - 8f, p.y - 8f, 16f, 16f), white);
                    GUI.color = new Color(0.95f, 0.78f, 0.2f);
                    GUI.DrawTexture(new Rect(p.x - 6f, p.y - 6f, 12f, 12f), white);
                    GUI.color = new Color(0.17f, 0.27f, 0.65f);
                    GUI.DrawTexture(new Rect(p.x - 4f, p.y - 4f, 8f, 8f), white);
                }
            }
            if (HasBedSpawn && CurrentDimension == Dim.Overworld)
            {
                Vector2 p = toPx(SpawnPoint.x, SpawnPoint.z);
                if (r.Contains(p))
                {
                    GUI.color = new Color(0f, 0f, 0f, 0.9f);
                    GUI.DrawTexture(new Rect(p.x - 7f, p.y - 5f, 14f, 10f), white);
                    GUI.color = new Color(0.85f, 0.15f, 0.15f);
                    GUI.DrawTexture(new Rect(p.x - 5f, p.y - 3f, 10f, 6f), white);
                    GUI.color = new Color(0.95f, 0.9f, 0.9f);
                    GUI.DrawTexture(new Rect(p.x - 5f, p.y - 3f, 4f, 6f), white);
                }
            }
            DrawMapClaims(r, centre, ppb, sw, sh);
            Vector2 pp = toPx(player.pos.x, player.pos.z);
            // The arrow is clamped 8 px inside the frame so it stays visible at the edge when the
            // player is off the map.
            pp.x = Mathf.Clamp(pp.x, r.xMin + 8f, r.xMax - 8f);
            pp.y = Mathf.Clamp(pp.y, r.yMin + 8f, r.yMax - 8f);
            // The matrix is saved and restored so only the arrow rotates; a larger black copy
            // drawn first gives the red arrow its outline.
            Matrix4x4 m = GUI.matrix;
            RotateGui(player.yaw, pp);
            GUI.color = new Color(0f, 0f, 0f, 0.95f);
            GUI.DrawTexture(new Rect(pp.x - 14f, pp.y - 14f, 28f, 28f), ArrowTexture());
            GUI.color = new Color(1f, 0.25f, 0.2f);
            GUI.DrawTexture(new Rect(pp.x - 11f, pp.y - 11f, 22f, 22f), ArrowTexture());
            GUI.matrix = m;
            GUI.color = Color.white;
            Ui.Shadowed(new Rect(0f, r.y - 44f, sw, 34f), CurrentDimension == 1 ? "Carte de l'Éther" : "Carte", Ui.center);
            string coords = Loc.F("Position : X {0}   Z {1}   Altitude {2}      Échelle 1:{3}",
                Mathf.FloorToInt(player.pos.x), Mathf.FloorToInt(player.pos.z), Mathf.FloorToInt(player.pos.y), MapScale);
            Ui.Shadowed(new Rect(0f, r.yMax + 12f, sw, 24f), coords, Ui.center);
            // The hint style is built once and cached in mapHint.
            if (mapHint == null) mapHint = new GUIStyle(Ui.small) { alignment = TextAnchor.MiddleCenter };
            Ui.Shadowed(new Rect(0f, r.yMax + 36f, sw, 22f),
                "M / Échap : fermer     Molette ou + / − : zoom     Flèche rouge : vous     Carré orange : village     Gris : ruine     Bleu et or : colonie     Rouge : votre lit",
                mapHint);
        }

        /// <summary>
        /// Runs only in an active network session that has claims. Claim bounds are inclusive, so
        /// upper edges use +1 to cover whole blocks, and because of the z flip z2 + 1 becomes the
        /// top edge. Each rectangle is clipped to the map and skipped if nothing remains. Claims
        /// the player belongs to are green, others red.
        /// </summary>
        private void DrawMapClaims(Rect r, Vector2 centre, float ppb, float sw, float sh)
        {
            if (!NetManager.Active || net.claims == null) return;
            Texture2D white = Texture2D.whiteTexture;
            string me = net.MyName;
            foreach (Claim cl in net.claims.list)
            {
                float x1 = centre.x + (cl.x1 - mapCx) * ppb;
                float x2 = centre.x + (cl.x2 + 1 - mapCx) * ppb;
                float y1 = centre.y - (cl.z2 + 1 - mapCz) * ppb;
                float y2 = centre.y - (cl.z1 - mapCz) * ppb;
                Rect cr = Rect.MinMaxRect(Mathf.Max(x1, r.xMin), Mathf.Max(y1, r.yMin), Mathf.Min(x2, r.xMax), Mathf.Min(y2, r.yMax));
                if (cr.width <= 0 || cr.height <= 0) continue;
                Color c = cl.IsMember(me) ? new Color(0.25f, 0.9f, 0.4f) : new Color(0.95f, 0.3f, 0.25f);
                GUI.color = new Color(c.r, c.g, c.b, 0.28f);
                GUI.DrawTexture(cr, white);
                GUI.color = new Color(c.r, c.g, c.b, 0.95f);
                GUI.DrawTexture(new Rect(cr.x, cr.y, cr.width, 2), white);
                GUI.DrawTexture(new Rect(cr.x, cr.yMax - 2, cr.width, 2), white);
                GUI.DrawTexture(new Rect(cr.x, cr.y, 2, cr.height), white);
                GUI.DrawTexture(new Rect(cr.xMax - 2, cr.y, 2, cr.height), white);
                GUI.color = Color.white;
                // The owner's name is drawn only when the clipped area is over 70 × 20 px.
                if (cr.width > 70 && cr.height > 20)
                    Ui.ShadowedColor(cr, cl.owner, new GUIStyle(Ui.small) { alignment = TextAnchor.MiddleCenter, fontSize = 13 }, Color.white);
            }
            // A left click inside the map inverts toPx and floors the result: a click 20 px right
            // of centre at ppb = 0.5 selects mapCx + 40. e.Use() consumes the click so other
            // controls don't react to it.
            Event e = Event.current;
            if (e.type == EventType.MouseDown && e.button == 0 && r.Contains(e.mousePosition))
            {
                mapSelX = Mathf.FloorToInt(mapCx + (e.mousePosition.x - centre.x) / ppb);
                mapSelZ = Mathf.FloorToInt(mapCz - (e.mousePosition.y - centre.y) / ppb);
                mapHasSel = true;
                e.Use();
            }
            if (mapHasSel)
            {
                // Previews a square of 2 × mapClaimR + 1 blocks centred on the selected block
                // (radius 8 gives 17 × 17), clipped like the claims.
                float x1 = centre.x + (mapSelX - mapClaimR - mapCx) * ppb;
                float x2 = centre.x + (mapSelX + mapClaimR + 1 - mapCx) * ppb;
                float y1 = centre.y - (mapSelZ + mapClaimR + 1 - mapCz) * ppb;
                float y2 = centre.y - (mapSelZ - mapClaimR - mapCz) * ppb;
                Rect cr = Rect.MinMaxRect(Mathf.Max(x1, r.xMin), Mathf.Max(y1, r.yMin), Mathf.Min(x2, r.xMax), Mathf.Min(y2, r.yMax));
                if (cr.width > 0 && cr.height > 0)
                {
                    GUI.color = new Color(1f, 0.9f, 0.3f, 0.2f);
                    GUI.DrawTexture(cr, white);
                    GUI.color = new Color(1f, 0.9f, 0.3f, 1f);
                    GUI.DrawTexture(new Rect(cr.x, cr.y, cr.width, 2), white);
                    GUI.DrawTexture(new Rect(cr.x, cr.yMax - 2, cr.width, 2), white);
                    GUI.DrawTexture(new Rect(cr.x, cr.y, 2, cr.height), white);
                    GUI.DrawTexture(new Rect(cr.xMax - 2, cr.y, 2, cr.height), white);
                    GUI.color = Color.white;
                }
            }
            DrawMapClaimPanel(r);
        }
    }
}
