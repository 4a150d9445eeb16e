/*
 * Runs the single on-screen effect while the local player looks through a monocle, using one
 * shared instance that Begin creates and Finish destroys. StartFor copies the item's drawn model
 * onto the camera and works out an end pose that places the lens before the eye, filling the
 * screen. Update then steps through In, Looking and Out. It poses the copy, fades a generated lens
 * texture on an overlay canvas and, only while Looking, highlights valuables in range. End stops
 * the view only for the item that started it, and Stop reverses the zoom from wherever it had
 * reached.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace BrilaNex
{
    /// <summary>
    /// The view for the time somebody is looking through the monocle: a copy of its
    /// model zooms up to the eye, a lens picture fades in over the screen, and
    /// valuables in range are highlighted.
    /// </summary>
    internal class MonocleView : MonoBehaviour
    {
        /// <summary>
        /// At most one view exists: Begin reuses it, and OnDestroy clears it.
        /// </summary>
        private static MonocleView instance;

        private MonocleItem item;
        private Phase phase;
        /// <summary>
        /// Progress through the current phase; reaching 1 ends In and Out.
        /// </summary>
        private float t;
        /// <summary>
        /// Where the copy zooms from and to, in the camera's space.
        /// </summary>
        private Vector3 fromPos, toPos;

        private Transform cam;

        /// <summary>
        /// Camera-parented copy of the item's drawn model used for the zoom. It is made once per
        /// view object and reused if the view restarts.
        /// </summary>
        private GameObject copy;

        private float fromScale, toScale;
        private Quaternion fromRot, toRot;

        private Canvas canvas;
        private RawImage lens;
        private float lensAlpha;
        private Texture2D lensTexture;
        private int lensW, lensH;
        private bool warned;
        private float nextValuableScan;
        /// <summary>
        /// Distance in front of the camera, in camera-space units, at which the lens centre ends
        /// up.
        /// </summary>
        private const float EyeDistance = 0.3f;

        /// <summary>
        /// Renderers that RestoreItem switches back on before clearing the list.
        /// </summary>
        private readonly List<Renderer> hidden = new List<Renderer>();

        internal static void Begin(MonocleItem m)
        {
            if (instance == null)
            {
                instance = new GameObject($"{Plugin.Guid} Monocle View").AddComponent<MonocleView>();
            }
            instance.StartFor(m);
        }

        /// <summary>
        /// Ignored for any item other than the one being shown, so ending one copy cannot stop
        /// another item's view.
        /// </summary>
        internal static void End(MonocleItem m)
        {
            if (instance != null && instance.item == m)
            {
                instance.Stop();
            }
        }

        private void StartFor(MonocleItem m)
        {
            // Switching to another item first hands the previous item its model back.
            if (item != null && item != m)
            {
                RestoreItem();
            }
            item = m;

            Camera main = Camera.main;
            cam = main != null ? main.transform : null;
            // Without a camera or a model there is nothing to zoom, and the lens fades in from its
            // current alpha.
            if (cam == null || m.Display == null)
            {
                // Nothing to zoom: straight to looking.
                phase = Phase.Looking;
                t = 0f;
                return;
            }

            // If the copy already exists, a restart during the zoom-out begins from the copy's
            // current camera-relative pose.
            if (copy == null)
            {
                copy = Instantiate(m.Display.gameObject);
                copy.SetActive(true);
                foreach (Renderer r in copy.GetComponentsInChildren<Renderer>(true))
                {
                    r.enabled = true;
                }
                copy.name = "All-Seeing Monocle (zoom)";
                copy.transform.SetPositionAndRotation(m.Display.position, m.Display.rotation);
                copy.transform.localScale = m.Display.lossyScale;
                // World pose and lossy scale are set first, and SetParent with worldPositionStays
                // keeps that pose while making it camera-relative.
                copy.transform.SetParent(cam, true);
                // Colliders are removed so the copy riding on the camera does not collide with the
                // world.
                foreach (var c in copy.GetComponentsInChildren<Collider>(true))
                {
                    Destroy(c);
                }
            }

            hidden.Clear();
            m.hiddenByView = true;

            fromPos = copy.transform.localPosition;
            fromRot = copy.transform.localRotation;
            // Only x is kept because the zoom scales uniformly.
            fromScale = copy.transform.localScale.x;

            // Turn the lens to face along the camera's forward axis.
            Vector3 axis = fromRot * m.lensNormal;
            // The lens axis is turned to whichever of forward or back it is already nearer, so it
            // turns at most a quarter turn. For example, a dot product of -0.4 picks back.
            Vector3 ahead = Vector3.Dot(axis, Vector3.forward) >= 0f ? Vector3.forward : Vector3.back;
            toRot = Quaternion.FromToRotation(axis, ahead) * fromRot;
            // Big enough for the whole screen out to its corner.
            float fov = main.fieldOfView * Mathf.Deg2Rad;
            // This is the screen's half-diagonal at eye distance, plus 25 percent. For a 60 degree
            // field of view at 16:9: 0.3 × tan 30° (0.577) × sqrt(1 + 1.778²) (2.04) × 1.25 ≈
            // 0.44.
            float need = EyeDistance * Mathf.Tan(fov / 2f) * Mathf.Sqrt(1f + main.aspect * main.aspect) * 1.25f;
            // The scale makes the lens radius, in model units, match that half-diagonal; a radius
            // of 0.02 gives about 22. A zero radius falls back to ten times the start size.
            toScale = m.lensRadius > 0.00001f ? need / m.lensRadius : fromScale * 10f;
            // The centre of the lens on the view axis, at eye distance.
            toPos = new Vector3(0f, 0f, EyeDistance) - toRot * (m.lensCentre * toScale);
            // The copy may have been hidden at the end of an earlier zoom-in.
            copy.SetActive(true);

            t = 0f;
            phase = Phase.In;
        }

        private void Stop()
        {
            HideEsp();
            if (copy == null || cam == null)
            {
                Finish();
                return;
            }
            copy.SetActive(true);
            // Back out from wherever the zoom in had got to.
            t = phase == Phase.In ? 1f - Mathf.Clamp01(t) : 0f;
            phase = Phase.Out;
        }

        // ------------------------------------------------------------------
        // Zoom, lens and ESP

        private void Update()
        {
            // A destroyed item ends the view at once, unless the view is already backing out.
            if (item == null && phase != Phase.Out)
            {
                Finish();
                return;
            }
            if (cam == null)
            {
                Camera main = Camera.main;
                cam = main != null ? main.transform : null;
            }
            // The zoom time has a floor of 0.05 seconds, so a zero setting cannot divide by zero.
            float seconds = Mathf.Max(0.05f, Settings.MonocleZoomSeconds.Value);

            switch (phase)
            {
                case Phase.In:
                    t += Time.deltaTime / seconds;
                    // Squared progress makes the zoom start slowly and speed up.
                    Pose(Mathf.Clamp01(t) * Mathf.Clamp01(t));
                    if (t >= 1f)
                    {
                        // At the end of the zoom the copy is hidden, and the lens picture takes
                        // its place.
                        phase = Phase.Looking;
                        if (copy != null)
                        {
                            copy.SetActive(false);
                        }
                    }
                    // Picture fades in over the tail of the zoom.
                    lensAlpha = Mathf.Clamp01((t - 0.75f) / (1f - 0.75f));
                    break;
                case Phase.Looking:
                    // Alpha reaches full within 0.15 seconds, which also covers a start with no
                    // zoom.
                    lensAlpha = Mathf.MoveTowards(lensAlpha, 1f, Time.deltaTime / 0.15f);
                    break;
                case Phase.Out:
                    // Back out faster than reaching in; back along the path it took.
                    t += Time.deltaTime / (seconds * 0.7f);
                    float k = 1f - Mathf.Clamp01(t);
                    // The picture is gone within the first fifth of the way out.
                    lensAlpha = Mathf.Clamp01(1f - (t / 0.2f));
                    if (item != null && item.Display != null && cam != null)
                    {
                        // The target is refreshed every frame from the item's current pose, so the
                        // copy flies back to where the item is now.
                        Transform it = item.transform;
                        fromPos = cam.InverseTransformPoint(it.TransformPoint(item.visual.localPosition));
                        fromRot = Quaternion.Inverse(cam.rotation) * (it.rotation * item.visual.localRotation);
                        fromScale = it.lossyScale.x * item.visual.localScale.x;
                    }
                    else
                    {
                        // With no item to return to, the copy shrinks to almost nothing.
                        fromScale = 0.0001f;
                    }
                    // (1 − t)² moves the copy fast at first and lets it settle slowly at the item.
                    Pose(k * k);
                    if (t >= 1f)
                    {
                        Finish();
                        return;
                    }
                    break;
            }

            // Highlights exist only while Looking and are dropped in every other phase.
            UpdateLens();
            if (phase == Phase.Looking)
            {
                UpdateEsp();
            }
            else
            {
                HideEsp();
            }
        }

        private void Pose(float k)
        {
            if (copy == null)
            {
                return;
            }
            Transform c = copy.transform;
            // Straight from one end of the path to the other.
            c.localPosition = Vector3.LerpUnclamped(fromPos, toPos, k);
            c.localRotation = Quaternion.Slerp(fromRot, toRot, k);
            // Scale interpolated geometrically.
            float s = Mathf.Exp(Mathf.Lerp(
                Mathf.Log(Mathf.Max(0.00001f, fromScale)),
                Mathf.Log(Mathf.Max(0.00001f, toScale)), k));
            c.localScale = Vector3.one * s;
        }

        private void Finish()
        {
            RestoreItem();
            item = null;
            // Destroying the view runs OnDestroy, which frees the copy, the canvas and the
            // texture.
            Destroy(gameObject);
        }

        private void RestoreItem()
        {
            foreach (Renderer r in hidden)
            {
                if (r != null)
                {
                    r.enabled = true;
                }
            }
            hidden.Clear();
            if (item != null)
            {
                // Lets Follow() show the item's model again.
                item.hiddenByView = false;
            }
        }

        private void OnDestroy()
        {
            RestoreItem();
            if (copy != null)
            {
                Destroy(copy);
            }
            if (canvas != null)
            {
                Destroy(canvas.gameObject);
            }
            if (lensTexture != null)
            {
                Destroy(lensTexture);
            }
            if (instance == this)
            {
                instance = null;
            }
        }

        // ------------------------------------------------------------------
        // The picture

        private void EnsureCanvas()
        {
            // The canvas is made the first time the lens has any alpha, and then kept.
            if (canvas != null)
            {
                return;
            }
            var go = new GameObject($"{Plugin.Guid} Monocle Canvas");
            canvas = go.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            canvas.sortingOrder = 29000;
            var img = new GameObject("Lens", typeof(RectTransform)).AddComponent<RawImage>();
            img.transform.SetParent(go.transform, false);
            // The image does not take UI clicks.
            img.raycastTarget = false;
            Stretch(img.rectTransform);
            lens = img;
        }

        private static void Stretch(RectTransform r)
        {
            r.anchorMin = Vector2.zero;
            r.anchorMax = Vector2.one;
            r.offsetMin = r.offsetMax = Vector2.zero;
        }

        private void UpdateLens()
        {
            // With nothing to draw and no canvas yet, none is made.
            if (lensAlpha <= 0.001f && canvas == null)
            {
                return;
            }
            EnsureCanvas();
            // The texture is a third of the screen size, at least 64 by 36, and is stretched to
            // fill the screen; 1920×1080 gives 640×360. A resize rebuilds it.
            int dw = Mathf.Max(64, Screen.width / 3);
            int dh = Mathf.Max(36, Screen.height / 3);
            if (lensTexture == null || dw != lensW || dh != lensH)
            {
                BuildLensTexture(dw, dh);
            }
            lens.color = new Color(1, 1, 1, lensAlpha);
            // The image is disabled while fully transparent.
            lens.enabled = lensAlpha > 0.001f;
        }

        /// <summary>
        /// A dark screen with a round window: faintly tinted glass that darkens towards
        /// a lit rim, with a soft glint up and to the left. Rebuilt on a resize.
        /// </summary>
        private void BuildLensTexture(int w, int h)
        {
            if (lensTexture != null)
            {
                Destroy(lensTexture);
            }
            lensW = w;
            lensH = h;
            lensTexture = new Texture2D(w, h, TextureFormat.RGBA32, false)
            {
                name = "HMP Monocle Lens",
            };
            lensTexture.wrapMode = TextureWrapMode.Clamp;

            var px = new Color32[w * h];
            // Half the diagonal times the size setting. At 640×360 the half-diagonal is about 367
            // pixels, so a size of 1 reaches the corners.
            float radius = Mathf.Sqrt(w * w + h * h) * 0.5f * Settings.MonocleLensSize.Value;
            // The rim is 3.5 percent of the height and at least 3 pixels; 360 rows give 12.6.
            float rim = Mathf.Max(3f, h * 0.035f);
            Color inner = new Color(1f, 0.85f, 0.55f, 0.05f);
            Color outer = new Color(0.04f, 0.03f, 0.02f, 0.96f);
            Color bright = new Color(1f, 0.86f, 0.45f, 1f);
            Color shade = new Color(0.45f, 0.30f, 0.08f, 1f);

            for (int y = 0; y < h; y++)
            {
                for (int x = 0; x < w; x++)
                {
                    // Each pixel centre is measured from the texture centre.
                    float dx = x + 0.5f - w / 2f;
                    float dy = y + 0.5f - h / 2f;
                    float r = Mathf.Sqrt(dx * dx + dy * dy);
                    Color c;
                    if (r < radius - rim)
                    {
                        // A little darker towards the rim instead of flat.
                        float u = Mathf.Clamp01((r - (radius - rim) * 0.75f) / ((radius - rim) * 0.25f));
                        c = Color.Lerp(inner, new Color(0.10f, 0.07f, 0.02f, 0.35f), u * u);
                        // A soft glint up and to the left.
                        float mx = dx + radius * 0.35f;
                        float my = dy - radius * 0.35f;
                        // A Gaussian centred 0.35 radius left of and above the middle, with a
                        // width of 0.12 radius.
                        float mark = Mathf.Exp(-(mx * mx + my * my) / (2f * (radius * 0.12f) * (radius * 0.12f)));
                        c = Color.Lerp(c, new Color(1f, 1f, 1f, 0.12f), mark);
                    }
                    else if (r < radius)
                    {
                        // u runs from 0 to 1 across the rim, so the sine glint peaks in the middle
                        // of the rim.
                        float u = (r - (radius - rim)) / rim;
                        // A crude highlight up the left.
                        float light = 0.5f + 0.5f * (-dx * 0.7f + dy * 0.7f) / Mathf.Max(1f, r);
                        float glint = Mathf.Sin(u * Mathf.PI);
                        c = Color.Lerp(shade, bright, Mathf.Clamp01(light * 0.7f + glint * 0.5f));
                    }
                    else
                    {
                        // Outside the lens the screen is almost opaque dark.
                        c = outer;
                    }
                    px[y * w + x] = c;
                }
            }
            lensTexture.SetPixels32(px);
            lensTexture.Apply(false, false);
            lens.texture = lensTexture;
        }

        // ------------------------------------------------------------------
        // Highlights

        /// <summary>
        /// Highlights the valuables in range with the game's own discovery graphics,
        /// kept alive for as long as they stay in range.
        /// </summary>
        private void UpdateEsp()
        {
            ValuableDiscover vd = ValuableDiscover.instance;
            Camera main = Camera.main;
            if (vd == null || main == null)
            {
                HideEsp();
                return;
            }
            // Valuables are found at most every half second; destroyed entries in the cached array
            // are skipped by the null check below.
            if (Time.time >= nextValuableScan)
            {
                nextValuableScan = Time.time + 0.5f;
                valuables = FindObjectsByType<ValuableObject>(FindObjectsSortMode.None);
            }
            float range = Settings.MonocleEspRange.Value;
            Vector3 eye = main.transform.position;
            var wanted = new HashSet<PhysGrabObject>();
            foreach (ValuableObject vo in valuables)
            {
                if (vo == null || !vo.isActiveAndEnabled)
                {
                    continue;
                }
                var pgo = vo.GetComponent<PhysGrabObject>();
                if (pgo == null || pgo.dead)
                {
                    continue;
                }
                Rigidbody rb = pgo.GetComponent<Rigidbody>();
                // Range is measured from the rigidbody's centre of mass when there is one.
                Vector3 at = rb != null ? rb.worldCenterOfMass : vo.transform.position;
                if ((at - eye).sqrMagnitude > range * range)
                {
                    continue;
                }
                wanted.Add(pgo);
                // A highlight that is missing or destroyed is made again.
                if (!highlights.TryGetValue(pgo, out ValuableDiscoverGraphic hl) || hl == null)
                {
                    hl = NewHighlight(vd, pgo);
                    if (hl == null)
                    {
                        continue;
                    }
                    highlights[pgo] = hl;
                }
                // Keeping the highlight alive is skipped when either reflected field was not
                // found.
                if (WaitTimerField != null && WaitTimeField != null)
                {
                    // Kept alive for as long as it is in range.
                    WaitTimerField.SetValue(hl, WaitTimeField.GetValue(hl));
                }
            }
            // Entries no longer in range, or whose object is gone, are dropped from the map.
            if (highlights.Count > wanted.Count)
            {
                var gone = new List<PhysGrabObject>();
                foreach (var kv in highlights)
                {
                    if (kv.Key == null || !wanted.Contains(kv.Key))
                    {
                        gone.Add(kv.Key);
                    }
                }
                foreach (var key in gone)
                {
                    highlights.Remove(key);
                }
            }
        }

        private void HideEsp()
        {
            // Emptying the map makes the next Looking phase make fresh highlights.
            highlights.Clear();
        }

        /// <summary>
        /// Makes a highlight through the game's ValuableDiscover and picks the new
        /// graphic for this object out of its children.
        /// </summary>
        private ValuableDiscoverGraphic NewHighlight(ValuableDiscover vd, PhysGrabObject pgo)
        {
            try
            {
                // Graphics made by New are added as children after the old count, and the scan
                // goes back from the newest to find the one aimed at pgo.
                int before = vd.transform.childCount;
                vd.New(pgo, HighlightState(), null);
                for (int i = vd.transform.childCount - 1; i >= before && i >= 0; i--)
                {
                    var g = vd.transform.GetChild(i).GetComponent<ValuableDiscoverGraphic>();
                    if (g == null || g.target != pgo)
                    {
                        continue;
                    }
                    if (g.sound != null)
                    {
                        // A muted copy, so the game's shared sound is left as it was.
                        var s = new Sound();
                        Sound.CopySound(g.sound, s);
                        s.Volume = 0f;
                        g.sound = s;
                    }
                    return g;
                }
            }
            catch (Exception e)
            {
                // Only the first failure is logged for each view object.
                if (!warned)
                {
                    warned = true;
                    Plugin.Log.LogWarning($"All-Seeing Monocle: the game's highlight failed: {e}");
                }
            }
            return null;
        }

        private static ValuableDiscoverGraphic.State HighlightState()
        {
            // Case-insensitive match against the enum; any unknown text falls back to Discover.
            return Enum.TryParse(Settings.MonocleHighlight.Value, true, out ValuableDiscoverGraphic.State s)
                ? s
                : ValuableDiscoverGraphic.State.Discover;
        }

        /// <summary>The highlight made for each valuable in range.</summary>
        private readonly Dictionary<PhysGrabObject, ValuableDiscoverGraphic> highlights
            = new Dictionary<PhysGrabObject, ValuableDiscoverGraphic>();
        /// <summary>
        /// Result of the last scan, reused between scans.
        /// </summary>
        private ValuableObject[] valuables = new ValuableObject[0];
        private static readonly FieldInfo WaitTimerField
            = AccessTools.Field(typeof(ValuableDiscoverGraphic), "waitTimer");
        private static readonly FieldInfo WaitTimeField
            = AccessTools.Field(typeof(ValuableDiscoverGraphic), "waitTime");
        // ------------------------------------------------------------------

        private enum Phase { In, Looking, Out }
    }
}
