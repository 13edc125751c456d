/*
 * Private data holders nested in Game: a serializable wrapper around a long array, and a versioned
 * entry with paired titles and text lines.
 */
using System;
using UnityEngine;

namespace RalnoLin
{
    public partial class Game : MonoBehaviour
    {
        /// <summary>
        /// A new instance starts with an empty cells array rather than null.
        /// </summary>
        [System.Serializable] private class ExploredSave { public long[] cells = new long[0]; }

        private class NewsEntry
        {
            public string version;
            public string titleFr, titleEn;
            public string[] fr, en;
        }
    }
}
