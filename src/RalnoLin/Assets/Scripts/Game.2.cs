using System;
using System.IO;
using UnityEngine;

namespace RalnoLin {

  [Serializable]
  internal class SaveMeta {
    public int seed;
    public float x, y, z, yaw, pitch, time;
    public int slot;
    public bool fly;
    public float health, food;
    public int mode;
    public int[] invIds;
    public int[] invCounts;
    public int[] invDurs;
    public int[] armorIds, armorCounts, armorDurs;
    public bool hasSpawn;
    public float sx, sy, sz;
    public int dim;
    public float rx, ry, rz;
  }

  /* Options : sauvegardées dans settings.json (dossier de données persistant). */
  [Serializable]
  public class GameSettings {
    /* Contenu / profil */
    public string pack = "KenneyVoxel"; /* nom du pack de textures actif */
    public bool packChosen;             /* faux tant que le joueur n'a pas choisi son pack */
    public int volume = 70;             /* 0..100 */
    public string playerName = "Joueur";
    public int skinTone = 1;            /* Skins.Tones */
    public int skinStyle = 0;
    public int skinHair = 1;
    public int skinShirt = 0, skinPants = 0;
    public int SkinPacked => Skins.Pack(skinTone, skinStyle, skinHair, skinShirt, skinPants);
    public string gmKey = "";           /* clé admin du serveur */
    public string lastAddr = "";        /* dernier serveur multijoueur */
    /* Graphismes */
    public int renderDistance = 6;      /* couronnes XZ max */
    public int fov = 74;
    public float sensitivity = 2.0f;
    public bool vsync = true;
    public int msaa = 4;                /* 0/2/4 */
    public bool hints = true;
    public bool screenShake = true;
    public bool musicOff;
    public bool fullscreen;
    public bool lite;                   /* mode léger : distance de rendu et MSAA réduits */
    public string lang = "";            /* "fr" | "en" */
    public bool checkUpdates = true;    /* vérifie les mises à jour au démarrage */
    public string newsSeen = "";        /* id des notes de version déjà affichées */
    public string introSeen = "";       /* id du texte d'introduction déjà affiché */

    static string Path_ => System.IO.Path.Combine(Application.persistentDataPath, "settings.json");

    public static GameSettings Load() {
      try {
        if (File.Exists(Path_)) {
          var s = JsonUtility.FromJson<GameSettings>(File.ReadAllText(Path_));
          if (s != null) {
            s.Clamp();
            return s;
          }
        }
      } catch (Exception) {
      }
      var g = new GameSettings();
      /* Langue par défaut depuis la langue système (changeable dans les options). */
      g.lang = Application.systemLanguage == SystemLanguage.French ? "fr" : "en";
      /* Mode léger auto sur petites machines (peu de VRAM/RAM/cœurs). */
      if (SystemInfo.graphicsMemorySize < 1024 || SystemInfo.systemMemorySize < 3500
          || SystemInfo.processorCount <= 2)
        g.SetLite(true);
      return g;
    }

    public void Clamp() {
      volume = Mathf.Clamp(volume, 0, 100);
      renderDistance = Mathf.Clamp(renderDistance, 4, 10);
      fov = Mathf.Clamp(fov, 60, 100);
      sensitivity = Mathf.Clamp(sensitivity, 0.5f, 4f);
      if (msaa != 0 && msaa != 2 && msaa != 4) msaa = 4;
      if (lang != "fr" && lang != "en")
        lang = Application.systemLanguage == SystemLanguage.French ? "fr" : "en";
    }

    public void SetLite(bool on) {
      lite = on;
      if (on) {
        renderDistance = 4;
        msaa = 0;
      } else {
        renderDistance = 6;
        msaa = 4;
      }
    }

    public void Save() {
      try {
        File.WriteAllText(Path_, JsonUtility.ToJson(this));
      } catch (Exception) {
      }
    }

    public void ApplyDisplay() {
      QualitySettings.vSyncCount = vsync ? 1 : 0;
      QualitySettings.antiAliasing = msaa;
      if (Screen.fullScreen != fullscreen) {
        if (fullscreen) {
          var r = Screen.currentResolution;
          Screen.SetResolution(r.width, r.height, FullScreenMode.FullScreenWindow);
        } else {
          Screen.SetResolution(1600, 900, FullScreenMode.Windowed);
        }
      }
    }
  }

  /* Main visible + bras en vue 1re personne (mesh main dédié ; objet tenu en mesh
     à part pour blocs cubiques/cross/torche). */
  public class HeldView : MonoBehaviour {
    Game g;
    PlayerController p;
    Transform cam;
    Transform root, armT, itemT;
    MeshFilter itemMF;
    MeshRenderer itemMR, armMR;
    MeshFilter armMF;
    Material itemMat, armMat;
    bool ownMesh;
    string key = "";
    float swingKind = 0, swingT = 2f;
    float dip = 0, bobT, eatT;
    int lastSlot = -1;
    float prevYaw, prevPitch;
    Vector2 lag;

    static ModelBuilder ArmModel() {
      var s = Game.I != null ? Game.I.settings : null;
      int tone = s != null ? Mathf.Clamp(s.skinTone, 0, Skins.Tones.Length - 1) : 1;
      int shirt = s != null ? Mathf.Clamp(s.skinShirt, 0, Skins.Shirts.Length - 1) : 0;
      return new ModelBuilder()
        .Box(new Vector3(0, 0, -0.12f), new Vector3(0.17f, 0.17f, 0.36f), Skins.Shirts[shirt])
        .Box(new Vector3(0, 0, 0.17f), new Vector3(0.15f, 0.15f, 0.24f), Skins.Tones[tone]);
    }

    /* Reconstruit le mesh de la main (skin changé en jeu). */
    public void RefreshArm() {
      if (armMF == null) return;
      if (armMF.sharedMesh != null) Destroy(armMF.sharedMesh);
      armMF.sharedMesh = ArmModel().ToMesh("arm" + Time.frameCount);
    }

    public void Init(Game game, PlayerController player, Transform camera) {
      g = game;
      p = player;
      cam = camera;
      string kw = "Shaders/AetherionHeld";
      itemMat = Mats.Make(kw, g.world.Atlas);
      armMat = Mats.Make(kw, Texture2D.whiteTexture);

      root = new GameObject("HeldRoot").transform;
      root.SetParent(cam, false);

      var arm = ArmModel();
      var armGo = new GameObject("Arm");
      armT = armGo.transform;
      armT.SetParent(root, false);
      armMF = armGo.AddComponent<MeshFilter>();
      armMF.sharedMesh = arm.ToMesh("arm");
      armMR = armGo.AddComponent<MeshRenderer>();
      armMR.sharedMaterial = armMat;
      Setup(armMR);

      var itemGo = new GameObject("Item");
      itemT = itemGo.transform;
      itemT.SetParent(root, false);
      itemMF = itemGo.AddComponent<MeshFilter>();
      itemMR = itemGo.AddComponent<MeshRenderer>();
      itemMR.sharedMaterial = itemMat;
      Setup(itemMR);

      prevYaw = p.yaw;
      prevPitch = p.pitch;
    }

    static void Setup(MeshRenderer r) {
      r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
      r.receiveShadows = false;
    }

    /* kind : 0 coup (bras seul), 1 frappe (+ objet), 2 manger (objet) */
    public void Swing(int kind) {
      if (kind == 2) {
        eatT = 0.6f;
        return;
      }
      swingKind = kind;
      swingT = 0f;
    }

    void Current(out bool isBlock, out B block, out int tile, out string k) {
      isBlock = false;
      block = B.Air;
      tile = 0;
      k = "none";
      if (g.survival) {
        var s = p.inv.s[p.slot];
        if (s.Empty) return;
        var info = Items.Info(s.id);
        k = "i" + (int)s.id;
        if (info.isBlock && !info.flat) {
          isBlock = true;
          block = info.block;
        } else tile = info.tile;
      } else {
        block = g.hotbar[p.slot];
        k = "b" + (int)block;
        if (block == B.Torch) {
          isBlock = false; /* torche = croix (flat) sur mesh custom */
          tile = 66;
        } else if (Blocks.IsPlant(block)) {
          isBlock = false;
          tile = Blocks.Tile(block, 0);
        } else isBlock = true;
      }
    }

    void Rebuild(bool isBlock, B block, int tile) {
      if (ownMesh && itemMF.sharedMesh != null) Destroy(itemMF.sharedMesh);
      ownMesh = true;
      var m = new ModelBuilder();
      if (isBlock && Blocks.IsShaped(block)) {
        int n = Blocks.Boxes(block, Blocks.BoxMin, Blocks.BoxMax);
        for (int i = 0; i < n; i++) {
          var mn = Blocks.BoxMin[i];
          var mx = Blocks.BoxMax[i];
          m.TexBox(((mn + mx) * 0.5f - new Vector3(0.5f, 0.5f, 0.5f)) * 0.24f, (mx - mn) * 0.24f,
            Blocks.Tile(block, 0), Blocks.Tile(block, 1), Blocks.Tile(block, 2));
        }
      } else if (isBlock) {
        m.TexBox(Vector3.zero, Vector3.one * 0.24f, Blocks.Tile(block, 0), Blocks.Tile(block, 1),
          Blocks.Tile(block, 2));
      } else {
        itemMF.sharedMesh = ModelBuilder.ExtrudedMesh(g.world.Atlas, tile, 0.5f, 0.06f);
        ownMesh = false;
        return;
      }
      itemMF.sharedMesh = m.ToMesh("held");
    }

    void LateUpdate() {
      if (g == null || !g.Started) {
        root.gameObject.SetActive(false);
        return;
      }
      bool show = !g.paused && !p.dead && !p.headUnder;
      root.gameObject.SetActive(show);
      if (!show) return;
      float dt = Time.deltaTime;
      if (itemMat.mainTexture != g.world.Atlas) itemMat.mainTexture = g.world.Atlas;

      Current(out bool isBlock, out var block, out int tile, out string k);
      if (k != key) {
        if (k != "none") Rebuild(isBlock, block, tile);
        key = k;
        dip = 0.45f;
      }
      if (p.slot != lastSlot) {
        lastSlot = p.slot;
        dip = 0.45f;
      }
      bool fist = k == "none";
      armT.gameObject.SetActive(fist);
      itemT.gameObject.SetActive(!fist);

      float speed = new Vector2(p.vel.x, p.vel.z).magnitude;
      bool walking = p.onGround && speed > 0.3f && !g.UiOpen;
      bobT += (walking ? speed : 0) * dt * 1.7f;
      float bobK = walking ? Mathf.Clamp01(speed / 4.6f) : 0f;

      /* inertie de la main au mouvement de souris */
      Vector2 rot = new Vector2(Mathf.DeltaAngle(prevYaw, p.yaw), p.pitch - prevPitch);
      prevYaw = p.yaw;
      prevPitch = p.pitch;
      if (g.UiOpen) rot = Vector2.zero;
      lag = Vector2.Lerp(lag, Vector2.ClampMagnitude(rot, 6f), dt * 12f);

      dip = Mathf.MoveTowards(dip, 0, dt * 2.6f);
      if (swingT <= 1f) swingT += dt / (swingKind == 1f ? 0.22f : 0.3f);
      if (eatT > 0) eatT -= dt;

      /* position en espace caméra */
      Vector3 pos = fist ? new Vector3(0.36f, -0.34f, 0.44f)
        : isBlock ? new Vector3(0.4f, -0.34f, 0.66f) : new Vector3(0.34f, -0.17f, 0.66f);
      Quaternion rot2 = fist ? Quaternion.Euler(12, -14, 0)
        : isBlock ? Quaternion.Euler(8, -35, 0) : Quaternion.Euler(-8, -42, 14);
      pos.y += Mathf.Sin(Time.time * 1.3f) * 0.004f;
      pos.x += Mathf.Sin(bobT) * 0.022f * bobK;
      pos.y += -Mathf.Abs(Mathf.Cos(bobT)) * 0.03f * bobK;
      pos.x += -lag.x * 0.006f;
      pos.y += lag.y * 0.006f;
      pos.y -= dip * 0.6f;
      rot2 *= Quaternion.Euler(dip * 40f - lag.y * 0.8f, lag.x * 0.8f, 0);

      if (swingT <= 1f) {
        float a = Mathf.Sin(swingT * Mathf.PI);
        if (swingKind == 0f) {                       /* coup : ample */
          pos += new Vector3(-0.22f * a, -0.12f * a, 0.12f * a);
          rot2 *= Quaternion.Euler(-62f * a, -18f * a, 22f * a);
        } else {                                     /* frappe : abaissement + coup */
          pos += new Vector3(-0.08f * a, -0.05f * a, 0.1f * a);
          rot2 *= Quaternion.Euler(-18f * a, 0, 0);
        }
      }
      if (eatT > 0f) {                               /* manger : objet vers la bouche */
        float k2 = Mathf.Clamp01(Mathf.Min(eatT, 0.6f - eatT) * 6f);
        pos += new Vector3(-0.24f * k2, 0.2f * k2 + Mathf.Sin(Time.time * 40f) * 0.012f * k2,
          -0.1f * k2);
        rot2 *= Quaternion.Euler(-35f * k2, 0, 0);
      }
      root.localPosition = pos;
      root.localRotation = rot2;
    }
  }

  /* Musique d'intro (46 s) : ambient calme, synthétisé en AudioClip mono 22050 Hz. */
  public static class IntroMusic {
    const int SR = 22050;
    public const float Length = 46f;
    static readonly int[][] Major =
      {new[] {45, 52, 57, 60}, new[] {41, 48, 53, 57}, new[] {48, 55, 60, 64}, new[] {43, 50, 55, 59}};
    static readonly int[][] Dark = {new[] {45, 52, 57, 60}, new[] {38, 45, 50, 53},
      new[] {41, 48, 53, 57}, new[] {40, 47, 52, 56}};

    static float Hz(int midi) => 440f * Mathf.Pow(2f, (midi - 69) / 12f);

    public static AudioClip Build() {
      int N = (int)(Length * SR);
      var buf = new float[N];
      var rng = new System.Random(11);

      /* mixe une note avec enveloppe custom : f(t) -> sample, start/dur en secondes */
      Action<float, float, Func<float, float>, float> add = (start, dur, f, amp) => {
        int i0 = Mathf.Max(0, (int)(start * SR));
        int i1 = Mathf.Min(N, (int)((start + dur) * SR));
        for (int i = i0; i < i1; i++) buf[i] += amp * f((i - i0) / (float)SR);
      };
      /* nappe : pad doux avec harmoniques légèrement désaccordées */
      Action<float, float, float, float> pad = (hz, start, dur, amp) => {
        add(start, dur, t => {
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
          float f = 45f * t + 3f * (1f - Mathf.Exp(-30f * t));
          return Mathf.Sin(2f * Mathf.PI * f) * Mathf.Exp(-t * 9f);
        }, amp);
      };
      /* tick : clic mécanique très court */
      Action<float, float> tick = (start, amp) => {
        float pr = 0;
        add(start, 0.12f, t => {
          float w = (float)rng.NextDouble() * 2f - 1f;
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
      pad.Invoke(Hz(33), 0f, 4.2f, 0.16f); /* A1 (55 Hz) */
      pad.Invoke(Hz(45), 0.6f, 3.6f, 0.1f); /* A2 (110 Hz) */
      tambour.Invoke(1.2f, 2.3f, 0.2f); /* tambour doux d'ouverture */
      wind.Invoke(3.5f, 0.55f);
      for (int b = 0; 3.5f + b * 4 * 0.6f < 34.5f; b++) {
        float start = 3.5f + b * 4 * 0.6f;
        int[] chord = (start < 26f ? Major : Dark)[b % 4];
        float dur = Mathf.Min(3f, 34.5f - start + 0.6f);
        foreach (int n in chord) pad.Invoke(Hz(n), start, dur, 0.075f);
        pad.Invoke(Hz(chord[0] - 12), start, dur, 0.1f); /* basse une octave plus bas */
        /* arpège sur chaque accord à partir de 5.9 s */
        if (start >= 5.9f) {
          int[] arp = {0, 1, 2, 3, 2, 1, 2, 3};
          for (int k = 0; k < 8; k++)
            pluck.Invoke(Hz(chord[arp[k]] + 12), start + k * 0.6f / 2f, start < 26f ? 0.11f : 0.09f);
        }
      }

      /* — Kicks doux (11.4→34.3 s), doublés après 26 s, puis ticks — */
      for (float s = 11.4f; s < 34.3f; s += 0.6f) {
        kick.Invoke(s, s < 26f ? 0.55f : 0.8f);
        if (s >= 26f) kick.Invoke(s + 0.3f, 0.4f);
      }
      for (float s = 11.7f; s < 34.3f; s += 0.6f) tick.Invoke(s, 0.1f);
      for (float s = 19f; s < 26f; s += 0.3f) tick.Invoke(s, 0.05f);

      tambour.Invoke(31.4f, 3.1f, 0.34f); /* tambour doux de transition vers le final */
      wind.Invoke(34.5f, 0.7f);
      souffle.Invoke(34.5f, 0.45f);

      /* — Final majeur (34.5→46 s) : accord de do tenu + appel mélodique — */
      foreach (int n in new[] {48, 55, 60, 64, 67, 72}) pad.Invoke(Hz(n), 34.5f, 11.5f, 0.085f);
      pad.Invoke(Hz(36), 34.5f, 11.5f, 0.14f); /* C (basse) */
      int[] horn = {72, 76, 79, 84, 79, 76, 72, 67};
      for (int k = 0; 35.1f + k * 0.3f < 44f; k++)
        pluck.Invoke(Hz(horn[k % horn.Length]), 35.1f + k * 0.3f, 0.09f);

      /* — Limiteur simple + fondus d'entrée/sortie — */
      for (int i = 0; i < N; i++) {
        float t = i / (float)SR;
        float edge = Mathf.Clamp01((Length - t) / 3f) * Mathf.Clamp01(t / 0.05f);
        float v = buf[i] * edge;
        buf[i] = (float)Math.Tanh(v * 1.5f) * 0.85f;
      }

      var clip = AudioClip.Create("intro", N, 1, SR, false);
      clip.SetData(buf, 0);
      return clip;
    }
  }
}
