/*
 * Keeps at most one on-screen compass needle per compass kind, each with a countdown beneath it,
 * and drops a needle once its time runs out or it has had no target for the grace period. Begin
 * creates the single component on first use and sets or refreshes an entry's timing. Update first
 * expires entries, then destroys the component when none remain or when the run is not in a level,
 * and lays out the rest. FindAnchor picks the parent, anchor point and size unit that all entries
 * share; a new parent makes DetachAll drop the UI so that EnsureUI rebuilds it there. Each
 * needle's view-space direction goes to its CompassArrow3D rig, whose texture a RawImage shows.
 */
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
namespace BrilaNex
{
    /// <summary>
    /// The pointing needles of the pocket compasses. While a compass is running, its arrow
    /// sits under the haul or goal text with a countdown beneath it. Each needle is drawn by
    /// its own 3D rig and shown as an image, so it can tip toward a target and swing.
    /// </summary>
    internal class CompassArrows : MonoBehaviour
    {
        /// <summary>
        /// Private fields read by reflection; each may be null if the field is not found, and every
        /// use checks for that.
        /// </summary>
        private static readonly FieldInfo DisabledField =
            AccessTools.Field(typeof(PlayerAvatar), "isDisabled");

        private static readonly FieldInfo HaulTextField =
            AccessTools.Field(typeof(HaulUI), "Text");

        private static readonly FieldInfo GoalTextField =
            AccessTools.Field(typeof(GoalUI), "Text");

        /// <summary>
        /// Needle tint per kind; the countdown uses the same colour lerped 35% toward white.
        /// </summary>
        private static readonly Color EnemyColour = new Color(0.95f, 0.18f, 0.12f);
        private static readonly Color ExtractionColour = new Color(0.45f, 0.82f, 0.28f);

        /// <summary>
        /// The single live component: Begin creates it on demand, and OnDestroy clears it so the
        /// next Begin builds a fresh one.
        /// </summary>
        private static CompassArrows instance;

        /// <summary>
        /// Transform the arrow UI is built under, either a HUD host or the fallback canvas; when it
        /// changes, DetachAll runs.
        /// </summary>
        private Transform parent;
        /// <summary>
        /// Point in the parent's local space below which the first arrow slot starts.
        /// </summary>
        private Vector3 anchor;
        /// <summary>
        /// Set once a real haul or goal text has been found; after that, frames without text keep
        /// the last anchor instead of the top-middle guess.
        /// </summary>
        private bool anchored;
        private Canvas fallbackCanvas;
        private string lastAnchorLog;
        /// <summary>
        /// Size unit in parent-local units: text ink height, or 3.5% of screen height on the
        /// fallback canvas; it stays 40 while a host exists but has never had a usable text.
        /// </summary>
        private float unit = 40f;

        private class Entry
        {
            public CompassTargets.Kind kind;
            /// <summary>
            /// Time.time at which this arrow expires.
            /// </summary>
            public float until;
            /// <summary>
            /// Seconds in a row without a target; any successful search resets it to zero.
            /// </summary>
            public float noTargetFor;
            /// <summary>
            /// Time of the next target search; zero forces a search on the next Update.
            /// </summary>
            public float nextSearch;
            public bool hasTarget;
            /// <summary>
            /// False until the first usable direction, so that the first aim snaps instead of
            /// easing from forward.
            /// </summary>
            public bool aimed;
            /// <summary>
            /// Needle direction in the view's local space; it keeps its last value while there is
            /// no target.
            /// </summary>
            public Vector3 dir = Vector3.forward;
            public CompassArrow3D rig;
            public Vector3 target;
            public RectTransform rect;
            public RawImage image;
            public TextMeshProUGUI timer;
            public CanvasGroup group;

            /// <summary>When this compass started running.</summary>
            public float started;

            /// <summary>How long the current charge lasts (CompassEffectSeconds).</summary>
            public float length;
        }

        /// <summary>
        /// Kept sorted by kind, and an entry's index is its vertical slot under the anchor.
        /// </summary>
        private readonly List<Entry> entries =
            new List<Entry>();

        /// <summary>
        /// A used compass begins. There is one arrow per compass kind: using a compass of a
        /// kind that is already running tops that arrow up to the full time afresh; a compass
        /// of the other kind gets its own arrow alongside.
        /// </summary>
        internal static void Begin(CompassTargets.Kind kind)
        {
            if (instance == null)
            {
                var go = new GameObject("BrilaNex Compass Arrows");
                instance = go.AddComponent<CompassArrows>();
            }

            // At most one entry per kind exists, so a repeated use refreshes the existing arrow
            // rather than stacking a second one.
            var entry = instance.entries.Find(e => e.kind == kind);

            if (entry == null)
            {
                entry = new Entry { kind = kind };
                instance.entries.Add(entry);
                // Descending order: the kind with the larger enum value takes index 0, the top
                // slot.
                instance.entries.Sort((a, b) => b.kind.CompareTo(a.kind));
            }

            // A refresh restarts the full length and clears the no-target count, but keeps the
            // rig, UI and last direction; a zero nextSearch makes the next Update search at once.
            entry.started = Time.time;
            entry.length = Settings.CompassEffectSeconds.Value;
            entry.until = entry.started + entry.length;
            entry.noTargetFor = 0f;
            entry.nextSearch = 0f;

            if (Settings.CompassDebugLog.Value)
            {
                Plugin.Log.LogInfo(string.Format(
                    "Pocket compass: {0} arrow on for {1:0} s.",
                    CompassTargets.Describe(kind), Settings.CompassEffectSeconds.Value));
            }
        }

        private void Update()
        {
            // Leaving the level removes the whole overlay; OnDestroy cleans up every entry's
            // objects.
            if (!SemiFunc.RunIsLevel())
            {
                Destroy(gameObject);
                return;
            }

            var view = ViewTransform();

            var local = PlayerAvatar.instance;
            // A missing or disabled local avatar only hides the arrows further down; timers and
            // searches keep running.
            bool localDisabled = local == null || (DisabledField != null && (bool)DisabledField.GetValue(local));

            // Runs before the layout so that parent, anchor and unit are current; a parent change
            // here nulls the entries' UI for EnsureUI to rebuild.
            FindAnchor();

            // Walks backward so that RemoveAt does not skip the following entry.
            for (int i = entries.Count - 1; i >= 0; i--)
            {
                var entry = entries[i];

                string end = null;

                // Expiry is checked even without a view, but searching and the no-target grace
                // only advance while a camera transform exists.
                if (Time.time >= entry.until)
                {
                    end = "time's up";
                }
                else if (view != null)
                {
                    // A compass with nothing to find is set down after a grace: what would a
                    // pointer to nothing be doing for the rest of the run?
                    if (Time.time >= entry.nextSearch)
                    {
                        // Searches at most every 0.2 s; hasTarget and target carry over between
                        // searches.
                        entry.nextSearch = Time.time + 0.2f;
                        entry.hasTarget = CompassTargets.Find(entry.kind, view.position, out entry.target);
                    }

                    if (entry.hasTarget)
                    {
                        entry.noTargetFor = 0f;
                    }
                    else
                    {
                        // Grows every frame, not only on search frames, so a grace of 3 s ends the
                        // arrow about 3 s after the last successful search.
                        entry.noTargetFor += Time.deltaTime;

                        if (entry.noTargetFor >= Settings.CompassNoTargetGrace.Value)
                            end = "no " + CompassTargets.Describe(entry.kind) + " left";
                    }
                }

                if (end != null)
                {
                    if (Settings.CompassDebugLog.Value)
                        Plugin.Log.LogInfo("Pocket compass: the " + CompassTargets.Describe(entry.kind) +
                            " arrow ended (" + end + ").");

                    // The arrow UI lives under the HUD parent rather than under this object, so it
                    // is destroyed explicitly.
                    if (entry.rect != null) Destroy(entry.rect.gameObject);
                    if (entry.rig != null) Destroy(entry.rig.gameObject);

                    entries.RemoveAt(i);
                }
            }

            // With nothing left, the component removes itself, and a later Begin creates a new
            // one.
            if (entries.Count == 0)
            {
                Destroy(gameObject);
                return;
            }

            for (int i = 0; i < entries.Count; i++)
            {
                var entry = entries[i];

                // False only while there is no parent; the entry is skipped this frame but keeps
                // its slot index.
                if (!EnsureUI(entry))
                    continue;

                // Example: unit 40 and ArrowSizeVsText 1.5 give a 60-unit square needle.
                float size = unit * Settings.ArrowSizeVsText.Value;
                entry.rect.sizeDelta = new Vector2(size, size);

                // The countdown sits under the needle (a child of the arrow, so it follows
                // the needle), flashing in the last ten seconds.
                float timerH = unit * Settings.TimerSizeVsText.Value * 1.2f;
                // Vertical step between slots. Example: unit 40, size 60, TimerSizeVsText 0.5 →
                // timerH 24, spacing 60 + 24 + 6 = 90.
                float spacing = size + timerH + unit * 0.15f;

                // With a centred pivot, the first needle's centre sits a quarter unit plus half
                // its size below the anchor. Example: i = 1, unit 40, size 60, spacing 90, no
                // offsets → anchor.y − 10 − 30 − 90 = anchor.y − 130. The offsets are in needle
                // sizes.
                entry.rect.localPosition = anchor + new Vector3(
                    Settings.ArrowOffsetX.Value * size,
                    -unit * 0.25f - size / 2f - i * spacing +
                        Settings.ArrowOffsetY.Value * size,
                    0f);

                var timerRect = (RectTransform)entry.timer.transform;
                timerRect.sizeDelta = new Vector2(size * 3f, timerH);
                // Anchored at the needle's bottom edge and moved down by half its height, so the
                // countdown's top touches the needle's bottom.
                timerRect.anchoredPosition = new Vector2(0f, -timerH / 2f);
                // The rect itself never turns; the tilt and swing come from the rig's rendered
                // texture.
                entry.rect.localScale = Vector3.one;
                entry.rect.localRotation = Quaternion.identity;

                if (entry.hasTarget && view != null)
                {
                    var offset = entry.target - view.position;

                    // Skips a target at the view position, which has no direction to normalise.
                    if (offset.sqrMagnitude > 1e-6f)
                    {
                        // View-local, so the needle shows the target relative to where the player
                        // looks. The Slerp below covers 1 − e^(−14·dt) of the gap per frame, about
                        // 21% at 60 fps, so easing speed does not depend on frame rate.
                        var dir = view.InverseTransformDirection(offset).normalized;

                        if (!entry.aimed)
                        {
                            entry.dir = dir;
                            entry.aimed = true;
                        }

                        // The first aim snaps; after that the needle eases toward the target.
                        entry.dir = Vector3.Slerp(entry.dir, dir, 1f - Mathf.Exp(-14f * Time.deltaTime)).normalized;
                    }
                }

                {
                    // Drawn even without a target, holding the last direction at reduced alpha.
                    var colour = entry.kind == CompassTargets.Kind.Enemy ? EnemyColour : ExtractionColour;

                    entry.rig.Point(entry.dir, colour);

                    // Dimmed during the no-target grace instead of hidden.
                    float alpha = entry.hasTarget ? 1f : 0.35f;

                    // The last ten seconds flicker, faster as the end nears.
                    float left = entry.until - Time.time;

                    // Example: 5 s left gives Lerp(18, 6, 0.5) = 12 rad/s, and the factor swings
                    // between 0.1 and 1.
                    if (left < 10f)
                        alpha *= 0.55f + 0.45f * Mathf.Cos(Time.time *
                            Mathf.Lerp(18f, 6f, left / 10f));

                    if (localDisabled) alpha = 0f;

                    entry.group.alpha = alpha;

                    // Rounded up, so 0.2 s left shows 0:01, and 75 s shows 1:15.
                    int shown = Mathf.Max(0, Mathf.CeilToInt(entry.until - Time.time));
                    entry.timer.text = string.Format("{0}:{1:00}", shown / 60, shown % 60);
                    // Never below 6, even with a tiny unit.
                    entry.timer.fontSize = Mathf.Max(6f, unit * Settings.TimerSizeVsText.Value);

                    entry.timer.color = Color.Lerp(colour, Color.white, 0.35f);
                }
            }
        }

        /// <summary>
        /// Removes the arrow UI, the rigs and any fallback canvas this component made.
        /// </summary>
        private void OnDestroy()
        {
            foreach (var entry in entries)
            {
                if (entry.rect != null)
                    Destroy(entry.rect.gameObject);

                if (entry.rig != null)
                    Destroy(entry.rig.gameObject);
            }

            entries.Clear();

            if (fallbackCanvas != null)
                Destroy(fallbackCanvas.gameObject);

            // Clears the static only if it still points here, so a newer instance is left alone.
            if (instance == this)
                instance = null;
        }

        /// <summary>
        /// Main camera first, then the avatar's local camera; null pauses searching and aiming but
        /// not the timers.
        /// </summary>
        private static Transform ViewTransform()
        {
            var cam = Camera.main;

            if (cam != null)
                return cam.transform;

            var avatar = PlayerAvatar.instance;

            if (avatar != null && avatar.localCamera != null)
                return avatar.localCamera.transform;

            return null;
        }

        /// <summary>
        /// The arrows go under the haul text or the goal text, whichever ends lower, with that
        /// text's ink height as the size unit. Without either text, an own overlay canvas
        /// near the top of the screen carries them.
        /// </summary>
        private void FindAnchor()
        {
            Transform host = null;
            bool have = false;
            Vector3 bottomMost = new Vector3();
            // Starts at the current unit, so a frame without usable text keeps the previous size.
            float hostUnit = unit;
            string anchorName = null;

            foreach (var ui in new SemiUI[] { HaulUI.instance, GoalUI.instance })
            {
                if (ui == null)
                    continue;

                // The host is the parent of the first UI present; the other UI counts only if it
                // shares that parent, since both bottoms are compared in the host's space.
                if (host == null)
                    host = ui.transform.parent;

                if (ui.isHidden || ui.transform.parent != host)
                    continue;

                TMP_Text text = ui.uiText;

                // Without the shared reference, the UI's own private text field is used.
                if (text == null)
                {
                    var field = ui is HaulUI ? HaulTextField : GoalTextField;
                    text = field != null ? field.GetValue(ui) as TMP_Text : null;
                }

                if (text == null || !text.isActiveAndEnabled || string.IsNullOrEmpty(text.text))
                    continue;

                // Ink bounds in the text's local space; empty, NaN or huge heights are skipped.
                var b = text.textBounds;

                if (b.size.y <= 0f || float.IsNaN(b.size.y) || b.size.y > 100000f)
                    continue;

                var textTransform = text.transform;

                // The bottom and top centre of the ink, moved into host space; their y difference
                // becomes the unit, held at 0.001 or more.
                var bottom = host.InverseTransformPoint(textTransform.TransformPoint(new Vector3(b.center.x, b.min.y, 0f)));
                var top = host.InverseTransformPoint(textTransform.TransformPoint(new Vector3(b.center.x, b.max.y, 0f)));

                // The lower text wins. Example: haul bottom at −50 and goal bottom at −80 → the
                // goal text and its ink height are used.
                if (!have || bottom.y < bottomMost.y)
                {
                    have = true;
                    bottomMost = bottom;
                    hostUnit = Mathf.Max(0.001f, top.y - bottom.y);
                    anchorName = ui is HaulUI ? "haul" : "goal";
                }
            }

            if (host != null)
            {
                // A new host drops all arrow UI so that it is rebuilt under the right parent.
                if (parent != host)
                {
                    parent = host;
                    DetachAll();
                }

                if (have)
                {
                    anchor = bottomMost;
                    unit = hostUnit;
                    anchored = true;
                }
                else if (!anchored)
                {
                    // Never had a haul or goal text to go under yet: near the top middle of
                    // the host rect.
                    var r = host as RectTransform;
                    // Example: host rect height 1080 with yMax 540 → y = 540 − 129.6 = 410.4.
                    anchor = r != null ? new Vector3(r.rect.center.x, r.rect.yMax - r.rect.height * 0.12f, 0f) : Vector3.zero;
                }

                // Logs only when the chosen text changes, not every frame.
                if (Settings.CompassDebugLog.Value && anchorName != null && anchorName != lastAnchorLog)
                {
                    lastAnchorLog = anchorName;

                    Plugin.Log.LogInfo(string.Format(
                        "Pocket compass: arrow under the {0} text ('{1}', text height {2:0.#}).",
                        anchorName, host.name, unit));
                }

                return;
            }

            // Created once and kept until OnDestroy; sorting order 30000 puts it above most other
            // overlay canvases.
            if (fallbackCanvas == null)
            {
                var canvasGo = new GameObject("BrilaNex Arrow Canvas");
                fallbackCanvas = canvasGo.AddComponent<Canvas>();
                fallbackCanvas.renderMode = RenderMode.ScreenSpaceOverlay;
                fallbackCanvas.sortingOrder = 30000;
                canvasGo.AddComponent<CanvasScaler>();

                if (Settings.CompassDebugLog.Value)
                    Plugin.Log.LogWarning("Pocket compass: the haul text wasn't found; the arrow uses its own place at the top of the screen.");
            }

            if (parent != fallbackCanvas.transform)
            {
                parent = fallbackCanvas.transform;
                DetachAll();
            }

            // Measured from the canvas centre. Example: screen height 1080 → y = 540 − 129.6 =
            // 410.4, unit 37.8.
            anchor = new Vector3(0f, Screen.height * 0.5f - Screen.height * 0.12f, 0f);
            unit = Screen.height * 0.035f;
        }

        /// <summary>
        /// Gives the countdown the font asset the HUD text already uses, when a haul or goal
        /// text is there.
        /// </summary>
        private static void UseHudFont(TMP_Text t)
        {
            // Haul text font first, then goal; with neither, the TextMeshPro default font stays.
            TMP_FontAsset f = null;

            if (HaulUI.instance != null && HaulUI.instance.uiText != null)
                f = HaulUI.instance.uiText.font;
            else if (GoalUI.instance != null && GoalUI.instance.uiText != null)
                f = GoalUI.instance.uiText.font;

            if (f != null)
                t.font = f;
        }

        /// <summary>
        /// Destroys the UI objects and nulls their references but keeps the rigs, so EnsureUI
        /// rebuilds around the same rig texture.
        /// </summary>
        private void DetachAll()
        {
            foreach (var e in entries)
            {
                if (e.rect != null)
                {
                    Destroy(e.rect.gameObject);
                    e.rect = null;
                    e.image = null;
                    e.timer = null;
                    e.group = null;
                }
            }
        }

        /// <summary>
        /// One arrow under the shared anchor (created on first use and rebuilt if the anchor
        /// changed) plus its countdown; false while the anchor host doesn't exist yet.
        /// </summary>
        private bool EnsureUI(Entry e)
        {
            // The rig does not depend on the parent, so it exists even while the UI cannot be
            // built.
            if (e.rig == null)
                e.rig = CompassArrow3D.Create();

            // A complete set needs nothing; a partial one is destroyed and rebuilt whole.
            if (e.rect != null && e.image != null && e.timer != null)
                return true;

            if (e.rect != null)
                Destroy(e.rect.gameObject);

            if (parent == null)
                return false;

            var go = new GameObject(string.Format("Pocket Compass Arrow ({0})", e.kind), typeof(RectTransform));
            go.layer = parent.gameObject.layer;
            e.rect = (RectTransform)go.transform;
            e.rect.SetParent(parent, false);
            // A centred anchor and pivot make Update's localPosition the needle's centre.
            e.rect.anchorMin = e.rect.anchorMax = e.rect.pivot = new Vector2(0.5f, 0.5f);
            // Last sibling, so it draws over the host's other children.
            e.rect.SetAsLastSibling();

            // One CanvasGroup fades the needle and countdown together and keeps them from taking
            // clicks.
            e.group = go.AddComponent<CanvasGroup>();
            e.group.interactable = false;
            e.group.blocksRaycasts = false;

            e.image = go.AddComponent<RawImage>();
            e.image.texture = e.rig.texture;
            e.image.raycastTarget = false;

            var time = new GameObject("Timer", typeof(RectTransform));
            time.layer = go.layer;
            var timeRect = (RectTransform)time.transform;
            timeRect.SetParent(e.rect, false);
            // The countdown is anchored to the needle's bottom edge, and Update offsets it from
            // there.
            timeRect.anchorMin = timeRect.anchorMax = new Vector2(0.5f, 0f);
            timeRect.pivot = new Vector2(0.5f, 0.5f);
            e.timer = time.AddComponent<TextMeshProUGUI>();
            UseHudFont(e.timer);
            e.timer.alignment = TextAlignmentOptions.Center;
            e.timer.textWrappingMode = TextWrappingModes.NoWrap;
            e.timer.raycastTarget = false;
            e.timer.outlineWidth = 0.25f;
            e.timer.outlineColor = new Color32(0, 0, 0, 220);

            return true;
        }
    }
}
