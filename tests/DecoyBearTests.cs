/*
 * Drives the Decoy Bear item through the simulated host: each test buys a bear, winds it with its
 * toggle, advances time and checks the bear's state, the proxy player it registers while armed,
 * its lure calls, its inventory refusal and its health. The private helpers wrap the host calls
 * that the tests share. Host.Take returns the log gathered since the previous take, so a bare
 * Host.Take() call clears earlier lines and the next assertion sees only its own window.
 */
using System;
using System.Linq;
using ScopePartitioningLibrary;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace BrilaNex.Tests
{
    public class DecoyBearTests
    {
        /// <summary>
        /// The tail of the refusal message; counting it in the log shows how often a refusal was
        /// logged.
        /// </summary>
        private const string Refused = "armed, so it can't be put in an inventory.";

        /// <summary>
        /// The local player's view ID, passed wherever a presser or requester is needed.
        /// </summary>
        private static int Me => PlayerAvatar.instance.photonView.ViewID;

        private static DecoyBear Buy() => Host.Buy("Decoy Bear").GetComponent<DecoyBear>();

        private static void WindUp(DecoyBear bear) => bear.GetComponent<ItemToggle>().ButtonPress(Me);

        /// <summary>
        /// Null while the bear has no proxy; SingleOrDefault throws if two active proxies anchor to
        /// the same bear, so a duplicate registration also fails the test.
        /// </summary>
        private static ProxyPlayer ProxyOf(DecoyBear bear) => ProxyPlayer.Active.SingleOrDefault(p => p.Settings.Anchor == bear.transform);

        /// <summary>
        /// Null when no child source plays the winding clip.
        /// </summary>
        private static AudioSource Winding(DecoyBear bear) =>
            bear.GetComponentsInChildren<AudioSource>().SingleOrDefault(s => s.clip.name == "decoy_bear_winding");

        /// <summary>
        /// Counts non-overlapping occurrences: "a x a" split on "a" gives three pieces, so the
        /// count is 2.
        /// </summary>
        private static int Count(string log, string part) => log.Split(part).Length - 1;

        /// <summary>
        /// Steps the engine in 1/30 s frames until done() holds or about most seconds have passed;
        /// a timeout returns silently, so callers assert afterwards.
        /// </summary>
        private static void WaitUntil(Func<bool> done, float most)
        {
            for (float t = 0f; t < most && !done(); t += 1f / 30f) EngineLoop.Step(1f / 30f);
        }

        // As the host's `hit` command: a hurt collider touches the bear.
        private static void Hit(DecoyBear bear, HurtCollider.BreakImpact impact, int playerDamage = 0)
        {
            // playerLogic is switched on only when damage is given, so with zero player damage the
            // impact alone decides the cost. The collider is destroyed right after the touch so it
            // cannot linger into later hits.
            var hurt = new GameObject("Hurt Collider").AddComponent<HurtCollider>();
            hurt.transform.position = bear.transform.position + Vector3.forward;
            hurt.physImpact = impact;
            hurt.playerLogic = playerDamage > 0;
            hurt.playerDamage = playerDamage;
            hurt.OnTouch(bear.GetComponent<PhysGrabObject>());
            Object.Destroy(hurt.gameObject);
        }

        [Fact]
        public void WoundUpItArmsAfterFiveSecondsLuresTenTimesAndFallsApart()
        {
            Host.Level();
            Enemy enemy = RunManager.AddEnemy(new Vector3(0f, 0f, 10f)).GetComponentInChildren<Enemy>();
            DecoyBear bear = Buy();
            string owned = StatsManager.instance.itemsOwned.Last();
            WindUp(bear);
            Host.Wait(0.5f);
            Assert.Equal(DecoyBear.State.Arming, bear.state);
            Assert.True(Winding(bear).isPlaying);
            // Arming lasts five seconds: the bear still arms at 4.9 s and is armed at 5.2 s.
            Host.Wait(4.4f);   // 4.9 s after the press
            Assert.Equal(DecoyBear.State.Arming, bear.state);
            Host.Wait(0.3f);
            Assert.Equal(DecoyBear.State.Armed, bear.state);
            ProxyPlayer proxy = ProxyOf(bear);
            Assert.True(proxy.TargetableBy(PlayerScope.Enemies));
            // The enemy 10 m away is already investigating as soon as the bear is armed.
            Assert.True(enemy.investigating);

            // Ten calls spaced six seconds apart fit inside the 60 s limit; bear == null uses
            // Unity's equality, which is true once the object is destroyed.
            WaitUntil(() => bear == null, 60f);
            string log = Host.Take();
            Assert.Contains("\"I love you\" (call 10/10", log);
            Assert.Contains("Decoy Bear: broken (used up after 10 calls).", log);
            Assert.Contains(Object.FindObjectsByType<ParticleSystem>(FindObjectsSortMode.None), p => p.name == "Decoy Bear Fluff");
            Assert.True(bear == null);
            // The owned-item entry taken right after the purchase must go when the bear breaks.
            Assert.DoesNotContain(owned, StatsManager.instance.itemsOwned);
            Assert.DoesNotContain(proxy, ProxyPlayer.Active);
        }

        [Fact]
        public void ItCallsOnlyWithAnEnemyWithin40mAndThenOnlyOnceTheLoveClipAndFiveSecondsHavePassed()
        {
            Host.Level();
            // At 45 m this enemy is outside the 40 m calling range, so an armed bear stays silent.
            Enemy far = RunManager.AddEnemy(new Vector3(0f, 0f, 45f)).GetComponentInChildren<Enemy>();
            DecoyBear bear = Buy();
            WindUp(bear);
            Host.Wait(6f);
            Assert.Equal(DecoyBear.State.Armed, bear.state);
            Assert.DoesNotContain("I love you", Host.Take());

            Enemy near = RunManager.AddEnemy(new Vector3(0f, 0f, 20f)).GetComponentInChildren<Enemy>();
            // Within 0.3 s of an enemy coming 20 m away, exactly one call is made, and it draws
            // only the near enemy.
            Host.Wait(0.3f);
            Assert.Equal(1, Count(Host.Take(), "I love you"));
            Assert.True(near.investigating);
            Assert.False(far.investigating);
            // The love clip is 1 s long, so the next call comes 6 s later.
            Host.Wait(5.5f);
            Assert.DoesNotContain("I love you", Host.Take());
            // The second call falls between 5.5 s and 6.2 s after the first.
            Host.Wait(0.7f);
            Assert.Contains("(call 2/10", Host.Take());
        }

        [Fact]
        public void PutAwayWhileWindingItGoesBackToUnarmedAndIntoTheInventory()
        {
            Host.Level();
            DecoyBear bear = Buy();
            ItemEquippable equippable = bear.GetComponent<ItemEquippable>();
            WindUp(bear);
            Host.Wait(0.5f);
            AudioSource winding = Winding(bear);
            // Equipping during arming cancels it within one frame: the state returns to Unarmed,
            // the winding sound stops and the toggle is cleared.
            equippable.RequestEquip(1, Me);
            Host.Wait(1f / 30f);
            Assert.Equal(DecoyBear.State.Unarmed, bear.state);
            Assert.False(winding.isPlaying);
            Assert.False(bear.GetComponent<ItemToggle>().toggleState);
            // Six seconds on, the bear is still unarmed, so the cancelled arming never resumes,
            // and no proxy exists.
            Host.Wait(6f);
            Assert.Equal(DecoyBear.State.Unarmed, bear.state);
            Assert.True(Host.Private<bool>(equippable, "isEquipped"));
            Assert.Null(ProxyOf(bear));
        }

        [Fact]
        public void AnArmedBearRefusesTheInventoryLocallyAndByRpcLoggingItAtMostEveryTwoSeconds()
        {
            Host.Level();
            // A second player joins so the RPC path has somewhere to go.
            RunManager.Join(new Vector3(2f, 0f, 0f));
            DecoyBear bear = Buy();
            ItemEquippable equippable = bear.GetComponent<ItemEquippable>();
            WindUp(bear);
            Host.Wait(5.5f);
            Host.Take();
            // Three attempts within 1.5 s, local and by RPC, log the refusal once and send no RPC,
            // because refusals are logged at most every two seconds.
            equippable.RequestEquip(1, Me);
            equippable.RPC_RequestEquip(1, Me);
            Host.Wait(1.5f);
            equippable.RequestEquip(1, Me);
            Assert.False(Host.Private<bool>(equippable, "isEquipping") || Host.Private<bool>(equippable, "isEquipped"));
            string log = Host.Take();
            Assert.Equal(1, Count(log, Refused));
            Assert.DoesNotContain("RPC_RequestEquip sent", log);
            Host.Wait(0.6f);
            // 2.1 s after the first refusal, a new attempt is logged again.
            equippable.RPC_RequestEquip(1, Me);
            Assert.Equal(1, Count(Host.Take(), Refused));
            Assert.False(Host.Private<bool>(equippable, "isEquipping"));

            // A different item still equips, so the refusal is limited to an armed bear.
            ItemEquippable other = Host.Buy("All-Seeing Monocle").GetComponent<ItemEquippable>();
            other.RequestEquip(1, Me);
            Host.Wait(0.5f);
            Assert.True(Host.Private<bool>(other, "isEquipped"));
        }

        [Fact]
        public void HitsCostThePlayerDamageOrTheImpactsShareAndItsProxysHitsCountAgainstTheSameHealth()
        {
            Host.Level();
            Enemy enemy = RunManager.AddEnemy(new Vector3(0f, 0f, 10f)).GetComponentInChildren<Enemy>();
            DecoyBear bear = Buy();
            // The cost of each hit: Grab 15, Slash 40, Burst 80, Broken 100, None 0. Player damage
            // replaces the impact's share (Grab with 30 costs 30), but a None impact costs nothing
            // even with player damage.
            var hits = new (HurtCollider.BreakImpact impact, int playerDamage, int cost)[]
            {
                (HurtCollider.BreakImpact.Grab, 0, 15), (HurtCollider.BreakImpact.Slash, 0, 40),
                (HurtCollider.BreakImpact.Burst, 0, 80), (HurtCollider.BreakImpact.Broken, 0, 100),
                (HurtCollider.BreakImpact.None, 0, 0), (HurtCollider.BreakImpact.Grab, 30, 30),
                (HurtCollider.BreakImpact.None, 30, 0),
            };
            foreach (var hit in hits)
            {
                // Health is reset before each hit so every cost is measured on its own.
                bear.health = DecoyBear.MaxHealth;
                Hit(bear, hit.impact, hit.playerDamage);
                Assert.Equal(DecoyBear.MaxHealth - hit.cost, bear.health);
            }

            Hit(bear, HurtCollider.BreakImpact.Burst);
            WindUp(bear);
            Host.Wait(5.5f);
            ProxyPlayer proxy = ProxyOf(bear);
            // The proxy reports the bear's own health: 120 is MaxHealth less the Burst's 80.
            Assert.Equal(120, proxy.Health);
            enemy.Attack(100);
            // Damage dealt to the proxy comes off the bear: 120 - 100 = 20.
            Assert.Equal(20, bear.health);
            Hit(bear, HurtCollider.BreakImpact.Grab);
            // The Grab takes 15, leaving 5, and the attack of 5 brings health to zero and breaks
            // the bear.
            enemy.Attack(5);
            Host.Wait(0.1f);
            Assert.Contains("Decoy Bear: broken (out of health).", Host.Take());
            Assert.True(bear == null);
            Assert.DoesNotContain(proxy, ProxyPlayer.Active);
        }
    }
}
