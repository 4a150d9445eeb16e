/*
 * Builds the All-Seeing Monocle prefab by cloning the first usable drone item, stripping out its
 * drone scripts and visuals, and putting a generated brass-and-glass model in their place. Build
 * picks the drone, clones it under a hidden inactive holder, rewrites its Item data and battery to
 * count charges, then fits the new model to the drone's colliders and adds a MonocleItem that
 * points at it. MakeModel places torus and disc meshes from Torus and Disc through AddPiece, and
 * PiecesBounds measures them so Build can scale and centre the visual. Settings are read during
 * Build, so the description, price and charge count reflect their values at that call.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;

namespace BrilaNex {
    /// <summary>
    /// The All-Seeing Monocle: a brass ring with a glass lens and a short
    /// chain. The prefab is a copy of a drone with its drone behaviour
    /// removed and its model hidden: it keeps that template's colliders,
    /// carry behaviour, battery and use button, and the use button is what
    /// draws the look-through.
    /// </summary>
    static class MonocleBuilder
    {
        internal const string DisplayName = "All-Seeing Monocle";
        const string PrefabName = "Item Minelio All-Seeing Monocle";

        // Drones to build it from, in order of preference.
        static readonly string[] BasePaths =
        {
            "Items/Item Drone Battery",
            "Items/Item Drone Feather",
            "Items/Item Drone Torque",
            "Items/Item Drone Zero Gravity",
            "Items/Item Drone Heal",
        };

        /// <summary>
        /// One hidden parent shared by every Build call. It is created once and kept across scene
        /// loads.
        /// </summary>
        static GameObject holder;

        internal static GameObject Build()
        {
            GameObject drone = null;
            string basePath = null;
            foreach (string path in BasePaths)
            {
                // The first path that loads and has ItemAttributes wins. A prefab without
                // ItemAttributes is skipped and the next path is tried.
                drone = Resources.Load<GameObject>(path);
                if (drone != null && drone.GetComponent<ItemAttributes>() != null)
                {
                    basePath = path;
                    break;
                }
                // Cleared so a prefab that loaded but can't be used doesn't count as found once
                // the loop ends.
                drone = null;
            }
            if (drone == null)
            {
                Plugin.Log.LogError("All-Seeing Monocle: no drone found to build it from.");
                return null;
            }

            if (holder == null)
            {
                holder = new GameObject("BrilaNex.MonocleHolder");
                // The holder is made inactive before anything is parented to it. Clones then sit
                // inactive in the hierarchy, so their scripts' Awake and OnEnable don't run while
                // they are held here.
                holder.SetActive(false);
                Object.DontDestroyOnLoad(holder);
                holder.hideFlags = HideFlags.HideAndDontSave;
            }
            GameObject clone = Object.Instantiate(drone, holder.transform);
            clone.name = PrefabName;
            Transform root = clone.transform;
            string cloneLabel = $"'{basePath}'";
            BuildHelpers.LogComponents(clone, DisplayName, cloneLabel);

            // --- cut the drone down ---------------------------------------
            List<string> droneRemoved = new List<string>();
            // GetComponentsInChildren returns an array, so destroying entries during the loop is
            // allowed, and the null check skips entries already gone. Only types whose names start
            // with ItemDrone are removed; all other scripts stay.
            foreach (MonoBehaviour behaviour in clone.GetComponentsInChildren<MonoBehaviour>(true))
            {
                if (behaviour == null || !behaviour.GetType().Name.StartsWith("ItemDrone")) continue;
                droneRemoved.Add(behaviour.GetType().Name);
                Object.DestroyImmediate(behaviour);
            }
            int muted = BuildHelpers.MuteToggleListeners(clone.GetComponent<ItemToggle>());
            Plugin.Log.LogInfo($"{DisplayName}: removed {string.Join(", ", droneRemoved)}; {muted} use-button listener(s) muted.");

            // Particle objects are deactivated and lights switched off, so none of the drone's
            // effects show on the monocle.
            foreach (ParticleSystem particles in clone.GetComponentsInChildren<ParticleSystem>(true)) particles.gameObject.SetActive(false);
            foreach (Light light in clone.GetComponentsInChildren<Light>(true)) light.enabled = false;

            // --- hide the drone's model, remembering its template -------
            Material template = null;
            int modelLayer = -1;
            // Every renderer is hidden. The first MeshRenderer with a material and no TMP_Text
            // gives its material as the look template and its layer for MonocleItem. Text
            // renderers are passed over so a font material isn't picked up.
            foreach (Renderer renderer in clone.GetComponentsInChildren<Renderer>(true))
            {
                if (template == null && renderer is MeshRenderer && renderer.sharedMaterial != null
                    && renderer.GetComponent<TMP_Text>() == null)
                {
                    template = renderer.sharedMaterial;
                    modelLayer = renderer.gameObject.layer;
                }
                renderer.enabled = false;
            }

            // --- instrument properties -----------------------------------
            ItemAttributes attributes = clone.GetComponent<ItemAttributes>();
            // A copy of the Item asset, so the drone's own Item keeps its name, price and
            // description.
            Item item = Object.Instantiate(attributes.item);
            item.name = PrefabName;
            item.itemName = DisplayName;
            item.itemNameLocalized = null;
            float seconds = Settings.MonocleSecondsPerCharge.Value;
            // The text is built from the settings at this moment. Range 20, 2.5 s and 4 charges
            // give '…within 20 m…', 'lasts 2.5 s' and '4 charges per battery'; 3 s would print as
            // '3 s'.
            item.description = $"Press [E] while holding it to look through it: every valuable within {Settings.MonocleEspRange.Value:0} m shows through the walls. " +
                $"Each charge lasts {seconds:0.#} s and is used up as soon as you look, even if you stop early. " +
                $"{Settings.MonocleCharges.Value} charges per battery.";
            item.itemType = SemiFunc.itemType.gun;
            item.value = ShopPrice.Fixed(PrefabName, Settings.MonoclePriceK.Value);
            attributes.item = item;
            attributes.icon = null;

            // Charges, not time: the battery no longer drains, and its
            // bars count the charges.
            ItemBattery battery = clone.GetComponent<ItemBattery>();
            if (battery != null)
            {
                // One bar per charge, so 4 charges show as four bars.
                battery.batteryBars = Settings.MonocleCharges.Value;
                battery.autoDrain = false;
                battery.batteryDrainRate = 0f;
                battery.onlyShowWhenItemToggleIsOn = false; // the count, whatever the state
            }
            else Plugin.Log.LogWarning($"All-Seeing Monocle: {cloneLabel} has no battery; it can't count charges.");
            ItemToggle toggle = clone.GetComponent<ItemToggle>();
            if (toggle != null) toggle.autoTurnOffWhenEquipped = true;
            else Plugin.Log.LogError($"All-Seeing Monocle: {cloneLabel} has no use button (ItemToggle).");

            // --- the monocle -----------------------------------------------
            // The model is sized to the drone's colliders and centred on
            // them.
            Bounds merged = BuildHelpers.ColliderBounds(root, out int colliderCount);

            // The generated model gets its own child so it can be scaled and moved as one, apart
            // from the drone's colliders.
            Transform visual = new GameObject("Monocle Visual").transform;
            visual.SetParent(root, false);
            visual.gameObject.layer = clone.layer;
            // Pieces take the item root's layer. The hidden model's layer is kept separately for
            // MonocleItem.
            MakeModel(visual, clone.layer, BuildHelpers.NeutralTemplate(template));

            // Scale and centre from the visual's own corners, before it is
            // scaled.
            Bounds visualBounds = PiecesBounds(visual);
            // Both widths use the largest axis, so a long thin shape is measured by its length.
            float visualExtent = Mathf.Max(visualBounds.size.x, visualBounds.size.y, visualBounds.size.z);
            float colliderExtent = Mathf.Max(merged.size.x, merged.size.y, merged.size.z);
            // Sized by the colliders' widest side when there are any,
            // otherwise 14 cm.
            float targetWidth = colliderCount > 0 && colliderExtent > 0.02f ? colliderExtent : 0.14f;
            // The setting scales that width: 0.28 m of colliders at a setting of 0.5 gives 0.14 m.
            targetWidth *= Settings.MonocleSizeVsDrone.Value;
            // For example, a 1.4-unit visual and a 0.14 m target give a scale of 0.1. A visual
            // with no size keeps scale 1 rather than dividing by almost nothing.
            float modelScale = visualExtent > 0.00001f ? targetWidth / visualExtent : 1f;
            visual.localScale = Vector3.one * modelScale;
            Vector3 colliderCentre = colliderCount > 0 ? merged.center : Vector3.zero;
            // The visual's centre is scaled before it is subtracted, which puts the model on the
            // colliders' centre. A centre of (0.1, -0.2, 0) at scale 0.1 shifts the model by
            // (-0.01, 0.02, 0).
            visual.localPosition = colliderCentre - visualBounds.center * modelScale;

            MonocleItem script = clone.AddComponent<MonocleItem>();
            script.visual = visual;
            // Falls back to layer 0 when no renderer qualified as the template.
            script.modelLayer = modelLayer >= 0 ? modelLayer : 0;
            Plugin.Log.LogInfo($"All-Seeing Monocle: item root on layer '{LayerMask.LayerToName(clone.layer)}', the drone's model on '{LayerMask.LayerToName(script.modelLayer)}'.");
            // The lens as MonocleItem sees it: a centre, a facing and a radius.
            script.lensCentre = Vector3.zero; script.lensNormal = Vector3.forward; script.lensRadius = 0.5f;
            Plugin.Log.LogInfo($"All-Seeing Monocle: built from {cloneLabel}, " +
                $"{targetWidth * 100f:0} cm (the drone's {colliderCount} collider(s) span {colliderExtent * 100f:0} cm), " +
                $"${Settings.MonoclePriceK.Value}K, {Settings.MonocleCharges.Value} charges.");
            return clone;
        }


        /// Bounds of every mesh on the visual, through the transforms
        /// between it and the visual, local until the caller scales them.
        static Bounds PiecesBounds(Transform visual)
        {
            bool any = false;
            Bounds total = new Bounds();
            foreach (MeshFilter filter in visual.GetComponentsInChildren<MeshFilter>(true))
            {
                if (filter.sharedMesh == null) continue;
                // Starts from the filter's own local transform and multiplies each parent in
                // front, stopping below the visual. The visual's own scale and position, set later
                // by Build, are therefore left out.
                Matrix4x4 toVisual = Matrix4x4.TRS(filter.transform.localPosition, filter.transform.localRotation, filter.transform.localScale);
                for (Transform step = filter.transform.parent; step != null && step != visual; step = step.parent)
                    toVisual = Matrix4x4.TRS(step.localPosition, step.localRotation, step.localScale) * toVisual;
                Bounds mesh = filter.sharedMesh.bounds;
                for (int corner = 0; corner < 8; corner++)
                {
                    // The corner's bits pick the sign on each axis: corner 5, binary 101, takes
                    // +x, -y and +z of the mesh's extents.
                    Vector3 point = toVisual.MultiplyPoint3x4(mesh.center + Vector3.Scale(mesh.extents,
                        new Vector3((corner & 1) == 0 ? -1 : 1, (corner & 2) == 0 ? -1 : 1, (corner & 4) == 0 ? -1 : 1)));
                    // The first corner seeds a zero-size box. Starting from a default Bounds would
                    // always include the origin.
                    if (!any) { total = new Bounds(point, Vector3.zero); any = true; }
                    else total.Encapsulate(point);
                }
            }
            // With no meshes, a 0.1-unit cube at the origin is returned, which gives Build a
            // non-zero size to divide by.
            return any ? total : new Bounds(Vector3.zero, Vector3.one * 0.1f);
        }


        static void MakeModel(Transform parent, int layer, Material template)
        {
            // Both materials come from MaterialFor, so repeat builds reuse the cached ones. The
            // 'Glass' prefix sends the lens material to the see-through branch with alpha 0.22,
            // while the brass is built from the template.
            Material brass = MeshLibrary.MaterialFor(template, "Monocle Gold", new Color(0.86f, 0.64f, 0.22f), 0.75f, 0.9f);
            Material glass = MeshLibrary.MaterialFor(template, "Glass Monocle", new Color(0.82f, 0.92f, 1f, 0.22f), 0.9f, 0f);

            // Circular eyepiece: a brass ring with a faint glass disc
            // filling it.
            AddPiece(parent, "Rim", Torus(0.5f, 0.06f, 48, 12), brass, layer, Vector3.zero, Quaternion.identity);
            // The lens radius of 0.46 sits inside the rim, whose tube spans 0.44 to 0.56 from the
            // centre.
            AddPiece(parent, "Lens", Disc(0.46f, 48), glass, layer, Vector3.zero, Quaternion.identity);

            // the chain: a loop and six links hanging off the ring's lower
            // right edge.
            Vector3 linkStart = new Vector3(0.4f, -0.4f, 0f);
            AddPiece(parent, "Loop", Torus(0.065f, 0.02f, 16, 8), brass, layer, linkStart, Quaternion.identity);
            // One link mesh is shared by all six link pieces.
            Mesh link = Torus(0.05f, 0.014f, 14, 6);
            Vector3 at = linkStart + new Vector3(0.02f, -0.1f, 0f);
            for (int i = 0; i < 6; i++)
            {
                // Every other link gets an extra 90° turn about Y, so neighbouring links sit
                // crosswise to each other.
                AddPiece(parent, $"Chain Link {i + 1}", link, brass, layer, at, Quaternion.Euler(0f, (i % 2 == 0) ? 90f : 0f, 90f));
                // Each step moves 0.025 right and 0.075 down. After six links, 'at' is (0.57,
                // -0.95, 0), and the clip goes 0.03 below that.
                at += new Vector3(0.025f, -0.075f, 0f);
            }
            // the clip at the end
            AddPiece(parent, "Clip", Torus(0.035f, 0.022f, 12, 6), brass, layer, at + new Vector3(0f, -0.03f, 0f), Quaternion.Euler(90f, 0f, 0f));
        }

        static void AddPiece(Transform parent, string name, Mesh mesh, Material mat, int layer, Vector3 at, Quaternion rot)
        {
            GameObject piece = new GameObject(name) { layer = layer };
            piece.transform.SetParent(parent, false);
            piece.transform.localPosition = at;
            piece.transform.localRotation = rot;
            piece.AddComponent<MeshFilter>().sharedMesh = mesh;
            piece.AddComponent<MeshRenderer>().sharedMaterial = mat;
        }

        /// <summary>
        /// Makes a ring of radius R in the XY plane with a tube of radius r that bulges along Z.
        /// seg is the number of steps around the ring and side the number around the tube.
        /// </summary>
        static Mesh Torus(float R, float r, int seg, int side)
        {
            List<Vector3> verts = new List<Vector3>();
            List<Vector3> norms = new List<Vector3>();
            List<int> tris = new List<int>();
            // The loops include seg and side, repeating the seam so the ring and the tube both
            // close. Torus(0.5, 0.06, 48, 12) therefore has 49 × 13 = 637 vertices.
            for (int i = 0; i <= seg; i++)
            {
                float a = i * Mathf.PI * 2f / seg;
                Vector3 dir = new Vector3(Mathf.Cos(a), Mathf.Sin(a), 0f);
                for (int j = 0; j <= side; j++)
                {
                    float b = j * Mathf.PI * 2f / side;
                    // The normal points outward from the tube and is unit length, because dir is a
                    // unit vector perpendicular to forward.
                    Vector3 n = dir * Mathf.Cos(b) + Vector3.forward * Mathf.Sin(b);
                    verts.Add(dir * R + n * r);
                    norms.Add(n);
                }
            }
            for (int i = 0; i < seg; i++)
                for (int j = 0; j < side; j++)
                {
                    // p is a vertex on ring i and q the same tube position on ring i+1. Each cell
                    // gives two triangles, so the rim has 48 × 12 × 2 = 1152.
                    int p = i * (side + 1) + j, q = p + side + 1;
                    tris.AddRange(new[] { p, q, p + 1, p + 1, q, q + 1 });
                }
            Mesh mesh = new Mesh { name = "HMP Torus" };
            mesh.SetVertices(verts);
            mesh.SetNormals(norms);
            mesh.SetTriangles(tris, 0);
            mesh.RecalculateBounds();
            return mesh;
        }

        static Mesh Disc(float radius, int seg)
        {
            // Vertex 0 is the centre. The seg+1 rim vertices repeat the first point at the end so
            // the last wedge closes.
            List<Vector3> verts = new List<Vector3> { Vector3.zero };
            List<int> tris = new List<int>();
            for (int i = 0; i <= seg; i++)
            {
                float a = i * Mathf.PI * 2f / seg;
                verts.Add(new Vector3(Mathf.Cos(a), Mathf.Sin(a), 0f) * radius);
            }
            // Each wedge is added in both windings, so the disc shows from either side. Disc(0.46,
            // 48) has 50 vertices and 96 triangles.
            for (int i = 1; i <= seg; i++) tris.AddRange(new[] { 0, i, i + 1, 0, i + 1, i });
            Mesh mesh = new Mesh { name = "HMP Disc" };
            mesh.SetVertices(verts);
            mesh.SetTriangles(tris, 0);
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            return mesh;
        }
    }
}
