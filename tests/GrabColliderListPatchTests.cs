/*
 * Checks a Harmony prefix that runs before OverrideTimersTick and prunes a grab object's collider
 * list: it drops entries that are destroyed or carry no Collider and logs one warning per object.
 * It mends the list only when timerAlterMaterial is zero; both 0.5 and -123 leave the list as it
 * is.
 */
using System.Reflection;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace BrilaNex.Tests
{
    public class GrabColliderListPatchTests
    {
        private static int Count(string log, string part) => log.Split(part).Length - 1;

        // The patch's prefix alone, as Harmony runs it before OverrideTimersTick.
        private static void Mend(PhysGrabObject target) =>
            typeof(GrabColliderListPatch).GetMethod("Prefix", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { target });

        [Fact]
        public void ABoughtItemTicksWithItsColliderlessEntryDroppedAndOneWarning()
        {
            Host.Level();
            PhysGrabObject bear = Host.Buy("Decoy Bear").GetComponent<PhysGrabObject>();
            Host.Wait(1f);
            string log = Host.Take();
            // A freshly bought bear lists one entry named 'Collider' with no collider; it is
            // warned about once, nothing throws, and the three entries left all have colliders.
            Assert.Equal(1, Count(log, "Grab colliders: 'Item Minelio Decoy Bear(Clone)' listed 'Collider'"));
            Assert.DoesNotContain("Exception:", log);
            Assert.Equal(3, bear.colliders.Count);
            Assert.All(bear.colliders, t => Assert.NotNull(t.GetComponent<Collider>()));
        }

        [Fact]
        public void TheListIsLeftAloneWhileTheMaterialTimerRunsAndOtherwiseMendedWithOneWarningPerObject()
        {
            Host.Level();
            PhysGrabObject monocle = Host.Buy("All-Seeing Monocle").GetComponent<PhysGrabObject>();
            Host.Wait(0.1f);
            Assert.DoesNotContain("Grab colliders:", Host.Take());
            // "Gone" is destroyed before it is added and "Bare" has no collider, so with the
            // monocle's own entry the list holds 3.
            Transform gone = new GameObject("Gone", typeof(BoxCollider)).transform;
            Object.DestroyImmediate(gone.gameObject);
            monocle.colliders.Add(gone);
            monocle.colliders.Add(new GameObject("Bare").transform);

            foreach (float timer in new[] { 0.5f, -123f })
            {
                Host.SetPrivate(monocle, "timerAlterMaterial", timer);
                Mend(monocle);
                Assert.Equal(3, monocle.colliders.Count);
            }
            Host.SetPrivate(monocle, "timerAlterMaterial", 0f);
            Mend(monocle);
            // An entry added after the mend is also dropped, but the object is not warned about a
            // second time.
            monocle.colliders.Add(new GameObject("Bare Too").transform);
            Mend(monocle);
            Assert.Equal("Collider", Assert.Single(monocle.colliders).name);
            Assert.Equal(1, Count(Host.Take(), "Grab colliders: 'Item Minelio All-Seeing Monocle(Clone)'"));
        }
    }
}
