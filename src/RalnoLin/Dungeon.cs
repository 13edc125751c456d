/*
 * Holds the layout and runtime state of one dungeon: center, floor height, bounds, entrance, door
 * and side points, tunnel cells, chests with their loot table names, torches, and flags for
 * spawned mobs and visits.
 */
using System.Collections.Generic;
using UnityEngine;

namespace RalnoLin
{
    public class Dungeon
    {
        public int id, cx, cz, floorY, dir, half, height;
        public bool boss;
        public Vector3Int entrance;
        public int leftX, leftZ, leftY, rightX, rightZ, rightY, doorX, doorZ;
        public int minX, maxX, minZ, maxZ;
        public readonly Dictionary<long, int> tunnel = new Dictionary<long, int>();
        public readonly List<Vector3Int> chests = new List<Vector3Int>();
        public readonly List<string> chestTables = new List<string>(); // parallel to chests
        public readonly List<Vector3Int> torches = new List<Vector3Int>();
        public bool mobsSpawned;
        public bool visited;

        /// <summary>
        /// Middle of the center cell, just above floorY + 1.
        /// </summary>
        public Vector3 Center => new Vector3(cx + 0.5f, floorY + 1.02f, cz + 0.5f);
    }
}
