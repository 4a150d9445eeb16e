/*
 * Static helpers used when reshaping objects in code. Two of them measure the meshes or solid
 * colliders under a root in that root's local space. Others log a hierarchy's components, swap a
 * root's solid colliders for a given list of boxes, copy a Sound with a new clip and volume, and
 * turn off a toggle's persistent listeners. The only shared state is the cached material and its
 * flag, which NeutralTemplate fills on its first call and reuses on every later call.
 */
using System.Collections.Generic;
using System.Text;
using UnityEngine;
using UnityEngine.Events;

namespace BrilaNex
{
    // Shared plumbing for the spawn behaviours.
    internal static class BuildHelpers
    {
        // The shotgun's material, resolved lazily on first use; null if it wasn't found.
        private static Material neutral;
        /// <summary>
        /// Kept apart from neutral so a failed lookup is not retried: once this is true, a null
        /// neutral stays null and every caller gets its own fallback.
        /// </summary>
        private static bool neutralTried;

        // Bounds of all enabled meshes under root, in root's local space.
        internal static Bounds LocalMeshBounds(Transform root)
        {
            // The first corner found starts the bounds as a zero-size box, so the result does not
            // stretch to include the origin. If no mesh qualifies, default(Bounds) is returned,
            // with zero centre and zero size.
            bool seeded = false;
            Bounds bounds = default(Bounds);
            Matrix4x4 toLocal = root.worldToLocalMatrix;
            foreach (MeshFilter mf in root.GetComponentsInChildren<MeshFilter>(true))
            {
                if (mf.sharedMesh == null) continue;
                MeshRenderer mr = mf.GetComponent<MeshRenderer>();
                // Meshes with no renderer, or a disabled one, are skipped; inactive objects still
                // count because of the true argument above.
                if (mr == null || !mr.enabled) continue;
                // Multiplying the mesh's local-to-world matrix by root's world-to-local matrix
                // maps mesh-space points straight into root space, including every rotation and
                // scale in between.
                Matrix4x4 m = toLocal * mf.transform.localToWorldMatrix;
                Bounds local = mf.sharedMesh.bounds;
                // All eight corners are transformed because a rotated box can reach past its
                // transformed centre plus extents. Each bit of c picks a sign: c = 5 (binary 101)
                // gives (+1, -1, +1).
                for (int c = 0; c < 8; c++)
                {
                    Vector3 corner = local.center + Vector3.Scale(local.extents, new Vector3(
                        (c & 1) == 0 ? -1 : 1, (c & 2) == 0 ? -1 : 1, (c & 4) == 0 ? -1 : 1));
                    Vector3 p = m.MultiplyPoint3x4(corner);
                    if (!seeded) { bounds = new Bounds(p, Vector3.zero); seeded = true; }
                    else bounds.Encapsulate(p);
                }
            }
            return bounds;
        }

        // Log every non-Transform component on every child of go at Info level.
        internal static void LogComponents(GameObject go, string label, string source)
        {
            StringBuilder sb = new StringBuilder(label + ": " + source + "'s parts:");
            // Includes go itself and inactive children, one output line each.
            foreach (Transform t in go.GetComponentsInChildren<Transform>(true))
            {
                List<string> names = new List<string>();
                foreach (Component comp in t.GetComponents<Component>())
                    if (comp != null && !(comp is Transform)) names.Add(comp.GetType().Name);
                sb.Append("\n  " + t.name + ": " + string.Join(", ", names));
            }
            Plugin.Log.LogInfo(sb.ToString());
        }

        // Removes every non-trigger collider under root, along with its PhysGrabObject collider
        // helpers, and adds one box collider per entry in boxes. The new colliders copy the tag,
        // layer and physics material of the old grab collider (or the first old collider).
        internal static void ReplaceColliders(Transform root, (Vector3 center, Quaternion rotation, Vector3 size)[] boxes,
                                              string label, string source)
        {
            List<Collider> old = new List<Collider>();
            foreach (Collider c in root.GetComponentsInChildren<Collider>(true))
            {
                // Trigger colliders are left in place and are not replaced.
                if (!c.isTrigger) old.Add(c);
            }
            Collider template = null;
            foreach (Collider c in old)
            {
                // The template is the first collider that has a PhysGrabObjectCollider and the
                // "Phys Grab Object" tag. Otherwise it is the first solid collider. With none at
                // all, the tag falls back to that string, the layer to root's own, and the
                // material to null.
                if (c.GetComponent<PhysGrabObjectCollider>() != null && c.CompareTag("Phys Grab Object"))
                {
                    template = c;
                    break;
                }
            }
            if (template == null && old.Count > 0) template = old[0];

            string tag = template != null ? template.tag : "Phys Grab Object";
            int layer = template != null ? template.gameObject.layer : root.gameObject.layer;
            PhysicsMaterial material = template != null ? template.sharedMaterial : null;

            // Log what is removed before removing it.
            StringBuilder sb = new StringBuilder(label + ": " + source + "'s colliders (removed):");
            foreach (Collider c in old)
            {
                sb.Append("\n  '" + c.name + "' " + c.GetType().Name + ", tag " + c.tag
                    + ", layer " + LayerMask.LayerToName(c.gameObject.layer));
            }
            Plugin.Log.LogInfo(sb.ToString());

            // The PhysGrabObject helper components on each old collider's object are destroyed
            // first, and the colliders themselves after. DestroyImmediate makes both take effect
            // before the new boxes are added.
            foreach (Collider c in old)
            {
                GameObject go = c.gameObject;
                PhysGrabObjectBoxCollider[] pb = go.GetComponents<PhysGrabObjectBoxCollider>();
                for (int i = 0; i < pb.Length; i++) UnityEngine.Object.DestroyImmediate(pb[i]);
                PhysGrabObjectCapsuleCollider[] pc = go.GetComponents<PhysGrabObjectCapsuleCollider>();
                for (int i = 0; i < pc.Length; i++) UnityEngine.Object.DestroyImmediate(pc[i]);
                PhysGrabObjectSphereCollider[] ps = go.GetComponents<PhysGrabObjectSphereCollider>();
                for (int i = 0; i < ps.Length; i++) UnityEngine.Object.DestroyImmediate(ps[i]);
                PhysGrabObjectMeshCollider[] pm = go.GetComponents<PhysGrabObjectMeshCollider>();
                for (int i = 0; i < pm.Length; i++) UnityEngine.Object.DestroyImmediate(pm[i]);
            }
            foreach (Collider c in old) UnityEngine.Object.DestroyImmediate(c);

            for (int i = 0; i < boxes.Length; i++)
            {
                // Each box gets its own child, named like "Label Collider 1". The position and
                // rotation sit on the child's transform, which keeps the collider's own centre at
                // zero, and SetParent with false keeps those values local to root.
                GameObject go = new GameObject(string.Format("{0} Collider {1}", label, i + 1))
                {
                    tag = tag,
                    layer = layer,
                };
                Transform t = go.transform;
                t.SetParent(root, false);
                t.localPosition = boxes[i].center;
                t.localRotation = boxes[i].rotation;

                BoxCollider bc = go.AddComponent<BoxCollider>();
                bc.size = boxes[i].size;
                bc.sharedMaterial = material;
                // Gives each new box the same helper component the template search above looks
                // for.
                go.AddComponent<PhysGrabObjectCollider>();
            }
            Plugin.Log.LogInfo(string.Format("{0}: {1} colliders, tag {2}, layer {3}.",
                label, boxes.Length, tag, LayerMask.LayerToName(layer)));
        }

        // A copy of template with its clip and volume swapped out; null if there is no clip.
        internal static Sound MakeSound(Sound template, AudioClip clip, float volume)
        {
            // A null clip gives a null Sound, whatever the template.
            if (clip == null) return null;
            Sound s = new Sound();
            // With a template, its settings are copied first and then Sounds and Volume are
            // overwritten. Without one, the new Sound keeps its defaults apart from those two
            // fields.
            if (template != null) Sound.CopySound(template, s);
            s.Sounds = new AudioClip[] { clip };
            s.Volume = volume;
            return s;
        }

        // The shotgun's mesh material, looked up once; falls back to the given material
        // when the shotgun's wasn't found.
        internal static Material NeutralTemplate(Material fallback)
        {
            if (!neutralTried)
            {
                neutralTried = true;
                // The lookup path is the prefab, then its "Mesh" child, then the first Renderer
                // under that child, inactive ones included. A break at any step leaves neutral
                // null.
                GameObject prefab = Resources.Load<GameObject>("Items/Item Gun Shotgun");
                Transform mesh = prefab != null ? prefab.transform.Find("Mesh") : null;
                Renderer r = mesh != null ? mesh.GetComponentInChildren<Renderer>(true) : null;
                neutral = r != null ? r.sharedMaterial : null;
                Plugin.Log.LogInfo("Material template: "
                    + (neutral != null ? "'" + neutral.name + "' (" + neutral.shader?.name + ")" : "the shotgun's wasn't found, using each item's own")
                    + ".");
            }
            // The fallback is returned on this call and on every later one if the lookup failed.
            return neutral != null ? neutral : fallback;
        }

        // Bounds of all non-trigger colliders under root, in root's local space, and how many
        // were counted. Spheres and capsules are treated as boxes; mesh colliders use their
        // mesh's bounds.
        internal static Bounds ColliderBounds(Transform root, out int count)
        {
            count = 0;
            // If no collider is counted, the result is this 0.1-unit cube at the origin and count
            // stays 0.
            Bounds bounds = new Bounds(Vector3.zero, Vector3.one * 0.1f);
            foreach (Collider c in root.GetComponentsInChildren<Collider>(true))
            {
                if (c.isTrigger) continue;
                Vector3 center, size;
                if (c is BoxCollider b) { center = b.center; size = b.size; }
                else if (c is SphereCollider s) { center = s.center; size = Vector3.one * s.radius * 2f; }
                else if (c is CapsuleCollider cap)
                {
                    center = cap.center;
                    size = Vector3.one * cap.radius * 2f;
                    // A capsule becomes a box one diameter wide on each axis, stretched along its
                    // direction axis (0 = X, 1 = Y, 2 = Z) to its height, but never below the
                    // diameter. Radius 0.2, height 0.3, direction 1 gives (0.4, 0.4, 0.4), since
                    // max(0.3, 0.4) = 0.4.
                    size[cap.direction] = Mathf.Max(cap.height, cap.radius * 2f);
                }
                else if (c is MeshCollider mc && mc.sharedMesh != null)
                {
                    // Mesh colliders use the mesh's own bounds. A mesh collider with no mesh, or
                    // any other collider type, is skipped and not counted.
                    center = mc.sharedMesh.bounds.center;
                    size = mc.sharedMesh.bounds.size;
                }
                else continue;
                Transform t = c.transform;
                for (int i = 0; i < 8; i++)
                {
                    Vector3 corner = center + Vector3.Scale(size * 0.5f, new Vector3(
                        (i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1));
                    // Goes out to world space and back, so the collider's and root's rotations and
                    // scales are both applied.
                    Vector3 p = root.InverseTransformPoint(t.TransformPoint(corner));
                    // The first corner of the first counted collider replaces the default cube;
                    // every later point grows the box.
                    if (count == 0 && i == 0) bounds = new Bounds(p, Vector3.zero);
                    else bounds.Encapsulate(p);
                }
                count++;
            }
            return bounds;
        }

        // Turns off every persistent listener on the toggle's onToggle and returns how many
        // it had.
        internal static int MuteToggleListeners(ItemToggle toggle)
        {
            // A null toggle or a null event gives 0 and changes nothing.
            if (toggle == null || toggle.onToggle == null) return 0;
            int n = toggle.onToggle.GetPersistentEventCount();
            // Only listeners set up in the editor are switched off, and they stay registered.
            // Listeners added in code through AddListener keep firing.
            for (int i = 0; i < n; i++) toggle.onToggle.SetPersistentListenerState(i, UnityEventCallState.Off);
            return n;
        }
    }
}
