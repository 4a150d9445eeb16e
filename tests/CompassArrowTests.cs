/*
 * xUnit tests for the HUD arrow that a used enemy or extraction compass leaves on screen. Each
 * test builds a level through Host and RunManager, buys and uses a compass through CompassScene,
 * and lets game time pass with Host.Wait before it checks the arrow. The arrow is found by its
 * object name. The tests read where it sits next to the HaulUI and GoalUI texts, its CanvasGroup
 * alpha, its countdown text and the needle of the 3D rig behind it. Host.Take gives what has been
 * logged, so it is called once to empty that before the message a test looks for.
 */
using TMPro;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace BrilaNex.Tests
{
    public class CompassArrowTests
    {
        /// <summary>
        /// Object name of the HUD arrow made by the enemy compass; Find and All look it up by this
        /// exact string.
        /// </summary>
        private const string EnemyArrow = "Pocket Compass Arrow (Enemy)";

        [Fact]
        public void ACompassGivesAnArrowUnderTheHaulTextWithACountdown()
        {
            Host.Level();
            RunManager.AddEnemy(new Vector3(0f, 0f, 10f));
            CompassScene.Use(Host.Buy(CompassScene.Enemy));
            Host.Wait(0.5f);

            GameObject arrow = CompassScene.Find(EnemyArrow);
            Transform haul = HaulUI.instance.transform;
            Assert.Same(haul.parent, arrow.transform.parent);
            // The precision argument 1 compares to one decimal place, so the arrow must share the
            // haul text's x.
            Assert.Equal(haul.localPosition.x, arrow.transform.localPosition.x, 1);
            Assert.True(arrow.transform.localPosition.y < haul.localPosition.y - 15f); // under the 30-high text
            Assert.Equal(1f, arrow.GetComponent<CanvasGroup>().alpha);
            // The default time shows 5:00 even after half a second has passed. The remaining time
            // is rounded up to whole seconds, as the 0:08 and 0:20 checks below also show.
            Assert.Equal("5:00", arrow.GetComponentInChildren<TMP_Text>().text);
        }

        [Fact]
        public void TheArrowGoesUnderTheLowerHudTextOrOnItsOwnCanvasWithoutOne()
        {
            Host.Level();
            RunManager.AddEnemy(new Vector3(0f, 0f, 10f));
            GoalUI.instance.transform.localPosition = new Vector3(-500f, 300f, 0f); // now below the haul text
            CompassScene.Use(Host.Buy(CompassScene.Enemy));
            Host.Wait(0.2f);
            Transform arrow = CompassScene.Find(EnemyArrow).transform;
            // The arrow now lines up with the goal text at x -500 instead of the haul text,
            // because that text is the lower one.
            Assert.Equal(-500f, arrow.localPosition.x, 1);
            Assert.True(arrow.localPosition.y < 300f - 15f);

            // Second case: a new level in which both HUD texts are destroyed, so the arrow has no
            // text to sit under.
            RunManager.StartLevel();
            RunManager.AddEnemy(new Vector3(0f, 0f, 10f));
            Object.Destroy(HaulUI.instance.gameObject);
            Object.Destroy(GoalUI.instance.gameObject);
            CompassScene.Use(Host.Buy(CompassScene.Enemy));
            Host.Wait(0.2f);
            arrow = CompassScene.Find(EnemyArrow).transform;
            Assert.Equal("BrilaNex Arrow Canvas", arrow.parent.name);
            Assert.True(arrow.localPosition.y > Screen.height / 4f); // in the top quarter: y counts from the centre
        }

        [Fact]
        public void TheNeedlePointsAtTheNearestEnemyAsTheCameraSeesIt()
        {
            Host.Level();
            RunManager.AddEnemy(new Vector3(8f, 0f, 0f));
            RunManager.AddEnemy(new Vector3(-12f, 0f, 0f));
            Vector3 nearest = new Vector3(8f, 1.1f, 0f); // an enemy's centre is 1.1 above its feet
            CompassScene.Use(Host.Buy(CompassScene.Enemy));
            Host.Wait(0.5f);
            GameObject arrow = CompassScene.Find(EnemyArrow);
            // Seen is the direction to the nearer enemy at x 8, not the one at x -12, measured in
            // the camera's space. Near lets the needle differ from it by less than 0.01.
            CompassScene.Near(CompassScene.Seen(nearest), CompassScene.Needle(arrow));

            PlayerAvatar.instance.transform.rotation = Quaternion.Euler(0f, 90f, 0f); // turned to face it
            // After a second the needle has followed the turn, so it still matches the enemy as
            // the turned camera sees it.
            Host.Wait(1f);
            CompassScene.Near(CompassScene.Seen(nearest), CompassScene.Needle(arrow));
        }

        [Fact]
        public void WithoutATargetTheArrowIsDimmedAndEndsAfterTheGrace()
        {
            // The settings text uses the ini form, a [Pocket Compasses] section with key = value
            // lines, and here shortens the grace to 2 s.
            Host.Level("[Pocket Compasses]\nNoTargetGraceSeconds = 2\n");
            EnemyHealth first = RunManager.AddEnemy(new Vector3(0f, 0f, 10f)).GetComponentInChildren<EnemyHealth>();
            CompassScene.Use(Host.Buy(CompassScene.Enemy));
            Host.Wait(0.5f);
            CanvasGroup arrow = CompassScene.Find(EnemyArrow).GetComponent<CanvasGroup>();

            first.Death();
            Host.Wait(1f);
            // Dimmed, not hidden: with no living enemy the alpha drops to 0.35, checked to three
            // decimals.
            Assert.Equal(0.35f, arrow.alpha, 3);

            // A target found within the grace starts it afresh.
            EnemyHealth second = RunManager.AddEnemy(new Vector3(0f, 0f, 20f)).GetComponentInChildren<EnemyHealth>();
            Host.Wait(0.5f);
            Assert.Equal(1f, arrow.alpha);
            second.Death();
            // Timeline: the second enemy died 1.5 s ago, which is within the 2 s grace. After
            // another 1 s, 2.5 s have passed and the arrow must be gone.
            Host.Wait(1.5f);
            // This relies on a destroyed object comparing equal to null, so the same reference can
            // show that the arrow is still there here and gone below.
            Assert.True(arrow != null, "still within the grace");
            Host.Take();
            Host.Wait(1f);
            Assert.True(arrow == null, "ended after the grace");
            Assert.Contains("the enemy arrow ended (no enemy left)", Host.Take());
        }

        [Fact]
        public void ASecondCompassRestartsTheTimeAndTheArrowEndsWhenItIsUp()
        {
            Host.Level("[Pocket Compasses]\nArrowSeconds = 20\n");
            RunManager.AddEnemy(new Vector3(0f, 0f, 10f));
            CompassScene.Use(Host.Buy(CompassScene.Enemy));
            // With ArrowSeconds = 20, 20 - 12.5 leaves 7.5 s (a little less after the frame that
            // Use waits), which rounds up to 0:08.
            Host.Wait(12.5f);
            TMP_Text timer = CompassScene.Find(EnemyArrow).GetComponentInChildren<TMP_Text>();
            Assert.Equal("0:08", timer.text);

            CompassScene.Use(Host.Buy(CompassScene.Enemy));
            Host.Wait(0.5f);
            // The second compass reuses the existing arrow and resets its countdown to the full 20
            // s, and no second arrow appears.
            Assert.Equal("0:20", timer.text);
            Assert.Single(CompassScene.All(EnemyArrow));
            // 19 s after the restart there is still under a second left, so the timer object must
            // still exist.
            Host.Wait(19f);
            Assert.True(timer != null, "the time was restarted");
            Host.Take();
            Host.Wait(1f);
            Assert.Empty(CompassScene.All(EnemyArrow));
            Assert.Contains("the enemy arrow ended (time's up)", Host.Take());
        }

        [Fact]
        public void TheArrowIsHiddenWhileTheLocalPlayerIsDisabled()
        {
            Host.Level();
            RunManager.AddEnemy(new Vector3(0f, 0f, 10f));
            CompassScene.Use(Host.Buy(CompassScene.Enemy));
            Host.Wait(0.5f);
            CanvasGroup arrow = CompassScene.Find(EnemyArrow).GetComponent<CanvasGroup>();

            // The private isDisabled field of the local player is set directly. The arrow goes
            // fully transparent while it is true and comes back at full alpha once it is cleared.
            Host.SetPrivate(PlayerAvatar.instance, "isDisabled", true);
            Host.Wait(0.1f);
            Assert.Equal(0f, arrow.alpha);
            Host.SetPrivate(PlayerAvatar.instance, "isDisabled", false);
            Host.Wait(0.1f);
            Assert.Equal(1f, arrow.alpha);
        }

        [Fact]
        public void TheExtractionArrowSitsAboveTheEnemyArrowAndBothGoWhenTheLevelEnds()
        {
            Host.Level();
            Host.Wait(3.1f); // the extraction points are looked up at most every 3 s; the last test's may be fresher
            RunManager.AddEnemy(new Vector3(0f, 0f, 10f));
            RunManager.AddExtraction(new Vector3(6f, 0f, -8f), false, false);
            CompassScene.Use(Host.Buy(CompassScene.Enemy));
            CompassScene.Use(Host.Buy(CompassScene.Extraction));
            Host.Wait(0.2f);
            Transform enemy = CompassScene.Find(EnemyArrow).transform;
            Transform extraction = CompassScene.Find("Pocket Compass Arrow (Extraction)").transform;
            // HUD y grows upward, so the extraction arrow is placed above the enemy arrow.
            Assert.True(extraction.localPosition.y > enemy.localPosition.y);

            // The level's last frame, as RunManager.EndLevel plays it, but with the scene kept: the
            // plug-in, not the unloading, must clear the arrows.
            typeof(RunManager).GetProperty(nameof(RunManager.InLevel)).SetValue(null, false);
            Host.Wait(1f / 30f);
            Assert.True(enemy == null && extraction == null, "the arrows are gone");
            // The 3D needle rigs must be removed as well, not only the HUD images that show them.
            Assert.Empty(Object.FindObjectsByType<CompassArrow3D>(FindObjectsSortMode.None));
        }
    }
}
