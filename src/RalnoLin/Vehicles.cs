/*
 * Keeps every placed boat and minecart in one list and moves them as simple boxes against the
 * voxel world. Update steps each unridden vehicle in a loaded chunk and copies its position and
 * yaw to its empty GameObject. A ridden vehicle is driven instead by Ride, which takes the rider's
 * wish direction. Boats go through Sail, Afloat and Fall. Carts go through Roll and Advance, which
 * read the rail shapes from Blocks.RailSides. The static rail helpers choose a shape for a newly
 * placed rail and reshape its neighbours, and SaveTo and LoadFrom keep the list in vehicles.json.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace RalnoLin
{
    // Un bateau ou un wagonnet posé dans le monde.
    public class Vehicle
    {
        public VehicleKind kind;
        /// <summary>
        /// pos is the bottom centre of the vehicle's box, which rises Tall(v) above it. vel is the
        /// velocity handed to the rider.
        /// </summary>
        public Vector3 pos, vel;
        /// <summary>
        /// yaw is in degrees about the vertical axis. speed is used only by carts, as the scalar
        /// speed along dirX/dirZ.
        /// </summary>
        public float yaw, speed;
        public int dirX, dirZ;                  // wagonnet : sens de marche sur la voie
        public PlayerController rider;
        public Transform t;
        /// <summary>
        /// The starting x of int.MinValue matches no real cell, so the first cell centre a cart
        /// reaches always picks an exit.
        /// </summary>
        internal Vector3Int at = new Vector3Int(int.MinValue, 0, 0);   // case où la sortie a été choisie
    }

    // Bateaux (flottent et naviguent, sans quitter l'eau) et wagonnets (roulent sur les rails,
    // prennent les virages, s'arrêtent au bout de la voie).
    public class Vehicles : MonoBehaviour
    {
        public VoxelWorld world;
        public PlayerController player;
        readonly List<Vehicle> list = new List<Vehicle>();

        public Vehicle Spawn(VehicleKind k, Vector3 pos, float yaw)
        {
            // A cart's starting direction of travel is the side the placement yaw faces.
            int side = Blocks.SideFromYaw(yaw);
            Vehicle v = new Vehicle { kind = k, pos = pos, yaw = yaw, dirX = Blocks.SideDx[side], dirZ = Blocks.SideDz[side] };
            GameObject go = new GameObject(k == VehicleKind.Boat ? "Bateau" : "Wagonnet");
            go.transform.SetParent(transform, false);
            v.t = go.transform;
            list.Add(v);
            return v;
        }

        public void Clear()
        {
            // Destroying the objects and emptying the list also unseats the single player this
            // component knows about.
            foreach (Vehicle v in list) Destroy(v.t.gameObject);
            list.Clear();
            if (player != null) player.riding = null;
        }

        /// <summary>
        /// The half-width and height define the collision and pick box. The seat height is where
        /// the rider is placed.
        /// </summary>
        static float HalfW(Vehicle v) { return v.kind == VehicleKind.Boat ? 0.7f : 0.5f; }
        static float Tall(Vehicle v) { return v.kind == VehicleKind.Boat ? 0.6f : 0.8f; }
        static Vector3 Seat(Vehicle v) { return v.pos + Vector3.up * (v.kind == VehicleKind.Boat ? 0.15f : 0.35f); }

        public bool Raycast(Vector3 o, Vector3 dir, float max, out Vehicle hit, out float t)
        {
            hit = null;
            t = max;
            foreach (Vehicle v in list)
            {
                float d, h = HalfW(v);
                // The box spans pos minus h up to pos plus h and Tall(v). Since d <= t keeps the
                // nearest hit, t stays at max when nothing is hit.
                if (Phys.RayBox(o, dir, v.pos - new Vector3(h, 0f, h), v.pos + new Vector3(h, Tall(v), h), out d) && d <= t)
                { t = d; hit = v; }
            }
            return hit != null;
        }

        public void Mount(PlayerController p, Vehicle v)
        {
            // Mounting is refused when the vehicle already has a rider or the player is already on
            // a vehicle or a mob.
            if (v.rider != null || p.riding != null || p.ridingMob != null) return;
            v.rider = p;
            p.riding = v;
            p.vel = Vector3.zero;
            p.pos = Seat(v);
        }

        public void Dismount(PlayerController p)
        {
            Vehicle v = p.riding;
            p.riding = null;
            p.vel = Vector3.zero;
            if (v == null) return;
            v.rider = null;
            // The offset is perpendicular to the heading, HalfW plus 0.6 to the side. For a boat
            // at yaw 0 that is 1.3 along +x.
            Vector3 side = Quaternion.Euler(0f, v.yaw, 0f) * Vector3.right * (HalfW(v) + 0.6f);
            // The right side, then the left side, then just above the seat are tried in turn, and
            // the first spot where the player's box does not collide is used.
            foreach (Vector3 c in new[] { v.pos + side, v.pos - side, Seat(v) + Vector3.up })
                if (!Phys.Collides(world, c, PlayerController.HalfW, PlayerController.Height)) { p.pos = c; return; }
            // When every candidate collides, the player is still placed above the seat.
            p.pos = Seat(v) + Vector3.up;
        }

        // Clic gauche : on le ramasse (rendu à l'inventaire en survie).
        public void Pick(Vehicle v, PlayerController p)
        {
            // If Remove fails, the vehicle was already picked or cleared, so returning here
            // prevents a second drop.
            if (!list.Remove(v)) return;
            if (v.rider != null) Dismount(v.rider);
            Destroy(v.t.gameObject);
            Game g = Game.I;
            if (g.survival)
            {
                ItemId id = v.kind == VehicleKind.Boat ? ItemId.Boat : ItemId.Minecart;
                // A positive result from Add makes the item drop into the world at the vehicle,
                // tossed upward, instead of going into the inventory.
                if (p.inv.Add(id, 1) > 0) g.drops.Spawn(ItemStack.Make(id), v.pos + Vector3.up * 0.5f, Vector3.up * 2f, 0.5f);
            }
            g.audio.Play2D("pickup", 0.6f, 1f);
        }

        // Le joueur conduit : le bateau va où il marche, le wagonnet avance ou freine.
        public void Ride(PlayerController p, float dt)
        {
            Vehicle v = p.riding;
            // If the vehicle has left the list, picked or cleared, the stale link is dropped.
            if (v == null || !list.Contains(v)) { p.riding = null; return; }
            Vector3 wish = p.wish;
            wish.y = 0f;
            if (v.kind == VehicleKind.Boat) Sail(v, wish, dt);
            else Roll(v, Vector3.Dot(wish, new Vector3(v.dirX, 0f, v.dirZ)), dt);
            // The rider is pinned to the seat and takes on the vehicle's velocity, so the player's
            // own physics does not fight the ride.
            p.pos = Seat(v);
            p.vel = v.vel;
        }

        void Update()
        {
            Game g = Game.I;
            if (g == null || world == null || g.SimPaused || !g.Started) return;
            // Capping dt at 0.05 s means a long frame moves a vehicle no further than a 20 fps
            // frame would.
            float dt = Mathf.Min(Time.deltaTime, 0.05f);
            foreach (Vehicle v in list)
            {
                // A shift of 4 sets chunks 16 blocks wide, and flooring first keeps negative
                // positions right: x = -1 gives chunk -1. A vehicle in an unloaded chunk freezes
                // in place.
                if (world.GetChunk(Mathf.FloorToInt(v.pos.x) >> 4, Mathf.FloorToInt(v.pos.z) >> 4) == null) continue;
                // Ridden vehicles are moved by Ride, but their transforms are still synced below.
                if (v.rider == null)
                {
                    if (v.kind == VehicleKind.Boat) Sail(v, Vector3.zero, dt);
                    else Roll(v, 0f, dt);
                }
                v.t.position = v.pos;
                v.t.rotation = Quaternion.Euler(0f, v.yaw, 0f);
            }
        }

        // --- Bateau : flotte à la surface, avance dans la direction voulue, ne quitte pas l'eau.
        void Sail(Vehicle v, Vector3 wish, float dt)
        {
            float surface;
            // Away from water the boat does not sail but falls and slides to a stop.
            if (!Afloat(v.pos.x, v.pos.z, v.pos.y, out surface)) { Fall(v, dt); return; }
            // Normalizing only above length 1 caps diagonal input without boosting weak input.
            if (wish.sqrMagnitude > 1f) wish.Normalize();
            // Horizontal speed approaches up to 6 units/s at 5 units/s², so reaching full speed
            // from rest takes 1.2 s.
            v.vel.x = Mathf.MoveTowards(v.vel.x, wish.x * 6f, 5f * dt);
            v.vel.z = Mathf.MoveTowards(v.vel.z, wish.z * 6f, 5f * dt);
            v.vel.y = 0f;
            // Heading follows the wish only when it is clear. With no input the boat keeps its
            // last yaw.
            if (wish.sqrMagnitude > 0.01f) v.yaw = Mathf.Atan2(wish.x, wish.z) * Mathf.Rad2Deg;
            // The hull eases toward the water surface at 2 units/s rather than snapping to it.
            v.pos.y = Mathf.MoveTowards(v.pos.y, surface, 2f * dt);
            float h = HalfW(v), s;
            Vector3 before = v.pos;
            // Each axis moves separately. The move is undone and that velocity zeroed if it hits a
            // block or if the leading edge, HalfW ahead, no longer has water under it, which keeps
            // the boat from sliding onto land.
            if (Phys.MoveAxis(world, ref v.pos, Vector3.right, v.vel.x * dt, h, Tall(v)) ||
                !Afloat(v.pos.x + (v.vel.x < 0f ? -h : h), v.pos.z, v.pos.y, out s)) { v.pos.x = before.x; v.vel.x = 0f; }
            if (Phys.MoveAxis(world, ref v.pos, Vector3.forward, v.vel.z * dt, h, Tall(v)) ||
                !Afloat(v.pos.x, v.pos.z + (v.vel.z < 0f ? -h : h), v.pos.y, out s)) { v.pos.z = before.z; v.vel.z = 0f; }
        }

        // L'eau sous (x, z) près de la hauteur y : la surface où tient la coque.
        bool Afloat(float x, float z, float y, out float surface)
        {
            // Three layers are scanned from one above the hull's layer down to one below. For
            // example, y = 62.9 checks 63, 62 and 61.
            int bx = Mathf.FloorToInt(x), bz = Mathf.FloorToInt(z), by = Mathf.FloorToInt(y);
            for (int yy = by + 1; yy >= by - 1; yy--)
                if (Blocks.IsWater(world.GetBlock(bx, yy, bz)) && !Blocks.IsWater(world.GetBlock(bx, yy + 1, bz)))
                { surface = yy + 0.88f; return true; }
            // When no water is found, the surface stays at the current height.
            surface = y;
            return false;
        }

        void Fall(Vehicle v, float dt)
        {
            // Horizontal drift dies at 8 units/s², gravity is 20 units/s², and falling is capped
            // at 30 units/s.
            v.vel.x = Mathf.MoveTowards(v.vel.x, 0f, 8f * dt);
            v.vel.z = Mathf.MoveTowards(v.vel.z, 0f, 8f * dt);
            v.vel.y = Mathf.Max(v.vel.y - 20f * dt, -30f);
            v.speed = 0f;
            Phys.MoveAxis(world, ref v.pos, Vector3.right, v.vel.x * dt, HalfW(v), Tall(v));
            Phys.MoveAxis(world, ref v.pos, Vector3.forward, v.vel.z * dt, HalfW(v), Tall(v));
            // A blocked vertical move means landing or hitting a ceiling, so vertical speed
            // resets.
            if (Phys.MoveAxis(world, ref v.pos, Vector3.up, v.vel.y * dt, HalfW(v), Tall(v))) v.vel.y = 0f;
        }

        // --- Wagonnet : avancer accélère, reculer freine puis repart dans l'autre sens.
        void Roll(Vehicle v, float push, float dt)
        {
            Vector3Int c = Cell(v.pos);
            // The cart only rolls while its cell holds a rail, and otherwise it falls like a
            // stranded boat.
            if (!Blocks.IsRail(world.GetBlock(c.x, c.y, c.z))) { Fall(v, dt); return; }
            // Pushing forward accelerates at 5 units/s² up to 8 units/s.
            if (push > 0.1f) v.speed = Mathf.Min(8f, v.speed + 5f * dt);
            else if (push < -0.1f)
            {
                // Pulling back brakes at 9 units/s². Once nearly stopped, the cart flips direction
                // and starts at 0.3, so a cart at speed 2 stops in about 0.22 s and then reverses.
                if (v.speed > 0.05f) v.speed = Mathf.Max(0f, v.speed - 9f * dt);
                else { v.dirX = -v.dirX; v.dirZ = -v.dirZ; v.speed = 0.3f; }
            }
            else v.speed = Mathf.Max(0f, v.speed - 0.6f * dt);
            // Advance can zero the speed at the end of the track, so vel and yaw are computed
            // after it.
            Advance(v, v.speed * dt);
            v.vel = new Vector3(v.dirX, 0f, v.dirZ) * v.speed;
            v.yaw = Mathf.Atan2(v.dirX, v.dirZ) * Mathf.Rad2Deg;
        }

        static Vector3Int Cell(Vector3 p) { return new Vector3Int(Mathf.FloorToInt(p.x), Mathf.FloorToInt(p.y), Mathf.FloorToInt(p.z)); }

        /// <summary>
        /// Side indices come from the direction: 0 is +z, 1 is +x, 2 is -z and 3 is -x. Adding 2
        /// and masking with 3 gives the opposite side.
        /// </summary>
        static int SideOf(int dx, int dz) { return dz > 0 ? 0 : dx > 0 ? 1 : dz < 0 ? 2 : 3; }

        static bool HasSide(B rail, int side)
        {
            int s = Blocks.RailShape(rail);
            // A rail shape has two ends, listed in RailSides[shape, 0] and [shape, 1].
            return Blocks.RailSides[s, 0] == side || Blocks.RailSides[s, 1] == side;
        }

        // La voie continue par ce côté : un rail voisin qui revient vers nous.
        static bool Leads(VoxelWorld w, Vector3Int c, int side)
        {
            B n = w.GetBlock(c.x + Blocks.SideDx[side], c.y, c.z + Blocks.SideDz[side]);
            // `side + 2 & 3` parses as (side + 2) & 3, the opposite side. The neighbour east (1)
            // must have an end facing west (3).
            return Blocks.IsRail(n) && HasSide(n, side + 2 & 3);
        }

        // Le long de la voie, de centre de case en centre de case : au centre, le rail choisit la sortie.
        void Advance(Vehicle v, float dist)
        {
            // The guard limits how far one call can go, so a large dist cannot loop for long.
            for (int guard = 0; guard < 16 && dist > 1e-4f; guard++)
            {
                Vector3Int c = Cell(v.pos);
                B b = world.GetBlock(c.x, c.y, c.z);
                if (!Blocks.IsRail(b)) return;
                Vector3 center = new Vector3(c.x + 0.5f, v.pos.y, c.z + 0.5f), dir = new Vector3(v.dirX, 0f, v.dirZ);
                // along is the cart's signed offset from the cell centre in its direction of
                // travel, negative before the centre and positive after it.
                float along = Vector3.Dot(v.pos - center, dir);
                if (along < -1e-3f)
                {
                    // Before the centre, the cart moves only up to the centre, so the exit is
                    // chosen there.
                    float s = Mathf.Min(dist, -along);
                    v.pos += dir * s;
                    dist -= s;
                    continue;
                }
                if (along < 1e-3f)
                {
                    // At the centre the cart is snapped onto it, so turns never carry sideways
                    // error.
                    v.pos.x = center.x;
                    v.pos.z = center.z;
                    if (c != v.at)
                    {
                        v.at = c;
                        int shape = Blocks.RailShape(b), entry = SideOf(-v.dirX, -v.dirZ), a = Blocks.RailSides[shape, 0], e = Blocks.RailSides[shape, 1];
                        // Entering through one end means leaving through the other. Otherwise the
                        // cart goes straight if the rail has that side, or else takes end a. For
                        // example, a cart moving -z enters from side 0, and if the rail's ends are
                        // 0 and 1 it leaves toward +x.
                        int exit = entry == a ? e : entry == e ? a : HasSide(b, SideOf(v.dirX, v.dirZ)) ? SideOf(v.dirX, v.dirZ) : a;
                        v.dirX = Blocks.SideDx[exit];
                        v.dirZ = Blocks.SideDz[exit];
                        dir = new Vector3(v.dirX, 0f, v.dirZ);
                    }
                    // If the next cell holds no rail facing back, the cart stops at the centre.
                    if (!Leads(world, c, SideOf(v.dirX, v.dirZ))) { v.speed = 0f; return; }   // bout de la voie
                    along = 0f;
                }
                // The step goes just past the cell edge, so the next pass works in the neighbour
                // cell. From the centre it moves 0.501, and the next cell then sees along at about
                // -0.499.
                float step = Mathf.Min(dist, 0.5f - along + 0.001f);
                v.pos += dir * step;
                dist -= step;
            }
        }

        // --- Rails : forme choisie à la pose, d'après les rails voisins qui ont un bout libre.

        public static int AutoRailShape(VoxelWorld w, Vector3Int c, float yaw)
        {
            // j[s] records whether the neighbour on side s can join. Paired opposite sides win
            // first, giving shape 0 for sides 0 and 2 and shape 1 for sides 1 and 3.
            bool[] j = new bool[4];
            int n = 0;
            // The assignment inside the condition both fills j and counts the joins.
            for (int s = 0; s < 4; s++) if (j[s] = Joins(w, c, s)) n++;
            if (j[0] && j[2]) return 0;
            if (j[1] && j[3]) return 1;
            // With two joins that are not opposite, the corner shape among 2..5 whose two ends
            // match them is chosen.
            if (n >= 2)
                for (int k = 2; k < 6; k++)
                    if (j[Blocks.RailSides[k, 0]] && j[Blocks.RailSides[k, 1]]) return k;
            // With one join the rail runs straight along that axis, and with none it follows the
            // placement yaw.
            for (int s = 0; s < 4; s++) if (j[s]) return s % 2;
            return Blocks.SideFromYaw(yaw) % 2;
        }

        // Le rail voisin de ce côté revient déjà vers c, ou il lui reste un bout libre.
        static bool Joins(VoxelWorld w, Vector3Int c, int side)
        {
            Vector3Int n = new Vector3Int(c.x + Blocks.SideDx[side], c.y, c.z + Blocks.SideDz[side]);
            B b = w.GetBlock(n.x, n.y, n.z);
            if (!Blocks.IsRail(b)) return false;
            // A neighbour already facing c always joins.
            if (HasSide(b, side + 2 & 3)) return true;
            int shape = Blocks.RailShape(b), linked = 0;
            for (int i = 0; i < 2; i++) if (Leads(w, n, Blocks.RailSides[shape, i])) linked++;
            // Otherwise it joins only if at most one of its two ends leads to a connected rail,
            // which means it has a free end.
            return linked < 2;
        }

        // Après la pose d'un rail en c : les voisins qui ont un bout libre s'y raccordent.
        public static void RefreshNeighbourRails(VoxelWorld w, Vector3Int c)
        {
            B here = w.GetBlock(c.x, c.y, c.z);
            if (!Blocks.IsRail(here)) return;
            for (int s = 0; s < 4; s++)
            {
                // Only neighbours on sides the new rail actually opens toward are reconsidered.
                if (!HasSide(here, s)) continue;
                Vector3Int n = new Vector3Int(c.x + Blocks.SideDx[s], c.y, c.z + Blocks.SideDz[s]);
                B b = w.GetBlock(n.x, n.y, n.z);
                // Neighbours that are not rails, or already face c, are left alone.
                if (!Blocks.IsRail(b) || HasSide(b, s + 2 & 3)) continue;
                int shape = AutoRailShape(w, n, s * 90f);
                // A neighbour is rewritten only when its new shape differs from the old one and
                // really faces c, so a rail whose ends are both connected keeps its shape.
                if (shape != Blocks.RailShape(b) && HasSide(Blocks.Rail(shape), s + 2 & 3)) w.SetBlock(n.x, n.y, n.z, Blocks.Rail(shape));
            }
        }

        // ------------------------------------------------------------------ Sauvegarde

        [Serializable]
        class VehicleSave { public List<VehicleRec> list = new List<VehicleRec>(); }

        [Serializable]
        class VehicleRec { public int kind, dirX, dirZ; public float x, y, z, yaw; }

        public void SaveTo(string dir)
        {
            try
            {
                string path = Path.Combine(dir, "vehicles.json");
                // With no vehicles the old file is deleted, so vehicles removed in play do not
                // come back on load.
                if (list.Count == 0) { if (File.Exists(path)) File.Delete(path); return; }
                VehicleSave s = new VehicleSave();
                // Only kind, position, yaw and direction are stored. Speed, velocity and rider are
                // not, so carts reload at rest and unridden.
                foreach (Vehicle v in list)
                    s.list.Add(new VehicleRec { kind = (int)v.kind, dirX = v.dirX, dirZ = v.dirZ, x = v.pos.x, y = v.pos.y, z = v.pos.z, yaw = v.yaw });
                Directory.CreateDirectory(dir);
                File.WriteAllText(path, JsonUtility.ToJson(s));
            }
            catch (Exception e) { Debug.LogWarning("vehicles.json non sauvegardé : " + e.Message); }
        }

        public void LoadFrom(string dir)
        {
            // Clearing first makes a load replace the current vehicles. If reading fails partway,
            // the vehicles spawned before the error remain.
            Clear();
            try
            {
                string path = Path.Combine(dir, "vehicles.json");
                if (!File.Exists(path)) return;
                VehicleSave s = JsonUtility.FromJson<VehicleSave>(File.ReadAllText(path));
                if (s == null || s.list == null) return;
                foreach (VehicleRec r in s.list)
                {
                    // Spawn derives a direction from yaw, and the saved dirX/dirZ then override
                    // it, because a cart's direction of travel can differ from the one its yaw
                    // gives.
                    Vehicle v = Spawn((VehicleKind)r.kind, new Vector3(r.x, r.y, r.z), r.yaw);
                    v.dirX = r.dirX;
                    v.dirZ = r.dirZ;
                }
            }
            catch (Exception e) { Debug.LogWarning("vehicles.json illisible : " + e.Message); }
        }
    }
}
