using System.Collections.Generic;
using UnityEngine;

namespace RalnoLin
{
    // Fenêtres d'inventaire, de coffre, de four et d'échange, dessinées en IMGUI.
    public class InventoryUI
    {
        const float Slot = 50f, Gap = 5f;         // emplacement / espacement d'un slot de l'inventaire
        const float Tile = 58f, TGap = 6f;        // emplacement / espacement d'une case de recette
        const int Cols = 6, VisRows = 4;          // grille de 6 × 4 recettes visibles à la fois
        const float RecW = 396f;                  // largeur de la colonne de recettes (6 Tile + 5 TGap + marge)

        readonly Game g;
        public enum Mode { Inventory, Chest, Trade, Furnace }
        public Mode mode;
        ItemStack[] chest;
        Furnace furn;
        List<Trade> trades;
        string tradeTitle = "", tradeLine = "";

        // Panneau de recettes
        int cat;
        string search = "";
        bool onlyCraftable;
        bool unfocus;            // le champ de recherche doit perdre le focus
        bool dragBar;            // un glissement a commencé sur la barre de défilement
        Recipe selected;         // recette choisie dans la grille
        Recipe hoverRec;         // recette survolée pendant cette image
        float craftFlash;        // durée restante de l'animation de fabrication
        readonly List<Recipe> view = new List<Recipe>();
        public int qaHoverSlot = -1; // survol imposé par --qa-hover

        ItemStack hover;         // objet survolé pendant cette image, pour l'infobulle

        public bool TextFocus { get; private set; }

        // --- Geometry (recalculated each frame; the panel is centered) ---
        float sc, sw, sh, px, py, pw, ph;
        float ax;                    // colonne des emplacements d'armure
        float gx, gy, hy;            // inventaire : barre d'objets, sac, armure
        float rx;                    // panneau de recettes (colonne de droite)
        float rpx, rpw;              // cadre du panneau de recettes
        float cy0, iy0;              // coffre : ligne du haut, inventaire en dessous
        int scroll;

        GUIStyle count, title, title20, small, tiny, field, rightAlign;

        public InventoryUI(Game game) { g = game; }
        PlayerController P => g.player;
        Inventory Inv => g.player.inv;

        // -------- Échelle d'interface --------
        // L'interface est calculée en pixels « logiques », puis agrandie pour remplir
        // l'écran physique.
        public static float UiScale()
        {
            // One logical pixel per screen pixel at 1000 pixels tall: 1080 gives 1.08, 720 is
            // raised to 0.75, 2160 is capped at 1.8.
            return Mathf.Clamp(Screen.height / 1000f, 0.75f, 1.8f);
        }

        // ------------------------------------------------------------
        //  Ouverture
        // ------------------------------------------------------------

        public void OpenInventory()
        {
            mode = Mode.Inventory;
            // Clearing chest keeps Calc and the click handling from using an array left over from
            // a previous window.
            chest = null;
            scroll = 0;
        }

        public void OpenChest(ItemStack[] arr) { mode = Mode.Chest; chest = arr; }

        public void OpenFurnace(Furnace f)
        {
            mode = Mode.Furnace;
            furn = f;
            chest = null;
        }

        // Fenêtre d'échange avec un villageois.
        public void OpenTrade(List<Trade> t, string who, string line)
        {
            mode = Mode.Trade;
            trades = t;
            tradeTitle = who;
            tradeLine = line;
        }

        // ------------------------------------------------------------
        //  Géométrie
        //
        //  Où vont les choses, pour une fenêtre donnée.
        //
        //  Inventaire : équipement en haut à gauche, sac en 3 lignes en dessous
        //  (barre d'objets à l'endroit ordinaire : dessous), bandeau d'état, et le
        //  panneau de recettes en colonne à droite.
        //
        //  Toutes les valeurs sont recalculées ici à chaque image, parce que la
        //  fenêtre est centrée : déplacer un emplacement sans recalculer le tout
        //  pose le décalage sur le cadre.
        // ------------------------------------------------------------

        // Calcule l'échelle, la taille logique de l'écran et la place de chaque cadre.
        void Calc()
        {
            sc = UiScale();
            sw = Screen.width / sc;                           // largeur logique de l'écran
            sh = Screen.height / sc;                          // hauteur logique de l'écran

            // Nine slots of 50 with eight gaps of 5: 9 × 55 - 5 = 490.
            float gridW = 9 * (Slot + Gap) - Gap;             // les 9 colonnes du sac

            if (mode == Mode.Inventory)
            {
                // Panneau de gauche : la colonne d'armure avec sa marge (98), le sac sur
                // 9 colonnes, puis une marge de 24.
                float panelW = 98f + gridW + 24f;
                ph = 604f;                                     // hauteur du panneau : ligne d'état sous le panneau de recettes
                // Left panel 98 + 490 + 24 = 612, plus a 16 gap and the 436 recipe panel, gives
                // 1064 logical pixels in all.
                float totalW = panelW + 16f + 436f;            // panneau de gauche + panneau de recettes
                px = (sw - totalW) / 2f;                       // bord gauche du panneau de gauche (centré)
                // Kept at least 8 from the top when the screen is shorter than the panel.
                py = Mathf.Max(8f, (sh - ph) / 2f);            // bord haut du panneau, centré verticalement
                pw = panelW;                                   // largeur du seul panneau de gauche
                rpx = px + panelW + 16f;                       // bord gauche du panneau de recettes
                rpw = 436f;                                    // largeur du seul panneau de recettes
                rx = rpx + 20f;                                // contenu du panneau de recettes, marge 20
                ax = px + 24f;                                 // colonne des emplacements d'armure, marge 24
                gx = ax + 74f;                                 // grille du sac, à droite des emplacements d'armure
                gy = py + 100f;                                // première ligne du sac, 100 sous le haut du panneau
                // The bag's three rows take 3 × 55 = 165, and 38 more leaves room for the hotbar
                // label.
                hy = gy + 165f + 38f;                          // sac (3 lignes) + intervalle pour la barre d'objets
            }
            else if (mode == Mode.Chest)
            {
                // Nine slots per row, never fewer than three rows: 27 slots give 3 rows, 54 give
                // 6.
                int rows = chest != null ? Mathf.Max(3, chest.Length / 9) : 3;
                pw = gridW + 60f;
                // Each row past the third adds 55: 54 slots give 590 + 165 = 755.
                ph = 590f + (rows - 3) * 55f;
                px = (sw - pw) / 2f;
                py = (sh - ph) / 2f;
                gx = px + 30f;
                cy0 = py + 70f;
                iy0 = cy0 + rows * 55f + 42f;
                hy = iy0 + 165f + 22f;
            }
            else if (mode == Mode.Furnace)
            {
                pw = gridW + 60f;
                ph = 610f;
                px = (sw - pw) / 2f;
                py = (sh - ph) / 2f;
                gx = px + 30f;
                iy0 = py + 316f;
                hy = iy0 + 165f + 22f;
            }
            else // Trade
            {
                pw = 720f;
                ph = 512f;
                px = (sw - pw) / 2f;
                py = (sh - ph) / 2f;
            }
        }

        // Slot i ≥ 9 de l'inventaire : les 27 cases du sac, neuf par ligne.
        Rect SlotRect(int i)
        {
            if (mode == Mode.Chest || mode == Mode.Furnace)
            {
                // Hotbar indices 0..8 sit on row hy. Indices 9..35 fill three rows of nine below
                // the chest or furnace.
                if (i < 9) return new Rect(gx + i * 55f, hy, Slot, Slot);
                int j = i - 9;                              // index dans le sac du joueur
                // i = 20 gives j = 11, so column 2 of the second bag row.
                return new Rect(gx + (j % 9) * 55f, iy0 + (j / 9) * 55f, Slot, Slot);
            }

            if (i < 9) return new Rect(gx + i * 55f, hy, Slot, Slot);
            int k = i - 9;
            return new Rect(gx + (k % 9) * 55f, gy + (k / 9) * 55f, Slot, Slot);
        }

        // Four : 0 = à cuire, 1 = combustible en dessous, 2 = résultat à droite.
        Rect FurnaceRect(int k)
        {
            if (k == 0) return new Rect(px + 110f, py + 78f, Slot, Slot);
            // The fuel slot sits Slot + 66 = 116 below the input, leaving the gap where the flame
            // gauge is drawn.
            if (k == 1) return new Rect(px + 110f, py + 78f + Slot + 66f, Slot, Slot);
            return new Rect(px + 340f, py + 112f, 66f, 66f);
        }

        Rect ChestRect(int k) => new Rect(gx + (k % 9) * 55f, cy0 + (k / 9) * 55f, Slot, Slot);
        Rect ArmorRect(int i) => new Rect(ax, gy + i * 55f, Slot, Slot);

        // Bouton « Tout prendre » du coffre.
        Rect TakeAllRect() => new Rect(px + pw - 190f, py + 20f, 160f, 34f);

        // ------------------------------------------------------------
        //  Panneau de recettes
        //  Barre de recherche + case à cocher sur une première ligne, les
        //  onglets sur la suivante, puis une grille de 6 × 4 cases. Le détail
        //  de la recette sélectionnée (ou survolée) occupe un cadre sous la grille.
        // ------------------------------------------------------------

        Rect SearchRect() => new Rect(rx, py + 58f, 262f, 30f);
        Rect FilterRect() => new Rect(rx + RecW - 126f, py + 58f, 126f, 30f);

        Rect TabRect(int i)
        {
            // (396 - 25) / 6 ≈ 61.8 per tab.
            float w = (RecW - 5f * 5f) / 6f;               // les six onglets se partagent RecW (5 intervalles de 5 entre eux)
            return new Rect(rx + i * (w + 5f), py + 98f, w, 28f);
        }

        /// <summary>
        /// The 64 step is Tile 58 plus TGap 6. k is the position in the visible grid, and callers
        /// add scroll × Cols to reach the recipe.
        /// </summary>
        Rect TileRect(int k) => new Rect(rx + (k % Cols) * 64f, py + 138f + (k / Cols) * 64f, Tile, Tile);
        /// <summary>
        /// Height 4 × 64 - 6 = 250, matching the four visible rows without the last gap.
        /// </summary>
        Rect BarRect() => new Rect(rx + RecW - 9f, py + 138f, 9f, VisRows * 64f - 6f);

        /// <summary>
        /// Starts at py + 400, under the four grid rows, and ends at py + 592, inside the 604-high
        /// panel.
        /// </summary>
        Rect DetailRect() => new Rect(rx, py + 138f + VisRows * 64f + 6f, RecW, 192f);
        Rect BtnCraft() => new Rect(DetailRect().x + 14f, DetailRect().yMax - 46f, 150f, 34f);
        Rect BtnFive() => new Rect(DetailRect().x + 172f, DetailRect().yMax - 46f, 64f, 34f);
        Rect BtnMax() => new Rect(DetailRect().x + 244f, DetailRect().yMax - 46f, 74f, 34f);

        // Ligne d'un échange dans la fenêtre du villageois.
        Rect TradeRow(int i) => new Rect(px + 30f, py + 110f + i * 74f, pw - 60f, 66f);

        static readonly string[] Tabs = { "Tout", "Blocs", "Outils", "Armures", "Repas", "Divers" };

        /// <summary>
        /// Rounds up: 13 recipes need 3 rows, 0 recipes need 0.
        /// </summary>
        int Rows => (view.Count + Cols - 1) / Cols;                    // nombre de lignes pour `view.Count` cases
        /// <summary>
        /// 30 recipes make 5 rows, so the grid can scroll by 1 row.
        /// </summary>
        int MaxScroll => Mathf.Max(0, Rows - VisRows);                 // défilement max : les lignes hors écran

        // Position de la souris, dans les mêmes unités logiques que toutes les positions de cadre ci-dessus.
        // Inverser Y aligne le repère de l'écran sur celui du GUI (et donc sur les positions stockées dans les Rect).
        Vector2 Mouse() => qaHoverSlot >= 0
            ? SlotRect(qaHoverSlot).center
            : new Vector2(Input.mousePosition.x / sc, (Screen.height - Input.mousePosition.y) / sc);

        /// <summary>
        /// Return values match the Tabs indices (1 Blocs … 5 Divers). 0 is never returned, so tab 0
        /// skips the filter. Armor is tested before tool, and tool before food.
        /// </summary>
        static int Cat(ItemId id)
        {
            var info = Items.Info(id);
            if (info.armorSlot >= 0) return 3;
            if (info.tool != ToolKind.None) return 2;
            if (info.food > 0) return 4;
            return info.isBlock ? 1 : 5;
        }

        bool CanDo(Recipe r) => r != null && Inv.CanCraft(r) && g.Near(r.station);

        // Recettes réalisables d'abord, puis les autres (ou rien, si la case est cochée).
        void BuildView()
        {
            view.Clear();
            // Trimmed and lowercased. An empty query keeps every recipe, and a query matches the
            // result's name or any ingredient's name.
            string q = search.Trim().ToLowerInvariant();
            var ok = new List<Recipe>();
            var rest = new List<Recipe>();
            foreach (var r in Items.Recipes)
            {
                if (cat > 0 && Cat(r.result) != cat) continue;
                if (q.Length > 0)
                {
                    bool m = Items.Info(r.result).name.ToLowerInvariant().Contains(q);
                    for (int i = 0; i < r.ing.Length && !m; i++)
                        m = Items.Info(r.ing[i]).name.ToLowerInvariant().Contains(q);
                    if (!m) continue;
                }
                // Both groups keep the order of Items.Recipes.
                if (CanDo(r)) ok.Add(r); else if (!onlyCraftable) rest.Add(r);
            }
            view.AddRange(ok);
            view.AddRange(rest);
            // The filter may have shortened the list, so the old scroll can be out of range.
            scroll = Mathf.Clamp(scroll, 0, MaxScroll);
            // A selection that is filtered out falls back to the first recipe, or to null when the
            // list is empty.
            if (selected == null || !view.Contains(selected))
                selected = view.Count > 0 ? view[0] : null;
        }

        public void Tick()
        {
            // Must run first: Mouse divides by sc, and every hit test reads the geometry Calc
            // sets.
            Calc();
            // With qaHoverSlot at 0 or more, the mouse is that slot's centre, so hover and clicks
            // all target it.
            Vector2 m = Mouse();
            bool down = Input.GetMouseButtonDown(0);
            bool rdown = Input.GetMouseButtonDown(1);
            bool shift = Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift);

            // Unscaled time lets the craft animation finish even when Time.timeScale is 0.
            craftFlash = Mathf.Max(0f, craftFlash - Time.unscaledDeltaTime);

            // Trade mode returns before any other handling, so the wheel and dragging have no
            // effect there.
            if (mode == Mode.Trade)
            {
                // Une seule fenêtre d'échanges, un bouton d'échange par ligne : ici le clic gauche suffit.
                if (down && trades != null)
                    for (int i = 0; i < trades.Count; i++)
                        if (TradeRow(i).Contains(m)) { DoTrade(trades[i]); return; }
                return;
            }

            // La barre d'ascenseur se lâche au relâchement du bouton, même hors cadre.
            if (mode == Mode.Inventory)
            {
                // Releasing the button anywhere ends the drag, even outside the bar.
                if (!Input.GetMouseButton(0)) dragBar = false;
                var hit = BarRect();
                // The grab zone extends 10 to the left and 6 to the right of the 9-wide bar.
                if (down && new Rect(hit.x - 10f, hit.y, hit.width + 16f, hit.height).Contains(m)) dragBar = true;
                if (dragBar && MaxScroll > 0)
                {
                    var bar = BarRect();
                    // Maps the mouse height on the bar to a row: with MaxScroll 4 and the mouse 60
                    // % down, round(2.4) = 2.
                    scroll = Mathf.Clamp(Mathf.RoundToInt(Mathf.Clamp01((m.y - bar.y) / bar.height) * MaxScroll),
                        0, MaxScroll);
                }
            }

            // With no click this frame, only the wheel is handled.
            if (!(down || rdown)) { Wheel(m); return; }

            // Cliquer en dehors de la recherche lui retire le focus, pour que les touches
            // retournent au jeu.
            if (mode == Mode.Inventory && !SearchRect().Contains(m)) unfocus = true;

            // En four : les deux slots puis la sortie.
            if (mode == Mode.Furnace && furn != null)
                for (int i = 0; i < 3; i++)
                    if (FurnaceRect(i).Contains(m))
                    {
                        // Click targets are tried in a fixed order, furnace, player slots, chest,
                        // armor, recipe panel, and the first hit returns.
                        if (shift && down) { FurnaceToInventory(i); return; }
                        FurnaceClick(i, down ? 0 : 1);
                        return;
                    }

            // Slots du joueur : toujours visibles, avec ou sans coffre / four.
            for (int i = 0; i < 36; i++)
                if (SlotRect(i).Contains(m))
                {
                    // Shift + left click moves the stack into the open furnace or chest. Anything
                    // else is a plain click.
                    if (mode == Mode.Furnace && shift && down) { InventoryToFurnace(ref Inv.slots[i]); return; }
                    if (mode == Mode.Chest && shift && down) { QuickMove(ref Inv.slots[i], true); return; }
                    Click(ref Inv.slots[i], down ? 0 : 1);
                    return;
                }

            // Coffre (avec bouton "Tout prendre", sans fenêtre à onglets).
            if (mode == Mode.Chest && chest != null)
            {
                if (down && TakeAllRect().Contains(m)) { TakeAll(); return; }
                for (int k = 0; k < chest.Length; k++)
                    if (ChestRect(k).Contains(m))
                    {
                        if (shift && down) { QuickMove(ref chest[k], false); return; }
                        Click(ref chest[k], down ? 0 : 1);
                        return;
                    }
            }

            // Emplacements d'armure (panneau inventaire seul), clic gauche ou droit.
            if (mode == Mode.Inventory)
                for (int i = 0; i < 4; i++)
                    if (ArmorRect(i).Contains(m)) { ClickArmor(i); return; }

            // Barre de recherche et onglets : un clic droit ne change rien.
            if (mode == Mode.Inventory && down)
            {
                if (FilterRect().Contains(m)) { onlyCraftable = !onlyCraftable; scroll = 0; g.audio.Play2D("click", 0.6f); return; }
                for (int t = 0; t < Tabs.Length; t++)
                    if (TabRect(t).Contains(m)) { cat = t; scroll = 0; g.audio.Play2D("click", 0.6f); return; }

                // Cases de recette : un clic sur la case déjà sélectionnée fabrique.
                BuildView();
                // The list is rebuilt just before this, so v indexes the same list the grid draws.
                for (int k = 0; k < VisRows * Cols; k++)
                {
                    int v = scroll * Cols + k;
                    if (v >= view.Count) break;
                    if (!TileRect(k).Contains(m)) continue;
                    Recipe rec = view[v];
                    if (rec == selected)
                    {
                        // Shift asks for 99 crafts, and CraftMany stops at the first one that
                        // fails.
                        if (CanDo(rec)) CraftMany(rec, shift ? 99 : 1);
                    }
                    else { selected = rec; g.audio.Play2D("click", 0.5f); }
                    return;
                }
            }

            Wheel(m);
        }

        // Molette : fait défiler les recettes quand la souris est sur leur grille.
        void Wheel(Vector2 m)
        {
            if (mode != Mode.Inventory) return;
            float d = Input.mouseScrollDelta.y;
            // Active over the full width of the recipe panel, from py + 130 to just below the
            // grid. Wheel up moves one row up.
            if (d != 0f && m.x >= rpx && m.x <= rpx + rpw && m.y >= py + 130f && m.y <= py + 140f + VisRows * 64f)
                scroll = Mathf.Clamp(scroll - (d > 0f ? 1 : -1), 0, MaxScroll);
        }

        // `n` fabrications d'une recette. Arrêt dès qu'il en manque une.
        // Le reliquat éventuel est jeté comme tout ce qui déborde des slots.
        void CraftMany(Recipe rec, int n)
        {
            int done = 0;
            for (int i = 0; i < n; i++)
            {
                // The station and, inside Craft, the ingredients are checked again each time, so a
                // large n means "as many as possible, up to n".
                if (!g.Near(rec.station)) break;
                int extra;
                if (!Inv.Craft(rec, out extra)) break;
                // What does not fit in the slots drops 1.2 above the player.
                if (extra > 0)
                    g.drops.Spawn(ItemStack.Make(rec.result, extra), P.pos + Vector3.up * 1.2f,
                        Vector3.up * 2f, 0.5f);
                g.Ach.OnCraft(rec.result);
                done++;
            }
            // One sound and one flash per batch, and only if at least one craft succeeded.
            if (done > 0)
            {
                g.audio.Play2D("pickup", 0.6f, 0.8f);
                craftFlash = 0.4f;
            }
        }

        // Échange avec un villageois : l'objet arrive dans le sac, ce qui ne
        // rentre pas est jeté à ses pieds.
        void DoTrade(Trade t)
        {
            // Trades count slots only. Chests in the pool do not pay for a trade.
            if (Inv.Count(t.give) < t.giveN)
            {
                g.audio.Play2D("hurt", 0.25f, 1.6f);
                return;
            }
            // Payment is removed before the goods are added, so slots it frees can take them.
            Inv.Remove(t.give, t.giveN);
            int over = Inv.Add(t.get, t.getN);
            if (over > 0)
                g.drops.Spawn(ItemStack.Make(t.get, over), P.pos + Vector3.up * 1.2f,
                    Vector3.up * 2f, 0.5f);
            g.audio.Play2D("villager", 0.8f);
            g.audio.Play2D("pickup", 0.7f);
            g.Ach.Unlock("trade");
        }

        // Maj + clic : envoie le tas entier d'un côté à l'autre, dans les slots qui acceptent les objets.
        void QuickMove(ref ItemStack s, bool toChest)
        {
            if (s.Empty) return;
            if (toChest)
            {
                // D'abord compléter les piles déjà ouvertes du coffre, puis ouvrir un slot vide.
                for (int i = 0; i < chest.Length && !s.Empty; i++) TryMerge(ref chest[i], ref s);
                // The whole remaining stack goes into the first empty chest slot.
                for (int i = 0; i < chest.Length && !s.Empty; i++)
                    if (chest[i].Empty) { chest[i] = s; s = default; }
            }
            else
            {
                // What the slots cannot hold stays in the source slot.
                int over = Inv.Add(s.id, s.count, s.dur);
                if (over <= 0) s = default; else s.count = over;
            }
        }

        // Verse `src` dans `dst` si c'est le même objet, jusqu'à remplir la pile.
        static void TryMerge(ref ItemStack dst, ref ItemStack src)
        {
            if (dst.Empty || dst.id != src.id) return;
            int max = Items.Info(src.id).maxStack;
            if (max <= 1) return;                                   // un seul par slot : rien à fusionner
            int put = Mathf.Min(src.count, max - dst.count);
            if (put <= 0) return;
            dst.count += put;
            src.count -= put;
            if (src.count <= 0) src = default;
        }

        void TakeAll()
        {
            for (int i = 0; i < chest.Length; i++)
            {
                if (chest[i].Empty) continue;
                // A partial leftover stays in its chest slot.
                int over = Inv.Add(chest[i].id, chest[i].count, chest[i].dur);
                if (over <= 0) chest[i] = default;
                else chest[i].count = over;
            }
            g.audio.Play2D("pickup", 0.6f);
        }

        // Logique de transfert souris standard (gauche = prendre / poser, droite = moitié / un seul).
        void Click(ref ItemStack s, int button)
        {
            var cur = Inv.cursor;
            if (button == 0)
            {
                // Left click with matching stackable items merges. Different items, or the same
                // non-stackable item, swap.
                if (cur.Empty) { Inv.cursor = s; s = default; return; }             // prendre tout le slot
                if (s.Empty) { s = cur; Inv.cursor = default; return; }             // déposer tout
                if (s.id == cur.id && Items.Info(s.id).maxStack > 1)                 // fusionner avec une pile existante
                {
                    int add = Mathf.Min(cur.count, Items.Info(s.id).maxStack - s.count);
                    s.count += add;
                    cur.count -= add;
                    Inv.cursor = cur.count <= 0 ? default : cur;
                    return;
                }
                var tmp = s;                                                        // échanger deux objets différents
                s = cur;
                Inv.cursor = tmp;
            }
            else
            {
                if (cur.Empty)                                                      // souris vide : prendre la moitié arrondie au supérieur
                {
                    if (s.Empty) return;
                    // Rounds up: 5 takes 3 and leaves 2, while 1 takes the item and empties the
                    // slot.
                    int half = (s.count + 1) / 2;
                    cur = s;
                    cur.count = half;
                    s.count -= half;
                    Inv.cursor = cur;
                    if (s.count <= 0) s = default;
                }
                else if (s.Empty || (s.id == cur.id && s.count < Items.Info(s.id).maxStack)) // poser un seul objet
                {
                    // An empty slot gets a copy of the held stack (same id and dur) with its count
                    // rebuilt from 0.
                    if (s.Empty) { s = cur; s.count = 0; }
                    s.count++;
                    cur.count--;
                    Inv.cursor = cur.count <= 0 ? default : cur;
                }
            }
        }

        // Armure : seulement l'objet de la bonne pièce, dans l'emplacement qui lui correspond ;
        // l'ancienne pièce passe dans la main.
        void ClickArmor(int slot)
        {
            var cur = Inv.cursor;
            var held = Inv.armor[slot];
            if (cur.Empty)
            {
                if (!held.Empty) { Inv.cursor = held; Inv.armor[slot] = default; }
                return;
            }
            // Both mouse buttons behave the same here. Only an item whose armorSlot equals this
            // index (0..3) goes in, so non-armor items are refused.
            if (Items.Info(cur.id).armorSlot != slot) return;
            Inv.armor[slot] = cur;
            // The piece previously worn goes to the cursor, which may leave the cursor empty.
            Inv.cursor = held;
            g.audio.Play2D("place_stone", 0.6f);
            g.Ach.Unlock("armor");
        }

        public void Close()
        {
            // Remet l'objet tenu dans le sac ; ce qui ne rentre pas tombe au sol.
            if (!Inv.cursor.Empty)
            {
                // The held stack goes back to the slots first. Only the overflow drops, and the
                // cursor is cleared either way.
                int over = Inv.Add(Inv.cursor.id, Inv.cursor.count, Inv.cursor.dur);
                if (over > 0)
                    g.drops.Spawn(ItemStack.Make(Inv.cursor.id, over), P.pos + Vector3.up * 1.2f,
                        Vector3.up * 2f, 0.5f);
            }
            Inv.cursor = default;
            chest = null;
            trades = null;
            furn = null;
            TextFocus = false;
            dragBar = false;
        }

        // ------------------------------------------------------------
        //  Dessin
        // ------------------------------------------------------------
        void Styles()
        {
            // Built once on the first Draw, since GUI.skin is read inside the GUI pass. count
            // doubles as the already-built flag.
            if (count != null) return;
            Ui.Init();
            count = new GUIStyle(GUI.skin.label)
                { fontSize = 16, fontStyle = FontStyle.Bold, alignment = TextAnchor.LowerRight };
            title = new GUIStyle(GUI.skin.label) { fontSize = 24, fontStyle = FontStyle.Bold };
            small = new GUIStyle(GUI.skin.label) { fontSize = 14 };
            title20 = new GUIStyle(title) { fontSize = 20 };
            tiny = new GUIStyle(GUI.skin.label) { fontSize = 12 };
            rightAlign = new GUIStyle(small) { alignment = TextAnchor.MiddleRight };
            field = new GUIStyle(Ui.field) { fontSize = 15, alignment = TextAnchor.MiddleLeft };
        }

        static void Text(Rect r, string t, GUIStyle s, Color c)
        {
            t = Loc.T(t);
            Color old = s.normal.textColor;
            // A shadow in 85 % black, offset by 1.5, is drawn under the text. The colour is
            // restored afterwards because styles are shared.
            s.normal.textColor = new Color(0, 0, 0, 0.85f);
            GUI.Label(new Rect(r.x + 1.5f, r.y + 1.5f, r.width, r.height), t, s);
            s.normal.textColor = c;
            GUI.Label(r, t, s);
            s.normal.textColor = old;
        }

        static void Lbl(Rect r, string t, GUIStyle s, Color c, TextAnchor a = TextAnchor.UpperLeft)
        {
            t = Loc.T(t);
            Color oc = s.normal.textColor;
            // Colour and alignment are set on the shared style only for this label, then put back.
            TextAnchor oa = s.alignment;
            s.normal.textColor = c;
            s.alignment = a;
            GUI.Label(r, t, s);
            s.normal.textColor = oc;
            s.alignment = oa;
        }

        // `showCount` à faux : l'objet seul, sans nombre dessus. `alpha` estompe l'objet
        // (recettes irréalisables, échanges hors de portée).
        public static void DrawStack(Rect r, ItemStack st, Texture2D atlas, GUIStyle countStyle,
            bool showCount = true, float alpha = 1f)
        {
            if (st.Empty) return;
            ItemInfo info = Items.Info(st.id);
            // The atlas is a 16 × 16 grid of tiles, each 1/16 of the texture wide.
            float uv = 1f / 16f;
            Color tint = new Color(1f, 1f, 1f, alpha);
            GUI.color = tint;
            Rect inner = new Rect(r.x + 5, r.y + 5, r.width - 10, r.height - 10);
            // tile 35 gives column 3 and row 2, so texture coordinates start at (0.1875, 0.125).
            float fx = (info.tile % 16) * uv, fy = (info.tile / 16) * uv;

            // Icône dédiée, teintée : l'atlas sert de repli.
            Texture2D icon = info.IconTex;
            if (icon != null)
            {
                GUI.color = new Color(info.iconTint.r, info.iconTint.g, info.iconTint.b, alpha);
                GUI.DrawTexture(new Rect(r.x + 1f, r.y + 1f, r.width - 2f, r.height - 2f),
                    icon, ScaleMode.ScaleToFit, true);
                GUI.color = tint;
            }
            else if (info.shape == 1 || info.shape == 2)
            {
                // Demi-hauteur : la moitié basse de la dalle de l'atlas.
                GUI.DrawTextureWithTexCoords(new Rect(inner.x, inner.y + inner.height / 2f,
                    inner.width, inner.height / 2f), atlas, new Rect(fx, fy, uv, uv / 2f));
                // Shape 2 also draws the tile's upper-right quarter in the icon's upper-right
                // quarter.
                if (info.shape == 2)
                    GUI.DrawTextureWithTexCoords(new Rect(inner.x + inner.width / 2f, inner.y,
                        inner.width / 2f, inner.height / 2f), atlas,
                        new Rect(fx + uv / 2f, fy + uv / 2f, uv / 2f, uv / 2f));
            }
            else if (info.shape == 3)
            {
                // Objet étroit : la bande centrale de la dalle.
                GUI.DrawTextureWithTexCoords(new Rect(inner.x + inner.width * 0.2f, inner.y,
                    inner.width * 0.6f, inner.height), atlas, new Rect(fx + uv * 0.2f, fy, uv * 0.6f, uv));
            }
            else
            {
                GUI.DrawTextureWithTexCoords(inner, atlas, new Rect(fx, fy, uv, uv));
            }
            // GUI.color is global, so it is reset before any other drawing.
            GUI.color = Color.white;

            if (showCount && st.count > 1 && countStyle != null)
                Text(new Rect(r.x, r.y, r.width - 4, r.height - 2), st.count.ToString(), countStyle,
                    new Color(1f, 1f, 1f, alpha));

            // Shown only for a used item with a known dur: 30 of 60 fills half the bar, in a
            // colour midway between red and green.
            if (info.durability > 0 && st.dur >= 0 && st.dur < info.durability)
            {
                float frac = Mathf.Clamp01((float)st.dur / info.durability);
                GUI.color = new Color(0, 0, 0, 0.8f);
                GUI.DrawTexture(new Rect(r.x + 6, r.yMax - 8, r.width - 12, 4), Texture2D.whiteTexture);
                GUI.color = Color.Lerp(new Color(0.9f, 0.15f, 0.1f), new Color(0.3f, 0.9f, 0.2f), frac);
                GUI.DrawTexture(new Rect(r.x + 6, r.yMax - 8, (r.width - 12) * frac, 4), Texture2D.whiteTexture);
                GUI.color = Color.white;
            }
        }

        // Slot d'inventaire : cadre (sélectionné / survolé), objet, et l'objet survolé
        // est retenu pour l'infobulle.
        void DrawSlot(Rect r, ItemStack st, bool selectedSlot, Vector2 m, Texture2D atlas)
        {
            bool over = r.Contains(m);
            Ui.Box(r, selectedSlot ? Ui.slotSel : over ? Ui.slotHover : Ui.slot);
            DrawStack(r, st, atlas, count);
            // Only the drawn slot under the mouse becomes the tooltip source.
            if (!st.Empty && over) hover = st;
        }

        public void Draw()
        {
            Styles();
            Calc();
            Texture2D atlas = g.world.Atlas;
            Vector2 m = Mouse();

            Ui.DimScreen(sw, sh, 0.65f);
            // Cleared each frame, so they hold only what this frame's drawing finds under the
            // mouse.
            hover = default;
            hoverRec = null;

            // Panneau de gauche : toujours affiché (inventaire, coffre, four, échange).
            // Panneau de recettes : seulement dans la fenêtre d'inventaire.
            Ui.Panel(new Rect(px, py, pw, ph));
            if (mode == Mode.Inventory) Ui.Panel(new Rect(rpx, py, rpw, ph));

            if (mode == Mode.Trade)
            {
                DrawTrade(m, atlas);
            }
            else if (mode == Mode.Chest)
            {
                DrawChest(m, atlas);
            }
            else if (mode == Mode.Furnace)
            {
                DrawFurnace(m, atlas);
            }
            else
            {
                DrawInventory(m, atlas);
            }

            // Drawn last so the held stack lies over everything. No tooltip is shown while an item
            // is held.
            if (!Inv.cursor.Empty)
                DrawStack(new Rect(m.x - 22, m.y - 22, 44, 44), Inv.cursor, atlas, count);
            else if (!hover.Empty)
                DrawTooltip(m, hover);
        }

        static string CategoryName(ItemInfo info)
        {
            if (info.armorSlot >= 0) return "Armure";
            if (info.tool == ToolKind.Sword || info.tool == ToolKind.Spear ||
                info.tool == ToolKind.Mace || info.tool == ToolKind.Bow) return "Arme";
            if (info.tool != ToolKind.None) return "Outil";
            if (info.food > 0) return "Nourriture";
            if (info.isBlock) return "Bloc";
            return "Matériau";
        }

        // Infobulle : nom, catégorie et, pour un objet usé, sa durabilité.
        void DrawTooltip(Vector2 m, ItemStack st)
        {
            ItemInfo info = Items.Info(st.id);
            if (info == null) return;
            string name = info.name;
            string kind = Loc.T(CategoryName(info));
            string dur = null;
            if (info.durability > 0 && st.dur >= 0 && st.dur < info.durability)
                dur = Loc.F("Durabilité : {0} / {1}", new object[] { st.dur, info.durability });

            float w = small.CalcSize(new GUIContent(name)).x;
            w = Mathf.Max(w, tiny.CalcSize(new GUIContent(kind)).x);
            if (dur != null) w = Mathf.Max(w, tiny.CalcSize(new GUIContent(dur)).x);
            w += 28f;
            float h = dur != null ? 70f : 50f;
            // Widest line plus 28. The box is pushed back so it stays 4 inside the right and
            // bottom edges.
            float x = Mathf.Min(m.x + 18f, sw - w - 4f);
            float y = Mathf.Min(m.y + 18f, sh - h - 4f);
            Ui.Box(new Rect(x, y, w, h), Ui.tooltip);
            Lbl(new Rect(x + 14f, y + 6f, w, 22f), name, small, Color.white);
            Lbl(new Rect(x + 14f, y + 27f, w, 18f), kind, tiny, new Color(0.62f, 0.7f, 1f));
            if (dur != null)
                Lbl(new Rect(x + 14f, y + 45f, w, 18f), dur, tiny, Ui.Muted);
        }

        static void Chip(Rect r, string text, GUIStyle box, Color textColor, GUIStyle font)
        {
            Ui.Box(r, box);
            Lbl(r, text, font, textColor, TextAnchor.MiddleCenter);
        }

        // Une touche dans sa pastille, suivie de ce qu'elle fait ; descend d'une ligne.
        void KeyHint(float x, ref float y, float w, string key, string what)
        {
            // The key chip is at least 70 wide, or the key text plus 20 if that is wider.
            Rect k = new Rect(x, y, Mathf.Max(70f, tiny.CalcSize(new GUIContent(Loc.T(key))).x + 20f), 24f);
            Chip(k, key, Ui.pill, Color.white, tiny);
            Lbl(new Rect(k.xMax + 10f, y, w - k.width - 10f, 24f), what, small, Ui.Muted, TextAnchor.MiddleLeft);
            y += 30f;
        }

        void DrawInventory(Vector2 m, Texture2D atlas)
        {
            Text(new Rect(ax, py + 18f, 300f, 34f), "Inventaire", title, Color.white);
            int armor = Inv.ArmorPoints;
            // Shows 4 % per point, capped at 80 %: 5 points show 20 %, 20 or more show 80 %.
            Chip(new Rect(px + pw - 24f - 210f, py + 20f, 210f, 28f),
                Loc.F("Défense : {0}  (-{1} % dégâts)", new object[] { armor, Mathf.Min(80, armor * 4) }),
                armor > 0 ? Ui.pillOn : Ui.pill, armor > 0 ? new Color(0.8f, 0.95f, 1f) : Ui.Muted, tiny);
            Lbl(new Rect(ax, gy - 28f, 200f, 20f), "Équipement", tiny, Ui.Muted);
            Lbl(new Rect(gx, gy - 28f, 300f, 20f), "Sac", tiny, Ui.Muted);
            Lbl(new Rect(gx, hy - 24f, 300f, 20f), "Barre d'objets", tiny, Ui.Muted);

            // Emplacements d'armure : une silhouette pâle tirée de l'atlas tant qu'ils sont vides.
            for (int i = 0; i < 4; i++)
            {
                Rect r = ArmorRect(i);
                Ui.Box(r, r.Contains(m) ? Ui.slotHover : Ui.slot);
                if (Inv.armor[i].Empty)
                {
                    float uv = 1f / 16f;
                    int tile = 71 + i;
                    GUI.color = new Color(1f, 1f, 1f, 0.22f);
                    GUI.DrawTextureWithTexCoords(new Rect(r.x + 5f, r.y + 5f, r.width - 10f, r.height - 10f),
                        atlas, new Rect((tile % 16) * uv, (tile / 16) * uv, uv, uv));
                    GUI.color = Color.white;
                }
                else
                {
                    DrawStack(r, Inv.armor[i], atlas, count);
                    if (r.Contains(m)) hover = Inv.armor[i];
                }
            }

            // Only a hotbar slot (0..8) can show the selected frame.
            for (int i = 0; i < 36; i++)
                DrawSlot(SlotRect(i), Inv.slots[i], i == P.slot && i < 9, m, atlas);

            // Bandeau d'état sous la barre d'objets : santé, faim et rappel des commandes.
            float by = hy + Slot + 26f;
            // Fills from the status band down to 20 above the panel's bottom edge.
            Ui.Box(new Rect(px + 20f, by, pw - 40f, ph - (by - py) - 20f), Ui.card);
            float colW = (pw - 84f) / 2f;
            if (g.survival)
            {
                Lbl(new Rect(px + 34f, by + 10f, colW, 18f),
                    Loc.F("Santé : {0} / {1}", new object[] { Mathf.CeilToInt(P.health), PlayerController.MaxHealth }),
                    tiny, new Color(1f, 0.6f, 0.6f));
                Ui.Bar(new Rect(px + 34f, by + 28f, colW, 14f), P.health / PlayerController.MaxHealth, new Color(0.9f, 0.2f, 0.22f));
                Lbl(new Rect(px + 34f + colW + 16f, by + 10f, colW, 18f),
                    Loc.F("Faim : {0} / {1}", new object[] { Mathf.CeilToInt(P.food), PlayerController.MaxFood }),
                    tiny, new Color(1f, 0.8f, 0.5f));
                Ui.Bar(new Rect(px + 34f + colW + 16f, by + 28f, colW, 14f), P.food / PlayerController.MaxFood, new Color(0.9f, 0.6f, 0.2f));
            }
            float ly = by + 58f, ry = ly;
            KeyHint(px + 34f, ref ly, colW, "Clic gauche", "prendre / poser");
            KeyHint(px + 34f, ref ly, colW, "Clic droit", "moitié / un seul");
            KeyHint(px + 34f, ref ly, colW, "Clic droit (armure)", "l'équiper");
            KeyHint(px + 34f + colW + 16f, ref ry, colW, "G", "jeter l'objet en main");
            KeyHint(px + 34f + colW + 16f, ref ry, colW, "E / Échap", "fermer");
            if (Inv.pool.Count > 0)
                Lbl(new Rect(px + 34f + colW + 16f, ry + 2f, colW, 40f),
                    Loc.F("{0} coffre(s) à moins de 20 blocs : leur contenu sert à fabriquer", new object[] { Inv.pool.Count }),
                    tiny, Ui.Good);

            // Panneau de recettes
            Text(new Rect(rx, py + 16f, 240f, 34f), "Fabrication", title, Color.white);
            bool table = g.Near(Station.Table);
            Chip(new Rect(rpx + rpw - 20f - 190f, py + 20f, 190f, 28f),
                table ? "● Établi à portée" : "○ Pas d'établi proche",
                table ? Ui.pillOn : Ui.pillWarn, table ? Ui.Good : Ui.Warn, tiny);

            GUI.color = Color.white;
            GUI.SetNextControlName("search");
            // Input is limited to 24 characters.
            search = GUI.TextField(SearchRect(), search, 24, field);
            // Read right after the field is drawn, so it tells whether the search field has
            // keyboard focus this frame.
            TextFocus = GUI.GetNameOfFocusedControl() == "search";
            if (unfocus)
            {
                // Tick only raises the flag. Focus is dropped here, inside the GUI pass.
                GUI.FocusControl("");
                unfocus = false;
            }
            // The hint shows only while the field is empty and unfocused.
            if (search.Length == 0 && !TextFocus)
                Lbl(new Rect(rx + 14f, py + 58f, 200f, 30f), "Rechercher…", small, Ui.Muted, TextAnchor.MiddleLeft);

            Chip(FilterRect(), onlyCraftable ? "Réalisables ✓" : "Réalisables",
                onlyCraftable ? Ui.pillOn : FilterRect().Contains(m) ? Ui.slotHover : Ui.pill, Color.white, tiny);
            for (int t = 0; t < Tabs.Length; t++)
            {
                Rect r = TabRect(t);
                Chip(r, Tabs[t], t == cat ? Ui.pillOn : r.Contains(m) ? Ui.slotHover : Ui.pill,
                    t == cat ? Color.white : new Color(0.8f, 0.85f, 0.9f), tiny);
            }

            // Rebuilt every frame, so the craftable-first order follows the current inventory and
            // nearby stations.
            BuildView();
            for (int k = 0; k < VisRows * Cols; k++)
            {
                int v = scroll * Cols + k;
                Rect r = TileRect(k);
                if (v >= view.Count)
                {
                    Ui.Box(r, Ui.slot);
                    continue;
                }
                Recipe rec = view[v];
                bool ok = CanDo(rec);
                bool over = r.Contains(m);
                bool sel = rec == selected;
                if (over) hoverRec = rec;
                Ui.Box(r, sel ? Ui.cardSel : ok ? (over ? Ui.cardOkHover : Ui.cardOk) : (over ? Ui.cardHover : Ui.card));
                DrawStack(r, ItemStack.Make(rec.result, rec.count), atlas, count, true, ok ? 1f : 0.42f);
            }
            if (view.Count == 0)
                Lbl(new Rect(rx, py + 150f, RecW, 24f), "Aucune recette ne correspond.", small, Ui.Muted);

            // Barre de défilement : le curseur a la taille de la part visible de la liste.
            Rect bar = BarRect();
            GUI.color = new Color(0f, 0f, 0f, 0.35f);
            GUI.DrawTexture(bar, Texture2D.whiteTexture);
            GUI.color = Color.white;
            if (MaxScroll > 0)
            {
                // The thumb is the visible part of the list, at least 24 tall: a 250 bar with 8
                // rows gives 125.
                float thumb = Mathf.Max(24f, bar.height * VisRows / Rows);
                // scroll / MaxScroll is how far the thumb has travelled through the rest of the
                // bar.
                float ty = bar.y + (bar.height - thumb) * scroll / MaxScroll;
                Ui.Box(new Rect(bar.x, ty, bar.width, thumb), dragBar ? Ui.pillOn : Ui.pill);
            }

            DrawDetail(m, atlas);
        }

        // Détail de la recette survolée, sinon de la recette sélectionnée.
        void DrawDetail(Vector2 m, Texture2D atlas)
        {
            Rect d = DetailRect();
            Ui.Box(d, Ui.card);
            // A hovered recipe takes precedence over the selected one.
            Recipe rec = hoverRec ?? selected;
            if (rec == null)
            {
                Lbl(d, "Choisissez une recette", small, Ui.Muted, TextAnchor.MiddleCenter);
                return;
            }
            ItemInfo info = Items.Info(rec.result);
            bool ok = CanDo(rec);
            bool flash = rec == selected && craftFlash > 0f;
            // craftFlash falls from 0.4 to 0, so the sine goes 0 → 1 → 0 and the icon grows to
            // 1.18 × before settling.
            float pop = flash ? 1f + 0.18f * Mathf.Sin(craftFlash / 0.4f * Mathf.PI) : 1f;

            Rect icon = new Rect(d.x + 14f, d.y + 12f, 64f, 64f);
            Ui.Box(icon, flash ? Ui.slotSel : Ui.slot);
            Vector2 c = icon.center;
            DrawStack(new Rect(c.x - 32f * pop, c.y - 32f * pop, 64f * pop, 64f * pop),
                ItemStack.Make(rec.result, 1), atlas, null, false, ok ? 1f : 0.55f);

            Lbl(new Rect(d.x + 90f, d.y + 10f, d.width - 100f, 28f),
                info.name + (rec.count > 1 ? "  ×" + rec.count : ""), title20, Color.white);
            Lbl(new Rect(d.x + 90f, d.y + 38f, 150f, 18f), CategoryName(info), tiny, new Color(0.62f, 0.7f, 1f));

            if (rec.station != Station.None)
            {
                bool near = g.Near(rec.station);
                Chip(new Rect(d.x + 90f, d.y + 56f, 150f, 22f),
                    (near ? "✓ " : "✗ ") + Items.StationName(rec.station) + (near ? "" : Loc.T(" requis")),
                    near ? Ui.pillOn : Ui.pillWarn, near ? Ui.Good : Ui.Warn, tiny);
            }
            else
            {
                Chip(new Rect(d.x + 90f, d.y + 56f, 150f, 22f), "Sans établi", Ui.pill, Ui.Muted, tiny);
            }

            // This counts slots only, while the ingredient lines below also count the chest pool.
            int have = Inv.Count(rec.result);
            Lbl(new Rect(d.x + 250f, d.y + 38f, d.width - 262f, 40f),
                Loc.F("Vous en avez : {0}", new object[] { have }), tiny, Ui.Muted, TextAnchor.UpperRight);

            // Ingrédients sur deux colonnes : en rouge ce qui manque.
            for (int k = 0; k < rec.ing.Length; k++)
            {
                // Two columns of (396 - 36) / 2 = 180. Ingredient k goes in column k % 2, row k /
                // 2.
                float w = (d.width - 28f - 8f) / 2f;
                Rect r = new Rect(d.x + 14f + (k % 2) * (w + 8f), d.y + 86f + (k / 2) * 32f, w, 28f);
                int need = rec.n[k];
                int got = Inv.CountCraft(rec.ing[k]);
                bool enough = got >= need;
                Ui.Box(r, enough ? Ui.pill : Ui.pillBad);
                DrawStack(new Rect(r.x + 3f, r.y + 1f, 26f, 26f), ItemStack.Make(rec.ing[k], 1), atlas, null, false);
                Lbl(new Rect(r.x + 32f, r.y, r.width - 74f, r.height), Items.Info(rec.ing[k]).name, tiny,
                    Color.white, TextAnchor.MiddleLeft);
                Lbl(new Rect(r.xMax - 46f, r.y, 40f, r.height), got + "/" + need, tiny,
                    enough ? Ui.Good : Ui.Bad, TextAnchor.MiddleRight);
            }

            // CraftMany checks the station and ingredients again on each craft.
            if (Ui.Button(BtnCraft(), "Fabriquer", ok, 17, true)) CraftMany(rec, 1);
            if (Ui.Button(BtnFive(), "×5", ok, 17, false)) CraftMany(rec, 5);
            if (Ui.Button(BtnMax(), "Max", ok, 17, false)) CraftMany(rec, 99);
        }

        void DrawChest(Vector2 m, Texture2D atlas)
        {
            // Anything over 27 slots is titled as a double chest.
            Text(new Rect(gx, py + 22f, 300f, 34f), chest.Length > 27 ? "Double coffre" : "Coffre", title, Color.white);
            // The click on this button is handled in Tick through TakeAllRect, and the return
            // value here is not used.
            Ui.Button(TakeAllRect(), "Tout prendre", true, 16, true);
            for (int k = 0; k < chest.Length; k++)
                DrawSlot(ChestRect(k), chest[k], false, m, atlas);
            Lbl(new Rect(gx, iy0 - 30f, 300f, 24f), "Inventaire", tiny, Ui.Muted);
            for (int i = 0; i < 36; i++)
                DrawSlot(SlotRect(i), Inv.slots[i], i == P.slot && i < 9, m, atlas);
            Lbl(new Rect(gx, py + ph - 34f, pw - 60f, 24f),
                "Clic : prendre / poser   Maj + clic : transférer   E / Échap : fermer", tiny, Ui.Muted);
        }

        // Slot 0 du four : ce qui se cuit ; slot 1 : ce qui brûle.
        static bool Accepts(int k, ItemId id)
        {
            // Slot 0 takes only items with a smelting recipe, and slot 1 only items with a fuel
            // value above 0.
            if (k == 0) return Smelting.Find(id, out _);
            return Smelting.FuelValue(id) > 0f;
        }

        void FurnaceClick(int k, int button)
        {
            if (furn == null) return;
            var cur = Inv.cursor;
            if (k == 2)
            {
                // Sortie : on ne peut que prendre.
                if (furn.output.Empty) return;
                // Both buttons take from the output. It can only be taken from, never filled.
                if (cur.Empty)
                {
                    Inv.cursor = furn.output;
                    furn.output = default;
                    g.audio.Play2D("pickup", 0.5f);
                    return;
                }
                // The same item tops the cursor up to maxStack. A different held item leaves the
                // output untouched.
                if (cur.id == furn.output.id)
                {
                    int max = Items.Info(cur.id).maxStack;
                    int take = Mathf.Min(furn.output.count, max - cur.count);
                    if (take <= 0) return;
                    cur.count += take;
                    furn.output.count -= take;
                    if (furn.output.count <= 0) furn.output = default;
                    Inv.cursor = cur;
                    g.audio.Play2D("pickup", 0.5f);
                }
                return;
            }
            // An empty cursor always passes, so a slot can always be emptied. A refused item plays
            // the error sound.
            if (!cur.Empty && !Accepts(k, cur.id))
            {
                g.audio.Play2D("hurt", 0.25f, 1.6f);
                return;
            }
            if (k == 0) Click(ref furn.input, button);
            else Click(ref furn.fuel, button);
        }

        void FurnaceToInventory(int k)
        {
            if (furn == null) return;
            // What the slots cannot hold stays in the furnace slot.
            if (k == 0) QuickMove(ref furn.input, false);
            else if (k == 1) QuickMove(ref furn.fuel, false);
            else QuickMove(ref furn.output, false);
        }

        // Maj + clic depuis le sac : vers l'entrée si l'objet se cuit, sinon vers le combustible.
        void InventoryToFurnace(ref ItemStack s)
        {
            if (s.Empty || furn == null) return;
            // An item that smelts always goes to the input, even if it also burns. Nothing moves
            // unless the target slot is empty or holds the same item.
            if (Accepts(0, s.id))
            {
                if (furn.input.Empty || furn.input.id == s.id)
                {
                    TryMerge(ref furn.input, ref s);
                    if (!s.Empty && furn.input.Empty) { furn.input = s; s = default; }
                }
            }
            else if (Accepts(1, s.id))
            {
                if (furn.fuel.Empty || furn.fuel.id == s.id)
                {
                    TryMerge(ref furn.fuel, ref s);
                    if (!s.Empty && furn.fuel.Empty) { furn.fuel = s; s = default; }
                }
            }
        }

        void DrawFurnace(Vector2 m, Texture2D atlas)
        {
            Text(new Rect(gx, py + 22f, 300f, 34f), "Four", title, Color.white);
            Rect inRect = FurnaceRect(0);
            Rect fuelRect = FurnaceRect(1);
            Rect outRect = FurnaceRect(2);
            DrawSlot(inRect, furn.input, false, m, atlas);
            DrawSlot(fuelRect, furn.fuel, false, m, atlas);
            Ui.Box(new Rect(outRect.x - 4f, outRect.y - 4f, outRect.width + 8f, outRect.height + 8f), Ui.card);
            DrawSlot(outRect, furn.output, false, m, atlas);
            Lbl(new Rect(inRect.x - 4f, inRect.y - 22f, 160f, 20f), "À cuire", tiny, Ui.Muted);
            Lbl(new Rect(fuelRect.x - 4f, fuelRect.yMax + 4f, 160f, 20f), "Combustible", tiny, Ui.Muted);
            Lbl(new Rect(outRect.x - 4f, outRect.y - 26f, 120f, 20f), "Résultat", tiny, Ui.Muted);

            // Flamme entre l'entrée et le combustible : part de combustion restante.
            Rect flame = new Rect(inRect.x + 14f, inRect.yMax + 8f, 22f, 46f);
            // Guarded so that burnMax 0 gives an empty gauge.
            float burn = furn.burn > 0f && furn.burnMax > 0f ? Mathf.Clamp01(furn.burn / furn.burnMax) : 0f;
            Ui.Box(flame, Ui.barBg);
            if (burn > 0f)
            {
                GUI.color = new Color(1f, 0.55f, 0.1f);
                // Fills from the bottom: up to 40 tall for the outer flame and 24 for the brighter
                // core.
                GUI.DrawTexture(new Rect(flame.x + 3f, flame.yMax - 3f - 40f * burn, flame.width - 6f, 40f * burn),
                    Texture2D.whiteTexture);
                GUI.color = new Color(1f, 0.9f, 0.4f);
                GUI.DrawTexture(new Rect(flame.x + 7f, flame.yMax - 3f - 24f * burn, flame.width - 14f, 24f * burn),
                    Texture2D.whiteTexture);
                GUI.color = Color.white;
            }

            // Avancement de la cuisson en cours (6 secondes).
            Rect progress = new Rect(px + 190f, py + 133f, 120f, 22f);
            // Progress out of FurnaceStore.SmeltTime, clamped so the bar never overflows.
            Ui.Bar(progress, Mathf.Clamp01(furn.progress / FurnaceStore.SmeltTime), new Color(0.45f, 0.85f, 0.4f));
            Text(new Rect(progress.xMax + 2f, progress.y - 8f, 40f, 36f), "→", title, Color.white);

            Smelting.Smelt sm;
            if (!furn.input.Empty && Smelting.Find(furn.input.id, out sm))
                Lbl(new Rect(px + 190f, py + 168f, 260f, 22f),
                    Items.Info(sm.input).name + (sm.inCount > 1 ? " ×" + sm.inCount : "") + "  →  " + Items.Info(sm.output).name,
                    small, Ui.Good);
            var wrap = new GUIStyle(small) { wordWrap = true };
            Lbl(new Rect(px + 190f, py + 196f, 260f, 60f),
                "Une cuisson dure 6 secondes. Combustibles : charbon (8 cuissons), tronc (3), planches (1,5), bâton (0,5).",
                wrap, Ui.Muted);

            Lbl(new Rect(gx, iy0 - 30f, 300f, 24f), "Inventaire", tiny, Ui.Muted);
            for (int i = 0; i < 36; i++)
                DrawSlot(SlotRect(i), Inv.slots[i], i == P.slot && i < 9, m, atlas);
            Lbl(new Rect(gx, py + ph - 34f, pw - 60f, 24f),
                "Clic : prendre / poser   Maj + clic : transférer   E / Échap : fermer", tiny, Ui.Muted);
        }

        void DrawTrade(Vector2 m, Texture2D atlas)
        {
            Text(new Rect(px + 30f, py + 22f, pw - 60f, 34f),
                Loc.F("Villageois — {0}", new object[] { Loc.T(tradeTitle) }), title, Color.white);
            Lbl(new Rect(px + 30f, py + 60f, pw - 60f, 24f), "« " + Loc.T(tradeLine) + " »", small,
                new Color(0.9f, 0.86f, 0.65f));

            for (int i = 0; trades != null && i < trades.Count; i++)
            {
                Trade t = trades[i];
                Rect row = TradeRow(i);
                // Checked against slots only, as in DoTrade.
                bool afford = Inv.Count(t.give) >= t.giveN;
                bool over = row.Contains(m);
                Ui.Box(row, afford ? (over ? Ui.cardOkHover : Ui.cardOk) : (over ? Ui.cardHover : Ui.card));
                float alpha = afford ? 1f : 0.5f;
                DrawStack(new Rect(row.x + 14f, row.y + 8f, Slot, Slot), ItemStack.Make(t.give, t.giveN), atlas, count,
                    true, alpha);
                Lbl(new Rect(row.x + 72f, row.y + 20f, 180f, 26f), Items.Info(t.give).name, small,
                    afford ? Color.white : Ui.Muted);
                Text(new Rect(row.x + row.width * 0.46f, row.y + 14f, Slot, 40f), "→", title,
                    afford ? Ui.Good : Ui.Muted);
                DrawStack(new Rect(row.x + row.width * 0.54f, row.y + 8f, Slot, Slot), ItemStack.Make(t.get, t.getN), atlas,
                    count, true, alpha);
                Lbl(new Rect(row.x + row.width * 0.54f + 58f, row.y + 20f, 200f, 26f), Items.Info(t.get).name, small,
                    afford ? Color.white : Ui.Muted);
            }

            Chip(new Rect(px + 30f, py + ph - 76f, pw - 60f, 30f),
                Loc.F("Vous avez : {0} lingots d'or, {1} lingots de fer, {2} diamants",
                    new object[] { Inv.Count(ItemId.GoldIngot), Inv.Count(ItemId.IronIngot), Inv.Count(ItemId.Diamond) }),
                Ui.pillWarn, new Color(1f, 0.92f, 0.6f), small);
            Lbl(new Rect(px + 30f, py + ph - 38f, pw - 60f, 24f),
                "Clic sur un échange pour le faire   E / Échap : fermer", tiny, Ui.Muted);
        }
    }
}
