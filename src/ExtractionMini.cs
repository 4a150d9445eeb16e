using System;
using System.Collections.Generic;
using System.Text;
using TMPro;
using UnityEngine;

namespace BrilaNex
{
    /// <summary>
    /// A small copy of the extraction point's own screen — the emoji screen and the haul
    /// goal counter — built from the level's extraction point and scaled to a given height.
    ///
    /// The copy uses the game's own meshes and materials; the point's TMPro texts are
    /// copied too and kept in step with the originals.
    /// <para>
    /// Which pieces are copied is picked by position around the screens, leaving out the
    /// machine's moving and flat parts; the ExtractionScreenParts setting overrides it with names.
    /// </para>
    /// </summary>
    internal class ExtractionMini : MonoBehaviour
    {
        /// <summary>
        /// Text flows one way only, from each source to its copy.
        /// </summary>
        private TMP_Text emojiCopy;
        private TMP_Text haulCopy;
        private TMP_Text emojiSource;
        private TMP_Text haulSource;
        private float nextSync;
        /// <summary>
        /// Static: the pick report is logged once per session, not once per copy.
        /// </summary>
        private static bool logged;

        /// <param name="height">The finished copy's height, metres.</param>
        internal static ExtractionMini Spawn(Transform parent, float height)
        {
            // The first extraction point in the scene that has a screen; none, no copy.
            ExtractionPoint ep = null;
            // No sort order, so with several qualifying points "first" is just whichever the
            // search returns first.
            foreach (ExtractionPoint candidate in UnityEngine.Object.FindObjectsByType<ExtractionPoint>(FindObjectsSortMode.None))
            {
                if (candidate != null && candidate.emojiScreen != null) { ep = candidate; break; }
            }
            if (ep == null) return null;

            // Everything measured in the extraction point's own frame.
            Matrix4x4 toFrame = ep.transform.worldToLocalMatrix;
            // Spawn's result stands on the parent's origin, facing its forward, scaled to the
            // given height. It returns null if there is no point or the copy fails the size check.
            List<Renderer> picked = Pick(ep, out string report);
            if (!logged)
            {
                logged = true;
                Plugin.Log.LogInfo(report);
            }
            if (picked.Count == 0 && ep.emojiScreen == null) return null;

            GameObject mini = new GameObject("Little Extraction Screen (from the level)");
            Transform pieces = new GameObject("Pieces").transform;
            pieces.SetParent(mini.transform, false);
            bool seeded = false;
            Bounds box = default(Bounds);
            // Each world box's 8 corners are moved into the point's frame, and the local box grows
            // to hold them; the first call seeds it. A box turned into another frame comes out
            // larger, not exact.
            Action<Bounds> grow = wb =>
            {
                for (int i = 0; i < 8; i++)
                {
                    // The bits of i choose the sign per axis: i = 5 (binary 101) is +x, -y, +z.
                    Vector3 c = wb.center + Vector3.Scale(wb.extents, new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1));
                    Vector3 p = toFrame.MultiplyPoint3x4(c);
                    if (!seeded) { box = new Bounds(p, Vector3.zero); seeded = true; }
                    else box.Encapsulate(p);
                }
            };

            foreach (Renderer r in picked)
            {
                MeshFilter mf = r.GetComponent<MeshFilter>();
                if (mf == null || mf.sharedMesh == null) continue;   // skinned/text variants
                GameObject child = new GameObject(r.name);
                child.transform.SetParent(pieces, false);
                // The piece's world pose, re-expressed in the point's frame, so pieces keep their
                // layout relative to each other.
                Place(child.transform, toFrame * r.transform.localToWorldMatrix);
                child.AddComponent<MeshFilter>().sharedMesh = mf.sharedMesh;
                MeshRenderer mr = child.AddComponent<MeshRenderer>();
                mr.sharedMaterials = r.sharedMaterials;
                mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                // A listed piece may be switched off or inactive, and then reports empty bounds at
                // the world origin, so the corners of its mesh are grown by instead.
                if (r.enabled && r.gameObject.activeInHierarchy) grow(r.bounds);
                else
                {
                    Bounds mb = mf.sharedMesh.bounds;
                    for (int i = 0; i < 8; i++)
                        grow(new Bounds(r.transform.TransformPoint(mb.center + Vector3.Scale(mb.extents, new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1))), Vector3.zero));
                }
            }
            int count = pieces.childCount;

            ExtractionMini copy = mini.AddComponent<ExtractionMini>();
            copy.emojiSource = ep.emojiScreen;
            copy.haulSource = ep.haulGoalScreen;
            copy.emojiCopy = CopyText(ep.emojiScreen, pieces, toFrame, grow);
            copy.haulCopy = CopyText(ep.haulGoalScreen, pieces, toFrame, grow);

            float biggest = seeded ? Mathf.Max(box.size.x, box.size.y, box.size.z) : 0f;
            Plugin.Log.LogInfo($"Extraction Compass: copied {count} piece(s) from '{ep.name}', {box.size.x:0.00} x {box.size.y:0.00} x {box.size.z:0.00} m.");
            // No pieces, or the wrong size: show nothing rather than a jumble of meshes, and say why.
            if (!seeded || count == 0 || box.size.y < 0.15f || biggest > 4f)
            {
                Plugin.Log.LogWarning("Extraction Compass: the copied screen doesn't look right (no pieces, or the wrong size); the built-in dollar sign stays. Send the 'extraction point's pieces' list to fix the pick, or set ExtractionScreenParts.");
                UnityEngine.Object.Destroy(mini);
                return null;
            }

            // Turn the copy so the screen faces the parent's forward, levelled.
            Vector3 screenOut = ep.emojiScreen != null
                ? toFrame.MultiplyVector(-ep.emojiScreen.transform.forward)
                : Vector3.forward;
            // Yaw only: y is zeroed so the copy stays upright. A screen facing straight up or down
            // leaves almost nothing, and then no turn.
            screenOut.y = 0f;
            Quaternion turn = screenOut.sqrMagnitude > 0.0001f
                ? Quaternion.FromToRotation(screenOut.normalized, Vector3.forward)
                : Quaternion.identity;
            // A box 2 m tall with height 0.1 gives scale 0.05.
            float scale = height / box.size.y;
            Vector3 placed = new Vector3(box.center.x, box.min.y, box.center.z);
            mini.transform.SetParent(parent, false);
            mini.transform.localRotation = turn;
            mini.transform.localScale = Vector3.one * scale;
            // The box's bottom centre, scaled and turned, is moved onto the parent's origin.
            mini.transform.localPosition = turn * (-placed * scale);   // foot, not centre: it stands on the parent
            SetLayer(mini.transform, parent.gameObject.layer);

            // Right away, so the texts match before the first Update.
            copy.Sync();
            return copy;
        }

        /// <summary>Applies a matrix's position, rotation and scale as the transform's local pose.</summary>
        private static void Place(Transform t, Matrix4x4 m)
        {
            t.localPosition = m.GetColumn(3);
            t.localRotation = m.rotation;
            t.localScale = m.lossyScale;
        }

        /// <summary>
        /// A world text, copied whole: its own material and font settings, without its scripts.
        /// </summary>
        private static TMP_Text CopyText(TMP_Text source, Transform parent, Matrix4x4 toFrame, Action<Bounds> grow)
        {
            // A missing source gives a null copy, which Sync skips.
            if (source == null) return null;
            GameObject c = UnityEngine.Object.Instantiate(source.gameObject, parent, false);
            c.name = source.name;
            // Every script but the text and its submeshes goes: what's left is the text and its rendering.
            foreach (MonoBehaviour m in c.GetComponentsInChildren<MonoBehaviour>(true))
            {
                if (m != null && !(m is TMP_Text) && !(m is TMP_SubMesh))
                    UnityEngine.Object.DestroyImmediate(m);
            }
            foreach (Transform child in c.transform)
            {
                // ...but keep its submeshes: a text may render in more than one material.
                if (child.GetComponent<TMP_SubMesh>() == null) UnityEngine.Object.Destroy(child.gameObject);
            }
            c.SetActive(true);
            Place(c.transform, toFrame * source.transform.localToWorldMatrix);
            // The copy's extents: the text's rendered bounds, or a small box around it.
            Renderer area = source.GetComponent<Renderer>();
            if (area != null && area.bounds.size.sqrMagnitude > 1e-6f)
            {
                grow(area.bounds);
            }
            else
            {
                // Without rendered bounds, a 0.2 m cube around the text's world position stands
                // in.
                grow(new Bounds(source.transform.position, Vector3.one * 0.2f));
            }
            return c.GetComponent<TMP_Text>();
        }

        /// <summary>
        /// The screen's pieces: the machine's meshes around its texts, leaving out its
        /// moving and flat parts. <see cref="Settings.CompassExtractionParts"/> overrides
        /// the pick with a list of names.
        /// </summary>
        private static List<Renderer> Pick(ExtractionPoint ep, out string report)
        {
            List<Renderer> picked = new List<Renderer>();
            Transform root = ep.transform;
            string[] words = SplitList(Settings.CompassExtractionParts.Value);
            // Where the machine's screens are, from its texts.
            Bounds screenBox = new Bounds(ep.emojiScreen.transform.position, Vector3.one * 0.3f);
            foreach (TMP_Text text in new[] { ep.emojiScreen, ep.haulGoalScreen })
            {
                if (text == null) continue;
                Renderer rr = text.GetComponent<Renderer>();
                screenBox.Encapsulate(rr != null && rr.bounds.size.sqrMagnitude > 1e-6f ? rr.bounds : new Bounds(text.transform.position, Vector3.one * 0.3f));
            }
            // A margin around them, reaching further down for the counter's backing.
            screenBox.Expand(new Vector3(0.35f, 0.2f, 0.35f));
            // Expand grows the size, so each side gains half: 0.175 m in x and z, 0.1 m up. The
            // bottom then drops a further 0.8 m.
            screenBox.SetMinMax(screenBox.min - Vector3.up * 0.8f, screenBox.max);

            // The machine's moving and flat parts, left out of the automatic pick.
            List<Transform> moving = new List<Transform>();
            foreach (Transform t in new[]
            {
                ep.spotlightHead1, ep.spotlightHead2, ep.extractionTube, ep.platform, ep.ramp,
                ep.button != null ? ep.button.transform : null, ep.haulBar,
                ep.hurtColliders != null ? ep.hurtColliders.transform : null,
                ep.extractionArea != null ? ep.extractionArea.transform : null,
                ep.grossUp != null ? ep.grossUp.transform : null,
                ep.emojiScreenGlitch != null ? ep.emojiScreenGlitch.transform : null,
                ep.roomVolume != null ? ep.roomVolume.transform : null,
            })
            {
                if (t != null) moving.Add(t);
            }
            // The spotlight heads' parents too, unless the emoji screen hangs under them.
            foreach (Transform t in new[] { ep.spotlightHead1, ep.spotlightHead2 })
            {
                // Never the root itself, which would leave out every piece.
                if (t != null && t.parent != null && t.parent != root && !ep.emojiScreen.transform.IsChildOf(t.parent)) moving.Add(t.parent);
            }
            StringBuilder table = new StringBuilder("Extraction Compass: the extraction point's pieces (+ = on the compass; set [Compasses] ExtractionScreenParts to choose others):");
            foreach (MeshRenderer mr in root.GetComponentsInChildren<MeshRenderer>(true))
            {
                if (mr == null || mr.GetComponent<TMP_Text>() != null || mr.GetComponent<TMP_SubMesh>() != null) continue;   // the texts are copied separately
                string path = Path(mr.transform, root);
                bool chosen;
                if (words.Length > 0)
                {
                    string lower = path.ToLowerInvariant();   // a name list matches in either case
                    // Plain substring match on the full path, so a word also matches any parent's
                    // name. " Screen , ,Haul" becomes "screen" and "haul".
                    chosen = Array.Exists(words, w => lower.Contains(w));
                }
                else
                {
                    // By default: enabled, active, and centred inside the screen box, minus
                    // anything at or under a moving part.
                    chosen = mr.enabled && mr.gameObject.activeInHierarchy && screenBox.Contains(mr.bounds.center);
                    foreach (Transform m in moving)
                    {
                        if (mr.transform == m || mr.transform.IsChildOf(m)) { chosen = false; break; }
                    }
                }
                if (chosen) picked.Add(mr);
                table.Append("\n  ").Append(chosen ? "+ " : "- ").Append(path);
            }
            report = table.ToString();
            return picked;
        }

        private void Update()
        {
            if (Time.time >= nextSync) Sync();
        }

        /// <summary>
        /// The screens on a throttle, not every frame: the machine's texts change more slowly than that.
        /// </summary>
        private void Sync()
        {
            nextSync = Time.time + 0.5f;
            // Each copy follows its source's text.
            if (emojiCopy != null && emojiSource != null && emojiCopy.text != emojiSource.text) emojiCopy.text = emojiSource.text;
            if (haulCopy != null && haulSource != null && haulCopy.text != haulSource.text) haulCopy.text = haulSource.text;
        }

        /// <summary>Comma-separated, lower-cased; spaces around the commas don't matter.</summary>
        private static string[] SplitList(string csv)
        {
            List<string> items = new List<string>();
            // Null or blank gives an empty array, which means the automatic pick.
            foreach (string part in (csv ?? "").Split(','))
            {
                string v = part.Trim().ToLowerInvariant();
                if (v.Length > 0) items.Add(v);
            }
            return items.ToArray();
        }

        /// <summary>Root-relative path, for the report's hierarchy dump.</summary>
        private static string Path(Transform t, Transform root)
        {
            string p = t.name;
            // The root's own name is left out; a renderer on the root itself gives just its name.
            for (t = t.parent; t != null && t != root; t = t.parent) p = t.name + "/" + p;
            return p;
        }

        private static void SetLayer(Transform t, int layer)
        {
            t.gameObject.layer = layer;
            foreach (Transform child in t) SetLayer(child, layer);
        }
    }
}
