/*
 * Builds the test start of a session from the qa settings on this partial Game class. ApplyQaStart
 * sets time, start position, view, inventory, held slot and food. FindBiome supplies the start
 * position when only a biome name is given, and QaMenuScreen turns qaScreen into a menu page.
 * QaOnReady returns at once unless qa is set; otherwise it stages scenes around the player: mobs,
 * torches, a farm, ruin or cavern views, a shape showcase, a water test, and furnace, chest or
 * trade screens. Scenes that write blocks with PutQuiet then rebuild the meshes of nearby chunks
 * that are already meshed.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace RalnoLin {
public partial class Game : MonoBehaviour {

    // Recherche d'un biome en spirale autour de l'origine (angle = 2.4·i,
    // r = 14·√i, i < 6000). Repli = origine.
    Vector3 FindBiome(string kind) {
        // Walks a spiral of up to 6000 sample points: the angle grows by 2.4 rad per step and the
        // radius by the square root, so the points spread evenly over the area. For example, i =
        // 100 gives r = 140, and the last point, i = 5999, sits about 1084 blocks out. The first
        // point that meets the test wins.
        for (int i = 0; i < 6000; i++) {
            float a = i * 2.4f, r = 14f * Mathf.Sqrt(i);
            int x = Mathf.RoundToInt(Mathf.Cos(a) * r), z = Mathf.RoundToInt(Mathf.Sin(a) * r);
            int ht = WorldGen.Height(x, z);
            float temp = WorldGen.Temperature(x, z);
            // Desert needs temperature above 0.62 and height from 29 to 49. Its y of 0 tells
            // ApplyQaStart to place the player on the ground.
            if (kind == "desert" && temp > 0.62f && ht >= 29 && ht < 50)
                return new Vector3(x + .5f, 0, z + .5f); // y = 0 : posé au sol
            // Ice returns a fixed y of 32, which ApplyQaStart keeps as it is.
            if (kind == "ice" && temp < 0.33f && ht < 24)
                return new Vector3(x + .5f, 32f, z + .5f);
        }
        // Reached when no point matches, including for any kind other than "desert" or "ice". The
        // y of 0 makes ApplyQaStart drop this origin onto the ground as well.
        return new Vector3(0, 0, 0);
    }

    void ApplyQaStart() {
        // A negative qaTime means no time override.
        if (qaTime >= 0f) time = qaTime;
        // An explicit qaPos takes precedence, and the biome search runs only when no position was
        // given.
        if (qaBiome != null && qaPos == null) qaPos = FindBiome(qaBiome);
        if (qaPos.HasValue) {
            var p = qaPos.Value;
            // A y of 0 or less means "on the ground": the terrain height at the floored x,z plus
            // 2. For example, (10.5, 0, -3.5) over height 35 gives y = 37.
            if (p.y <= 0f) p.y = WorldGen.Height(Mathf.FloorToInt(p.x), Mathf.FloorToInt(p.z)) + 2;
            StartPos = p;
            // The player flies unless qaNoFly or survival is set.
            player.fly = !qaNoFly && !survival; // survie = marche (gravité + saut)
        }
        if (qaLook != null) { player.yaw = qaLook.Value.x; player.pitch = qaLook.Value.y; }
        // Either flag fills the same inventory. The adds append to whatever the inventory already
        // holds.
        if (qaInv || qaItems) {
            var b = player.inv;
            b.Add(ItemId.Log, 12); b.Add(ItemId.Planks, 9); b.Add(ItemId.Stick, 5);
            b.Add(ItemId.StonePick); b.Add(ItemId.WoodSword);
            b.Add(ItemId.Apple, 3); b.Add(ItemId.Cobble, 20); b.Add(ItemId.Flesh, 2);
            b.Add(ItemId.WoodAxe);
            // Assumes the nine Add calls above each took their own slot, in order, in an empty
            // inventory, so the axe is at index 8. Reordering them, or starting with items already
            // present, moves the wear onto another item.
            b.slots[8].dur = 25; // usure sur la hache (case 8) pour valider la barre de durabilité
            b.Add(ItemId.IronIngot, 6); b.Add(ItemId.GoldIngot, 3); b.Add(ItemId.Diamond, 4);
            b.Add(ItemId.IronPick);
            b.Add(ItemId.DiamondSword); b.Add(ItemId.Table);
            b.Add(ItemId.Bow); b.Add(ItemId.Arrow, 24);
            b.Add(ItemId.SpearStone); b.Add(ItemId.SpearIron); b.Add(ItemId.SpearDiamond);
            b.Add(ItemId.MaceIron); b.Add(ItemId.MaceDiamond);
            b.Add(ItemId.Shears);
            b.Add(ItemId.Furnace); b.Add(ItemId.Glass, 8); b.Add(ItemId.Torch, 16);
            b.Add(ItemId.Chest, 2); b.Add(ItemId.Bed); b.Add(ItemId.Leather, 6);
            b.Add(ItemId.Bucket, 3); b.Add(ItemId.WaterBucket); b.Add(ItemId.LavaBucket);
            b.Add(ItemId.FencePlanks, 3); b.Add(ItemId.WallBrick, 6); b.Add(ItemId.TrapPlanks, 2);
            b.Add(ItemId.StairsPlanks, 4); b.Add(ItemId.SlabCobble, 6); b.Add(ItemId.Door, 3);
            b.Add(ItemId.RoofRed, 8);
            b.Add(ItemId.StairsDarkPlanks, 4); b.Add(ItemId.SlabSandstone, 6); b.Add(ItemId.StairsBrick, 4);
            b.Add(ItemId.RoofSlate, 8);
            b.Add(ItemId.IronOre, 7); b.Add(ItemId.GoldOre, 2);
            b.Add(ItemId.RawMeat, 3); b.Add(ItemId.CookedMeat, 2);
            // Armor is written straight into the armor array rather than through Add.
            b.armor[1] = ItemStack.Make(ItemId.IronChest); b.armor[0] = ItemStack.Make(ItemId.DiamondHelmet);
            // These two pieces go into the inventory, not into armor slots.
            b.Add(ItemId.IronBoots); b.Add(ItemId.GoldHelmet);
        }
        if (qaSlot >= 0) player.slot = qaSlot;
        // Health is only ever lowered here, capped at 13.5, and never raised.
        if (qaFood >= 0f) { player.food = qaFood; player.health = Mathf.Min(player.health, 13.5f); }
    }

    /// <summary>
    /// Maps the qaScreen string to a menu page. A null or unknown value falls back to Page.Main.
    /// "worlds" also loads the world list, and "create" presets the name field.
    /// </summary>
    void QaMenuScreen() {
        switch (qaScreen) {
            case "worlds": screen = Page.Worlds; worldList = WorldSlots.List(); break;
            case "create": newName = "Monde 1"; screen = Page.Create; break;
            case "options": screen = Page.Options; break;
            case "credits": screen = Page.Credits; break;
            case "news": screen = Page.News; break;
            case "wiki": screen = Page.Wiki; break;
            case "skin": screen = Page.Skin; break;
            case "multi": screen = Page.Multi; break;
            default: screen = Page.Main; break;
        }
        // Whatever the page, Back leads to the main menu.
        backScreen = Page.Main;
    }

    void QaOnReady() {
        if (!qa) return;
        // qaMobsDone makes the mob spawn happen once, even if QaOnReady runs again. None of the
        // later steps have this guard.
        if ((qaMobs || qaAnimals) && !qaMobsDone) {
            qaMobsDone = true;
            mobs.SpawnQa(player.pos, player.yaw, qaAnimals);
        }
        if (qaInv) {
            // Établi à côté du joueur (sauf écran « notable ») + inventaire ouvert.
            if (qaScreen != "notable") {
                int bx = Mathf.FloorToInt(player.pos.x) + 2, bz = Mathf.FloorToInt(player.pos.z);
                int by = Mathf.FloorToInt(player.pos.y);
                world.SetBlock(bx, by, bz, B.Table);
            }
            invUI.OpenInventory(); invOpen = true;
            invUI.qaHoverSlot = qaHover;
        }
        if (qaMap) { mapOpen = true; UpdateCursor(); }
        // qaRain 2 passes true to Force and sets Flash to 0.8. qaRain 1 passes false and clears
        // Flash.
        if (qaRain > 0) { Weather.Force(1f, qaRain == 2); Weather.Flash = qaRain == 2 ? 0.8f : 0f; }
        if (qaPause) {
            paused = true;
            // options, achievements, wiki and credits each get their own page. Any other qaScreen
            // shows the pause page.
            screen = qaScreen == "options" ? Page.Options : qaScreen == "achievements" ? Page.Achievements
                : qaScreen == "wiki" ? Page.Wiki : qaScreen == "credits" ? Page.Credits : Page.Pause;
        }
        if (qaTorches) {
            // The forward and right vectors come from yaw alone, so the offsets stay horizontal
            // whatever the pitch.
            var fwd = Quaternion.Euler(0, player.yaw, 0) * Vector3.forward;
            var rgt = Quaternion.Euler(0, player.yaw, 0) * Vector3.right;
            Vector3[] sp = {
                player.pos + fwd * 4 + rgt * 2, player.pos + fwd * 7 - rgt * 3,
                player.pos + fwd * 10 + rgt * 1, player.pos + fwd * 3 - rgt * 5
            };
            foreach (var s in sp) {
                int sx = Mathf.FloorToInt(s.x), sz = Mathf.FloorToInt(s.z);
                // Scans down from 4 blocks above the feet to the first solid block and puts the
                // torch on top of it. If no solid block is found, sy stops at 1 and the torch
                // lands at y = 2.
                int sy = Mathf.FloorToInt(player.pos.y) + 4;
                while (sy > 1 && !Blocks.IsSolid(world.GetBlock(sx, sy, sz))) sy--;
                world.SetBlock(sx, sy + 1, sz, B.Torch);
            }
        }
        // The breeding pens are skipped when qaVillageFarm is set.
        if (qaBreed && !qaVillageFarm) QaSpawnBreed(4f);
        if (qaShowcase) QaSpawnShowcase();
        if (qaColony) QaSpawnColony();
        if (qaCreatures) QaSpawnCreatures();
        if (qaBench > 0) QaSpawnBench(qaBench);
        if (qaFarm) {
            var hoes = new[] {
                ItemId.WoodHoe, ItemId.IronHoe, ItemId.DiamondHoe,
                ItemId.Seeds, ItemId.Wheat, ItemId.Bread, ItemId.Carrot, ItemId.Potato,
                ItemId.BakedPotato, ItemId.RawFish, ItemId.CookedFish, ItemId.FishingRod,
                ItemId.StoneHoe, ItemId.GoldHoe };
            // The inventory is cleared first, so the farm kit replaces anything qaInv added.
            player.inv.Clear();
            for (int k = 0; k < hoes.Length; k++)
                player.inv.Add(hoes[k],
                    Items.Info(hoes[k]).maxStack > 1 ? 12 : 1);
            var fwdQ = Quaternion.Euler(0, player.yaw, 0) * Vector3.forward;
            var rgtQ = Quaternion.Euler(0, player.yaw, 0) * Vector3.right;
            for (int col = 0; col < 3; col++)
             for (int row = 0; row < 4; row++) {
                // The grid is 3 columns by 4 rows: columns at 3, 4.2 and 5.4 ahead, rows at -1.7,
                // -0.6, 0.5 and 1.6 to the right, each snapped to a block by flooring.
                var s = player.pos + fwdQ * (3 + col * 1.2f) + rgtQ * (row * 1.1f - 1.7f);
                int sx = Mathf.FloorToInt(s.x), sz = Mathf.FloorToInt(s.z);
                int sy = Mathf.FloorToInt(player.pos.y) + 4;
                while (sy > 1 && !Blocks.IsSolid(world.GetBlock(sx, sy, sz))) sy--;
                // The solid block found is turned into farmland, and the crop for this (col, row)
                // pair goes directly above it.
                world.SetBlock(sx, sy, sz, B.Farmland);
                world.SetBlock(sx, sy + 1, sz, Blocks.Crop(col, row));
            }
        }
        if (qaRuin || qaCavern) {
            // If both flags are set, the ruin view wins and the cavern is not searched.
            if (qaRuin) {
                // Ruine déjà générée la plus proche de l'origine (pas garanti
                // autour du spawn) : caméra posée en surplomb.
                Ruin best = null;
                float bd2 = float.MaxValue;
                // Checks all 13×13 cells from -6 to 6 and keeps the ruin whose centre is nearest
                // the world origin.
                for (int gx = -6; gx <= 6; gx++)
                    for (int gz = -6; gz <= 6; gz++) {
                        var ru = RuinGen.Get(gz, gx);
                        if (ru == null) continue;
                        // Squared distance is enough for comparing. Casting to float before
                        // multiplying keeps large coordinates from overflowing int.
                        float d = (float)ru.cx * ru.cx + (float)ru.cz * ru.cz;
                        if (d < bd2) { bd2 = d; best = ru; }
                    }
                if (best != null) {
                    // The camera goes 8 blocks along +x, 6 above gy and 8 along -z from the ruin
                    // centre, turned by yaw -45 and tilted down 24.
                    player.pos = new Vector3(best.cx + 8f, best.gy + 6f, best.cz - 8f);
                    player.vel = Vector3.zero; player.yaw = -45f; player.pitch = 24f;
                    qaIdle = 0f;
                    Debug.Log("QA ruine type " + best.kind + " en " + best.cx + "," + best.cz);
                }
            } else {
                // Caverne déjà générée la plus proche (pas garanti autour du spawn).
                Vector3Int place = default; float bx;
                bool found = false;
                // The !found conditions stop both loops at the first cell in scan order, starting
                // at (-3,-3), for which Info reports a cavern. The nearest one is not searched
                // for. If none of the 49 cells reports one, the player is not moved.
                for (int gx = -3; gx <= 3 && !found; gx++)
                    for (int gz = -3; gz <= 3 && !found; gz++)
                        found = CavernGen.Info(gz, gx, out place, out bx);
                if (found) {
                    player.pos = new Vector3(place.x + 0.5f, place.y + 0.5f, place.z + 0.5f);
                    player.vel = Vector3.zero; player.yaw = 30f; player.pitch = 8f;
                    qaIdle = 0f;
                    Debug.Log("QA caverne en " + place);
                }
            }
        }
        if (qaShapes) {
            // Banc de formes : on vide un volume devant le joueur puis on y pose
            // escaliers, dalles, coffres, une maison, clôtures, trappes, rails,
            // un bassin et des véhicules.
            var fwdS = Quaternion.Euler(0, player.yaw, 0) * Vector3.forward;
            // The showcase origin is 7 blocks ahead along the view and 2 above the feet.
            int ox = Mathf.FloorToInt(player.pos.x + fwdS.x * 7f);
            int oz = Mathf.FloorToInt(player.pos.z + fwdS.z * 7f);
            int oy = Mathf.FloorToInt(player.pos.y) + 2;
            // dégage le volume (air + sol herbe/terre)
            for (int zz = -4; zz <= 12; zz++)
                for (int xx = -4; xx <= 14; xx++) {
                    // Clears a 19 by 17 block area, 10 high, and lays grass over dirt under it.
                    for (int yy = oy; yy <= oy + 9; yy++)
                        world.PutQuiet(ox + xx, yy, oz + zz, B.Air, out _);
                    world.PutQuiet(ox + xx, oy - 1, oz + zz, B.Grass, out _);
                    world.PutQuiet(ox + xx, oy - 2, oz + zz, B.Dirt, out _);
                }
            // escaliers : 4 orientations (q=0..3)
            for (int q = 0; q < 4; q++)
                world.PutQuiet(ox + q * 2, oy, oz,
                    Blocks.Stairs(q == 0 ? 0 : q == 1 ? 6 : q == 2 ? 2 : 3, q), out _);
            // rangée de dalles (8 types)
            for (int k = 0; k < 8; k++)
                world.PutQuiet(ox + k, oy, oz + 2, Blocks.Slab(k), out _);
            // rangée d'escaliers (8 types, orientations en rotation)
            for (int i = 0; i < 8; i++)
                world.PutQuiet(ox + i, oy, oz + 4, Blocks.Stairs(i, i % 4), out _);
            // deux coffres voisins
            for (int i = 0; i < 2; i++)
                world.PutQuiet(ox + 11, oy, oz + i, B.Chest, out _);
            // --- maison 5×5 : murs de planches, fenêtres de verre, porte ---
            int hx = ox, hz = oz + 7;
            for (int xx = 0; xx < 5; xx++)
                for (int zz = 0; zz < 5; zz++)
                    for (int yy = 0; yy < 3; yy++) {
                        // For cells inside the outline, break leaves the height loop, so only the
                        // 5×5 perimeter gets walls.
                        if (xx != 0 && xx != 4 && zz != 0 && zz != 4) break;
                        // At the middle height, the centre block of each wall becomes glass,
                        // except the front centre (zz = 0, xx = 2), which is kept for the door.
                        world.PutQuiet(hx + xx, oy + yy, hz + zz,
                            yy == 1 && ((xx == 2 || zz == 2) && !(zz == 0 && xx == 2))
                                ? B.Glass : B.Planks, out _);
                    }
            // The lower and upper door halves differ only in the third argument.
            world.PutQuiet(hx + 2, oy, hz + 0, Blocks.Door(2, false, false, false), out _);
            world.PutQuiet(hx + 2, oy + 1, hz + 0, Blocks.Door(2, false, true, false), out _);
            // toit à pignons rouges : deux versants en vis-à-vis (côtés est/ouest)
            for (int k = -1; k <= 5; k++) {
                // k runs from -1 to 5, so the roof overhangs the 5-deep house by one block at each
                // end. The layer at oy+3 sits directly on top of the 3-high walls.
                world.PutQuiet(hx - 1, oy + 3, hz + k, Blocks.Stairs(6, 1), out _);
                world.PutQuiet(hx + 5, oy + 3, hz + k, Blocks.Stairs(6, 3), out _);
                world.PutQuiet(hx, oy + 3, hz + k, Blocks.Stairs(6, 1), out _);
                world.PutQuiet(hx + 4, oy + 3, hz + k, Blocks.Stairs(6, 3), out _);
                world.PutQuiet(hx + 1, oy + 4, hz + k, Blocks.Stairs(6, 1), out _);
                world.PutQuiet(hx + 3, oy + 4, hz + k, Blocks.Stairs(6, 3), out _);
                // The ridge at the centre column and the filler at oy+3 between the stair pairs
                // close the roof.
                world.PutQuiet(hx + 2, oy + 4, hz + k, B.RoofRed, out _);
                for (int xx = 1; xx <= 3; xx++) world.PutQuiet(hx + xx, oy + 3, hz + k, B.RoofRed, out _);
            }
            // --- clôtures + pierre + trappes fermée/ouverte/haute
            // + marches + dalle haute / dalle basse ---
            for (int i = 0; i < 4; i++)
                world.PutQuiet(ox + i, oy, oz + 6, B.FenceWood, out _);
            world.PutQuiet(ox + 3, oy, oz + 5, B.FenceWood, out _);
            for (int i = 0; i < 5; i++)
                world.PutQuiet(ox + 5 + i, oy, oz + 6, B.WallCobble + i, out _);
            world.PutQuiet(ox + 10, oy, oz + 6, B.Stone, out _);
            world.PutQuiet(ox + 11, oy, oz + 6,
                Blocks.Trap(0, false, false, 2), out _);                    // fermée
            world.PutQuiet(ox + 12, oy, oz + 6, Blocks.Trap(0, false, true, 2), out _);  // ouverte
            world.PutQuiet(ox + 13, oy, oz + 6, Blocks.Trap(1, true, false, 2), out _);  // haute
            // Grass is restored under the stair and slab samples.
            for (int xx = 0; xx < 3; xx++)
                for (int zz = 0; zz < 3; zz++)
                    world.PutQuiet(ox + 8 + xx, oy - 1, oz + 8 + zz, B.Grass, out _);
            world.PutQuiet(ox + 8, oy, oz + 8, Blocks.Stairs(1, 0), out _);
            world.PutQuiet(ox + 8, oy, oz + 9, Blocks.Stairs(1, 1), out _);
            world.PutQuiet(ox + 10, oy, oz + 9, Blocks.Stairs(6, 0), out _);
            world.PutQuiet(ox + 10, oy, oz + 8, Blocks.Stairs(6, 1), out _);
            world.PutQuiet(ox + 12, oy, oz + 9, Blocks.SlabTop(0), out _);
            world.PutQuiet(ox + 13, oy, oz + 9, Blocks.Slab(0), out _);
            // --- rail droit + virage, bassin d'eau ---
            for (int i = 0; i <= 5; i++)
                world.PutQuiet(ox + i, oy, oz - 3, Blocks.Rail(1), out _);        // ouest→est
            // The straight rail runs along +x up to ox+5, turns at ox+6, and continues toward +z.
            world.PutQuiet(ox + 6, oy, oz - 3, Blocks.Rail(5), out _);            // virage
            world.PutQuiet(ox + 6, oy, oz - 2, Blocks.Rail(0), out _);            // nord-sud
            world.PutQuiet(ox + 6, oy, oz - 1, Blocks.Rail(0), out _);
            // chariot + bateau + cheval
            var cart = vehicles.Spawn(VehicleKind.Cart, new Vector3(ox + 2.5f, oy + 0.13f, oz - 2.5f), 90);
            cart.dirX = 1; cart.dirZ = 0;
            for (int x = -1; x <= 3; x++)
                for (int z = 0; z <= 4; z++) {
                    bool rim = x == -1 || x == 3 || z == 0 || z == 4;
                    // The loop's x index moves along world z and its z index along world x. This
                    // gives a 5×5 basin over world x ox+9..ox+13 and z oz-4..oz, with a cobble rim
                    // two high around a 3×3 pool of water.
                    world.PutQuiet(ox + 9 + z, oy, oz - 3 + x, rim ? B.Cobble : B.Water, out _);
                    if (rim) world.PutQuiet(ox + 9 + z, oy + 1, oz - 3 + x, B.Cobble, out _);
                }
            // (ox+11.5, oz-0.5) is the centre cell of the pool.
            vehicles.Spawn(VehicleKind.Boat, new Vector3(ox + 11.5f, oy + 0.88f, oz - 0.5f), 30);
            var horse = mobs.Create(MobKind.Horse, new Vector3(ox + 3.5f, oy + 0.02f, oz - 0.5f), 1);
            horse.tame = true; horse.saddled = true; horse.saddleT.gameObject.SetActive(true); horse.yaw = 200;
            // >> 4 floors to 16-wide chunk columns, negative coordinates included. The range of -2
            // to +3 covers the cleared area, which reaches 14 blocks toward +x and 12 toward +z.
            for (int cz = (oz >> 4) - 2; cz <= (oz >> 4) + 3; cz++)
                for (int cx = (ox >> 4) - 2; cx <= (ox >> 4) + 3; cx++) {
                    var c = world.GetChunk(cx, cz);
                    if (c != null && c.meshed) Mesher.Build(world, c);
                }
            // on se place près du rail
            player.pos = new Vector3(ox + 5.5f, oy + .2f, oz - 3);
        }
        if (qaWater) {
            // Eau isolée : plateau de pierre, pilier de pavés 3×3 surmonté d'une
            // source ; l'eau s'écoule puis le joueur est posé en biais.
            var fwdW = Quaternion.Euler(0, player.yaw, 0) * Vector3.forward;
            // The water test origin is 6 blocks ahead and 2 above the feet.
            int ox = Mathf.FloorToInt(player.pos.x + fwdW.x * 6f);
            int oz = Mathf.FloorToInt(player.pos.z + fwdW.z * 6f);
            int oy = Mathf.FloorToInt(player.pos.y) + 2;
            // Clears a 19×19 area from oy-1 upward, then lays a stone floor at oy-1.
            for (int x = -9; x <= 9; x++)
                for (int z = -9; z <= 9; z++) {
                    for (int y = oy - 1; y <= oy + 8; y++)
                        world.PutQuiet(ox + x, y, oz + z, B.Air, out _);
                    world.PutQuiet(ox + x, oy - 1, oz + z, B.Stone, out _);
                }
            for (int x = -1; x <= 1; x++)
                for (int z = -1; z <= 1; z++)
                    for (int y = oy; y <= oy + 2; y++)
                        world.PutQuiet(ox + z, y, oz + x, B.Cobble, out _);
            world.PutQuiet(ox, oy + 3, oz, B.Water, out _);
            // Settle runs before the chunks are remeshed, so the rebuilt meshes include the water
            // that has spread.
            Fluids.Settle(world, 40);
            // The player stands 6 blocks toward -x and -z from the pillar, level with the source.
            player.pos = new Vector3(ox + 0.5f - 6f, oy + 3f, oz + 0.5f - 6f);
            for (int cz = (oz >> 4) - 1; cz <= (oz >> 4) + 1; cz++)
                for (int cx = (ox >> 4) - 1; cx <= (ox >> 4) + 1; cx++) {
                    var c = world.GetChunk(cx, cz);
                    if (c != null && c.meshed) Mesher.Build(world, c);
                }
        }
        if (qaScreen == "furnace") {
            // The furnace at (0,5,0) is given input, fuel, output and a partly used burn and
            // progress, so every part of the furnace screen has data to show.
            var f = furnaces.Open(new Vector3Int(0, 5, 0));
            f.input = ItemStack.Make(ItemId.IronOre, 7);
            f.fuel = ItemStack.Make(ItemId.CoalItem, 3);
            f.output = ItemStack.Make(ItemId.IronIngot, 4);
            f.burn = 30f; f.burnMax = 48f; f.progress = 3.5f;
            player.inv.Add(ItemId.CoalItem, 12); player.inv.Add(ItemId.RawMeat, 6);
            player.inv.Add(ItemId.Sand, 20);
            invUI.OpenFurnace(f); invOpen = true;
        }
        if (qaScreen == "chest") {
            chests.Place(new Vector3Int(0, 5, 0));
            OpenChestDemo();
        }
        if (qaScreen == "trade") {
            // Trades.For(1) supplies the offers, and the two strings are the trader's displayed
            // name and greeting.
            invUI.OpenTrade(Trades.For(1), "Forgeron", "Bonjour, voyageur !");
            invOpen = true;
        }
    }

    // Vache/cochon/poulet dans l'axe de visée : par espèce deux adultes
    // prêts à se reproduire + un bébé, tous apprivoisés.
    void QaSpawnBreed(float dist) {
        // Pens are spaced 1.8 blocks apart along the view, starting at dist. In each pen the two
        // adults stand 1.3 blocks apart, with the baby 1.3 blocks to the right.
        var fwd = Quaternion.Euler(0, player.yaw, 0) * Vector3.forward;
        var rgt = Quaternion.Euler(0, player.yaw, 0) * Vector3.right;
        MobKind[] ks = { MobKind.Cow, MobKind.Pig, MobKind.Chicken };
        for (int i = 0; i < 3; i++) {
            var c = player.pos + fwd * (dist + i * 1.8f);
            var a = mobs.Create(ks[i], c - rgt * 1.3f, 0);
            var b = mobs.Create(ks[i], c, 0);
            var kid = mobs.Create(ks[i], c + rgt * 1.3f, 0);
            // Adding 160 to the yaw turns the animals roughly back toward the player.
            a.yaw = b.yaw = kid.yaw = player.yaw + 160f;
            // Only the two adults get a love timer. The third animal is made a baby below.
            a.loveT = b.loveT = 20f;
            a.tame = b.tame = kid.tame = true;
            mobs.MakeBaby(kid, 200f);
        }
    }

    // Cuisson simulée hors jeu : un four avec du charbon avance par pas de 0,5 s.
    static ItemStack QaSmelt(ItemId item, int n, float seconds) {
        // A detached furnace that starts with a single coal.
        var f = new Furnace { input = ItemStack.Make(item, n), fuel = ItemStack.Make(ItemId.CoalItem) };
        // Runs one 0.5 s step for each half second, rounding up: 3 s gives 6 steps (t = 0 to 2.5).
        // Zero or negative seconds run no step and return the output as it started.
        for (float t = 0; t < seconds; t += 0.5f) FurnaceStore.Step(f, 0.5f);
        return f.output;
    }

    // Banc de mesure QA : n animaux posés au hasard à 6-32 m du joueur sur un
    // sol dégagé ; VSync coupé et fréquence d'images libre.
    void QaSpawnBench(int n) {
        // Turns off VSync and removes the frame rate cap so the frame rate is not held down by
        // either.
        qaHold = 10f;
        QualitySettings.vSyncCount = 0;
        Application.targetFrameRate = -1;
        // The fixed seed of 5 gives the same layout on every run.
        var rnd = new System.Random(5);
        for (int i = 0; i < n; i++) {
            // The angle is uniform over a full circle, and the distance is uniform from 6 to 32
            // blocks.
            float ang = (float)(rnd.NextDouble() * Mathf.PI * 2), dist = 6 + (float)rnd.NextDouble() * 26;
            int x = Mathf.FloorToInt(player.pos.x + Mathf.Cos(ang) * dist),
                z = Mathf.FloorToInt(player.pos.z + Mathf.Sin(ang) * dist);
            // premier sol solide, dégagé au-dessus et sans eau
            for (int y = Mathf.FloorToInt(player.pos.y) + 10; y > 1; y--) {
                if (Blocks.IsSolid(world.GetBlock(x, y, z))) {
                    // A column that is blocked above, or has water directly on top, is abandoned
                    // without a retry, so fewer than n animals can appear.
                    if (Blocks.IsSolid(world.GetBlock(x, y + 1, z))
                        || Blocks.IsSolid(world.GetBlock(x, y + 2, z))
                        || Blocks.IsWater(world.GetBlock(x, y + 1, z))) break;
                    // tirage pondéré : 40 % / 30 % / 20 % / 10 %
                    double r = rnd.NextDouble();
                    // r = 0.55, for example, falls in the second band and yields MobKind 0.
                    MobKind k = (MobKind)(r < 0.4 ? 5 : r < 0.7 ? 0 : r < 0.9 ? 2 : 9);
                    // Adding 1.02 to y places the mob just above the top face of the solid block.
                    var m = mobs.Create(k, new Vector3(x + 0.5f, y + 1.02f, z + 0.5f), 0);
                    m.yaw = (float)(rnd.NextDouble() * 360);
                    break;
                }
            }
        }
    }

    // Présentation de créatures sur un carré de neige dégagé devant le joueur :
    // trois loups (dont un apprivoisé) et deux gardiens (dont un dormant).
    void QaSpawnCreatures() {
        var fwd = Quaternion.Euler(0, player.yaw, 0) * Vector3.forward;
        var rgt = Quaternion.Euler(0, player.yaw, 0) * Vector3.right;
        int ox = Mathf.FloorToInt(player.pos.x + fwd.x * 12), oz = Mathf.FloorToInt(player.pos.z + fwd.z * 12);
        // The height comes from WorldGen's terrain function, not from blocks already in the world.
        int oy = WorldGen.Height(ox, oz) + 1;
        // Clears a 29×29 area, 10 high, over a snow surface with four layers of dirt beneath.
        for (int z = -14; z <= 14; z++) for (int x = -14; x <= 14; x++) {
            for (int y = oy; y <= oy + 9; y++) world.PutQuiet(ox + x, y, oz + z, B.Air, out _);
            world.PutQuiet(ox + x, oy - 1, oz + z, B.Snow, out _);
            for (int dd = 2; dd <= 5; dd++) world.PutQuiet(ox + x, oy - dd, oz + z, B.Dirt, out _);
        }
        for (int cz = (oz >> 4) - 2; cz <= (oz >> 4) + 2; cz++)
         for (int cx = (ox >> 4) - 2; cx <= (ox >> 4) + 2; cx++) {
            var c = world.GetChunk(cx, cz);
            if (c != null && c.meshed) Mesher.Build(world, c);
        }
        var ctr = new Vector3(ox + .5f, oy + .02f, oz + .5f);
        // The player stands 9 blocks behind the centre, facing it.
        player.pos = ctr - fwd * 9 + Vector3.up * 0.1f; player.vel = Vector3.zero;
        var wW = mobs.Create(MobKind.Wolf, ctr - rgt * 3.2f + fwd * 1, 0); wW.yaw = player.yaw + 200;
        var wB = mobs.Create(MobKind.Wolf, ctr - rgt * 1.4f + fwd * 3, 0); wB.yaw = player.yaw + 160;
        var wSi = mobs.Create(MobKind.Wolf, ctr + rgt * 1.6f - fwd * 3, 0);
        wSi.tame = true; wSi.accent.gameObject.SetActive(true); wSi.yaw = player.yaw + 170;
        var gB = mobs.Create(MobKind.Guardian, ctr - rgt * 4.5f + fwd * 7, 0);
        // Only this guardian is marked dormant and given a dungeonId.
        gB.dormant = true; gB.dungeonId = 424242; gB.yaw = player.yaw + 180;
        var gSi = mobs.Create(MobKind.Guardian, ctr + rgt * 4.5f + fwd * 7, 0);
        gSi.accent.gameObject.SetActive(true); gSi.yaw = player.yaw + 180;
        // Setting wanderT to 999 for all three wolves.
        foreach (var m in new[] { wW, wB, wSi }) m.wanderT = 999f;
    }
}
}
