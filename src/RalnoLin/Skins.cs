/*
 * Keeps the appearance palettes and packs one index per palette into a single int, four bits each.
 * DrawPreview unpacks that int and clamps every index to its palette. It then paints the figure as
 * tinted white rectangles through Unity's immediate-mode GUI, so it must run inside OnGUI, and it
 * resets GUI.color to white on exit.
 */
using UnityEngine;

namespace RalnoLin
{
    // L'apparence du joueur (page Personnage) : teint, coiffure, cheveux, chemise, pantalon.
    // Les cinq choix voyagent vers les autres joueurs en un seul entier (4 bits chacun).
    public static class Skins
    {
        public static readonly Color[] Tones =
        {
            new Color(0.98f, 0.85f, 0.74f), new Color(0.92f, 0.74f, 0.6f), new Color(0.8f, 0.6f, 0.45f),
            new Color(0.66f, 0.47f, 0.33f), new Color(0.5f, 0.34f, 0.23f), new Color(0.34f, 0.23f, 0.16f)
        };
        /// <summary>
        /// The style index selects the hair branch in DrawPreview: 0, 1 and 2 each have their own
        /// shape, and any other value draws the shaved look.
        /// </summary>
        public static readonly string[] StyleNames = { "Court", "Long", "En pointes", "Rasé" };
        public static readonly Color[] Hair =
        {
            new Color(0.1f, 0.08f, 0.07f), new Color(0.36f, 0.23f, 0.13f), new Color(0.6f, 0.42f, 0.24f), new Color(0.93f, 0.8f, 0.5f),
            new Color(0.72f, 0.3f, 0.14f), new Color(0.78f, 0.78f, 0.8f), new Color(0.3f, 0.45f, 0.85f), new Color(0.85f, 0.35f, 0.6f)
        };
        public static readonly Color[] Shirts =
        {
            new Color(0.2f, 0.55f, 0.85f), new Color(0.85f, 0.25f, 0.2f), new Color(0.25f, 0.65f, 0.3f), new Color(0.95f, 0.8f, 0.25f),
            new Color(0.55f, 0.3f, 0.7f), new Color(0.95f, 0.55f, 0.2f), new Color(0.92f, 0.92f, 0.92f), new Color(0.2f, 0.2f, 0.22f),
            new Color(0.1f, 0.7f, 0.7f), new Color(0.9f, 0.45f, 0.6f), new Color(0.5f, 0.35f, 0.22f), new Color(0.45f, 0.5f, 0.55f)
        };
        public static readonly Color[] Pants =
        {
            new Color(0.2f, 0.25f, 0.45f), new Color(0.15f, 0.15f, 0.17f), new Color(0.42f, 0.3f, 0.2f), new Color(0.35f, 0.4f, 0.3f),
            new Color(0.55f, 0.55f, 0.58f), new Color(0.5f, 0.15f, 0.15f), new Color(0.75f, 0.68f, 0.52f), new Color(0.25f, 0.45f, 0.65f)
        };

        /// <summary>
        /// Each field keeps only its low four bits. Tone 2, style 1, hair 3, shirt 5 and pants 0
        /// pack to 2 + 16 + 768 + 20480 = 21266, and a value of 17 would be stored as 1.
        /// </summary>
        public static int Pack(int tone, int style, int hair, int shirt, int pants)
        {
            return (tone & 15) | (style & 15) << 4 | (hair & 15) << 8 | (shirt & 15) << 12 | (pants & 15) << 16;
        }

        /// <summary>
        /// The shift applies before the mask, and a stored 15 for the twelve shirts is clamped to
        /// 11.
        /// </summary>
        static int Part(int packed, int shift, int count) { return Mathf.Clamp(packed >> shift & 15, 0, count - 1); }

        // Le personnage de face, en pavés de couleur (16 × 32 unités : tête, corps, bras, jambes).
        public static void DrawPreview(Rect r, int packed)
        {
            Color tone = Tones[Part(packed, 0, Tones.Length)], hair = Hair[Part(packed, 8, Hair.Length)];
            Color shirt = Shirts[Part(packed, 12, Shirts.Length)], pants = Pants[Part(packed, 16, Pants.Length)];
            int style = Part(packed, 4, StyleNames.Length);
            // Size of one grid unit in pixels, keeping the 16 × 32 figure's proportions: a 100 ×
            // 100 rect gives u = 3.125 and a 50 × 100 figure centred with x0 = r.x + 25.
            float u = Mathf.Min(r.width / 16f, r.height / 32f);
            float x0 = r.x + (r.width - 16f * u) / 2f, y0 = r.y + (r.height - 32f * u) / 2f;
            Color shade = new Color(0.8f, 0.8f, 0.8f);
            // Box coordinates are grid units from the figure's top left, with y growing downward.
            Box(x0, y0, u, 4, 0, 8, 8, tone);                                   // tête
            Box(x0, y0, u, 5, 4, 1, 1, new Color(0.15f, 0.2f, 0.35f));          // yeux
            Box(x0, y0, u, 10, 4, 1, 1, new Color(0.15f, 0.2f, 0.35f));
            // Spikes sit at y = -1, one unit above the head, and the shaved top is the skin tone
            // shifted 35 % toward the hair colour.
            if (style == 0) Box(x0, y0, u, 4, 0, 8, 2, hair);
            else if (style == 1) { Box(x0, y0, u, 4, 0, 8, 2, hair); Box(x0, y0, u, 3, 0, 1, 10, hair); Box(x0, y0, u, 12, 0, 1, 10, hair); }
            else if (style == 2) { Box(x0, y0, u, 4, 0, 8, 1, hair); for (int i = 0; i < 4; i++) Box(x0, y0, u, 4 + i * 2, -1, 1, 1, hair); }
            else Box(x0, y0, u, 4, 0, 8, 1, Color.Lerp(tone, hair, 0.35f));
            Box(x0, y0, u, 4, 8, 8, 12, shirt);                                 // corps
            // Multiplying by shade darkens red, green and blue by 0.8 and leaves alpha at 1.
            Box(x0, y0, u, 0, 8, 4, 9, shirt * shade);                          // bras
            Box(x0, y0, u, 12, 8, 4, 9, shirt * shade);
            Box(x0, y0, u, 0, 17, 4, 3, tone);                                  // mains
            Box(x0, y0, u, 12, 17, 4, 3, tone);
            Box(x0, y0, u, 4, 20, 4, 10, pants);                                // jambes
            Box(x0, y0, u, 8, 20, 4, 10, pants * shade);
            Box(x0, y0, u, 4, 30, 8, 2, new Color(0.22f, 0.16f, 0.12f));        // chaussures
            // Restores the tint so that later GUI calls are not coloured by the last box.
            GUI.color = Color.white;
        }

        static void Box(float x0, float y0, float u, float x, float y, float w, float h, Color c)
        {
            GUI.color = c;
            GUI.DrawTexture(new Rect(x0 + x * u, y0 + y * u, w * u, h * u), Texture2D.whiteTexture);
        }
    }
}
