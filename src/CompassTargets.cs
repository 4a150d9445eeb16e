/*
 * Finds the position of the nearest live enemy or the nearest unfinished, non-shop extraction
 * point to a given spot. Find picks the search by Kind. Each search reads the game's non-public
 * fields through handles resolved once, compares squared distances, and returns false with a zero
 * vector when nothing qualifies. A filter whose field handle came back null is skipped, so targets
 * are then let through rather than rejected. The extraction point list lives in static state
 * shared by every caller.
 */
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace BrilaNex;

/// <summary>
/// What the pocket compasses can point to. The game's fields are reflected
/// rather than compiled against.
/// </summary>
internal static class CompassTargets
{
    internal enum Kind { Enemy, Extraction }

    private static readonly FieldInfo SpawnedField =
        AccessTools.Field(typeof(EnemyParent), "Spawned");      // bool: in play
    private static readonly FieldInfo ParentEnemyField =
        AccessTools.Field(typeof(EnemyParent), "Enemy");        // the character
    private static readonly FieldInfo HealthField =
        AccessTools.Field(typeof(Enemy), "Health");
    private static readonly FieldInfo DeadField =
        AccessTools.Field(typeof(EnemyHealth), "dead");
    private static readonly FieldInfo StateField =
        AccessTools.Field(typeof(ExtractionPoint), "currentState");
    private static readonly FieldInfo ShopField =
        AccessTools.Field(typeof(ExtractionPoint), "isShop");

    private static ExtractionPoint[] points = System.Array.Empty<ExtractionPoint>();
    /// <summary>
    /// Starting ten seconds in the past makes the first call refresh, since Time.time - (-10) is at
    /// least 10, which is above 3.
    /// </summary>
    private static float pointsAt = -10f;

    internal static bool Find(Kind kind, Vector3 from, out Vector3 target)
    {
        // Any kind other than Enemy takes the extraction search.
        return kind == Kind.Enemy ? NearestEnemy(from, out target)
            : NearestExtraction(from, out target);
    }

    internal static string Describe(Kind kind) => kind == Kind.Enemy ? "enemy" : "extraction point";

    /// <summary>
    /// "bestSquared" holds the best squared distance so far. float.MaxValue means nothing qualified, and
    /// then false is returned with target left at default.
    /// </summary>
    private static bool NearestEnemy(Vector3 from, out Vector3 best)
    {
        best = default;
        var director = EnemyDirector.instance;
        if (director == null || director.enemiesSpawned == null)
            return false;
        var bestSquared = float.MaxValue;
        foreach (var parent in director.enemiesSpawned)
        {
            // If the Spawned field wasn't found, this check is skipped and the parent is kept.
            if (parent == null || (SpawnedField != null && !(bool)SpawnedField.GetValue(parent)))
                continue;
            var enemy = ParentEnemyField != null ? ParentEnemyField.GetValue(parent) as Enemy : null;
            // This fallback is taken when the field handle is missing or holds no Enemy.
            if (enemy == null)
                enemy = parent.GetComponentInChildren<Enemy>();
            if (enemy == null || !enemy.gameObject.activeInHierarchy)
                continue;
            // dead enemies are not a target
            var health = HealthField != null ? HealthField.GetValue(enemy) as EnemyHealth : null;
            if (health != null && DeadField != null && (bool)DeadField.GetValue(health))
                continue;
            var position = enemy.CenterTransform != null
                ? enemy.CenterTransform.position : enemy.transform.position;
            // Squared distances keep the same order as distances without a square root: 3 m and 4
            // m compare as 9 and 16.
            var squared = (position - from).sqrMagnitude;
            // The comparison is strict, so on a tie the first enemy in the list wins.
            if (squared < bestSquared)
                (bestSquared, best) = (squared, position);
        }
        return bestSquared < float.MaxValue;
    }

    private static bool NearestExtraction(Vector3 from, out Vector3 best)
    {
        best = default;
        // The list of extraction points is cached for three seconds.
        if (Time.time - pointsAt > 3f || Time.time < pointsAt)
        {
            (points, pointsAt) = (Object.FindObjectsByType<ExtractionPoint>(FindObjectsSortMode.None), Time.time);
        }
        // Points in a cache up to three seconds old may have been destroyed since then; Unity's
        // null check below skips them.
        var bestSquared = float.MaxValue;
        foreach (var point in points)
        {
            if (point == null || !point.gameObject.activeInHierarchy)
                continue;
            // shops and completed points are skipped
            if (ShopField != null && (bool)ShopField.GetValue(point))
                continue;
            // The state is matched by the name of its value, so a null state passes as not
            // complete.
            if (StateField != null && StateField.GetValue(point)?.ToString() == "Complete")
                continue;
            var squared = (point.transform.position - from).sqrMagnitude;
            if (squared < bestSquared)
                (bestSquared, best) = (squared, point.transform.position);
        }
        return bestSquared < float.MaxValue;
    }
}
