/*
 * Tests for the pocket compass items themselves: breaking when used, picking a target, refusing
 * when there is nothing to point to, and the small emblem copies they carry. CompassScene holds
 * the helpers that CompassArrowTests also uses. It presses use as the local player, finds scene
 * objects by name, and reads the needle's direction and the direction the camera sees, so the two
 * can be compared. The compasses' private state is reached through reflection (Host.Private,
 * Host.SetPrivate, the RobeMini flag), so those field names must match the plug-in's.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;
using Object = UnityEngine.Object;

namespace BrilaNex.Tests
{
    /// <summary>What the compass tests do and look up in the scene.</summary>
    internal static class CompassScene
    {
        /// <summary>
        /// Item names as passed to Host.Buy; the compass that is bought decides which arrow
        /// appears.
        /// </summary>
        internal const string Enemy = "Pocket Enemy Compass", Extraction = "Pocket Extraction Compass";

        /// <summary>The local player presses use, and one frame passes.</summary>
        internal static void Use(GameObject item)
        {
            // The press is made with the local player's Photon view ID, and then one frame at 30
            // fps is run so the item can react before the caller checks anything.
            item.GetComponent<ItemToggle>().ButtonPress(PlayerAvatar.instance.photonView.ViewID);
            Host.Wait(1f / 30f);
        }

        /// <summary>
        /// FindObjectsByType leaves inactive objects out by default, so All only finds active
        /// objects with that exact name.
        /// </summary>
        internal static List<GameObject> All(string name) => Object.FindObjectsByType<Transform>(FindObjectsSortMode.None)
            .Where(t => t.name == name).Select(t => t.gameObject).ToList();

        /// <summary>
        /// Gives null when no such object exists.
        /// </summary>
        internal static GameObject Find(string name) => All(name).FirstOrDefault();

        /// <summary>
        /// The private instanceName of ItemAttributes is the entry that StatsManager.itemsOwned
        /// keeps for this item, so the tests use it to see whether ownership was removed.
        /// </summary>
        internal static string Owned(GameObject item) => Host.Private<string>(item.GetComponent<ItemAttributes>(), "instanceName");

        /// <summary>Where the 3D needle shown by this HUD arrow points.</summary>
        internal static Vector3 Needle(GameObject arrow)
        {
            Texture shown = arrow.GetComponent<RawImage>().texture;
            // The rig that renders into the arrow's texture is the one whose needle is read.
            // Single throws if no rig, or more than one, shares that texture.
            CompassArrow3D rig = Object.FindObjectsByType<CompassArrow3D>(FindObjectsSortMode.None).Single(r => r.texture == shown);
            // The child Arrow's forward direction in the rig's own space, to compare with the
            // camera-space direction from Seen.
            return rig.transform.Find("Arrow").localRotation * Vector3.forward;
        }

        /// <summary>The way to a place as the camera sees it.</summary>
        internal static Vector3 Seen(Vector3 place)
        {
            Transform eye = Camera.main.transform;
            // The direction to the place, taken into the main camera's local space and normalised,
            // so it can be compared with a unit needle vector.
            return eye.InverseTransformDirection(place - eye.position).normalized;
        }

        /// <summary>
        /// Both vectors are unit length, so a distance of 0.01 is an angle of about half a degree.
        /// </summary>
        internal static void Near(Vector3 expected, Vector3 actual) =>
            Assert.True(Vector3.Distance(expected, actual) < 0.01f, $"expected {expected}, got {actual}");

        /// <summary>The little Robe is built once a session; a test that looks at it has it built afresh.</summary>
        internal static void FreshRobe() =>
            typeof(RobeMini).GetField("tried", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, false);
    }

    public class CompassTests
    {
        [Fact]
        public void AnEnemyCompassUsedInALevelBreaksAndIsUsedUp()
        {
            Host.Level();
            RunManager.AddEnemy(new Vector3(0f, 0f, 10f));
            GameObject item = Host.Buy(CompassScene.Enemy);
            // A short wait lets the bought item set itself up before its ownership entry and parts
            // are read.
            Host.Wait(0.1f);
            string owned = CompassScene.Owned(item);
            Assert.Contains(owned, StatsManager.instance.itemsOwned);
            Renderer[] renderers = item.GetComponentsInChildren<Renderer>();
            Collider[] colliders = item.GetComponentsInChildren<Collider>();
            Assert.NotEmpty(renderers);
            Assert.NotEmpty(colliders);

            CompassScene.Use(item);
            Host.Wait(0.1f);

            // The renderers and colliders collected before use are all switched off once the
            // compass breaks, and the sound and shatter effect objects appear.
            Assert.All(renderers, r => Assert.False(r.enabled));
            Assert.All(colliders, c => Assert.False(c.enabled));
            Assert.NotNull(CompassScene.Find("Sound: power crystal break"));
            Assert.NotNull(CompassScene.Find("Compass Shatter").transform.Find("Glint").GetComponent<Light>());
            Assert.DoesNotContain(owned, StatsManager.instance.itemsOwned);
            Assert.True(item == null, "the used compass is destroyed");
        }

        [Fact]
        public void AnExtractionCompassAimsAtTheNearestPointThatIsNeitherShopNorComplete()
        {
            Host.Level();
            Host.Wait(3.1f); // the extraction points are looked up at most every 3 s; the last test's may be fresher
            // The two nearest points (3 and -3 away) each have one of the two flags set, so they
            // are skipped. Of the two left, (0,0,-20) is 20 away and (0,0,30) is 30 away, so the
            // needle must point at the one behind.
            RunManager.AddExtraction(new Vector3(3f, 0f, 0f), false, true);
            RunManager.AddExtraction(new Vector3(-3f, 0f, 0f), true, false);
            RunManager.AddExtraction(new Vector3(0f, 0f, 30f), false, false);
            RunManager.AddExtraction(new Vector3(0f, 0f, -20f), false, false);
            GameObject item = Host.Buy(CompassScene.Extraction);
            Host.Wait(0.1f);
            string owned = CompassScene.Owned(item);

            CompassScene.Use(item);
            Host.Wait(0.5f);

            Assert.True(item == null, "the used compass is destroyed");
            Assert.DoesNotContain(owned, StatsManager.instance.itemsOwned);
            Assert.NotNull(CompassScene.Find("Compass Shatter"));
            GameObject arrow = CompassScene.Find("Pocket Compass Arrow (Extraction)");
            CompassScene.Near(CompassScene.Seen(new Vector3(0f, 0f, -20f)), CompassScene.Needle(arrow));
        }

        [Fact]
        public void ACompassWithNothingToPointToIsRefusedAndKept()
        {
            // Host.Load gives a scene that is not a level, so the first use is refused for that
            // reason.
            Host.Load();
            GameObject item = Host.Buy(CompassScene.Enemy);
            ItemToggle toggle = item.GetComponent<ItemToggle>();
            Host.Wait(0.1f);
            // Empties the log so the next Take holds only the refusal.
            Host.Take();

            CompassScene.Use(item);
            Assert.Contains("Pocket Enemy Compass: not used (not in a level).", Host.Take());
            Assert.False(toggle.toggleState);
            Assert.Equal(2f, item.GetComponent<Rigidbody>().velocity.y, 3); // an upward impulse of 2 on its 1 kg body
            Assert.NotNull(CompassScene.Find("Sound: health pack reject"));

            // Pressed again at once: left alone for 0.5 s, then refused again.
            CompassScene.Use(item);
            Host.Wait(0.3f);
            // After 0.3 s the second press has not been answered, so the toggle is still on and
            // nothing has been logged yet.
            Assert.True(toggle.toggleState);
            Assert.DoesNotContain("not used", Host.Take());
            Host.Wait(0.3f);
            // After 0.6 s in total the 0.5 s wait is over: the item is refused again and the
            // toggle turns off.
            Assert.Contains("not used (not in a level)", Host.Take());
            Assert.False(toggle.toggleState);
            Assert.True(item != null, "a refused compass is kept");
            Assert.Contains(CompassScene.Owned(item), StatsManager.instance.itemsOwned);

            // In a level whose only enemies are dead or not spawned.
            RunManager.StartLevel();
            // One enemy killed and one marked as not spawned through its private Spawned field:
            // neither counts as a target.
            RunManager.AddEnemy(new Vector3(0f, 0f, 5f)).GetComponentInChildren<EnemyHealth>().Death();
            Host.SetPrivate(RunManager.AddEnemy(new Vector3(0f, 0f, 8f)), "Spawned", false);
            item = Host.Buy(CompassScene.Enemy);
            CompassScene.Use(item);
            Assert.Contains("Pocket Enemy Compass: not used (no enemy to point to).", Host.Take());
            Assert.False(item.GetComponent<ItemToggle>().toggleState);
            Assert.True(item != null, "a refused compass is kept");
        }

        [Fact]
        public void EachCompassCarriesALittleCopyOfItsEmblem()
        {
            // The Robe copy is made at most once a session, so it is reset first to be built for
            // this test.
            CompassScene.FreshRobe();
            Host.Level();
            ExtractionPoint point = RunManager.AddExtraction(new Vector3(6f, 0f, -8f), false, false);
            GameObject enemy = Host.Buy(CompassScene.Enemy), extraction = Host.Buy(CompassScene.Extraction);
            Host.Wait(0.1f);

            // Left out: the flashlight, the icon, the map-layer marker, the inactive effect and the particles.
            Assert.Equal(new[] { "Robe Body", "Robe Hands" }, Drawn(enemy, "Little Robe"));
            // Left out: the machine's moving and flat parts.
            Assert.Equal(new[] { "Counter Backing", "Screen Frame" }, Drawn(extraction, ScreenCopy));
            // Once a copy is made, the built-in emblem is switched off but kept, inactive, on the
            // item.
            Assert.False(Part(enemy, BuiltIn).gameObject.activeSelf);
            Assert.False(Part(extraction, BuiltIn).gameObject.activeSelf);

            point.emojiScreen.text = ":(";
            point.haulGoalScreen.text = "$12K";
            // 0.6 s lets the copy pick up the level screens' changed texts, and it shows them in
            // the same order as the screens.
            Host.Wait(0.6f);
            Assert.Equal(new[] { ":(", "$12K" }, Part(extraction, ScreenCopy).GetComponentsInChildren<TMP_Text>().Select(t => t.text));
        }

        [Fact]
        public void TheEmblemSettingsAreHonoured()
        {
            CompassScene.FreshRobe();
            // HideRobeParts drops the hands, RobeYaw turns the copy by 90 degrees about y, and
            // ExtractionScreenParts names the pieces to take from the machine.
            Host.Level("[Pocket Compasses]\nHideRobeParts = hands\nRobeYaw = 90\nExtractionScreenParts = tube, counter\n");
            ExtractionPoint point = RunManager.AddExtraction(new Vector3(6f, 0f, -8f), false, false);
            // A listed piece is taken even while it is switched off.
            point.GetComponentsInChildren<Renderer>().First(r => r.name == "Counter Backing").enabled = false;
            GameObject enemy = Host.Buy(CompassScene.Enemy), extraction = Host.Buy(CompassScene.Extraction);
            Host.Wait(0.1f);

            Assert.Equal(new[] { "Robe Body" }, Drawn(enemy, "Little Robe"));
            Assert.True(Quaternion.Angle(Quaternion.Euler(0f, 90f, 0f), Part(enemy, "Little Robe").localRotation) < 0.1f);
            // The tube is added and the backing still drawn in the copy, though it is switched off
            // in the level.
            Assert.Equal(new[] { "Counter Backing", "Extraction Tube" }, Drawn(extraction, ScreenCopy));
        }

        [Fact]
        public void WhereNoCopyCanBeMadeTheBuiltInEmblemStays()
        {
            // Every Robe piece hidden, and a level without an extraction point.
            CompassScene.FreshRobe();
            // Hiding the whole robe leaves no Robe copy, and this level has no extraction point to
            // copy, so both items keep the built-in emblem active.
            Host.Level("[Pocket Compasses]\nHideRobeParts = robe\n");
            GameObject enemy = Host.Buy(CompassScene.Enemy), extraction = Host.Buy(CompassScene.Extraction);
            Host.Wait(0.1f);

            Assert.Null(Part(enemy, "Little Robe"));
            Assert.Null(Part(extraction, ScreenCopy));
            Assert.True(Part(enemy, BuiltIn).gameObject.activeSelf);
            Assert.True(Part(extraction, BuiltIn).gameObject.activeSelf);
        }

        private const string BuiltIn = "Emblem (built in)", ScreenCopy = "Little Extraction Screen (from the level)";

        /// <summary>
        /// The true argument searches inactive children as well, so the hidden built-in emblem can
        /// be found. A missing part gives null.
        /// </summary>
        private static Transform Part(GameObject item, string name) =>
            item.GetComponentsInChildren<Transform>(true).FirstOrDefault(t => t.name == name);

        // The pieces the copy draws, its texts aside.
        private static string[] Drawn(GameObject item, string copy) => Part(item, copy).GetComponentsInChildren<Renderer>()
            .Where(r => r.enabled && r.GetComponent<TMP_Text>() == null).Select(r => r.name).OrderBy(n => n).ToArray();
    }
}
