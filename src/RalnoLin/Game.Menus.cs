/*
 * Draws the out-of-game menu pages and the map's claim panel with Unity's immediate-mode GUI, so
 * every method here runs on each GUI event and rebuilds its layout from scratch. DrawMenus paints
 * the background and then dispatches on the shared screen field. Open and Back move between pages:
 * Open also resets page-specific state (world list, scroll, pending delete, new-world fields), and
 * Back returns to backScreen, which only Main or Pause can set. Options edits apply and save in
 * the same frame they happen, and world lists come from WorldSlots on demand.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace RalnoLin
{
    public partial class Game : MonoBehaviour
    {
        // ---------- Carte ----------

        void DrawMapClaimPanel(Rect r)
        {
            // The panel sits 16 px to the right of the map rect r and shares its top edge; cy is a
            // running cursor that each row advances.
            float w = 230f, x = r.xMax + 16f, y = r.y;
            Ui.Panel(new Rect(x, y, w, 300f));
            float px = x + 14f, pw = w - 28f;
            float cy = y + 12f;
            Ui.Shadowed(new Rect(px, cy, pw, 26f), "Zones protégées", new GUIStyle(Ui.label) { fontSize = 19, alignment = TextAnchor.MiddleLeft });
            cy += 32f;
            var labelS = new GUIStyle(Ui.small) { alignment = TextAnchor.UpperLeft, fontSize = 14, wordWrap = true };
            // Without a selected map point there is nothing to claim, so only the instructions are
            // shown and the rest is skipped.
            if (!mapHasSel)
            {
                Ui.Shadowed(new Rect(px, cy, pw, 90f), "Cliquez sur la carte pour choisir le centre d'une zone. Vert : vos zones. Rouge : celles des autres.", labelS);
                return;
            }
            Ui.Shadowed(new Rect(px, cy, pw, 22f), Loc.F("Centre : {0}, {1}", mapSelX, mapSelZ), labelS);
            cy += 26f;
            // rayon -
            Ui.Shadowed(new Rect(px, cy, 100f, 30f), Loc.F("Rayon : {0}", mapClaimR), new GUIStyle(labelS) { fontSize = 16 });
            // The radius moves in steps of 2 and is clamped to 3..32.
            if (Ui.Button(new Rect(px + 110f, cy, 44f, 30f), "−", false, 20)) mapClaimR = Mathf.Max(3, mapClaimR - 2);
            if (Ui.Button(new Rect(px + 160f, cy, 44f, 30f), "+", false, 20)) mapClaimR = Mathf.Min(32, mapClaimR + 2);
            cy += 36f;
            // The zone is a square centred on the selected block, so its side is 2R+1: radius 3
            // gives 7 blocks, radius 32 gives 65.
            Ui.Shadowed(new Rect(px, cy, pw, 22f), Loc.F("Côté : {0} blocs", 2 * mapClaimR + 1), labelS);
            cy += 30f;
            // Claims are sent as chat command text in the form "/claim R X Z", so whatever handles
            // chat commands does the actual protection.
            if (Ui.Button(new Rect(px, cy, pw, 40f), "Protéger ici", true, 18))
                net.SendChat("/claim " + mapClaimR + " " + mapSelX + " " + mapSelZ);
            cy += 48f;
            // The delete button only appears when an existing zone covers the selected point; the
            // unclaim command sends just that point.
            var zone = net.claims.At(mapSelX, mapSelZ);
            if (zone != null)
            {
                Ui.Shadowed(new Rect(px, cy, pw, 22f), Loc.F("Zone de {0}", zone.owner), labelS);
                cy += 24f;
                if (Ui.Button(new Rect(px, cy, pw, 36f), "Supprimer cette zone", false, 15))
                    net.SendChat("/unclaim " + mapSelX + " " + mapSelZ);
            }
        }

        // ---------- Menus ----------

        void Open(Page s)
        {

                // Entering the world list re-reads the slots and clears any half-open delete
                // confirmation so it can't survive a page change.
                if (s == Page.Worlds) { worldList = WorldSlots.List(); worldScroll = Vector2.zero; pendingDelete = null; }
                // The default name counts existing worlds, e.g. with 2 saved worlds the field
                // starts as "Monde 3"; mode 1 and difficulty 1 are the preselected choices.
                if (s == Page.Create) { newName = Loc.F("Monde {0}", WorldSlots.List().Count + 1); newSeed = ""; newMode = 1; newDiff = 1; }
            // Only Main and Pause are remembered as the return page, so going Worlds → Create and
            // then Back lands on Main (or Pause), not on Worlds.
            if (screen == Page.Main || screen == Page.Pause) backScreen = screen;
            screen = s;
        }
        void Back() { screen = backScreen; }

        void DrawMenus(float sw, float sh)
        {
            // Before a world is started there is no game scene behind the menu, so a gradient is
            // drawn instead of dimming the scene.
            if (!started)
            {
                // The 1×64 gradient is built once and cached. Its alpha rises linearly from 0.2 at
                // row 0 to 0.7 at row 63, and the texture is stretched over the whole screen.
                if (gradTex == null)
                {
                    gradTex = new Texture2D(1, 64, TextureFormat.RGBA32, false);
                    gradTex.wrapMode = TextureWrapMode.Clamp;
                    for (int y = 0; y < 64; y++)
                        gradTex.SetPixel(0, y, new Color(0.02f, 0.04f, 0.08f, Mathf.Lerp(0.2f, 0.7f, y / 63f)));
                    gradTex.Apply();
                }
                GUI.DrawTexture(new Rect(0, 0, sw, sh), gradTex);
            }
            else Ui.DimScreen(sw, sh, 0.62f);
            // Resets the tint so no colour left over from the background leaks into the page drawn
            // next.
            GUI.color = Color.white;

            switch (screen)
            {
                case Page.Main:         DrawMain(sw, sh); break;
                case Page.Worlds:       DrawWorlds(sw, sh); break;
                case Page.Create:       DrawCreate(sw, sh); break;
                case Page.Options:      DrawOptions(sw, sh); break;
                case Page.Achievements: DrawAchievements(sw, sh); break;
                case Page.Wiki:         DrawWiki(sw, sh); break;
                case Page.Credits:      DrawCredits(sw, sh); break;
                case Page.Pause:        DrawPause(sw, sh); break;
                case Page.News:         DrawNews(sw, sh); break;
                case Page.Multi:        DrawMulti(sw, sh); break;
                case Page.Skin:         DrawSkin(sw, sh); break;
            }
            // Escape acts as Back only in the pre-game menus and never on Main. Use() consumes the
            // key so other handlers don't also react to it this frame.
            if (!started && Event.current.type == EventType.KeyDown && Event.current.keyCode == KeyCode.Escape && screen != Page.Main)
            { Back(); Event.current.Use(); }
        }

        void Title(float sw, float y, string sub, bool large = false)
        {
            // The flag makes resource loading happen once even if the textures are missing,
            // instead of retrying on every GUI call.
            if (!wordmarkTried)
            {
                wordmark = Resources.Load<Texture2D>("Branding/wordmark");
                logoFull   = Resources.Load<Texture2D>("Branding/logo");
                logoFullEn = Resources.Load<Texture2D>("Branding/logo-en");
                wordmarkTried = true;
            }
            // The large logo ignores y and always sits 6 px from the top. It is 540 px wide and
            // 540×900/1600 ≈ 304 px tall, and the English variant is used only when English is
            // active and that texture exists.
            if (large && logoFull != null)
            {
                float w = 540f;
                float h = w * 900f / 1600f;
                GUI.color = Color.white;
                GUI.DrawTexture(new Rect((sw - w) / 2f, 6f, w, h), (Loc.En && logoFullEn != null) ? logoFullEn : logoFull, ScaleMode.ScaleToFit);
                return;
            }
            // Wordmark height keeps a 1600:420 ratio, e.g. 300 px wide gives ≈ 79 px. Small titles
            // are pinned to y = 8 whatever the caller passed.
            float size = large ? 560f : 300f;
            float wh = size * 420f / 1600f;
            if (!large) y = 8f;
            if (wordmark != null)
            {
                GUI.color = Color.white;
                GUI.DrawTexture(new Rect((sw - size) / 2f, y, size, wh), wordmark, ScaleMode.ScaleToFit);
                Ui.Shadowed(new Rect(0, y + wh + 2, sw, 28f), sub, Ui.center);
            }
            else
            {
                Ui.ShadowedColor(new Rect(0, y, sw, 70), "RalnoLin", Ui.big, Ui.Gold);
                Ui.Shadowed(new Rect(0, y + 70, sw, 28f), sub, Ui.center);
            }
        }

        void DrawMain(float sw, float sh)
        {
            Title(sw, sh * 0.05f, Loc.F("Survie et exploration — version {0}", Version), true);

            float bw = 420f, bh = 40f;
            float x = (sw - bw) / 2f;
            // With the full logo, buttons start at 316 px, just under the logo's bottom edge (6 +
            // ≈304 px); otherwise they start at 37% of the screen height.
            float startY = (logoFull != null) ? 316f : sh * 0.37f;   // avec le logo : sous RalnoLin
            float gap = 47f;
            int slot = 0;

            var slots = WorldSlots.List();
            // slot++ sits after the && test, so it only runs when the count check passes. Hidden
            // buttons therefore take no vertical slot and the remaining buttons close up.
            if (slots.Count > 0 && Ui.Button(new Rect(x, startY + gap * slot++, bw, bh),
                    Loc.F("Continuer : {0}", Trunc(slots[0].name, 22)), true, 21))
                StartWorld(slots[0]);
            // With no saved worlds, "Nouveau monde" takes the first slot in place of "Continuer".
            // With worlds, it moves down below "Mes mondes".
            if (slots.Count == 0 && Ui.Button(new Rect(x, startY + gap * slot++, bw, bh), "Nouveau monde", true, 21))
                Open(Page.Create);

            if (slots.Count > 0 && Ui.Button(new Rect(x, startY + gap * slot++, bw, bh),
                    Loc.F("Mes mondes  ({0})", slots.Count), true, 20)) Open(Page.Worlds);
            if (slots.Count > 0 && Ui.Button(new Rect(x, startY + gap * slot++, bw, bh), "Nouveau monde", true, 20)) Open(Page.Create);
            if (Ui.Button(new Rect(x, startY + gap * slot++, bw, bh), "Multijoueur", true, 20))
            {
                // Clears any previous connection error, and turns a null last address into an
                // empty string before the multiplayer page shows it.
                net.error = "";
                if (string.IsNullOrEmpty(settings.lastAddr)) settings.lastAddr = "";
                Open(Page.Multi);
            }
            if (Ui.Button(new Rect(x, startY + gap * slot++, bw, bh), "Personnage", true, 20)) Open(Page.Skin);
            if (Ui.Button(new Rect(x, startY + gap * slot++, bw, bh), "Wiki du jeu", true, 20)) Open(Page.Wiki);
            var newsBtn = new Rect(x, startY + gap * slot++, bw, bh);
            if (Ui.Button(newsBtn, "Nouveautés", true, 20)) OpenNews();
            // The badge is drawn after the button so it overlays the button's right end.
            if (NewsUnseen)
            {
                var badge = new Rect(newsBtn.xMax - 104f, newsBtn.y + 10f, 90f, 28f);
                Ui.Box(badge, Ui.pillWarn);
                Ui.ShadowedColor(badge, "NOUVEAU", new GUIStyle(Ui.small) { alignment = TextAnchor.MiddleCenter, fontSize = 13 }, Ui.Gold);
            }
            if (Ui.Button(new Rect(x, startY + gap * slot++, bw, bh), "Options", true, 20)) Open(Page.Options);
            if (Ui.Button(new Rect(x, startY + gap * slot++, bw, bh), "Crédits", true, 20)) Open(Page.Credits);
            if (Ui.Button(new Rect(x, startY + gap * slot++, bw, bh), "Revoir l'intro", true, 20)) StartIntro();
            if (Ui.Button(new Rect(x, startY + gap * slot++, bw, bh), "Quitter le jeu", true, 20)) QuitGame();

            // The update button only exists when UpdateCheck has a non-empty version string, and
            // it is pushed 6 px further down to separate it from the regular buttons.
            if (UpdateCheck.NewVersion.Length > 0 && Ui.Button(
                    new Rect(x, startY + gap * slot++ + 6, bw, 42f),
                    Loc.F("Nouvelle version {0} disponible : télécharger", UpdateCheck.NewVersion), true, 17))
                Application.OpenURL(UpdateCheck.PageUrl);

            // A fixed 1000 px wide translucent strip behind the announcement line keeps the gold
            // text readable over the background.
            GUI.color = new Color(0f, 0f, 0f, 0.6f);
            GUI.DrawTexture(new Rect((sw - 1000f) / 2f, sh - 76f, 1000f, 30f), Texture2D.whiteTexture);
            GUI.color = Color.white;
            Ui.ShadowedColor(new Rect(0f, sh - 76f, sw, 30f), "Nouveau : les métiers de la colonie ! Huttes de bûcheron, fermier, mineur, boulanger et garde. Ce système reste développé en priorité.", new GUIStyle(Ui.small) { alignment = TextAnchor.MiddleCenter }, Ui.Gold);
            Ui.Shadowed(new Rect(16f, sh - 34f, 700f, 24f), Loc.F("RalnoLin {0}  —  jeu indépendant, sans lien avec Mojang ni Microsoft", Version), Ui.small);
            Ui.Shadowed(new Rect(0f, sh - 34f, sw - 16f, 24f), "Textures : Kenney (CC0)", new GUIStyle(Ui.small) { alignment = TextAnchor.MiddleRight });
        }

        static string OnOff(bool on) { return Loc.T(on ? "oui" : "non"); }
        /// <summary>
        /// Keeps n-1 characters and adds an ellipsis, so the result is exactly n characters long: a
        /// 25-character name with n = 22 becomes 21 characters plus "…". Strings of n characters or
        /// fewer are returned unchanged.
        /// </summary>
        static string Trunc(string s, int n) { return s.Length > n ? s.Substring(0, n - 1) + "…" : s; }

        void QuitGame()
        {
            // The save happens before quitting so progress isn't lost when the application closes.
            SaveGame();                       // sauvegarde incluse
            Application.Quit();
        }

        static string PlayTime(float s)
        {
            // Seconds are floored away: 3725 s gives 62 min, shown as "1 h 02" with two-digit
            // minutes, while 59 min stays "59 min".
            int m = Mathf.FloorToInt(s / 60f);
            if (m >= 60) return (m / 60) + " h " + (m % 60).ToString("00");
            return m + " min";
        }
        void DrawWorlds(float sw, float sh)
        {
            Title(sw, sh * 0.05f, "Mes mondes");

            float pw = Mathf.Min(900f, sw - 60f);
            float px = (sw - pw) / 2f;
            float py = sh * 0.19f;
            float ph = sh * 0.62f;
            Ui.Panel(new Rect(px, py, pw, ph));

            if (worldList.Count == 0)
                Ui.Shadowed(new Rect(px, py + 40f, pw, 30f), "Aucun monde pour l'instant.", Ui.center);

            float rowH = 92f;
            // While a delete confirmation is open, the list and the bottom buttons are disabled so
            // that only the dialog drawn later can take clicks.
            GUI.enabled = pendingDelete == null;             // la confirmation ouverte prend seule les clics
            // The content height is at least the panel height, so a short list does not shrink the
            // scroll area; each world gets a fixed 92 px row.
            worldScroll = GUI.BeginScrollView(new Rect(px + 8, py + 8, pw - 16, ph - 16), worldScroll,
                new Rect(0, 0, pw - 40f, Mathf.Max(ph, worldList.Count * rowH)));

            for (int i = 0; i < worldList.Count; i++)
            {
                var w = worldList[i];
                var row = new Rect(4, i * rowH, pw - 48f, rowH - 8f);
                GUI.color = new Color(0.2f, 0.25f, 0.32f, 0.9f);
                GUI.DrawTexture(row, Texture2D.whiteTexture);
                GUI.color = Color.white;

                Ui.Shadowed(new Rect(row.x + 14, row.y + 8, row.width - 300, 30f), w.name, Ui.title);
                // lastPlayed is Unix seconds converted to local time, and the date order follows
                // the active language.
                string lastPlayed = DateTimeOffset.FromUnixTimeSeconds(w.lastPlayed).ToLocalTime().ToString(Loc.En ? "yyyy-MM-dd HH:mm" : "dd/MM/yyyy HH:mm");
                Ui.Shadowed(new Rect(row.x + 14, row.y + 44, row.width - 300, 24f),
                    Loc.F("{0}  ·  {1}  ·  {2} de jeu  ·  {3}", Loc.T(w.ModeName), Loc.T(w.DifficultyName), PlayTime(w.playSeconds), lastPlayed), Ui.small);

                // Starting a world returns in the middle of the loop, so the scroll view has to be
                // closed first to keep Begin/EndScrollView balanced.
                if (Ui.Button(new Rect(row.xMax - 270f, row.y + 16f, 150f, 44f), "Jouer", true, 20))
                {
                    StartWorld(w);
                    GUI.EndScrollView();
                    return;
                }
                // Delete only marks the world here; the actual removal waits for the confirmation
                // dialog below.
                if (Ui.Button(new Rect(row.xMax - 112f, row.y + 16f, 100f, 44f), "Supprimer", true, 16))
                    pendingDelete = w;
            }
            GUI.EndScrollView();

            float by = py + ph + 18f;
            if (Ui.Button(new Rect(sw / 2f - 330f, by, 320f, 48f), "Nouveau monde", true, 20)) Open(Page.Create);
            if (Ui.Button(new Rect(sw / 2f + 10f, by, 320f, 48f), "Retour", true, 20)) Back();

            // Confirmation de suppression
            GUI.enabled = true;
            // The dialog is drawn last so it lies on top of the dimmed list.
            if (pendingDelete != null)
            {
                Ui.DimScreen(sw, sh, 0.5f);
                var dlg = new Rect(sw / 2f - 270f, sh / 2f - 100f, 540f, 200f);
                Ui.Panel(dlg);
                Ui.Shadowed(new Rect(dlg.x + 20, dlg.y + 18, dlg.width - 40, 60f), Loc.F("Supprimer définitivement « {0} » ?\nCette action est irréversible.", pendingDelete.name),
                    new GUIStyle(Ui.center) { wordWrap = true });
                // After deletion the list is re-read from WorldSlots, so the removed row
                // disappears on the next draw.
                if (Ui.Button(new Rect(dlg.x + 30f, dlg.y + 120f, 220f, 48f), "Oui, supprimer", true, 20))
                { WorldSlots.Delete(pendingDelete.id); pendingDelete = null; worldList = WorldSlots.List(); }
                if (Ui.Button(new Rect(dlg.xMax - 250f, dlg.y + 120f, 220f, 48f), "Annuler", true, 20)) pendingDelete = null;
            }
        }

        void DrawCreate(float sw, float sh)
        {
            Title(sw, sh * 0.05f, "Nouveau monde");

            float pw = 640f;
            float px = (sw - pw) / 2f;
            float py = sh * 0.2f;
            Ui.Panel(new Rect(px, py, pw, 470f));

            float fx = px + 30f;
            float fw = pw - 60f;
            float cy = py + 24f;

            Ui.Shadowed(new Rect(fx, cy, fw, 24f), "Nom du monde", Ui.small);
            // The name field is capped at 28 characters and the seed field at 24.
            newName = GUI.TextField(new Rect(fx, cy + 26f, fw, 36f), newName, 28, Ui.field);
            cy += 82f;

            Ui.Shadowed(new Rect(fx, cy, fw, 24f), "Graine (laisser vide pour un monde au hasard)", Ui.small);
            newSeed = GUI.TextField(new Rect(fx, cy + 26f, fw, 36f), newSeed, 24, Ui.field);
            cy += 82f;

            Ui.Shadowed(new Rect(fx, cy, fw, 24f), "Mode de jeu", Ui.small);
            // Mode values are 1 for survival and 2 for creative, the same values Open uses for the
            // default.
            if (Choice(new Rect(fx, cy + 26f, fw / 2f - 6f, 44f), "Survie", newMode == 1)) newMode = 1;
            if (Choice(new Rect(fx + fw / 2f + 6f, cy + 26f, fw / 2f - 6f, 44f), "Créatif", newMode == 2)) newMode = 2;
            string modeDesc = newMode == 1 ? "Récoltez, fabriquez, survivez aux monstres et affrontez le Roi Zombie."
                                           : "Blocs infinis, vol, aucun danger : construisez librement.";
            Ui.Shadowed(new Rect(fx, cy + 74f, fw, 24f), modeDesc, Ui.small);
            cy += 112f;

            Ui.Shadowed(new Rect(fx, cy, fw, 24f), "Difficulté", Ui.small);
            string[] diffs = { "Paisible", "Normal", "Difficile" };
            float dw = (fw - 24f) / 3f;
            // The difficulty index 0..2 doubles as the position in diffs, so the stored value maps
            // directly to a button. The three buttons share the width with 12 px gaps.
            for (int i = 0; i < 3; i++)
                if (Choice(new Rect(fx + i * (dw + 12f), cy + 26f, dw, 44f), diffs[i], newDiff == i)) newDiff = i;
            string dDesc = newDiff == 0 ? "Aucun monstre hostile, la faim use moins."
                          : newDiff == 1 ? "L'expérience prévue."
                          : "Plus de zombies, dégâts ×1,5, faim plus rapide.";
            Ui.Shadowed(new Rect(fx, cy + 74f, fw, 24f), dDesc, Ui.small);

            float by = py + 490f;
            if (Ui.Button(new Rect(sw / 2f - 330f, by, 320f, 50f), "Créer et jouer", true, 21))
            {
                // The raw seed text goes through ParseSeed, and the new slot is started
                // immediately.
                var w = WorldSlots.Create(newName, WorldSlots.ParseSeed(newSeed), newMode, newDiff);
                StartWorld(w);
            }
            if (Ui.Button(new Rect(sw / 2f + 10f, by, 320f, 50f), "Retour", true, 20)) Back();
        }

        bool Choice(Rect r, string text, bool selected)
        {
            // The selected choice gets an accent rectangle 3 px larger on every side, drawn first,
            // so the button covering it leaves a visible frame.
            if (selected)
            {
                GUI.color = Ui.Accent;
                GUI.DrawTexture(new Rect(r.x - 3, r.y - 3, r.width + 6, r.height + 6), Texture2D.whiteTexture);
                GUI.color = Color.white;
            }
            return Ui.Button(r, text, true, 20);
        }

        void DrawOptions(float sw, float sh)
        {
            Title(sw, sh * 0.04f, "Options");

            float pw = Mathf.Min(1000f, sw - 60f);
            float px = (sw - pw) / 2f;
            float py = sh * 0.17f;
            float ph = 590f;
            Ui.Panel(new Rect(px, py, pw, ph));

            // Two columns with 30 px margins and a 30 px gutter: a 1000 px panel gives 455 px
            // columns, the second one starting 515 px in.
            float cw = (pw - 90f) / 2f;
            float x1 = px + 30f, x2 = px + cw + 60f;
            float y1 = py + 30f, y2 = py + 30f, step = 66f;
            // changed collects edits from every control, so ApplySettings and SaveSettings run at
            // most once per frame, and only when something actually changed.
            bool changed = false;

            Ui.Shadowed(new Rect(x1, y1 - 8, cw, 36f), "Son et jeu", Ui.title);
            Ui.Shadowed(new Rect(x2, y2 - 8, cw, 36f), "Affichage", Ui.title);
            y1 += 44f; y2 += 44f;

            // ---- Colonne gauche : son et jeu ----
            int vol = Mathf.RoundToInt(Ui.LabeledSlider(new Rect(x1, y1, cw, 48f), "Volume", settings.volume, 0, 100, settings.volume + " %"));
            if (vol != settings.volume) { settings.volume = vol; changed = true; }
            y1 += step;
            if (Ui.Button(new Rect(x1, y1, cw, 42f), Loc.F("Musique : {0}", OnOff(!settings.musicOff)), true, 18))
            { settings.musicOff = !settings.musicOff; changed = true; }
            y1 += 54f;
            // Sensitivity is rounded to one decimal, e.g. 1.37 → 13.7 → 14 → 1.4, and compared
            // with Approximately so float noise doesn't trigger a save every frame.
            float sens = Mathf.Round(Ui.LabeledSlider(new Rect(x1, y1, cw, 48f), "Sensibilité de la souris", settings.sensitivity, 0.5f, 4f, settings.sensitivity.ToString("0.0")) * 10f) / 10f;
            if (!Mathf.Approximately(sens, settings.sensitivity)) { settings.sensitivity = sens; changed = true; }
            y1 += step;
            int fov = Mathf.RoundToInt(Ui.LabeledSlider(new Rect(x1, y1, cw, 48f), "Champ de vision", settings.fov, 60, 100, settings.fov + "°"));
            if (fov != settings.fov) { settings.fov = fov; changed = true; }
            y1 += step;
            if (Ui.Button(new Rect(x1, y1, cw, 42f), Loc.F("Aide à l'écran : {0}", OnOff(settings.hints)), true, 18))
            { settings.hints = !settings.hints; changed = true; }
            y1 += 54f;
            if (Ui.Button(new Rect(x1, y1, cw, 42f), Loc.F("Flash et secousses de dégâts : {0}", OnOff(settings.screenShake)), true, 17))
            { settings.screenShake = !settings.screenShake; changed = true; }
            y1 += 54f;
            // Langue : changement immédiat, sans redémarrer
            if (Ui.Button(new Rect(x1, y1, cw, 42f), Loc.F("Langue : {0}", settings.lang == "en" ? "English" : "Français"), true, 18))
            { settings.lang = settings.lang == "en" ? "fr" : "en"; Loc.Set(settings.lang); Wiki.Rebuild(); changed = true; }
            y1 += 54f;
            if (Ui.Button(new Rect(x1, y1, cw, 42f), Loc.F("Avis de nouvelle version : {0}", OnOff(settings.checkUpdates)), true, 17))
            { settings.checkUpdates = !settings.checkUpdates; changed = true; }

            // ---- Colonne droite : affichage ----
            int rd = Mathf.RoundToInt(Ui.LabeledSlider(new Rect(x2, y2, cw, 48f), "Distance d'affichage", settings.renderDistance, 4, 10,
                Loc.F("{0} chunks  ({1} blocs)", settings.renderDistance, settings.renderDistance * 16)));
            if (rd != settings.renderDistance) { settings.renderDistance = rd; changed = true; }
            y2 += step;
            if (Ui.Button(new Rect(x2, y2, cw, 42f), Loc.F("Plein écran : {0}", OnOff(settings.fullscreen)), true, 18))
            { settings.fullscreen = !settings.fullscreen; changed = true; }
            y2 += 54f;
            if (Ui.Button(new Rect(x2, y2, cw, 42f), Loc.F("Synchronisation verticale : {0}", OnOff(settings.vsync)), true, 18))
            { settings.vsync = !settings.vsync; changed = true; }
            y2 += 54f;
            if (Ui.Button(new Rect(x2, y2, cw, 42f), Loc.F("Lissage des bords : {0}", settings.msaa == 0 ? OnOff(false) : settings.msaa + "x"), true, 18))
            { settings.msaa = settings.msaa == 0 ? 2 : settings.msaa == 2 ? 4 : 0; changed = true; }
            y2 += 54f;
            if (Ui.Button(new Rect(x2, y2, cw, 42f), Loc.F("Textures : {0}", packLoaded != null ? packLoaded.name : Loc.T("dessinées par le jeu")), true, 17))
                CyclePack();
            y2 += 54f;
            if (Ui.Button(new Rect(x2, y2, cw, 42f), Loc.F("Mode léger (petits PC) : {0}", OnOff(settings.lite)), true, 17))
            { settings.SetLite(!settings.lite); changed = true; }
            y2 += 54f;
            Ui.Shadowed(new Rect(x2, y2, cw, 50f), "Une distance plus faible améliore les performances sur les ordinateurs modestes.",
                new GUIStyle(Ui.small) { wordWrap = true });

            if (changed) { ApplySettings(); SaveSettings(); }

            if (Ui.Button(new Rect(sw / 2f - 160f, py + ph + 18f, 320f, 50f), "Retour", true, 21))
            { SaveSettings(); Back(); }
        }

        void DrawAchievements(float sw, float sh)
        {
            Title(sw, sh * 0.04f, Loc.F("Succès  {0} / {1}", Ach.Count, Achievements.All.Length));

            float pw = Mathf.Min(900f, sw - 60f);
            float px = (sw - pw) / 2f;
            float py = sh * 0.17f;
            float ph = sh * 0.66f;
            Ui.Panel(new Rect(px, py, pw, ph));

            float rowH = 74f;
            achScroll = GUI.BeginScrollView(new Rect(px + 8, py + 8, pw - 16, ph - 16), achScroll,
                new Rect(0, 0, pw - 40f, Achievements.All.Length * rowH));

            var atlas = world.Atlas;
            // The block atlas is treated as a 16×16 grid of tiles, each 1/16 of the texture in UV
            // space.
            float uv = 1f / 16f;
            for (int i = 0; i < Achievements.All.Length; i++)
            {
                var a = Achievements.All[i];
                bool done = Ach.Has(a.id);
                var row = new Rect(4, i * rowH, pw - 48f, rowH - 6f);
                GUI.color = done ? new Color(0.2f, 0.34f, 0.24f, 0.95f) : new Color(0.16f, 0.18f, 0.22f, 0.95f);
                GUI.DrawTexture(row, Texture2D.whiteTexture);
                // Locked achievements draw their icon at 35% opacity, and their row, title and
                // text use muted colours.
                GUI.color = done ? Color.white : new Color(1f, 1f, 1f, 0.35f);
                // The tile index maps to column tile % 16 and row tile / 16: tile 35 gives column
                // 3, row 2, i.e. UV offset (0.1875, 0.125).
                GUI.DrawTextureWithTexCoords(new Rect(row.x + 10, row.y + 8, 52, 52), atlas,
                    new Rect((a.tile % 16) * uv, (a.tile / 16) * uv, uv, uv));
                GUI.color = Color.white;

                var t = new GUIStyle(Ui.label) { fontSize = 20 };
                t.normal.textColor = done ? Ui.Gold : new Color(0.7f, 0.72f, 0.76f);
                GUI.Label(new Rect(row.x + 76, row.y + 8, row.width - 90, 26f), a.Title + (done ? "  ✓" : ""), t);

                var d = new GUIStyle(Ui.small);
                d.normal.textColor = done ? new Color(0.85f, 0.95f, 0.85f) : new Color(0.6f, 0.62f, 0.66f);
                GUI.Label(new Rect(row.x + 76, row.y + 36, row.width - 90, 24f), a.Desc, d);
            }
            GUI.EndScrollView();

            if (Ui.Button(new Rect(sw / 2f - 160f, py + ph + 16f, 320f, 48f), "Retour", true, 21)) Back();
        }

        void DrawCredits(float sw, float sh)
        {
            Title(sw, sh * 0.05f, "Crédits");

            float pw = Mathf.Min(820f, sw - 60f);
            float px = (sw - pw) / 2f;
            float py = sh * 0.2f;
            float ph = sh * 0.56f;
            Ui.Panel(new Rect(px, py, pw, ph));

            // Each credit line goes through Loc.T on its own, so every piece is looked up
            // separately for translation; the version number is added untranslated.
            string text =
                "RalnoLin " + Version + "\n\n" +
                Loc.T("Un jeu de Studio Brumevent\nConception : Pelinor\n") +
                Loc.T("Programmation : développé avec l'aide de Claude (Anthropic)\n\n") +
                Loc.T("Moteur : Unity\n") +
                Loc.T("Textures : pack de Kenney (kenney.nl), licence CC0 (domaine public)\n") +
                Loc.T("Icônes des dalles, escaliers, portes et toits : illustrations générées par IA\n") +
                Loc.T("Musique et la plupart des sons : synthétisés par le jeu\n") +
                Loc.T("Voix de zombies : Vornel et Tamrik (OpenGameArt, CC0) ; poule : Brisko (OpenGameArt, CC BY 3.0)\n") +
                Loc.T("Portes, coffres et coups : Kenney (kenney.nl, CC0)\n") +
                Loc.T("Modèles des créatures, interface et génération du monde : créés pour ce jeu\n\n") +
                Loc.T("RalnoLin est un jeu indépendant. Il n'est affilié ni à Mojang ni à Microsoft.\n") +
                Loc.T("Aucun élément de Minecraft (textures, sons, code) n'est utilisé.\n\n") +
                Loc.T("Merci d'avoir joué !");

            var st = new GUIStyle(Ui.small) { fontSize = 17, wordWrap = true, alignment = TextAnchor.UpperCenter };
            Ui.Shadowed(new Rect(px + 30, py + 24, pw - 60, ph - 48), text, st);

            float by = py + ph + 18f;
            if (Ui.Button(new Rect(sw / 2f - 160f, by, 320f, 48f), "Retour", true, 20)) Back();
        }

        void DrawWiki(float sw, float sh)
        {
            Title(sw, sh * 0.02f, "Wiki");
            float pw = Mathf.Min(1180f, sw - 40f);
            float px = (sw - pw) / 2f;
            float py = sh * 0.14f;
            float ph = sh * 0.74f;
            // Layout and scrolling inside the wiki panel are left to Wiki.Draw; this page only
            // sizes the panel and supplies the block atlas for icons.
            Wiki.Draw(new Rect(px, py, pw, ph), world.Atlas);
            float by = py + ph + 14f;
            if (Ui.Button(new Rect(sw / 2f - 160f, by, 320f, 46f), "Retour", true, 21)) Back();
        }
    }
}
