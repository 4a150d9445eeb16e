using UnityEngine;

namespace BrilaNex
{
    /// <summary>
    /// A teddy bear built from the game's small health pack prefab:
    /// <para>
    /// The pack's own health component is removed (its reject sound is kept as the
    /// template for the bear's sounds), its use-button listeners are muted, its lights,
    /// particles and renderers are switched off, and the item gets its own name,
    /// description, type and price. The bear's model and wind-up key are attached with a
    /// neutral material, its colliders are replaced by three boxes, and the
    /// <see cref="DecoyBear"/> component is added.
    /// </para>
    /// <para>
    /// Built under a persistent, inactive holder so the copy never comes alive on its own.
    /// </para>
    /// </summary>
    internal static class DecoyBearBuilder
    {
        internal const string DisplayName = "Decoy Bear";

        private const string PrefabName = "Item Minelio Decoy Bear";
        /// <summary>The library's small health pack, as the base. Changing it changes this prefab's art.</summary>
        private const string BasePath = "Items/Item Health Pack Small";

        /// <summary>The model's height, metres.</summary>
        internal const float Height = 0.33f;

        /// <summary>How far back of the pack's centre the model's footprint sits, metres.</summary>
        private const float FootprintMiddleZ = 0.03f;

        private static GameObject holder;

        private static bool HasClips(Sound s)
        {
            return s != null && s.Sounds != null && s.Sounds.Length > 0;
        }

        /// <summary>
        /// Logs and returns null if the base prefab or the body model is missing. A missing key
        /// model or sound only adds a warning.
        /// </summary>
        internal static GameObject Build()
        {
            GameObject basePrefab = Resources.Load<GameObject>(BasePath);
            if (basePrefab == null || basePrefab.GetComponent<ItemAttributes>() == null)
            {
                Plugin.Log.LogError("Decoy Bear: '" + BasePath + "' not found.");
                return null;
            }

            // The model and the key before anything else: a bear without a model isn't one.
            MeshLibrary.Model body = MeshLibrary.Get("decoy_bear.mesh", "DecoyBear_Body");
            MeshLibrary.Model keyModel = MeshLibrary.Get("decoy_bear.mesh", "DecoyBear_Key");
            if (body == null)
            {
                Plugin.Log.LogError("Decoy Bear: its model (decoy_bear.mesh) is missing.");
                return null;
            }

            if (holder == null)
            {
                // Children of an inactive parent don't run Awake or Start, so the copy stays
                // dormant. It survives scene loads and is hidden from the hierarchy.
                holder = new GameObject("BrilaNex.DecoyBearHolder");
                holder.SetActive(false);
                Object.DontDestroyOnLoad(holder);
                holder.hideFlags = HideFlags.HideAndDontSave;
            }

            GameObject prefab = Object.Instantiate(basePrefab, holder.transform);
            prefab.name = PrefabName;
            Transform t = prefab.transform;

            BuildHelpers.LogComponents(prefab, DisplayName, "the small health pack");
            // Measured first, from the pack as it came; it sets the model's position and, through
            // it, the colliders.
            Bounds meshBounds = BuildHelpers.LocalMeshBounds(t);

            // The health pack's own component goes; its reject sound is kept as the
            // template for the bear's sounds.
            Sound rejectSound = null;
            ItemHealthPack health = prefab.GetComponent<ItemHealthPack>();
            if (health != null)
            {
                rejectSound = health.soundReject;
                // DestroyImmediate, so later lookups in this method no longer find the component.
                Object.DestroyImmediate(health);
            }

            // The rest of the use-button listeners are muted; ItemToggle stays, as the
            // decoy-bear component drives it.
            int mutedListeners = BuildHelpers.MuteToggleListeners(prefab.GetComponent<ItemToggle>());

            foreach (PropLight light in prefab.GetComponentsInChildren<PropLight>(true)) light.enabled = false;
            foreach (ParticleSystem ps in prefab.GetComponentsInChildren<ParticleSystem>(true)) ps.gameObject.SetActive(false);
            foreach (Light light in prefab.GetComponentsInChildren<Light>(true)) light.enabled = false;

            Material neutral = null;
            foreach (Renderer renderer in prefab.GetComponentsInChildren<Renderer>(true))
            {
                // The first mesh renderer's material is the base for the neutral one; it is read
                // before that renderer is hidden.
                if (neutral == null && renderer is MeshRenderer && renderer.sharedMaterial != null) neutral = renderer.sharedMaterial;
                // Hidden, not re-coloured: the bear's own model replaces the pack's.
                renderer.enabled = false;
            }
            neutral = BuildHelpers.NeutralTemplate(neutral);

            NotValuableObject prop = prefab.GetComponent<NotValuableObject>();
            if (prop != null) prop.hasHealth = false;

            ItemAttributes attributes = prefab.GetComponent<ItemAttributes>();
            // A copy of the item asset, so these edits don't reach the real health pack's shared
            // item.
            Item item = Object.Instantiate(attributes.item);
            item.name = PrefabName;
            item.itemName = DisplayName;
            item.itemNameLocalized = null;
            item.description = $"A wind-up teddy bear. Press [E] while holding it to wind it up: after {DecoyBear.ArmingSeconds:0} s it's armed and calls out to "
                + $"nearby enemies, {DecoyBear.MaxCues} times, then falls apart. Once armed it can't go back in your inventory.";
            item.itemType = SemiFunc.itemType.tracker;
            item.value = ShopPrice.Fixed(PrefabName, Settings.DecoyBearPriceK.Value);
            // The copy replaces the pack's item; the pack's icon is cleared.
            attributes.item = item;
            attributes.icon = null;

            ItemToggle toggle = prefab.GetComponent<ItemToggle>();
            if (toggle != null)
            {
                toggle.autoTurnOffWhenEquipped = true;
            }
            else
            {
                // Playable without it — you'd just have half an item. Loud anyway.
                Plugin.Log.LogError("Decoy Bear: the small health pack has no use button (ItemToggle).");
            }

            // The model: placed half its height below the pack's mesh centre and a little
            // back, so it stands where the pack sat.
            Transform anchor = new GameObject("Decoy Bear Model").transform;
            anchor.SetParent(t, false);
            anchor.gameObject.layer = prefab.layer;
            // With Height 0.33, the model's origin sits 0.165 m below the mesh centre and 0.03 m
            // back. A near-empty bounds (squared size 1e-6 or less) puts it at the pack's origin.
            Vector3 placed = meshBounds.size.sqrMagnitude > 1e-6f
                ? meshBounds.center - Vector3.up * (Height * 0.5f) - Vector3.forward * FootprintMiddleZ
                : Vector3.zero;
            anchor.localPosition = placed;

            MeshLibrary.Attach(body, anchor, "Decoy Bear Body", neutral).layer = prefab.layer;

            // The key: its own transform under the model, so winding it turns only the key.
            Transform key = new GameObject("Wind-up Key").transform;
            key.SetParent(anchor, false);
            // KeyPosition, declared at the end of the class: 0.13 m up and 0.074 m back from the
            // model's origin.
            key.localPosition = KeyPosition;
            key.gameObject.layer = prefab.layer;
            if (keyModel != null)
            {
                MeshLibrary.Attach(keyModel, key, "Wind-up Key Model", neutral).layer = prefab.layer;
            }
            else
            {
                Plugin.Log.LogWarning("Decoy Bear: the wind-up key's model is missing.");
            }

            // The eye point: an empty transform at the bear's face height.
            Transform eye = new GameObject("Decoy Bear Eye").transform;
            eye.SetParent(anchor, false);
            // The same offset as the head collider's centre below.
            eye.localPosition = new Vector3(0f, 0.258f, 0.004f);

            // The bear's own colliders replace the prefab's.
            BuildHelpers.ReplaceColliders(t, new (Vector3, Quaternion, Vector3)[]
            {
                (placed + new Vector3(0f, 0.115f, 0f), Quaternion.identity, new Vector3(0.22f, 0.20f, 0.14f)),  // body
                (placed + new Vector3(0f, 0.258f, 0.004f), Quaternion.identity, new Vector3(0.15f, 0.15f, 0.14f)), // head
                (placed + new Vector3(0f, 0.035f, 0.085f), Quaternion.identity, new Vector3(0.17f, 0.07f, 0.14f)),  // key side
            }, DisplayName, "the small health pack");

            // Added last, on an inactive copy, so key, eye and sounds are set before the
            // component's Awake ever runs.
            DecoyBear bear = prefab.AddComponent<DecoyBear>();
            bear.key = key;
            bear.eye = eye;
            // The pack's own reject sound as the template, with the bear's clips.
            bear.windingSound = BuildHelpers.MakeSound(rejectSound, SoundLibrary.Get("decoy_bear_winding.pcm"), 0.8f);
            bear.loveSound = BuildHelpers.MakeSound(rejectSound, SoundLibrary.Get("decoy_bear_love.pcm"), 1.0f);

            // Only warned about: the bear is still returned without the sound.
            if (bear.windingSound == null || bear.loveSound == null)
                Plugin.Log.LogWarning("Decoy Bear: a sound is missing.");

            Plugin.Log.LogInfo($"{DisplayName}: built from the small health pack (its model measured {meshBounds.size.x:0.00} x {meshBounds.size.y:0.00} x {meshBounds.size.z:0.00} m), "
                + $"{Height * 100f:0} cm tall, ${Settings.DecoyBearPriceK.Value}K, {mutedListeners} use-button listener(s) muted, "
                + "sound template " + (HasClips(rejectSound) ? "the health pack's reject sound" : "none") + ".");
            return prefab;
        }

        internal static readonly Vector3 KeyPosition = new Vector3(0f, 0.13f, -0.074f);
    }
}
