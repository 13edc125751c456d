/*
 * Builds the shared IMGUI look once and draws the common widgets with it: Init fills every style
 * field on its first call, and Button, Panel, Bar and LabeledSlider call it before drawing. Styles
 * are plain text styles copied from the skin label, flat colour fills, or both combined. Button
 * keeps one cached copy per font size and state in a dictionary. ShadowedColor briefly swaps a
 * shared style's text colour and then puts it back, so other callers never see the change. Because
 * Text copies GUI.skin.label, the first Init call has to happen inside OnGUI.
 */
using System.Collections.Generic;
using UnityEngine;

namespace RalnoLin
{
    // Habillage commun de l'interface : panneaux sombres translucides, titres dorés,
    // pastilles vertes / ambrées / rouges. Tout texte dessiné ici passe par Loc.T.
    public static class Ui
    {
        public static readonly Color Accent = new Color(0.36f, 0.66f, 1f);
        public static readonly Color Bad = new Color(0.95f, 0.36f, 0.3f);
        public static readonly Color Dim = new Color(0.72f, 0.77f, 0.86f);
        public static readonly Color Gold = new Color(1f, 0.82f, 0.3f);
        public static readonly Color Good = new Color(0.45f, 0.88f, 0.5f);
        public static readonly Color Muted = new Color(0.6f, 0.64f, 0.72f);
        public static readonly Color Warn = new Color(1f, 0.7f, 0.25f);

        /// <summary>
        /// Public styles stay null until Init has run, so a caller that draws with them directly
        /// must call Init first.
        /// </summary>
        public static GUIStyle label, small, title, big, center, field;
        public static GUIStyle panel, shadow, bubble, tooltip;
        public static GUIStyle card, cardHover, cardOk, cardOkHover, cardSel;
        public static GUIStyle pill, pillOn, pillWarn, pillBad;
        public static GUIStyle slot, slotHover, slotSel, barBg, btnPrimary;

        /// <summary>
        /// These button variants serve only as templates for the per-size copies that Button
        /// caches.
        /// </summary>
        static GUIStyle button, buttonDim, buttonPrimaryDim, smallRight;
        /// <summary>
        /// Resized button styles, keyed by font size and the two flags, so repeated frames reuse
        /// one style instead of allocating a new one.
        /// </summary>
        static readonly Dictionary<int, GUIStyle> sized = new Dictionary<int, GUIStyle>();

        // Appelé à chaque image : les styles ne sont faits qu'une fois.
        public static void Init()
        {
            // label is assigned first, so a non-null label means the whole set has already been
            // built.
            if (label != null) return;
            label = Text(18, FontStyle.Normal, TextAnchor.UpperLeft, Color.white);
            small = Text(15, FontStyle.Normal, TextAnchor.UpperLeft, new Color(0.9f, 0.92f, 0.96f));
            title = Text(26, FontStyle.Bold, TextAnchor.UpperLeft, Color.white);
            big = Text(56, FontStyle.Bold, TextAnchor.MiddleCenter, Color.white);
            center = Text(20, FontStyle.Normal, TextAnchor.MiddleCenter, Color.white);
            field = Fill(Text(18, FontStyle.Normal, TextAnchor.MiddleLeft, Color.white), new Color(0.03f, 0.04f, 0.07f, 0.85f));

            panel = Fill(null, new Color(0.08f, 0.1f, 0.14f, 0.9f));
            shadow = Fill(null, new Color(0f, 0f, 0f, 0.35f));
            bubble = Fill(null, new Color(0.05f, 0.07f, 0.1f, 0.62f));
            tooltip = Fill(null, new Color(0.06f, 0.08f, 0.12f, 0.96f));
            card = Fill(null, new Color(0.16f, 0.19f, 0.25f, 0.9f));
            cardHover = Fill(null, new Color(0.22f, 0.26f, 0.34f, 0.92f));
            cardOk = Fill(null, new Color(0.15f, 0.27f, 0.2f, 0.9f));
            cardOkHover = Fill(null, new Color(0.2f, 0.36f, 0.26f, 0.92f));
            cardSel = Fill(null, new Color(0.55f, 0.42f, 0.12f, 0.95f));
            pill = Fill(null, new Color(0.22f, 0.25f, 0.32f, 0.9f));
            pillOn = Fill(null, new Color(0.18f, 0.42f, 0.26f, 0.95f));
            pillWarn = Fill(null, new Color(0.5f, 0.36f, 0.1f, 0.92f));
            pillBad = Fill(null, new Color(0.55f, 0.15f, 0.14f, 0.92f));
            slot = Fill(null, new Color(0.12f, 0.14f, 0.19f, 0.85f));
            slotHover = Fill(null, new Color(0.2f, 0.24f, 0.32f, 0.9f));
            slotSel = Fill(null, new Color(0.62f, 0.48f, 0.14f, 0.95f));
            barBg = Fill(null, new Color(0f, 0f, 0f, 0.55f));
            btnPrimary = Fill(Text(20, FontStyle.Bold, TextAnchor.MiddleCenter, Color.white), new Color(0.2f, 0.5f, 0.85f, 0.95f));

            button = Fill(Text(20, FontStyle.Normal, TextAnchor.MiddleCenter, Color.white), new Color(0.22f, 0.27f, 0.36f, 0.92f));
            buttonDim = Fill(Text(20, FontStyle.Normal, TextAnchor.MiddleCenter, Muted), new Color(0.14f, 0.16f, 0.21f, 0.85f));
            buttonPrimaryDim = Fill(Text(20, FontStyle.Bold, TextAnchor.MiddleCenter, Muted), new Color(0.16f, 0.26f, 0.4f, 0.85f));
            smallRight = new GUIStyle(small) { alignment = TextAnchor.UpperRight };
        }

        static GUIStyle Text(int size, FontStyle fs, TextAnchor a, Color c)
        {
            // Copying the skin's label keeps its padding and wrapping, and only the size, weight,
            // anchor and normal text colour change.
            GUIStyle s = new GUIStyle(GUI.skin.label) { fontSize = size, fontStyle = fs, alignment = a };
            s.normal.textColor = c;
            return s;
        }

        static GUIStyle Fill(GUIStyle s, Color c)
        {
            // A 1×1 texture stretched as the style background gives a flat fill of colour c,
            // transparency included.
            Texture2D t = new Texture2D(1, 1, TextureFormat.RGBA32, false);
            t.SetPixel(0, 0, c);
            t.Apply();
            // With no text style given, the base is GUIStyle.none, so pure fills carry no padding
            // or font settings from the skin.
            if (s == null) s = new GUIStyle(GUIStyle.none);
            s.normal.background = t;
            return s;
        }

        // Même échelle qu'InventoryUI.UiScale : l'inventaire teste la souris avec la sienne.
        public static float Scale()
        {
            // With a 1080-pixel screen the scale is 1.08. A 600-pixel screen clamps to 0.75 and a
            // 2160-pixel screen clamps to 1.8.
            return Mathf.Clamp(Screen.height / 1000f, 0.75f, 1.8f);
        }

        // `lit` ne change que l'aspect (onglet choisi, action possible) : le bouton répond toujours.
        public static bool Button(Rect r, string text, bool lit = true, int fontSize = 20, bool primary = false)
        {
            Init();
            // The two low bits hold the flags and the rest holds the size. Size 20 gives 80 for
            // dim, 81 for lit, 82 for primary dim and 83 for primary lit, so no two combinations
            // share a key.
            int key = fontSize * 4 + (primary ? 2 : 0) + (lit ? 1 : 0);
            if (!sized.TryGetValue(key, out GUIStyle s))
            {
                // The template depends on both flags, and the copy only overrides the font size.
                s = new GUIStyle(primary ? (lit ? btnPrimary : buttonPrimaryDim) : (lit ? button : buttonDim)) { fontSize = fontSize };
                sized[key] = s;
            }
            // The label goes through Loc.T on every call, so callers pass the untranslated text.
            return GUI.Button(r, Loc.T(text), s);
        }

        public static void Box(Rect r, GUIStyle s)
        {
            GUI.Box(r, GUIContent.none, s);
        }

        public static void Panel(Rect r)
        {
            Init();
            // The shadow is drawn first, 3 px wider on each side and shifted 4 px down. Once the
            // panel covers it, only a 3 px margin at each side and an 8 px strip below the bottom
            // remain visible.
            Box(new Rect(r.x - 3f, r.y + 4f, r.width + 6f, r.height + 4f), shadow);
            Box(r, panel);
        }

        public static void Bar(Rect r, float frac, Color c)
        {
            Init();
            Box(r, barBg);
            Color old = GUI.color;
            // Multiplying by the current GUI.color keeps the fill faded when the surrounding UI is
            // faded.
            GUI.color = new Color(c.r * old.r, c.g * old.g, c.b * old.b, c.a * old.a);
            // The fill sits 2 px inside the background and frac is clamped to 0..1. For example, a
            // 104 px bar at frac 0.5 fills 50 px.
            GUI.DrawTexture(new Rect(r.x + 2f, r.y + 2f, (r.width - 4f) * Mathf.Clamp01(frac), r.height - 4f), Texture2D.whiteTexture);
            GUI.color = old;
        }

        public static void DimScreen(float sw, float sh, float alpha)
        {
            Color old = GUI.color;
            // Only the alpha comes from the caller, scaled by the current GUI alpha, and the
            // overlay is always black.
            GUI.color = new Color(0f, 0f, 0f, alpha * old.a);
            GUI.DrawTexture(new Rect(0f, 0f, sw, sh), Texture2D.whiteTexture);
            GUI.color = old;
        }

        public static void Shadowed(Rect r, string text, GUIStyle s)
        {
            // The shadowed text uses the style's own normal text colour.
            ShadowedColor(r, text, s, s.normal.textColor);
        }

        // Le texte, doublé d'une ombre décalée qui le détache du décor.
        public static void ShadowedColor(Rect r, string text, GUIStyle s, Color c)
        {
            text = Loc.T(text);
            // The style is shared, so its colour is saved here and restored at the end, after
            // being swapped for the shadow pass and the text pass.
            Color old = s.normal.textColor;
            // The shadow follows the text's transparency: a text alpha of 0.5 gives a shadow alpha
            // of 0.4.
            s.normal.textColor = new Color(0f, 0f, 0f, 0.8f * c.a);
            GUI.Label(new Rect(r.x + 1.5f, r.y + 1.5f, r.width, r.height), text, s);
            s.normal.textColor = c;
            GUI.Label(r, text, s);
            s.normal.textColor = old;
        }

        // Libellé à gauche, valeur à droite, curseur dessous ; renvoie la nouvelle valeur.
        public static float LabeledSlider(Rect r, string labelText, float value, float min, float max, string valueText)
        {
            Init();
            // The top half holds the label and the value on one line. The bottom half holds the
            // slider, inset 2 px from its top and bottom.
            float h = r.height * 0.5f;
            Shadowed(new Rect(r.x, r.y, r.width, h), labelText, small);
            // The value is drawn in the same rectangle as the label, but right-aligned and in
            // gold, so the two share a line without overlapping when short.
            ShadowedColor(new Rect(r.x, r.y, r.width, h), valueText, smallRight, Gold);
            return GUI.HorizontalSlider(new Rect(r.x, r.y + h + 2f, r.width, h - 4f), value, min, max);
        }
    }
}
