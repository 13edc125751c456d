using System.Collections.Generic;
using UnityEngine;

namespace RalnoLin
{
    // Une créature : bête, monstre, villageois, citoyen de la colonie ou autre joueur (réseau).
    // MobManager la fait vivre ; la colonie la pilote par goal / working / guardLevel.
    public class Mob
    {
        public int id;                          // numéro réseau (les joueurs gardent 0..8)
        public MobKind kind;
        public Vector3 pos, vel;                // pieds
        public float yaw;
        public float hp, maxHp;
        public bool dead;
        public float halfW, height;
        public int style;                       // robe du villageois ; 1 = Seigneur de l'Éther ; apparence d'un joueur
        public string name = "";
        public int rank;
        public bool tame, sitting, baby, dormant, saddled;
        public float loveT;                     // amoureux (élevage)
        public Vector3 home;
        public bool hasHome;
        public float wanderT, wanderYaw;        // marche encore wanderT secondes vers wanderYaw
        public Vector3 goal;
        public bool hasGoal, goalSleep, asleep, working;
        public Citizen citizen;
        public int guardLevel;
        public bool raider;
        public Vector3 raidGoal;
        public int dungeonId;                   // donjon, ruine ou citadelle gardés
        public Transform t, saddleT, accent;    // accent : collier du loup, yeux du gardien

        internal PlayerController rider;
        internal bool onGround, gone;
        internal float growT, breedCd, attackCd, fleeT, angryT, idleT, voiceT, flashT, burnT;
        internal Vector3 fleeFrom, netPos;
        internal float netYaw;
        internal int summons;
        internal List<Vector3> path;            // chemin de cases (citoyens, pillards)
        internal Vector3 pathGoal;
        internal float pathT;

        public bool Passive
        {
            get { return kind == MobKind.Wolf ? tame : kind != MobKind.Zombie && kind != MobKind.Boss && kind != MobKind.Guardian && kind != MobKind.Slime && kind != MobKind.Golem; }
        }
    }
}
