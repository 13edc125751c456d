/*
 * Tracks dropped items as floating, spinning meshes: it spawns them, applies gravity and block
 * collision each frame, pulls them toward a live player who has room, and adds them to the
 * inventory. On a network client, spawning and close-range pickup become requests to the host. The
 * host gives each drop an increasing id and broadcasts spawns and removals, and SpawnNet,
 * RemoveNet and TryTakeNet apply those per-id operations. Every removal path destroys the drop's
 * GameObject and takes it out of the shared list.
 */
using System.Collections.Generic;
using UnityEngine;

namespace RalnoLin
{
    public class Drops : MonoBehaviour
    {
        /// <summary>
        /// netId stays 0 for drops that are not networked, so netId &gt; 0 marks a shared drop
        /// everywhere below; pickSent and pickT space out a client's repeated pickup requests.
        /// </summary>
        class Drop
        {
            public ItemStack st;
            public Vector3 pos, vel;
            public float age, delay;
            public Transform t;
            public bool grounded;
            public int netId; public bool pickSent; public float pickT;
        }
        readonly List<Drop> list = new List<Drop>();
        public VoxelWorld world;
        public PlayerController player;
        Material mat;
        int nextId;

        void Awake() { }

        /// <summary>
        /// Built on the first Make and then shared by every drop renderer; Update retargets its
        /// texture whenever the world atlas changes.
        /// </summary>
        Material Mat()
        {
            if (mat == null) { mat = Mats.Make("Shaders/AetherionVoxel", world.Atlas); mat.SetFloat("_Cull", 0f); mat.SetFloat("_Cutoff", 0.5f); }
            return mat;
        }

        public void Spawn(ItemStack st, Vector3 pos, Vector3 vel, float delay = 0.5f)
        {
            if (st.Empty) return;
            // Clients never create the drop themselves; only the request goes out.
            if (NetManager.IsClient) { NetManager.I.SendDropReq(st, pos, vel); return; }
            Drop d = Make(st, pos, vel, delay);
            // Ids start at 1 and only grow, so a host drop never gets netId 0.
            if (NetManager.IsHost) { d.netId = ++nextId; NetManager.I.BroadcastDrop(d.netId, st, pos, vel); }
        }
        public void SpawnNet(int id, ItemStack st, Vector3 pos, Vector3 vel)
        {
            // A spawn message for an id that is already in the list is ignored.
            foreach (var d in list) if (d.netId == id) return;
            Drop d2 = Make(st, pos, vel, 0.5f); d2.netId = id;
        }
        public void RemoveNet(int id)
        {
            // The loop walks backward so that RemoveAt does not skip the next entry, and it
            // removes every entry with that id.
            for (int i = list.Count - 1; i >= 0; i--)
                if (list[i].netId == id) { if (list[i].t != null) Destroy(list[i].t.gameObject); list.RemoveAt(i); }
        }
        /// <summary>
        /// Succeeds only when the drop is within reach of near, compared squared: reach 2 allows a
        /// squared distance up to 4. On success it removes the drop, outputs its stack and
        /// broadcasts the removal. An unknown id or a drop out of reach returns false with st left
        /// at default.
        /// </summary>
        public bool TryTakeNet(int id, Vector3 near, float reach, out ItemStack st)
        {
            st = default;
            for (int i = 0; i < list.Count; i++)
            {
                var d = list[i];
                if (d.netId != id) continue;
                if ((d.pos - near).sqrMagnitude > reach * reach) return false;
                st = d.st; if (d.t != null) Destroy(d.t.gameObject); list.RemoveAt(i);
                NetManager.I.BroadcastDropGone(id);
                return true;
            }
            return false;
        }
        public void ForEachNet(System.Action<int, ItemStack, Vector3> f)
        {
            foreach (var d in list) if (d.netId > 0) f(d.netId, d.st, d.pos);
        }

        /// <summary>
        /// Full blocks (isBlock and not flat) become a 0.30 textured cube, and other items become a
        /// thin mesh extruded from their atlas tile. Age starts at a random 0–3 s so drops bob and
        /// spin out of phase, which also lets a drop expire up to 3 s before the 300 s limit.
        /// </summary>
        Drop Make(ItemStack st, Vector3 pos, Vector3 vel, float delay)
        {
            var info = Items.Info(st.id);
            GameObject go = new GameObject("Drop " + info.name);
            go.transform.SetParent(transform, false);

            var mb = new ModelBuilder();
            if (info.isBlock && !info.flat)
                mb.TexBox(Vector3.zero, Vector3.one * 0.30f, Blocks.Tile(info.block, 0), Blocks.Tile(info.block, 1), Blocks.Tile(info.block, 2));
            var mf = go.AddComponent<MeshFilter>();
            if (info.isBlock && !info.flat) mf.sharedMesh = mb.ToMesh("drop");
            else mf.sharedMesh = ModelBuilder.ExtrudedMesh(world.Atlas, info.tile, 0.42f, 0.05f);
            var r = go.AddComponent<MeshRenderer>();
            r.sharedMaterial = Mat();
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            r.receiveShadows = false;

            Drop d = new Drop {st = st, pos = pos, vel = vel, delay = delay, t = go.transform, age = Random.value * 3f};
            list.Add(d);
            return d;
        }

        /// <summary>
        /// Takes every drop within r of c, whatever its delay, and announces each networked one as
        /// gone.
        /// </summary>
        public void CollectNear(Vector3 c, float r, List<ItemStack> into)
        {
            for (int i = list.Count - 1; i >= 0; i--)
            {
                var d = list[i];
                if ((d.pos - c).sqrMagnitude > r * r) continue;
                into.Add(d.st);
                if (d.netId > 0) NetManager.I.BroadcastDropGone(d.netId);
                if (d.t != null) Destroy(d.t.gameObject);
                list.RemoveAt(i);
            }
        }

        public void Clear()
        {
            foreach (var d in list) if (d.t != null) Destroy(d.t.gameObject);
            list.Clear();
        }

        void Update()
        {
            // keep the material bound to the current atlas
            if (mat != null && mat.mainTexture != world.Atlas) mat.mainTexture = world.Atlas;
            // The atlas rebinding above still runs while the simulation is paused or not yet
            // started.
            if (player == null || Game.I.SimPaused || !Game.I.Started) return;
            // A long frame advances timers and physics by at most 0.05 s.
            float dt = Mathf.Min(Time.deltaTime, 0.05f);
            Vector3 pc = player.pos + Vector3.up * 0.9f;
            for (int i = list.Count - 1; i >= 0; i--)
            {
                var d = list[i];
                d.age += dt;
                d.delay -= dt;
                // A drop expires after 300 s of age or once it falls below y = -20.
                bool dead = d.age > 300f || d.pos.y < -20f;
                float dist = Vector3.Distance(d.pos + Vector3.up * 0.2f, pc);
                // The magnet pulls the drop at 6 units/s once its spawn delay runs out. It needs a
                // live player within 2.6 of the drop's raised point and room found by CanPick, and
                // it never acts in server mode.
                if (!dead && d.delay <= 0f && !player.dead && !Game.ServerMode && dist < 2.6f && CanPick(d.st))
                {
                    Vector3 dir = (pc - d.pos).normalized;
                    d.pos += dir * (6f * dt);
                    d.vel = Vector3.zero;
                    // A networked client asks the host instead of adding the item. The first frame
                    // within 0.7 sends a request and sets pickT to 1, and the request repeats each
                    // time pickT counts down to 0 while the drop remains.
                    if (dist < 0.7f && NetManager.IsClient && d.netId > 0)
                    { // ask the host
                        d.pickT -= dt;
                        if (!d.pickSent || d.pickT <= 0f) { d.pickSent = true; d.pickT = 1f; NetManager.I.SendPickup(d.netId); }
                    }
                    else if (dist < 0.7f)
                    {
                        // Add returns the amount that did not fit. For a stack of 10 with room for
                        // 6, left is 4, the sound plays and the drop stays with 4.
                        int left = player.inv.Add(d.st.id, d.st.count, d.st.dur);
                        if (left < d.st.count) Game.I.audio.Play2D("pickup", 0.5f, 1f + Random.value * 0.2f);
                        if (left <= 0) dead = true;
                        else d.st.count = left;
                    }
                }
                else
                { // gravity
                    // Gravity is 24 units/s² with a fall speed limit of 30, and horizontal drag is
                    // 10/s on the ground versus 1/s in the air.
                    d.vel.y = Mathf.Max(d.vel.y - 24f * dt, -30f);
                    d.vel.x = Mathf.MoveTowards(d.vel.x, 0, (d.grounded ? 10f : 1f) * dt);
                    d.vel.z = Mathf.MoveTowards(d.vel.z, 0, (d.grounded ? 10f : 1f) * dt);
                    // The three axes move one at a time with vertical last. A blocked downward
                    // move sets grounded, and a blocked upward move only stops the rise.
                    Phys.MoveAxis(world, ref d.pos, Vector3.right, d.vel.x * dt, 0.12f, 0.25f);
                    Phys.MoveAxis(world, ref d.pos, Vector3.forward, d.vel.z * dt, 0.12f, 0.25f);
                    if (Phys.MoveAxis(world, ref d.pos, Vector3.up, d.vel.y * dt, 0.12f, 0.25f))
                    {
                        if (d.vel.y < 0) d.grounded = true;
                        d.vel.y = 0;
                    }
                    else d.grounded = false;
                    // A drop still overlapping a block rises 0.3 per frame until it is free.
                    if (Phys.Collides(world, d.pos, 0.12f, 0.25f)) d.pos.y += 0.3f;
                }
                if (dead)
                {
                    // Only the host announces an expiry or pickup here; other peers just remove
                    // their local copy.
                    if (d.netId > 0 && NetManager.IsHost) NetManager.I.BroadcastDropGone(d.netId);
                    Destroy(d.t.gameObject); list.RemoveAt(i);
                }
                else
                {
                    // The mesh bobs ±0.05 around 0.22 above the simulated position and turns 90°
                    // per second.
                    d.t.position = d.pos + new Vector3(0, 0.22f + Mathf.Sin(d.age * 3f) * 0.05f, 0);
                    d.t.rotation = Quaternion.Euler(0, d.age * 90f, 0);
                }
            }
        }

        /// <summary>
        /// Room exists if any of the first 36 slots is empty, or, for items with maxStack above 1,
        /// holds a partial stack with the same id.
        /// </summary>
        bool CanPick(ItemStack st)
        {
            var info = Items.Info(st.id);
            Inventory inv = player.inv;
            for (int i = 0; i < 36; i++)
                if (inv.slots[i].Empty || (info.maxStack > 1 && inv.slots[i].id == st.id && inv.slots[i].count < info.maxStack))
                    return true;
            return false;
        }
    }
}
