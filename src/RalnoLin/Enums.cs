namespace RalnoLin
{
    public enum ToolKind { None, Pick, Axe, Shovel, Sword, Hoe, Bow, Spear, Mace, Shears }

    // Poste de fabrication d'une recette (None : dans l'inventaire).
    public enum Station { None, Table, Furnace }

    // 0, 2, 5 et 9 sont des animaux (tirage du banc d'essai, Game.QaStart.cs).
    public enum MobKind { Cow = 0, Zombie = 1, Pig = 2, Villager = 3, Horse = 4, Chicken = 5, Boss = 6, Guardian = 7, Player = 8, Wolf = 9, Slime = 10, Golem = 11 }

    public enum VehicleKind { Boat, Cart }

    // Pages du menu et de la pause.
    public enum Page { None, Main, Worlds, Create, Options, Achievements, Wiki, Credits, Pause, News, Multi, Skin }

    // Messages réseau (premier octet de chaque trame). Hello, Kick et la mise à jour gardent
    // leurs valeurs d'une version à l'autre : un client plus ancien doit encore les comprendre.
    public enum Msg : byte
    {
        Hello = 1, Kick = 2, Update = 3, UpdateAccept = 4, UpdateData = 5,
        /// <summary>
        /// Members without a value take the previous one plus one, so inserting a member renumbers
        /// everything after it up to the next explicit value.
        /// </summary>
        Ping = 10, State, Block, Chat, Inv, ChestOpen, FurnOpen, ChestSet, FurnSet, DropReq, Pickup, Arrow, HurtMob, LogBroken,
        Welcome = 40, ChunkFile, PlayerData, WorldDone, Mode, DropSpawn, DropGone, Claims, Join, Leave, Time, Mobs, Board,
        Give, Teleport, ChestData, FurnData, Damage, Loot
    }

    // Dimensions (comparées à Game.CurrentDimension, un int).
    public static class Dim { public const int Overworld = 0; }
}
