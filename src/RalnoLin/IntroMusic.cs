using System;
using UnityEngine;

namespace RalnoLin {

  /* Musique d'intro (46 s) : ambient calme, synthétisé en AudioClip mono 22050 Hz. */
  public static class IntroMusic {
    const int SR = 22050;
    public const float Length = 46f;
    static readonly int[][] Major =
      {new[] {45, 52, 57, 60}, new[] {41, 48, 53, 57}, new[] {48, 55, 60, 64}, new[] {43, 50, 55, 59}};
    static readonly int[][] Dark = {new[] {45, 52, 57, 60}, new[] {38, 45, 50, 53},
      new[] {41, 48, 53, 57}, new[] {40, 47, 52, 56}};

    /// <summary>
    /// MIDI 69 is 440 Hz, so 57 is 220 Hz and 45 is 110 Hz.
    /// </summary>
    static float Hz(int midi) => 440f * Mathf.Pow(2f, (midi - 69) / 12f);

    public static AudioClip Build() {
      // 46 s at 22050 Hz gives 1,014,300 samples.
      int N = (int)(Length * SR);
      var buf = new float[N];
      // The fixed seed makes every noise voice identical on each build.
      var rng = new System.Random(11);

      /* mixe une note avec enveloppe custom : f(t) -> sample, start/dur en secondes */
      Action<float, float, Func<float, float>, float> add = (start, dur, f, amp) => {
        // Notes are clipped to the buffer, so anything running past 46 s is cut off. t is measured
        // from the clipped start.
        int i0 = Mathf.Max(0, (int)(start * SR));
        int i1 = Mathf.Min(N, (int)((start + dur) * SR));
        for (int i = i0; i < i1; i++) buf[i] += amp * f((i - i0) / (float)SR);
      };
      /* nappe : pad doux avec harmoniques légèrement désaccordées */
      Action<float, float, float, float> pad = (hz, start, dur, amp) => {
        add(start, dur, t => {
          // Attack is 1.1 s and release is 1.4 s. A pad shorter than about 2.5 s never reaches
          // full level.
          float env = Mathf.Clamp01(t / 1.1f) * Mathf.Clamp01((dur - t) / 1.4f);
          float ph = 2f * Mathf.PI * hz * t;
          return env * (Mathf.Sin(ph) + 0.55f * Mathf.Sin(ph * 1.006f + 1f)
            + 0.3f * Mathf.Sin(ph * 2f) + 0.15f * Mathf.Sin(ph * 3.01f));
        }, amp);
      };
      /* pluck : note courte pincée pour mélodie et arpèges */
      Action<float, float, float> pluck = (hz, start, amp) => {
        add(start, 0.9f, t => {
          float env = Mathf.Min(1f, t / 0.003f) * Mathf.Exp(-t * 5.5f);
          float ph = 2f * Mathf.PI * hz * t;
          return env * (Mathf.Sin(ph) + 0.4f * Mathf.Sin(ph * 2f) + 0.18f * Mathf.Sin(ph * 3f));
        }, amp);
      };
      /* kick doux : sinus grave à fréquence tassée, décroissance rapide */
      Action<float, float> kick = (start, amp) => {
        add(start, 0.45f, t => {
          // f is the phase in cycles. Its rate, 45 + 90e^(-30t) Hz, falls from 135 Hz toward 45
          // Hz.
          float f = 45f * t + 3f * (1f - Mathf.Exp(-30f * t));
          return Mathf.Sin(2f * Mathf.PI * f) * Mathf.Exp(-t * 9f);
        }, amp);
      };
      /* tick : clic mécanique très court */
      Action<float, float> tick = (start, amp) => {
        // Each call captures its own pr, so ticks do not share filter state.
        float pr = 0;
        add(start, 0.12f, t => {
          float w = (float)rng.NextDouble() * 2f - 1f;
          // Taking the first difference of the noise keeps only the bright part.
          float d = w - pr;
          pr = w;
          return d * Mathf.Exp(-t * 60f);
        }, amp);
      };
      /* souffle grave : sinus 38/76 Hz + bruit filtré passe-bas */
      Action<float, float> wind = (start, amp) => {
        float pr = 0;
        add(start, 3.2f, t => {
          float w = (float)rng.NextDouble() * 2f - 1f;
          // This is a one-pole low-pass with coefficient 0.06.
          pr += (w - pr) * 0.06f;
          return Mathf.Sin(2f * Mathf.PI * 38f * t) * Mathf.Exp(-t * 1.5f)
            + 0.9f * pr * Mathf.Exp(-t * 2.4f) + 0.5f * Mathf.Sin(2f * Mathf.PI * 76f * t) * Mathf.Exp(-t * 3f);
        }, amp);
      };
      /* tambour très doux : bruit filtré (passe-bas qui s'ouvre) */
      Action<float, float, float> tambour = (start, dur, amp) => {
        float pr = 0;
        add(start, dur, t => {
          float x = t / dur;
          float w = (float)rng.NextDouble() * 2f - 1f;
          // The cutoff opens as x² grows, and the level rises with x². The sound swells and stops
          // at dur.
          pr += (w - pr) * Mathf.Lerp(0.02f, 0.6f, x * x);
          return pr * x * x;
        }, amp);
      };
      /* souffle discret : bruit éclairci à décroissance lente */
      Action<float, float> souffle = (start, amp) => {
        float pr = 0;
        add(start, 4f, t => {
          float w = (float)rng.NextDouble() * 2f - 1f;
          float d = w - 0.6f * pr;
          pr = w;
          return d * Mathf.Exp(-t * 1.4f);
        }, amp);
      };

      /* — Ouverture puis progression d'accords (majeure, puis sombre à partir de 26 s) — */
      pad(Hz(33), 0f, 4.2f, 0.16f); /* A1 (55 Hz) */
      pad(Hz(45), 0.6f, 3.6f, 0.1f); /* A2 (110 Hz) */
      tambour(1.2f, 2.3f, 0.2f); /* tambour doux d'ouverture */
      wind(3.5f, 0.55f);
      // Chords start every 2.4 s from 3.5 s: 13 chords, the last at 32.3 s. Pads last 3 s, so
      // consecutive chords overlap by 0.6 s. The last one gets 2.8 s.
      for (int b = 0; 3.5f + b * 4 * 0.6f < 34.5f; b++) {
        float start = 3.5f + b * 4 * 0.6f;
        // The first chord starting after 26 s is b=10, at 27.5 s.
        int[] chord = (start < 26f ? Major : Dark)[b % 4];
        float dur = Mathf.Min(3f, 34.5f - start + 0.6f);
        foreach (int n in chord) pad(Hz(n), start, dur, 0.075f);
        pad(Hz(chord[0] - 12), start, dur, 0.1f); /* basse une octave plus bas */
        /* arpège sur chaque accord à partir de 5.9 s */
        if (start >= 5.9f) {
          int[] arp = {0, 1, 2, 3, 2, 1, 2, 3};
          for (int k = 0; k < 8; k++)
            pluck(Hz(chord[arp[k]] + 12), start + k * 0.6f / 2f, start < 26f ? 0.11f : 0.09f);
        }
      }

      /* — Kicks doux (11.4→34.3 s), doublés après 26 s, puis ticks — */
      for (float s = 11.4f; s < 34.3f; s += 0.6f) {
        kick(s, s < 26f ? 0.55f : 0.8f);
        if (s >= 26f) kick(s + 0.3f, 0.4f);
      }
      for (float s = 11.7f; s < 34.3f; s += 0.6f) tick(s, 0.1f);
      for (float s = 19f; s < 26f; s += 0.3f) tick(s, 0.05f);

      tambour(31.4f, 3.1f, 0.34f); /* tambour doux de transition vers le final */
      wind(34.5f, 0.7f);
      souffle(34.5f, 0.45f);

      /* — Final majeur (34.5→46 s) : accord de do tenu + appel mélodique — */
      foreach (int n in new[] {48, 55, 60, 64, 67, 72}) pad(Hz(n), 34.5f, 11.5f, 0.085f);
      pad(Hz(36), 34.5f, 11.5f, 0.14f); /* C (basse) */
      int[] horn = {72, 76, 79, 84, 79, 76, 72, 67};
      // This gives 30 notes from 35.1 s, cycling through the 8-note phrase.
      for (int k = 0; 35.1f + k * 0.3f < 44f; k++)
        pluck(Hz(horn[k % horn.Length]), 35.1f + k * 0.3f, 0.09f);

      /* — Limiteur simple + fondus d'entrée/sortie — */
      for (int i = 0; i < N; i++) {
        float t = i / (float)SR;
        // The mix fades out over the last 3 s and fades in over the first 50 ms.
        float edge = Mathf.Clamp01((Length - t) / 3f) * Mathf.Clamp01(t / 0.05f);
        float v = buf[i] * edge;
        // tanh bounds the output to ±0.85 whatever the summed level.
        buf[i] = (float)Math.Tanh(v * 1.5f) * 0.85f;
      }

      var clip = AudioClip.Create("intro", N, 1, SR, false);
      clip.SetData(buf, 0);
      return clip;
    }
  }
}
