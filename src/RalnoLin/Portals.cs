using UnityEngine;

namespace RalnoLin
{
    // Portails : un cadre de blocs de Runes (intérieur 2 de large × 3 de haut)
    // dont l'intérieur se remplit d'une surface B.Portal à l'activation. Casser
    // une brique du cadre éteint la surface voisine. Rien n'est tenu en mémoire :
    // un portail n'est fait que de blocs du monde.
    public static class Portals
    {
        // Axe 0 = cadre le long de X ; 1 = cadre le long de Z.
        // i ∈ [-1,2] = le long du mur, j ∈ [-1,3] = la hauteur (0..2 = intérieur).
        static Vector3Int Cell(Vector3Int origin, int axis, int i, int j)
        {
            return axis == 0 ? new Vector3Int(origin.x + i, origin.y + j, origin.z)
                             : new Vector3Int(origin.x, origin.y + j, origin.z + i);
        }

        /// <summary>
        /// Origin is the bottom interior cell at i = 0. The four corner cells (i = -1 or 2 with j =
        /// -1 or 3) are never checked, so a frame does not need corners.
        /// </summary>
        public static bool ValidFrame(VoxelWorld w, Vector3Int origin, int axis)
        {
            for (int j = 0; j < 3; j++)                          // montants + intérieur
            {
                Vector3Int l = Cell(origin, axis, -1, j), r = Cell(origin, axis, 2, j);
                if (w.GetBlock(l.x, l.y, l.z) != B.RuneStone) return false;
                if (w.GetBlock(r.x, r.y, r.z) != B.RuneStone) return false;
                for (int i = 0; i < 2; i++)
                {
                    Vector3Int c = Cell(origin, axis, i, j);
                    B have = w.GetBlock(c.x, c.y, c.z);
                    // Accepting Portal lets a frame that is already lit validate again, so
                    // activating it a second time just refills it.
                    if (have != B.Air && have != B.Portal) return false;
                }
            }
            for (int i = 0; i <= 1; i++)                         // les deux cases d'en haut et d'en bas
            {
                Vector3Int c = Cell(origin, axis, i, -1), d = Cell(origin, axis, i, 3);
                if (w.GetBlock(c.x, c.y, c.z) != B.RuneStone ||
                    w.GetBlock(d.x, d.y, d.z) != B.RuneStone) return false;
            }
            return true;
        }

        // Cherche un cadre autour du bloc cliqué et le remplit s'il forme un portail.
        public static bool TryActivate(VoxelWorld w, Vector3Int clicked)
        {
            // These offsets cover every brick of a frame around the clicked block, plus a margin.
            // The first valid frame found wins, with the X axis tried before Z.
            for (int axis = 0; axis < 2; axis++)
                for (int j = -4; j <= 1; j++)
                    for (int di = -3; di <= 3; di++)
                    {
                        Vector3Int origin = axis == 0 ? new Vector3Int(clicked.x + di, clicked.y + j, clicked.z)
                                                      : new Vector3Int(clicked.x, clicked.y + j, clicked.z + di);
                        if (!ValidFrame(w, origin, axis)) continue;
                        // Here i is the height and a is the position along the wall, so this fills
                        // the six interior cells.
                        for (int i = 0; i < 3; i++)
                            for (int a = 0; a < 2; a++)
                            {
                                Vector3Int c = Cell(origin, axis, a, i);
                                w.SetBlock(c.x, c.y, c.z, B.Portal);
                            }
                        return true;
                    }
            return false;
        }

        // Le cadre cassé : la surface voisine s'éteint. Flood fill depuis les blocs
        // voisins, borné à 40 blocs.
        public static void Collapse(VoxelWorld w, Vector3Int brokenFrame)
        {
            var todo = new System.Collections.Generic.Queue<Vector3Int>();
            var seen = new System.Collections.Generic.HashSet<Vector3Int>();
            Vector3Int[] dirs = { Vector3Int.up, Vector3Int.down, Vector3Int.left,
                                  Vector3Int.right, new Vector3Int(0, 0, 1), new Vector3Int(0, 0, -1) };
            foreach (var d in dirs)
            {
                Vector3Int p = brokenFrame + d;
                // Adding to seen before enqueueing puts each cell in the queue only once.
                if (w.GetBlock(p.x, p.y, p.z) == B.Portal && seen.Add(p)) todo.Enqueue(p);
            }
            int guard = 0;
            // At most 40 cells are cleared. Portal surfaces that touch each other are cleared
            // together, up to that bound.
            while (todo.Count > 0 && guard++ < 40)
            {
                Vector3Int p = todo.Dequeue();
                w.SetBlock(p.x, p.y, p.z, B.Air);
                foreach (var d in dirs)
                {
                    Vector3Int n = p + d;
                    if (w.GetBlock(n.x, n.y, n.z) == B.Portal && seen.Add(n)) todo.Enqueue(n);
                }
            }
        }
    }
}
