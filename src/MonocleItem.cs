using System;
using HarmonyLib;
using System.Reflection;
using UnityEngine;
using Object = UnityEngine.Object;

namespace BrilaNex;

/// <summary>
/// The All-Seeing Monocle. Switched on by the player holding it in a level, it
/// lets them look through it, using one battery charge per configured number of
/// seconds. To everyone else the model moves up to the wearer's face.
/// </summary>
public class MonocleItem : MonoBehaviour
{
    /// <summary>The model, and the lens on it: its local centre and normal, and
    /// the lens size.</summary>
    public Transform? visual;
    public Vector3 lensCentre;
    public Vector3 lensNormal;
    public float lensRadius;
    /// <summary>The layer the displayed model sits on.</summary>
    public int modelLayer;

    /// <summary>The display model, a separate object following the item's position
    /// each frame (see Start for why it is not just a child of the item).</summary>
    internal Transform? Display => display != null ? display.transform : visual;
    /// <summary>Whether the display is hidden while its bearer looks through it.</summary>
    internal bool hiddenByView;

    private const float FaceLensRadius = 0.09f;  // About match the lens the eyes see through

    private const float FaceDistance = 0.14f;  // Just in front of the eyes

    private float wornBlend;                    // 0 off the face, easing to 1 worn

    internal ItemToggle? toggle;

    private ItemBattery? battery;
    private PhysGrabObject? physGrabObject;
    private ItemEquippable? equippable;
    private GameObject? display;
    private Vector3 displayPos,displayScale;
    private Quaternion displayRot;

    // HOST STATE =================================================================
    private bool hostActive;          // The master client's word on whether it is on
    private float nextCharge;
    private float rejectedUntil;      // Throttles a turn-it-on-again-and-again player
    private float letGoTime = -1f;    // When the host decided the bearer let go

    // APPLY LOCALLY ==============================================================
    private bool localActive;

    /// <summary>
    /// If either field cannot be found, equipped reads as false and Toggler as -1, so nobody is
    /// treated as the wearer.
    /// </summary>
    private static readonly FieldInfo? EquippedField = AccessTools.Field(typeof(ItemEquippable), "isEquipped");
    private static readonly FieldInfo? ToggleIdField = AccessTools.Field(typeof(ItemToggle), "playerTogglePhotonID");

    private PlayerAvatar? lastWearer;
    private string lastWearerLog = "";

    private void Awake()
    {
        toggle = GetComponent<ItemToggle>();
        battery = GetComponent<ItemBattery>();
        physGrabObject = GetComponent<PhysGrabObject>();
        equippable = GetComponent<ItemEquippable>();
    }

    private void Start()
    {
        if (visual == null)
        {
            Plugin.Log.LogWarning("All-Seeing Monocle: no model on this copy.");
            return;
        }
        displayPos = visual.localPosition;
        displayRot = visual.localRotation;
        displayScale = visual.localScale;
        // The model as a separate object, child of NOTHING. Parented to the
        // item it spins around the item's own pivot, which is off-centre on the
        // model. Placed each frame from the item's position instead, which way
        // the model faces is entirely its own business.
        try
        {
            display = Instantiate(visual.gameObject);
            display.name = "All-Seeing Monocle (model)";
            SetLayer(display.transform, modelLayer);
            display.SetActive(true);
            foreach (var r in display.GetComponentsInChildren<Renderer>(true))
            {
                r.enabled = true;
            }
            // The original is hidden so that only the separate copy is drawn. The catch block
            // restores it if the copy fails.
            visual.gameObject.SetActive(false);
            Follow();

            if (Settings.MonocleDebugLog.Value)
            {
                Plugin.Log.LogInfo($"All-Seeing Monocle: model drawn as its own object, {display.GetComponentsInChildren<Renderer>().Length} piece(s), " +
                    $"layer '{LayerMask.LayerToName(modelLayer)}', size {display.transform.lossyScale.x:0.000}, at {display.transform.position}.");
            }
        }
        catch (Exception ex)
        {
            // The model stays on the item.
            Plugin.Log.LogWarning($"All-Seeing Monocle: drawing the model separately failed, keeping it on the item: {ex}");
            if (display != null) Object.Destroy(display);
            display = null;
            visual.gameObject.SetActive(true);
        }
    }

    private void LateUpdate()
    {
        Follow();
    }
    
    /// <summary>Places the display model each frame: at the item, or eased up
    /// to the wearer's face while someone else wears it.</summary>
    private void Follow()
    {
        if (display == null) return;

        bool equipped = equippable != null && EquippedField != null && (bool)EquippedField.GetValue(equippable);
        // Hidden while the item is scaled to under about 0.001 in length, as well as while
        // equipped or hidden by its own view.
        bool shown = isActiveAndEnabled && !hiddenByView && !equipped && transform.lossyScale.sqrMagnitude > 0.000001f;

        LogWearer(Wearer(), shown, equipped);

        if (display.activeSelf != shown) display.SetActive(shown);
        if (!shown) return;

        var t = display.transform;
        var pos = transform.TransformPoint(displayPos);
        var rot = transform.rotation * displayRot;
        var scale = Vector3.Scale(transform.lossyScale, displayScale);
        // Up to someone's face, at their vision transform, or at a head-height
        // guess where they have none. Off the face the item's own figures are
        // kept, smoothed along.
        var wearer = Wearer();
        float target = wearer != null ? 1f : 0f;
        // Time-based rather than frame-based, so putting it on is the same
        // length on the slowest machine as on a fast one.
        float step = 1f / Mathf.Max(0.05f, Settings.MonocleZoomSeconds.Value);
        wornBlend = Mathf.MoveTowards(wornBlend, target, step * Time.deltaTime);
        if (wearer != null) lastWearer = wearer;
        // Kept going while it comes back down too, from whoever it was last worn by.
        if (wornBlend > 0 && lastWearer != null && FacePose(lastWearer, out var faceP, out var faceR, out var faceS))
        {
            // Smoothstep of wornBlend (3b² - 2b³), so the move to the face eases in and out rather
            // than running at a constant rate. For example, b = 0.25 gives s ≈ 0.156, and b = 0.5
            // gives 0.5.
            float s = wornBlend * wornBlend * (3f - 2f * wornBlend);
            pos = Vector3.Lerp(pos, faceP, s);
            rot = Quaternion.Slerp(rot, faceR, s);
            scale = Vector3.Lerp(scale, faceS, s);
        }
        t.SetPositionAndRotation(pos, rot);
        t.localScale = scale;
    }

    /// <summary>Says, in the log, whenever what the model shows to everyone else
    /// changes: who is shown as the wearer, by what, on what.</summary>
    private void LogWearer(PlayerAvatar? wearer, bool shown, bool equipped)
    {
        bool on = toggle != null && toggle.toggleState;
        int toggler = Toggler;
        int localId = SemiFunc.PhotonViewIDPlayerAvatarLocal();
        string role = $"on {on}, toggled by {toggler}, this game's player {localId}, " +
            $"in level {SemiFunc.RunIsLevel()}, model shown {shown} (equipped {equipped}, hidden by own view {hiddenByView}), wearer " +
            (wearer != null ? wearer.name : "none");
        // Follow calls this every frame, so a line is written only when the description changes.
        if (role == lastWearerLog) return;
        lastWearerLog = role;
        string eye = wearer == null ? "" : wearer.PlayerVisionTarget != null && wearer.PlayerVisionTarget.VisionTransform != null
            ? $", eye at {wearer.PlayerVisionTarget.VisionTransform.position}" : ", no eye transform (head height used)";
        Plugin.Log.LogInfo("All-Seeing Monocle (others' view): " + role + eye + ", model at " + (display != null ? display.transform.position.ToString() : "none") + ".");
    }

    /// <summary>The pose on the bearer's face: where, which way, and the scale
    /// that brings the lens to face size. Taken from the bearer's own vision
    /// transform where it has one.</summary>
    private bool FacePose(PlayerAvatar p, out Vector3 pos, out Quaternion rot, out Vector3 scale)
    {
        pos = default; rot = Quaternion.identity; scale = Vector3.one;
        if (p == null) return false;
        var vis = p.PlayerVisionTarget != null ? p.PlayerVisionTarget.VisionTransform : null;
        var eyePos = vis != null ? vis.position : p.transform.position + Vector3.up * 1.5f;
        rot = vis != null ? vis.rotation : p.transform.rotation;
        pos = eyePos + rot * new Vector3(0f, 0f, FaceDistance);
        // Scales the model so its lens matches FaceLensRadius. A lensRadius of 0.03 gives a scale
        // of 3. The Max keeps a zero or negative radius from dividing by zero, capping the scale
        // at 90.
        scale = Vector3.one * (FaceLensRadius / Mathf.Max(0.001f, lensRadius));
        return true;
    }

    private static void SetLayer(Transform t, int layer)
    {
        t.gameObject.layer = layer;
        foreach (Transform child in t) SetLayer(child, layer);
    }

    /// <summary>Who is wearing it to everyone watching: the player it is switched
    /// on for (the toggler's Photon id), in a level, unless that is the local
    /// player.</summary>
    private PlayerAvatar? Wearer()
    {
        if (toggle == null || !toggle.toggleState || !SemiFunc.RunIsLevel()) return null;
        int id = Toggler;
        // An id below zero means no toggler could be read. The local player is left out because
        // they see through the lens rather than wearing it on the model.
        if (id < 0 || id == SemiFunc.PhotonViewIDPlayerAvatarLocal()) return null;
        return SemiFunc.PlayerAvatarGetFromPhotonID(id);
    }

    private int Toggler => toggle != null && ToggleIdField != null ? (int)ToggleIdField.GetValue(toggle) : -1;

    /// <summary>How many charges are left, read off the battery's own bars.</summary>
    internal int ChargesLeft
    {
        get
        {
            if (battery == null || battery.batteryBars <= 0) return 0;
            // Treats batteryLife as out of 100, split evenly between the bars. With 4 bars and
            // batteryLife 60, that is 60 / 25 = 2.4, which rounds to 2 charges. The result is
            // clamped to 0..batteryBars, and having no bars at all counts as empty.
            return Mathf.Clamp(Mathf.RoundToInt(battery.batteryLife / (100f / battery.batteryBars)), 0, battery.batteryBars);
        }
    }

    private void Update()
    {
        if (toggle == null) return;

        // Only the master client, or a singleplayer game, decides on charges and switch-offs.
        // Every client still applies the view for itself.
        if (SemiFunc.IsMasterClientOrSingleplayer())
        {
            HostUpdate();
        }

        LocalUpdate();
    }

    // HOST ONLY ==================================================================

    private void HostUpdate()
    {
        // Switched off: from any of the switches, any of the players.
        if (!toggle.toggleState)
        {
            if (hostActive && Settings.MonocleDebugLog.Value) Plugin.Log.LogInfo($"All-Seeing Monocle: switched off ({ChargesLeft} charges left).");
            hostActive = false;
            return;
        }

        // Just refused: wait a moment before looking at it again.
        if (Time.time < rejectedUntil) return;

        PlayerAvatar? wearer = SemiFunc.PlayerAvatarGetFromPhotonID(Toggler);
        // The toggler's id may not resolve to an avatar in singleplayer, so the local avatar
        // stands in as the bearer.
        if (wearer == null && !SemiFunc.IsMultiplayer()) wearer = PlayerAvatar.instance;   // Singleplayer

        // Newly switched on: only in a level, with a charge left, if held by the player who pressed it.
        if (!hostActive)
        {
            string? refusal = null;
            if (!SemiFunc.RunIsLevel()) refusal = "not in a level";
            else if (ChargesLeft <= 0) refusal = "no charge left";
            else if (wearer == null || !HeldBy(wearer)) refusal = "not held by the player who pressed it";

            if (refusal != null) { SwitchOff(refusal); return; }

            hostActive = true;
            letGoTime = -1f;
            // A charge is spent the moment it switches on, so a battery with n charges gives at
            // most n intervals of use.
            SpendCharge();
            nextCharge = Time.time + Settings.MonocleSecondsPerCharge.Value;
            return;
        }

        // Still on: if the bearer lets go, give them a moment to grab hold again and then switch it off.
        if (wearer == null || !HeldBy(wearer))
        {
            // letGoTime of -1 means held. The first frame without a hold only stamps the time, and
            // the item switches off once the bearer has been let go for more than 0.3 s.
            if (letGoTime < 0) letGoTime = Time.time;
            else if (Time.time - letGoTime > 0.3f) { SwitchOff("let go"); return; }
        }
        else letGoTime = -1f;

        // Still on: no longer in a level.
        if (!SemiFunc.RunIsLevel()) { SwitchOff("not in a level"); return; }

        if (Time.time >= nextCharge)
        {
            if (ChargesLeft <= 0) { SwitchOff("out of charge"); return; }
            SpendCharge();
            // Advanced from the previous due time rather than from now, so a late frame does not
            // push the schedule back. With a 10 s interval checked at 10.2 s, the next charge is
            // still due at 20 s.
            nextCharge += Settings.MonocleSecondsPerCharge.Value;
        }
    }

    private void SpendCharge()
    {
        if (battery != null) battery.RemoveFullBar(1);
        if (Settings.MonocleDebugLog.Value) Plugin.Log.LogInfo($"All-Seeing Monocle: a charge used, {ChargesLeft} left.");
    }

    private void SwitchOff(string why)
    {
        // For half a second after any switch-off or refusal, HostUpdate returns before checking
        // anything, even if the item is toggled on again.
        rejectedUntil = Time.time + 0.5f;
        hostActive = false;
        toggle.ToggleItem(false, -1);
        if (Settings.MonocleDebugLog.Value) Plugin.Log.LogInfo("All-Seeing Monocle: switched off (" + why + ").");
    }

    private bool HeldBy(PlayerAvatar p)
    {
        if (physGrabObject == null || physGrabObject.playerGrabbing == null) return false;
        foreach (var g in physGrabObject.playerGrabbing)
        {
            if (g != null && g.playerAvatar == p) return true;
        }
        return false;
    }

    // LOCAL ONLY =================================================================

    /// <summary>The view is on for the local player while it is switched on for
    /// them, in a level, and held by them.</summary>
    private void LocalUpdate()
    {
        bool on = toggle.toggleState
            && Toggler == SemiFunc.PhotonViewIDPlayerAvatarLocal()
            && SemiFunc.RunIsLevel()
            && (physGrabObject == null || physGrabObject.grabbedLocal);   // Only while held here

        // Not started with no charge left, unless the host here has just switched it on, spending
        // the last charge on this view.
        if (on && !localActive && ChargesLeft <= 0 && !hostActive) on = false;

        if (on == localActive)
            return;
        localActive = on;

        if (on) MonocleView.Begin(this);
        else MonocleView.End(this);
    }

    private void OnDisable()
    {
        if (display != null) display.SetActive(false);
        // End is called only after a matching Begin, so the two calls stay paired.
        if (localActive) { localActive = false; MonocleView.End(this); }
    }

    private void OnDestroy()
    {
        // The model copy is a child of no object, so destroying the item leaves
        // it behind without this.
        if (display != null) Object.Destroy(display);
        if (localActive) { localActive = false; MonocleView.End(this); }
    }
}
