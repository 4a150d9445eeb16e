using System.Collections.Generic;
using System.Text;
using UnityEngine;

namespace BrilaNex;

/// <summary>
/// The Pocket Enemy Compass's emblem: the game's own enemy "Robe", shrunk to sit on the compass.
///
/// Instead of rebuilding it by hand out of primitives, this copies the real enemy model and keeps only its mesh
/// renderers, dropping the map-only pieces, the icons, the flashlight and anything hidden in the config. The kept
/// pieces become plain renderers with none of the original's components.
///
/// Bounds are measured from each mesh's own bounds pushed through its renderer's localToWorldMatrix.
/// </summary>
internal static class RobeMini
{
    private const string RobePath = "Enemies/Enemy - Robe"; // EnemyRobe's Setup().prefabPath

    private static GameObject holder;
    private static GameObject template;
    private static bool tried;

    /// <summary>
    /// A Robe measuring <paramref name="height"/> tall, its lowest point on <paramref name="parent"/>'s origin,
    /// turned <paramref name="yaw"/> degrees about the parent's up axis.
    /// Null if the model can't be used (the compass keeps its built-in emblem then).
    /// </summary>
    internal static GameObject Spawn(Transform parent, float height, float yaw)
    {
        // The build runs once per session, even if it fails or returns null, so a broken model is
        // not retried on every spawn and every later call gets null.
        if (!tried)
        {
            tried = true;
            try { template = Build(); }
            catch (System.Exception ex)
            {
                Plugin.Log.LogError("Enemy Compass: building the little Robe failed: " + ex);
            }
        }
        // The caller falls back to its own emblem here.
        if (template == null) return null;

        // Copies come out active at the origin with unit scale, so the measured bounds are in the
        // model's own space before the compass's scale or rotation applies.
        GameObject instance = Object.Instantiate(template);
        instance.name = "Little Robe";
        instance.transform.SetPositionAndRotation(Vector3.zero, Quaternion.identity);
        instance.transform.localScale = Vector3.one;
        instance.SetActive(true);

        // measure the copy before it is moved onto the compass
        Bounds b = default;
        bool any = false;
        // Pushes all eight corners of a mesh's local box through the renderer's matrix, so a
        // rotated or scaled piece still gets an enclosing box.
        void Add(Bounds local, Matrix4x4 toWorld)
        {
            for (int corner = 0; corner < 8; corner++)
            {
                Vector3 point = local.center + Vector3.Scale(local.extents,
                                                             new Vector3((corner & 1) == 0 ? -1 : 1,
                                                                         (corner & 2) == 0 ? -1 : 1,
                                                                         (corner & 4) == 0 ? -1 : 1));
                Vector3 world = toWorld.MultiplyPoint3x4(point);
                // The first corner seeds the box; starting from default bounds would always
                // include the origin.
                if (!any) { b = new Bounds(world, Vector3.zero); any = true; }
                else b.Encapsulate(world);
            }
        }
        foreach (SkinnedMeshRenderer skinned in instance.GetComponentsInChildren<SkinnedMeshRenderer>())
            if (skinned.sharedMesh != null) Add(skinned.sharedMesh.bounds, skinned.transform.localToWorldMatrix);
        foreach (MeshFilter filter in instance.GetComponentsInChildren<MeshFilter>())
            if (filter.sharedMesh != null) Add(filter.sharedMesh.bounds, filter.transform.localToWorldMatrix);

        // A zero-height model would make the scale below divide by zero.
        if (!any || b.size.y < 0.0001f)
        {
            Plugin.Log.LogWarning("Enemy Compass: the little Robe has no size; the built-in emblem stays.");
            Object.Destroy(instance);
            return null;
        }
        Plugin.Log.LogInfo($"Enemy Compass: the Robe measures {b.size.y:0.00} m tall; shown {height:0.000} tall on the compass.");

        // For example, a 2.0 m Robe shown 0.05 tall gets a scale of 0.025.
        float scale = height / b.size.y;
        Vector3 wantedPosition = new Vector3(b.center.x, b.min.y, b.center.z); // lowest point, centred sideways
        Quaternion twist = Quaternion.Euler(0f, yaw, 0f);
        instance.transform.SetParent(parent, false);
        instance.transform.localRotation = twist;
        instance.transform.localScale = Vector3.one * scale;      // shrunk to the wanted height
        // The offset is scaled and turned like the model, so the lowest point, centred sideways,
        // lands on the parent's origin whatever the yaw.
        instance.transform.localPosition = twist * (-wantedPosition * scale);
        // Layers are not inherited, so every child is set one by one.
        SetLayer(instance.transform, parent.gameObject.layer);    // drawn like the rest of the compass
        return instance;
    }

    private static GameObject Build()
    {
        GameObject prefab = Resources.Load<GameObject>(RobePath);
        if (prefab == null)
        {
            Plugin.Log.LogError($"Enemy Compass: '{RobePath}' not found; the compass has no little Robe.");
            return null;
        }

        if (holder == null)
        {
            holder = new GameObject("BrilaNex.RobeHolder");
            // An inactive holder keeps the prefab copy's scripts from waking, since Awake does not
            // run under an inactive parent.
            holder.SetActive(false);                        // copies made under it stay inactive
            Object.DontDestroyOnLoad(holder);
            // The holder outlives scene loads and is kept out of the hierarchy, so the template
            // survives between levels.
            holder.hideFlags = HideFlags.HideAndDontSave;
        }
        GameObject copy = Object.Instantiate(prefab, holder.transform);
        copy.transform.localPosition = Vector3.zero;
        copy.transform.localRotation = Quaternion.identity;
        copy.transform.localScale = Vector3.one;

        // which of its renderers belong to the robe itself
        string[] hide = SplitList(Settings.CompassHideRobeParts.Value);
        // Inactive renderers are included, so the fallback pass and the log can see hidden pieces
        // too.
        Renderer[] renderers = copy.GetComponentsInChildren<Renderer>(true);
        List<Renderer> keep = new List<Renderer>();
        foreach (Renderer r in renderers)
            if (Usable(r, copy.transform, hide) && r.enabled && ActiveUnder(r.transform, copy.transform)) keep.Add(r);
        // This second pass runs only when no active, enabled piece passed the first filter.
        if (keep.Count == 0) // nothing active: keep every usable piece that doesn't look like an effect
            foreach (Renderer r in renderers)
                if (Usable(r, copy.transform, hide) && !LooksLikeEffect(r.transform, copy.transform)) keep.Add(r);

        // say what there is to choose from
        StringBuilder listing = new StringBuilder("Enemy Compass: Robe pieces (+ = shown on the compass; hide any with HideRobeParts in [Compasses]):");
        // Every renderer is listed, kept or not, so its name can be copied into HideRobeParts.
        foreach (Renderer r in renderers)
            listing.Append("\n  ").Append(keep.Contains(r) ? "+ " : "- ").Append(Path(r.transform, copy.transform));
        Plugin.Log.LogInfo(listing.ToString());

        if (keep.Count == 0)
        {
            Object.Destroy(copy);
            return null;
        }

        // The template is rebuilt without the enemy's scripts, so spawned copies carry no enemy
        // behaviour.
        GameObject mirror = Mirror(copy, keep); // plain renderers, no components left behind
        mirror.name = "BrilaNex Robe";
        Object.Destroy(copy);
        return mirror;
    }

    /// <summary>A renderer that belongs to the robe itself: a mesh, not on a map or UI layer, not under a map, icon or flashlight object, not hidden by config.</summary>
    private static bool Usable(Renderer r, Transform root, string[] hide)
    {
        // Only mesh renderers count; particle, line and trail renderers are dropped here.
        if (r is not SkinnedMeshRenderer && r is not MeshRenderer) return false;
        string layer = LayerMask.LayerToName(r.gameObject.layer).ToLowerInvariant();
        // Matching is by substring, so any layer name containing "ui" or "map" is excluded.
        if (layer.Contains("map") || layer.Contains("ui")) return false;
        string name = r.name.ToLowerInvariant();
        // Config words are tested only against the renderer's own name, while the map, icon and
        // flashlight words below are tested against every ancestor too.
        foreach (string word in hide) if (name.Contains(word)) return false;
        for (Transform t = r.transform; t != null && t != root; t = t.parent)
        {
            string lower = t.name.ToLowerInvariant();
            if (lower.Contains("map") || lower.Contains("icon") || lower.Contains("flashlight")) return false;
        }
        return true;
    }

    /// <summary>True if every object from <paramref name="t"/> up to (not including) <paramref name="root"/> is active itself.</summary>
    private static bool ActiveUnder(Transform t, Transform root)
    {
        for (; t != null && t != root; t = t.parent)
            if (!t.gameObject.activeSelf) return false;
        return true;
    }

    private static readonly string[] EffectWords = { "particle", "effect", "fx", "death", "hurt", "attack", "debug", "gizmo", "flash", "spawn", "despawn", "trail", "beam", "smoke", "hit" };

    private static bool LooksLikeEffect(Transform t, Transform root)
    {
        for (; t != null && t != root; t = t.parent)
        {
            string lower = t.name.ToLowerInvariant();
            foreach (string word in EffectWords) if (lower.Contains(word)) return true;
        }
        return false;
    }

    private static string[] SplitList(string s)
    {
        List<string> words = new List<string>();
        // A null or empty setting gives an empty list, so nothing is hidden; blank entries between
        // commas are skipped.
        foreach (string part in (s ?? "").Split(','))
        {
            string w = part.Trim().ToLowerInvariant();
            if (w.Length > 0) words.Add(w);
        }
        return words.ToArray();
    }

    /// <summary>
    /// A plain copy of just these pieces: the same hierarchy with none of the original's components,
    /// each kept renderer backed by its original mesh, materials and blend shapes.
    /// </summary>
    private static GameObject Mirror(GameObject source, List<Renderer> keep)
    {
        Dictionary<Transform, Transform> map = new Dictionary<Transform, Transform>();
        // Every transform is mirrored, kept or not, so bones that sit outside the kept pieces
        // still have a counterpart.
        GameObject root = MirrorTree(source.transform, holder.transform, map);

        foreach (Renderer r in keep)
        {
            if (!map.TryGetValue(r.transform, out Transform clone)) continue;
            if (r is SkinnedMeshRenderer skinned)
            {
                SkinnedMeshRenderer copy = clone.gameObject.AddComponent<SkinnedMeshRenderer>();
                copy.sharedMesh = skinned.sharedMesh;
                Transform[] bones = skinned.bones;
                Transform[] mapped = new Transform[bones.Length];
                for (int i = 0; i < bones.Length; i++)
                    mapped[i] = bones[i] != null && map.TryGetValue(bones[i], out Transform b) ? b : null;
                copy.bones = mapped;
                copy.rootBone = skinned.rootBone != null && map.TryGetValue(skinned.rootBone, out Transform rb) ? rb : null;
                copy.localBounds = skinned.localBounds;
                copy.quality = skinned.quality;
                // Bounds are copied from the original rather than recomputed each frame.
                copy.updateWhenOffscreen = false;
                copy.sharedMaterials = skinned.sharedMaterials;
                if (skinned.sharedMesh != null)
                    for (int i = 0; i < skinned.sharedMesh.blendShapeCount; i++)
                        copy.SetBlendShapeWeight(i, skinned.GetBlendShapeWeight(i));
            }
            else
            {
                MeshFilter filter = r.GetComponent<MeshFilter>();
                if (filter == null || filter.sharedMesh == null) continue;
                clone.gameObject.AddComponent<MeshFilter>().sharedMesh = filter.sharedMesh;
                clone.gameObject.AddComponent<MeshRenderer>().sharedMaterials = r.sharedMaterials;
            }
            // Mirrored nodes copy each source's activeSelf, so every ancestor of a kept piece is
            // switched on, or the piece would stay hidden.
            for (Transform t = clone; t != null && t != root.transform; t = t.parent) t.gameObject.SetActive(true);
        }
        root.SetActive(true);
        return root;
    }

    private static GameObject MirrorTree(Transform src, Transform parent, Dictionary<Transform, Transform> map)
    {
        GameObject go = new GameObject(src.name);
        go.transform.SetParent(parent, false);
        go.transform.localPosition = src.localPosition;
        go.transform.localRotation = src.localRotation;
        go.transform.localScale = src.localScale;
        map[src] = go.transform;
        foreach (Transform child in src) MirrorTree(child, go.transform, map);
        // Activation is set after the children are built, so the whole subtree exists first.
        go.SetActive(src.gameObject.activeSelf);
        return go;
    }

    private static void SetLayer(Transform t, int layer)
    {
        t.gameObject.layer = layer;
        foreach (Transform child in t) SetLayer(child, layer);
    }

    private static string Path(Transform t, Transform root)
    {
        string p = t.name;
        for (t = t.parent; t != null && t != root; t = t.parent) p = t.name + "/" + p;
        return p;
    }
}
