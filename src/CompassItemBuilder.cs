using System.Collections.Generic;
using UnityEngine;

namespace BrilaNex;

/// <summary>
/// Builds the pocket compasses from a clone of the game's small health pack.
/// The pack's own scripts, lights, particles and renderers are switched off
/// and the compass model from our own mesh bundle is put in their place.
/// </summary>
internal static class CompassItemBuilder
{
    /// <summary>
    /// Inactive, kept across scene loads and hidden. Clones made under it stay inactive, so the
    /// health pack's scripts don't start while the clone serves as a prefab.
    /// </summary>
    private static GameObject holder;

    internal const string EnemyName = "Pocket Enemy Compass";
    internal const string ExtractionName = "Pocket Extraction Compass";
    private const string BasePath = "Items/Item Health Pack Small";
    private const string CrystalPath = "Valuables/03 Medium/Valuable Wizard Power Crystal";

    // Emblem height is a ratio of the compass itself: 0.7 means the emblem
    // stands 70% as tall as the compass under it.
    internal static float EmblemHeight => FrameHeight * Settings.CompassEmblemVsCompass.Value;

    // True exactly when a Sound with real clips is there.
    private static bool HasClips(Sound s) => s != null && s.Sounds != null && s.Sounds.Length > 0;

    private const float FrameWidth = 0.083f;
    internal const float FrameHeight = 0.09f;
    private const float BuiltInEmblemHeight = 0.03f;
    internal const string SimpleEmblemName = "Emblem (built in)";

    // Where the needle pivots.
    internal static readonly Vector3 SphereCentre = new(0f, 0.046f, 0f);
    // Where the emblem hangs from.
    internal static readonly Vector3 Top = new(0f, FrameHeight, 0f);

    internal static GameObject BuildEnemy() =>
        Build(EnemyName, "Item Minelio Pocket Enemy Compass", CompassTargets.Kind.Enemy);

    internal static GameObject BuildExtraction() =>
        Build(ExtractionName, "Item Minelio Pocket Extraction Compass", CompassTargets.Kind.Extraction);

    /// <summary>
    /// Returns null when the base pack or the frame or needle mesh is missing. Glass and emblem are
    /// optional and are simply left out.
    /// </summary>
    private static GameObject Build(string label, string prefabName, CompassTargets.Kind kind)
    {
        var source = Resources.Load<GameObject>(BasePath);
        if (source == null || source.GetComponent<ItemAttributes>() == null)
        {
            Plugin.Log.LogError($"{label}: '{BasePath}' not found.");
            return null;
        }
        var frameModel = MeshLibrary.Get("compass.mesh", "Compass_Frame");
        var glass = MeshLibrary.Get("compass.mesh", "Compass_Glass");
        var needle = MeshLibrary.Get("compass.mesh", "Compass_Needle");
        var emblem = MeshLibrary.Get("compass.mesh",
            kind == CompassTargets.Kind.Enemy ? "Compass_EmblemEnemy" : "Compass_EmblemExtraction");
        if (frameModel == null || needle == null)
            return null;

        // Made once and shared by both compasses.
        if (holder == null)
        {
            holder = new GameObject("BrilaNex.PrefabHolder");
            holder.SetActive(false);
            Object.DontDestroyOnLoad(holder);
            holder.hideFlags = HideFlags.HideAndDontSave;
        }

        // Cloned under the inactive holder, so none of the clone's components wake up here.
        var go = Object.Instantiate(source, holder.transform);
        go.name = prefabName;
        var root = go.transform;
        BuildHelpers.LogComponents(go, label, "the small health pack");

        // Measure the pack's own model before anything of it is hidden.
        var bounds = BuildHelpers.LocalMeshBounds(root);

        // ItemHealthPack is removed in full, not disabled; its reject sound is
        // kept for the compass.
        Sound rejectSound = null;
        var pack = go.GetComponent<ItemHealthPack>();
        if (pack != null)
        {
            rejectSound = pack.soundReject;
            Object.DestroyImmediate(pack);
        }

        var lights = new List<PropLight>();
        foreach (var l in go.GetComponentsInChildren<PropLight>(true))
            lights.Add(l);
        foreach (var l in lights)
            l.enabled = false;
        var particles = new List<ParticleSystem>();
        foreach (var p in go.GetComponentsInChildren<ParticleSystem>(true))
            particles.Add(p);
        foreach (var p in particles)
            p.gameObject.SetActive(false);
        foreach (var l in go.GetComponentsInChildren<Light>(true))
            l.enabled = false;

        // Every renderer of the pack is hidden; the first mesh material found
        // serves as the template for the compass's metal.
        Material metal = null;
        foreach (var rend in go.GetComponentsInChildren<Renderer>(true))
        {
            if (metal == null && rend is MeshRenderer && rend.sharedMaterial != null)
                metal = rend.sharedMaterial;
            rend.enabled = false;
        }
        metal = BuildHelpers.NeutralTemplate(metal);

        var physics = go.GetComponent<NotValuableObject>();
        if (physics != null)
            physics.hasHealth = false;

        var attributes = go.GetComponent<ItemAttributes>();
        // A copy of the Item asset is edited, so the health pack's own Item keeps its name, price
        // and type.
        var item = Object.Instantiate(attributes.item);
        item.name = prefabName;
        item.itemName = label;
        item.itemNameLocalized = null;
        // The description shows whole or half minutes, e.g. 180 s gives "3" and 90 s gives "1.5".
        var minutes = Settings.CompassEffectSeconds.Value / 60f;
        var pointing = kind == CompassTargets.Kind.Enemy
            ? "the nearest enemy"
            : "the nearest unfinished extraction point";
        item.description = $"A little brass compass with a stuck needle. " +
            $"Press [E] to break it: an arrow under your haul then points to {pointing} " +
            $"for {minutes:0.#} minutes, or until there's nothing left to find. Only you see it.";
        item.itemType = SemiFunc.itemType.tracker;
        var priceK = kind == CompassTargets.Kind.Enemy
            ? Settings.EnemyCompassPriceK.Value
            : Settings.ExtractionCompassPriceK.Value;
        item.value = ShopPrice.Fixed(prefabName, priceK);
        attributes.item = item;
        attributes.icon = null;

        var scale = Settings.CompassScale.Value;
        // With an emblem ratio of 0.7 the emblem is 0.063, so at scale 1 the total is (0.09 +
        // 0.063) = 0.153 m, logged as "15 cm".
        var totalHeight = (FrameHeight + EmblemHeight) * scale;

        var model = new GameObject("Compass Model").transform;
        model.SetParent(root, false);
        model.gameObject.layer = go.layer;
        // Centres the compass vertically on the pack's measured model. A near-empty bounds
        // (squared size at most 1e-6) falls back to the root origin.
        model.localPosition = bounds.size.sqrMagnitude > 1e-6f
            ? bounds.center - Vector3.up * totalHeight / 2f
            : Vector3.zero;
        model.localScale = Vector3.one * scale;

        var frame = MeshLibrary.Attach(frameModel, model, "Compass Frame", metal);
        frame.layer = go.layer;
        if (glass != null) MeshLibrary.Attach(glass, model, "Compass Glass", metal).layer = go.layer;

        var pivot = new GameObject("Needle Pivot").transform;
        pivot.SetParent(model, false);
        pivot.localPosition = SphereCentre;
        // a small rest offset, so the needle starts out of true
        pivot.localRotation = Quaternion.Euler(14f, 37f, 6f);
        pivot.gameObject.layer = go.layer;
        MeshLibrary.Attach(needle, pivot, "Needle", metal).layer = go.layer;

        // The emblem rides with the frame, not the needle.
        var emblemHolder = new GameObject("Emblem").transform;
        emblemHolder.SetParent(model, false);
        emblemHolder.localPosition = Top;
        emblemHolder.gameObject.layer = go.layer;
        if (emblem != null)
        {
            var badge = MeshLibrary.Attach(emblem, emblemHolder, SimpleEmblemName, metal);
            badge.layer = go.layer;
            // The emblem mesh is 0.03 tall as built, so a 0.063 emblem is scaled by 2.1.
            badge.transform.localScale = Vector3.one * (EmblemHeight / BuiltInEmblemHeight);
        }

        // Colliders and the needle centre are in root space. They are offset by the model
        // position, and each model-space offset is multiplied by the scale.
        var c = model.localPosition;
        // The frame box sits at half the frame height. The emblem box is
        // centred half its height above Top and is 0.6 of its height across.
        BuildHelpers.ReplaceColliders(root,
        [
            (c + new Vector3(0f, FrameHeight / 2f, 0f) * scale,
                Quaternion.identity, new Vector3(FrameWidth, FrameHeight, FrameWidth) * scale),
            (c + (Top + Vector3.up * EmblemHeight / 2f) * scale, Quaternion.identity,
                new Vector3(EmblemHeight * 0.6f, EmblemHeight, EmblemHeight * 0.6f) * scale),
        ], label, "the small health pack");

        // The break sound is taken from the power crystal's audio preset:
        // its destroy sound, or breakHeavy if that is empty.
        Sound breakSound = null;
        var crystal = Resources.Load<GameObject>(CrystalPath)?.GetComponent<ValuableObject>();
        if (crystal != null && crystal.audioPreset != null)
        {
            breakSound = HasClips(crystal.audioPreset.destroy) ? crystal.audioPreset.destroy
                : HasClips(crystal.audioPreset.breakHeavy) ? crystal.audioPreset.breakHeavy
                : null;
        }
        if (breakSound == null)
            Plugin.Log.LogWarning($"{label}: the power crystal's break sound " +
                "wasn't found; it breaks silently.");

        var behaviour = go.AddComponent<CompassItem>();
        behaviour.kindValue = (int)kind;
        behaviour.emblem = emblemHolder;
        // The needle pivot in root space, where the needle sits.
        behaviour.centre = c + SphereCentre * scale;
        behaviour.size = totalHeight;
        // An empty Sound is passed on as null, so the compass only ever gets a reject sound that
        // has clips.
        behaviour.rejectSound = HasClips(rejectSound) ? rejectSound : null;
        behaviour.breakSound = breakSound;

        Plugin.Log.LogInfo(
            $"{label}: built from the small health pack (its model measured " +
            $"{bounds.size.x:0.00} x {bounds.size.y:0.00} x {bounds.size.z:0.00} m), " +
            $"{totalHeight * 100f:0} cm tall, ${priceK}K, material " +
            $"'{(metal != null ? metal.name : "none")}'.");
        return go;
    }
}
