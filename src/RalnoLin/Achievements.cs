/*
 * Tracks a fixed set of one-time achievements. Game code reports events through the On* hooks, and
 * Tick polls the player's inventory, position and daylight twice a second; both routes lead into
 * Unlock. Unlock records the id, queues a toast and writes progress.json at once. The same file
 * also stores the placed-block counter and the defeated boss ids. DrawToast runs in the GUI pass,
 * takes one queued achievement at a time and animates it in the top-right corner for 4.5 seconds.
 */
using UnityEngine;
using System.Collections.Generic;
using System.IO;

namespace RalnoLin
{
    /// <summary>
    /// Static description of one achievement; title and desc are the French fallback text handed to
    /// Loc along with the id, and tile indexes the 16-by-16 atlas drawn by DrawToast.
    /// </summary>
    public class Achievement
    {
        public string id;
        public string title;
        public string desc;
        public int tile;
        public string Title { get { return Loc.AchTitle(id, title); } }
        public string Desc { get { return Loc.AchDesc(id, desc); } }

        public Achievement(string id, string title, string desc, int tile)
        {
            this.id = id;
            this.title = title;
            this.desc = desc;
            this.tile = tile;
        }
    }

    // Les succès de base de Minecraft : chacun débloqué une fois,
    // sauvegardé entre les parties, et signalé par un bandeau.
    public class Achievements
    {
        /// <summary>
        /// Unlock only accepts ids found in this array, so a new achievement must be added here
        /// before any hook can unlock it.
        /// </summary>
        public static readonly Achievement[] All = {
            new Achievement("log", "Les mains dans le bois", "Récoltez du bois en frappant un tronc d'arbre.", 5),
            new Achievement("table", "Menuisier", "Fabriquez un établi.", 36),
            new Achievement("pickaxe", "Premier outil", "Fabriquez une pioche.", 20),
            new Achievement("stone", "Âge de pierre", "Minez de la pierre avec une pioche.", 9),
            new Achievement("torch", "Que la lumière soit", "Posez une torche.", 66),
            new Achievement("furnace", "Chauffage central", "Fabriquez un four.", 38),
            new Achievement("iron", "Du fer !", "Obtenez un lingot de fer.", 41),
            new Achievement("deep", "Spéléologue", "Descendez sous le niveau 15.", 33),
            new Achievement("diamond", "Brillant", "Obtenez un diamant.", 43),
            new Achievement("armor", "Bien équipé", "Équipez une pièce d'armure.", 71),
            new Achievement("hunter", "Chasseur", "Tuez un animal.", 56),
            new Achievement("cooked", "Repas chaud", "Mangez de la viande cuite.", 57),
            new Achievement("zombie", "Survivant", "Tuez un zombie.", 19),
            new Achievement("night", "Première nuit", "Survivez jusqu'au matin.", 66),
            new Achievement("builder", "Bâtisseur", "Posez 100 blocs.", 15),
            new Achievement("chest", "Bien rangé", "Ouvrez un coffre.", 62),
            new Achievement("bed", "Dormeur", "Dormez dans un lit pour passer la nuit.", 63),
            new Achievement("lava", "Ça brûle !", "Touchez la lave... et survivez.", 65),
            new Achievement("village", "Voyageur", "Découvrez un village.", 8),
            new Achievement("talk", "Bonjour !", "Parlez à un villageois.", 18),
            new Achievement("trade", "Bon marchand", "Faites un échange avec un villageois.", 42),
            new Achievement("dungeon", "Explorateur", "Découvrez un donjon.", 3),
            new Achievement("boss", "Roi déchu", "Vainquez le Roi Zombie dans son repaire.", 79),
            new Achievement("hoe", "Les mains dans la terre", "Labourez de l'herbe ou de la terre avec une houe.", 105),
            new Achievement("harvest", "Première récolte", "Récoltez une culture arrivée à maturité.", 97),
            new Achievement("bread", "Boulanger", "Fabriquez du pain.", 98),
            new Achievement("fish", "Pêcheur", "Attrapez un poisson avec une canne à pêche.", 102),
            new Achievement("breed", "Éleveur", "Faites naître un petit en nourrissant deux animaux.", 97),
            new Achievement("portal", "Porte ouverte", "Ouvrez un portail : un cadre de pierres runiques et un diamant.", 124),
            new Achievement("ether", "Voyageur de l'Éther", "Traversez le portail et posez le pied dans l'Éther.", 117),
            new Achievement("etherite", "Éthérite", "Obtenez un lingot d'éthérite.", 128),   // lingot d'éthérite
            new Achievement("etherlord", "Maître de l'Éther", "Vainquez le Seigneur de l'Éther dans sa citadelle.", 138),
        };

        /// <summary>
        /// shown is the toast on screen and toastT its remaining seconds; tickT counts down to the
        /// next Tick poll; placed counts block placements across sessions.
        /// </summary>
        Achievement shown;
        float toastT, tickT;
        int placed;
        // Crépuscule : on se souvient si la nuit est tombée, pour la voir finir.
        bool wasNight;
        readonly string path;
        readonly Game g;
        readonly HashSet<string> unlocked = new HashSet<string>();
        /// <summary>
        /// Public so other code can add boss ids; it reaches disk only when Persist runs.
        /// </summary>
        public readonly HashSet<int> bossesDefeated = new HashSet<int>();
        readonly Queue<Achievement> toasts = new Queue<Achievement>();

        [System.Serializable]
        class Save { public List<string> unlocked = new List<string>(); public List<int> bosses = new List<int>(); public int placed; }

        public Achievements(Game g, string dir)
        {
            this.g = g;
            path = Path.Combine(dir, "progress.json");
            try
            {
                // On a missing or unreadable file both sets start empty and placed starts at zero.
                if (File.Exists(path))
                {
                    var save = JsonUtility.FromJson<Save>(File.ReadAllText(path));
                    foreach (var id in save.unlocked) unlocked.Add(id);
                    foreach (var b in save.bosses) bossesDefeated.Add(b);
                    placed = save.placed;
                }
            }
            catch (System.Exception e) { Debug.LogWarning("progress.json illisible : " + e.Message); }
        }

        public int Count { get { return unlocked.Count; } }
        public bool Has(string id) { return unlocked.Contains(id); }

        /// <summary>
        /// Copies both sets and the counter into a fresh Save. It creates the directory if needed.
        /// Failures are logged, not thrown, so play continues without saving.
        /// </summary>
        public void Persist()
        {
            try
            {
                var save = new Save { placed = placed };
                save.unlocked.AddRange(unlocked);
                save.bosses.AddRange(bossesDefeated);
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                File.WriteAllText(path, JsonUtility.ToJson(save));
            }
            catch (System.Exception e) { Debug.LogWarning("progress.json non sauvegardé : " + e.Message); }
        }

        public void Unlock(string id)
        {
            // Already-unlocked ids return before the search, so the repeated calls from Tick cost
            // one set lookup and never queue a second toast; ids absent from All are ignored.
            if (unlocked.Contains(id)) return;
            foreach (var a in All)
                if (a.id == id)
                {
                    unlocked.Add(id);
                    toasts.Enqueue(a);
                    // Un succès est rare : on sauvegarde tout de suite, même
                    // si le jeu ferme net dans la foulée.
                    Persist();
                    return;
                }
        }

        public void OnKill(MobKind k)
        {
            if (k == MobKind.Zombie) Unlock("zombie");
            else if (k == MobKind.Cow || k == MobKind.Pig || k == MobKind.Chicken) Unlock("hunter");
            else if (k == MobKind.Boss) Unlock("boss");
        }

        public void OnCraft(ItemId id)
        {
            var info = Items.Info(id);
            if (id == ItemId.Table) Unlock("table");
            if (id == ItemId.Furnace) Unlock("furnace");
            if (id == ItemId.Bread) Unlock("bread");
            // Any crafted item whose tool kind is Pick counts, whatever its material.
            if (info != null && info.tool == ToolKind.Pick) Unlock("pickaxe");
        }

        public void OnPlace(B b)
        {
            if (b == B.Torch) Unlock("torch");
            // The counter rises on every placement, so the 100th block unlocks builder; the count
            // is written only on the next Persist.
            if (++placed >= 100) Unlock("builder");
        }

        public void OnBreak(B b, ItemInfo tool)
        {
            if (b == B.Log) Unlock("log");
            if (Blocks.IsRipe(b)) Unlock("harvest");
            // Stone only counts when broken with a pickaxe; a null tool means bare hands and
            // unlocks nothing here.
            if (b == B.Stone || b == B.Cobble)
            {
                if (tool != null && tool.tool == ToolKind.Pick) Unlock("stone");
            }
        }

        public void OnEat(ItemId id)
        {
            if (id == ItemId.CookedMeat) Unlock("cooked");
        }

        // Les succès regardent l'état du joueur (ce qu'il a en main).
        public void Tick(float dt)
        {
            // tickT starts at zero, so the first call polls at once; after that, polls are 0.5
            // seconds apart however often Tick is called.
            tickT -= dt;
            if (tickT > 0f) return;
            tickT = 0.5f;
            var p = g.player;
            if (p == null || p.dead) return;
            var inv = p.inv;
            // Inventory polling unlocks these however the items were obtained, and it repeats log,
            // table and furnace from the break and craft hooks.
            if (inv.Count(ItemId.Log) > 0) Unlock("log");
            if (inv.Count(ItemId.IronIngot) > 0) Unlock("iron");
            if (inv.Count(ItemId.Diamond) > 0) Unlock("diamond");
            if (inv.Count(ItemId.Table) > 0) Unlock("table");
            if (inv.Count(ItemId.Furnace) > 0) Unlock("furnace");
            if (inv.Count(ItemId.EtherIngot) > 0) Unlock("etherite");
            // Depth only counts in the Overworld: y of 14.9 unlocks, 15 does not.
            if (g.CurrentDimension == Dim.Overworld && p.pos.y < 15) Unlock("deep");
            for (int i = 0; i < 4; i++)
                if (!inv.armor[i].Empty) Unlock("armor");
            if (g.CurrentDimension == Dim.Overworld)
            {
                if (VillageGen.Near(p.pos.x, p.pos.z, 36f).Count > 0) Unlock("village");
                // Dungeons within 16 units are listed first. The player must then stand inside the
                // dungeon's box, widened by one block on each side, above floorY - 1 and below
                // floorY + height + 2.
                foreach (var d in DungeonGen.Near(p.pos.x, p.pos.z, 16f))
                    // Le cube du donjon, zone de jeu comprise.
                    if (Mathf.Abs(p.pos.x - d.cx) <= d.half + 1 && Mathf.Abs(p.pos.z - d.cz) <= d.half + 1
                        && p.pos.y > d.floorY - 1 && p.pos.y < d.floorY + d.height + 2) Unlock("dungeon");
            }
            // wasNight is set once daylight drops below 0.4 and cleared only above 0.7, so swings
            // between the two thresholds neither start nor end a night.
            bool night = g.Daylight < 0.4f;
            // This check runs before wasNight is updated, so the first poll above 0.7 after a
            // night unlocks night, and the branch below then clears the flag.
            if (wasNight && g.Daylight > 0.7f) Unlock("night");
            if (night) wasNight = true;
            else if (g.Daylight > 0.7f) wasNight = false;
        }

        public void DrawToast(float sw, float sh, Texture2D atlas, GUIStyle title, GUIStyle small)
        {
            // A new toast is taken only when none is showing, and the ding plays once per toast at
            // that moment.
            if (shown == null && toasts.Count > 0)
            {
                shown = toasts.Dequeue();
                toastT = 4.5f;
                g.audio.Play2D("ding", 0.9f, 1f);
            }
            if (shown == null) return;
            // IMGUI calls this several times per frame, so the countdown runs only on Repaint to
            // keep 4.5 seconds real; unscaled time keeps it independent of Time.timeScale.
            if (Event.current.type == EventType.Repaint) toastT -= Time.unscaledDeltaTime;
            if (toastT <= 0) { shown = null; return; }
            // Fade-in and fade-out each take a third of a second: at toastT 4.4, min(4.4, 0.1) × 3
            // gives alpha 0.3, and at 2.0 the product clamps to 1.
            float a = Mathf.Clamp01(Mathf.Min(toastT, 4.5f - toastT) * 3f); // fondu d'entrée/sortie
            const float w = 380, h = 76;
            // The panel slides in from 60 pixels to the right of its rest position as alpha rises
            // from 0 to 1.
            float x = sw - w - 20 + (1f - a) * 60, y = 20;
            Ui.Init();
            GUI.color = new Color(1, 1, 1, a);
            GUI.Box(new Rect(x - 4, y - 1, w + 8, h + 10), GUIContent.none, Ui.shadow);
            GUI.Box(new Rect(x, y, w, h), GUIContent.none, Ui.panel);
            GUI.color = new Color(1, 0.82f, 0.25f, a);
            GUI.Box(new Rect(x + 10, y + 12, 52, 52), GUIContent.none, Ui.slotSel);
            GUI.color = new Color(1, 1, 1, a);
            // t is one sixteenth of the atlas, so tile 66 maps to column 2, row 4, a UV offset of
            // (0.125, 0.25).
            const float t = 0.0625f;
            GUI.DrawTextureWithTexCoords(new Rect(x + 14, y + 12, 52, 52), atlas,
                new Rect(shown.tile % 16 * t, shown.tile / 16 * t, t, t));
            // The shared styles' text colors are changed for the fade and restored afterwards,
            // title to its old color and small to white.
            var old = title.normal.textColor;
            title.normal.textColor = new Color(1f, 0.85f, 0.3f, a);
            GUI.Label(new Rect(x + 76, y + 6, w - 86, 26), Loc.T("Succès débloqué !"), title);
            title.normal.textColor = new Color(1, 1, 1, a);
            GUI.Label(new Rect(x + 76, y + 28, w - 86, 24), shown.Title, title);
            title.normal.textColor = old;
            small.normal.textColor = new Color(0.8f, 0.85f, 0.9f, a);
            GUI.Label(new Rect(x + 76, y + 50, w - 86, 22), shown.Desc, small);
            small.normal.textColor = Color.white;
            GUI.color = Color.white;
        }
    }
}
