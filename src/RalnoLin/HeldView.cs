/*
 * Draws the first-person hand or the held item as children of one root parented to the camera, so
 * every offset is in camera space. Init must run first: it sets the game, player and camera
 * references, builds the arm and item objects, and stores the starting view angles. Each
 * LateUpdate works out what is held and rebuilds the item mesh only when that changes. It then
 * adds idle sway, walk bob, mouse lag, a switch dip, and the swing or eat motions started by Swing
 * into the root's local pose.
 */
using UnityEngine;

namespace RalnoLin {

  /* Main visible + bras en vue 1re personne (mesh main dédié ; objet tenu en mesh
     à part pour blocs cubiques/cross/torche). */
  public class HeldView : MonoBehaviour {
    Game g;
    PlayerController p;
    Transform cam;
    Transform root, armT, itemT;
    MeshFilter itemMF;
    MeshRenderer itemMR, armMR;
    MeshFilter armMF;
    Material itemMat, armMat;
    bool ownMesh;
    string key = "";
    float swingKind = 0, swingT = 2f;
    float dip = 0, bobT, eatT;
    int lastSlot = -1;
    float prevYaw, prevPitch;
    Vector2 lag;

    /// <summary>
    /// Uses the saved skin tone and shirt, clamped into the colour tables, or tone 1 and shirt 0
    /// when there is no game or settings.
    /// </summary>
    static ModelBuilder ArmModel() {
      var s = Game.I != null ? Game.I.settings : null;
      int tone = s != null ? Mathf.Clamp(s.skinTone, 0, Skins.Tones.Length - 1) : 1;
      int shirt = s != null ? Mathf.Clamp(s.skinShirt, 0, Skins.Shirts.Length - 1) : 0;
      return new ModelBuilder()
        .Box(new Vector3(0, 0, -0.12f), new Vector3(0.17f, 0.17f, 0.36f), Skins.Shirts[shirt])
        .Box(new Vector3(0, 0, 0.17f), new Vector3(0.15f, 0.15f, 0.24f), Skins.Tones[tone]);
    }

    /* Reconstruit le mesh de la main (skin changé en jeu). */
    public void RefreshArm() {
      if (armMF == null) return;
      // Frees the previous arm mesh, including the one built in Init, before putting in the new
      // one.
      if (armMF.sharedMesh != null) Destroy(armMF.sharedMesh);
      armMF.sharedMesh = ArmModel().ToMesh("arm" + Time.frameCount);
    }

    public void Init(Game game, PlayerController player, Transform camera) {
      g = game;
      p = player;
      cam = camera;
      string shader = "Shaders/AetherionHeld";
      itemMat = Mats.Make(shader, g.world.Atlas);
      armMat = Mats.Make(shader, Texture2D.whiteTexture);

      root = new GameObject("HeldRoot").transform;
      // Passing false keeps the root's local pose at zero relative to the camera, which the pose
      // math in LateUpdate builds on.
      root.SetParent(cam, false);

      var arm = ArmModel();
      var armGo = new GameObject("Arm");
      armT = armGo.transform;
      armT.SetParent(root, false);
      armMF = armGo.AddComponent<MeshFilter>();
      armMF.sharedMesh = arm.ToMesh("arm");
      armMR = armGo.AddComponent<MeshRenderer>();
      armMR.sharedMaterial = armMat;
      Setup(armMR);

      var itemGo = new GameObject("Item");
      itemT = itemGo.transform;
      itemT.SetParent(root, false);
      itemMF = itemGo.AddComponent<MeshFilter>();
      itemMR = itemGo.AddComponent<MeshRenderer>();
      itemMR.sharedMaterial = itemMat;
      Setup(itemMR);

      prevYaw = p.yaw;
      prevPitch = p.pitch;
    }

    static void Setup(MeshRenderer r) {
      r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
      r.receiveShadows = false;
    }

    /* kind : 0 coup (bras seul), 1 frappe (+ objet), 2 manger (objet) */
    public void Swing(int kind) {
      // Eating uses its own 0.6 s timer, so it neither starts nor cuts off a running swing.
      if (kind == 2) {
        eatT = 0.6f;
        return;
      }
      swingKind = kind;
      swingT = 0f;
    }

    /// <summary>
    /// The key differs for each held item or block, and between survival ("i"+id) and creative
    /// ("b"+block), so any change triggers a rebuild; "none" means an empty survival slot.
    /// </summary>
    void Current(out bool isBlock, out B block, out int tile, out string k) {
      isBlock = false;
      block = B.Air;
      tile = 0;
      k = "none";
      if (g.survival) {
        var s = p.inv.slots[p.slot];
        if (s.Empty) return;
        var info = Items.Info(s.id);
        k = "i" + (int)s.id;
        if (info.isBlock && !info.flat) {
          isBlock = true;
          block = info.block;
        } else tile = info.tile;
      } else {
        block = g.hotbar[p.slot];
        k = "b" + (int)block;
        if (block == B.Torch) {
          isBlock = false; /* torche = croix (flat) sur mesh custom */
          tile = 66;
        } else if (Blocks.IsPlant(block)) {
          isBlock = false;
          tile = Blocks.Tile(block, 0);
        } else isBlock = true;
      }
    }

    void Rebuild(bool isBlock, B block, int tile) {
      // ownMesh says whether the current item mesh was built here and so may be destroyed; the
      // extruded mesh below sets it false and is never destroyed here.
      if (ownMesh && itemMF.sharedMesh != null) Destroy(itemMF.sharedMesh);
      ownMesh = true;
      var m = new ModelBuilder();
      if (isBlock && Blocks.IsShaped(block)) {
        int n = Blocks.Boxes(block, Blocks.BoxMin, Blocks.BoxMax);
        for (int i = 0; i < n; i++) {
          var mn = Blocks.BoxMin[i];
          var mx = Blocks.BoxMax[i];
          // Maps the unit-cube box to a 0.24 cube centred on the root; a box from (0,0,0) to
          // (1,0.5,1) gives centre (0,-0.06,0) and size (0.24,0.12,0.24).
          m.TexBox(((mn + mx) * 0.5f - new Vector3(0.5f, 0.5f, 0.5f)) * 0.24f, (mx - mn) * 0.24f,
            Blocks.Tile(block, 0), Blocks.Tile(block, 1), Blocks.Tile(block, 2));
        }
      } else if (isBlock) {
        m.TexBox(Vector3.zero, Vector3.one * 0.24f, Blocks.Tile(block, 0), Blocks.Tile(block, 1),
          Blocks.Tile(block, 2));
      } else {
        itemMF.sharedMesh = ModelBuilder.ExtrudedMesh(g.world.Atlas, tile, 0.5f, 0.06f);
        ownMesh = false;
        return;
      }
      itemMF.sharedMesh = m.ToMesh("held");
    }

    void LateUpdate() {
      if (g == null || !g.Started) {
        root.gameObject.SetActive(false);
        return;
      }
      // Hidden while paused, dead or with the head submerged; the return skips all timers, which
      // resume on the next shown frame.
      bool show = !g.paused && !p.dead && !p.headUnder;
      root.gameObject.SetActive(show);
      if (!show) return;
      float dt = Time.deltaTime;
      if (itemMat.mainTexture != g.world.Atlas) itemMat.mainTexture = g.world.Atlas;

      Current(out bool isBlock, out var block, out int tile, out string k);
      if (k != key) {
        // No rebuild for "none": the arm shows and the item object is hidden.
        if (k != "none") Rebuild(isBlock, block, tile);
        key = k;
        dip = 0.45f;
      }
      if (p.slot != lastSlot) {
        lastSlot = p.slot;
        dip = 0.45f;
      }
      bool fist = k == "none";
      armT.gameObject.SetActive(fist);
      itemT.gameObject.SetActive(!fist);

      float speed = new Vector2(p.vel.x, p.vel.z).magnitude;
      bool walking = p.onGround && speed > 0.3f && !g.UiOpen;
      bobT += (walking ? speed : 0) * dt * 1.7f;
      float bobK = walking ? Mathf.Clamp01(speed / 4.6f) : 0f;

      /* inertie de la main au mouvement de souris */
      Vector2 rot = new Vector2(Mathf.DeltaAngle(prevYaw, p.yaw), p.pitch - prevPitch);
      prevYaw = p.yaw;
      prevPitch = p.pitch;
      // Angles are still stored above, so closing the UI causes no sudden jump in lag.
      if (g.UiOpen) rot = Vector2.zero;
      // DeltaAngle handles yaw wrap-around; the turn is capped at 6 degrees, then eased in so the
      // hand trails fast mouse moves.
      lag = Vector2.Lerp(lag, Vector2.ClampMagnitude(rot, 6f), dt * 12f);

      // A dip of 0.45 drops the hand 0.27 and fades out in about 0.17 s.
      dip = Mathf.MoveTowards(dip, 0, dt * 2.6f);
      // A punch runs swingT from 0 to past 1 in 0.3 s and a strike in 0.22 s; it starts at 2, so
      // no swing plays at first.
      if (swingT <= 1f) swingT += dt / (swingKind == 1f ? 0.22f : 0.3f);
      if (eatT > 0) eatT -= dt;

      /* position en espace caméra */
      Vector3 pos = fist ? new Vector3(0.36f, -0.34f, 0.44f)
        : isBlock ? new Vector3(0.4f, -0.34f, 0.66f) : new Vector3(0.34f, -0.17f, 0.66f);
      Quaternion rot2 = fist ? Quaternion.Euler(12, -14, 0)
        : isBlock ? Quaternion.Euler(8, -35, 0) : Quaternion.Euler(-8, -42, 14);
      pos.y += Mathf.Sin(Time.time * 1.3f) * 0.004f;
      pos.x += Mathf.Sin(bobT) * 0.022f * bobK;
      pos.y += -Mathf.Abs(Mathf.Cos(bobT)) * 0.03f * bobK;
      pos.x += -lag.x * 0.006f;
      pos.y += lag.y * 0.006f;
      pos.y -= dip * 0.6f;
      rot2 *= Quaternion.Euler(dip * 40f - lag.y * 0.8f, lag.x * 0.8f, 0);

      if (swingT <= 1f) {
        float a = Mathf.Sin(swingT * Mathf.PI);
        if (swingKind == 0f) {                       /* coup : ample */
          pos += new Vector3(-0.22f * a, -0.12f * a, 0.12f * a);
          rot2 *= Quaternion.Euler(-62f * a, -18f * a, 22f * a);
        } else {                                     /* frappe : abaissement + coup */
          pos += new Vector3(-0.08f * a, -0.05f * a, 0.1f * a);
          rot2 *= Quaternion.Euler(-18f * a, 0, 0);
        }
      }
      if (eatT > 0f) {                               /* manger : objet vers la bouche */
        // Ramps in and out over about 0.17 s at each end: at eatT 0.5, min(0.5, 0.1) × 6 = 0.6.
        float k2 = Mathf.Clamp01(Mathf.Min(eatT, 0.6f - eatT) * 6f);
        pos += new Vector3(-0.24f * k2, 0.2f * k2 + Mathf.Sin(Time.time * 40f) * 0.012f * k2,
          -0.1f * k2);
        rot2 *= Quaternion.Euler(-35f * k2, 0, 0);
      }
      root.localPosition = pos;
      root.localRotation = rot2;
    }
  }
}
