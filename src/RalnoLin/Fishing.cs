using UnityEngine;

namespace RalnoLin
{
    // Canne à pêche (wiki « Pêche ») : clic droit vers l'eau lance la ligne ; le flotteur plonge
    // au bout d'un moment (« Ça mord ! ») et l'on a une seconde et demie pour ramener la prise
    // d'un second clic droit. Trop tôt ou trop tard, la ligne revient vide.
    public static class Fishing
    {
        const float Reach = 16f, Window = 1.5f;
        /// <summary>
        /// Static state, so there is only one line out for the whole game at a time.
        /// </summary>
        static bool cast, biting;
        static float biteAt;
        static Vector3 bob;
        static GameObject bobber;
        static Mesh mesh;
        static Material mat;

        public static void Reset()
        {
            cast = biting = false;
            if (bobber != null) Object.Destroy(bobber);
            bobber = null;
        }

        // Lance ou ramène la ligne ; la canne en main ne fait rien d'autre.
        public static bool Use(PlayerController p)
        {
            if (!Input.GetMouseButtonDown(1)) return true;
            Game g = Game.I;
            // A second click while the line is out always reels in, whether or not a fish is
            // biting.
            if (cast) { Reel(p, g); return true; }
            if (!FindWater(p.world, p.cam.position, p.cam.forward, out bob)) return true;
            cast = true; biting = false;
            biteAt = Time.time + Random.Range(4f, 14f);
            g.held.Swing(1);
            g.audio.Play("splash", bob, 0.4f, 1.4f);
            bobber = new GameObject("Flotteur");
            // The mesh and material are made once and shared; Reset destroys only the bobber
            // object.
            if (mesh == null)
            {
                mesh = new ModelBuilder().Box(Vector3.zero, Vector3.one * 0.15f, new Color(0.9f, 0.15f, 0.1f)).ToMesh("flotteur");
                mat = Mats.Make("Shaders/AetherionVoxel", Texture2D.whiteTexture);
            }
            bobber.AddComponent<MeshFilter>().sharedMesh = mesh;
            bobber.AddComponent<MeshRenderer>().sharedMaterial = mat;
            bobber.transform.position = bob;
            return true;
        }

        // Première surface d'eau visée, avant tout bloc plein.
        static bool FindWater(VoxelWorld w, Vector3 eye, Vector3 fwd, out Vector3 at)
        {
            // Samples the ray every 0.1 block, up to 16 blocks.
            for (float t = 0f; t <= Reach; t += 0.1f)
            {
                Vector3 p = eye + fwd * t;
                int x = Mathf.FloorToInt(p.x), y = Mathf.FloorToInt(p.y), z = Mathf.FloorToInt(p.z);
                B b = w.GetBlock(x, y, z);
                if (Blocks.IsWater(b))
                {
                    while (Blocks.IsWater(w.GetBlock(x, y + 1, z))) y++;
                    at = new Vector3(p.x, y + 0.9f, p.z);
                    return true;
                }
                if (Blocks.IsSolid(b)) break;
            }
            at = Vector3.zero;
            return false;
        }

        static void Reel(PlayerController p, Game g)
        {
            if (biting && Time.time <= biteAt + Window)
            {
                float r = Random.value;
                // 80 % fish, 10 % stick, 7 % leather, 3 % gold ingot.
                ItemId id = r < 0.8f ? ItemId.RawFish : r < 0.9f ? ItemId.Stick : r < 0.97f ? ItemId.Leather : ItemId.GoldIngot;
                if (p.inv.Add(id, 1, -1) > 0)
                    g.drops.Spawn(ItemStack.Make(id, 1), p.pos + Vector3.up, Vector3.up, 0.5f);
                // Wear is applied only on a catch; a miss costs nothing.
                p.UseDurability(1);
                if (id == ItemId.RawFish) g.Ach.Unlock("fish");
                g.audio.Play2D("pickup", 0.6f, 1f);
            }
            g.held.Swing(1);
            g.audio.Play("splash", bob, 0.3f, 1.6f);
            Reset();
        }

        // Chaque image : le poisson mord puis repart ; la ligne se casse si l'on s'éloigne,
        // si l'eau disparaît ou si l'on range la canne.
        public static void Tick(PlayerController p)
        {
            if (!cast) return;
            Game g = Game.I;
            ItemStack held = p.inv.slots[p.slot];
            // Compares squared distance against 24 squared, which avoids a square root.
            if (p.dead || held.id != ItemId.FishingRod || (p.pos - bob).sqrMagnitude > 24f * 24f
                || !Blocks.IsWater(p.world.GetBlock(Mathf.FloorToInt(bob.x), Mathf.FloorToInt(bob.y), Mathf.FloorToInt(bob.z))))
            { Reset(); return; }
            if (!biting && Time.time >= biteAt)
            {
                biting = true;
                g.Say("Pêche", "Ça mord !");
                g.audio.Play("splash", bob, 0.6f, 1.2f);
            }
            else if (biting && Time.time > biteAt + Window)
            {
                // A missed bite schedules a new one 4 to 14 s later.
                biting = false;
                biteAt = Time.time + Random.Range(4f, 14f);
            }
            if (bobber != null)
                bobber.transform.position = bob + Vector3.up * (biting ? -0.25f : 0.04f * Mathf.Sin(Time.time * 3f));
        }
    }
}
