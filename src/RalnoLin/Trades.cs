using System.Collections.Generic;

namespace RalnoLin
{
    // Un échange : le joueur donne giveN × give et reçoit getN × get.
    public class Trade
    {
        public ItemId give;
        public int giveN;
        public ItemId get;
        public int getN;
    }

    // Échanges des villageois : quatre métiers (style % 4 : 0 fermier, 1 forgeron, 2 mineur,
    // 3 bâtisseur), quatre échanges chacun, le lingot d'or pour monnaie.
    public static class Trades
    {
        static Trade T(int giveN, ItemId give, int getN, ItemId get) { return new Trade { give = give, giveN = giveN, get = get, getN = getN }; }

        public static List<Trade> For(int style)
        {
            const ItemId Gold = ItemId.GoldIngot;
            switch ((style % 4 + 4) % 4)
            {
                case 1:   // Forgeron : outils en fer et plastrons
                    return new List<Trade> { T(3, Gold, 1, ItemId.IronPick), T(3, Gold, 1, ItemId.IronSword),
                        T(3, Gold, 1, ItemId.IronAxe), T(6, Gold, 1, ItemId.IronChest) };
                case 2:   // Mineur : charbon, torches, diamants
                    return new List<Trade> { T(16, ItemId.CoalItem, 1, Gold), T(1, Gold, 16, ItemId.Torch),
                        T(6, Gold, 1, ItemId.Diamond), T(1, ItemId.Diamond, 4, Gold) };
                case 3:   // Bâtisseur : verre, briques, coffres, lits
                    return new List<Trade> { T(1, Gold, 8, ItemId.Glass), T(1, Gold, 12, ItemId.Brick),
                        T(1, Gold, 2, ItemId.Chest), T(2, Gold, 1, ItemId.Bed) };
                default:  // Fermier : vend du pain, achète blé, carottes et viande
                    return new List<Trade> { T(20, ItemId.Wheat, 1, Gold), T(15, ItemId.Carrot, 1, Gold),
                        T(10, ItemId.RawMeat, 1, Gold), T(1, Gold, 6, ItemId.Bread) };
            }
        }
    }
}
