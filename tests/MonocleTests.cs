/*
 * Checks the All-Seeing Monocle, a battery item built from the drone with its drone behaviours
 * removed. Pressing its toggle spends a charge at once and another each SecondsPerCharge, shows a
 * lens canvas and highlights valuables within sight range. It switches off when let go, out of
 * charge, outside a level or when the presser does not hold it.
 */
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using Xunit;
using Object = UnityEngine.Object;

namespace BrilaNex.Tests
{
    public class MonocleTests
    {
        private const string Monocle = "All-Seeing Monocle";

        private static int Me => PlayerAvatar.instance.photonView.ViewID;

        /// <summary>
        /// FindObjectsByType skips inactive objects by default, so this returns the first active
        /// object with the name, or null.
        /// </summary>
        private static GameObject Find(string name) =>
            Object.FindObjectsByType<Transform>(FindObjectsSortMode.None).FirstOrDefault(t => t.name == name)?.gameObject;

        [Fact]
        public void LookingThroughItSpendsAChargeShowsTheLensAndHighlightsAValuable()
        {
            Host.Level();
            string near = RunManager.AddValuable(new Vector3(0f, 1f, 5f)).name;
            GameObject monocle = Host.Buy(Monocle);
            monocle.GetComponent<ItemToggle>().ButtonPress(Me);
            Host.Wait(2f);
            // The default battery holds ten charges: one used leaves 9 bars.
            Assert.Contains("All-Seeing Monocle: a charge used, 9 left.", Host.Take());
            Assert.Equal(9, monocle.GetComponent<ItemBattery>().BarsShown);
            RawImage lens = Find("BrilaNex Monocle Canvas").GetComponentInChildren<RawImage>();
            Assert.True(lens.enabled && lens.color.a > 0.99f);
            Assert.NotNull(Find("Discover Graphic: " + near));

            // Clearing the grabber list stands in for releasing the item.
            monocle.GetComponent<PhysGrabObject>().playerGrabbing.Clear();
            Host.Wait(3f);
            // Switching off removes both the lens canvas and the highlight it made.
            Assert.Contains("All-Seeing Monocle: switched off (let go).", Host.Take());
            Assert.False(monocle.GetComponent<ItemToggle>().toggleState);
            Assert.Null(Find("BrilaNex Monocle Canvas"));
            Assert.Null(Find("Discover Graphic: " + near));
        }

        [Fact]
        public void ItIsTheDroneWithoutItsDroneBehavioursAndWithOneBatteryBarPerCharge()
        {
            Host.Load("[All-Seeing Monocle]\nChargesPerBattery = 4\n");
            // The drone's components are removed and its two use-button listeners muted when the
            // item is built, so invoking onToggle logs nothing from the drone.
            Assert.Contains("All-Seeing Monocle: removed ItemDrone, ItemDroneBattery; 2 use-button listener(s) muted.", Host.Take());
            GameObject monocle = Host.Buy(Monocle);
            Assert.DoesNotContain(monocle.GetComponents<MonoBehaviour>(), b => b.GetType().Name.StartsWith("ItemDrone"));
            // The battery shows one bar per configured charge.
            Assert.Equal(4, monocle.GetComponent<ItemBattery>().batteryBars);
            monocle.GetComponent<ItemToggle>().onToggle.Invoke();
            Assert.DoesNotContain("the drone", Host.Take());
        }

        [Fact]
        public void AChargeGoesAtOnceAndOneMoreEachSecondsPerChargeWithoutDrainingInBetween()
        {
            Host.Level("[All-Seeing Monocle]\nChargesPerBattery = 3\nSecondsPerCharge = 2\n");
            GameObject monocle = Host.Buy(Monocle);
            ItemToggle toggle = monocle.GetComponent<ItemToggle>();
            ItemBattery battery = monocle.GetComponent<ItemBattery>();
            toggle.ButtonPress(Me);
            Host.Wait(1.5f);
            // With three charges the battery splits into thirds: the press takes one (200/3 left),
            // and nothing drains before the next charge at 2 s.
            Assert.Equal(200f / 3f, battery.batteryLife, 3);
            Host.Wait(1f);
            // Charges go at 0, 2 and 4 s, so 1 bar shows at 2.5 s, 0 bars at 4.5 s with the view
            // still on, and at 6 s no charge is left and it switches off.
            Assert.Equal(1, battery.BarsShown);
            Host.Wait(2f);
            Assert.Equal(0, battery.BarsShown);
            Assert.True(toggle.toggleState);
            Host.Wait(2f);
            Assert.False(toggle.toggleState);
            Assert.Contains("All-Seeing Monocle: switched off (out of charge).", Host.Take());

            // Pressing with an empty battery is refused at once.
            toggle.ButtonPress(Me);
            Host.Wait(0.1f);
            Assert.False(toggle.toggleState);
            Assert.Contains("All-Seeing Monocle: switched off (no charge left).", Host.Take());

            // The last charge, spent as it switches on, still opens the view.
            battery.batteryLife = 100f / 3f;
            Host.Wait(0.5f);
            toggle.ButtonPress(Me);
            Host.Wait(1f);
            Assert.Contains("All-Seeing Monocle: a charge used, 0 left.", Host.Take());
            Assert.NotNull(Find("BrilaNex Monocle Canvas"));
        }

        [Fact]
        public void ItIsRefusedOutsideALevelAndWhenThePresserDoesNotHoldIt()
        {
            Host.Load();
            // Host.Load alone starts no level, so the press is refused.
            ItemToggle between = Host.Buy(Monocle).GetComponent<ItemToggle>();
            between.ButtonPress(Me);
            Host.Wait(0.1f);
            Assert.False(between.toggleState);
            Assert.Contains("All-Seeing Monocle: switched off (not in a level).", Host.Take());

            RunManager.StartLevel();
            PlayerAvatar other = RunManager.Join(new Vector3(2f, 0f, 0f));
            ItemToggle held = Host.Buy(Monocle).GetComponent<ItemToggle>();   // held by the local player
            // The local player holds it but another player presses, so it is refused.
            held.ButtonPress(other.photonView.ViewID);
            Host.Wait(0.1f);
            Assert.False(held.toggleState);
            Assert.Contains("All-Seeing Monocle: switched off (not held by the player who pressed it).", Host.Take());
        }

        [Fact]
        public void ItSwitchesOffWhenLetGoForOverAThirdOfASecondOrWhenTheLevelEnds()
        {
            Host.Level();
            GameObject monocle = Host.Buy(Monocle);
            ItemToggle toggle = monocle.GetComponent<ItemToggle>();
            var grabbing = monocle.GetComponent<PhysGrabObject>().playerGrabbing;
            toggle.ButtonPress(Me);
            Host.Wait(0.5f);
            grabbing.Clear();
            // A release of 0.2 s is under a third of a second, so the view stays on; a 0.5 s
            // release switches it off.
            Host.Wait(0.2f);
            grabbing.Add(PlayerAvatar.instance.physGrabber);
            Host.Wait(0.5f);
            Assert.True(toggle.toggleState);
            grabbing.Clear();
            Host.Wait(0.5f);
            Assert.False(toggle.toggleState);
            Assert.Contains("switched off (let go)", Host.Take());

            grabbing.Add(PlayerAvatar.instance.physGrabber);
            toggle.ButtonPress(Me);
            Host.Wait(1f);
            Assert.True(toggle.toggleState);
            // Ending the level switches it off without any wait.
            RunManager.EndLevel();
            Assert.Contains("switched off (not in a level)", Host.Take());
        }

        [Fact]
        public void HighlightsAreMutedKeptAliveWithinSightRangeAndLetGoOutsideIt()
        {
            Host.Level("[All-Seeing Monocle]\nSightRangeMetres = 4\n");
            // The eye is at (0, 1.6, 0).
            ValuableObject near = RunManager.AddValuable(new Vector3(0f, 1.6f, 3f));
            // The near valuable is 3 m from the eye, inside the 4 m sight range; the far one is 6
            // m away, outside it.
            ValuableObject far = RunManager.AddValuable(new Vector3(0f, 1.6f, 6f));
            Host.Buy(Monocle).GetComponent<ItemToggle>().ButtonPress(Me);
            Host.Wait(1f);
            GameObject highlight = Find("Discover Graphic: " + near.name);
            Assert.NotNull(highlight);
            Assert.Null(Find("Discover Graphic: " + far.name));
            // The highlight's own sound is muted while the shared discover sound keeps its volume.
            Assert.Equal(0f, highlight.GetComponent<ValuableDiscoverGraphic>().sound.Volume);
            Assert.NotEqual(0f, ValuableDiscover.instance.discoverSound.Volume);

            Host.Wait(5f);   // a graphic left alone is gone after 2.5 s
            Assert.True(highlight != null && highlight.GetComponent<CanvasGroup>().alpha == 1f);
            // At 6 m the valuable leaves the range, so its highlight is no longer kept alive and
            // is gone within 3 s.
            near.transform.position = new Vector3(0f, 1.6f, 6f);
            Host.Wait(3f);
            Assert.True(highlight == null);
        }

        [Fact]
        public void AnotherPlayersUseMovesTheModelUpToThatPlayersFace()
        {
            Host.Level();
            PlayerAvatar other = RunManager.Join(new Vector3(2f, 0f, 0f));
            GameObject monocle = Host.Buy(Monocle);
            monocle.GetComponent<PhysGrabObject>().playerGrabbing.Add(other.physGrabber);
            monocle.GetComponent<ItemToggle>().ButtonPress(other.photonView.ViewID);
            Host.Wait(1f);
            // 14 cm in front of their eyes.
            Vector3 face = other.PlayerVisionTarget.VisionTransform.position + new Vector3(0f, 0f, 0.14f);
            Assert.True(Vector3.Distance(face, Find("All-Seeing Monocle (model)").transform.position) < 0.01f);
            // When another player uses it, the local player gets no view canvas.
            Assert.Null(Find("BrilaNex Monocle View"));
        }
    }
}
