/*
 * Field-only data holders: a server summary with name, motd, max, mobs, uptime and op flag,
 * holding a list of per-player entries.
 */
using UnityEngine;

namespace RalnoLin
{
    public class BoardPlayer
    {
        public int id;
        public string name = "";
        public int rank;
        public int hp;
        public bool creative;
    }
    public class BoardInfo
    {
        public string serverName = "";
        public string motd = "";
        public int max;
        public int mobs;
        public float uptime;
        public bool isOp;
        /// <summary>
        /// Starts as an empty list, never null, so entries can be added straight away.
        /// </summary>
        public System.Collections.Generic.List<BoardPlayer> players = new System.Collections.Generic.List<BoardPlayer>();
    }
}
