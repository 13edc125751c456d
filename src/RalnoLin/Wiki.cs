/*
 * Builds and draws an in-game encyclopedia of pages sorted into eight categories. The pages are
 * built on first use: hand-written pages come from string literals, while block, item and recipe
 * pages are assembled from the game's tables (Items, Blocks, Smelting) and the short note
 * dictionaries, with break times and drops obtained from the same calls the game makes. Every page
 * goes through Add, which can swap in a localized title and body and stores a lowercase search
 * key. Draw renders category tabs, a search field, a scrolling title list and the selected page,
 * and keeps the tab, selection, query and scroll offsets in static fields between calls. Rebuild
 * discards the pages so that the next access regenerates them.
 */
using System;
using UnityEngine;

namespace RalnoLin
{
    /// <summary>
    /// Encyclopédie intégrée au jeu. Les pages sont construites en code à partir des données du jeu
    /// (blocs, objets, outils, recettes).
    /// </summary>
    public static class Wiki
    {
        /// <summary>
        /// Category keys in tab order. Draw compares Cats[catIdx] with each page's cat, so the cat
        /// string passed to Add must match one of these exactly for the page to appear under a tab.
        /// A page with any other cat can still be found by search, because search ignores the
        /// category.
        /// </summary>
        private static readonly string[] Cats =
            { "Débuter", "Commandes", "Blocs", "Objets", "Recettes", "Créatures", "Monde", "Astuces" };

        /// <summary>Nombre de pages.</summary>
        public static int EntryCount { get { Build(); return entries.Count; } }

        /// <summary>
        /// Pages qui contiennent encore des lettres accentuées (restes de français non traduits) ;
        /// renvoie leur nombre et le début de la liste de leurs titres.
        /// </summary>
        public static int Leaks(out string first)
        {
            // Build comes first so the check runs on the generated pages, after any translation
            // applied by Add, and never on a null list.
            Build();
            // When no page matches, the caller gets an empty string and a count of 0.
            first = "";
            // n counts every matching page, including those whose titles no longer fit in the
            // summary.
            int n = 0;
            // Both title and body are checked, so a page whose title is translated but whose body
            // is still French is counted.
            foreach (Entry e in entries)
            {
                // Title and body are joined and lowercased with the invariant culture, so an
                // uppercase accented letter such as É folds to é and is caught by the same
                // character set. A page counts once no matter how many accented letters it holds.
                if ((e.title + e.body).ToLowerInvariant().IndexOfAny("éèêëàâùûçôîïœ".ToCharArray()) >= 0)
                {
                    n++;
                    // Titles are appended only while the summary is shorter than 120 characters,
                    // so the title that crosses the limit is still added in full. Every title,
                    // including the last one, is followed by "; ".
                    if (first.Length < 120) first += e.title + "; ";
                }
            }
            // The returned count can exceed the number of titles in first, because counting
            // continues after the summary stops growing.
            return n;
        }

        /// <summary>
        /// Null until Build runs and again after Rebuild. A non-null value means the list is
        /// complete, because Build fills it in a single call. Insertion order is the order in which
        /// pages appear in the list panel.
        /// </summary>
        private static System.Collections.Generic.List<Entry> entries;
        /// <summary>
        /// catIdx selects a tab in Cats. selIdx indexes the list currently shown (a category or the
        /// search results), not entries. It therefore has to be reset whenever that list changes,
        /// which the tab click, a search edit and Rebuild all do.
        /// </summary>
        private static int catIdx, selIdx;
        /// <summary>
        /// Raw text of the search field. When its trimmed, lowercased form is non-empty, it
        /// replaces the category filter in Draw.
        /// </summary>
        private static string search = "";
        /// <summary>
        /// IMGUI scroll views take the offset as input and return the new one, so these fields
        /// carry each panel's scroll position from one Draw call to the next.
        /// </summary>
        private static Vector2 listScroll, bodyScroll;

        // Description courte de chaque bloc.
        private static readonly System.Collections.Generic.Dictionary<B, string> blockNotes =
            new System.Collections.Generic.Dictionary<B, string>
        {
            { B.Grass, "Recouvre les prairies et les forêts. Casser de l'herbe donne de la terre." },
            { B.Dirt, "Se trouve sous l'herbe. Utile pour construire et fabriquer des briques." },
            { B.Stone, "La roche du sous-sol, riche en grottes. Elle donne du pavé quand on la mine avec une pioche." },
            { B.Cobble, "Pierre taillée : sert aux outils en pierre, au four et aux constructions. Au four, avec du charbon, il redevient de la pierre." },
            { B.Sand, "Plages et déserts. Cuit au four avec du charbon, il donne du verre." },
            { B.Log, "Le tronc des arbres. Première ressource : 1 tronc = 4 planches." },
            { B.Leaves, "Le feuillage des arbres. Laisse parfois des bâtons, des pommes ou des feuilles. Quand on coupe tout le tronc, les feuilles tombent peu à peu." },
            { B.Planks, "Matériau de base pour l'établi, les bâtons, les coffres, les lits et les outils en bois." },
            { B.Brick, "Bloc de construction décoratif, fabriqué à l'établi." },
            { B.Snow, "Couvre les régions froides et les sommets." },
            { B.Ice, "Recouvre les lacs des régions froides. Ne laisse rien en le cassant." },
            { B.Glass, "Transparent. Se fabrique au four avec du sable et du charbon. Ne laisse rien en le cassant." },
            { B.Cactus, "Pousse dans les déserts. Il pique : ne le touchez pas !" },
            { B.Coal, "Minerai le plus courant, partout sous terre. Combustible du four et ingrédient des torches." },
            { B.IronOre, "Se trouve sous terre jusqu'au niveau 48. À fondre au four avec du charbon pour obtenir un lingot." },
            { B.GoldOre, "Plus rare, sous le niveau 32. À fondre au four. Les lingots d'or servent de monnaie aux villageois." },
            { B.DiamondOre, "Très rare, sous le niveau 18, près de la lave. Donne un diamant directement." },
            { B.Table, "Nécessaire pour fabriquer outils, armures et briques. Elle doit être à moins de 4 blocs de vous." },
            { B.Furnace, "Clic droit pour l'ouvrir : l'objet à cuire en haut, du combustible (charbon, tronc, planches, bâton) en dessous. Il fond les minerais, cuit la viande, le poisson et les pommes de terre, transforme le sable en verre, et continue de cuire quand vous vous éloignez. Cassé, il rend son contenu." },
            { B.Gravel, "Sert à paver les chemins des villages." },
            { B.Torch, "Éclaire autour d'elle (environ 9 blocs) et empêche les monstres d'apparaître à moins de 7 blocs." },
            { B.Chest, "Range 27 objets. Maj + clic transfère un objet d'un coup. Si vous le cassez, son contenu tombe au sol." },
            { B.TownHall, "Fonde la colonie (une par monde, dans le monde normal) : 8 planches + 1 coffre + 1 lit + 2 lingots d'or. Clic droit : le panneau de la colonie. Des citoyens arrivent tant qu'il reste des lits libres à moins de 40 blocs. Système développé en priorité : métiers, huttes, défense à venir." },
            { B.Sapling, "Une pousse d'arbre : elle tombe parfois des feuilles (6 %). Posée sur de l'herbe ou de la terre, à l'air libre et avec de la place au-dessus, elle devient un arbre au bout d'une minute et demie en moyenne. Le bûcheron de la colonie en replante là où il coupe." },
            { B.HutLumber, "Hutte de bûcheron (8 planches + 1 hache en bois). À poser à moins de 40 blocs de l'hôtel de ville ; un citoyen sans emploi en prend la charge. Elle abat les arbres autour, range le bois dans la réserve et replante une pousse là où il a coupé. Clic droit : travailleur et niveaux (1 à 3)." },
            { B.HutFarmer, "Hutte de fermier (8 planches + 1 houe en bois). Le fermier récolte les cultures mûres autour et les replante ; les récoltes vont dans la réserve de la colonie. Clic droit : travailleur et niveaux." },
            { B.HutMiner, "Hutte de mineur (8 planches + 1 pioche en bois). Le mineur creuse une carrière de 5 sur 5 sous la hutte, couche après couche, sans toucher à l'eau ni à la lave. Niveau 1 : jusqu'au fer ; niveau 2 : or et diamant. Clic droit : travailleur et niveaux." },
            { B.HutBaker, "Hutte de boulanger (8 planches + 1 four). Le boulanger cuit du pain avec le blé de la réserve : 3 blé = 1 pain (2 au niveau 3). Clic droit : travailleur et niveaux." },
            { B.HutGuard, "Hutte de garde (8 planches + 1 épée en pierre). Le garde défend la colonie : il attaque les monstres proches de l'hôtel de ville, de sa hutte ou de vous, 3 dégâts + 2 par niveau. Clic droit : travailleur et niveaux." },
            { B.Bed, "Clic droit : définit votre point de réapparition. La nuit, et sans monstre à moins de 14 blocs, vous dormez jusqu'à l'aube." },
            { B.FenceWood, "Se raccorde aux clôtures voisines et aux blocs pleins ; on ne la saute pas (1,5 bloc de haut). Sert d'enclos pour le troupeau." },
            { B.WallCobble, "Se raccorde aux murets voisins et aux blocs pleins ; on ne le saute pas. Cinq matériaux : pavé, pavé moussu, briques de pierre, brique et grès." },
            { B.TrapWoodClosed0, "Se pose en bas ou en haut d'un bloc selon la moitié visée ; clic droit pour la lever ou l'abaisser. En planches ou en planches sombres." },
            { B.SlabPlanks, "Demi-bloc : on monte dessus sans sauter. Deux dalles identiques l'une sur l'autre refont un bloc plein. Il en existe en planches, pavé, briques de pierre, grès, brique, planches sombres, tuiles rouges et ardoise." },
            { B.StairsPlanks0, "Se pose tourné vers là où vous regardez ; on les monte sans sauter. Même matériaux que les dalles, dont les toits de maison." },
            { B.DoorClosed0L, "Deux blocs de haut. Clic droit pour ouvrir ou fermer. Les zombies ne savent pas l'ouvrir." },
            { B.RoofRed, "Tuiles de toit rouges : se font avec de la terre cuite rouge. Avec leurs escaliers et leurs dalles, elles couvrent une maison." },
            { B.RoofSlate, "Tuiles d'ardoise grises : se font avec de la pierre lisse. Avec leurs escaliers et leurs dalles, elles couvrent une maison." },
            { B.Water, "Se nage : Espace pour remonter. Sous l'eau, l'air dure 10 secondes puis vous vous noyez. Si vous creusez à côté d'un lac, l'eau coule dans le trou ; sans source, elle s'assèche." },
            { B.Lava, "Brûle : 4 dégâts par seconde, qui ignorent l'armure. Elle remplit les grottes sous le niveau 10." },
            { B.Farmland, "S'obtient en labourant de l'herbe ou de la terre avec une houe (clic droit sur le dessus du bloc). On y plante des graines, des carottes ou des pommes de terre. Les cultures poussent plus vite à moins de 4 blocs d'eau ; la terre sèche, vide et loin de l'eau finit par redevenir de la terre." },
            { B.Poppy, "Fleur rouge des prairies. Se pose sur un bloc plein. Sert de colorant : 4 briques + 1 coquelicot = 4 terres cuites rouges." },
            { B.Dandelion, "Fleur jaune des prairies, par taches. Colorant : 4 briques + 1 pissenlit = 4 terres cuites jaunes." },
            { B.Cornflower, "Fleur bleue des prairies, par taches. Colorant : 4 briques + 1 bleuet = 4 terres cuites bleues." },
            { B.Mushroom, "Rare, dans les prairies. Un décor de plus pour vos jardins." },
            { B.TallGrass, "Pousse partout sur l'herbe. En la cassant, on trouve parfois des graines de blé : c'est le moyen le plus simple de démarrer une ferme." },
            { B.Sandstone, "Sous le sable des déserts. Les villages du désert sont bâtis avec. 4 sables = 1 grès." },
            { B.SandstoneCut, "Grès taillé, pour des murs plus lisses : 4 grès = 4 grès taillés." },
            { B.StoneBrick, "Des briques de pierre, pour les murs et les sols : 4 pierres = 4 briques de pierre." },
            { B.MossyCobble, "Pavé couvert de mousse, pour les ruines : 1 pavé + 1 feuille." },
            { B.SmoothStone, "Pierre polie, bien lisse. S'obtient au four : 2 pierres + 1 charbon = 2 pierres lisses." },
            { B.Marble, "Marbre blanc veiné : 4 pierres lisses + 1 neige = 4 marbres. Pour colonnes et palais." },
            { B.DarkPlanks, "Planches sombres pour la charpente : 4 planches + 1 charbon = 4 planches sombres." },
            { B.TerraWhite, "Terre cuite blanche : 4 briques + 1 neige." },
            { B.TerraRed, "Terre cuite rouge : 4 briques + 1 coquelicot." },
            { B.TerraBlue, "Terre cuite bleue : 4 briques + 1 bleuet." },
            { B.TerraGreen, "Terre cuite verte : 4 briques + 1 feuille." },
            { B.TerraYellow, "Terre cuite jaune : 4 briques + 1 pissenlit." },
            { B.TerraBlack, "Terre cuite noire : 4 briques + 1 charbon." },
            { B.Lamp, "Une lampe qui brille jour et nuit (mais n'empêche pas les monstres d'apparaître comme une torche) : 1 verre + 2 torches." },
            { B.EtherStone, "La roche des îles de l'Éther." },
            { B.EtherGrass, "L'herbe turquoise des îles de l'Éther. Elle laisse de la terre." },
            { B.EtherLog, "Le tronc des arbres de l'Éther, qui s'élèvent jusqu'à leurs feuillages lumineux." },
            { B.EtherLeaves, "Feuillage turquoise qui brille dans le crépuscule de l'Éther." },
            { B.EtherOre, "Cristaux bleus dans la roche de l'Éther, ou en pointes à la surface. Il faut une pioche en fer ou mieux. Donne des éclats d'éther." },
            { B.EtherBrick, "Briques violettes de la citadelle : 4 pierres d'éther = 4 briques d'éther." },
            { B.RuneStone, "Les pierres du portail de l'Éther : 4 pavés + 1 diamant = 4 pierres runiques. Un cadre de 10 pierres (2 de large, 3 de haut, sans les coins) s'active d'un clic droit avec un diamant." },
            { B.Portal, "Le cœur d'un portail ouvert. Restez dedans environ une seconde et demie pour passer dans l'autre monde. Casser une pierre du cadre l'éteint." },
            { B.GlowCrystal, "Un cristal qui brille de lui-même : 4 éclats d'éther. Parfait pour éclairer une construction." },
            { B.Bedrock, "Le fond du monde." }
        };

        // Description courte de chaque objet.
        private static readonly System.Collections.Generic.Dictionary<ItemId, string> itemNotes =
            new System.Collections.Generic.Dictionary<ItemId, string>
        {
            { ItemId.Bucket, "Clic droit en visant une source d'eau ou de lave pour la prendre. 3 lingots de fer, à l'établi." },
            { ItemId.BucketWater, "Clic droit pour verser l'eau : une source se pose et coule. Rend le seau vide." },
            { ItemId.BucketLava, "Clic droit pour verser la lave (elle ne coule pas, mais elle brûle). Rend le seau vide." },
            { ItemId.WheatSeeds, "Clic droit sur de la terre labourée pour planter du blé. On en trouve en cassant de l'herbe (parfois), sur les poules, dans les coffres de village, et en récoltant du blé." },
            { ItemId.Wheat, "Récolté sur un blé mûr. Trois blés font un pain. Les fermiers l'achètent contre de l'or." },
            { ItemId.Carrot, "Clic droit sur de la terre labourée pour la planter : une carotte plantée donne 2 à 4 carottes une fois mûre. Sinon, clic droit pour la manger." },
            { ItemId.Potato, "Se plante comme une carotte. Crue, elle nourrit à peine : passez-la au four." },
            { ItemId.Bow, "Maintenez le clic droit pour bander l'arc (la barre sous le viseur se remplit), relâchez pour tirer : une flèche part de votre stock. Plus on bande, plus la flèche va loin, vite et fort (jusqu'à 9 dégâts). Les flèches ne blessent ni les citoyens, ni les villageois, ni vos loups. Solidité 320 tirs. 3 bâtons + 2 cuirs, à l'établi." },
            { ItemId.Arrow, "Munition de l'arc : 2 bâtons + 1 gravier font 6 flèches. Elles se plantent dans les blocs et disparaissent au bout d'un moment." },
            { ItemId.StonePike, "Une lance a plus d'allonge qu'une épée (5,2 blocs contre 4) et frappe un peu plus vite (un coup toutes les 0,4 s). Pour garder les monstres à distance." },
            { ItemId.IronPike, "Plus d'allonge qu'une épée et des coups rapides : 6,5 dégâts toutes les 0,38 s." },
            { ItemId.DiamondPike, "La plus longue et la plus rapide : 5,4 blocs d'allonge, 8 dégâts toutes les 0,36 s." },
            { ItemId.IronMace, "Une masse frappe lentement (un coup par seconde environ) mais très fort, et repousse l'ennemi loin. En chute, les dégâts sont multipliés par 2,2 : sautez sur eux !" },
            { ItemId.DiamondMace, "La plus lourde : 11,5 dégâts, un recul énorme, et le coup de chute à ×2,2." },
            { ItemId.Shears, "Clic gauche sur du feuillage : il se casse d'un coup et on récupère toujours la feuille (feuilles et feuilles d'éther), pour décorer ou refaire un toit. 2 lingots de fer, à l'établi." },
            { ItemId.FishingRod, "Clic droit vers l'eau pour lancer la ligne, attendez que le flotteur plonge (« Ça mord ! »), puis clic droit pour ramener la prise. Solidité 64 prises." }
        };

        /// <summary>
        /// Registers one page. The French title also serves as the lookup key for Loc.WikiPage. cat
        /// is never translated here, so Draw's comparison against Cats keeps working in every
        /// language. A tile of -1, the default, is treated by Draw as no icon.
        /// </summary>
        private static void Add(string cat, string title, string body, int tile = -1)
        {
            // k and v receive the localized title and body from the lookup.
            string k, v;
            // The out values replace title and body only when WikiPage returns true, so a page
            // with no translation keeps its French text instead of going blank.
            if (Loc.WikiPage(title, out k, out v)) { title = k; body = v; }
            // Lower is built once, from the final and possibly translated text. The space between
            // title and body prevents the last title word and the first body word from merging
            // into a false match.
            entries.Add(new Entry { cat = cat, title = title, body = body, tile = tile,
                Lower = (title + " " + body).ToLowerInvariant() });
        }

        /// <summary>Reconstruit l'encyclopédie dans la langue courante (appelé quand on change de langue).</summary>
        public static void Rebuild()
        {
            // Setting the list to null is enough to force full regeneration, because Build only
            // rebuilds when entries is null and both EntryCount and Draw call it.
            entries = null;
            // The selection returns to the top because page positions can shift after
            // regeneration. catIdx and search are left as they are, so the user stays on the same
            // tab or query.
            selIdx = 0;
            // Both scroll offsets are cleared so a new page does not open scrolled partway down.
            listScroll = Vector2.zero;
            bodyScroll = Vector2.zero;
        }

        /// <summary>
        /// Every recipe, smelting and drop line names its items through this lookup in the item
        /// table.
        /// </summary>
        private static string ItemName(ItemId id)
        {
            // The name is read from whatever Items.Info returns for the id.
            return Items.Info(id).name;
        }

        /// <summary>
        /// Formats one crafting recipe as a single line: each ingredient with its count joined by "
        /// + ", an arrow, the result count and name, and the station in brackets when one is
        /// required. r.n[i] is the count for r.ing[i], so the two arrays are read in parallel.
        /// Example: ing {A, B}, n {3, 2}, count 1, result C, station S gives "3× A + 2× B  →  1× C
        /// [S]".
        /// </summary>
        private static string RecipeLine(Recipe r)
        {
            // One builder per line; the caller adds the bullet and the newline.
            System.Text.StringBuilder s = new System.Text.StringBuilder();
            // The separator goes in front of every ingredient after the first, so there is never a
            // trailing " + " to remove.
            for (int i = 0; i < r.ing.Length; i++)
                s.Append(i > 0 ? " + " : "").Append(r.n[i]).Append("× ").Append(ItemName(r.ing[i]));
            // Two spaces on each side of the arrow match the smelting layout, so both kinds of
            // line look the same on one page.
            s.Append("  →  ").Append(r.count).Append("× ").Append(ItemName(r.result));
            // Recipes with Station.None get no bracket. This is how inventory recipes are told
            // apart from workbench and furnace recipes in the mixed lists of MadeWith and UsedIn.
            if (r.station != Station.None) s.Append("   [").Append(Items.StationName(r.station)).Append("]");
            // Returns the finished line without a newline.
            return s.ToString();
        }

        /// <summary>
        /// Same layout as RecipeLine, for one smelting entry. A smelting entry has no station
        /// field, so the furnace name is always appended.
        /// </summary>
        private static string SmeltLine(Smelting.Smelt s)
        {
            // Example: inCount 2, input X, outCount 2, output Y gives "2× X  →  2× Y   [furnace
            // name]".
            return s.inCount + "× " + ItemName(s.input) + "  →  " + s.outCount + "× " + ItemName(s.output)
                + "   [" + Items.StationName(Station.Furnace) + "]";
        }

        /// <summary>Recettes de fabrication qui produisent cet objet.</summary>
        private static string MadeWith(ItemId id)
        {
            // Collects every way of producing the item. The whole crafting list is scanned first
            // and then the smelting list, so an item made both ways shows its crafting recipes
            // above its furnace lines.
            System.Text.StringBuilder s = new System.Text.StringBuilder();
            // Every recipe whose result is this id is listed, however many there are; unlike
            // UsedIn, there is no cap here.
            foreach (Recipe r in Items.Recipes) if (r.result == id) s.Append("• ").Append(RecipeLine(r)).Append('\n');
            // Smelting entries that output the item are appended with the same bullet and line
            // layout.
            foreach (Smelting.Smelt fu in Smelting.All) if (fu.output == id) s.Append("• ").Append(SmeltLine(fu)).Append('\n');
            // Returns an empty string when nothing produces the item, so callers can concatenate
            // the result without getting a bare heading. Otherwise a blank line and the translated
            // heading come before the bullets.
            return s.Length > 0 ? "\n" + Loc.T("Fabrication") + "\n" + s : "";
        }

        /// <summary>Recettes qui utilisent cet objet comme ingrédient.</summary>
        private static string UsedIn(ItemId id)
        {
            // Lists what the item is consumed by: crafting recipes (at most 14 printed), then
            // every smelting entry that takes it as input.
            System.Text.StringBuilder s = new System.Text.StringBuilder();
            // n counts every crafting recipe that uses the item, including those past the display
            // limit. The count is needed to report how many were left out.
            int n = 0;
            // Each recipe's ingredient array is scanned for the id.
            foreach (Recipe r in Items.Recipes)
                foreach (ItemId ing in r.ing) if (ing == id)
                    {
                        // Once n passes 14 the recipe is still counted but not printed. This break
                        // only leaves the ingredient loop, and the outer loop keeps counting. With
                        // 20 matching recipes, 14 lines are printed and n ends at 20.
                        if (++n > 14) break;
                        // Printing happens only for the first 14 matching recipes, in the order of
                        // Items.Recipes.
                        s.Append("• ").Append(RecipeLine(r)).Append('\n');
                        // Stopping at the first matching ingredient means a recipe that lists the
                        // item twice is counted and printed only once.
                        break;
                    }
            // Smelting uses are neither capped nor counted in n. The overflow line therefore
            // refers only to crafting recipes, and it comes after the furnace lines.
            foreach (Smelting.Smelt fu in Smelting.All)
                if (fu.input == id) s.Append("• ").Append(SmeltLine(fu)).Append('\n');
            // Example: n = 20 adds a closing bullet reporting 6 other recipes.
            if (n > 14) s.Append(Loc.F("• … et {0} autres recettes\n", n - 14));
            // Empty when the item is used nowhere, so a page without uses gets no heading.
            // Otherwise a blank line and the translated heading come first.
            return s.Length > 0 ? "\n" + Loc.T("Sert à fabriquer") + "\n" + s : "";
        }

        /// <summary>
        /// Turns a tool kind into the translated phrase used in the break-time sentence of
        /// BlockFacts.
        /// </summary>
        private static string ToolWord(ToolKind k)
        {
            // Every kind other than pick, shovel, axe and sword falls back to the no-tool phrase.
            // BlockFacts only passes the kinds of the four diamond tools it tests, so from there
            // the fallback is reached only if one of those items reports another kind.
            return Loc.T(k == ToolKind.Pick ? "une pioche" : k == ToolKind.Shovel ? "une pelle"
                : k == ToolKind.Axe ? "une hache" : k == ToolKind.Sword ? "une épée" : "aucun outil");
        }

        /// <summary>Temps de cassage, méthode adaptée et gains, calculés comme en jeu.</summary>
        private static string BlockFacts(B b)
        {
            // Builds the facts block of a block page: break time by hand and with the fastest
            // diamond tool, the pickaxe level needed to harvest it, and the items it can leave.
            // Water, lava, the portal and bedrock get a fixed sentence instead.
            System.Text.StringBuilder s = new System.Text.StringBuilder();
            // A null ItemInfo is how a bare-hand break time is requested. This value is the
            // baseline that every tool has to beat.
            float bare = Items.BreakTime(b, null);
            // Only diamond tools are tried, one per tool kind, so the page reports the best time
            // any of these four kinds reaches at that tier. Lower tiers are never shown.
            ItemId[] tools = { ItemId.DiamondPick, ItemId.DiamondAxe, ItemId.DiamondShovel, ItemId.DiamondSword };
            // best and bestTool start at the bare-hand value with no tool. If no diamond tool is
            // faster, the sentence later gives only the hand time.
            float best = bare;
            ItemInfo bestTool = null;
            // Each diamond tool is timed against the current best, in array order.
            foreach (ItemId t in tools)
            {
                // The full ItemInfo is kept so that its tool kind can name the tool in the
                // sentence.
                ItemInfo it = Items.Info(t);
                // Same timing call as for the bare hand, now with the tool's info.
                float tm = Items.BreakTime(b, it);
                // The 0.001 s margin ignores float noise, so a tool that only ties the hand or an
                // earlier tool does not replace it; on a tie, the earlier entry wins. Example:
                // hand 7.5 s, pick 1.1 s, axe 7.5 s. best becomes 1.1 with the pick, and the axe
                // is ignored.
                if (tm < best - 0.001f) { best = tm; bestTool = it; }
            }
            // These kinds return a single fixed sentence before any timing or drop text, so their
            // pages show neither break time nor drops, even though the times were already computed
            // above.
            if (b == B.Bedrock) return Loc.T("Indestructible.") + "\n";
            // Blocks.IsWater is used instead of comparing with B.Water, so every block it
            // recognizes as water gets the pass-through sentence.
            if (Blocks.IsWater(b) || b == B.Lava) return Loc.T("Se traverse. Ne se récolte pas.") + "\n";
            // The portal has its own wording because breaking its frame switches it off, as its
            // note explains.
            if (b == B.Portal) return Loc.T("Se traverse. Ne se récolte pas, mais casser une pierre du cadre l'éteint.") + "\n";
            // The hand time always appears, with one decimal place.
            s.Append(Loc.F("Temps pour le casser : {0} s à la main", bare.ToString("0.0")));
            // The tool clause is added only when some diamond tool beat the hand. ToolWord
            // supplies the phrase from that tool's kind.
            if (bestTool != null) s.Append(Loc.F(", {0} s avec {1} en diamant", best.ToString("0.0"), ToolWord(bestTool.tool)));
            // The break-time sentence is closed here whether or not a tool clause was added.
            s.Append(".\n");
            // A level of 0 or below adds nothing. Level 1 asks for any pickaxe, level 2 for at
            // least stone and level 3 or more for at least iron.
            int lvl = Items.HarvestLevel(b);
            // At level 1 the sentence warns that the block gives nothing when broken without a
            // pickaxe.
            if (lvl == 1) s.Append(Loc.T("Il faut une pioche pour récolter ce bloc, sinon il ne donne rien.")).Append('\n');
            else if (lvl == 2) s.Append(Loc.T("Il faut au moins une pioche en pierre pour le récolter.")).Append('\n');
            else if (lvl >= 3) s.Append(Loc.T("Il faut au moins une pioche en fer pour le récolter.")).Append('\n');
            // Gains : sur quelques essais, on regroupe ce qui peut tomber.
            System.Collections.Generic.HashSet<ItemId> got = new System.Collections.Generic.HashSet<ItemId>();
            // tmp is cleared before each Drops call, so one trial's results are never mixed into
            // the next scan.
            System.Collections.Generic.List<ItemStack> tmp = new System.Collections.Generic.List<ItemStack>();
            // Drops can vary from call to call, so 40 trials with a diamond pick are merged into a
            // set of distinct item ids. Only ids seen in at least one trial are listed, and no
            // quantities are reported.
            for (int i = 0; i < 40; i++) { tmp.Clear(); Items.Drops(b, Items.Info(ItemId.DiamondPick), tmp); foreach (var d in tmp) got.Add(d.id); }
            // An empty set produces the "leaves nothing" sentence instead of an empty list.
            if (got.Count == 0) s.Append(Loc.T("Ne laisse rien en le cassant.")).Append('\n');
            else
            {
                // The translated "Laisse : " label comes before the names.
                s.Append(Loc.T("Laisse : "));
                // first suppresses the comma before the first name. Names appear in the set's
                // enumeration order.
                bool first = true;
                // Each id is shown by its item name.
                foreach (ItemId i in got) { s.Append(first ? "" : ", ").Append(ItemName(i)); first = false; }
                // The list is closed with a full stop and a newline.
                s.Append(".\n");
            }
            // The text ends with a newline, so the recipe sections that callers append start on a
            // fresh line.
            return s.ToString();
        }

        /// <summary>
        /// Fills entries in one pass. The early return makes later calls free until Rebuild clears
        /// the list. Categories are filled in a fixed order, and within each category the insertion
        /// order is the order shown in the list. Every literal title and body is French and goes
        /// through Add for a possible translation.
        /// </summary>
        private static void Build()
        {
            // A non-null list means all pages already exist.
            if (entries != null) return;
            // The list is assigned before any page is added, because Add writes into this field.
            entries = new System.Collections.Generic.List<Entry>();

            // The last argument is the atlas tile used as the page icon. Pages passed -1, such as
            // the Commandes pages, show no icon.
            Add("Débuter", "Bienvenue", "RalnoLin est un jeu de survie en cubes. Le monde est infini et généré au hasard : prairies, forêts, déserts, glace, océans et montagnes, avec des grottes, des villages, des donjons et un boss.\n\nLe but n'est pas imposé : survivez, construisez, explorez. Si vous voulez un défi, trouvez un donjon à boss et vainquez le Roi Zombie. Les 32 succès (menu Échap) vous guident pas à pas.\n\nDeux modes : Survie (santé, faim, monstres, fabrication) et Créatif (vol, blocs infinis, aucun danger). On peut changer de mode à tout moment dans le menu pause.", 66);
            Add("Débuter", "Votre première heure", "1. Frappez un arbre en maintenant le clic gauche : vous obtenez des troncs.\n2. Ouvrez l'inventaire (E) : 1 tronc donne 4 planches. Fabriquez ensuite 4 planches → un établi.\n3. Posez l'établi (clic droit) et restez à côté : fabriquez une pioche en bois (3 planches + 2 bâtons).\n4. Minez de la pierre : vous obtenez du pavé. Fabriquez une pioche en pierre.\n5. Cherchez du charbon, fabriquez un four (8 pavés) et des torches (charbon + bâton).\n6. Chassez des animaux pour manger, et préparez un abri avant la nuit.", 20);
            Add("Débuter", "Votre première nuit", "La nuit, des zombies apparaissent à la surface. Ils brûlent au soleil mais pas sous un toit.\n\n• Posez des torches : elles éclairent, empêchent les monstres d'apparaître à moins de 7 blocs (mais ils peuvent marcher dans leur lumière).\n• Construisez un abri fermé, ou creusez dans une colline.\n• Avec un lit, vous pouvez passer la nuit (s'il n'y a pas de monstre à moins de 14 blocs).\n• Une épée en pierre ou en fer rend les combats beaucoup plus faciles.", 19);
            Add("Débuter", "Descendre sous terre", "Les minerais se cachent sous terre. Plus on descend, plus ils sont précieux :\n• Charbon : partout.\n• Fer : sous le niveau 48 (pioche en pierre).\n• Or : sous le niveau 32 (pioche en fer).\n• Diamant : sous le niveau 18 (pioche en fer).\n\nAttention : sous le niveau 10, les grottes contiennent de la lave. Ne creusez jamais droit sous vos pieds, éclairez toujours votre chemin avec des torches et gardez de la nourriture.", 43);
            Add("Débuter", "Villages, donjons et boss", "Villages : un puits couvert au centre, 5 à 8 maisons, des chemins de gravier. Les villageois échangent contre des lingots d'or, certaines maisons ont un lit ou un coffre.\n\nDonjons : un cairn de pavés surmonté de deux torches marque l'entrée d'une rampe qui descend vers une salle de pierre. Zombies à l'intérieur, mais aussi des coffres pleins de butin.\n\nLe plus grand repaire abrite le Roi Zombie : 160 points de vie, il appelle des renforts. Préparez une armure et une bonne épée.", 3);

            // No icon for the controls pages, so their titles start at the left edge of the page
            // panel.
            Add("Commandes", "Déplacement", "ZQSD ou WASD : avancer, reculer, côtés (les deux dispositions fonctionnent).\nEspace : sauter, ou nager vers le haut.\nMaj : courir (consomme de la faim).\nSouris : regarder.\nCréatif : Espace deux fois ou F pour voler ; Espace monte, Ctrl descend.", -1);
            Add("Commandes", "Actions", "Clic gauche : attaquer, ou casser un bloc (maintenez le clic).\nClic droit : poser un bloc, manger, parler à un villageois, ouvrir un coffre, dormir, utiliser un établi ou un four, équiper une armure tenue en main, labourer avec une houe, planter des graines, lancer la canne à pêche.\nMolette ou touches 1 à 9 : choisir l'objet en main.\nG : jeter l'objet en main.\nCréatif : B change le bloc de l'emplacement ; clic molette copie le bloc visé.", -1);
            Add("Commandes", "Écrans", "E : inventaire et fabrication.\nM : carte du monde (molette ou + / - pour zoomer).\nÉchap : menu pause (succès, wiki, options, sauvegarde).\nF3 : informations (position, village et donjon les plus proches).\nF1 : masquer ou afficher l'aide à l'écran.\nDans l'inventaire : clic gauche prend ou pose une pile, clic droit en prend la moitié ou en pose un, Maj + clic transfère dans un coffre.", -1);

            // Blocs : généré avec les notes et les données de jeu.
            foreach (B b in new[] { B.Grass, B.Dirt, B.Stone, B.Cobble, B.Sand, B.Gravel, B.Log, B.Leaves,
                B.Planks, B.Brick, B.Snow, B.Ice, B.Glass, B.Cactus, B.Coal, B.IronOre, B.GoldOre, B.DiamondOre,
                B.Table, B.Furnace, B.Torch, B.Chest, B.Bed, B.TownHall, B.HutLumber, B.HutFarmer, B.HutMiner, B.HutBaker, B.HutGuard, B.Sapling, B.Farmland, B.Water, B.Lava,
                B.TallGrass, B.Poppy, B.Dandelion, B.Cornflower, B.Mushroom, B.Sandstone, B.SandstoneCut,
                B.StoneBrick, B.MossyCobble, B.SmoothStone, B.Marble, B.DarkPlanks, B.TerraWhite,
                B.TerraRed, B.TerraBlue, B.TerraGreen, B.TerraYellow, B.TerraBlack, B.Lamp,
                B.RoofRed, B.RoofSlate, B.SlabPlanks, B.StairsPlanks0, B.DoorClosed0L, B.FenceWood, B.WallCobble, B.TrapWoodClosed0,
                B.EtherStone, B.EtherGrass, B.EtherLog, B.EtherLeaves, B.EtherOre, B.EtherBrick, B.RuneStone, B.Portal, B.GlowCrystal,
                B.Bedrock })
            {
                // The array above decides which blocks get a page and their order in the Blocs
                // tab. A block missing from it gets no page, even when blockNotes holds a note for
                // it. The icon comes from Blocks.Tile with 0 as the second argument for Grass and
                // Snow and 1 for every other block.
                int tile = Blocks.Tile(b, b == B.Grass || b == B.Snow ? 0 : 1);
                // The torch uses a fixed tile index instead of the one Blocks.Tile returns.
                if (b == B.Torch) tile = 66;
                // desc holds the block's short description.
                string desc;
                // TryGetValue leaves desc null for a block with no note. Loc.BlockNote still
                // receives the block id along with that null value.
                blockNotes.TryGetValue(b, out desc);
                // The localized description, if Loc provides one, replaces the French note.
                desc = Loc.BlockNote(b, desc);
                // The body is the description, a blank line, the computed facts, and then the
                // recipe sections.
                string body = desc + "\n\n" + BlockFacts(b);
                // Blocks with no item form (FromBlock returns None) skip the recipe lookups, so
                // their page ends after the facts.
                ItemId asItem = Items.FromBlock(b);
                // Crafting and use sections are keyed by the item form, because recipes refer to
                // items rather than blocks.
                if (asItem != ItemId.None) body += MadeWith(asItem) + UsedIn(asItem);
                // The title comes from Blocks.Name rather than a literal, so Loc.WikiPage is
                // looked up with that name.
                Add("Blocs", Blocks.Name(b), body, tile);
            }

            // Objets : généré depuis les données de jeu, avec les notes et les recettes.
            for (int i = 1; i < 217; i++)
            {
                // Item ids are walked as integers from 1 through 216. Ids whose info is null and
                // items flagged as placeable blocks are skipped, so block items are covered only
                // through the Blocs pages.
                ItemInfo it = Items.Info((ItemId)i);
                // The null check keeps unused ids in the range from being dereferenced below.
                if (it == null || it.isBlock) continue;
                // A fresh builder per item collects the note, the stat lines and the recipe
                // sections.
                System.Text.StringBuilder body = new System.Text.StringBuilder();
                // note stays null when the item has no hand-written note. That null is tested
                // again in the last branch, so a plain material gets a generic sentence only when
                // it has no note.
                if (itemNotes.TryGetValue((ItemId)i, out var note)) body.Append(Loc.ItemNote((ItemId)i, note)).Append('\n');
                // The branches are exclusive and ordered. The hoe test must come before the
                // general tool test, otherwise a hoe would get the generic tool line instead of
                // its tilling instructions.
                if (it.tool == ToolKind.Hoe)
                    body.Append(Loc.F("Outil (houe) — solidité {0}. Clic droit sur le dessus d'un bloc d'herbe ou de terre pour le labourer (1 point de solidité).\n", it.durability));
                else if (it.armorSlot >= 0)
                    body.Append(Loc.F("Armure : {0} points de défense (−{1} % de dégâts). Solidité : {2}.\nClic droit avec l'objet en main, ou glissez-le dans les cases d'armure de l'inventaire.\n", it.armorPoints, it.armorPoints * 4, it.durability));
                else if (it.tool != ToolKind.None)
                {
                    // The kind label is translated with Loc.T. Any tool kind not named in the
                    // chain is labelled as a sword. Damage is shown with at most one decimal
                    // place.
                    body.Append(Loc.F("Outil ({0}) — solidité {1}, dégâts {2}.\n", Loc.T(it.tool == ToolKind.Pick ? "pioche" : it.tool == ToolKind.Axe ? "hache" : it.tool == ToolKind.Shovel ? "pelle" : it.tool == ToolKind.Spear ? "lance" : it.tool == ToolKind.Mace ? "masse" : it.tool == ToolKind.Bow ? "arc" : it.tool == ToolKind.Shears ? "cisailles" : "épée"), it.durability, it.damage.ToString("0.#")));
                    // The pickaxe tier maps to a sentence: 4 or more covers all ores, 3 reaches
                    // gold and diamond, 2 iron, and anything lower stone and coal.
                    if (it.tool == ToolKind.Pick) body.Append(Loc.F("Niveau de récolte {0} : {1}\n", it.tier, Loc.T(it.tier >= 4 ? "tous les minerais." : it.tier == 3 ? "jusqu'à l'or et au diamant." : it.tier == 2 ? "jusqu'au fer." : "pierre et charbon.")));
                    // Reach and cooldown appear only for items with a positive reach, so a weapon
                    // without a reach value gets no attack-rate line.
                    if (it.reach > 0) body.Append(Loc.F("Allonge {0} blocs, un coup toutes les {1} s.\n", it.reach.ToString("0.#"), it.cooldown.ToString("0.##")));
                    // The mining-speed multiplier is shown only for the three digging tools.
                    if (it.tool == ToolKind.Pick || it.tool == ToolKind.Axe || it.tool == ToolKind.Shovel)
                        body.Append(Loc.F("Vitesse de minage ×{0} sur les blocs adaptés.\n", it.toolMult.ToString("0.#")));
                }
                else if (it.food > 0)
                {
                    // The food branch is reached only by items that are neither hoe, armor nor
                    // tool, so a tool with a food value still shows only its tool lines.
                    body.Append(Loc.F("Nourriture : restaure {0} points de faim. Clic droit pour manger.\n", it.food));
                    // Healing is shown rounded to a whole number and only when positive.
                    if (it.heal > 0) body.Append(Loc.F("Rend aussi {0} points de vie.\n", it.heal.ToString("0")));
                }
                else
                    body.Append(note == null ? Loc.T("Matériau de fabrication.") + "\n" : "");
                // Recipe sections are appended for every item whichever branch ran, and each is
                // empty when there is nothing to list.
                body.Append(MadeWith((ItemId)i)).Append(UsedIn((ItemId)i));
                // The title is the item's own name and the icon its own tile.
                Add("Objets", it.name, body.ToString(), it.tile);
            }

            // Recettes : générée depuis la table de fabrication et la table de fonte.
            foreach (Station st in new[] { Station.None, Station.Table, Station.Furnace })
            {
                // One page per station: inventory, workbench and furnace, in that order.
                System.Text.StringBuilder body = new System.Text.StringBuilder();
                // Each page lists only the crafting recipes tagged with its station.
                foreach (Recipe r in Items.Recipes) if (r.station == st) body.Append("• ").Append(RecipeLine(r)).Append('\n');
                // The furnace page also lists every smelting entry, after any crafting recipes
                // tagged with the furnace station.
                if (st == Station.Furnace) foreach (Smelting.Smelt fu in Smelting.All) body.Append("• ").Append(SmeltLine(fu)).Append('\n');
                // The French title key for the page. It is translated when the page is added.
                string where = st == Station.Table ? "À l'établi"
                    : st == Station.None ? "Sans établi (dans l'inventaire)" : "Au four";
                // An explanatory sentence placed above the recipe list. The workbench sentence
                // inserts the translated name of the workbench into a formatted string.
                string how = st == Station.Table ? Loc.F("Placez-vous à moins de 4 blocs de {0}.", Loc.T("un établi"))
                    : st == Station.None ? Loc.T("Disponibles partout.")
                    : Loc.T("Clic droit sur un four : l'objet à cuire va en haut, le combustible (charbon, tronc, planches, bâton) en dessous. Une cuisson dure 6 secondes.");
                // The title is translated here and then passed to Add, which may replace it again
                // through Loc.WikiPage. The icon tile depends on the station.
                Add("Recettes", Loc.T(where), how + "\n\n" + body,
                    st == Station.Furnace ? 38 : st == Station.Table ? 36 : 8);
            }

            // Créatures et boss.
            Add("Créatures", "Zombie", "20 points de vie, 3 dégâts par coup, un coup par seconde.\nApparaît la nuit à la surface, et à toute heure dans l'obscurité des grottes. Brûle au soleil. Évite les torches : il n'apparaît pas à moins de 7 blocs d'une torche.\nButin : chair de zombie, parfois une pomme.", 19);
            // Creature pages are fixed text. Their health and damage figures are not read from any
            // game data in this code, so they change only when these strings are edited.
            Add("Créatures", "Slime", "10 points de vie, 2 dégâts. Rebondit vers vous.\nApparaît en plein jour sur l'herbe, et dans les grottes.\nButin : boule de slime.", 28);
            Add("Créatures", "Vache", "10 points de vie. Paisible, elle fuit quand on la frappe.\nApparaît sur l'herbe en plein jour.\nButin : 1 à 3 viandes crues, et du cuir (pour l'armure en cuir).\nÉlevage : aime le blé (voir la page Élevage).", 56);
            Add("Créatures", "Cochon", "10 points de vie. Paisible.\nButin : 1 à 3 viandes crues.\nÉlevage : aime les carottes et les pommes de terre (voir la page Élevage).", 56);
            Add("Créatures", "Poule", "4 points de vie. Paisible, elle bat des ailes quand on la frappe.\nButin : 1 viande crue et 1 à 2 graines.\nÉlevage : aime les graines (voir la page Élevage).", 56);
            Add("Créatures", "Villageois", "20 points de vie. Vit près du puits de son village et vous suit du regard. Clic droit pour échanger.\nQuatre métiers, reconnaissables à la couleur de leur robe :\n• Fermier (brun) : nourriture.\n• Forgeron (rouge) : outils et armures.\n• Mineur (bleu) : charbon, torches, diamants.\n• Bâtisseur (blanc) : verre, briques, coffres, lits.\nLa monnaie est le lingot d'or.", 42);
            Add("Créatures", "Roi Zombie", "Le boss du jeu : 160 points de vie, 6 dégâts par coup, repousse à peine. À 66 % puis 33 % de sa vie, il appelle deux zombies en renfort.\nIl garde le plus grand donjon : une salle à quatre piliers avec un coffre de récompense.\nButin : diamants, lingots d'or, pommes, et le contenu du coffre. Le vaincre débloque le succès « Roi déchu ».", 79);
            // The wolf page borrows the raw meat item's icon tile instead of a fixed index.
            Add("Créatures", "Loup des neiges", "14 points de vie, 3 dégâts par morsure. Vit en meute (2 ou 3) sur la neige.\nSauvage : méfiant le jour, il s'écarte ; la nuit il chasse le joueur, mais il fuit une torche (à moins de 6 blocs) et hésite si vous êtes sous une torche. Butin : 1 à 2 viandes crues.\nApprivoiser : clic droit avec de la viande crue (35 % de chances) ou cuite (60 %), plusieurs essais possibles. Un loup apprivoisé porte un collier rouge, vous suit (il vous rejoint s'il est trop loin), attaque les monstres proches (4 dégâts) et s'assoit ou se relève d'un clic droit. Il est sauvegardé avec le monde.", Items.Info(ItemId.RawMeat).tile);
            Add("Créatures", "Gardien des ruines", "70 points de vie, 5 dégâts, lent mais solide. Une statue de pierre se dresse près du coffre de chaque ruine : elle reste immobile jusqu'à ce qu'on s'approche à moins de 6 blocs ou qu'on la frappe, puis ses yeux s'allument. Il ne craint pas les torches.\nButin : 3 à 6 blocs de marbre, 2 à 4 lingots d'or, parfois 1 à 2 diamants. Une fois vaincu, il ne revient pas.", 151);
            Add("Créatures", "Raids de colonie", "Quand une colonie compte au moins trois citoyens, des monstres peuvent marcher sur l'hôtel de ville la nuit (jamais en mode paisible) : un premier raid après 5 minutes de jeu au moins, puis toutes les 9 à 16 minutes environ. Ils visent d'abord les citoyens proches, puis vous, sinon l'hôtel de ville.\nDéfense : des torches pour y voir clair, un loup apprivoisé, une épée. Le raid prend fin quand les pillards sont vaincus ou à l'aube. Si aucun citoyen n'est mort, la colonie gagne des lingots d'or et son compteur de raids repoussés augmente.", 167);
            Add("Créatures", "Golem d'éther", "34 points de vie, 4 dégâts par coup, lent mais coriace. Sort de terre dans l'Éther, jour et nuit (le crépuscule y est permanent). Pas de golems en mode paisible.\nButin : éclats d'éther, parfois un lingot d'éthérite ou du pain.", 127);
            // Both bosses get their own pages in the Créatures tab, after the ordinary creatures.
            Add("Créatures", "Seigneur de l'Éther", "Le boss de l'Éther : 300 points de vie, 8 dégâts par coup. À 66 % puis 33 % de sa vie, il appelle deux golems en renfort.\nIl garde une citadelle de briques violettes, sur une grande île plate, avec un coffre de trésors au fond de la cour.\nButin : un cœur d'éther (rend toute la vie), de l'éthérite, des diamants, de l'or. Le vaincre débloque le succès « Maître de l'Éther ».", 138);

            // Monde.
            Add("Monde", "Biomes", "Prairie et forêt : herbe, arbres, animaux, villages.\nDésert : sable, grès et cactus, chaud et sec.\nRégions froides : neige, lacs gelés.\nPartout où il y a de l'herbe : herbes hautes, fleurs par taches, quelques champignons.\nUne dimension à part : l'Éther, accessible par un portail (voir la page L'Éther).\nOcéans : eau salée, plages de sable.\nMontagnes : sommets enneigés, minerais près de la surface.\nLe monde est infini : marchez dans une direction pour découvrir de nouvelles régions.", 0);
            // Depth figures here are literal text. The harvest levels that BlockFacts reads from
            // Items do not feed into these pages.
            Add("Monde", "Minerais et profondeur", "Charbon : partout sous terre.\nFer : sous le niveau 48.\nOr : sous le niveau 32.\nDiamant : sous le niveau 18.\nLave : dans les grottes sous le niveau 10.\nLe niveau 0 est le fond du monde (indestructible), la surface est autour des niveaux 25 à 60.", 33);
            Add("Monde", "Villages", "Un village apparaît sur un terrain plat, environ tous les 300 à 500 blocs, en plaine, dans le désert (maisons en grès) ou dans la neige (toits blancs). Un puits couvert au centre, 5 à 8 maisons dont la porte regarde le puits, des chemins de gravier, des torches.\nCertaines maisons ont un coffre de butin, un lit, un établi ou un four. Un champ de blé, de carottes et de pommes de terre, avec son canal d'eau, se cache souvent à l'écart. Appuyez sur F3 : le jeu indique la direction du village le plus proche.", 8);
            Add("Monde", "Donjons", "Repérez un cairn : deux piliers de pavés surmontés de torches. À côté, une rampe de 2 blocs de large descend vers une salle de pierre. Zombies à l'intérieur dès que vous y entrez, et au moins deux coffres : fer, or, diamants, armures, outils.\nUn donjon sur quatre est le repaire du Roi Zombie.", 9);
            Add("Monde", "Jour et nuit", "Un jour complet dure environ 14 minutes (7 de jour, 7 de nuit). Le soleil et la lune se déplacent dans le ciel, des nuages dérivent.\nLa nuit est sombre : les torches éclairent vraiment les blocs proches, et des centaines d'étoiles apparaissent dans le ciel.\nLes zombies brûlent au soleil, mais les cavernes sont toujours dangereuses.", 66);
            Add("Monde", "Météo", "Le temps change tout seul : de longues périodes claires, puis de la pluie (de la neige dans les régions froides), parfois avec un orage, ses éclairs et son tonnerre.\nLa pluie assombrit le ciel, arrose les cultures à l'air libre (comme une source d'eau) et empêche les zombies de brûler au soleil. Elle ne tombe pas sous un toit ni dans les grottes, et il n'y en a pas dans l'Éther.\nLe temps n'est pas sauvegardé : à chaque partie il se remet à zéro.", 66);
            // Last page of the Monde tab; the Astuces pages follow.
            Add("Monde", "Difficulté", "Paisible : aucun monstre hostile, faim réduite de moitié, dégâts ×0,5.\nNormal : l'expérience prévue.\nDifficile : plus de zombies, dégâts ×1,5, faim plus rapide.\nLa difficulté se choisit à la création du monde.", 20);

            // Astuces.
            Add("Astuces", "Faim et santé", "La barre de faim baisse lentement, plus vite quand vous courez. Quand elle est presque pleine (16 sur 20), vos cœurs se régénèrent. Vide, elle vous fait perdre de la vie (jamais sous un demi-cœur).\nNourriture : pain 6, pomme de terre cuite 6, poisson cuit 6, viande cuite 8, pomme 4, carotte 3, viande crue 3, chair de zombie 3, poisson cru 2, pomme de terre crue 1. Cuisez toujours viande, poisson et pommes de terre au four.\nChute : au-delà de 3 blocs, vous perdez de la vie. Noyade : l'air dure 10 secondes sous l'eau.", 57);
            // Astuces pages are plain text, added in the order they appear in that tab.
            Add("Astuces", "Agriculture", "Une ferme règle le problème de la faim pour de bon.\n1. Fabriquez une houe à l'établi (2 bâtons + 2 planches, pavés, fer, or ou diamant).\n2. Clic droit avec la houe sur le dessus d'un bloc d'herbe ou de terre : il devient de la terre labourée.\n3. Plantez : clic droit sur la terre labourée avec des graines (blé), une carotte ou une pomme de terre.\n4. Attendez. Chaque culture a 4 stades ; mûre, elle change d'aspect (le blé dore, la carotte montre son bout orange). Elle pousse environ 2 minutes à moins de 4 blocs d'eau, plus de 5 minutes loin de l'eau.\n5. Récoltez en la cassant : blé mûr = 1 blé + 1 à 3 graines ; carottes et pommes de terre mûres = 2 à 4 légumes. Cassée trop tôt, elle ne rend qu'un plant : replantez-le.\n\nAstuces : creusez un canal d'eau entre deux rangs, ne posez pas de bloc plein au-dessus de la terre labourée (elle redevient de la terre), cuisez les pommes de terre au four. 3 blés font un pain (nourriture 6). Les graines viennent en cassant de l'herbe, des poules et des coffres de village. Les villages ont un champ déjà planté, et les fermiers achètent le blé contre de l'or.", 97);
            Add("Astuces", "Élevage", "Faites grandir un troupeau : de la viande, du cuir et des graines à volonté.\n1. Tenez la nourriture préférée de l'animal : blé pour les vaches, carottes ou pommes de terre pour les cochons, graines pour les poules. Les animaux proches vous suivent.\n2. Clic droit sur l'animal : des cœurs apparaissent, il est amoureux pendant 25 secondes.\n3. Faites de même avec un deuxième animal de la même espèce, à moins de 14 blocs. Ils se rejoignent, et un petit naît.\n4. Le petit grandit en 4 minutes. Nourrissez-le pour le faire grandir 30 secondes plus vite. Un petit ne laisse rien quand on le tue.\n5. Les parents doivent se reposer 2 minutes avant de recommencer.\n\nAstuces : construisez un enclos (clôture de blocs) pour garder le troupeau près de vous. Les animaux nourris ou nés chez vous sont sauvegardés avec le monde : ils ne disparaissent plus quand vous vous éloignez, et reviennent quand vous revenez. Au-delà de 14 animaux d'une même espèce, il n'y a plus de naissance.", 97);
            Add("Astuces", "Construction", "De quoi bâtir comme vous voulez :\n• Pierres : briques de pierre, pierre lisse (au four), pavé moussu, marbre (pierre lisse + neige).\n• Désert : grès (4 sables) et grès taillé. Bois : planches, planches sombres (planches + charbon).\n• Terres cuites en 6 couleurs : 4 briques + 1 colorant — neige (blanc), coquelicot (rouge), bleuet (bleu), feuille (vert), pissenlit (jaune), charbon (noir).\n• Lumière : torches, lampes (verre + 2 torches), cristaux lumineux (éclats d'éther).\n• Décor : fleurs, champignons, herbes hautes, verre, coffres, lits.\n• Formes : dalles (3 blocs = 6 dalles ; en bas ou en haut selon la moitié visée), escaliers (6 blocs = 4 ; les coins se forment tout seuls) en planches, pavé, briques de pierre, grès, brique, planches sombres et toits ; portes (6 planches = 3, clic droit pour ouvrir).\n• Clôtures (4 planches + 2 bâtons = 3), murets (6 blocs = 6, cinq matériaux), trappes (6 planches = 2, clic droit pour les lever). Tuiles rouges (4 terres cuites rouges) et ardoise (4 pierres lisses) pour couvrir les maisons.\n• Seau (3 lingots de fer) : clic droit sur une source d'eau ou de lave pour la prendre, clic droit ailleurs pour la verser.\n• À l'établi, les coffres à moins de 20 blocs servent de réserve pour fabriquer.\n• Deux coffres collés forment un double coffre (54 cases).\nLes fleurs se trouvent par taches dans les prairies.", 151);
            Add("Astuces", "L'Éther", "Une dimension de ciel, d'îles flottantes et de cristaux, accessible par un portail.\n\nOuvrir le portail : fabriquez des pierres runiques (4 pavés + 1 diamant = 4 pierres). Posez 10 pierres en cadre : 2 blocs de large, 3 de haut à l'intérieur, sans les 4 coins. Clic droit sur une pierre avec un diamant : le portail s'ouvre. Restez dedans une seconde et demie.\n\nDans l'Éther : un crépuscule violet permanent, des îles qui flottent au-dessus du vide (attention, une chute vous ramène à l'île d'arrivée en vous coûtant 6 points de vie). Sur l'île d'arrivée, un portail de retour. Les cristaux d'éther (pioche en fer ou mieux) donnent des éclats. Au four : 3 éclats + 1 charbon = 1 lingot d'éthérite, avec lequel on fabrique les meilleurs outils et la meilleure armure du jeu (la panoplie complète annule les chutes).\n\nDanger : les golems d'éther rôdent, et des citadelles abritent le Seigneur de l'Éther, avec un coffre de trésors. Si vous mourez dans l'Éther, vous réapparaissez dans le monde normal.\nLe monde normal et l'Éther sont sauvegardés séparément.", 125);
            Add("Astuces", "Transports", "Bateau (5 planches) : clic droit en visant l'eau pour le poser, clic droit dessus pour monter. Il avance dans la direction où vous allez et ne quitte pas l'eau. Maj pour descendre, clic gauche pour le ramasser.\nRails (6 lingots de fer + 1 bâton = 16) : posez-les sur un sol plein ; ils se raccordent tout seuls en ligne droite ou en virage. Wagonnet (5 lingots de fer) : clic droit sur un rail pour le poser, puis clic droit pour monter. Avancez pour accélérer, reculez pour freiner puis repartir dans l'autre sens ; il s'arrête au bout de la voie.\nCheval : nourrissez-le (pomme, carotte, blé ou pain) pour l'apprivoiser, donnez-lui une selle (5 cuirs + 1 lingot de fer, ou trouvée dans une ruine), puis clic droit pour le monter. Ctrl : galoper, Espace : sauter, Maj : descendre. Les chevaux apprivoisés sont sauvegardés avec le monde.", 66);
            Add("Astuces", "Colonie", "La colonie est un système développé en priorité : chaque mise à jour l'étoffe.\n\nFonder : fabriquez un hôtel de ville à l'établi (8 planches, 1 coffre, 1 lit, 2 lingots d'or) et posez-le dans le monde normal. Une seule colonie par monde ; casser l'hôtel de ville la dissout.\n\nCitoyens : tant qu'un lit est libre à moins de 40 blocs de l'hôtel de ville, un nouveau citoyen arrive de temps en temps (20 au plus). Chacun a un nom, un lit et une humeur de 0 à 10, moyenne de trois critères : le logement (a-t-il un lit ?), la lumière (une torche à moins de 9 blocs de son lit) et la sécurité (aucun monstre à moins de 22 blocs, et personne ne l'a frappé récemment). La nuit, il va dormir dans son lit ; le jour, il se promène près de l'hôtel de ville. Un citoyen malheureux trop longtemps quitte la colonie.\n\nClic droit sur l'hôtel de ville : le panneau de la colonie (nom modifiable, liste des citoyens et de leur humeur). Clic droit sur un citoyen : il parle de ce qui lui manque. La colonie est marquée sur la carte (touche M) d'un écusson bleu et or.\n\nMétiers : fabriquez une hutte (bûcheron, fermier, mineur, boulanger ou garde, 8 planches + un outil) et posez-la à moins de 40 blocs de l'hôtel de ville ; un citoyen sans emploi en prend la charge tout seul. Clic droit sur la hutte : choisir le travailleur, voir ce qu'il produit, l'améliorer jusqu'au niveau 3 (travail plus rapide, meilleure production). Les travailleurs déposent leur travail dans la réserve de la colonie, qu'on vide depuis le panneau de l'hôtel de ville. Ils travaillent de jour et dorment la nuit. Raids : voir la page « Raids de colonie ». À venir : nourriture et bonheur, hôtel de ville évolutif, constructeur, plus de métiers.", 167);
            Add("Astuces", "Ruines et cavernes", "Des ruines se cachent à la surface : tours écroulées, colonnades de marbre, maisons éventrées. Chacune garde un coffre de butin (rails, seaux, selles, wagonnets, diamants parfois). Elles sont marquées d'un carré gris sur la carte (touche M) quand elles sont à portée.\nSous terre, de grandes cavernes en ellipse cachent des lacs ou de la lave, des cristaux lumineux au plafond, des colonnes de pierre et des champignons. Elles ne sont signalées nulle part : creusez, écoutez, éclairez.\nLes mondes créés avant la version 2.4 les reçoivent plus loin de la position où vous étiez lors de la mise à jour.", 151);
            Add("Astuces", "Pêche", "Fabriquez une canne à pêche : 3 bâtons + 2 blés. Clic droit en visant l'eau lance la ligne. Quand le flotteur plonge (« Ça mord ! »), un deuxième clic droit ramène la prise, mais vous n'avez qu'une seconde et demie. Cliquer avant que ça morde ramène la ligne à vide.\nPrises : surtout du poisson cru (cuisez-le au four), parfois des bâtons, du cuir, et rarement un lingot d'or. La canne tient 64 prises.", 104);
            Add("Astuces", "Armes", "Épées, lances, masses, arc et cisailles : à l'établi.\n• Épée : 4 blocs d'allonge, un coup toutes les 0,42 s.\n• Lance (pierre, fer, diamant) : 5,2 à 5,4 blocs d'allonge, un coup toutes les 0,36 à 0,4 s. Idéale contre les monstres qu'on veut tenir à distance.\n• Masse (fer, diamant) : 9 à 11,5 dégâts, un coup par seconde environ, grand recul, et ×2,2 de dégâts quand on tombe sur l'ennemi.\n• Arc : maintenez le clic droit pour bander, relâchez pour tirer. Il faut des flèches (2 bâtons + 1 gravier = 6). Les flèches blessent les monstres et les animaux, jamais les citoyens, les villageois ni vos loups.\n• Cisailles : coupent le feuillage d'un coup et le rendent toujours.", 175);
            // Like every page, this text is searchable through its precomputed lowercase text.
            Add("Astuces", "Multijoueur", "Jouez à plusieurs sur le même monde.\n• Hôte : menu Pause (Échap), « Ouvrir au multijoueur ». Votre adresse locale s'affiche ; « Fermer le multijoueur » referme la partie.\n• Invité : menu principal, « Multijoueur », votre nom, l'adresse de l'hôte (et le mot de passe s'il y en a un), « Rejoindre ». Même version du jeu pour tout le monde.\n• Touche T : discuter. Tab : tableau des scores. F4 : administration (opérateurs). /sethome, /home, /spawn, /back, /tpa, et /claim pour protéger vos constructions (voir /help). Les commandes /list, /help sont ouvertes à tous ; /kick, /ban, /say, /time… aux opérateurs.\n• Blocs, joueurs, monstres, coffres, fours, objets au sol et flèches sont partagés. Seul l'hôte gère la colonie et le portail de l'Éther est fermé.\n• Par Internet : l'hôte redirige le port 7777 (TCP) vers son PC, ou utilisez Radmin ou Hamachi.\n• Serveur dédié : voir Tools/serveur-test.ps1 ; le fichier server.json règle le mot de passe, la liste blanche, les bannis et les opérateurs.", 175);
            Add("Astuces", "Armures", "Cuir (cuir de vache), fer, or, diamant. Chaque pièce se fabrique à l'établi : casque (5 matériaux), plastron (8), jambières (7), bottes (4).\nChaque point de défense réduit les dégâts de 4 %, jusqu'à 80 %. La lave, la faim, la noyade et les chutes ignorent l'armure.\nEquipez-vous avec un clic droit sur la pièce, ou dans l'inventaire.", 71);
            Add("Astuces", "Torches et lumière", "Une torche éclaire environ 9 blocs et empêche les monstres d'apparaître à moins de 7 blocs. Posez-en dans vos mines et autour de votre maison. Fabrication : charbon + bâton → 4 torches.", 66);
            Add("Astuces", "Commerce", "Parlez à un villageois (clic droit). Chaque métier propose 4 échanges. Les lingots d'or sont la monnaie : on en gagne en vendant du charbon, de la viande, du blé, des carottes, ou en trouvant des minerais d'or.\nUn fermier vend du pain et achète blé et carottes ; un forgeron vend des outils en fer et des plastrons ; un mineur échange diamants et torches.", 42);
            Add("Astuces", "Coffres et rangement", "Posez un coffre (8 planches) pour ranger 27 objets. Maj + clic transfère une pile d'un coup, « Tout prendre » vide le coffre. Les coffres des villages et des donjons contiennent du butin au premier coup d'œil.", 62);
            Add("Astuces", "Sauvegardes et mondes", "Le jeu sauvegarde toutes les 45 secondes, quand vous ouvrez le menu pause et quand vous quittez. Vous pouvez créer autant de mondes que vous voulez depuis le menu principal ; le dossier des sauvegardes est celui des données de l'application.\nLa même graine donne toujours le même monde : partagez-la avec des amis pour explorer le même paysage.", 63);
            // Last page added. Build ends with the list complete, and later calls return at once.
            Add("Astuces", "Performances", "Si le jeu est lent, activez le mode léger (Options), baissez la distance d'affichage, désactivez le lissage des bords ou la synchronisation verticale.", 15);
        }

        /// <summary>Dessine l'encyclopédie dans la zone.</summary>
        public static void Draw(Rect area, Texture2D atlas)
        {
            // Build runs on every call but returns immediately after the first, so Draw also works
            // as the first access after Rebuild.
            Build();
            // The outer panel is drawn before the tabs, the list and the page panel placed on top
            // of it.
            Ui.Panel(area);
            // A single padding value spaces the tabs, the search field, the list and the page
            // panel from the area edges.
            float pad = 14;

            // Catégories qui s'adaptent à la largeur.
            float tabW = (area.width - pad * 2) / Cats.Length;
            // The tabs share the inner width equally. With an area 1000 wide and a pad of 14, each
            // slot is (1000 − 28) / 8 = 121.5 wide and each button 115.5, leaving a 6-pixel gap.
            for (int i = 0; i < Cats.Length; i++)
            {
                // Each tab button is 36 pixels high at the top of the padded area.
                Rect r = new Rect(area.x + pad + i * tabW, area.y + pad, tabW - 6, 36);
                // The highlight frame is drawn only while the search is empty, because a query
                // replaces the category filter.
                if (i == catIdx && search.Length == 0)
                {
                    // The frame is a white texture tinted by GUI.color.
                    GUI.color = Ui.Accent;
                    // The frame is 2 pixels larger on each side, so it shows as a border behind
                    // the button.
                    GUI.DrawTexture(new Rect(r.x - 2, r.y - 2, r.width + 4, r.height + 4), Texture2D.whiteTexture);
                    // The colour is reset to white so later controls are not tinted.
                    GUI.color = Color.white;
                }
                // A tab click clears the query and resets the selection and both scroll offsets,
                // because the list it shows is entirely new.
                if (Ui.Button(r, Cats[i], true, 16)) { catIdx = i; selIdx = 0; listScroll = Vector2.zero; bodyScroll = Vector2.zero; search = ""; }
            }

            // Champ de recherche.
            float listW = 330;
            // The search field sits 46 pixels below the top padding, under the 36-pixel tabs, and
            // has the same width as the list.
            Rect sr = new Rect(area.x + pad, area.y + pad + 46, listW, 30);
            // Naming the next control lets the placeholder check below ask whether this field has
            // keyboard focus.
            GUI.SetNextControlName("wikisearch");
            // GUI.TextField returns the edited text and limits it to 30 characters.
            string q2 = GUI.TextField(sr, search, 30, Ui.field);
            // Any edit resets the selection and scrolling, because the result list has changed.
            if (q2 != search) { search = q2; selIdx = 0; listScroll = Vector2.zero; bodyScroll = Vector2.zero; }
            // The placeholder is shown only while the field is empty and unfocused, so it never
            // overlaps typed text.
            if (search.Length == 0 && GUI.GetNameOfFocusedControl() != "wikisearch")
                Ui.Shadowed(new Rect(sr.x + 8, sr.y + 3, 200, 24), "Rechercher dans le wiki…", Ui.small);

            // Pages affichées : catégorie, ou résultats d'une recherche.
            System.Collections.Generic.List<Entry> shown = new System.Collections.Generic.List<Entry>();
            // The query is trimmed and lowercased the same way as Entry.Lower. A query made only
            // of spaces counts as empty and falls back to the category.
            string q = search.Trim().ToLowerInvariant();
            // Every page is tested on each call; the filtered list is not cached between calls.
            foreach (Entry e in entries)
                if (q.Length > 0 ? e.Lower.Contains(q) : e.cat == Cats[catIdx]) shown.Add(e);

            // Liste à gauche.
            Rect listR = new Rect(area.x + pad, area.y + pad + 86, listW, area.height - pad * 2 - 86);
            // Each row takes 38 pixels: a 34-pixel button and a 4-pixel gap.
            float rh = 38;
            // The content rect is at least as tall as the visible area and otherwise 38 pixels per
            // row. For example, 25 results need 950 pixels, which makes the list scrollable when
            // the panel is shorter.
            listScroll = GUI.BeginScrollView(listR, listScroll, new Rect(0, 0, listW - 20, Mathf.Max(listR.height, shown.Count * rh)));
            // Rows use coordinates relative to the scroll view, so row i starts at i × 38.
            for (int i = 0; i < shown.Count; i++)
            {
                // The row is 22 pixels narrower than the list, leaving room for the vertical
                // scrollbar.
                Rect r = new Rect(0, i * rh, listW - 22, rh - 4);
                // The highlight uses the stored index before it is clamped, so an index beyond the
                // list highlights nothing until the clamp below corrects it.
                if (i == selIdx) { GUI.color = Ui.Accent; GUI.DrawTexture(new Rect(r.x - 2, r.y - 2, r.width + 4, r.height + 4), Texture2D.whiteTexture); GUI.color = Color.white; }
                // In search mode each title carries its translated category in brackets, so
                // results from different tabs can be told apart.
                string name = shown[i].title + (q.Length > 0 ? "   [" + Loc.T(shown[i].cat) + "]" : "");
                // Selecting a row resets the body scroll, so a new page opens at its top.
                if (Ui.Button(r, name, true, 16)) { selIdx = i; bodyScroll = Vector2.zero; }
            }
            GUI.EndScrollView();
            // The message is drawn over the empty list area when nothing matches the tab or query.
            if (shown.Count == 0) Ui.Shadowed(new Rect(listR.x, listR.y + 10, listR.width, 30), "Aucune page.", Ui.small);

            // Page à droite.
            Rect bodyR = new Rect(area.x + pad * 2 + listW, area.y + pad + 46, area.width - listW - pad * 3, area.height - pad * 2 - 46);
            // The page panel is always drawn, even with no results.
            Ui.Panel(bodyR);
            // With no results the method returns here, before anything indexes shown.
            if (shown.Count == 0) return;
            // The clamp keeps the index inside the current list whenever the stored value is
            // larger than the list allows.
            selIdx = Mathf.Clamp(selIdx, 0, shown.Count - 1);
            // e2 is the page drawn on the right.
            Entry e2 = shown[selIdx];
            // Text starts 20 pixels into the page panel, or further when an icon is shown.
            float tx = bodyR.x + 20;
            // The icon is drawn only when the page has a tile of 0 or more.
            if (e2.tile >= 0)
            {
                // The atlas is read as a 16 × 16 grid, so each cell covers 1/16 of the texture in
                // each direction.
                float c = 1f / 16f;
                GUI.color = Color.white;
                // Example: tile 38 is in column 38 % 16 = 6 and row 38 / 16 = 2, giving a UV
                // origin of (0.375, 0.125) and a size of 0.0625. Unity texture coordinates start
                // at the bottom-left, so the row counts up from the bottom of the atlas.
                GUI.DrawTextureWithTexCoords(new Rect(tx, bodyR.y + 14, 56, 56), atlas,
                    new Rect((e2.tile % 16) * c, (e2.tile / 16) * c, c, c));
                // The title is shifted right by 70 pixels to clear the 56-pixel icon.
                tx += 70;
            }
            // The title is drawn in gold with the title style.
            Ui.ShadowedColor(new Rect(tx, bodyR.y + 16, bodyR.width - 100, 36), e2.title, Ui.title, Ui.Gold);
            // The category line shows the stored cat value under the title.
            Ui.Shadowed(new Rect(tx, bodyR.y + 48, bodyR.width - 100, 24), e2.cat, Ui.small);

            // Texte : défilable, retours à la ligne.
            GUIStyle bodyStyle = new GUIStyle(Ui.small) { fontSize = 16, wordWrap = true, richText = false };
            // The text width leaves room for the panel margins and the scrollbar.
            float viewW = bodyR.width - 56;
            // The height is measured with the same wrapping style and width as the label, plus a
            // 20-pixel margin, so the scroll view knows how far the text extends.
            float viewH = bodyStyle.CalcHeight(new GUIContent(e2.body), viewW) + 20;
            // The scroll view starts below the header (82 pixels down) and fills the rest of the
            // page panel.
            bodyScroll = GUI.BeginScrollView(new Rect(bodyR.x + 8, bodyR.y + 82, bodyR.width - 16, bodyR.height - 92),
                bodyScroll, new Rect(0, 0, viewW + 10, viewH));
            // With rich text turned off, any angle brackets in a page body are shown literally.
            GUI.Label(new Rect(12, 4, viewW, viewH), e2.body, bodyStyle);
            // Each BeginScrollView call needs a matching EndScrollView in the same pass.
            GUI.EndScrollView();
        }

        /// <summary>
        /// Plain page record. cat holds the untranslated category key, title and body the text as
        /// displayed, Lower the lowercase search text set by Add, and tile the atlas index or -1
        /// for no icon.
        /// </summary>
        private class Entry
        {
            public string cat, title, body, Lower;
            /// <summary>
            /// The field default also covers an Entry built without a tile, which then shows no
            /// icon.
            /// </summary>
            public int tile = -1;
        }
    }
}
