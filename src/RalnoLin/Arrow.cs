using UnityEngine;

namespace RalnoLin
{
    // Une flèche en vol : position, vitesse, dégâts et objet affiché.
    public class Arrow
    {
        public Vector3 pos;
        public Vector3 vel;
        public float damage;   // dégâts à l'impact
        public float life;     // durée de vie restante
        public bool visual;
        public bool stuck;     // plantée
        public GameObject go;
    }
}
