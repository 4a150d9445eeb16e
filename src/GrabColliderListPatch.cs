using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace BrilaNex
{
    /// <summary>
    /// Removes destroyed colliders from a grab object's own collider list.
    /// <see cref="PhysGrabObject.OverrideTimersTick"/> iterates that list and works on
    /// each entry: a null reference as soon as one of the listed transforms has been
    /// destroyed, and then every frame after. Logged once per object.
    /// </summary>
    [HarmonyPatch(typeof(PhysGrabObject), "OverrideTimersTick")]
    internal static class GrabColliderListPatch
    {
        /// <summary>
        /// A by-ref accessor for the private timerAlterMaterial field.
        /// </summary>
        private static readonly AccessTools.FieldRef<PhysGrabObject, float> TimerAlterMaterial =
            AccessTools.FieldRefAccess<PhysGrabObject, float>("timerAlterMaterial");

        /// <summary>
        /// Instance IDs, one per object warned about; the set only grows.
        /// </summary>
        private static readonly HashSet<int> logged = new HashSet<int>();

        private static void Prefix(PhysGrabObject __instance)
        {
            if (__instance == null || __instance.colliders == null) return;
            // Left alone while the material timer runs, so the list is the same when it ends.
            float timerAlter = TimerAlterMaterial.Invoke(__instance);
            // A positive timer, or exactly -123, leaves the list alone this tick.
            if (timerAlter > 0f || timerAlter == -123f) return;
            List<Transform> list = __instance.colliders;
            // Walked backwards so RemoveAt doesn't shift entries still to be visited.
            for (int i = list.Count - 1; i >= 0; i--)
            {
                Transform t = list[i];
                // A destroyed transform compares equal to null, so it is dropped along with live
                // ones that carry no Collider.
                if (t != null && t.GetComponent<Collider>() != null) continue;
                if (logged.Add(__instance.GetInstanceID()))
                {
                    string what = "a destroyed object";
                    if (t != null)
                    {
                        List<string> names = new List<string>();
                        foreach (Component c in t.GetComponents<Component>())
                        {
                            if (c != null) names.Add(c.GetType().Name);
                        }
                        what = "'" + t.name + "' (" + string.Join(", ", names) + ") under '" + (t.parent != null ? t.parent.name : "-") + "'";
                    }
                    Plugin.Log.LogWarning("Grab colliders: '" + __instance.name + "' listed " + what + " as a grab collider without a collider; dropped.");
                }
                list.RemoveAt(i);
            }
        }
    }
}
