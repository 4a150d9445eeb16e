/*
 * Spends a pocket compass when it is switched on, but only on the master client or in
 * singleplayer. A failed check (no level, no target) rejects it: the item toggles back off, hops
 * up and plays the reject sound. A passed check marks it used, disables its toggle, removes it
 * from the owned items, breaks it on every client, then destroys it. Breaking hides its renderers
 * and colliders and plays the shatter; only the client whose avatar switched it on starts an
 * arrow. Start swaps the built-in emblem for a mini model.
 */
using System;
using System.Reflection;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;

namespace BrilaNex
{
    /// <summary>
    /// The pocket compasses: switched on, a compass breaks and gives the player who used it
    /// a short-lived needle of its kind. A used compass is spent and removed from the owned
    /// items. Kind = 0 enemy (emblem: a mini robe), 1 extraction point.
    /// </summary>
    public class CompassItem : MonoBehaviour
    {
        /// <summary>
        /// Read by reflection and possibly null: the toggling player's id then falls back to −1 and
        /// the instance name to null.
        /// </summary>
        private static readonly FieldInfo ToggleIdField =
            AccessTools.Field(typeof(ItemToggle), "playerTogglePhotonID");

        private static readonly FieldInfo InstanceNameField =
            AccessTools.Field(typeof(ItemAttributes), "instanceName");

        /// <summary>0 = enemy, 1 = extraction.</summary>
        public int kindValue;

        /// <summary>Where the emblem mini is placed.</summary>
        public Transform emblem;

        public Vector3 centre;
        public float size;
        public Sound rejectSound;
        public Sound breakSound;

        private ItemToggle toggle;
        private PhotonView photonView;
        private PhysGrabObject physGrabObject;
        private ItemAttributes attributes;
        private PhysGrabObjectImpactDetector impact;
        /// <summary>
        /// Set on the host when used and on every client in Broken; it stops Update from acting
        /// twice.
        /// </summary>
        private bool used;
        private bool emblemDone;
        /// <summary>
        /// Update is skipped until this time after a reject.
        /// </summary>
        private float rejectedUntil;

        private CompassTargets.Kind Kind
        {
            get { return (CompassTargets.Kind)kindValue; }
        }

        private string Label
        {
            get { return Kind == CompassTargets.Kind.Enemy ? CompassItemBuilder.EnemyName : CompassItemBuilder.ExtractionName; }
        }

        private void Awake()
        {
            toggle = GetComponent<ItemToggle>();
            photonView = GetComponent<PhotonView>();
            physGrabObject = GetComponent<PhysGrabObject>();
            attributes = GetComponent<ItemAttributes>();
            impact = GetComponent<PhysGrabObjectImpactDetector>();
        }

        private void Start()
        {
            // The emblem anchor is optional, and emblemDone keeps a second Start from adding a
            // second mini.
            if (emblem == null || emblemDone)
                return;

            emblemDone = true;

            try
            {
                // A small robe (enemy) or extraction point (extraction) stands in for the
                // built-in emblem, which is hidden once the mini is there.
                var mini = Kind == CompassTargets.Kind.Enemy
                    ? RobeMini.Spawn(emblem, CompassItemBuilder.EmblemHeight, Settings.CompassRobeYaw.Value)
                    : ExtractionMini.Spawn(emblem, CompassItemBuilder.EmblemHeight)?.gameObject;

                // The built-in emblem is hidden only when a mini appeared, so a failed spawn
                // leaves it visible.
                if (mini != null)
                {
                    var builtIn = emblem.Find(CompassItemBuilder.SimpleEmblemName);

                    if (builtIn != null)
                        builtIn.gameObject.SetActive(false);
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning(Label + ": the emblem copy failed: " + e);
            }
        }

        private void Update()
        {
            if (used || toggle == null || !toggle.toggleState)
                return;

            // Only the host decides; other clients act only on the RPCs.
            if (!SemiFunc.IsMasterClientOrSingleplayer() || Time.time < rejectedUntil)
                return;

            // Photon view id of the player who switched it on, or −1.
            int id = ToggleIdField != null ? (int)ToggleIdField.GetValue(toggle) : -1;
            var who = SemiFunc.PlayerAvatarGetFromPhotonID(id);

            // In singleplayer, an unresolved id falls back to the local avatar.
            if (who == null && !SemiFunc.IsMultiplayer())
                who = PlayerAvatar.instance;

            if (who == null)
                return;

            string reject = null;

            if (!SemiFunc.RunIsLevel())
            {
                reject = "not in a level";
            }
            else
            {
                // Checked from the user's position with the same search the arrows use; the found
                // point is discarded.
                if (!CompassTargets.Find(Kind, who.transform.position, out _))
                    reject = "no " + CompassTargets.Describe(Kind) + " to point to";
            }

            if (reject != null)
            {
                Reject(reject);
                return;
            }

            // Used up: removed from the owned items for good.
            used = true;
            toggle.ToggleDisable(true);

            try
            {
                // The instance name is the key for ItemRemove; a failure is logged and the break
                // goes on.
                var name = InstanceNameField != null ? InstanceNameField.GetValue(attributes) as string : null;

                if (!string.IsNullOrEmpty(name) && StatsManager.instance != null)
                    StatsManager.instance.ItemRemove(name);
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning(Label + ": removing it from the owned items failed: " + e);
            }

            // World point from the local centre offset; every client uses it for the break sound
            // and shards.
            var point = transform.TransformPoint(centre);

            // RpcTarget.All includes the host, so Broken runs there through the RPC too.
            if (SemiFunc.IsMultiplayer())
                photonView.RPC("HMPCompassUsedRPC", RpcTarget.All, id, point);
            else
                Broken(true, point);

            if (Settings.CompassDebugLog.Value)
                Plugin.Log.LogInfo(Label + ": broken by " + SafeName(who) + ".");

            if (impact != null)
                impact.DestroyObject(false, true);

            if (physGrabObject != null)
                physGrabObject.DestroyPhysGrabObject();
        }

        private void Reject(string why)
        {
            // Half-second pause so the item is not re-checked every frame while it toggles back
            // off.
            rejectedUntil = Time.time + 0.5f;

            toggle.ToggleItem(false, -1);

            if (physGrabObject != null && physGrabObject.rb != null)
            {
                // Small upward impulse and tilt as a visible refusal.
                physGrabObject.rb.AddForce(Vector3.up * 2f, ForceMode.Impulse);
                physGrabObject.rb.AddTorque(-physGrabObject.transform.right * 0.05f, ForceMode.Impulse);
            }

            if (SemiFunc.IsMultiplayer())
                photonView.RPC("HMPCompassRejectRPC", RpcTarget.All);
            else
                Play(rejectSound, transform.position);

            if (Settings.CompassDebugLog.Value)
                Plugin.Log.LogInfo(Label + ": not used (" + why + ").");
        }

        [PunRPC]
        public void HMPCompassRejectRPC(PhotonMessageInfo info)
        {
            // Ignores any call not sent by the master client.
            if (!SemiFunc.MasterOnlyRPC(info))
                return;

            Play(rejectSound, transform.position);
        }

        [PunRPC]
        public void HMPCompassUsedRPC(int who, Vector3 at, PhotonMessageInfo info)
        {
            if (!SemiFunc.MasterOnlyRPC(info))
                return;

            // True only on the client whose avatar's photon view id matches the player who
            // switched it on.
            Broken(who == SemiFunc.PhotonViewIDPlayerAvatarLocal(), at);
        }

        private void Broken(bool mine, Vector3 at)
        {
            // Set here too, so that clients that received the RPC also stop acting on it.
            used = true;

            // The shapes and emblem vanish; what's left of them shatters.
            foreach (var r in GetComponentsInChildren<Renderer>())
                r.enabled = false;

            foreach (var c in GetComponentsInChildren<Collider>())
                c.enabled = false;

            Play(breakSound, at);

            try
            {
                CompassShatter.Spawn(at, size);
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning(Label + ": the breaking effect failed: " + e);
            }

            // Only the player who used it gets the arrow.
            if (mine)
                CompassArrows.Begin(Kind);
        }

        private void Play(Sound s, Vector3 position)
        {
            if (s == null)
                return;

            try
            {
                s.Play(position, 1f, 1f, 1f, 1f);
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning(Label + ": sound failed: " + e);
            }
        }

        private static string SafeName(PlayerAvatar p)
        {
            try
            {
                return SemiFunc.PlayerGetName(p);
            }
            catch
            {
                // Falls back to the object name, or "?" for a null player.
                return p != null ? p.name : "?";
            }
        }
    }
}
