/*
 * Drives the first-person player each frame: Update reads mouse and keys into look angles and a
 * move intent, then advances the feet position in small sub-steps. Each sub-step collides axis by
 * axis against the voxel world. Survival vitals and the pick, use and place logic for blocks, mobs
 * and vehicles run next, and the camera is placed last. Step, Vitals and Interact share the public
 * fields pos, vel, wish, sprint, onGround, inWater and inLava. Step runs before Vitals and
 * Interact within a frame, so they see this frame's fluid and ground flags. Within this class,
 * health only drops through Damage, which sets the death state that Respawn clears.
 */
using UnityEngine;
using UnityEngine.Rendering;

namespace RalnoLin
{
    // Player controller: AABB vs voxels, ray pick for breaking/placing,
    // survival vitals. Player reach 5.5 blocks.
    public class PlayerController : MonoBehaviour
    {
        public VoxelWorld world;
        public Transform cam;
        /// <summary>
        /// Optional: only the FOV easing checks it for null, while cam drives position and
        /// rotation.
        /// </summary>
        public Camera camera_;

        public Vector3 pos;                 // feet position
        public Vector3 vel;
        public float yaw, pitch;
        public bool fly;
        public bool onGround;

        /// <summary>
        /// Starts true. Until it is cleared, Update skips movement, vitals and interaction, and
        /// Damage returns early.
        /// </summary>
        public bool frozen = true;
        /// <summary>
        /// When qaDrive is set, ReadInput replaces the keyboard intent and jump with qaWish and
        /// qaJump, and turns sprint off.
        /// </summary>
        public bool qaDrive, qaJump;
        public Vector3 qaWish;
        /// <summary>
        /// Kept in 0..8 by ReadInput's scroll wrap and number keys.
        /// </summary>
        public int slot;
        /// <summary>
        /// Interact sets this only when a mob is strictly nearer than the block hit and not beaten
        /// by a vehicle; otherwise it is null.
        /// </summary>
        public Mob targetMob;                                   // cible visee
        // Survie
        public readonly Inventory inv = new Inventory();
        /// <summary>
        /// Health and food are capped at 20 and air at 10 by the Min clamps used when regenerating,
        /// eating and breathing.
        /// </summary>
        public float health = MaxHealth, food = MaxFood, air = MaxAir;
        public const float MaxHealth = 20f, MaxFood = 20f, MaxAir = 10f;
        /// <summary>
        /// Step refreshes inWater and inLava from the cells at the feet. Update refreshes headUnder
        /// from the cell at eye height after physics, so Step and Vitals read last frame's
        /// headUnder.
        /// </summary>
        public bool inWater, inLava, headUnder;
        /// <summary>
        /// Lava damage timer. Vitals parks it at 0.5 outside lava, so the first tick in lava
        /// reaches the threshold and hurts at once.
        /// </summary>
        float lavaT;
        /// <summary>
        /// invuln counts down after each hit and gates Damage. sinceHurt delays regeneration.
        /// regenT, starveT and drownT accumulate toward their ticks. fallPeak is the highest y
        /// since the last landing.
        /// </summary>
        float invuln, sinceHurt, regenT, starveT, drownT, fallPeak;
        public bool dead;
        public float portalT;
        public float hurtFlash;
        /// <summary>
        /// Fraction 0..1 of breaking mineCell in survival; reaching 1 breaks the block.
        /// </summary>
        public float mineProgress;
        public bool targetingMob;

        /// <summary>
        /// Caps the block, mob and vehicle rays in Interact; an item's reach can shorten the mob
        /// ray but never extend it past this.
        /// </summary>
        public const float Reach = 5.5f;
        /// <summary>
        /// The box is 0.6 wide in x and z and 1.8 tall from the feet, with the eyes 1.62 above the
        /// feet.
        /// </summary>
        public const float HalfW = 0.3f, Height = 1.8f, Eye = 1.62f;

        LineRenderer outline;
        /// <summary>
        /// hitCell + hitNormal is the cell a placed block goes into.
        /// </summary>
        Vector3Int hitCell, hitNormal;        // hitNormal = face of the cell we looked at (prev cell)
        Vector3Int mineCell;
        public Vector3Int MineCell => mineCell;
        public Vector3Int HitCell => hitCell;
        public bool HasHit => hasHit;
        public float BowCharge => bowCharge;
        Vector3 hitPoint;
        /// <summary>
        /// landDip lowers the camera after a hard landing and eases back at 0.7 per second. camBob
        /// is the walking bob phase. lastVy keeps vertical speed from before collision zeroes it,
        /// so a landing can be judged.
        /// </summary>
        float landDip, camBob, lastVy;
        float swingCd, stepDist;
        bool wasGround, hasHit;

        /// <summary>
        /// Builds a child LineRenderer whose 16-point polyline traces the edges of a unit cube. The
        /// points are in local space, so moving the child to a cell's minimum corner outlines that
        /// cell.
        /// </summary>
        void Awake()
        {
            var go = new GameObject("Outline");
            go.transform.SetParent(transform, false);
            outline = go.AddComponent<LineRenderer>();
            outline.useWorldSpace = false;
            outline.material = Mats.Make("Shaders/AetherionLine");
            outline.widthMultiplier = 0.02f;
            outline.shadowCastingMode = ShadowCastingMode.Off;
            outline.receiveShadows = false;
            // e pushes the box slightly outside the cell, from -0.004 to 1.004, so the lines sit
            // just outside the block faces.
            float e = 0.004f, s = 1f + e;
            Vector3[] pts =
            {
                new Vector3(-e,-e,-e), new Vector3(s,-e,-e), new Vector3(s,-e,s), new Vector3(-e,-e,s), new Vector3(-e,-e,-e),
                new Vector3(-e,s,-e), new Vector3(s,s,-e), new Vector3(s,s,s), new Vector3(-e,s,s), new Vector3(-e,s,-e),
                new Vector3(-e,s,s), new Vector3(-e,-e,s), new Vector3(s,-e,s), new Vector3(s,s,s), new Vector3(s,s,-e), new Vector3(s,-e,-e)
            };
            outline.positionCount = pts.Length;
            outline.SetPositions(pts);
            // Hidden until Interact has a block hit.
            outline.enabled = false;
        }

        // ---------- Movement / collision ----------

        bool Collides(Vector3 p) => Phys.Collides(world, p, HalfW, Height);
        // Le corps du joueur empiète sur la case c
        bool OverlapsCell(Vector3Int c) =>
            pos.x - HalfW < c.x + 1 && pos.x + HalfW > c.x &&
            pos.y < c.y + 1 && pos.y + Height > c.y &&
            pos.z - HalfW < c.z + 1 && pos.z + HalfW > c.z;

        /// <summary>
        /// Moves pos along one axis with collision; MoveHoriz reads the returned flag as blocked.
        /// </summary>
        bool MoveAxis(Vector3 axis, float delta) => Phys.MoveAxis(world, ref pos, axis, delta, HalfW, Height);

        // Auto-step : monter un demi-bloc d'une poussee horizontale
        bool MoveHoriz(Vector3 axis, float delta)
        {
            // Auto-step applies only on the ground and not flying. When a horizontal move is cut
            // short, it retries the leftover distance 0.55 higher and, if that clears, settles
            // back down onto the step.
            var before = pos;
            bool blocked = MoveAxis(axis, delta);
            if (!blocked || fly || !onGround) return blocked;
            // frac is the part of delta not covered. For example, delta 0.1 with 0.04 actually
            // moved leaves 0.06 to try from the raised position.
            float frac = delta - Vector3.Dot(pos - before, axis);
            if (Mathf.Abs(frac) < 0.0001f) return blocked;
            var up = pos + Vector3.up * 0.55f;
            // Anything within 0.55 above the current box prevents stepping.
            if (Collides(up)) return blocked;
            // The raised move went through, so drop by up to 0.55 until the feet rest on the step
            // top, and report the move as unblocked.
            if (!Phys.MoveAxis(world, ref up, axis, frac, HalfW, Height))
            {
                Phys.MoveAxis(world, ref up, Vector3.up, -0.55f, HalfW, Height);
                pos = up;
                return false;
            }
            return blocked;
        }

        /// <summary>
        /// The vehicle is checked first, then the ridden mob; each manager handles its own
        /// dismount.
        /// </summary>
        public void Dismount()
        {
            if (riding != null) Game.I.vehicles.Dismount(this);
            else if (ridingMob != null) Game.I.mobs.DismountMob(this);
        }

        /// <summary>
        /// Raises the box one block at a time, at most 60 times. fallPeak is reset afterwards so
        /// the lift is not counted as a fall.
        /// </summary>
        public void FreeFromBlocks()
        {
            // if spawned inside terrain (save/seed edge case), lift until free
            for (int i = 0; i < 60 && Collides(pos); i++) pos.y += 1f;
            fallPeak = pos.y;
        }

        /// <summary>
        /// True if any listed key is held, so one action can accept several keyboard layouts.
        /// </summary>
        static bool Key(params KeyCode[] keys)
        {
            foreach (var k in keys) if (Input.GetKey(k)) return true;
            return false;
        }

        /// <summary>
        /// When non-null, Update hands movement to the mob manager's RideStep instead of Step.
        /// </summary>
        public Mob ridingMob;

        /// <summary>
        /// Ignored outside survival, when dead, frozen, invulnerable or with QaGod set. Armor cuts
        /// damage by 4% per point, capped at 80%; for example, 10 points reduce 5 to 3. Each worn
        /// piece with durability left loses one point and is emptied at zero.
        /// </summary>
        public void Damage(float amount, Vector3 push, bool ignoreArmor = false)
        {
            var g = Game.I;
            if (!g.survival || dead || invuln > 0f || frozen || g.QaGod) return;
            if (!ignoreArmor)
            {
                int ap = inv.ArmorPoints;
                if (ap > 0)
                {
                    amount *= 1f - Mathf.Min(0.8f, ap * 0.04f);
                    for (int i = 0; i < 4; i++)
                        if (!inv.armor[i].Empty && inv.armor[i].dur > 0)
                        {
                            inv.armor[i].dur--;
                            if (inv.armor[i].dur <= 0) inv.armor[i] = default;
                        }
                }
            }
            health -= amount;
            g.audio.Play2D(health <= 0f ? "death" : "hurt", 0.9f, 1f);
            // Every accepted hit grants 0.5 s of invulnerability and restarts the regeneration
            // delay.
            invuln = 0.5f; hurtFlash = 0.5f; sinceHurt = 0f;
            // Knockback is horizontal only: the flattened direction adds 6 sideways speed and at
            // least 5 upward. Zero pushes, as vitals and falls send, skip it.
            push.y = 0f;
            if (push.sqrMagnitude > 0.001f)
            {
                push.Normalize();
                vel.x += push.x * 6f; vel.z += push.z * 6f; vel.y = Mathf.Max(vel.y, 5f);
                onGround = false;
            }
            // Death clamps health to 0 and notifies the game once, because later calls return
            // early while dead.
            if (health <= 0f)
            {
                health = 0f; dead = true;
                g.OnPlayerDied();
            }
        }

        /// <summary>
        /// Restores full meters and moves to the game's respawn position with 3 s of
        /// invulnerability, then lifts the player clear of any blocks there.
        /// </summary>
        public void Respawn()
        {
            health = MaxHealth; food = MaxFood; air = MaxAir; dead = false;
            pos = Game.I.RespawnPos;
            vel = Vector3.zero; invuln = 3f; hurtFlash = 0f;
            FreeFromBlocks();
        }

        void Update()
        {
            var g = Game.I;
            // Outside a started or loading game, only targeting is hidden.
            if (!g.Started && !g.Loading)
            {
                outline.enabled = false;
                targetingMob = false;
                return;
            }

            // While frozen or with a UI open, look and keys are ignored and intent is zeroed, so
            // the player coasts to a stop instead of keeping the last input.
            bool uiCapturing = frozen || g.UiOpen;
            if (!uiCapturing)
            {
                yaw += Input.GetAxisRaw("Mouse X") * g.Sensitivity;
                pitch = Mathf.Clamp(pitch - Input.GetAxisRaw("Mouse Y") * g.Sensitivity, -89f, 89f);
                ReadInput();
            }
            else { wish = Vector3.zero; jumpHeld = false; downHeld = false; }

            // frozen or paused halts physics, vitals and interaction entirely.
            if (!frozen && !g.paused)
            {
                // Sous-pas : un grand pas speed*dt traverserait les blocs ; petits sous-pas = collision continue.
                float rem = Mathf.Min(Time.deltaTime, 0.05f);
                // Frame time is capped at 0.05 s, so a hitch slows the game rather than making one
                // big jump; for example, 0.05 runs as sub-steps of 0.02, 0.02 and 0.01. A dead
                // player loses input but still falls.
                if (dead) { wish = Vector3.zero; jumpHeld = false; }
                // While mounted, the vehicle or mob manager moves the player and Step does not
                // run.
                if (riding != null) g.vehicles.Ride(this, rem);
                else if (ridingMob != null) g.mobs.RideStep(this, rem);
                else while (rem > 0f) { float s2 = Mathf.Min(rem, 0.02f); Step(s2); rem -= s2; }
                // Below y = -30 the game's void handler takes over.
                if (pos.y < -30f) g.OnVoidFall();
                Vitals(Mathf.Min(Time.deltaTime, 0.05f));
                // Interaction needs input focus; without it, targeting and mining progress are
                // dropped.
                if (!uiCapturing) Interact();
                else { outline.enabled = false; targetingMob = false; mineProgress = 0f; }
            }
            else { outline.enabled = false; targetingMob = false; }

            transform.position = pos;
            // The eye is 1.62 above the feet, or 0.4 when dead.
            var eye = pos + Vector3.up * (dead ? 0.4f : Eye);
            if (!frozen && !dead && !g.paused)
            {
                // View bob scales with horizontal speed up to the walking speed of 4.6 and applies
                // only on the ground. It adds a vertical sine of 0.02 and a half-frequency
                // sideways sway of 0.012.
                float hv = new Vector2(vel.x, vel.z).magnitude;
                if (onGround) camBob += hv * Time.deltaTime * 3.4f;
                eye.y += Mathf.Sin(camBob) * 0.02f * Mathf.Clamp01(hv / 4.6f) * (onGround ? 1f : 0f);
                eye.x += Mathf.Cos(camBob * 0.5f) * 0.012f * Mathf.Clamp01(hv / 4.6f) * (onGround ? 1f : 0f);
            }
            landDip = Mathf.MoveTowards(landDip, 0f, Time.deltaTime * 0.7f);
            eye.y -= landDip;
            // Shake lasts only while hurtFlash is above 0.2, the first 0.3 s of the 0.5 s flash,
            // and only when enabled in settings.
            if (hurtFlash > 0.2f && g.settings.screenShake) eye += Random.insideUnitSphere * (0.035f * hurtFlash);
            cam.position = eye;
            cam.rotation = Quaternion.Euler(pitch, yaw, dead ? 40f : 0f);
            // FOV eases toward the setting, plus 8 degrees while sprinting with movement input.
            if (camera_ != null)
                camera_.fieldOfView = Mathf.Lerp(camera_.fieldOfView, g.Fov + (sprint && wish.sqrMagnitude > 0.01f ? 8f : 0f), Time.deltaTime * 8f);

            headUnder = Blocks.IsWater(world.GetBlock(Mathf.FloorToInt(pos.x), Mathf.FloorToInt(pos.y + Eye), Mathf.FloorToInt(pos.z)));
            hurtFlash = Mathf.Max(0f, hurtFlash - Time.deltaTime);
        }

        /// <summary>
        /// Portal timing runs in every mode; hunger, regeneration, starvation, lava, cactus and
        /// drowning are survival-only. Each periodic effect uses its own accumulator, so damage
        /// arrives in fixed ticks rather than every frame.
        /// </summary>
        void Vitals(float dt)
        {
            invuln -= dt;
            // by samples 0.2 above the feet; the portal test also checks the cell above for the
            // upper body.
            int bx = Mathf.FloorToInt(pos.x), by = Mathf.FloorToInt(pos.y + 0.2f), bz = Mathf.FloorToInt(pos.z);
            // While portalGrace is positive, the timer drains as if outside a portal.
            if ((world.GetBlock(bx, by, bz) == B.Portal || world.GetBlock(bx, by + 1, bz) == B.Portal) && Game.I.portalGrace <= 0f)
            {
                portalT += dt;
                if (portalT >= 1.5f)
                {
                    portalT = 0f;
                    // Passes the lower cell if it is a portal, otherwise the one above.
                    Game.I.UsePortal(world.GetBlock(bx, by, bz) == B.Portal ? new Vector3Int(bx, by, bz) : new Vector3Int(bx, by + 1, bz));
                }
            }
            else portalT = Mathf.Max(0f, portalT - dt * 2f);

            if (!Game.I.survival || dead) return;
            sinceHurt += dt;

            // Food drains 0.012 per second, plus 0.03 while sprinting with input, scaled by the
            // hunger multiplier. For example, sprinting at multiplier 1 empties a full 20 in about
            // 476 s.
            float drain = 0.012f + (sprint && wish.sqrMagnitude > 0.01f ? 0.03f : 0f);
            food = Mathf.Max(0f, food - drain * Game.I.HungerMult * dt);

            // With food of at least 16 and no hit for 2 s, one health returns every 3 s.
            if (food >= 16f && health < MaxHealth && sinceHurt > 2f)
            {
                regenT += dt;
                if (regenT >= 3f) { regenT = 0f; health = Mathf.Min(MaxHealth, health + 1f); }
            }
            // Deals 1 every 4 s, ignoring armor, and only above 1 health, so starvation alone
            // cannot kill.
            if (food <= 0f) { starveT += dt; if (starveT >= 4f) { starveT = 0f; if (health > 1f) Damage(1f, Vector3.zero, true); } }

            if (inLava)
            {
                Game.I.Ach.Unlock("lava");
                lavaT += dt;
                if (lavaT >= 0.5f) { lavaT = 0f; Damage(2f, Vector3.zero, true); }
            }
            else lavaT = 0.5f;

            // Cactus
            for (int h2 = 0; h2 < 2; h2++)
            {
                // Probes 0.42 out from the centre on each horizontal side, just past the 0.3
                // half-width, at 0.3 and 1.3 above the feet. The first cactus found deals 1, which
                // armor can reduce, and stops the loop.
                int cy = Mathf.FloorToInt(pos.y + 0.3f + h2);
                if (world.GetBlock(Mathf.FloorToInt(pos.x + 0.42f), cy, Mathf.FloorToInt(pos.z)) == B.Cactus
                    || world.GetBlock(Mathf.FloorToInt(pos.x - 0.42f), cy, Mathf.FloorToInt(pos.z)) == B.Cactus
                    || world.GetBlock(Mathf.FloorToInt(pos.x), cy, Mathf.FloorToInt(pos.z + 0.42f)) == B.Cactus
                    || world.GetBlock(Mathf.FloorToInt(pos.x), cy, Mathf.FloorToInt(pos.z - 0.42f)) == B.Cactus) { Damage(1f, Vector3.zero); break; }
            }

            // Air drains one per second underwater and refills five times faster. Once air is
            // empty, drowning deals 2 every second, ignoring armor.
            if (headUnder)
            {
                air = Mathf.Max(0f, air - dt);
                if (air <= 0f) { drownT += dt; if (drownT >= 1f) { drownT = 0f; Damage(2f, Vector3.zero, true); } }
            }
            else { air = Mathf.Min(MaxAir, air + dt * 5f); drownT = 0f; }
        }

        /// <summary>
        /// World-space horizontal intent of length at most 1, rotated by yaw.
        /// </summary>
        public Vector3 wish;
        public Vehicle riding;
        public bool jumpHeld, downHeld, sprint;

        void ReadInput()
        {
            var g = Game.I;
            // Accepts both ZQSD and WASD plus the arrow keys. Diagonals are normalised so they are
            // no faster than straight moves.
            float ix = (Key(KeyCode.D, KeyCode.RightArrow) ? 1 : 0) - (Key(KeyCode.Q, KeyCode.A, KeyCode.LeftArrow) ? 1 : 0);
            float iz = (Key(KeyCode.Z, KeyCode.W, KeyCode.UpArrow) ? 1 : 0) - (Key(KeyCode.S, KeyCode.DownArrow) ? 1 : 0);
            var input = new Vector3(ix, 0f, iz);
            if (input.sqrMagnitude > 1f) input.Normalize();
            wish = Quaternion.Euler(0f, yaw, 0f) * input;
            jumpHeld = Input.GetKey(KeyCode.Space);
            downHeld = Key(KeyCode.LeftControl, KeyCode.C);
            // Sprint is refused in survival at food 3 or below.
            sprint = Key(KeyCode.LeftShift, KeyCode.RightShift) && (!g.survival || food > 3f);
            if ((riding != null || ridingMob != null) && Input.GetKeyDown(KeyCode.LeftShift)) Dismount();  // Maj = descendre

            if (qaDrive) { wish = qaWish; jumpHeld = qaJump; sprint = false; }

            // Creative only; survival forces flight off. B cycles the slot through Game.AllBlocks
            // and wraps. A block missing from the list gives index -1, so cycling starts at the
            // first entry.
            if (!g.survival)
            {
                if (Input.GetKeyDown(KeyCode.B))
                {
                    int idx = System.Array.IndexOf(Game.AllBlocks, g.hotbar[slot]);
                    g.hotbar[slot] = Game.AllBlocks[(idx + 1) % Game.AllBlocks.Length];
                }
                if (Input.GetKeyDown(KeyCode.Space))
                {
                    // A second Space press within 0.3 s toggles flight and zeroes vertical speed.
                    if (Time.time - lastJumpTap < 0.3f) { fly = !fly; vel.y = 0f; }
                    lastJumpTap = Time.time;
                }
                if (Input.GetKeyDown(KeyCode.F)) { fly = !fly; vel.y = 0f; }
            }
            else fly = false;
            float sc = Input.mouseScrollDelta.y;
            // Scrolling up selects the previous slot and scrolling down the next, wrapping in
            // 0..8. Adding 9 before the second modulo keeps C#'s negative remainder in range: slot
            // 0 scrolled up gives ((0-1)%9+9)%9 = 8.
            if (sc != 0f) slot = (((slot - (sc > 0 ? 1 : -1)) % 9) + 9) % 9;
            for (int i = 0; i < 9; i++)
                if (Input.GetKeyDown(KeyCode.Alpha1 + i) || Input.GetKeyDown(KeyCode.Keypad1 + i)) slot = i;
        }

        /// <summary>
        /// One sub-step of s seconds: sample fluids, steer horizontal speed toward wish*speed, and
        /// integrate vertical speed by mode. It then moves x, z and y with collision, and updates
        /// ground state, landing feedback, footsteps and fall damage.
        /// </summary>
        void Step(float s)
        {
            int fx = Mathf.FloorToInt(pos.x), fz = Mathf.FloorToInt(pos.z);
            var feetBlock = world.GetBlock(fx, Mathf.FloorToInt(pos.y + 0.5f), fz);
            inWater = Blocks.IsWater(feetBlock);
            // Lava is also checked at 0.1 above the feet, so shallow lava counts.
            inLava = feetBlock == B.Lava || world.GetBlock(fx, Mathf.FloorToInt(pos.y + 0.1f), fz) == B.Lava;
            bool inFluid = inWater || inLava;
            // Speeds are walk 4.6, sprint 7.2, and fly 12 or 26. Fluids scale non-flying speed by
            // 0.55 in water and 0.4 in lava.
            float speed = fly ? (sprint ? 26f : 12f) : (sprint ? 7.2f : 4.6f);
            if (inFluid && !fly) speed *= inLava ? 0.4f : 0.55f;
            var target = wish * speed;
            // Acceleration is 60 on the ground, flying or in fluid, but only 22 airborne, which
            // limits air control.
            float accel = (onGround || fly || inFluid) ? 60f : 22f;
            vel.x = Mathf.MoveTowards(vel.x, target.x, accel * s);
            vel.z = Mathf.MoveTowards(vel.z, target.z, accel * s);

            if (fly)
            {
                float up = (jumpHeld ? speed : 0f) - (downHeld ? speed : 0f);
                vel.y = Mathf.MoveTowards(vel.y, up, 60f * s);
            }
            else if (inFluid)
            {
                // Holding jump swims up at 5.2 at the surface or 3.2 submerged; otherwise the body
                // sinks at 2.2 in water and 1.2 in lava.
                float up = jumpHeld ? (headUnder ? 3.2f : 5.2f) : (inLava ? -1.2f : -2.2f);
                vel.y = Mathf.MoveTowards(vel.y, up, 16f * s);
            }
            else
            {
                // Gravity is 28 with a terminal speed of 52. A jump sets 8.6 upward, and only from
                // the ground.
                vel.y = Mathf.Max(vel.y - 28f * s, -52f);
                if (jumpHeld && onGround) { vel.y = 8.6f; onGround = false; }
            }

            // Moving one axis at a time lets the player slide along a wall that blocks only the
            // other axis.
            bool bx = MoveHoriz(Vector3.right, vel.x * s);
            bool bz = MoveHoriz(Vector3.forward, vel.z * s);
            // Water exit: swimming at the surface into a wall with jump held gives a 10.4 boost.
            // It needs a probe 0.45 ahead to find a block at 0.2 height and open space at 1.55,
            // meaning a ledge low enough to climb.
            if (inWater && !inLava && jumpHeld && !headUnder && (bx || bz) && wish.sqrMagnitude > 0.01f)
            {
                var probe = pos + wish.normalized * (HalfW + 0.15f);
                if (Collides(probe + Vector3.up * 0.2f) && !Collides(probe + Vector3.up * 1.55f))
                    vel.y = Mathf.Max(vel.y, 10.4f);
            }
            float dy = vel.y * s;
            lastVy = vel.y;
            // Hitting floor or ceiling stops vertical speed.
            if (MoveAxis(Vector3.up, dy)) vel.y = 0f;
            wasGround = onGround;
            // Needs no upward motion and a solid below within 0.02, so the first sub-step of a
            // jump is not grounded.
            onGround = vel.y <= 0.01f && Collides(pos + Vector3.down * 0.02f);
            // Landing faster than 7 down, not flying or in water, dips the camera and plays a
            // sound. At 17 down, the dip is (17-7)*0.012 = 0.12, clamped to 0.03..0.28, and the
            // volume is clamp01(12/20)+0.3 = 0.9.
            if (onGround && !wasGround && lastVy < -7f && !fly && !inWater)
            {
                landDip = Mathf.Max(landDip, Mathf.Clamp((-lastVy - 7f) * 0.012f, 0.03f, 0.28f));
                Game.I.audio.Play("land", pos, Mathf.Clamp01((-lastVy - 5f) / 20f) + 0.3f, 1f);
            }

            // Footsteps
            if (!fly && (onGround || inWater))
            {
                // A step sound plays every 2.1 units travelled, or 2.6 sprinting. The block 0.1
                // below the feet chooses the sound, and water splashes instead.
                float horiz = new Vector2(vel.x, vel.z).magnitude;
                stepDist += horiz * s;
                if (stepDist > (sprint ? 2.6f : 2.1f))
                {
                    stepDist = 0f;
                    if (inWater) Game.I.audio.Play("splash", pos, 0.35f, 1f);
                    else Game.I.audio.Step(world.GetBlock(Mathf.FloorToInt(pos.x), Mathf.FloorToInt(pos.y - 0.1f), Mathf.FloorToInt(pos.z)), pos, sprint ? 0.6f : 0.45f);
                }
            }

            // Fall damage : aucun avec les 4 pieces d'ether, dommage net (armure ignoree)
            if (fly || inFluid) { fallPeak = pos.y; }
            else if (onGround)
            {
                // Falling more than 3.2 deals floor(dist - 3); a 6.5 drop gives 3. Flight and
                // fluids keep resetting the peak, so landing in water deals nothing.
                float dist = fallPeak - pos.y;
                if (dist > 3.2f && inv.EtherPieces < 4) Damage(Mathf.Floor(dist - 3f), Vector3.zero, true);
                fallPeak = pos.y;
            }
            else fallPeak = Mathf.Max(fallPeak, pos.y);
        }

        /// <summary>
        /// Starts far in the past so the first tap cannot count as a double tap.
        /// </summary>
        float lastJumpTap = -10f;

        // ---------- Tool state ----------
        float breakCd = 0, placeCd = 0, attackCd = 0;
        /// <summary>
        /// Rises 0..1 over 0.9 s of holding right click.
        /// </summary>
        float bowCharge = 0f;
        /// <summary>
        /// BreakSurvival reuses this list to collect drops.
        /// </summary>
        readonly System.Collections.Generic.List<ItemStack> dropBuf = new System.Collections.Generic.List<ItemStack>();
        ItemStack Held => inv.slots[slot];
        /// <summary>
        /// A negative dur marks a stack without durability and is left alone; reaching 0 empties
        /// the slot.
        /// </summary>
        public void UseDurability(int amount)
        {
            if (inv.slots[slot].Empty || inv.slots[slot].dur < 0) return;
            inv.slots[slot].dur -= amount;
            if (inv.slots[slot].dur <= 0) inv.slots[slot] = default;
        }

        // ---------- Block interaction ----------

        void Interact()
        {
            // Casts the block ray, then the mob ray (survival only) and the vehicle ray, and the
            // nearest hit decides the target. It then handles left-button attack or mining, bow
            // charging, right-button use or placement, and the pick and drop keys.
            var g = Game.I;
            bool surv = g.survival;
            var origin = pos + Vector3.up * Eye;
            var dir = cam.forward;

            // Blocks ray first, then mob and vehicle rays
            hasHit = world.Raycast(origin, dir, Reach, out hitCell, out hitNormal);
            // hitPoint is kept for choosing slab and trapdoor halves.
            if (hasHit) hitPoint = origin + dir * world.LastHitT;
            // With no block hit, any mob or vehicle hit is nearer.
            float blockT = hasHit ? world.LastHitT : float.MaxValue;

            Mob mobTarget = null; float mobT = 0f;
            var heldItem = surv ? Held : default(ItemStack);
            var heldInfo = heldItem.Empty ? null : Items.Info(heldItem.id);
            // Mob reach is the item's reach or 4 by default, and never more than Reach.
            float mobRange = heldInfo != null && heldInfo.reach > 0f ? heldInfo.reach : 4f;
            if (surv) g.mobs.Raycast(origin, dir, Mathf.Min(Reach, mobRange), out mobTarget, out mobT);

            Vehicle vehTarget = null; float vehT = 0f;
            // Vehicles are only targetable when not riding anything.
            if (riding == null && ridingMob == null) g.vehicles.Raycast(origin, dir, Mathf.Min(Reach, 4f), out vehTarget, out vehT);

            // A vehicle must be strictly nearer than the block and the mob, so on a tie with a mob
            // the mob wins.
            bool vehClosest = vehTarget != null && vehT < blockT && (mobTarget == null || vehT < mobT);
            bool mobClosest = mobTarget != null && mobT < blockT && !vehClosest;
            targetingMob = mobClosest;
            targetMob = mobClosest ? mobTarget : null;
            outline.enabled = hasHit && !mobClosest;

            // Claim protection (multijoueur) : zone d'un autre joueur
            bool claimBlocked = false;
            // Checks the claim on both the targeted column and the placement column. A blocked
            // claim stops mining and the whole right-click branch, with a notice on fresh clicks
            // naming the owner when known.
            if (hasHit && !mobClosest && NetManager.Active && NetManager.I != null)
            {
                claimBlocked = NetManager.I.ClaimBlocks(hitCell.x, hitCell.z) || NetManager.I.ClaimBlocks(hitCell.x + hitNormal.x, hitCell.z + hitNormal.z);
                if (claimBlocked && (Input.GetMouseButtonDown(0) || Input.GetMouseButtonDown(1)))
                {
                    var cl = NetManager.I.claims.At(hitCell.x, hitCell.z) ?? NetManager.I.claims.At(hitCell.x + hitNormal.x, hitCell.z + hitNormal.z);
                    g.Say("Zone protégée", cl != null ? cl.owner : "");
                }
            }

            // The outline child moves to the cell's minimum corner, matching the geometry built in
            // Awake.
            if (hasHit) outline.transform.position = new Vector3(hitCell.x, hitCell.y, hitCell.z);

            breakCd -= Time.deltaTime; placeCd -= Time.deltaTime; attackCd -= Time.deltaTime;
            // A fresh press clears its cooldown, so a click acts at once.
            if (Input.GetMouseButtonDown(0)) { breakCd = 0f; }
            if (Input.GetMouseButtonDown(1)) { placeCd = 0f; }

            swingCd -= Time.deltaTime;

            // Attack (survival: hold; creative: hold to break)
            if (Input.GetMouseButton(0) || g.QaMine)
            {
                // QaMine acts like holding the left button. Picking up a vehicle happens only on
                // the press.
                if (vehClosest)
                {
                    mineProgress = 0f;
                    if (Input.GetMouseButtonDown(0)) g.vehicles.Pick(vehTarget, this);   // gauche = ramasser
                }
                else if (mobClosest)
                {
                    mineProgress = 0f;
                    // Attacks repeat at the item's cooldown or 0.42 s. Damage is the tool's own or
                    // 3 otherwise, multiplied by 1.5, or 2.2 with a mace, when falling faster than
                    // 0.5 out of water.
                    if (attackCd <= 0f)
                    {
                        attackCd = heldInfo != null && heldInfo.cooldown > 0f ? heldInfo.cooldown : 0.42f;
                        g.held.Swing(0); g.audio.Play2D("swing", 0.5f, 1f);
                        float dmg = heldInfo != null && heldInfo.tool != ToolKind.None ? heldInfo.damage : 3f;
                        if (!onGround && vel.y < -0.5f && !inWater)
                            dmg *= heldInfo != null && heldInfo.tool == ToolKind.Mace ? 2.2f : 1.5f;
                        var push = new Vector3(dir.x, 0f, dir.z);
                        // Knockback follows the horizontal look direction, with strength from the
                        // item's knock or 1.
                        g.mobs.Hurt(mobTarget, dmg, push, heldInfo != null && heldInfo.knock > 0f ? heldInfo.knock : 1f);
                        UseDurability(1);
                    }
                }
                else if (hasHit && !claimBlocked)                                  // Zones : pas de minage sur terrain protege
                {
                    var b = world.GetBlock(hitCell.x, hitCell.y, hitCell.z);
                    // Bedrock never breaks.
                    if (b != B.Bedrock)
                    {
                        if (!surv)
                        {
                            // Creative breaks instantly, every 0.2 s while held, with no drops.
                            if (breakCd <= 0f)
                            {
                                breakCd = 0.2f;
                                g.held.Swing(0);
                                g.fx.BreakBurst(b, new Vector3(hitCell.x + 0.5f, hitCell.y + 0.5f, hitCell.z + 0.5f));
                                g.OnBlockBroken(b, hitCell, null);
                                world.SetBlock(hitCell.x, hitCell.y, hitCell.z, B.Air);
                            }
                        }
                        else
                        {
                            // Switching cells restarts progress. Progress adds dt over the break
                            // time, so a block whose BreakTime is 1.5 breaks after 1.5 s of
                            // holding.
                            if (hitCell != mineCell) { mineCell = hitCell; mineProgress = 0f; }
                            mineProgress += Time.deltaTime / Items.BreakTime(b, heldInfo);
                            if (swingCd <= 0f) { swingCd = 0.34f; g.held.Swing(0); }
                            if (mineProgress >= 1f)
                            {
                                mineProgress = 0f;
                                BreakSurvival(b, heldInfo);
                            }
                        }
                    }
                }
                else mineProgress = 0f;
            }
            else mineProgress = 0f;

            // Arc : clic droit charge (tir au relachement), necessite des fleches
            bool aimingBow = surv && heldInfo != null && heldInfo.tool == ToolKind.Bow;
            // Charge grows only while arrows are in the inventory. Releasing fires if charge
            // reached 0.2, about 0.18 s of holding, and any release clears it.
            if (aimingBow)
            {
                if (Input.GetMouseButton(1))
                {
                    if (inv.Count(ItemId.Arrow) > 0) bowCharge = Mathf.Min(1f, bowCharge + Time.deltaTime / 0.9f);
                    else { if (Input.GetMouseButtonDown(1)) g.Say("Arc", "Il faut des flèches."); bowCharge = 0f; }
                }
                else if (bowCharge > 0f)
                {
                    if (bowCharge >= 0.2f) FireArrow(bowCharge);
                    bowCharge = 0f;
                }
            }
            else bowCharge = 0f;

            // Place / use
            if (Input.GetMouseButton(1) && placeCd <= 0f && !aimingBow && !claimBlocked)
            {
                // Actions are tried in order: vehicle mount, villager, horse, wolf, feeding a
                // liked food, farming use, armor, eating, then block use or placement. The first
                // match sets its own cooldown.
                if (vehClosest)
                {
                    placeCd = 0.5f;
                    g.vehicles.Mount(this, vehTarget);
                }
                else if (mobClosest && mobTarget.kind == MobKind.Villager)
                {
                    placeCd = 0.8f;
                    // Villagers with a citizen go to the colony; others open the trade screen.
                    if (mobTarget.citizen != null) g.colony.Talk(mobTarget);      // villageois des colonies
                    else g.OpenTrade(mobTarget);                                  // villageois legacy
                }
                else if (mobClosest && mobTarget.kind == MobKind.Horse)
                {
                    placeCd = 0.5f;
                    g.mobs.UseHorse(this, mobTarget, heldItem);
                }
                else if (mobClosest && mobTarget.kind == MobKind.Wolf)
                {
                    placeCd = 0.6f;
                    g.mobs.UseWolf(this, mobTarget, heldItem);
                }
                else if (surv && mobClosest && heldInfo != null && MobManager.Likes(mobTarget.kind, heldItem.id))
                {
                    // on nourrit une bete avec l'aliment qu'elle aime
                    placeCd = 0.5f;
                    // An item is consumed only when TryFeed returns 1.
                    if (g.mobs.TryFeed(mobTarget, heldItem.id) == 1) { inv.Consume(slot, 1); g.held.Swing(2); }
                }
                else if (surv && !mobClosest && !vehClosest && heldInfo != null && Farming.UseHeld(this, heldItem, heldInfo, hasHit, hitCell, hitNormal))
                { placeCd = 0.3f; }
                else if (surv && heldInfo != null && heldInfo.armorSlot >= 0)
                {
                    // Swaps the held stack into its armor slot, moving any worn piece back into
                    // the hand slot.
                    placeCd = 0.5f;
                    int si = heldInfo.armorSlot;
                    var old = inv.armor[si];
                    inv.armor[si] = inv.slots[slot]; inv.slots[slot] = old;
                    g.audio.Play2D("place_stone", 0.7f, 1f);
                    g.Ach.Unlock("armor");
                }
                else if (surv && heldInfo != null && heldInfo.food > 0)
                {
                    placeCd = 0.6f;
                    // Eats only when hungry, or when the food heals and health is below max.
                    // Otherwise the cooldown still applies and nothing is consumed.
                    if (food < MaxFood || heldInfo.heal > 0f && health < MaxHealth)
                    {
                        g.Ach.OnEat(heldItem.id);
                        food = Mathf.Min(MaxFood, food + heldInfo.food);
                        if (heldInfo.heal > 0f) health = Mathf.Min(MaxHealth, health + heldInfo.heal);
                        inv.Consume(slot, 1);
                        g.held.Swing(2);
                        g.audio.Play2D("eat", 0.8f, 1f);
                        g.fx.Burst(new Color(0.85f, 0.35f, 0.25f), origin + dir * 0.5f + Vector3.down * 0.25f, 6, 0.1f, 1.4f);
                    }
                }
                else if (hasHit && !mobClosest && !vehClosest)
                {
                    placeCd = 0.2f;
                    var at = world.GetBlock(hitCell.x, hitCell.y, hitCell.z);
                    // A usable block under the cursor takes the click with a longer cooldown;
                    // otherwise the held block is placed on the hit face.
                    if (!claimBlocked && g.UseBlock(at, hitCell)) { placeCd = 0.45f; }
                    else
                    {
                    // Survival places only block items; anything else becomes B.Air, which
                    // placement refuses. Creative places the hotbar entry.
                    B place = surv ? (heldInfo != null && heldInfo.isBlock ? heldInfo.block : B.Air) : g.hotbar[slot];

                    if (Blocks.IsStairs(place))
                    {
                        // Escaliers : rotation = direction du joueur, dos vers le joueur
                        place = Blocks.Stairs(Blocks.ShapeMat(place), Blocks.SideFromYaw(yaw));
                    }
                    else if (Blocks.IsDoor(place))
                    {
                        // The door faces the player, using the yaw side turned by 2 and masked to
                        // 0..3. A lower door half facing the same way in either sideways neighbour
                        // makes this door its opposite mirror, forming a double door.
                        int s = Blocks.SideFromYaw(yaw) + 2 & 3;
                        bool mir = false;
                        foreach (int ss in new[] { s + 1 & 3, s + 3 & 3 })
                        {
                            var nb = world.GetBlock(hitCell.x + hitNormal.x + Blocks.SideDx[ss],
                                                    hitCell.y + hitNormal.y,
                                                    hitCell.z + hitNormal.z + Blocks.SideDz[ss]);
                            if (Blocks.IsDoor(nb) && !Blocks.DoorUpper(nb) && Blocks.DoorSide(nb) == s) mir = !Blocks.DoorMirror(nb);
                        }
                        place = Blocks.Door(s, false, false, mir);
                    }
                    else if (Blocks.IsAnySlab(place))
                    {
                        // The top half is chosen when clicking a downward face, or a side face
                        // above its midpoint. For example, hitPoint.y 4.7 on cell y 4 gives 0.7 >
                        // 0.5, so top.
                        bool top = hitNormal.y < 0 || (hitNormal.y == 0 && (hitPoint.y - hitCell.y) > 0.5f);
                        place = top ? Blocks.SlabTop(Blocks.ShapeMat(place)) : Blocks.Slab(Blocks.ShapeMat(place));
                    }
                    else if (Blocks.IsTrap(place))
                    {
                        bool top = hitNormal.y < 0 || (hitNormal.y == 0 && (hitPoint.y - hitCell.y) > 0.5f);
                        // Uses the same top rule as slabs and faces opposite the player's yaw
                        // side.
                        place = Blocks.Trap(Blocks.TrapMat(place), top, false, Blocks.SideFromYaw(yaw) + 2 & 3);
                    }
                    else if (Blocks.IsRail(place))
                    {
                        // Shape is chosen from the target cell's neighbours and the player's yaw.
                        place = Blocks.Rail(Vehicles.AutoRailShape(world, hitCell + hitNormal, yaw));
                    }

                    var p = hitCell + hitNormal;
                    var cur = world.GetBlock(p.x, p.y, p.z);
                    // The target must be air, water or lava, so placing replaces fluid.
                    bool ok = cur == B.Air || Blocks.IsWater(cur) || cur == B.Lava;
                    // Solid blocks cannot go into a cell the player's box overlaps.
                    bool overlaps = Blocks.IsSolid(place) && OverlapsCell(p);
                    // Torche : exige un bloc solide voisin (6 faces)
                    bool support = place != B.Torch || HasSupport(p);
                    // Plantes et rails : exigent un bloc solide dessous
                    if (Blocks.IsPlant(place)) support = Blocks.IsSolid(world.GetBlock(p.x, p.y - 1, p.z));
                    if (Blocks.IsRail(place)) support = Blocks.IsSolid(world.GetBlock(p.x, p.y - 1, p.z));
                    bool doorOk = Blocks.IsDoor(place);
                    // A door needs a floor below and a free cell above, inside world height, air
                    // or water, and not overlapping the player.
                    if (doorOk)
                    {
                        var above = world.GetBlock(p.x, p.y + 1, p.z);
                        bool free = p.y + 1 < VoxelWorld.H && (above == B.Air || Blocks.IsWater(above));
                        bool occupied = OverlapsCell(p + Vector3Int.up);
                        support = free && !occupied && Blocks.IsSolid(world.GetBlock(p.x, p.y - 1, p.z));
                    }
                    // La dalle visee ne se complete pas sur le joueur
                    bool inSlab = OverlapsCell(hitCell);
                    // A same-material slab clicked on its open face, the top of a bottom slab or
                    // the bottom of a top slab, becomes the full base block. This is skipped when
                    // the player overlaps that cell.
                    if (Blocks.IsAnySlab(place) && Blocks.IsAnySlab(at) && Blocks.ShapeMat(at) == Blocks.ShapeMat(place) &&
                        ((Blocks.IsSlab(at) && hitNormal.y == 1) || (Blocks.IsSlabTop(at) && hitNormal.y == -1)) && !inSlab)
                    {
                        // Ajoute la moitie complementaire : la cellule devient pleine
                        world.SetBlock(hitCell.x, hitCell.y, hitCell.z, Blocks.ShapeBase[Blocks.ShapeMat(place)]);
                        g.held.Swing(1);
                        g.audio.Place(place, new Vector3(hitCell.x + 0.5f, hitCell.y + 0.5f, hitCell.z + 0.5f));
                        if (surv) inv.Consume(slot, 1);
                    }
                    else if (place != B.Air && ok && !overlaps && support)
                    {
                        // Hotel de ville et huttes : placement soumis a la colonie
                        if (place == B.TownHall && !g.colony.CanPlaceHall(p)) { }
                        else if (Blocks.IsHut(place) && !g.colony.CanPlaceHut(place, p)) { }
                        else
                        {
                        // A colony refusal leaves world and inventory untouched. Otherwise a door
                        // also gets its upper half above with the same side and mirror, rails
                        // reshape their neighbours, and survival consumes one item.
                        world.SetBlock(p.x, p.y, p.z, place);
                        if (doorOk) world.SetBlock(p.x, p.y + 1, p.z, Blocks.Door(Blocks.DoorSide(place), false, true, Blocks.DoorMirror(place)));
                        if (Blocks.IsRail(place)) Vehicles.RefreshNeighbourRails(world, p);
                        g.OnBlockPlaced(place, p);
                        g.held.Swing(1);
                        g.audio.Place(place, new Vector3(p.x + 0.5f, p.y + 0.5f, p.z + 0.5f));
                        if (surv) inv.Consume(slot, 1);
                        }
                    }
                    }
                }
            }

            // Creative : pick block (middle click) ; survival : drop (G)
            if (!surv)
            {
                // Selects the last hotbar slot already holding the block. Otherwise the block is
                // written into the current slot, but only if it is in Game.AllBlocks.
                if (Input.GetMouseButtonDown(2) && hasHit)
                {
                    var b = world.GetBlock(hitCell.x, hitCell.y, hitCell.z);
                    bool inBar = false;
                    for (int i = 0; i < g.hotbar.Length; i++) if (g.hotbar[i] == b) { slot = i; inBar = true; }
                    if (!inBar && System.Array.IndexOf(Game.AllBlocks, b) >= 0) g.hotbar[slot] = b;
                }
            }
            else if (Input.GetKeyDown(KeyCode.G))
            {
                var stack = Held;
                if (!stack.Empty)
                {
                    // Takes the held stack with count 1, then consumes one from the slot and
                    // throws it 0.5 ahead along the view, with 2 added upward.
                    var drop = Held;
                    drop.count = 1;
                    inv.Consume(slot, 1);
                    g.drops.Spawn(drop, origin + dir * 0.5f, dir * 5f + Vector3.up * 2f, 1.2f);
                }
            }
        }

        /// <summary>
        /// True if any of the six face neighbours is solid.
        /// </summary>
        bool HasSupport(Vector3Int c)
        {
            return Blocks.IsSolid(world.GetBlock(c.x, c.y - 1, c.z)) || Blocks.IsSolid(world.GetBlock(c.x + 1, c.y, c.z))
                || Blocks.IsSolid(world.GetBlock(c.x - 1, c.y, c.z)) || Blocks.IsSolid(world.GetBlock(c.x, c.y, c.z + 1))
                || Blocks.IsSolid(world.GetBlock(c.x, c.y, c.z - 1)) || Blocks.IsSolid(world.GetBlock(c.x, c.y + 1, c.z));
        }

        /// <summary>
        /// Consumes one arrow. Charge 0..1 maps speed to 16..42 and the fourth Shoot argument to
        /// 2..9; charge 0.5 gives 29 and 5.5. In multiplayer the shot is also sent with its
        /// velocity, and the sound pitch drops with charge.
        /// </summary>
        void FireArrow(float charge)
        {
            var g = Game.I;
            if (inv.Count(ItemId.Arrow) <= 0) return;
            inv.Remove(ItemId.Arrow, 1);
            Vector3 origin = pos + Vector3.up * Eye;
            Vector3 d = cam.forward;
            float speed = Mathf.Lerp(16f, 42f, charge);
            g.projectiles.Shoot(origin + d * 0.5f, d, speed, Mathf.Lerp(2f, 9f, charge), false);
            if (NetManager.Active) NetManager.I.SendArrow(origin + d * 0.5f, d * speed);
            g.audio.Play2D("swing", 0.6f, Mathf.Lerp(1.9f, 1.4f, charge));
            g.held.Swing(0);
            UseDurability(1);
        }

        /// <summary>
        /// Notifies the game and clears the cell, then spawns drops at the cell centre with random
        /// sideways scatter. Swords, spears, maces and bows lose 2 durability per block, other
        /// tools 1, and non-tools none.
        /// </summary>
        void BreakSurvival(B b, ItemInfo hi)
        {
            Game.I.OnBlockBroken(b, hitCell, hi);
            Game.I.fx.BreakBurst(b, new Vector3(hitCell.x + 0.5f, hitCell.y + 0.5f, hitCell.z + 0.5f));
            world.SetBlock(hitCell.x, hitCell.y, hitCell.z, B.Air);

            dropBuf.Clear();
            Items.Drops(b, hi, dropBuf);
            foreach (var s in dropBuf)
                Game.I.drops.Spawn(s, new Vector3(hitCell.x + 0.5f, hitCell.y + 0.5f, hitCell.z + 0.5f),
                    new Vector3(Random.Range(-1f, 1f), 2.5f, Random.Range(-1f, 1f)), 0.5f);

            if (hi != null && hi.tool != ToolKind.None) UseDurability(hi.tool == ToolKind.Sword || hi.tool == ToolKind.Spear || hi.tool == ToolKind.Mace || hi.tool == ToolKind.Bow ? 2 : 1);
        }
    }
}
