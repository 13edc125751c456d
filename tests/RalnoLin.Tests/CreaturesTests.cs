/*
 * Tests for mob behaviour, the colony, arrows, bosses, rails and the network snapshot. Most tests
 * boot a single shared Game, create mobs in its MobManager at y 90 and discard them at the end, so
 * later tests find the list as before. Tests that need terrain build a small loaded VoxelWorld
 * through WorldTests with a stone floor, and give it its own MobManager and player. Simulation
 * runs in fixed ticks under a loop bound, so a behaviour that never happens fails the test instead
 * of hanging. The last game test drives the built program through GameProcess.
 */
using System.IO;
using System.Reflection;
using UnityEngine;
using Xunit;

namespace RalnoLin.Tests
{
    // Créatures : apprivoiser, nourrir, élever, garder la colonie, flèches, boss, wagonnet, instantané réseau.
    // Le jeu démarré et les mondes d'essai changent WorldGen.Seed : avec les tests du monde, l'un après l'autre.
    [Collection("WorldGen")]
    public class CreaturesTests
    {
        /// <summary>
        /// Locking here means two tests can never both create a Game; a later Boot returns the
        /// instance found in Game.I.
        /// </summary>
        static readonly object bootLock = new object();

        // Le jeu démarré une fois (au menu), avec le Start que sa première image donnerait aux effets.
        static Game Boot()
        {
            lock (bootLock)
            {
                if (Game.I != null) return Game.I;
                Game g = new GameObject("RalnoLin").AddComponent<Game>();
                // BlockFx.Start is non-public, so it is looked up by reflection with Instance |
                // NonPublic and invoked on the game's fx.
                typeof(BlockFx).GetMethod("Start", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(g.fx, null);
                return g;
            }
        }

        [Fact]
        public void WolfIsTamedOnlyWithMeatThenSitsOnCommand()
        {
            Game g = Boot();
            PlayerController p = g.player;
            Mob wolf = g.mobs.Create(MobKind.Wolf, new Vector3(0.5f, 90f, 0.5f));
            p.slot = 0;
            p.inv.slots[0] = ItemStack.Make(ItemId.Apple, 5);
            // Apples are refused: the wolf stays wild and hostile (not Passive), and the stack
            // keeps all 5 apples.
            g.mobs.UseWolf(p, wolf, p.inv.slots[0]);
            Assert.False(wolf.tame);
            Assert.False(wolf.Passive);
            Assert.Equal(5, p.inv.slots[0].count);

            p.inv.slots[0] = ItemStack.Make(ItemId.RawMeat, 64);
            int tries = 0;
            // Taming with meat can take several tries, so it is retried up to 64 times, the stack
            // size. The count check then proves each try used exactly one meat.
            while (!wolf.tame && tries < 64) { g.mobs.UseWolf(p, wolf, p.inv.slots[0]); tries++; }
            Assert.True(wolf.tame);
            Assert.True(wolf.Passive);
            Assert.Equal(64 - tries, p.inv.slots[0].count);              // une viande par essai

            // Once tame, using the wolf with meat in hand toggles sitting instead of feeding it.
            g.mobs.UseWolf(p, wolf, p.inv.slots[0]);
            Assert.True(wolf.sitting);
            Assert.Equal(64 - tries, p.inv.slots[0].count);              // apprivoisé : il ne mange plus
            g.mobs.Discard(wolf);
        }

        [Fact]
        public void AnimalsEatOnlyTheirFoodAndNotWhileInLove()
        {
            Game g = Boot();
            Vector3 at = new Vector3(0.5f, 90f, 0.5f);
            Mob cow = g.mobs.Create(MobKind.Cow, at), pig = g.mobs.Create(MobKind.Pig, at), calf = g.mobs.Create(MobKind.Cow, at);
            // The calf starts with 240 s of growth left; the assert further down expects 210 after
            // one meal.
            g.mobs.MakeBaby(calf, 240f);
            // TryFeed returns 1 when the animal eats and 0 when it refuses: pigs take carrots but
            // not wheat, and cows take wheat.
            Assert.Equal(0, g.mobs.TryFeed(pig, ItemId.Wheat));
            Assert.Equal(1, g.mobs.TryFeed(pig, ItemId.Carrot));
            Assert.Equal(1, g.mobs.TryFeed(cow, ItemId.Wheat));
            Assert.True(cow.tame && cow.loveT > 0f);                 // nourrie : gardée avec le monde
            Assert.Equal(0, g.mobs.TryFeed(cow, ItemId.Wheat));      // déjà amoureuse
            Assert.Equal(1, g.mobs.TryFeed(calf, ItemId.Wheat));
            Assert.Equal(210f, calf.growT, 3);                       // nourri, il grandit 30 s plus vite
            foreach (Mob m in new[] { cow, pig, calf }) g.mobs.Discard(m);
        }

        // Un monde d'essai chargé, plancher de pierre à y = 40 ; ses mobs et son joueur (en p) vivent à part de ceux du jeu.
        static MobManager Pen(Vector3 p, out VoxelWorld w)
        {
            w = WorldTests.NewWorld(9);
            WorldTests.Load(w);
            WorldTests.Floor(w);
            // The pen gets its own MobManager and player on new GameObjects, so its mobs never mix
            // with the shared game's list.
            MobManager mm = new GameObject("Enclos").AddComponent<MobManager>();
            mm.world = w;
            mm.player = new GameObject("Joueur").AddComponent<PlayerController>();
            mm.player.pos = p;
            return mm;
        }

        [Fact]
        public void TwoFedCowsMeetAndGiveATameCalf()
        {
            Game g = Boot();
            VoxelWorld w;
            MobManager mm = Pen(new Vector3(8.5f, 41.02f, 30.5f), out w);
            // The two cows start 6 blocks apart on the floor; y 41.02 puts their feet just above
            // the floor top at 41.
            Mob a = mm.Create(MobKind.Cow, new Vector3(3.5f, 41.02f, 8.5f)), b = mm.Create(MobKind.Cow, new Vector3(9.5f, 41.02f, 8.5f));
            Assert.Equal(1, mm.TryFeed(a, ItemId.Wheat));
            Assert.Equal(1, mm.TryFeed(b, ItemId.Wheat));
            // Up to 200 ticks of 0.05 s, that is 10 s, for the fed cows to meet and breed.
            for (int i = 0; i < 200 && !mm.HasTameBaby(); i++) mm.Tick(g, 0.05f, true);
            Mob calf = mm.mobs.Find(m => m.kind == MobKind.Cow && m.baby);
            Assert.True(calf != null && calf.tame);
            Assert.Equal(0, mm.TryFeed(a, ItemId.Wheat));               // les parents se reposent
        }

        [Fact]
        public void SleepingGuardWakesToFightAMonsterNearTheHall()
        {
            Game g = Boot();
            VoxelWorld w;
            MobManager mm = Pen(new Vector3(14.5f, 41.02f, 36.5f), out w);     // à portée, trop loin pour être chassé
            g.colony.world = w;
            // The hall is founded in the pen world. The sleeping guard is 4 blocks west of it and
            // the zombie 6 blocks east.
            g.colony.Found(new Vector3Int(8, 41, 8));
            Mob guard = mm.Create(MobKind.Villager, new Vector3(4.5f, 41.02f, 8.5f), 1);
            guard.citizen = new Citizen { id = 1 };
            guard.guardLevel = 1;
            guard.goal = guard.pos;
            // Setting the goal to the guard's own position with goalSleep and asleep puts the
            // guard in bed before any tick.
            guard.hasGoal = guard.goalSleep = guard.asleep = true;      // couché pour la nuit
            Mob zombie = mm.Create(MobKind.Zombie, new Vector3(14.5f, 41.02f, 8.5f));
            for (int i = 0; i < 200 && !zombie.dead; i++) mm.Tick(g, 0.05f, true);
            Assert.False(guard.asleep);
            Assert.True(zombie.dead);
            // Loin d'ici, son tronçon n'est pas chargé : l'hôtel de ville tient toujours, pas de second.
            VoxelWorld far = WorldTests.NewWorld(9, 4000f, 4000f);
            WorldTests.Load(far);
            g.colony.world = far;
            Assert.False(g.colony.CanPlaceHall(new Vector3Int(4000, 41, 4000)));
            // The shared colony is cleared and pointed back at the game's world, so later tests do
            // not inherit this hall or the pen world.
            g.colony.Clear();
            g.colony.world = g.world;
        }

        // Un citoyen rentre se coucher : le mur entre lui et son lit, il passe par la porte.
        [Fact]
        public void ACitizenGoesThroughTheDoorToSleepInHisBedBehindTheWall()
        {
            Game g = Boot();
            VoxelWorld w;
            MobManager mm = Pen(new Vector3(8.5f, 41.02f, 30.5f), out w);
            // A plank wall three blocks high along x = 10. Its only opening is the two-block door
            // at z 8, placed open with lower and upper halves. The bed at x 14 lies behind it, and
            // the villager starts at x 6.5 on the other side.
            for (int z = -4; z <= 20; z++)
                for (int y = 41; y <= 43; y++) w.PutQuiet(10, y, z, B.Planks, out _);
            w.PutQuiet(10, 41, 8, Blocks.Door(1, true, false), out _);
            w.PutQuiet(10, 42, 8, Blocks.Door(1, true, true), out _);
            w.PutQuiet(14, 41, 12, B.Bed, out _);
            Mob c = mm.Create(MobKind.Villager, new Vector3(6.5f, 41.02f, 12.5f), 1);
            c.citizen = new Citizen();
            // The sleep goal is one block above the bed cell (y 42.02 against the bed at y 41).
            c.goal = new Vector3(14.5f, 42.02f, 12.5f);
            c.hasGoal = c.goalSleep = true;
            // 400 ticks of 0.05 s give the villager 20 s to reach the bed through the doorway.
            for (int i = 0; i < 400 && !c.asleep; i++) mm.Tick(g, 0.05f, true);
            Assert.True(c.asleep);
        }

        [Fact]
        public void MinecartRollsRoundARailCurveAndStopsAtTheEnd()
        {
            VoxelWorld w = WorldTests.NewWorld(9);
            WorldTests.Load(w);
            WorldTests.Floor(w);
            // Rails go east along z = 0 laid at yaw 90, then north along x = 6 at yaw 0. Laying
            // (6, 41, 1) makes RefreshNeighbourRails reshape (6, 41, 0), which is how that cell
            // ends up as the curve.
            for (int x = 0; x <= 6; x++) Lay(w, new Vector3Int(x, 41, 0), 90f);
            for (int z = 1; z <= 3; z++) Lay(w, new Vector3Int(6, 41, z), 0f);
            Assert.Equal(B.Rail1, w.GetBlock(5, 41, 0));                 // est-ouest
            Assert.Equal(B.Rail5, w.GetBlock(6, 41, 0));                 // virage ouest-nord
            Assert.Equal(B.Rail0, w.GetBlock(6, 41, 3));
            Vehicles vs = new GameObject("Véhicules").AddComponent<Vehicles>();
            vs.world = w;
            PlayerController p = new GameObject("Joueur").AddComponent<PlayerController>();
            vs.player = p;
            // The cart sits on the first east rail at rail height (y 41.13). Pushing right for 200
            // rides of 0.05 s must carry it round the curve to the last rail, facing +z and
            // stopped.
            Vehicle cart = vs.Spawn(VehicleKind.Cart, new Vector3(1.5f, 41.13f, 0.5f), 90f);
            vs.Mount(p, cart);
            p.wish = Vector3.right;
            for (int i = 0; i < 200; i++) vs.Ride(p, 0.05f);
            Assert.Equal(new Vector3(6.5f, 41.13f, 3.5f), cart.pos);
            Assert.Equal(1, cart.dirZ);
            Assert.Equal(0f, cart.speed);
        }

        static void Lay(VoxelWorld w, Vector3Int c, float yaw)
        {
            // The new rail is set before its neighbours are refreshed, so they can see it when
            // they pick their shapes.
            w.SetBlock(c.x, c.y, c.z, Blocks.Rail(Vehicles.AutoRailShape(w, c, yaw)));
            Vehicles.RefreshNeighbourRails(w, c);
        }

        [Fact]
        public void ArrowsSpareVillagersCitizensAndTameWolvesButHitTheZombieBehind()
        {
            Game g = Boot();
            Vector3 o = new Vector3(0.5f, 90f, 0.5f);
            Mob villager = g.mobs.Create(MobKind.Villager, o + new Vector3(0f, -1f, 3f));
            Mob citizen = g.mobs.Create(MobKind.Villager, o + new Vector3(0f, -1f, 5f), 2);
            citizen.citizen = new Citizen();
            Mob wolf = g.mobs.Create(MobKind.Wolf, o + new Vector3(0f, -0.6f, 7f));
            wolf.tame = true;
            Mob zombie = g.mobs.Create(MobKind.Zombie, o + new Vector3(0f, -1f, 9f));
            // The arrow flies along +z past the villager, the citizen and the tame wolf before
            // reaching the zombie. Only the zombie loses health, going from 20 to 15.
            g.projectiles.Shoot(o, Vector3.forward, 40f, 5f, false);
            for (int i = 0; i < 20; i++) g.projectiles.Step(g, 0.02f);
            Assert.Equal(20f, villager.hp);
            Assert.Equal(20f, citizen.hp);
            Assert.Equal(14f, wolf.hp);
            Assert.Equal(15f, zombie.hp);
            foreach (Mob m in new[] { villager, citizen, wolf, zombie }) g.mobs.Discard(m);
        }

        [Fact]
        public void OnlyTheZombieKingGivesTheFallenKingAchievement()
        {
            Game g = Boot();
            // Style 1 gives the lord with 300 max health, and killing him must not grant "boss";
            // the style 0 boss does grant it. A killed mob is removed from the list.
            Mob lord = g.mobs.Create(MobKind.Boss, new Vector3(0.5f, 90f, 0.5f), 1);
            Assert.Equal(300f, lord.maxHp);
            g.mobs.Hurt(lord, 1000f, Vector3.forward, 1f);
            Assert.True(lord.dead);
            Assert.DoesNotContain(lord, g.mobs.mobs);
            Assert.False(g.Ach.Has("boss"));
            Mob king = g.mobs.Create(MobKind.Boss, new Vector3(0.5f, 90f, 0.5f), 0);
            g.mobs.Hurt(king, 1000f, Vector3.forward, 1f);
            Assert.True(g.Ach.Has("boss"));
        }

        [Fact]
        public void TheEtherLordCallsTwoGolemsAtTwoThirdsThenAtOneThirdOfHisLife()
        {
            Game g = Boot();
            Mob lord = g.mobs.Create(MobKind.Boss, new Vector3(0.5f, 90f, 0.5f), 1);
            // 90 damage leaves 210 / 300 = 70 %, still above two thirds, so no golem appears yet.
            g.mobs.Hurt(lord, 90f, Vector3.zero, 0f);
            Assert.Empty(g.mobs.mobs.FindAll(m => m.kind == MobKind.Golem));
            g.mobs.Hurt(lord, 20f, Vector3.zero, 0f);                   // 190 / 300 : sous les 66 %
            // The first call brings two hostile golems with 34 max health each.
            Assert.Equal(2, g.mobs.mobs.FindAll(m => m.kind == MobKind.Golem && !m.Passive && m.maxHp == 34f).Count);
            g.mobs.Hurt(lord, 100f, Vector3.zero, 0f);                  // 90 / 300 : sous les 33 %
            Assert.Equal(4, g.mobs.mobs.FindAll(m => m.kind == MobKind.Golem).Count);
            foreach (Mob m in g.mobs.mobs.FindAll(m => m.kind == MobKind.Golem || m == lord)) g.mobs.Discard(m);
        }

        // Un monstre hors d'atteinte (le joueur 19 blocs au-dessus de sa grotte) finit par partir ; le loup
        // apprivoisé et le citoyen restent.
        [Fact]
        public void AMonsterOutOfReachLeavesButTameWolvesAndCitizensStay()
        {
            Game g = Boot();
            VoxelWorld w;
            MobManager mm = Pen(new Vector3(8.5f, 60f, 8.5f), out w);
            Mob slime = mm.Create(MobKind.Slime, new Vector3(4.5f, 41.02f, 8.5f)), wolf = mm.Create(MobKind.Wolf, new Vector3(12.5f, 41.02f, 8.5f));
            Mob citizen = mm.Create(MobKind.Villager, new Vector3(8.5f, 41.02f, 12.5f), 1);
            wolf.tame = wolf.sitting = true;
            citizen.citizen = new Citizen();
            // At most 600 ticks of 0.5 s, 300 s of game time, for the unreachable slime to leave
            // the list.
            for (int i = 0; i < 600 && mm.mobs.Contains(slime); i++) mm.Tick(g, 0.5f, true);
            Assert.DoesNotContain(slime, mm.mobs);
            Assert.False(slime.dead);                                   // parti, pas tué
            Assert.Contains(wolf, mm.mobs);
            Assert.Contains(citizen, mm.mobs);
        }

        [Fact]
        public void SnapshotGivesTheClientTheHostsMobsButNotThePlayers()
        {
            // Two managers stand in for host and client; Send carries the host's snapshot into the
            // client.
            MobManager host = new GameObject("Hôte").AddComponent<MobManager>(), client = new GameObject("Client").AddComponent<MobManager>();
            Mob calf = host.Create(MobKind.Cow, new Vector3(1f, 30f, 2f));
            calf.tame = true;
            host.MakeBaby(calf, 100f);
            Mob lord = host.Create(MobKind.Boss, new Vector3(5f, 40f, -3f), 1);
            lord.hp = 120f;
            host.Create(MobKind.Horse, new Vector3(-4f, 31f, 8f)).saddled = true;
            host.SetRemotePlayer(2, "Bob", new Vector3(0f, 30f, 0f), 0f, 0f, 0, 17);
            client.SetRemotePlayer(0, "Hôte", Vector3.zero, 0f, 0f, 1, 0);
            Send(host, client);
            // Four entries on the client: the host's three mobs plus the client's own entry for
            // the host player (id 0). The host's remote player is not sent.
            Assert.Equal(4, client.mobs.Count);
            foreach (Mob m in host.mobs)
            {
                if (m.kind == MobKind.Player) continue;
                Mob c = client.mobs.Find(x => x.id == m.id);
                Assert.True(c != null && c.kind == m.kind && c.style == m.style && c.pos == m.pos && c.hp == m.hp && c.maxHp == m.maxHp
                            && c.baby == m.baby && c.tame == m.tame && c.saddled == m.saddled);
            }
            Assert.DoesNotContain(client.mobs, x => x.name == "Bob");
            // After the calf is discarded, the next snapshot must remove it on the client while
            // keeping the client's own player entry.
            host.Discard(calf);
            Send(host, client);
            Assert.DoesNotContain(client.mobs, x => x.id == calf.id);
            Assert.Contains(client.mobs, x => x.kind == MobKind.Player && x.id == 0);
        }

        // Le métier entier, dans le jeu lancé, au clavier et à la souris : blé en main, la vache et son veau
        // viennent ; le veau nourri grandit, puis lui et la vache, nourris, font un petit (F3 : 7 mobs au lieu de 6).
        [Fact]
        public void InTheGameTheCalfFedWithWheatGrowsUpThenBreedsWithTheCow()
        {
            // Baby and Adult are fragments of the hints shown when aiming at a calf or at a grown
            // cow. Hint returns the one on screen, or an empty string.
            const string Baby = "il grandit plus vite", Adult = "pour qu'il se reproduise";
            using var g = new GameProcess("--qa-shot x --qa-hold 120 --qa-animals --qa-farm --qa-biome desert --qa-look 0,30 --qa-time 0.3");
            Assert.True(g.WaitFor("QA state started=True", 90));
            g.Send("key F3", "key Alpha5", "look -30 0", "wait 4");      // le blé en main, le regard à 60° à gauche
            int turns = 0, feeds = 0;
            string Hint() { string s = g.Screen(); return s.Contains(Baby) ? Baby : s.Contains(Adult) ? Adult : ""; }
            // The view turns 2 units at a time, up to 60 turns, until the calf's hint appears
            // under the crosshair.
            while (Hint() != Baby) { g.Send("look 2 0"); Assert.True(++turns < 60, "le veau n'est pas venu"); }
            string h;
            while ((h = Hint()) == Baby) { g.Send("mouse 1", "wait 0.6"); feeds++; }
            Assert.Equal(Adult, h);
            // With 240 s of growth cut by 30 s per meal, 240 / 30 = 8 meals at most; the range
            // also accepts 7.
            Assert.InRange(feeds, 7, 8);                                   // 240 s de croissance, 30 s de moins par repas
            // Each round feeds whatever adult is aimed at, or only waits, then turns 2 units back.
            // The loop stops when the F3 overlay counts 7 mobs, and fails after 120 rounds.
            for (int i = 0; !g.Screen().Contains("Monstres 7"); i++)
            {
                Assert.True(i < 120, "pas de petit");
                g.Send(Hint() == Adult ? "mouse 1" : "wait 0", "wait 0.6", "look -2 0");
            }
        }

        static void Send(MobManager from, MobManager to)
        {
            MemoryStream ms = new MemoryStream();
            from.WriteSnapshot(new BinaryWriter(ms));
            // The stream is rewound to 0 so the reader starts at the beginning of what was just
            // written.
            ms.Position = 0;
            to.ApplySnapshot(new BinaryReader(ms));
        }
    }
}
