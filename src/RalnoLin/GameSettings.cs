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
    /// <summary>
    /// JsonUtility serializes fields only, so this packed value is never written to settings.json.
    /// </summary>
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

    static string FilePath => Path.Combine(Application.persistentDataPath, "settings.json");

    /// <summary>
    /// Any missing, unreadable or unparsable file falls through to fresh defaults. System language
    /// and lite mode are only detected on that path, so saved choices are never overridden.
    /// </summary>
    public static GameSettings Load() {
      try {
        if (File.Exists(FilePath)) {
          var s = JsonUtility.FromJson<GameSettings>(File.ReadAllText(FilePath));
          if (s != null) {
            // Values edited by hand may be out of range, so they are clamped before use.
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
      // Any other sample count is reset to 4, for example 8 becomes 4.
      if (msaa != 0 && msaa != 2 && msaa != 4) msaa = 4;
      // This also covers the empty default, which gets the system language.
      if (lang != "fr" && lang != "en")
        lang = Application.systemLanguage == SystemLanguage.French ? "fr" : "en";
    }

    /// <summary>
    /// Turning lite mode off restores the field defaults (6 and 4), not the values used before. 4
    /// is the lowest render distance that Clamp allows.
    /// </summary>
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

    /// <summary>
    /// A failed write is ignored, and the settings then exist only in memory.
    /// </summary>
    public void Save() {
      try {
        File.WriteAllText(FilePath, JsonUtility.ToJson(this));
      } catch (Exception) {
      }
    }

    public void ApplyDisplay() {
      QualitySettings.vSyncCount = vsync ? 1 : 0;
      QualitySettings.antiAliasing = msaa;
      // SetResolution is only called when the mode actually changes, so applying vsync or MSAA
      // does not resize the window.
      if (Screen.fullScreen != fullscreen) {
        if (fullscreen) {
          var r = Screen.currentResolution;
          Screen.SetResolution(r.width, r.height, FullScreenMode.FullScreenWindow);
        } else {
          // Leaving fullscreen always uses a fixed 1600x900 window.
          Screen.SetResolution(1600, 900, FullScreenMode.Windowed);
        }
      }
    }
  }
}
