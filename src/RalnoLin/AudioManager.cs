/*
 * Synthesizes nearly every game sound at startup, mixing filtered-noise bursts, gliding tones and
 * formant voices into fixed-seed buffers at 22050 Hz, then stores each sound id as an array of
 * variant clips. BuildReal then replaces some ids with segments cut from recordings in
 * Resources/Sounds, but only when those files load. Init must run before any playback: it builds
 * the clips, creates a round-robin pool of 16 spatial sources, and creates separate 2D sources for
 * one-shots, wind, rain and music. Each frame, Update eases the wind and rain loop volumes toward
 * targets taken from the game state and plays an occasional procedural phrase of cached notes.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace RalnoLin {
    // Audio principalement procédural.
    //
    // Chaque son est synthétisé à l'exécution (grains de bruit filtré + noyau, sinus
    // enveloppés, voix à formants) puis joué à travers un petit pool de sources. Quelques
    // sons sont remplacés par des échantillons chargés depuis Resources/Sounds. Les variantes
    // évitent la répétition mécanique ; les sources 3D sont atténuées linéairement, sans Doppler.
    // Boucles : pluie et vent.
    public class AudioManager : MonoBehaviour
    {
        // Valeur du curseur Audio.
        public float volume = 0.7f;
        /// <summary>
        /// When false, Update skips the procedural phrases and PlayMusicClip does nothing, but the
        /// wind and rain loops keep running.
        /// </summary>
        public bool music = true;

        /// <summary>
        /// Sample rate of every synthesized buffer; each generator sizes its buffer as duration
        /// times SR, so 0.09 s gives 1984 samples.
        /// </summary>
        const int SR = 22050;
        /// <summary>
        /// The member order matches the per-material arrays in Build; Name turns a member into the
        /// lowercase key suffix used there.
        /// </summary>
        public enum Mat { Soft, Sand, Stone, Wood, Glass }
        /// <summary>
        /// Maps each sound id to its variants; Pick chooses one uniformly, so three entries give
        /// each a one-in-three chance.
        /// </summary>
        readonly Dictionary<string, AudioClip[]> clips = new();
        /// <summary>
        /// Sixteen 3D sources reused in turn; a new sound takes the next one even if it is still
        /// playing.
        /// </summary>
        AudioSource[] pool;
        /// <summary>
        /// next is the pool index for the following Play call, wrapped modulo the pool length.
        /// </summary>
        AudioSource rainSrc; int next;
        AudioSource flat, wind, musicSrc;  // 2D one-shots, vent d'extérieur, musique de fond
        /// <summary>
        /// Seconds left before the next musical phrase may start, so the first phrase waits 12 s;
        /// it is reset to 40–89 s after each phrase.
        /// </summary>
        float musicT = 12f;
        /// <summary>
        /// The fixed seed makes the sequence of variant, pitch and note choices repeat from run to
        /// run.
        /// </summary>
        System.Random rng = new System.Random(5);

        // --- couche musicale procédurale : échelle pentatonique (jouable dans n'importe quel ordre)
        readonly Dictionary<int, AudioClip> notes = new();
        /// <summary>
        /// Semitone offsets above the phrase root, reaching 16, which is more than an octave.
        /// </summary>
        static readonly int[] Scale = { 0, 2, 4, 7, 9, 12, 14, 16 }; // demi-tons
        // Phrase en cours : on en joue plusieurs notes avec un gros silence entre les phrases.
        float phraseLeft = 0, noteT = 0; int phraseRoot = 0;

        // --- synthèse

        // Grain de bruit filtré passe-bas, avec un « thump » sinus descendant et un tintement optionnels.
        float[] Burst(float dur, float cutoff, float decay, float thumpHz, float thumpAmt, int seed, float ping = 0f) {
            // A one-pole low-pass smooths white noise, with cutoff as the smoothing factor, so
            // 0.85 sounds bright and 0.12 sounds dull. The envelope ramps in over 40 samples to
            // avoid a click, then decays as exp(-decay·u) over the normalized position u.
            int n = (int)(dur * SR);
            float[] d = new float[n];
            var r = new System.Random(seed);
            float lp = 0;
            for (int i = 0; i < n; i++) {
                float u = i / (float)n;
                float env = Mathf.Exp(-u * decay) * Mathf.Clamp01(i / 40f);
                float w = (float)(r.NextDouble() * 2 - 1);
                lp += (w - lp) * cutoff;
                float s = lp * env;
                // The thump's pitch slides down to half of thumpHz by the end of the burst, giving
                // a falling body tone under the noise.
                if (thumpAmt > 0) s += Mathf.Sin(2 * Mathf.PI * thumpHz * (1 - u * .5f) * i / SR) * env * thumpAmt;
                if (ping > 0) s += Mathf.Sin(2 * Mathf.PI * ping * i / SR) * env * .25f;
                d[i] = s;
            }
            return Normalize(d, .9f);
        }

        // Sinus glissant de f0 à f1, avec souffle, trémolo et part de dent de scie optionnels.
        float[] Tone(float dur, float f0, float f1, float decay, float noiseAmt, int seed, float tremolo = 0f, float saw = 0f) {
            // A running phase accumulates the interpolated frequency, so the glide from f0 to f1
            // stays continuous instead of jumping the way sin(f·t) would.
            int n = (int)(dur * SR);
            float[] d = new float[n];
            var r = new System.Random(seed);
            float ph = 0, nz = 0;
            for (int i = 0; i < n; i++) {
                float u = i / (float)n;
                ph += Mathf.Lerp(f0, f1, u) / SR;
                float s = Mathf.Sin(2 * Mathf.PI * ph);
                // ph % 1 · 2 − 1 is a sawtooth on the same phase, and saw blends it into the sine
                // from 0 (pure sine) to 1 (pure saw).
                if (saw > 0) s = Mathf.Lerp(s, ph % 1f * 2 - 1, saw);
                float env = Mathf.Exp(-u * decay) * Mathf.Clamp01(i / 60f);
                // Tremolo swings the level between 0.3 and 1.0 at the tremolo rate.
                if (tremolo > 0) env *= .65f + .35f * Mathf.Sin(2 * Mathf.PI * tremolo * i / SR);
                float w = (float)(r.NextDouble() * 2 - 1);
                // The breath noise is smoothed with a fixed factor of 0.2 before noiseAmt scales
                // it in.
                nz += (w - nz) * .2f;
                d[i] = (s + nz * noiseAmt) * env;
            }
            return Normalize(d, .9f);
        }

        /// <summary>
        /// Scales the buffer in place so its largest absolute sample equals peak. The 0.0001 floor
        /// on max prevents division by zero, so an all-zero buffer stays zero.
        /// </summary>
        static float[] Normalize(float[] d, float peak) {
            float max = 0.0001f;
            for (int i = 0; i < d.Length; i++) max = Mathf.Max(max, Mathf.Abs(d[i]));
            float k = peak / max;
            for (int i = 0; i < d.Length; i++) d[i] *= k;
            return d;
        }

        /// <summary>
        /// Wraps a mono buffer in a non-streamed clip at SR; Verify, Pick and the playback methods
        /// rely on these clips.
        /// </summary>
        AudioClip Clip(string name, float[] data) {
            var c = AudioClip.Create(name, data.Length, 1, SR, false);
            c.SetData(data, 0);
            return c;
        }

        /// <summary>
        /// Each variant is named id plus its index, such as hit0 and hit1, and any earlier entry
        /// for id is replaced.
        /// </summary>
        void Add(string id, params float[][] variants) {
            var arr = new AudioClip[variants.Length];
            for (int i = 0; i < arr.Length; i++) arr[i] = Clip(id + i, variants[i]);
            clips[id] = arr;
        }

        /// <summary>
        /// Must run before the sources in Init read clips["wind"] and clips["rain"]. Ids are
        /// composed as a prefix plus a material name, which Step, Dig, Break and Place rebuild
        /// through Name(MatOf(...)).
        /// </summary>
        void Build() {
            // paramètres par matière : coupure du bruit, fréquence du « thump », tintement
            float[] cut = { .12f, .45f, .55f, .22f, .85f };
            // A thump frequency of 0 marks materials with no low body tone; th below then turns
            // the thump amount off for them.
            float[] thump = { 90, 0, 70, 140, 0 };
            float[] ping = { 0, 0, 0, 0, 1700 };
            string[] mats = { "soft", "sand", "stone", "wood", "glass" };
            for (int m = 0; m < 5; m++) {
                // Each material has its own seed base (0, 31, 62, 93, 124), and s+1 through s+8
                // give distinct noise to every variant.
                int s = m * 31;
                float th = thump[m] > 0 ? .6f : 0f;
                // Footsteps use three slightly different cutoffs and lengths, so successive steps
                // do not sound identical.
                Add("step_" + mats[m], Burst(.09f, cut[m], 22, thump[m], th * .5f, s + 1, ping[m]),
                                       Burst(.09f, cut[m] * .9f, 24, thump[m], th * .5f, s + 2, ping[m]),
                                       Burst(.1f, cut[m] * 1.1f, 20, thump[m], th * .5f, s + 3, ping[m]));
                Add("dig_" + mats[m], Burst(.13f, cut[m], 16, thump[m], th, s + 4, ping[m]),
                                      Burst(.13f, cut[m] * 1.1f, 15, thump[m], th, s + 5, ping[m]));
                // Break bursts are about three times longer with a slower decay (8–9 against 16),
                // which makes them carry longer than dig bursts.
                Add("break_" + mats[m], Burst(.3f, cut[m], 9, thump[m], th * 1.2f, s + 6, ping[m]),
                                        Burst(.32f, cut[m] * 1.05f, 8, thump[m], th * 1.2f, s + 7, ping[m]));
                Add("place_" + mats[m], Burst(.12f, cut[m] * .8f, 18, thump[m] * .8f, th * 1.4f + .3f, s + 8, ping[m] * .5f));
            }
            Add("splash", Burst(.35f, .5f, 7, 0, 0, 99), Burst(.4f, .45f, 6, 0, 0, 98));
            Add("land", Burst(.18f, .2f, 12, 60, 1.2f, 70));
            Add("hurt", Tone(.28f, 320, 170, 5, .25f, 11, 0, .35f));
            Add("death", Tone(.8f, 260, 70, 3, .3f, 12, 0, .5f));
            Add("eat", Burst(.07f, .6f, 14, 0, 0, 21), Burst(.07f, .55f, 14, 0, 0, 22), Burst(.07f, .65f, 14, 0, 0, 23));
            Add("pickup", Tone(.11f, 650, 1150, 7, 0, 31), Tone(.11f, 700, 1250, 7, 0, 32));
            Add("swing", Burst(.11f, .5f, 10, 0, 0, 41));
            Add("hit", Burst(.14f, .25f, 14, 110, 1, 51), Burst(.14f, .3f, 13, 120, 1, 52));
            Add("slime", Tone(.22f, 210, 120, 6, .1f, 71, 40), Tone(.25f, 190, 100, 6, .1f, 72, 34));
            Add("slimedeath", Tone(.4f, 260, 80, 5, .15f, 73, 38));
            // Voice arguments, in order: duration, pitch keys, three formant key sets, a fourth
            // key set, bandwidth, breath, growl rate and depth, vibrato rate and depth, attack,
            // release, seed and jitter.
            Add("zombie",
                Voice(1.15f, K(95, 90, 78, 55), K(520, 720, 560, 360), K(920, 1180, 900, 700), K(2400), 95, .28f, 27, .55f, 4, .04f, .14f, .55f, 61, .05f),
                Voice(1.3f, K(82, 100, 72, 46), K(420, 800, 620, 400), K(800, 1250, 980, 650), K(2300), 100, .3f, 21, .6f, 3.5f, .05f, .18f, .6f, 62, .06f),
                Voice(.85f, K(105, 92, 60), K(560, 640, 380), K(900, 1000, 700), K(2400), 90, .25f, 31, .5f, 4, .03f, .08f, .4f, 63, .05f),
                Voice(1f, K(112, 125, 85, 62), K(680, 800, 520), K(1050, 1250, 900), K(2500), 110, .42f, 36, .6f, 5, .05f, .1f, .45f, 64, .07f));
            Add("zombiehurt",
                Voice(.38f, K(160, 135, 95), K(720, 620, 470), K(1100, 1000, 850), K(2400), 110, .4f, 40, .6f, 6, .04f, .012f, .18f, 65, .08f),
                Voice(.32f, K(175, 140, 100), K(650, 700, 480), K(1050, 1100, 800), K(2400), 110, .45f, 36, .55f, 6, .04f, .01f, .16f, 66, .08f));
            Add("zombiedeath",
                Voice(1.4f, K(100, 88, 62, 38), K(600, 560, 400, 300), K(1000, 920, 760, 620), K(2300), 95, .3f, 17, .55f, 3, .04f, .06f, .85f, 67, .06f));
            Add("cow",
                Voice(1.6f, K(110, 128, 138, 126, 96), K(280, 430, 490, 450, 340), K(900, 880, 860, 840, 780), K(2400), 75, .07f, 0, 0, 5, .03f, .22f, .55f, 201, .015f),
                Voice(1.25f, K(122, 142, 150, 130, 102), K(300, 450, 500, 420, 330), K(920, 900, 880, 840, 790), K(2400), 75, .07f, 0, 0, 5.5f, .035f, .18f, .5f, 209, .015f),
                Voice(.75f, K(135, 155, 112), K(350, 520, 380), K(900, 900, 820), K(2400), 80, .08f, 0, 0, 4.5f, .03f, .1f, .35f, 210, .02f));
            Add("cowhurt",
                Voice(.45f, K(175, 215, 150), K(480, 680, 500), K(950, 1150, 900), K(2500), 85, .12f, 0, 0, 8, .05f, .03f, .2f, 202, .03f));
            Add("pig",
                Voice(.34f, K(165, 215, 185, 150), K(460, 400, 320, 300), K(850, 1200, 2000, 1800), K(2700), 120, .12f, 0, 0, 0, 0, .02f, .1f, 203, .03f),
                Voice(.42f, K(135, 112, 102, 92), K(520, 520, 470, 420), K(950, 1000, 1000, 900), K(2500), 110, .38f, 30, .5f, 0, 0, .03f, .15f, 204, .04f),
                Voice(.3f, K(185, 235, 200, 165), K(470, 410, 330, 300), K(880, 1250, 2050, 1850), K(2700), 120, .12f, 0, 0, 0, 0, .02f, .09f, 205, .03f));
            Add("pighurt",
                Voice(.6f, K(520, 900, 1050, 800, 480), K(300, 350, 330, 300, 300), K(2200, 2400, 2500, 2300, 2150), K(3200), 90, .1f, 0, 0, 12, .05f, .02f, .22f, 206, .02f));
            // Clucks are joined with silent gaps by Chain, so one clip holds one to three clucks.
            Add("chicken",
                Chain(Cluck(.1f, 720, 230), Gap(.07f), Cluck(.09f, 680, 231)),
                Chain(Cluck(.09f, 760, 232), Gap(.06f), Cluck(.09f, 700, 233), Gap(.08f), Cluck(.14f, 640, 234)),
                Chain(Cluck(.12f, 600, 235)));
            Add("chickenhurt",
                Voice(.42f, K(700, 1150, 950, 620), K(800, 950, 850, 700), K(1800, 2100, 1900, 1700), K(3000), 130, .3f, 0, 0, 22, .08f, .01f, .2f, 208, .05f));
            Add("villager",
                Voice(.34f, K(150, 178, 148), K(360, 420, 340), K(1200, 1500, 1250), K(2600), 105, .1f, 0, 0, 6, .02f, .05f, .14f, 301, .02f),
                Voice(.38f, K(140, 175, 195), K(380, 430, 420), K(1250, 1550, 1650), K(2600), 105, .1f, 0, 0, 6, .02f, .05f, .14f, 302, .02f),
                Voice(.3f, K(170, 150, 128), K(420, 380, 340), K(1400, 1300, 1150), K(2600), 105, .15f, 0, 0, 5, .02f, .04f, .12f, 303, .02f));
            Add("villagerhurt",
                Voice(.35f, K(240, 200, 150), K(600, 700, 520), K(1200, 1400, 1100), K(2600), 110, .2f, 0, 0, 9, .04f, .02f, .16f, 304, .03f));
            Add("horse",
                Voice(.95f, K(380, 650, 540, 300), K(450, 700, 650, 480), K(1900, 1500, 1300, 1100), K(2700), 120, .15f, 0, 0, 14, .05f, .03f, .4f, 401, .03f),
                Voice(.55f, K(220, 170), K(500, 450), K(1200, 1000), K(2500), 200, .65f, 0, 0, 0, 0, .02f, .25f, 402, .05f),
                Voice(.75f, K(330, 560, 460), K(480, 720, 640), K(1800, 1450, 1250), K(2700), 120, .18f, 0, 0, 12, .05f, .03f, .3f, 403, .03f));
            Add("horsehurt",
                Voice(.45f, K(600, 800, 500), K(700, 800, 650), K(1500, 1700, 1400), K(2800), 120, .2f, 0, 0, 18, .06f, .02f, .2f, 404, .04f));
            Add("wolf",
                Voice(2.3f, K(250, 400, 520, 540, 470, 330), K(420, 560, 640, 600, 500), K(1000, 1150, 1250, 1150, 1000), K(2600), 80, .07f, 0, 0, 5.2f, .03f, .35f, .9f, 801, .008f),
                Voice(.9f, K(95, 112, 86), K(520, 640, 480), K(950, 1100, 900), K(2400), 100, .35f, 30, .7f, 0, 0, .04f, .3f, 802, .06f),
                Voice(.28f, K(300, 460, 320), K(620, 820, 560), K(1100, 1300, 1000), K(2500), 100, .2f, 40, .4f, 0, 0, .01f, .1f, 803, .04f));
            Add("wolfhurt",
                Voice(.34f, K(520, 920, 600), K(700, 900, 650), K(1600, 1900, 1500), K(2800), 100, .15f, 0, 0, 16, .06f, .01f, .15f, 804, .05f));
            Add("guardian", Burst(1.1f, .1f, 2.6f, 52, 1.7f, 810, .15f), Burst(.9f, .13f, 3.2f, 62, 1.5f, 811, .1f));
            Add("guardianhurt", Burst(.32f, .28f, 11, 95, 1.5f, 812, .55f), Burst(.3f, .3f, 12, 105, 1.4f, 813, .6f));
            Add("guardiandeath", Burst(1.6f, .14f, 2.2f, 48, 1.8f, 814, .3f));
            Add("raid", Tone(1.7f, 150, 135, 1.4f, .04f, 901, 0, .9f), Tone(1.7f, 170, 150, 1.4f, .04f, 902, 0, .9f));
            Add("thunder", Thunder());
            Add("rain", Rain());
            Add("chest", Tone(.4f, 190, 120, 5, .25f, 311, 0, .7f));
            Add("ding", Tone(.7f, 1320, 1320, 4.5f, 0, 312), Tone(.7f, 1568, 1568, 4.5f, 0, 313));
            Add("click", Tone(.04f, 900, 700, 14, 0, 81));
            Add("dooropen", Tone(.28f, 210, 150, 6, .35f, 90, 0, .6f));
            Add("doorclose", Burst(.16f, .3f, 14, 120, 1, 91));
            Add("chestclose", Tone(.12f, 300, 200, 12, .3f, 92));
            Add("wind", Wind());
            // Runs last so that recorded samples replace synthesized ids of the same name; ids
            // whose files fail to load keep their synthesized sound.
            BuildReal();
        }

        // Interpolation linéaire dans une suite de points clés répartis sur t ∈ [0,1].
        static float Key(float[] k, float t) {
            // Example: for k = {95, 90, 78, 55} and t = 0.5, x = 1.5 and i = 1, which gives 84.
            // For t = 1, i is capped at 2, which returns exactly 55.
            if (k.Length == 1) return k[0];
            float x = Mathf.Clamp01(t) * (k.Length - 1);
            int i = Mathf.Min((int)x, k.Length - 2);
            return Mathf.Lerp(k[i], k[i + 1], x - i);
        }

        // Voix à formants : source glottale (+ souffle) passée dans trois résonateurs,
        // avec vibrato, grognement (modulation d'amplitude) et enveloppe attaque/relâche.
        float[] Voice(float dur, float[] f0, float[] f1, float[] f2, float[] f3, float bw, float breath, float growlHz, float growlDepth,
                      float vibHz, float vibDepth, float attack, float release, int seed, float jitter = 0.02f) {
            // A single generator feeds both the jitter and the breath noise, so changing the seed
            // changes both.
            int n = (int)(dur * SR);
            float[] d = new float[n];
            var r = new System.Random(seed);
            float ph = 0, jit = 0, nz = 0;
            float[] y1 = new float[3], y2 = new float[3], gain = new float[3], a1 = new float[3], a2 = new float[3];
            for (int i = 0; i < n; i++) {
                float u = i / (float)n, t = i / (float)SR;
                // The pitch jitter is a random target approached by 5% per sample, which gives
                // slow wander instead of per-sample noise.
                jit += ((float)(r.NextDouble() * 2 - 1) * jitter - jit) * .05f;
                float hz = Key(f0, u) * (1 + vibDepth * Mathf.Sin(2 * Mathf.PI * vibHz * t) + jit);
                ph += hz / SR;
                float p = ph - Mathf.Floor(ph);
                // The glottal pulse rises over 60% of each period and falls over the last 40%, and
                // is then mapped to the range −1 to 1.
                float glot = (p < .6f ? p / .6f : (1 - p) / .4f) * 2 - 1;
                float w = (float)(r.NextDouble() * 2 - 1);
                nz += (w - nz) * .5f;
                float src = glot * (1 - breath) + nz * breath * 1.6f;
                // The coefficients are refreshed about every 1.1 ms, which is often enough for the
                // key glides and cheaper than every sample. Sample 0 falls on this branch, so the
                // coefficients are set before the first filter step.
                if (i % 24 == 0) {                  // formants recalculés tous les 24 échantillons
                    float[] fr = { Key(f1, u), Key(f2, u), Key(f3, u) };
                    for (int k = 0; k < 3; k++) {
                        // Each formant is a two-pole resonator whose pole radius comes from the
                        // bandwidth, which widens by 40% per formant. For bw 95 and the first
                        // formant, rad ≈ exp(−π·95/22050) ≈ 0.9866.
                        float rad = Mathf.Exp(-Mathf.PI * bw * (1 + .4f * k) / SR);
                        a1[k] = 2 * rad * Mathf.Cos(2 * Mathf.PI * fr[k] / SR);
                        a2[k] = -rad * rad;
                        // The (1 − rad) factor offsets the larger resonance of narrow poles, and
                        // 1.4, 1 and 0.55 weight the three formants.
                        gain[k] = (1 - rad) * (k == 0 ? 1.4f : k == 1 ? 1f : .55f);
                    }
                }
                float s = 0;
                for (int k = 0; k < 3; k++) {
                    float y = gain[k] * src + a1[k] * y1[k] + a2[k] * y2[k];
                    y2[k] = y1[k]; y1[k] = y;
                    s += y;
                }
                // The attack ramps up from the start and the release ramps down toward dur. Both
                // are floored at 5 ms to avoid division by zero, and their product is shaped by a
                // sine quarter.
                float env = Mathf.Clamp01(t / Mathf.Max(attack, .005f)) * Mathf.Clamp01((dur - t) / Mathf.Max(release, .005f));
                env = Mathf.Sin(env * Mathf.PI * .5f);
                // The growl lowers the level by up to growlDepth, and the inner Sin(t·9) wobbles
                // its phase so the rhythm is not strictly periodic.
                if (growlHz > 0) env *= 1 - growlDepth * (.5f + .5f * Mathf.Sin(2 * Mathf.PI * growlHz * t + 1.3f * Mathf.Sin(t * 9)));
                d[i] = s * env;
            }
            return Normalize(d, .85f);
        }

        static float[] K(params float[] v) => v;

        /// <summary>
        /// Concatenates the parts in order without normalizing, so each part keeps its own level
        /// and Gap parts stay silent.
        /// </summary>
        static float[] Chain(params float[][] parts) {
            int len = 0;
            foreach (var p in parts) len += p.Length;
            float[] d = new float[len];
            int at = 0;
            foreach (var p in parts) { Array.Copy(p, 0, d, at, p.Length); at += p.Length; }
            return d;
        }

        float[] Gap(float sec) => new float[(int)(sec * SR)];

        /// <summary>
        /// Each cluck falls to 62% of its start pitch, has a 6 ms attack, and releases over its
        /// last 55%.
        /// </summary>
        float[] Cluck(float dur, float hz, int seed) =>
            Voice(dur, K(hz, hz * .62f), K(650, 520), K(1700, 1250), K(2900), 140, .2f, 0, 0, 0, 0, .006f, dur * .55f, seed, .05f);

        /// <summary>
        /// Subtracting a heavily smoothed copy (lo) from a lightly smoothed one (hi) removes the
        /// rumble and leaves a hiss band.
        /// </summary>
        float[] Rain() {                           // 5 s en boucle : chuintement + gouttes aléatoires
            int n = SR * 5;
            float[] d = new float[n];
            var r = new System.Random(17);
            float hi = 0, lo = 0, drop = 0;
            for (int i = 0; i < n; i++) {
                float w = (float)(r.NextDouble() * 2 - 1);
                hi += (w - hi) * .35f;
                lo += (w - lo) * .04f;
                float hiss = hi - lo * .9f;
                // About 55 drops a second trigger at this sample rate, and each decays by 1.5% per
                // sample into a short noisy tick.
                if (r.NextDouble() < .0025) drop = 1;
                drop *= .985f;
                // Both ends fade over 8820 samples (0.4 s), so the loop joins at near silence
                // without a click.
                float fade = Mathf.Min(1f, Mathf.Min(i, n - i) / 8820f);
                d[i] = (hiss * .55f + (float)(r.NextDouble() * 2 - 1) * drop * .5f) * fade;
            }
            return Normalize(d, .6f);
        }

        float[] Thunder() {                        // 4 s : claquement initial puis grondement
            int n = SR * 4;
            float[] d = new float[n];
            var r = new System.Random(29);
            float lp = 0, rumble = 0;
            for (int i = 0; i < n; i++) {
                float t = i / (float)SR;
                float w = (float)(r.NextDouble() * 2 - 1);
                lp += (w - lp) * .02f;
                rumble += (lp - rumble) * .2f;
                // 2646 samples is the first 0.12 s; after that only the low rumble remains.
                float crack = i < 2646 ? w * .9f * Mathf.Exp(-t * 40) : 0f;
                // The rumble's amplitude ripple speeds up as t grows, because the sine frequency
                // is 1.6 + t.
                float roll = rumble * Mathf.Exp(-t * .9f) * (.55f + .45f * Mathf.Sin(2 * Mathf.PI * (1.6f + t) * t));
                d[i] = crack * .7f + roll * 4;
            }
            return Normalize(d, .95f);
        }

        // --- échantillons réels (Resources/Sounds)

        AudioClip RealClip(string name, float[] data, int freq) {
            // Same as Clip, but at the recording's rate (possibly scaled) instead of SR.
            var c = AudioClip.Create(name, data.Length, 1, freq, false);
            c.SetData(data, 0);
            return c;
        }

        // Découpe un enregistrement en segments séparés par des silences (fenêtres RMS de 10 ms).
        static List<float[]> SplitOnSilence(float[] d, int freq, float minLen, float maxLen) {
            // For a 44100 Hz file the window is 441 samples. Trailing samples that do not fill a
            // whole window are left out of the RMS but can still be reached by the end padding.
            var parts = new List<float[]>();
            int win = Mathf.Max(1, freq / 100);
            int frames = d.Length / win;
            float[] rms = new float[frames];
            float peak = 0.0001f;
            for (int f = 0; f < frames; f++) {
                float sum = 0;
                for (int j = 0; j < win; j++) sum += d[f * win + j] * d[f * win + j];
                rms[f] = Mathf.Sqrt(sum / win);
                peak = Mathf.Max(peak, rms[f]);
            }
            // The gate is 5% of the loudest window, with a floor of 0.012 so that near-silent
            // files do not treat noise as sound.
            float gate = Mathf.Max(.012f, peak * .05f);
            int maxQuiet = 13;
            int start = -1, quiet = 0;
            // The extra pass at f == frames goes to the else branch and flushes a segment still
            // open at the end of the file.
            for (int f = 0; f <= frames; f++) {
                if (f < frames && rms[f] > gate) {
                    if (start < 0) start = f;
                    quiet = 0;
                } else if (start >= 0) {
                    quiet++;
                    // A segment closes once more than 13 quiet windows have passed (about 140 ms).
                    // Shorter dips stay inside the current segment.
                    if (quiet > maxQuiet || f == frames) {
                        // end is one past the last loud window, and the cut adds two windows
                        // before and three after, clamped to the buffer.
                        int end = f - quiet + 1;
                        int from = Mathf.Max(0, (start - 2) * win);
                        int to = Mathf.Min(d.Length, (end + 3) * win);
                        // The length check uses the padded span. Spans that pass are then
                        // truncated, not rejected, to maxLen seconds.
                        if ((to - from) / (float)freq >= minLen) {
                            int len = Mathf.Min(to - from, (int)(maxLen * freq));
                            float[] part = new float[len];
                            Array.Copy(d, from, part, 0, len);
                            parts.Add(part);
                        }
                        start = -1; quiet = 0;
                    }
                }
            }
            return parts;
        }

        // Remplace le son synthétisé « id » par des variantes tirées des fichiers donnés (si présents).
        void AddReal(string id, string[] files, bool split, float minLen, float maxLen, float freqScale = 1f, int take = 0, float maxLenFilter = 99f) {
            // freq takes the rate of the last file loaded and is used for the length filter, the
            // fades and the playback rate of every segment.
            var parts = new List<float[]>();
            int freq = 0;
            foreach (var file in files) {
                var src = Resources.Load<AudioClip>("Sounds/" + file);
                // Files that are missing or empty are skipped, and so are files whose data cannot
                // be read.
                if (src == null || src.samples <= 0) continue;
                float[] raw = new float[src.samples * src.channels];
                try { src.GetData(raw, 0); } catch (Exception) { continue; }
                float[] mono = raw;
                // Interleaved multichannel data is averaged into one channel, sample by sample.
                if (src.channels > 1) {
                    mono = new float[src.samples];
                    for (int i = 0; i < src.samples; i++) {
                        float sum = 0;
                        for (int c = 0; c < src.channels; c++) sum += raw[i * src.channels + c];
                        mono[i] = sum / src.channels;
                    }
                }
                freq = src.frequency;
                if (split) parts.AddRange(SplitOnSilence(mono, src.frequency, minLen, maxLen));
                else parts.Add(mono.Length > maxLen * src.frequency ? Trim(mono, (int)(maxLen * src.frequency)) : mono);
            }
            // maxLenFilter removes segments longer than this many seconds. Its default of 99
            // removes none in practice.
            parts.RemoveAll(p => p.Length / (float)Mathf.Max(freq, 1) > maxLenFilter);
            // With take = 3 and seven segments, the three longest are kept.
            if (take > 0 && parts.Count > take) {  // on garde les segments les plus longs
                parts.Sort((x, y) => y.Length.CompareTo(x.Length));
                parts.RemoveRange(take, parts.Count - take);
            }
            // If no file yields a segment, the synthesized clips for id stay in place.
            if (parts.Count == 0) return;
            var arr = new AudioClip[parts.Count];
            for (int n = 0; n < arr.Length; n++) {
                float[] p = parts[n];
                // A 4 ms fade-in and a 30 ms fade-out, each capped at half the segment, remove
                // clicks at the cut points.
                int fadeIn = Mathf.Min(p.Length / 2, (int)(.004f * freq));
                int fadeOut = Mathf.Min(p.Length / 2, (int)(.03f * freq));
                for (int i = 0; i < fadeIn; i++) p[i] *= i / (float)fadeIn;
                for (int i = 0; i < fadeOut; i++) p[p.Length - 1 - i] *= i / (float)fadeOut;
                // The playback rate is freq times freqScale, so 0.82 on a 44100 Hz file plays at
                // 36162 Hz, slower and lower. The _r in the name is what IsReal detects.
                arr[n] = RealClip(id + "_r" + n, Normalize(p, .85f), Mathf.RoundToInt(freq * freqScale));
            }
            clips[id] = arr;
        }

        /// <summary>
        /// Copies the first n samples; callers pass an n no longer than d.
        /// </summary>
        static float[] Trim(float[] d, int n) {
            float[] t = new float[n];
            Array.Copy(d, t, n);
            return t;
        }

        void BuildReal() {
            string[] zombie = { "zombie_moans", "zombienoise1", "zombienoise2", "zombienoise3", "fastzombie1" };
            AddReal("zombie", zombie, true, .5f, 2.6f);
            // zombiehurt and zombiedeath reuse the same recordings as zombie but keep only short
            // and long segments, and zombiedeath is also slowed and limited to the three longest.
            AddReal("zombiehurt", zombie, true, .15f, .7f, 1f, 0, .7f);
            AddReal("zombiedeath", zombie, true, .9f, 2.8f, .82f, 3);
            AddReal("chicken", new[] { "chicken" }, true, .1f, 1.2f);
            AddReal("chickenhurt", new[] { "chicken" }, true, .25f, 1f, 1.2f, 2);
            AddReal("dooropen", new[] { "doorOpen_1", "doorOpen_2" }, false, 0, 1.2f);
            AddReal("doorclose", new[] { "doorClose_1", "doorClose_2", "doorClose_3", "doorClose_4" }, false, 0, 1.2f);
            AddReal("chest", new[] { "creak1", "creak2", "creak3" }, false, 0, 1.1f);
            AddReal("chestclose", new[] { "metalLatch", "metalClick" }, false, 0, .6f);
            AddReal("hit", new[] { "impactPunch_medium_000", "impactPunch_medium_001", "impactPunch_medium_002", "impactPunch_medium_003",
                                   "impactPunch_medium_004", "impactPunch_heavy_000", "impactPunch_heavy_001", "impactPunch_heavy_002" }, false, 0, .6f);
            AddReal("swing", new[] { "knifeSlice", "knifeSlice2" }, false, 0, .5f);
        }

        /// <summary>
        /// Two cascaded low-passes leave only deep noise, and a swell of two cycles per 6 s loop
        /// keeps the level between 0.4 and 1.0 times the fade. The 0.5 s fades at each end hide the
        /// loop seam.
        /// </summary>
        float[] Wind() {                           // 6 s en boucle : bruit très filtré, légère houle
            int n = SR * 6;
            float[] d = new float[n];
            var r = new System.Random(3);
            float lp = 0, lp2 = 0;
            for (int i = 0; i < n; i++) {
                float w = (float)(r.NextDouble() * 2 - 1);
                lp += (w - lp) * .025f;
                lp2 += (lp - lp2) * .3f;
                float fade = Mathf.Min(1f, Mathf.Min(i, n - i) / 11025f);
                d[i] = lp2 * fade * (.7f + .3f * Mathf.Sin(2 * Mathf.PI * i / n * 2));
            }
            return Normalize(d, .6f);
        }

        // --- contrôles

        public int ClipCount => clips.Count;
        /// <summary>
        /// Has, IsReal and Variants return false or 0 for unknown ids instead of throwing.
        /// </summary>
        public bool Has(string id) => clips.ContainsKey(id);
        // Vrai si le son provient d'un échantillon chargé depuis Resources plutôt que synthétisé.
        public bool IsReal(string id) => clips.TryGetValue(id, out var arr) && arr.Length != 0 && arr[0].name.Contains("_r");
        /// <summary>
        /// Returns 0 for an unknown id.
        /// </summary>
        public int Variants(string id) => clips.TryGetValue(id, out var arr) ? arr.Length : 0;

        // Vérifie chaque clip : pas de NaN/infini, ni silencieux, ni saturé. Chaîne vide si tout va bien.
        public string Verify() {
            // Returns a message for the first clip that has a NaN or infinite sample, peaks below
            // 0.05, or exceeds 1.001. Normalized clips peak at 0.6–0.95, so they pass the last two
            // checks.
            foreach (var kv in clips) {
                foreach (var c in kv.Value) {
                    float[] d = new float[c.samples];
                    c.GetData(d, 0);
                    float peak = 0;
                    for (int i = 0; i < d.Length; i++) {
                        if (float.IsNaN(d[i]) || float.IsInfinity(d[i])) return kv.Key + " contient une valeur invalide";
                        peak = Mathf.Max(peak, Mathf.Abs(d[i]));
                    }
                    if (peak < .05f) return kv.Key + " est silencieux";
                    if (peak > 1.001f) return kv.Key + " dépasse 1.0";
                }
            }
            return "";
        }

        /// <summary>
        /// Build must run first, because the wind and rain sources read their clips from the
        /// dictionary. Both loops start at volume 0, and Update fades them in.
        /// </summary>
        public void Init() {
            Build();
            pool = new AudioSource[16];
            for (int i = 0; i < pool.Length; i++) pool[i] = NewSource(true);
            flat = NewSource(false);
            wind = NewSource(false); wind.clip = clips["wind"][0]; wind.loop = true; wind.volume = 0f; wind.Play();
            rainSrc = NewSource(false); rainSrc.clip = clips["rain"][0]; rainSrc.loop = true; rainSrc.volume = 0f; rainSrc.Play();
            musicSrc = NewSource(false);  // 2D, séparée des one-shots
        }
        /// <summary>
        /// Each source gets its own child object. Spatial sources fade linearly from full level at
        /// 2.5 m to silence at 38 m.
        /// </summary>
        AudioSource NewSource(bool spatial) {
            var go = new GameObject("src"); go.transform.SetParent(transform, false);
            var a = go.AddComponent<AudioSource>(); a.playOnAwake = false;
            a.spatialBlend = spatial ? 1f : 0f;
            if (spatial) {            // 3D seulement : atténuation linéaire, sans Doppler
                a.rolloffMode = AudioRolloffMode.Linear;
                a.minDistance = 2.5f; a.maxDistance = 38f;
                a.dopplerLevel = 0f;
            }
            return a;
        }

        /// <summary>
        /// Returns null for an unknown id; the playback methods check for that and play nothing.
        /// </summary>
        AudioClip Pick(string id) {
            if (!clips.TryGetValue(id, out var arr)) return null;
            return arr[rng.Next(arr.Length)];
        }
        /// <summary>
        /// Returns early when the global volume is near zero. The pitch varies randomly by up to
        /// ±8% (0.92 to 1.08), so repeated sounds differ slightly.
        /// </summary>
        public void Play(string id, Vector3 pos, float vol = 1f, float pitch = 1f) {
            var c = Pick(id); if (c == null || volume <= .001f) return;
            var s = pool[next]; next = (next + 1) % pool.Length;
            s.transform.position = pos;
            s.clip = c;
            s.volume = vol * volume;
            s.pitch = pitch * (0.92f + (float)rng.NextDouble() * 0.16f);
            s.Play();
        }

        /// <summary>
        /// Stops any current clip on the music source and plays c once, scaled by the global
        /// volume.
        /// </summary>
        public void PlayMusicClip(AudioClip c, float vol) {
            if (!music || volume <= .001f) return;
            musicSrc.Stop(); musicSrc.clip = c; musicSrc.volume = vol * volume; musicSrc.loop = false;
            musicSrc.Play();
        }
        // Coupe le morceau « intro » s'il est en cours de lecture.
        public void StopMusicClip(float fade = 0f) {
            // Compares by clip name, so only a clip named intro is stopped.
            if (musicSrc.isPlaying && musicSrc.clip != null && musicSrc.clip.name == "intro") musicSrc.Stop();
        }

        // <summary>Vrai si le morceau « intro » est réellement en cours de lecture ; faux sinon.</summary>
        public bool MusicClipPlaying => musicSrc != null && musicSrc.isPlaying
            && musicSrc.clip != null && musicSrc.clip.name == "intro";
        // Son brut non spatialisé (clics d'interface, feedbacks).
        public void Play2D(string id, float vol = 1f, float pitch = 1f) {
            // Uses PlayOneShot, so overlapping 2D sounds share one source without cutting each
            // other off. The pitch varies by ±5%.
            var c = Pick(id); if (c == null || volume <= .001f) return;
            flat.pitch = pitch * (0.95f + (float)rng.NextDouble() * 0.1f);
            flat.PlayOneShot(c, vol * volume);
        }

        /// <summary>
        /// Maps each listed enum case to a material group; every unlisted case falls back to Stone.
        /// </summary>
        public static Mat MatOf(B b) {                         // matière dérivée du bloc foulé
            switch (b) {
                case B.Grass: case B.Dirt: case B.Leaves: case B.Snow: case B.Farmland:
                case B.Poppy: case B.Dandelion: case B.Cornflower: case B.Mushroom:
                case B.TallGrass: case B.EtherGrass: case B.EtherLeaves: return Mat.Soft;
                case B.Sand: case B.Gravel: case B.Sandstone: return Mat.Sand;
                case B.Log: case B.Planks: case B.Cactus: case B.Table: case B.Chest: case B.Bed:
                case B.EtherLog: case B.DarkPlanks: return Mat.Wood;
                case B.Ice: case B.Glass: case B.Portal: case B.GlowCrystal: case B.Lamp: return Mat.Glass;
                default: return Mat.Stone;
            }
        }
        /// <summary>
        /// Yields soft, sand, stone, wood or glass, matching the mats array in Build.
        /// </summary>
        static string Name(Mat m) => m.ToString().ToLowerInvariant();
        /// <summary>
        /// The id always exists, because Build creates step, dig, break and place clips for all
        /// five materials.
        /// </summary>
        public void Step(B ground, Vector3 pos, float vol = .5f) { Play("step_" + Name(MatOf(ground)), pos, vol); }
        // dig = choc sec, break = craquement plus net et appuyé
        public void Dig(B b, Vector3 pos) { Play("dig_" + Name(MatOf(b)), pos, .55f); }
        public void Break(B b, Vector3 pos) { Play("break_" + Name(MatOf(b)), pos, .9f); }
        public void Place(B b, Vector3 pos) { Play("place_" + Name(MatOf(b)), pos, .75f); }

        // --- ambiance dynamique : vent et pluie suivant l'altitude et la météo

        void Update() {
            // Uses unscaled time below, so the loops keep easing while the game is paused.
            var g = Game.I; if (g == null) return;
            AudioListener.volume = 1f;
            // vent : plus fort en altitude, atténué sous terre ou la tête sous l'eau.
            float wtarget = 0;
            // Example: at height 53, hi = 0.5 and the target is 0.07 + 0.125 = 0.195 times volume.
            // That drops to 15% under the cover test and to 30% when paused.
            if (g.Started) {
                int gx = Mathf.FloorToInt(g.player.pos.x), gz = Mathf.FloorToInt(g.player.pos.z);
                float hi = Mathf.Clamp01((g.player.pos.y - 28) / 50f);
                bool under = g.player.pos.y < WorldGen.Height(gx, gz) - 6;
                wtarget = (0.07f + 0.25f * hi) * ((g.player.headUnder || under) ? 0.15f : 1f) * volume * (g.paused ? 0.3f : 1f);
            }
            // Moves at most 0.3 volume units per second, so a change from 0 to 0.2 takes about
            // 0.67 s.
            wind.volume = Mathf.MoveTowards(wind.volume, wtarget, Time.unscaledDeltaTime * .3f);
            float rtarget = 0;
            // Rain is silent outside Dim.Overworld and when headUnder is set. Otherwise the
            // Weather intensity is scaled by 0.5 or 0.1 and by 0.3 when Cold.
            if (g.Started && g.CurrentDimension == Dim.Overworld && !g.player.headUnder) {
                rtarget = Weather.Intensity * (Weather.Exposed ? .5f : .1f) * (Weather.Cold ? 0.3f : 1f)
                              * volume * (g.paused ? 0.3f : 1f);
            }
            rainSrc.volume = Mathf.MoveTowards(rainSrc.volume, rtarget, Time.unscaledDeltaTime * .25f);

            // musique de fond procédurale
            if (!music || g.IntroOn || (g.Started && g.paused) || volume <= .001f) return;
            // Uses scaled time, so the phrase timers stop with the time scale. A phrase draws a
            // root of −4, −2 or 0 semitones and 6 to 10 notes.
            musicT -= Time.deltaTime;
            // Tirage d'une nouvelle phrase : racine (grave/medium/aigu) + 6 à 10 notes.
            if (phraseLeft <= 0 && musicT <= 0) { phraseLeft = rng.Next(6, 11); phraseRoot = rng.Next(0, 3) * 2 - 4; noteT = 0; }
            if (phraseLeft > 0) {                  // parcours de la phrase en cours
                noteT -= Time.deltaTime;
                if (noteT <= 0) {
                    // The next note follows 0.7–1.8 s later.
                    noteT = 0.7f + (float)rng.NextDouble() * 1.1f;
                    phraseLeft--;
                    // Example: root −2, offset 7 and no drop gives MIDI 65. One note in three is
                    // dropped an octave, so notes range from 44 to 76.
                    int midi = 60 + phraseRoot + Scale[rng.Next(Scale.Length)] - (rng.Next(3) == 0 ? 12 : 0);
                    // Equal-tempered pitch from MIDI 69 = 440 Hz: MIDI 65 gives 440·2^(−4/12) ≈
                    // 349 Hz. Each pitch is synthesized once and cached.
                    if (!notes.TryGetValue(midi, out var c)) { c = NoteClip(440 * Mathf.Pow(2, (midi - 69) / 12f)); notes[midi] = c; }
                    musicSrc.PlayOneShot(c, 0.32f * volume);
                    // The pause counts from the last note's start, 40–89 whole seconds.
                    if (phraseLeft <= 0) musicT = rng.Next(40, 90);   // gros silence avant la phrase suivante
                }
            }
        }

        /// <summary>
        /// Rendered at SR for 4.5 s (99225 samples). The attack reaches about 63% in 56 ms, and the
        /// exp(−1.1u) tail falls to about 0.7% by the end.
        /// </summary>
        AudioClip NoteClip(float hz) {             // 4,5 s : attaque rapide + queue longue (fondu par l’enveloppe)
            int n = SR * 45 / 10;
            float[] d = new float[n];
            for (int i = 0; i < n; i++) {
                float u = i / (float)SR;
                float env = (1 - Mathf.Exp(-u * 18)) * Mathf.Exp(-u * 1.1f);
                // onde sinus + harmoniques légers pour un rendu doux (pas de synthé agressif)
                float s = Mathf.Sin(2 * Mathf.PI * hz * u) + .35f * Mathf.Sin(2 * Mathf.PI * hz * 2 * u) * Mathf.Exp(-u * 2)
                        + .12f * Mathf.Sin(2 * Mathf.PI * hz * 3 * u) * Mathf.Exp(-u * 4);
                // The second and third harmonics decay faster than the fundamental, so the note
                // starts brighter and ends as a near sine.
                d[i] = s * env;
            }
            return Clip("note", Normalize(d, 0.8f));
        }
    }
}
