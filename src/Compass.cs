using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using HarmonyLib;
using TMPro;
using UnityEngine;

namespace BrilaNex;

// Builds the two pocket compass items (enemy and extraction) from the game's small health pack prefab.
internal static class CompassItemBuilder
{
    internal const string EnemyName = "Pocket Enemy Compass";
    internal const string ExtractionName = "Pocket Extraction Compass";

    // The small health pack: its item data, collider setup and materials are reused; its heal script is removed.
    private const string BasePath = "Items/Item Health Pack Small";
    // The break sound is taken from this stock valuable at runtime.
    private const string CrystalPath = "Valuables/03 Medium/Valuable Wizard Power Crystal";
    private static GameObject holder;

    // The compass frame's size in model units; the emblem on top is sized relative to the frame.
    private const float FrameWidth = 0.083f;
    internal const float FrameHeight = 0.09f;
    internal static float EmblemHeight => FrameHeight * Settings.CompassEmblemVsCompass.Value;
    private const float BuiltInEmblemHeight = 0.03f;
    // Where the needle's pivot goes and where the emblem sits, on the frame, in model units.
    internal static readonly Vector3 SphereCentre = new Vector3(0f, 0.046f, 0f);
    internal static readonly Vector3 Top = new Vector3(0f, 0.09f, 0f);
    internal const string SimpleEmblemName = "Emblem (built in)";

    private static bool HasClips(Sound s) => s != null && s.Sounds != null && s.Sounds.Length > 0;

    internal static GameObject BuildEnemy()
        => Build(EnemyName, "Item Minelio Pocket Enemy Compass", CompassTargets.Kind.Enemy);

    internal static GameObject BuildExtraction()
        => Build(ExtractionName, "Item Minelio Pocket Extraction Compass", CompassTargets.Kind.Extraction);

    private static GameObject Build(string label, string prefabName, CompassTargets.Kind kind)
    {
        var baseObject = Resources.Load<GameObject>(BasePath);
        if (baseObject == null || baseObject.GetComponent<ItemAttributes>() == null)
        {
            Plugin.Log.LogError($"{label}: '{BasePath}' not found.");
            return null;
        }
        var frame = MeshLibrary.Get("compass.mesh", "Compass_Frame");
        var glass = MeshLibrary.Get("compass.mesh", "Compass_Glass");
        var needle = MeshLibrary.Get("compass.mesh", "Compass_Needle");
        // Each kind has its own emblem mesh.
        var symbol = MeshLibrary.Get("compass.mesh", kind == CompassTargets.Kind.Enemy ? "Compass_EmblemEnemy" : "Compass_EmblemExtraction");
        // Without a frame or needle no compass is built. The glass and emblem are optional.
        if (frame == null || needle == null) return null;

        // The holder is inactive, so clones parented under it stay inactive and serve as prefabs.
        // DontDestroyOnLoad keeps them across scene loads.
        if (holder == null)
        {
            holder = new GameObject("BrilaNex.PrefabHolder");
            holder.SetActive(false);
            UnityEngine.Object.DontDestroyOnLoad(holder);
            holder.hideFlags = HideFlags.HideAndDontSave;
        }
        var root = UnityEngine.Object.Instantiate(baseObject, holder.transform);
        root.name = prefabName;
        var transform = root.transform;
        BuildHelpers.LogComponents(root, label, "the small health pack");

        // The bounds of the pack's own meshes, used to place the compass model where the pack was.
        var local = BuildHelpers.LocalMeshBounds(transform);

        Sound rejectSampled = null;
        var hp = root.GetComponent<ItemHealthPack>();
        // The reject sound is read before the heal script is destroyed; after that it is gone.
        if (hp != null) { rejectSampled = hp.soundReject; UnityEngine.Object.DestroyImmediate(hp); }

        // Off: prop lights, particles, lights, and the pack's own renderers (kept only for their materials).
        foreach (var p in root.GetComponentsInChildren<PropLight>(true)) p.enabled = false;
        foreach (var fx in root.GetComponentsInChildren<ParticleSystem>(true)) fx.gameObject.SetActive(false);
        foreach (var l in root.GetComponentsInChildren<Light>(true)) l.enabled = false;
        Material cartBody = null;
        foreach (var r in root.GetComponentsInChildren<Renderer>(true))
        {
            // The first mesh renderer's material is kept before every renderer is switched off.
            if (cartBody == null && r is MeshRenderer && r.sharedMaterial != null) cartBody = r.sharedMaterial;
            r.enabled = false;
        }
        cartBody = BuildHelpers.NeutralTemplate(cartBody);

        var nv = root.GetComponent<NotValuableObject>();
        if (nv != null) nv.hasHealth = false;

        var attrs = root.GetComponent<ItemAttributes>();
        // The item data is cloned so the health pack's own shared item asset is left unchanged.
        var item = UnityEngine.Object.Instantiate(attrs.item);
        item.name = prefabName;
        item.itemName = label;
        item.itemNameLocalized = null;
        // The setting is in seconds and the description shows minutes. For example, 90 s shows as
        // 1.5.
        var dur = Settings.CompassEffectSeconds.Value / 60f;
        var thing = kind == CompassTargets.Kind.Enemy ? "the nearest enemy" : "the nearest unfinished extraction point";
        item.description = $"A little brass compass with a stuck needle. Press [E] to break it: an arrow under your haul then points to {thing} " +
            $"for {dur:0.#} minutes, or until there's nothing left to find. Only you see it.";
        item.itemType = SemiFunc.itemType.tracker;
        var priceK = kind == CompassTargets.Kind.Enemy ? Settings.EnemyCompassPriceK.Value : Settings.ExtractionCompassPriceK.Value;
        item.value = ShopPrice.Fixed(prefabName, priceK);
        attrs.item = item;
        attrs.icon = null;

        // ---- the compass model ----------------------------
        // The frame, the glass, the needle on its pivot, and the emblem on top, all scaled by the config.
        var scale = Settings.CompassScale.Value;
        // This is the total height of the frame plus the emblem. For example, at scale 1 with an
        // emblem ratio of 0.5: (0.09 + 0.045) = 0.135, about 14 cm.
        var unit = (FrameHeight + EmblemHeight) * scale;
        var holderT = new GameObject("Compass Model").transform;
        holderT.SetParent(transform, false);
        holderT.gameObject.layer = root.layer;
        // The model is lowered by half its height so it is centred where the pack's meshes were.
        // Near-zero bounds fall back to the root's origin.
        holderT.localPosition = local.size.sqrMagnitude > 0.000001f
            ? local.center - UnityEngine.Vector3.up * unit / 2f
            : UnityEngine.Vector3.zero;
        holderT.localScale = UnityEngine.Vector3.one * scale;
        MeshLibrary.Attach(frame, holderT, "Compass Frame", cartBody).layer = root.layer;
        if (glass != null) MeshLibrary.Attach(glass, holderT, "Compass Glass", cartBody).layer = root.layer;
        var pivot = new GameObject("Needle Pivot").transform;
        pivot.SetParent(holderT, false);
        pivot.localPosition = SphereCentre;
        pivot.localRotation = Quaternion.Euler(14f, 37f, 6f);
        pivot.gameObject.layer = root.layer;
        MeshLibrary.Attach(needle, pivot, "Needle", cartBody).layer = root.layer;

        // The emblem rests on top of the frame, in its own holder.
        var emblemHolder = new GameObject("Emblem").transform;
        emblemHolder.SetParent(holderT, false);
        emblemHolder.localPosition = Top;
        emblemHolder.gameObject.layer = root.layer;
        if (symbol != null)
        {
            var em = MeshLibrary.Attach(symbol, emblemHolder, SimpleEmblemName, cartBody);
            em.layer = root.layer;
            // The emblem mesh is 0.03 tall as built. For example, an EmblemHeight of 0.045 scales
            // it by 1.5.
            em.transform.localScale = UnityEngine.Vector3.one * (EmblemHeight / BuiltInEmblemHeight);
        }

        // ---- its colliders: one box for the frame, one for the emblem ----
        var centre = holderT.localPosition;
        BuildHelpers.ReplaceColliders(transform, new[]
        {
            (new UnityEngine.Vector3(0f, 0.045f, 0f) * scale + centre, Quaternion.identity, new UnityEngine.Vector3(FrameWidth, FrameHeight, FrameWidth) * scale),
            (centre + (Top + Vector3.up * EmblemHeight / 2f) * scale, Quaternion.identity, new Vector3(EmblemHeight * 0.6f, EmblemHeight, EmblemHeight * 0.6f) * scale),
        }, label, "the small health pack");

        // ---- its sounds: the power crystal's break sound ----
        Sound cartBreak = null;
        var crystal = Resources.Load<GameObject>(CrystalPath)?.GetComponent<ValuableObject>();
        if (crystal != null && crystal.audioPreset != null)
            cartBreak = HasClips(crystal.audioPreset.destroy) ? crystal.audioPreset.destroy :
                        HasClips(crystal.audioPreset.breakHeavy) ? crystal.audioPreset.breakHeavy : null;
        if (cartBreak == null) Plugin.Log.LogWarning($"{label}: the power crystal's break sound wasn't found; it breaks silently.");

        var cmp = root.AddComponent<CompassItem>();
        cmp.kindValue = (int)kind;
        cmp.emblem = emblemHolder;
        // The pivot is in the root's local space and includes the model's offset and scale.
        cmp.centre = centre + SphereCentre * scale;      // the needle's pivot
        cmp.size = unit;
        cmp.rejectSound = HasClips(rejectSampled) ? rejectSampled : null;
        cmp.breakSound = cartBreak;

        Plugin.Log.LogInfo($"{label}: built from the small health pack (its model measured {local.size.x:0.00} x {local.size.y:0.00} x {local.size.z:0.00} m), " +
            $"{unit * 100f:0} cm tall, ${priceK}K, material '{(cartBody != null ? cartBody.name : "none")}'.");

        return root;
    }
}

// What each kind of compass aims at: the nearest live enemy's centre, or the nearest extraction point that is
// not a shop point and not complete.
internal static class CompassTargets
{
    internal enum Kind : int { Enemy, Extraction }

    internal static bool Find(Kind kind, Vector3 from, out Vector3 target)
        => kind == Kind.Enemy ? NearestEnemy(from, out target) : NearestExtraction(from, out target);

    internal static string Describe(Kind kind) => kind == Kind.Enemy ? "enemy" : "extraction point";

    private static readonly FieldInfo SpawnedField = AccessTools.Field(typeof(EnemyParent), "Spawned");
    private static readonly FieldInfo ParentEnemyField = AccessTools.Field(typeof(EnemyParent), "Enemy");
    private static readonly FieldInfo HealthField = AccessTools.Field(typeof(Enemy), "Health");
    private static readonly FieldInfo DeadField = AccessTools.Field(typeof(EnemyHealth), "dead");

    private static bool NearestEnemy(Vector3 from, out Vector3 best)
    {
        best = default; var instance = EnemyDirector.instance;
        if (instance == null || instance.enemiesSpawned == null) return false;
        var bestDist = float.MaxValue;
        foreach (var parent in instance.enemiesSpawned)
        {
            if (parent == null) continue;
            // Each reflected field may be absent. If it is, that check is skipped rather than
            // dropping the enemy.
            if (SpawnedField != null && !(bool)SpawnedField.GetValue(parent)) continue;     // not on the map yet
            var e = ParentEnemyField != null ? ParentEnemyField.GetValue(parent) as Enemy : null;
            // If the parent's Enemy field is missing or empty, this falls back to searching the
            // children.
            if (e == null) e = parent.GetComponentInChildren<Enemy>();
            if (e == null || !e.gameObject.activeInHierarchy) continue;
            var health = HealthField != null ? HealthField.GetValue(e) as EnemyHealth : null;
            if (health != null && DeadField != null && (bool)DeadField.GetValue(health)) continue; // dead enemies are skipped
            var p = e.CenterTransform != null ? e.CenterTransform.position : e.transform.position;
            // Squared distances give the same ordering without square roots.
            var d = (p - from).sqrMagnitude;
            if (d < bestDist) { bestDist = d; best = p; }
        }
        // This returns false when no candidate passed, and best then stays default.
        return bestDist < float.MaxValue;
    }

    // The extraction points are looked up again at most every 3 seconds.
    private static readonly FieldInfo StateField = AccessTools.Field(typeof(ExtractionPoint), "currentState");
    private static readonly FieldInfo ShopField = AccessTools.Field(typeof(ExtractionPoint), "isShop");
    private static ExtractionPoint[] points = new ExtractionPoint[0];
    /// <summary>
    /// -10 is more than 3 seconds before time zero, so the first call always looks up the points.
    /// </summary>
    private static float pointsAt = -10f;

    private static bool NearestExtraction(Vector3 from, out Vector3 best)
    {
        best = default;
        // The list is looked up again when more than 3 seconds have passed, or when the clock
        // reads earlier than the last lookup. Starting pointsAt at -10 makes the first call always
        // look up.
        if (Time.time - pointsAt > 3f || Time.time < pointsAt) { points = UnityEngine.Object.FindObjectsByType<ExtractionPoint>(FindObjectsSortMode.None); pointsAt = Time.time; }
        var bestDist = float.MaxValue;
        foreach (var e in points)
        {
            if (e == null || !e.gameObject.activeInHierarchy) continue;
            if (ShopField != null && (bool)ShopField.GetValue(e)) continue;              // a shop point
            // The state is compared by its enum name, so no reference to the enum type is needed.
            if (StateField != null && StateField.GetValue(e)?.ToString() == "Complete") continue;
            var p = e.transform.position;
            var d = (p - from).sqrMagnitude;
            if (d < bestDist) { bestDist = d; best = p; }
        }
        return bestDist < float.MaxValue;
    }
}

// A small copy of the level's extraction point screen for the extraction compass: the picked mesh pieces
// and the emoji and haul goal texts, whose text is kept in sync with the originals.
internal class ExtractionMini : MonoBehaviour
{
    private TMP_Text emojiCopy, haulCopy;
    private TMP_Text emojiSource, haulSource;
    private float nextSync;
    private static bool logged;

    // ---- building ----

    internal static ExtractionMini Spawn(Transform parent, float height)
    {
        ExtractionPoint ep = null;
        // The first extraction point that has an emoji screen is used. Pick relies on that screen
        // not being null.
        foreach (var other in UnityEngine.Object.FindObjectsByType<ExtractionPoint>(FindObjectsSortMode.None))
            if (other != null && other.emojiScreen != null) { ep = other; break; }
        if (ep == null) return null;
        var epTransform = ep.transform;
        var toFrame = epTransform.worldToLocalMatrix;

        var parts = Pick(ep, out var report);
        // The piece list is logged only once per session.
        if (!logged) { logged = true; Plugin.Log.LogInfo(report); }
        // This is an early exit. The size check below rejects any build with no mesh pieces.
        if (parts.Count == 0 && ep.emojiScreen == null) return null;

        var holder = new GameObject("Little Extraction Screen (from the level)");
        var content = new GameObject("Pieces").transform;
        content.SetParent(holder.transform, false);

        // The copies' bounds, in the extraction point's own frame.
        var any = false; var b = default(Bounds);
        void grow(Bounds wb)
        {
            for (var i = 0; i < 8; i++)
            {
                // Bits 0, 1 and 2 of i choose the sign on x, y and z, giving all eight corners.
                // For example, i = 5 (binary 101) gives (+x, -y, +z). Moving all eight corners
                // into the extraction point's frame keeps the bounds correct when that frame is
                // rotated.
                var c = wb.center + Vector3.Scale(wb.extents, new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1));
                var p = toFrame.MultiplyPoint3x4(c);
                if (!any) { b = new Bounds(p, Vector3.zero); any = true; } else b.Encapsulate(p);
            }
        }
        foreach (var r in parts)
        {
            var meshFilter = r.GetComponent<MeshFilter>();
            if (meshFilter == null || meshFilter.sharedMesh == null) continue;
            var go = new GameObject(r.name);
            go.transform.SetParent(content, false);
            Place(go.transform, toFrame * r.transform.localToWorldMatrix);
            go.AddComponent<MeshFilter>().sharedMesh = meshFilter.sharedMesh;
            var mr = go.AddComponent<MeshRenderer>();
            mr.sharedMaterials = r.sharedMaterials;
            mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            // A listed piece may be switched off or inactive, and then reports empty bounds at the
            // world origin, so the corners of its mesh are grown by instead.
            if (r.enabled && r.gameObject.activeInHierarchy) grow(r.bounds);
            else
            {
                var mb = meshFilter.sharedMesh.bounds;
                for (var i = 0; i < 8; i++)
                    grow(new Bounds(r.transform.TransformPoint(mb.center + Vector3.Scale(mb.extents, new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1))), Vector3.zero));
            }
        }
        var count = content.childCount;

        var mini = holder.AddComponent<ExtractionMini>();
        mini.emojiSource = ep.emojiScreen;
        mini.haulSource = ep.haulGoalScreen;
        mini.emojiCopy = CopyText(ep.emojiScreen, content, toFrame, grow);
        mini.haulCopy = CopyText(ep.haulGoalScreen, content, toFrame, grow);

        var srcH = any ? Mathf.Max(b.size.x, b.size.y, b.size.z) : 0f;
        Plugin.Log.LogInfo($"Extraction Compass: copied {count} piece(s) from '{ep.name}', {b.size.x:0.00} x {b.size.y:0.00} x {b.size.z:0.00} m.");
        // Nothing copied, too flat, or too large: no copy is built and the built-in emblem stays.
        if (!any || count == 0 || b.size.y < 0.15f || srcH > 4f)
        {
            Plugin.Log.LogWarning("Extraction Compass: the copied screen doesn't look right (no pieces, or the wrong size); the built-in dollar sign stays. Send the 'extraction point's pieces' list to fix the pick, or set ExtractionScreenParts.");
            UnityEngine.Object.Destroy(holder);
            return null;
        }

        // ---- upright, facing the screen's front, scaled to the requested height, standing on the parent ----
        var tilt = ep.emojiScreen != null ? -toFrame.MultiplyVector(ep.emojiScreen.transform.forward) : Vector3.forward;
        // Only the heading is kept, so the copy turns about the vertical axis and stays upright.
        tilt.y = 0f;
        var upRight = tilt.sqrMagnitude > 0.0001f ? Quaternion.FromToRotation(tilt.normalized, Vector3.forward) : Quaternion.identity;
        // The copy is scaled so its height matches the requested one. For example, a height of
        // 0.05 with a 0.5 m tall source gives s = 0.1.
        var s = height / b.size.y;
        // This offset puts the bottom centre of the scaled, rotated bounds at the parent's origin,
        // so the copy stands on it.
        var pivot = upRight * (-new Vector3(b.center.x, b.min.y, b.center.z) * s);

        holder.transform.SetParent(parent, false);
        holder.transform.localRotation = upRight;
        holder.transform.localScale = UnityEngine.Vector3.one * s;
        holder.transform.localPosition = pivot;
        SetLayer(holder.transform, parent.gameObject.layer);
        mini.Sync();
        return mini;
    }

    // Sets a transform's local position, rotation and scale from a matrix.
    private static void Place(Transform t, Matrix4x4 m)
    {
        t.localPosition = m.GetColumn(3);
        t.localRotation = m.rotation;
        // lossyScale approximates the scale when the matrix holds skew.
        t.localScale = m.lossyScale;
    }

    // A copy of one source text (emoji screen / haul goal screen) at the source's place, with its scripts
    // and non-text children removed.
    private static TMP_Text CopyText(TMP_Text source, Transform parent, Matrix4x4 toFrame, Action<Bounds> grow)
    {
        if (source == null) return null;
        var go = UnityEngine.Object.Instantiate(source.gameObject, parent, false);
        go.name = source.name;
        foreach (var mb in go.GetComponentsInChildren<MonoBehaviour>(true))
            if (mb != null && mb is not TMP_Text && !(mb is TMP_SubMesh)) UnityEngine.Object.DestroyImmediate(mb);
        foreach (Transform child in go.transform)
            if (child.GetComponent<TMP_SubMesh>() == null) UnityEngine.Object.Destroy(child.gameObject);
        go.SetActive(true);
        Place(go.transform, toFrame * source.transform.localToWorldMatrix);
        var r = source.GetComponent<Renderer>();
        // A text with no usable renderer bounds still adds a 0.2 m box at its position to the
        // bounds.
        if (r != null && r.bounds.size.sqrMagnitude > 0.000001f) grow(r.bounds); else grow(new Bounds(source.transform.position, Vector3.one * 0.2f));
        return go.GetComponent<TMP_Text>();
    }

    // ---- which pieces are copied ----

    // With a configured list, pieces whose path contains any entry are taken. Otherwise, enabled pieces whose
    // centre lies near the screens are taken, except the point's known parts (spotlights, tube, platform...).
    private static List<Renderer> Pick(ExtractionPoint ep, out string report)
    {
        var picked = new List<Renderer>();
        var root = ep.transform;
        var wanted = SplitList(Settings.CompassExtractionParts.Value);
        // The search area starts as a 0.3 m box at the emoji screen. Spawn only calls this with a
        // non-null screen.
        var near = new Bounds(ep.emojiScreen.transform.position, Vector3.one * 0.3f);
        foreach (TMP_Text screen in new TextMeshPro[] { ep.emojiScreen, ep.haulGoalScreen })
        {
            if (screen == null) continue;
            var sr = screen.GetComponent<Renderer>();
            near.Encapsulate(sr != null && sr.bounds.size.sqrMagnitude > 0.000001f ? sr.bounds : new Bounds(screen.transform.position, Vector3.one * 0.3f));
        }
        near.Expand(new Vector3(0.35f, 0.2f, 0.35f));
        // The search area reaches 0.8 m further down only, to take in the screen's housing below
        // the texts.
        near.SetMinMax(near.min - Vector3.up * 0.8f, near.max);

        var excluded = new List<Transform>();
        foreach (var t in new Transform[]
        {
            ep.spotlightHead1, ep.spotlightHead2, ep.extractionTube, ep.platform, ep.ramp,
            ep.button != null ? ep.button.transform : null,
            ep.haulBar,
            ep.hurtColliders != null ? ep.hurtColliders.transform : null,
            ep.extractionArea != null ? ep.extractionArea.transform : null,
            ep.grossUp != null ? ep.grossUp.transform : null,
            ep.emojiScreenGlitch != null ? ep.emojiScreenGlitch.transform : null,
            ep.roomVolume != null ? ep.roomVolume.transform : null,
        })
            if (t != null) excluded.Add(t);
        foreach (var head in new Transform[] { ep.spotlightHead1, ep.spotlightHead2 })
            if (head != null && head.parent != null && head.parent != root && !ep.emojiScreen.transform.IsChildOf(head.parent))
                excluded.Add(head.parent);

        var sb = new StringBuilder("Extraction Compass: the extraction point's pieces (+ = on the compass; set [Compasses] ExtractionScreenParts to choose others):");
        foreach (var mr in root.GetComponentsInChildren<MeshRenderer>(true))
        {
            // Text renderers are skipped here because the texts are copied separately, by
            // CopyText.
            if (mr == null || mr.GetComponent<TMP_Text>() != null || mr.GetComponent<TMP_SubMesh>() != null) continue;
            var path = Path(mr.transform, root);
            bool take;
            // A configured list overrides the proximity pick and the exclusions entirely, and it
            // also takes disabled pieces.
            if (wanted.Length > 0)
            {
                var lower = path.ToLowerInvariant();
                take = wanted.Any(w => lower.Contains(w));
            }
            else
            {
                take = mr.enabled && mr.gameObject.activeInHierarchy && near.Contains(mr.bounds.center);
                foreach (var x in excluded)
                    if (mr.transform == x || mr.transform.IsChildOf(x)) { take = false; break; }
            }
            if (take) picked.Add(mr);
            sb.Append("\n  ").Append(take ? "+ " : "- ").Append(path);
        }
        report = sb.ToString();
        return picked;
    }

    // ---- keeping the copied texts in sync (twice a second) ----

    private void Update()
    {
        if (Time.time >= nextSync) Sync();
    }

    private void Sync()
    {
        // The next sync is scheduled first, so Sync also sets the timer when Spawn calls it.
        nextSync = Time.time + 0.5f;
        // The text is assigned only when it differs, which avoids rebuilding the text mesh every
        // half second.
        if (emojiCopy != null && emojiSource != null && emojiCopy.text != emojiSource.text) emojiCopy.text = emojiSource.text;
        if (haulCopy != null && haulSource != null && haulCopy.text != haulSource.text) haulCopy.text = haulSource.text;
    }

    // The comma-separated list, trimmed and lower-cased, without empty entries.
    private static string[] SplitList(string s) =>
        (s ?? "").Split(',').Select(p => p.Trim().ToLowerInvariant()).Where(p => p.Length > 0).ToArray();

    // A transform's path below the given root, as "a/b/c".
    private static string Path(Transform t, Transform root)
    {
        var path = t.name;
        // The root's own name is left out. A transform that is the root itself gives just its
        // name.
        for (t = t.parent; t != null && t != root; t = t.parent) path = t.name + "/" + path;
        return path;
    }

    private static void SetLayer(Transform t, int layer)
    {
        t.gameObject.layer = layer;
        foreach (Transform child in t) SetLayer(child, layer);
    }
}
