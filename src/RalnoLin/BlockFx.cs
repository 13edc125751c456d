/*
 * Draws a crack overlay on the block being mined and spawns small cube particles tinted to match
 * block textures. Start builds the materials, a shared cube mesh, ten crack mask textures and a
 * hidden overlay object. Each Update then moves the overlay to the mined cell, picks the texture
 * for the current stage, emits a chip particle at intervals while mining, and steps every live
 * particle. Dead particles are hidden and pushed onto a pool stack for reuse. Per-tile colours are
 * worked out from the world atlas on first use and again whenever the atlas object changes.
 */
using UnityEngine;
using UnityEngine.Rendering;
using System.Collections.Generic;

namespace RalnoLin
{
    /// <summary>
    /// Block juice: breaking-crack overlay + tiny "chip" particles. Everything cloned locally with a private
    /// MaterialPropertyBlock for tint, so no block/entity path is affected.
    /// </summary>
    public class BlockFx : MonoBehaviour
    {
        public VoxelWorld world;
        public PlayerController player;

        // Tutorial hook: overlay a crack on a chosen cell at a given stage (0..9) without real mining.
        public int ForceStage = -1;
        /// <summary>
        /// Read only while ForceStage is 0 or more, in place of the player's mine cell.
        /// </summary>
        public Vector3Int ForceCell;

        Material crackMat, partMat;
        Transform crackT; Texture2D[] cracks = new Texture2D[10];
        Mesh cube;
        MaterialPropertyBlock mpb;
        readonly List<Particle> live = new List<Particle>();
        readonly Stack<Particle> pool = new Stack<Particle>();
        float chipT; int chipCount;
        /// <summary>
        /// One average colour for each of the 256 tiles in a 16 by 16 atlas grid; avgFor records
        /// which atlas they were taken from.
        /// </summary>
        Color[] tileAvg; Texture2D avgFor;

        class Particle { public Transform t; public MeshRenderer r; public Vector3 pos, vel; public float life, max, size, spin; public Vector3 axis; }

        void Start()
        {
            string sh = "Shaders/AetherionVoxel";
            crackMat = Mats.Make(sh, null);                 // crack overlay − alpha
            crackMat.SetFloat("_SrcBlend", (float)BlendMode.SrcAlpha);
            crackMat.SetFloat("_DstBlend", (float)BlendMode.OneMinusSrcAlpha);
            // With depth writes off and queue 3001, the overlay draws after the standard
            // transparent queue and does not hide what lies behind it.
            crackMat.SetFloat("_ZWrite", 0); crackMat.renderQueue = 3001;
            partMat = Mats.Make(sh, Texture2D.whiteTexture);// particles inherit world lighting + fog
            mpb = new MaterialPropertyBlock();
            cube = new ModelBuilder().Box(Vector3.zero, Vector3.one, Color.white).ToMesh("particle");
            MakeCracks();
            var go = new GameObject("Crack"); go.transform.SetParent(transform, false);
            // The box is slightly larger than a unit block, so its faces sit just outside the
            // block's own faces once it is centred on the cell.
            go.AddComponent<MeshFilter>().sharedMesh = new ModelBuilder().FullUvBox(Vector3.zero, Vector3.one * 1.006f).ToMesh("crack");
            var mr = go.AddComponent<MeshRenderer>(); mr.sharedMaterial = crackMat;
            mr.shadowCastingMode = ShadowCastingMode.Off; mr.receiveShadows = false;
            crackT = go.transform; go.SetActive(false);
        }

        // Procedural worn-cracks alpha mask: a few meandering random-walk cracks revealed stage by stage.
        void MakeCracks()
        {
            // The fixed seed gives the same crack pattern on every run; order holds each pixel
            // once, in the order the walks first reach it.
            var rnd = new System.Random(7); var order = new List<Vector2Int>();
            for (int c = 0; c < 7; c++)
            {
                float x = 7.5f + (float)(rnd.NextDouble() - .5) * 3, y = 7.5f + (float)(rnd.NextDouble() - .5) * 3, ang = (float)(rnd.NextDouble() * Mathf.PI * 2);
                for (int s = 0; s < 14; s++)
                {
                    x += Mathf.Cos(ang); y += Mathf.Sin(ang); ang += (float)(rnd.NextDouble() - .5) * 1.1f;
                    var p = new Vector2Int(Mathf.Clamp(Mathf.RoundToInt(x), 0, 15), Mathf.Clamp(Mathf.RoundToInt(y), 0, 15));
                    if (!order.Contains(p)) order.Add(p);
                }
            }
            for (int st = 0; st < 10; st++)
            {
                var tx = new Texture2D(16, 16, TextureFormat.RGBA32, false, false) { filterMode = FilterMode.Point, wrapMode = TextureWrapMode.Clamp };
                var px = new Color[256]; for (int i = 0; i < 256; i++) px[i] = Color.clear;
                // Each stage shows a longer prefix of order, so later stages contain earlier ones.
                // With 60 pixels, stage 0 shows max(3, 6) = 6 and stage 9 shows all 60.
                int n = Mathf.Max(3, (st + 1) * order.Count / 10);
                for (int i = 0; i < n && i < order.Count; i++) px[order[i].y * 16 + order[i].x] = new Color(.04f, .04f, .04f, .8f);
                tx.SetPixels(px); tx.Apply(); cracks[st] = tx;
            }
        }

        // Average visible color per tile (for block-break burst tints), computed once from the atlas.
        void EnsureAverages()
        {
            if (avgFor == world.Atlas && tileAvg != null) return;
            // The atlas is taken as 16 tiles across, so a 256 px atlas gives 16 px tiles.
            avgFor = world.Atlas; int size = avgFor.width, tilePx = size / 16; var px = avgFor.GetPixels32();
            tileAvg = new Color[256];
            for (int i = 0; i < 256; i++)
            {
                int tx = i % 16, ty = i / 16; float r = 0, g = 0, b = 0; int n = 0;
                // Every second pixel in each direction is sampled. Pixels with alpha below 128 are
                // skipped, and a tile with none left falls back to gray.
                for (int y = 0; y < tilePx; y += 2) for (int xx = 0; xx < tilePx; xx += 2)
                    {
                        var c = px[(ty * tilePx + y) * size + tx * tilePx + xx];
                        if (c.a < 128) continue; r += c.r; g += c.g; b += c.b; n++;
                    }
                tileAvg[i] = n > 0 ? new Color(r / n / 255f, g / n / 255f, b / n / 255f) : Color.gray;
            }
        }
        public Color BlockColor(B b) { EnsureAverages(); return tileAvg[Blocks.Tile(b, 1)]; }

        public void BreakBurst(B b, Vector3 center)
        {
            Game.I.audio.Break(b, center);
            Burst(BlockColor(b), center, 14, .30f, 3.2f);
        }

        public void Burst(Color c, Vector3 center, int count, float spread, float speed)
        {
            // Emission stops once 260 particles are live, so a burst can produce fewer than count.
            for (int i = 0; i < count && live.Count < 260; i++)
            {
                var p = pool.Count > 0 ? pool.Pop() : NewParticle();
                p.t.gameObject.SetActive(true);
                p.pos = center + new Vector3(Random.Range(-spread, spread), Random.Range(-spread, spread), Random.Range(-spread, spread));
                p.vel = new Vector3(Random.Range(-1f, 1f), Random.Range(.2f, 1.4f), Random.Range(-1f, 1f)) * speed;
                p.max = p.life = Random.Range(.55f, 1f); p.size = Random.Range(.07f, .15f); p.axis = Random.onUnitSphere; p.spin = Random.Range(120f, 420f);
                // The one property block is shared, so the tint, scaled by k for slight variation,
                // is set just before it is applied to this renderer.
                float k = Random.Range(.8f, 1.15f); mpb.SetColor("_Tint", new Color(c.r * k, c.g * k, c.b * k)); p.r.SetPropertyBlock(mpb);
                live.Add(p);
            }
        }

        Particle NewParticle()
        {
            var go = new GameObject("p"); go.transform.SetParent(transform, false);
            go.AddComponent<MeshFilter>().sharedMesh = cube;
            var mr = go.AddComponent<MeshRenderer>(); mr.sharedMaterial = partMat; mr.shadowCastingMode = ShadowCastingMode.Off; mr.receiveShadows = false;
            return new Particle { t = go.transform, r = mr };
        }

        void Update()
        {
            if (world == null || player == null || Game.I == null || !Game.I.Started) return;
            // Capping the step at 0.05 s keeps a slow frame from moving particles far past the
            // single solid-block check.
            float dt = Mathf.Min(Time.deltaTime, .05f);

            int stage = -1; var cell = player.MineCell;
            if (ForceStage >= 0) { stage = ForceStage; cell = ForceCell; }
            else if (Game.I.survival && player.mineProgress > .03f) stage = Mathf.Min(9, (int)(player.mineProgress * 10));
            if (stage >= 0)
            {
                crackT.gameObject.SetActive(true);
                crackT.position = new Vector3(cell.x + .5f, cell.y + .5f, cell.z + .5f);
                crackMat.mainTexture = cracks[stage];
                // A forced stage shows only the overlay, with no chips or dig sounds.
                if (ForceStage < 0)
                {
                    chipT -= dt; if (chipT <= 0) { chipT = .13f; var pos = crackT.position;
                        // Chips start half a block from the cell centre toward the camera, on the
                        // side the player is looking at.
                        Vector3 toward = (player.cam.position - pos).normalized;
                        var blk = world.GetBlock(cell.x, cell.y, cell.z);
                        Burst(BlockColor(blk), pos + toward * .5f, 1, .30f, 1.6f);
                        // The dig sound plays on every second chip, about once every 0.26 s.
                        if (++chipCount % 2 == 0) Game.I.audio.Dig(blk, pos);
                    }
                }
            }
            else crackT.gameObject.SetActive(false);

            // Walking backwards lets RemoveAt drop entries without skipping the next one.
            for (int i = live.Count - 1; i >= 0; i--)
            {
                var p = live[i]; p.life -= dt;
                if (p.life <= 0) { p.t.gameObject.SetActive(false); pool.Push(p); live.RemoveAt(i); continue; }
                p.vel.y -= 20 * dt;
                Vector3 np = p.pos + p.vel * dt;
                // If the next position is inside a solid block, the particle stays put. Horizontal
                // speed drops to 40% and vertical speed reverses at 30%, which makes it bounce.
                if (Blocks.IsSolid(world.GetBlock(Mathf.FloorToInt(np.x), Mathf.FloorToInt(np.y), Mathf.FloorToInt(np.z))))
                    p.vel = Vector3.Scale(p.vel, new Vector3(.4f, -.3f, .4f));
                else p.pos = np;
                // Full size until the last 40% of life, then a linear shrink. With max 1 and life
                // 0.2, the scale is 0.5 of size.
                float s = p.size * Mathf.Clamp01(p.life / (p.max * .4f));   // shrink near the end
                p.t.position = p.pos; p.t.localScale = Vector3.one * Mathf.Max(.01f, s);
                // The angle is the spin rate in degrees per second times the time elapsed since
                // spawn.
                p.t.rotation = Quaternion.AngleAxis(p.spin * (p.max - p.life), p.axis);
            }
        }
    }
}
