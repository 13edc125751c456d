using System;
using System.Collections.Generic;
using UnityEngine;

namespace RalnoLin
{
    // Un PNJ : identite + position.
    [Serializable]
    public class Citizen
    {
        public int id;
        public string name;
        public int style;
        public float x, y, z;
        public bool hasBed;
        /// <summary>
        /// Bed cell, only meaningful when hasBed is true.
        /// </summary>
        public int bx, by, bz;
        public float lowT, hurtT;

        // Humeur et besoins, notes de 0 a 10.
        public float mood = 7f, housing = 10f, light = 10f, safety = 10f;
        /// <summary>
        /// job, mob and jobLevel are not saved and must be set again after loading.
        /// </summary>
        [NonSerialized] public int job = -1;     // -1 = sans metier
        [NonSerialized] public Mob mob;          // instance physique (null si decharge)
        [NonSerialized] public int jobLevel;
    }

    // Un batiment du village.
    [Serializable]
    public class Building
    {
        public int kind;             // type de batiment
        public int x, y, z;          // bloc de base (niveau du sol)
        public int level = 1;
        /// <summary>
        /// Holds a Citizen id, or -1 when the post is vacant.
        /// </summary>
        public int workerId = -1;    // le PNJ qui y travaille (-1 = a pourvoir)
        public int mineLayer;        // Mine : couche du filon en cours
        public int mineIndex;        // Mine : index du bloc a extraire dans la couche
        public int made;             // production accumulee
        /// <summary>
        /// st, t, target and stand are not saved, so a loaded building restarts its work cycle from
        /// their defaults.
        /// </summary>
        [NonSerialized] public int st;            // etat du PNJ affecte
        [NonSerialized] public float t;           // horloge d'etat (temps d'action)
        [NonSerialized] public Vector3Int target; // bloc vise (Mine)
        [NonSerialized] public Vector3 stand;     // poste du PNJ
        /// <summary>
        /// Builds a new value on each read; changing it does not move the building.
        /// </summary>
        public Vector3Int Cell { get { return new Vector3Int(x, y, z); } }
    }

    // Entree du stock : id d'objet et quantite.
    [Serializable]
    public class StoreRec { public int id, n; }

    // Sauvegarde de la colonie.
    [Serializable]
    class ColonySave
    {
        public string name = "";
        public bool hasHall;
        public int hx, hy, hz;
        public int nextId = 1;
        public float arriveT;
        public int arrived;
        public int left;
        public int died;
        public int raidsWon;
        public float raidCd = 300f;
        public List<Citizen> citizens = new List<Citizen>();
        public List<Building> buildings = new List<Building>();
        public List<StoreRec> store = new List<StoreRec>();
    }
}
