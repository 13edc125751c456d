/*
 * Simulates arrows as plain data in a list, each paired with a GameObject that only mirrors its
 * position and heading. Update clamps the frame time and calls Step, which ages every arrow, moves
 * the free ones through Fly, and removes those that expire or fall below the world. Fly adds
 * gravity and casts the frame's step against both blocks and mob boxes, and the nearer hit
 * decides: a creature ends the arrow, a block pins it.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

[assembly: InternalsVisibleTo("RalnoLin.Tests")]

namespace RalnoLin
{
    // Les flèches : elles volent en retombant, blessent la première créature qu'elles
    // rencontrent (jamais un villageois, un citoyen ni un loup apprivoisé) et se plantent
    // dans les blocs. Celle d'un autre joueur n'est que vue : l'hôte apprend ses coups par HurtMob.
    public class Projectiles : MonoBehaviour
    {
        public VoxelWorld world;
        public MobManager mobs;
        readonly List<Arrow> list = new List<Arrow>();

        public void Shoot(Vector3 from, Vector3 dir, float speed, float damage, bool remote)
        {
            GameObject go = new GameObject("Flèche");
            go.transform.SetParent(transform, false);
            go.transform.position = from;
            list.Add(new Arrow { pos = from, vel = dir.normalized * speed, damage = damage, life = 12f, visual = remote, go = go });
        }

        public void Clear()
        {
            foreach (Arrow a in list) Destroy(a.go);
            list.Clear();
        }

        void Update()
        {
            Game g = Game.I;
            if (g == null || world == null || g.SimPaused) return;
            // A 0.2 s hitch advances the arrows by only 0.05 s.
            Step(g, Mathf.Min(Time.deltaTime, 0.05f));
        }

        internal void Step(Game g, float dt)
        {
            // Walks backward so that RemoveAt does not skip the arrow after a removed one.
            for (int i = list.Count - 1; i >= 0; i--)
            {
                Arrow a = list[i];
                a.life -= dt;
                if (!a.stuck) Fly(g, a, dt);
                // Pinned arrows keep ageing, so they vanish once the 30 s set in Fly run out.
                if (a.life <= 0f || a.pos.y < -30f) { Destroy(a.go); list.RemoveAt(i); continue; }
                a.go.transform.position = a.pos;
                // Pitch comes from vertical speed against horizontal speed, and yaw from the x/z
                // direction: velocity (0, -1, 1) gives 45° nose down, facing +Z. Pinned arrows
                // keep their last rotation because their velocity is zero.
                if (!a.stuck)
                    a.go.transform.rotation = Quaternion.Euler(-Mathf.Atan2(a.vel.y, new Vector2(a.vel.x, a.vel.z).magnitude) * Mathf.Rad2Deg,
                                                               Mathf.Atan2(a.vel.x, a.vel.z) * Mathf.Rad2Deg, 0f);
            }
        }

        void Fly(Game g, Arrow a, float dt)
        {
            a.vel.y -= 20f * dt;
            Vector3 step = a.vel * dt;
            float len = step.magnitude;
            if (len < 1e-5f) return;
            Vector3 d = step * (1f / len);
            Vector3Int cell, normal;
            // Distance along the ray to the block hit, or MaxValue when no block lies within this
            // step.
            float wall = world.Raycast(a.pos, d, len, out cell, out normal) ? world.LastHitT : float.MaxValue;
            Mob m;
            float t;
            // The mob search stops at the block, so a creature behind a wall is not hit.
            if (HitMob(a.pos, d, Mathf.Min(len, wall), out m, out t))
            {
                if (!a.visual) mobs.Hurt(m, a.damage, d, 0.6f);
                g.audio.Play("hit", a.pos + d * t, 0.6f, 1.2f);
                // Zero life makes Step remove the arrow in this same pass.
                a.life = 0f;
                return;
            }
            if (wall <= len)
            {
                a.pos += d * wall;
                a.stuck = true;                                 // plantée
                a.vel = Vector3.zero;
                a.life = 30f;
                g.audio.Play("hit", a.pos, 0.35f, 1.6f);
                return;
            }
            a.pos += step;
        }

        bool HitMob(Vector3 o, Vector3 d, float max, out Mob hit, out float t)
        {
            hit = null;
            t = max;
            foreach (Mob m in mobs.mobs)
            {
                if (m.dead || m.kind == MobKind.Player || m.kind == MobKind.Villager || m.citizen != null ||
                    m.kind == MobKind.Wolf && m.tame || m.rider != null) continue;
                float dist;
                // The box spans halfW around the feet and height upward, and dist <= t keeps the
                // nearest creature along the ray.
                if (Phys.RayBox(o, d, m.pos - new Vector3(m.halfW, 0f, m.halfW), m.pos + new Vector3(m.halfW, m.height, m.halfW), out dist) && dist <= t)
                { t = dist; hit = m; }
            }
            return hit != null;
        }
    }
}
