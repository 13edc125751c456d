using System.Collections.Generic;
using UnityEngine;

namespace RalnoLin
{
    // Agriculture (wiki « Agriculture ») : la houe laboure, graines, carottes et pommes de
    // terre se plantent sur la terre labourée, les pousses sur l'herbe ou la terre. Une culture
    // passe ses 4 stades en 2 minutes à moins de 4 blocs d'eau (ou sous la pluie), en plus de
    // 5 minutes loin de l'eau ; une pousse devient un arbre en une minute et demie en moyenne.
    // Une terre labourée couverte d'un bloc plein, ou vide et sèche, redevient de la terre.
    public static class Farming
    {
        const float WetStage = 40f, DryStage = 110f, SaplingTime = 90f, DryOut = 60f;
        static readonly List<Vector3Int> cells = new List<Vector3Int>();
        static float acc;

        // Ce que rend une culture cassée : mûre, 1 blé + 1 à 3 graines ou 2 à 4 légumes ;
        // trop tôt, un seul plant.
        public static void CropDrops(B cr, List<ItemStack> into)
        {
            if (!Blocks.IsCrop(cr)) return;
            int type = Blocks.CropType(cr);
            ItemId seed = type == 0 ? ItemId.Seeds : type == 1 ? ItemId.Carrot : ItemId.Potato;
            if (!Blocks.IsRipe(cr)) { into.Add(ItemStack.Make(seed, 1)); return; }
            if (type == 0)
            {
                into.Add(ItemStack.Make(ItemId.Wheat, 1));
                into.Add(ItemStack.Make(ItemId.Seeds, Random.Range(1, 4)));
            }
            else into.Add(ItemStack.Make(seed, Random.Range(2, 5)));
        }

        // Un pas de pousse : la culture gagne un stade, la pousse devient un arbre si elle a la place.
        public static bool Grow(VoxelWorld w, Vector3Int c)
        {
            B b = w.GetBlock(c.x, c.y, c.z);
            if (b == B.Sapling) return Tree(w, c);
            if (!Blocks.IsCrop(b) || Blocks.IsRipe(b)) return false;
            w.SetBlock(c.x, c.y, c.z, Blocks.Crop(Blocks.CropType(b), Blocks.CropStage(b) + 1));
            return true;
        }

        // Eau à moins de 4 blocs de la terre (y = niveau de la terre), ou pluie à ciel ouvert.
        static bool Watered(VoxelWorld w, int x, int y, int z)
        {
            if (Weather.Raining && w.SkyOpen(x, y + 1, z)) return true;
            for (int dy = -1; dy <= 0; dy++)
                for (int dz = -4; dz <= 4; dz++)
                    for (int dx = -4; dx <= 4; dx++)
                        if (Blocks.IsWater(w.GetBlock(x + dx, y + dy, z + dz))) return true;
            return false;
        }

        // Chaque image (hôte ou partie seule) ; on tire au sort une fois par seconde.
        public static void Tick(VoxelWorld w, float dt)
        {
            acc += dt;
            if (acc < 1f) return;
            float step = acc; acc = 0f;
            cells.Clear(); cells.AddRange(w.Crops);
            foreach (Vector3Int c in cells)
            {
                B b = w.GetBlock(c.x, c.y, c.z);
                if (Blocks.IsCrop(b))
                {
                    if (!Blocks.IsRipe(b) && Random.value < step / (Watered(w, c.x, c.y - 1, c.z) ? WetStage : DryStage)) Grow(w, c);
                }
                else if (b == B.Sapling)
                {
                    if (Random.value < step / SaplingTime) Grow(w, c);
                }
                else if (b == B.Farmland)
                {
                    B above = w.GetBlock(c.x, c.y + 1, c.z);
                    if (Blocks.IsSolid(above) || (above == B.Air && Random.value < step / DryOut && !Watered(w, c.x, c.y, c.z)))
                        w.SetBlock(c.x, c.y, c.z, B.Dirt);
                }
            }
        }

        // Un arbre comme ceux des prairies : tronc de 4 ou 5, houppier de feuilles.
        static bool Tree(VoxelWorld w, Vector3Int c)
        {
            B under = w.GetBlock(c.x, c.y - 1, c.z);
            if (under != B.Grass && under != B.Dirt) return false;
            int th = 4 + (Random.value < 0.5f ? 0 : 1);
            for (int k = 1; k <= th + 1; k++) if (w.GetBlock(c.x, c.y + k, c.z) != B.Air) return false;
            if (!w.SkyOpen(c.x, c.y + 1, c.z)) return false;
            for (int k = 0; k < th; k++) w.SetBlock(c.x, c.y + k, c.z, B.Log);
            for (int k = th - 2; k <= th + 1; k++)
                for (int a = -2; a <= 2; a++)
                    for (int b = -2; b <= 2; b++)
                    {
                        int rr = k >= th ? 1 : 2;
                        if (Mathf.Abs(b) > rr || Mathf.Abs(a) > rr) continue;
                        if (Mathf.Abs(b) == rr && Mathf.Abs(a) == rr && k >= th - 1 && rr == 2) continue;
                        if (w.GetBlock(c.x + b, c.y + k, c.z + a) == B.Air) w.SetBlock(c.x + b, c.y + k, c.z + a, B.Leaves);
                    }
            return true;
        }

        // Clic droit avec l'objet en main ; false si rien ne s'applique (on peut alors manger).
        public static bool UseHeld(PlayerController p, ItemStack held, ItemInfo hi, bool hasHit, Vector3Int cell, Vector3Int normal)
        {
            if (Buckets.IsBucket(held.id)) return Buckets.Use(p, held, hasHit, cell, normal);
            if (held.id == ItemId.FishingRod) return Fishing.Use(p);
            if (held.id == ItemId.Boat || held.id == ItemId.Minecart)       // wiki « Transports » : le bateau sur l'eau visée, le wagonnet sur un rail
            {
                bool boat = held.id == ItemId.Boat;
                Vector3Int wc = cell; B liq;
                if (!Input.GetMouseButtonDown(1) || !(boat ? Buckets.FindSource(p.world, p.cam.position, p.cam.forward, 5.5f, out wc, out liq) && liq == B.Water
                                                           : hasHit && Blocks.IsRail(p.world.GetBlock(cell.x, cell.y, cell.z)))) return true;
                Game.I.vehicles.Spawn(boat ? VehicleKind.Boat : VehicleKind.Cart, new Vector3(wc.x + 0.5f, wc.y + (boat ? 0.88f : 0.13f), wc.z + 0.5f), p.yaw);
                p.inv.Consume(p.slot, 1);
                return true;
            }
            if (!hasHit) return false;
            VoxelWorld w = p.world;
            Game g = Game.I;
            B at = w.GetBlock(cell.x, cell.y, cell.z);
            Vector3Int up = cell + Vector3Int.up;
            var center = new Vector3(cell.x + 0.5f, cell.y + 1f, cell.z + 0.5f);
            if (hi.tool == ToolKind.Hoe)
            {
                if (normal != Vector3Int.up || (at != B.Grass && at != B.Dirt) || w.GetBlock(up.x, up.y, up.z) != B.Air) return false;
                w.SetBlock(cell.x, cell.y, cell.z, B.Farmland);
                p.UseDurability(1);
                g.held.Swing(1);
                g.audio.Play("dig_soft", center, 0.7f, 1f);
                g.Ach.Unlock("hoe");
                return true;
            }
            if (hi.plant == B.Air) return false;
            bool crop = Blocks.IsCrop(hi.plant);
            if (normal != Vector3Int.up || (crop ? at != B.Farmland : at != B.Grass && at != B.Dirt)
                || w.GetBlock(up.x, up.y, up.z) != B.Air) return false;
            w.SetBlock(up.x, up.y, up.z, hi.plant);
            p.inv.Consume(p.slot, 1);
            g.held.Swing(1);
            g.audio.Play("place_soft", center, 0.6f, 1f);
            return true;
        }
    }
}
