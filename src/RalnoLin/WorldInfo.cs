using System;

namespace RalnoLin
{
    // Fiche d'un monde (world.json dans son dossier).
    [Serializable]
    public class WorldInfo
    {
        public string id = "", name = "", gameVersion = "";
        public int seed, gen, mode = 1, difficulty = 1;   // mode 1 survie, 2 créatif ; difficulté 0..2
        public long lastPlayed;                            // secondes Unix
        public float playSeconds;
        public GenZone[] zones;                            // régions gardées à une ancienne génération

        public string ModeName => mode == 2 ? "Créatif" : "Survie";
        public string DifficultyName => difficulty == 0 ? "Paisible" : difficulty == 2 ? "Difficile" : "Normal";
    }
}
