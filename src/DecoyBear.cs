using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using Photon.Pun;
using ScopePartitioningLibrary;
using UnityEngine;

namespace BrilaNex;

/// <summary>
/// A wind-up toy bear. Once wound up and armed it calls out at intervals to
/// draw the nearest enemy, and a networked proxy player from the
/// ScopePartitioningLibrary makes enemies target it. It breaks after
/// <see cref="MaxCues"/> calls or when its health runs out.
/// </summary>
public class DecoyBear : MonoBehaviour
{
    // ── attributes ───────────────────────────────────────────────────────

    internal static readonly List<DecoyBear> All = new();

    /// <summary>
    /// Unarmed -&gt; Arming when the toggle is switched on. Arming -&gt; Armed after ArmingSeconds.
    /// Put away while arming returns it to Unarmed. Armed never returns.
    /// </summary>
    internal enum State { Unarmed, Arming, Armed }
    internal const float ArmingSeconds = 5f;
    private const float KeyTurnsPerSecond = 1.5f;
    internal const float LureRange = 40f;
    internal const float LoveGap = 5f;
    internal const int MaxHealth = 200;
    internal const int MaxCues = 10;
    private const float CheckEvery = 0.25f;

    private static readonly FieldInfo InstanceNameField =
        AccessTools.Field(typeof(ItemAttributes), "instanceName");

    // ── bear nodes ───────────────────────────────────────────────────────

    public Transform key;
    public Transform eye;
    public Sound windingSound;
    public Sound loveSound;

    // ── state (networked through the RPC below) ──────────────────────────

    internal State state;
    private float stateTime;
    private float keyAngle;
    private AudioSource windingSource;
    private float nextLoveAt;
    private float nextCheckAt;
    private float refusedLogAt = -10f;
    /// <summary>
    /// Below zero means not spent yet. It is set once, when the last call starts.
    /// </summary>
    private float expireAt = -1f;
    private int cues;
    internal int health = MaxHealth;
    private bool broken;
    private ProxyPlayer proxy;

    private ItemToggle toggle;
    private PhotonView photonView;
    private ItemEquippable equippable;
    private PhysGrabObject physGrabObject;
    private PhysGrabObjectImpactDetector impact;
    private ItemAttributes attributes;

    private void Awake()
    {
        toggle = GetComponent<ItemToggle>();
        photonView = GetComponent<PhotonView>();
        equippable = GetComponent<ItemEquippable>();
        physGrabObject = GetComponent<PhysGrabObject>();
        impact = GetComponent<PhysGrabObjectImpactDetector>();
        attributes = GetComponent<ItemAttributes>();
    }

    private void OnEnable()
    {
        // Keeps at most one entry per bear.
        if (!All.Contains(this))
            All.Add(this);
    }

    private void OnDisable() => All.Remove(this);

    private void OnDestroy()
    {
        All.Remove(this);
        // the decoy dies with the bear
        StopWinding();
        // Only the master removes the networked proxy. Other clients just stop their sound.
        if (proxy != null && proxy.Alive && SemiFunc.IsMasterClientOrSingleplayer())
            proxy.Remove();
    }

    private bool PutAway => equippable != null
        && (IsEquipped(equippable) || IsEquipping(equippable));

    // ── state machine (master only drives it; everyone animates) ─────────

    // equip state read off ItemEquippable's non-public fields
    private static readonly AccessTools.FieldRef<ItemEquippable, bool> IsEquipped =
        AccessTools.FieldRefAccess<ItemEquippable, bool>("isEquipped");
    private static readonly AccessTools.FieldRef<ItemEquippable, bool> IsEquipping =
        AccessTools.FieldRefAccess<ItemEquippable, bool>("isEquipping");

    private void Update()
    {
        stateTime += Time.deltaTime;
        AnimateKey();

        // The key animates on every client. State changes only on the master and reach the others
        // through the state RPC.
        if (!SemiFunc.IsMasterClientOrSingleplayer())
            return;

        switch (state)
        {
            case State.Unarmed:
                if (toggle != null && toggle.toggleState && !PutAway)
                    SetState(State.Arming, "wound up");
                break;
            case State.Arming:
                // put away before it finished: quiet reset, no fuss
                if (PutAway) { SetState(State.Unarmed, "put away while arming"); break; }
                if (stateTime >= ArmingSeconds)
                    SetState(State.Armed, "armed");
                break;
            case State.Armed:
                Lure();
                break;
        }
    }

    private void Lure()
    {
        if (broken)
            return;
        if (expireAt >= 0f)
        {
            // spent: one last call, then the mechanism gives out
            if (Time.time >= expireAt)
                Break($"used up after {MaxCues} calls");
            return;
        }
        // nextLoveAt spaces the calls. nextCheckAt limits the enemy search to once per 0.25 s
        // while no enemy is in range.
        if (Time.time < nextLoveAt || Time.time < nextCheckAt)
            return;
        nextCheckAt = Time.time + CheckEvery;

        var here = Centre;
        if (!CompassTargets.Find(CompassTargets.Kind.Enemy, here, out var enemy))
            return;
        // The squared distance is compared with 40² = 1600, i.e. 40 m.
        var squared = (enemy - here).sqrMagnitude;
        if (squared > LureRange * LureRange)
            return;

        // The next call waits until this one has played out, plus the gap.
        var callLength = loveSound != null && loveSound.Sounds is { Length: > 0 }
            && loveSound.Sounds[0] != null ? loveSound.Sounds[0].length : 2.3f;
        nextLoveAt = Time.time + callLength + LoveGap;

        cues++;
        // The tenth call sets expireAt to 0.3 s after its clip ends. From then on Lure only waits
        // to break.
        if (cues >= MaxCues)
            expireAt = Time.time + callLength + 0.3f; // the last call has played: then it breaks

        if (SemiFunc.IsMultiplayer())
            photonView.RPC(nameof(HMPDecoyBearLoveRPC), RpcTarget.All);
        else
            Love();

        // A failure here is logged only; the call has already counted and played.
        try
        {
            EnemyDirector.instance?.SetInvestigate(here, LureRange, false);
        }
        catch (System.Exception e)
        {
            Plugin.Log.LogWarning($"Decoy Bear: the lure call failed: {e}");
        }
        DebugLine($"\"I love you\" (call {cues}/{MaxCues}, nearest enemy {Vector3.Distance(enemy, here):0.0} m away).");
    }

    // One decoy player per bear, which enemies target like a real player.
    // Master-only, made once when armed; removed with the bear. If it can't
    // be made, the bear only lures by sound.
    private void CreateProxy()
    {
        if (proxy != null || broken)
            return;
        proxy = ProxyPlayer.CreateNetworked(new ProxySettings
        {
            Name = "Decoy Bear",
            Scopes = PlayerScope.Enemies,
            Anchor = transform,
            VisionPoint = eye,
            EyeHeight = 0.25f,
            Body = physGrabObject,
            MaxHealth = MaxHealth
        }, photonView, 0);
        if (proxy == null)
        {
            Plugin.Log.LogWarning("Decoy Bear: the enemy decoy " +
                "(proxy player) couldn't be made; it only lures by sound.");
            return;
        }
        // Pushes the current health, so damage taken before arming carries over to the proxy.
        proxy.SetHealth(health, MaxHealth);
        // Proxy hits take the same path as hurt-collider hits, so both count against one health
        // pool.
        proxy.Hurt += (_, hit) => Hurt(hit.Amount, EnemyName(hit.EnemyIndex));
        DebugLine($"enemies now see it as a player (proxy ID {proxy.ViewId}).");
    }

    // The attacker comes as an index into the spawned enemies (or -1 for
    // other sources); used for the log line only.
    private static string EnemyName(int index)
    {
        var roster = EnemyDirector.instance != null
            ? EnemyDirector.instance.enemiesSpawned : null;
        if (index >= 0 && roster != null && index < roster.Count && roster[index] != null)
            return roster[index].name.Replace("(Clone)", "").Trim();
        return index >= 0 ? $"enemy #{index}" : "an explosion or weapon";
    }

    private static void DebugLine(string line)
    {
        if (Settings.DecoyBearDebugLog != null && Settings.DecoyBearDebugLog.Value)
            Plugin.Log.LogInfo($"Decoy Bear: {line}");
    }

    internal Vector3 Centre =>
        physGrabObject != null ? physGrabObject.centerPoint : transform.position;

    internal bool Luring => state == State.Armed && !broken;

    [PunRPC]
    public void HMPDecoyBearLoveRPC(PhotonMessageInfo info)
    {
        // Ignored unless it came from the master.
        if (!SemiFunc.MasterOnlyRPC(info))
            return;
        Love();
    }

    private void Love()
    {
        if (loveSound == null)
            return;
        try
        {
            loveSound.Play(transform, 1f, 3f, 1f, 1f);
        }
        catch (System.Exception e)
        {
            Plugin.Log.LogWarning($"Decoy Bear: voice failed: {e}");
        }
    }

    // Master-only.
    internal void Hurt(int damage, string by)
    {
        // No damage after breaking, and none for zero or negative amounts. Health is clamped at 0.
        if (broken || damage <= 0)
            return;
        health = Mathf.Max(0, health - damage);
        proxy?.SetHealth(health, MaxHealth);
        DebugLine($"hit by {by} for {damage}, {health}/{MaxHealth} left.");
        if (health > 0)
            return;
        Break("out of health");
    }

    // Master-only. The end state is sent to everyone, then the object is
    // destroyed.
    private void Break(string why)
    {
        if (broken)
            return;
        // Set first, so Break runs once and Hurt and Lure do nothing during teardown.
        broken = true;
        if (proxy != null && proxy.Alive)
            proxy.Remove();
        // the broken bear is taken off the owned items
        try
        {
            // Removed only when the instance name is set and the stats manager exists. A failure
            // is logged and the break goes on.
            if (InstanceNameField != null
                && InstanceNameField.GetValue(attributes) is string instanceName
                && !string.IsNullOrEmpty(instanceName)
                && StatsManager.instance != null)
                StatsManager.instance.ItemRemove(instanceName);
        }
        catch (System.Exception e)
        {
            Plugin.Log.LogWarning($"Decoy Bear: removing it from the owned items failed: {e}");
        }

        var at = Centre;
        // The break effect is sent before the object is destroyed, so every client shows it.
        if (SemiFunc.IsMultiplayer())
            photonView.RPC(nameof(HMPDecoyBearBrokenRPC), RpcTarget.All, at);
        else
            Broken(at);
        DebugLine($"broken ({why}).");

        if (impact != null)
            impact.DestroyObject(true, true);
        if (physGrabObject != null)
            physGrabObject.DestroyPhysGrabObject();
    }

    [PunRPC]
    public void HMPDecoyBearBrokenRPC(Vector3 at, PhotonMessageInfo info)
    {
        if (!SemiFunc.MasterOnlyRPC(info))
            return;
        Broken(at);
    }

    // Hide everything, kill the sounds, spawn the fluff.
    private void Broken(Vector3 at)
    {
        // Also set on clients, so Luring turns false everywhere.
        broken = true;
        StopWinding();
        foreach (var r in GetComponentsInChildren<Renderer>())
            r.enabled = false;
        foreach (var c in GetComponentsInChildren<Collider>())
            c.enabled = false;
        try { DecoyBearFluff.Spawn(at); }
        catch (System.Exception e)
        {
            Plugin.Log.LogWarning($"Decoy Bear: the fluff effect failed: {e}");
        }
    }

    private void SetState(State next, string why)
    {
        // Back to unarmed switches the toggle off and frees it again; any
        // other state keeps the toggle disabled.
        if (toggle != null)
        {
            if (next == State.Unarmed)
            {
                toggle.ToggleItem(false, -1);
                toggle.ToggleDisable(false);
            }
            else
                toggle.ToggleDisable(true);
        }

        // RpcTarget.All includes the master, so in multiplayer the master applies its state
        // through the RPC as well.
        if (SemiFunc.IsMultiplayer())
            photonView.RPC(nameof(HMPDecoyBearStateRPC), RpcTarget.All, (int)next);
        else
            Apply(next);
        // The proxy is made on the master only, once the Armed state has been sent.
        if (next == State.Armed)
            CreateProxy();

        DebugLine($"{why} ({next}).");
    }

    [PunRPC]
    public void HMPDecoyBearStateRPC(int next, PhotonMessageInfo info)
    {
        if (!SemiFunc.MasterOnlyRPC(info))
            return;
        Apply((State)next);
    }

    // Local animation/audio only — no game state changes here.
    private void Apply(State next)
    {
        state = next;
        stateTime = 0f;

        if (next == State.Arming)
        {
            // Stops any earlier winding sound, so only one plays at a time. Armed leaves a running
            // winding sound playing.
            StopWinding();
            if (windingSound != null)
                try { windingSource = windingSound.Play(transform, 1f, 1f, 1f, 1f); }
                catch (System.Exception e)
                {
                    Plugin.Log.LogWarning($"Decoy Bear: winding sound failed: {e}");
                }
        }
        else if (next == State.Unarmed)
        {
            StopWinding();
        }
    }

    private void StopWinding()
    {
        if (windingSource != null)
            try { windingSource.Stop(); }
            catch { }
        windingSource = null;
    }

    private void AnimateKey()
    {
        if (key == null || state != State.Arming)
            return;

        // fast at first, clearly slowing as the spring tightens
        var progress = Mathf.Clamp01(1f - stateTime / ArmingSeconds);
        var speed = KeyTurnsPerSecond * Mathf.Lerp(0.25f, 1f, Mathf.Sqrt(progress));
        keyAngle = (keyAngle + 360f * speed * Time.deltaTime) % 360f;
        key.localRotation = Quaternion.AngleAxis(keyAngle, Vector3.forward);
    }

    /// <summary>
    /// Called when an armed bear is refused being put away; logs it at most
    /// once every two seconds.
    /// </summary>
    internal void Refused()
    {
        // refusedLogAt starts at -10, so the first refusal is always logged.
        if (Time.time - refusedLogAt < 2f)
            return;
        refusedLogAt = Time.time;
        DebugLine("armed, so it can't be put in an inventory.");
    }
}

// Damage from hurt colliders to the bear: the player damage where a player
// hurt collider deals it, otherwise a fixed amount per impact strength.
[HarmonyPatch(typeof(HurtCollider), "PhysObjectHurt")]
internal static class DecoyBearHurtPatch
{
    private static void Postfix(HurtCollider __instance, PhysGrabObject physGrabObject,
        HurtCollider.BreakImpact impact)
    {
        // Damage is counted on the master only, so it is counted once.
        if (physGrabObject == null || !SemiFunc.IsMasterClientOrSingleplayer())
            return;
        var bear = physGrabObject.GetComponent<DecoyBear>();
        if (bear == null)
            return;

        int damage;
        // The hurt collider's player damage is used only when it is player logic with positive
        // damage and a real impact. Otherwise the table applies: against 200 health, two Broken
        // impacts break the bear, or fourteen Grab impacts.
        if (__instance.playerLogic && __instance.playerDamage > 0
            && impact != HurtCollider.BreakImpact.None)
            damage = __instance.playerDamage;
        else
            damage = impact switch
            {
                HurtCollider.BreakImpact.Grab => 15,
                HurtCollider.BreakImpact.Slash => 40,
                HurtCollider.BreakImpact.Burst => 80,
                HurtCollider.BreakImpact.Broken => 100,
                _ => 0
            };
        if (damage <= 0)
            return;

        // the instigator's name, for the log line only
        string by = __instance.enemyHost != null ? __instance.enemyHost.name : __instance.name;
        bear.Hurt(damage, by);
    }
}
