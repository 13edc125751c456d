/*
 * Handles bucket use on a right click. An empty bucket takes the first water or lava block along
 * the camera ray and turns it to air. A filled bucket pours into the cell next to the targeted
 * face. Each successful use consumes one item from the selected slot and gives back the other
 * bucket form, swings the held item, and plays a splash pitched lower for lava.
 */
using UnityEngine;

namespace RalnoLin
{
    // Seaux : ramasse une source d'eau/de lave visee, ou pose le liquide contenu dans la
    // case adjacente. Le seau revient a l'etat vide une fois le liquide pose.
    public static class Buckets
    {
        public static bool IsBucket(ItemId id)
        {
            return id == ItemId.Bucket || id == ItemId.WaterBucket || id == ItemId.LavaBucket;
        }

        // Premiere source eau/lave en visee directe (l'eau ne bloque pas le rayon).
        public static bool FindSource(VoxelWorld w, Vector3 eye, Vector3 fwd, float reach,
            out Vector3Int cell, out B liquid)
        {
            cell = default(Vector3Int); liquid = B.Air;
            // Starts from a cell that no sample will match, so the first sampled cell is always
            // examined.
            Vector3Int last = new Vector3Int(int.MinValue, 0, 0);
            // Samples every 0.05 units up to reach. Several samples in a row that land in the same
            // cell cause only one block lookup.
            for (float t = 0f; t <= reach; t += 0.05f)
            {
                Vector3 p = eye + fwd * t;
                Vector3Int cell0 = new Vector3Int(Mathf.FloorToInt(p.x), Mathf.FloorToInt(p.y), Mathf.FloorToInt(p.z));
                if (cell0 == last) continue;
                last = cell0;
                B b = w.GetBlock(cell0.x, cell0.y, cell0.z);
                if (b == B.Water || b == B.Lava) { cell = cell0; liquid = b; return true; }
                // Liquids are tested first, and any non-solid block lets the ray continue, so
                // water or lava behind a wall is never picked up.
                if (Blocks.IsSolid(b)) return false;
            }
            return false;
        }

        /// <summary>
        /// Always returns true, whether or not anything was taken or poured. hasHit, cell and
        /// normal matter only to the pouring branch.
        /// </summary>
        public static bool Use(PlayerController p, ItemStack held, bool hasHit,
            Vector3Int cell, Vector3Int normal)
        {
            if (!Input.GetMouseButtonDown(1)) return true;   // seul le clic droit agit
            Game g = Game.I; VoxelWorld w = p.world;

            if (held.id == ItemId.Bucket)
            {
                Vector3Int src; B liq;
                if (!FindSource(w, p.cam.position, p.cam.forward, 5.5f, out src, out liq)) return true;
                w.SetBlock(src.x, src.y, src.z, B.Air);
                ItemId fill = liq == B.Lava ? ItemId.LavaBucket : ItemId.WaterBucket;
                p.inv.Consume(p.slot, 1);
                // When Add returns a positive count, the filled bucket is spawned as a drop 0.6
                // units in front of the camera.
                if (p.inv.Add(fill, 1, -1) > 0)
                    g.drops.Spawn(ItemStack.Make(fill, 1, -1), p.cam.position + p.cam.forward * 0.6f, p.cam.forward * 3f, 0.5f);
                g.held.Swing(1);
                g.audio.Play("splash", new Vector3(src.x + 0.5f, src.y + 0.5f, src.z + 0.5f), 0.7f, liq == B.Lava ? 0.7f : 1.1f);
                return true;
            }

            if (!hasHit) return true;
            // Pours into the neighbour across the hit face, not into the hit block itself.
            Vector3Int tgt = cell + normal;
            B here = w.GetBlock(tgt.x, tgt.y, tgt.z);
            // Only air, plants, flow blocks, water or lava may be replaced. A solid neighbour
            // makes the call do nothing.
            if (here != B.Air && !Blocks.IsPlant(here) && !Blocks.IsFlow(here) && here != B.Water && here != B.Lava) return true;
            // Any held id other than LavaBucket pours water.
            B put = held.id == ItemId.LavaBucket ? B.Lava : B.Water;
            if (here == put) return true;   // deja plein du meme liquide : on ne gaspille pas le seau
            // A different liquid is overwritten, so water poured onto lava replaces it.
            w.SetBlock(tgt.x, tgt.y, tgt.z, put);
            p.inv.Consume(p.slot, 1);
            if (p.inv.Add(ItemId.Bucket, 1, -1) > 0)
                g.drops.Spawn(ItemStack.Make(ItemId.Bucket, 1, -1), p.cam.position + p.cam.forward * 0.6f, p.cam.forward * 3f, 0.5f);
            g.held.Swing(1);
            g.audio.Play("splash", new Vector3(tgt.x + 0.5f, tgt.y + 0.5f, tgt.z + 0.5f), 0.7f, put == B.Lava ? 0.7f : 1.1f);
            return true;
        }
    }
}
