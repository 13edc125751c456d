using System.IO;
using UnityEngine;
using Xunit;

namespace RalnoLin.Tests
{
    // Créatures : apprivoiser, nourrir, flèches, boss, instantané réseau.
    public class CreaturesTests
    {
        static readonly object bootLock = new object();

        // Le jeu démarré une fois (au menu).
        static Game Boot()
        {
            lock (bootLock)
            {
                if (Game.I == null) new GameObject("RalnoLin").AddComponent<Game>();
                return Game.I;
            }
        }

        [Fact]
        public void WolfIsTamedOnlyWithMeatThenSitsOnCommand()
        {
            Game g = Boot();
            PlayerController p = g.player;
            Mob wolf = g.mobs.Create(MobKind.Wolf, new Vector3(0.5f, 90f, 0.5f));
            p.slot = 0;
            p.inv.s[0] = ItemStack.Make(ItemId.Apple, 5);
            g.mobs.UseWolf(p, wolf, p.inv.s[0]);
            Assert.False(wolf.tame);
            Assert.False(wolf.Passive);
            Assert.Equal(5, p.inv.s[0].count);

            p.inv.s[0] = ItemStack.Make(ItemId.RawMeat, 64);
            int tries = 0;
            while (!wolf.tame && tries < 64) { g.mobs.UseWolf(p, wolf, p.inv.s[0]); tries++; }
            Assert.True(wolf.tame);
            Assert.True(wolf.Passive);
            Assert.Equal(64 - tries, p.inv.s[0].count);              // une viande par essai

            g.mobs.UseWolf(p, wolf, p.inv.s[0]);
            Assert.True(wolf.sitting);
            Assert.Equal(64 - tries, p.inv.s[0].count);              // apprivoisé : il ne mange plus
            g.mobs.Discard(wolf);
        }

        [Fact]
        public void AnimalsEatOnlyTheirFoodAndNotWhileInLove()
        {
            Game g = Boot();
            Vector3 at = new Vector3(0.5f, 90f, 0.5f);
            Mob cow = g.mobs.Create(MobKind.Cow, at), pig = g.mobs.Create(MobKind.Pig, at), calf = g.mobs.Create(MobKind.Cow, at);
            g.mobs.MakeBaby(calf, 240f);
            Assert.Equal(0, g.mobs.TryFeed(pig, ItemId.Wheat));
            Assert.Equal(1, g.mobs.TryFeed(pig, ItemId.Carrot));
            Assert.Equal(1, g.mobs.TryFeed(cow, ItemId.Wheat));
            Assert.True(cow.tame && cow.loveT > 0f);                 // nourrie : gardée avec le monde
            Assert.Equal(0, g.mobs.TryFeed(cow, ItemId.Wheat));      // déjà amoureuse
            Assert.Equal(1, g.mobs.TryFeed(calf, ItemId.Wheat));
            Assert.Equal(210f, calf.growT, 3);                       // nourri, il grandit 30 s plus vite
            foreach (Mob m in new[] { cow, pig, calf }) g.mobs.Discard(m);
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
        public void SnapshotGivesTheClientTheHostsMobsButNotThePlayers()
        {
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
            Assert.Equal(4, client.mobs.Count);
            foreach (Mob m in host.mobs)
            {
                if (m.kind == MobKind.Player) continue;
                Mob c = client.mobs.Find(x => x.id == m.id);
                Assert.True(c != null && c.kind == m.kind && c.style == m.style && c.pos == m.pos && c.hp == m.hp && c.maxHp == m.maxHp
                            && c.baby == m.baby && c.tame == m.tame && c.saddled == m.saddled);
            }
            Assert.DoesNotContain(client.mobs, x => x.name == "Bob");
            host.Discard(calf);
            Send(host, client);
            Assert.DoesNotContain(client.mobs, x => x.id == calf.id);
            Assert.Contains(client.mobs, x => x.kind == MobKind.Player && x.id == 0);
        }

        static void Send(MobManager from, MobManager to)
        {
            MemoryStream ms = new MemoryStream();
            from.WriteSnapshot(new BinaryWriter(ms));
            ms.Position = 0;
            to.ApplySnapshot(new BinaryReader(ms));
        }
    }
}
