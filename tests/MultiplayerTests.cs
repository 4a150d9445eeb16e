/*
 * Checks network behaviour with a second player joined. The compasses and the bear send their
 * state changes to all clients by RPC, and every handler acts only on a message from the master
 * client. Playing lists the clips now sounding, and Shown tells whether any renderer of an item is
 * still enabled.
 */
using System.Linq;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace BrilaNex.Tests
{
    public class MultiplayerTests
    {
        private static int Me => PlayerAvatar.instance.photonView.ViewID;

        private static int Count(string log, string part) => log.Split(part).Length - 1;

        private static bool Exists(string name) =>
            Object.FindObjectsByType<Transform>(FindObjectsSortMode.None).Any(t => t.name == name);

        private static string[] Playing() =>
            Object.FindObjectsByType<AudioSource>(FindObjectsSortMode.None).Where(s => s.isPlaying).Select(s => s.clip.name).ToArray();

        private static bool Shown(Component item) => item.GetComponentsInChildren<Renderer>().Any(r => r.enabled);

        [Fact]
        public void ACompassUsedByAnotherPlayerBreaksEverywhereButOnlyItsUserGetsTheArrow()
        {
            Host.Level();
            RunManager.AddEnemy(new Vector3(0f, 0f, 10f));
            PlayerAvatar other = RunManager.Join(new Vector3(2f, 0f, 0f));
            GameObject theirs = Host.Buy("Pocket Enemy Compass");
            // When the other player uses the compass, it breaks on every client, but the local
            // player gets no enemy arrow.
            theirs.GetComponent<ItemToggle>().ButtonPress(other.photonView.ViewID);
            Host.Wait(1f);
            string log = Host.Take();
            Assert.Contains("[Photon] HMPCompassUsedRPC sent to All", log);
            Assert.Contains("Pocket Enemy Compass: broken by Player 2.", log);
            Assert.DoesNotContain("enemy arrow on", log);
            Assert.True(theirs == null);

            // A compass used locally gives the local player the arrow.
            Host.Buy("Pocket Enemy Compass").GetComponent<ItemToggle>().ButtonPress(Me);
            Host.Wait(1f);
            Assert.Contains("enemy arrow on", Host.Take());

            // No extraction point in this level.
            Host.Buy("Pocket Extraction Compass").GetComponent<ItemToggle>().ButtonPress(Me);
            Host.Wait(0.1f);
            Assert.Contains("[Photon] HMPCompassRejectRPC sent to All", Host.Take());
        }

        [Fact]
        public void TheBearSendsItsStatesCallsAndBreakToEveryClient()
        {
            Host.Level();
            Enemy enemy = RunManager.AddEnemy(new Vector3(0f, 0f, 10f)).GetComponentInChildren<Enemy>();
            RunManager.Join(new Vector3(2f, 0f, 0f));
            DecoyBear bear = Host.Buy("Decoy Bear").GetComponent<DecoyBear>();
            bear.GetComponent<ItemToggle>().ButtonPress(Me);
            Host.Wait(5.5f);
            Assert.Equal(DecoyBear.State.Armed, bear.state);
            string log = Host.Take();
            // One state RPC for Arming and one for Armed.
            Assert.Equal(2, Count(log, "[Photon] HMPDecoyBearStateRPC sent to All"));
            Assert.Contains("[Photon] HMPDecoyBearLoveRPC sent to All", log);
            Assert.Contains("decoy_bear_love", Playing());

            // An attack of MaxHealth breaks the bear, which sends the broken RPC and leaves fluff
            // behind.
            enemy.Attack(DecoyBear.MaxHealth);
            Assert.Contains("[Photon] HMPDecoyBearBrokenRPC sent to All", Host.Take());
            Assert.True(Exists("Decoy Bear Fluff"));
        }

        [Fact]
        public void EachHandlerActsOnlyOnAMessageFromTheMaster()
        {
            Host.Level();
            RunManager.Join(new Vector3(2f, 0f, 0f));
            CompassItem compass = Host.Buy("Pocket Enemy Compass").GetComponent<CompassItem>();
            DecoyBear bear = Host.Buy("Decoy Bear").GetComponent<DecoyBear>();
            Host.Wait(0.1f);
            Host.Take();
            // The stranger is the joined player who is not master.
            Player stranger = PhotonNetwork.PlayerList.Single(p => !p.IsMasterClient);

            // The stranger goes first because the master's messages hide the items and leave
            // fluff, which would hide whether the stranger's calls did anything.
            foreach (Player sender in new[] { stranger, PhotonNetwork.MasterClient })
            {
                // The message info is built by hand so each handler sees the chosen sender.
                var info = new PhotonMessageInfo(sender, 0, compass.GetComponent<PhotonView>());
                compass.HMPCompassRejectRPC(info);
                compass.HMPCompassUsedRPC(Me, compass.transform.position, info);
                bear.HMPDecoyBearStateRPC((int)DecoyBear.State.Arming, info);
                bear.HMPDecoyBearLoveRPC(info);
                bear.HMPDecoyBearBrokenRPC(bear.transform.position, info);
                bool acted = sender.IsMasterClient;
                Assert.Equal(acted, Playing().Contains("health pack reject"));
                Assert.Equal(acted, Playing().Contains("decoy_bear_love"));
                Assert.Equal(acted, Host.Take().Contains("enemy arrow on"));
                // After the master's messages the used compass and the broken bear are hidden;
                // after the stranger's both still show.
                Assert.Equal(!acted, Shown(compass));
                Assert.Equal(acted, bear.state == DecoyBear.State.Arming);
                Assert.Equal(!acted, Shown(bear));
                Assert.Equal(acted, Exists("Decoy Bear Fluff"));
            }
        }
    }
}
