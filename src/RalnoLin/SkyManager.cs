/*
 * Colours the sky and moves a sun and moon quad each frame. Init must run first: it builds one
 * quad mesh shared by both bodies, gives each a double-sided cutout material, makes pixel-disc
 * fallback textures and applies the pack. SetPack can swap the textures later. LateUpdate reads
 * daylight, dimension and weather from the game and writes the colour to the camera background,
 * the fog and a global shader value. It then places the two bodies opposite each other around the
 * camera.
 */
using System.Collections.Generic;
using UnityEngine;

namespace RalnoLin
{
    // Le ciel : sa couleur suit l'heure (nuit, aube, jour, crépuscule), la pluie l'assombrit,
    // l'éclair l'illumine ; le soleil et la lune (ceux du pack de textures s'il en a) font le
    // tour du monde. Dans l'Éther, un crépuscule violet permanent sans astre.
    public class SkyManager : MonoBehaviour
    {
        static readonly Color Night = new Color(0.02f, 0.03f, 0.08f), Day = new Color(0.53f, 0.74f, 0.98f),
            Dusk = new Color(0.95f, 0.5f, 0.3f), Rain = new Color(0.42f, 0.46f, 0.52f), Ether = new Color(0.27f, 0.15f, 0.38f);
        /// <summary>
        /// Left null until Init runs, so LateUpdate does nothing before then.
        /// </summary>
        Camera cam;
        Transform sun, moon;
        Material sunMat, moonMat;
        Texture2D defSun, defMoon;

        public void Init(Camera c, ResourcePack.Loaded pack)
        {
            cam = c;
            var m = new Mesh { name = "astre" };
            // A unit square centred on the origin in the XY plane, with UVs covering the whole
            // texture.
            m.SetVertices(new List<Vector3> { new Vector3(-0.5f, -0.5f, 0), new Vector3(-0.5f, 0.5f, 0), new Vector3(0.5f, 0.5f, 0), new Vector3(0.5f, -0.5f, 0) });
            m.SetUVs(0, new List<Vector2> { new Vector2(0, 0), new Vector2(0, 1), new Vector2(1, 1), new Vector2(1, 0) });
            m.SetTriangles(new List<int> { 0, 1, 2, 0, 2, 3 }, 0);
            m.RecalculateBounds();
            sun = Body("Soleil", m, out sunMat);
            moon = Body("Lune", m, out moonMat);
            defSun = Disc(new Color(1f, 0.95f, 0.7f), new Color(1f, 0.8f, 0.3f), false);
            defMoon = Disc(new Color(0.86f, 0.88f, 0.92f), new Color(0.62f, 0.65f, 0.72f), true);
            SetPack(pack);
        }

        Transform Body(string name, Mesh m, out Material mat)
        {
            var go = new GameObject(name);
            go.transform.SetParent(transform, false);
            go.transform.localScale = Vector3.one * 36f;
            go.AddComponent<MeshFilter>().sharedMesh = m;
            var mr = go.AddComponent<MeshRenderer>();
            mat = Mats.Make("Shaders/AetherionHeld", null);
            // Culling is off so that either face of the quad shows, and the 0.5 cutoff drops the
            // transparent corners of the disc.
            mat.SetFloat("_Cull", 0f); mat.SetFloat("_Cutoff", 0.5f);
            mr.sharedMaterial = mat;
            mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            mr.receiveShadows = false;
            return go.transform;
        }

        // Astre par défaut : un disque pixelisé (la lune a ses taches).
        static Texture2D Disc(Color core, Color rim, bool spots)
        {
            const int S = 16;
            var tex = new Texture2D(S, S, TextureFormat.RGBA32, false) { filterMode = FilterMode.Point, wrapMode = TextureWrapMode.Clamp };
            var px = new Color32[S * S];
            for (int y = 0; y < S; y++)
                for (int x = 0; x < S; x++)
                {
                    // Distance from the texture centre at 7.5: under 5.5 is core, under 7.5 is
                    // rim, and anything beyond is transparent. For example, pixel (1, 7) is about
                    // 6.5 away and gets the rim colour.
                    float dx = x - 7.5f, dy = y - 7.5f, d = Mathf.Sqrt(dx * dx + dy * dy);
                    Color c = d < 5.5f ? core : d < 7.5f ? rim : new Color(0, 0, 0, 0);
                    // Spots fall on core pixels where 7x + 13y is a multiple of 11, such as (5,
                    // 10) with 165, plus the single pixel (6, 9).
                    if (spots && d < 5.5f && ((x * 7 + y * 13) % 11 == 0 || (x == 6 && y == 9))) c = rim;
                    px[y * S + x] = c;
                }
            tex.SetPixels32(px);
            tex.Apply(false, false);
            return tex;
        }

        public void SetPack(ResourcePack.Loaded pack)
        {
            // The materials exist only after Init, so an earlier call is ignored.
            if (sunMat == null) return;
            sunMat.mainTexture = pack != null && pack.sun != null ? pack.sun : defSun;
            moonMat.mainTexture = pack != null && pack.moon != null ? pack.moon : defMoon;
        }

        void LateUpdate()
        {
            Game g = Game.I;
            if (g == null || cam == null) return;
            bool ether = g.CurrentDimension == 1;
            float day = g.Daylight;
            Color sky;
            if (ether) sky = Ether;
            else
            {
                sky = Color.Lerp(Night, Day, day);
                // The dusk weight peaks at 0.45 when daylight is 0.5 and is zero once daylight is
                // 0.25 or more away from it: at 0.6 it is 0.6 × 0.45 = 0.27.
                sky = Color.Lerp(sky, Dusk, Mathf.Clamp01(1f - Mathf.Abs(day - 0.5f) * 4f) * 0.45f);
                // The rain grey is dimmed to a quarter at full night and blended in by up to 65 %
                // of the weather intensity.
                sky = Color.Lerp(sky, Rain * Mathf.Lerp(0.25f, 1f, day), Weather.Intensity * 0.65f);
                sky = Color.Lerp(sky, Color.white, Weather.Flash * 0.6f);
            }
            cam.backgroundColor = sky;
            RenderSettings.fogColor = sky;
            Shader.SetGlobalFloat("_AC_Daylight", ether ? 0.35f : day);

            // Midi au quart de la journée : le soleil se lève à l'est (+X) et se couche à l'ouest.
            float a = g.TimeOfDay * Mathf.PI * 2f;
            // The 0.15 on z tilts the path, so the bodies never pass exactly overhead.
            var dir = new Vector3(Mathf.Cos(a), Mathf.Sin(a), 0.15f);
            dir.Normalize();
            Vector3 eye = cam.transform.position;
            sun.gameObject.SetActive(!ether);
            moon.gameObject.SetActive(!ether);
            // Both stay 300 units from the camera, with the moon opposite the sun, so walking
            // never brings them nearer.
            sun.position = eye + dir * 300f;
            moon.position = eye - dir * 300f;
            sun.LookAt(eye);
            moon.LookAt(eye);
        }
    }
}
