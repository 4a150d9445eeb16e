/*
 * Draws the monocle's model as a separate object that follows the item, and ties the item's toggle
 * to the local zoomed view. Update runs HostUpdate only on the master client or in single player.
 * HostUpdate accepts or refuses a switch-on, spends battery bars on a timer and forces the toggle
 * off when a rule fails. LocalUpdate runs on every copy and calls MonocleView.Begin or End
 * whenever the local player's looking state changes. Follow hides the drawn model while
 * MonocleView sets hiddenByView, while the item is equipped, or when the item is scaled to almost
 * nothing.
 */
using System;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace BrilaNex
{
    /// <summary>
    /// Behaviour on the monocle item.
    ///
    /// The host decides whether it may be on and spends its charges; every copy
    /// starts or ends the view for the local player who switched it on.
    /// </summary>
    public class MonocleItem : MonoBehaviour
    {
        /// <summary>
        /// Written by the builder: the item's model, and the lens's centre, normal
        /// and radius in that model's own units.
        /// </summary>
        public Transform visual;

        public Vector3 lensCentre;
        public Vector3 lensNormal;
        public float lensRadius;
        /// <summary>
        /// Layer given in Start to the separate model and to every child under it.
        /// </summary>
        public int modelLayer;

        /// <summary>
        /// True while the view's zoom copy stands in for the model, which is then hidden.
        /// </summary>
        internal bool hiddenByView;

        private ItemBattery battery;

        /// <summary>
        /// Unparented copy of visual that Follow places each frame. It is null when there is no
        /// model or when Start failed, and then visual itself stays shown.
        /// </summary>
        private GameObject display;
        /// <summary>
        /// Host side: true once a switch-on passed the checks and paid its first charge. On the
        /// host, LocalUpdate also reads it to allow a view whose switch-on spent the last charge.
        /// </summary>
        private bool hostActive;
        private bool localActive;
        /// <summary>
        /// Time.time when the next bar is due. It is advanced by one interval rather than reset, so
        /// a late frame does not push later charges back.
        /// </summary>
        private float nextCharge;
        /// <summary>
        /// HostUpdate ignores the toggle until Time.time reaches this value, which SwitchOff sets
        /// half a second ahead.
        /// </summary>
        private float rejectedUntil;

        /// <summary>
        /// What this copy actually drew.
        /// </summary>
        internal Transform Display
            => display != null ? display.transform : visual;

        private ItemEquippable equippable;
        /// <summary>
        /// -1 while held; otherwise the Time.time at which the holder was first seen without it in
        /// hand.
        /// </summary>
        private float letGoTime = -1f;
        private ItemToggle toggle;
        /// <summary>
        /// The model's local pose, captured in Start and replayed each frame relative to the item.
        /// </summary>
        private Vector3 displayPos, displayScale;
        private PhysGrabObject physGrabObject;
        private Quaternion displayRot;
        /// <summary>
        /// These private game fields are read by reflection and are null if not found; every reader
        /// checks for that before use.
        /// </summary>
        private static readonly FieldInfo EquippedField
            = AccessTools.Field(typeof(ItemEquippable), "isEquipped");
        private static readonly FieldInfo ToggleIdField
            = AccessTools.Field(typeof(ItemToggle), "playerTogglePhotonID");
        private const float LetGoGrace = 0.3f;

        void Awake()
        {
            toggle = GetComponent<ItemToggle>();
            battery = GetComponent<ItemBattery>();
            physGrabObject = GetComponent<PhysGrabObject>();
            equippable = GetComponent<ItemEquippable>();
        }

        void Start()
        {
            // Without a model, display stays null and Follow returns at once.
            if (visual == null)
            {
                Plugin.Log.LogWarning("All-Seeing Monocle: no model on this copy.");
                return;
            }
            // The local pose is captured before copying so that Follow can place the copy exactly
            // where the model sat on the item.
            displayPos = visual.localPosition;
            displayRot = visual.localRotation;
            displayScale = visual.localScale;
            try
            {
                // Instantiated without a parent, so the copy does not move with the item by
                // hierarchy; Follow moves it by hand.
                display = Instantiate(visual.gameObject);
                display.name = "All-Seeing Monocle (model)";
                SetLayer(display.transform, modelLayer);
                display.SetActive(true);
                // Every renderer is switched on, including those on inactive children, so the copy
                // draws even where the model had some turned off.
                foreach (var r in display.GetComponentsInChildren<Renderer>(true))
                {
                    r.enabled = true;
                }
                // The original is hidden only after the copy is ready; the catch below shows it
                // again if any step fails.
                visual.gameObject.SetActive(false);
                // Placed and shown or hidden now rather than waiting for the first LateUpdate.
                Follow();
                if (Settings.MonocleDebugLog.Value)
                {
                    Plugin.Log.LogInfo($"All-Seeing Monocle: model drawn as its own object, {display.GetComponentsInChildren<Renderer>().Length} piece(s), "
                        + $"layer '{LayerMask.LayerToName(modelLayer)}', size {display.transform.lossyScale.x:0.000}, at {display.transform.position}.");
                }
            }
            catch (Exception e)
            {
                // Any failure rolls back to the plain item: the partial copy is destroyed and the
                // original model is shown.
                Plugin.Log.LogWarning($"All-Seeing Monocle: drawing the model separately failed, keeping it on the item: {e}");
                if (display != null)
                {
                    Destroy(display);
                }
                display = null;
                visual.gameObject.SetActive(true);
            }
        }

        /// <summary>
        /// LateUpdate runs after every Update, so the copy takes the item's latest pose for this
        /// frame.
        /// </summary>
        void LateUpdate()
        {
            Follow();
        }

        void Follow()
        {
            if (display == null)
            {
                return;
            }
            bool equipping = equippable != null && EquippedField != null && (bool)EquippedField.GetValue(equippable);
            // A near-zero world scale counts as not shown. For example, scale (0.0005, 0.0005,
            // 0.0005) has a squared length of 7.5e-7, which is below the 1e-6 threshold, so the
            // copy is hidden.
            bool shown = isActiveAndEnabled && !hiddenByView && !equipping && transform.lossyScale.sqrMagnitude > 0.000001f;
            if (display.activeSelf != shown)
            {
                display.SetActive(shown);
            }
            if (!shown)
            {
                return;
            }
            Transform t = display.transform;
            // TransformPoint applies the item's scale. With displayPos (0, 0.1, 0) on an item
            // scaled by 2, the copy lands 0.2 up the item's y axis.
            t.SetPositionAndRotation(transform.TransformPoint(displayPos), transform.rotation * displayRot);
            // A component-wise product stands in for child scaling: item lossyScale (2, 2, 2)
            // times displayScale (0.5, 0.5, 0.5) gives (1, 1, 1).
            t.localScale = Vector3.Scale(transform.lossyScale, displayScale);
        }

        static void SetLayer(Transform t, int layer)
        {
            t.gameObject.layer = layer;
            foreach (Transform child in t)
            {
                SetLayer(child, layer);
            }
        }

        /// <summary>
        /// Photon view id of the player who last switched the toggle on, or -1.
        /// </summary>
        private int Toggler
            => toggle != null && ToggleIdField != null
                ? (int)ToggleIdField.GetValue(toggle)
                : -1;

        /// <summary>
        /// Whole battery bars left.
        /// </summary>
        internal int ChargesLeft
            => battery != null && battery.batteryBars > 0
                ? Mathf.Clamp(Mathf.RoundToInt(battery.batteryLife / (100f / battery.batteryBars)), 0, battery.batteryBars)
                : 0;

        // ------------------------------------------------------------------
        // Charges, and putting it away

        void Update()
        {
            // Without a toggle there is no on or off state to follow.
            if (toggle == null)
            {
                return;
            }
            // Only the host decides charges and switch-offs; every copy, the host included, then
            // checks its local view.
            if (SemiFunc.IsMasterClientOrSingleplayer())
            {
                HostUpdate();
            }
            LocalUpdate();
        }

        private void HostUpdate()
        {
            // When off, clearing hostActive makes the next switch-on go through the checks and pay
            // again.
            if (!toggle.toggleState)
            {
                if (hostActive && Settings.MonocleDebugLog.Value)
                {
                    Plugin.Log.LogInfo($"All-Seeing Monocle: switched off ({ChargesLeft} charges left).");
                }
                hostActive = false;
                return;
            }
            // Right after a forced switch-off the toggle may still read on, so it is ignored until
            // rejectedUntil.
            if (Time.time < rejectedUntil)
            {
                return;
            }
            // In single player a failed lookup of the toggler falls back to the local avatar.
            PlayerAvatar owner = SemiFunc.PlayerAvatarGetFromPhotonID(Toggler);
            if (owner == null && !SemiFunc.IsMultiplayer())
            {
                owner = PlayerAvatar.instance;
            }
            if (!hostActive)
            {
                string reason = null;
                // The checks run in order, so the logged reason is the first one that fails.
                if (!SemiFunc.RunIsLevel())
                {
                    reason = "not in a level";
                }
                else if (ChargesLeft <= 0)
                {
                    reason = "no charge left";
                }
                else if (owner == null || !HeldBy(owner))
                {
                    reason = "not held by the player who pressed it";
                }
                if (reason != null)
                {
                    SwitchOff(reason);
                    return;
                }
                // Accepted: one charge is paid now and the next falls due one interval later. With
                // 10 seconds per charge, switching on at t=5 takes bars at 5, 15 and 25.
                hostActive = true;
                letGoTime = -1f;
                SpendCharge();
                nextCharge = Time.time + Settings.MonocleSecondsPerCharge.Value;
                return;
            }
            // Let go for longer than a short grace is put away; a single frame
            // out of the hand is not.
            if (owner == null || !HeldBy(owner))
            {
                // For example, if the item is let go at 12.0, letGoTime becomes 12.0; at 12.31 the
                // gap is 0.31, more than 0.3, and it switches off. A regrab before that resets
                // letGoTime to -1.
                if (letGoTime < 0f)
                {
                    letGoTime = Time.time;
                }
                else if (Time.time - letGoTime > LetGoGrace)
                {
                    SwitchOff("let go");
                    return;
                }
            }
            else
            {
                letGoTime = -1f;
            }
            if (!SemiFunc.RunIsLevel())
            {
                SwitchOff("not in a level");
                return;
            }
            // At most one charge is taken per frame. Because nextCharge moves by the interval, a
            // long stall is paid back over the following frames.
            if (Time.time >= nextCharge)
            {
                // When the next bar falls due and none is left, the monocle switches off.
                if (ChargesLeft <= 0)
                {
                    SwitchOff("out of charge");
                    return;
                }
                SpendCharge();
                nextCharge += Settings.MonocleSecondsPerCharge.Value;
            }
        }

        /// <summary>
        /// One charge spent, taken off the battery as a whole bar.
        /// </summary>
        private void SpendCharge()
        {
            if (battery != null)
            {
                battery.RemoveFullBar(1);
            }
            if (Settings.MonocleDebugLog.Value)
            {
                Plugin.Log.LogInfo($"All-Seeing Monocle: a charge used, {ChargesLeft} left.");
            }
        }

        private void SwitchOff(string why)
        {
            // HostUpdate is blocked for half a second. ToggleItem is called with -1 as the player
            // id.
            rejectedUntil = Time.time + 0.5f;
            hostActive = false;
            toggle.ToggleItem(false, -1);
            if (Settings.MonocleDebugLog.Value)
            {
                Plugin.Log.LogInfo($"All-Seeing Monocle: switched off ({why}).");
            }
        }

        /// <summary>Whether the player has it in a hand.</summary>
        private bool HeldBy(PlayerAvatar p)
        {
            // A null grab list or a null grabber counts as not held; a match with any grabber
            // returns true.
            if (physGrabObject == null || physGrabObject.playerGrabbing == null)
            {
                return false;
            }
            foreach (var g in physGrabObject.playerGrabbing)
            {
                if (g != null && g.playerAvatar == p)
                {
                    return true;
                }
            }
            return false;
        }

        private void LocalUpdate()
        {
            // Only the copy whose toggler is the local avatar's view id, held locally and in a
            // level, starts the view here.
            bool should = toggle.toggleState
                && Toggler == SemiFunc.PhotonViewIDPlayerAvatarLocal()
                && SemiFunc.RunIsLevel()
                // Switched on while it is put down is not the player looking through it.
                && (physGrabObject == null || physGrabObject.grabbedLocal);
            // When the charge is already spent there is nothing to look through,
            // so the view is not started, unless the host here has just switched it
            // on, spending the last charge on this view.
            if (should && !localActive && ChargesLeft <= 0 && !hostActive)
            {
                should = false;
            }
            // Begin and End are called only when the state changes, once for each change.
            if (should == localActive)
            {
                return;
            }
            localActive = should;
            if (should)
            {
                MonocleView.Begin(this);
            }
            else
            {
                MonocleView.End(this);
            }
        }

        void OnDisable()
        {
            // The separate model is not a child of the item, so it has to be hidden here by hand.
            if (display != null)
            {
                display.SetActive(false);
            }
            if (localActive)
            {
                localActive = false;
                MonocleView.End(this);
            }
        }

        void OnDestroy()
        {
            // The separate model belongs to this item and is destroyed with it; a view still
            // marked active is ended.
            if (display != null)
            {
                Destroy(display);
            }
            if (localActive)
            {
                localActive = false;
                MonocleView.End(this);
            }
        }
    }
}
