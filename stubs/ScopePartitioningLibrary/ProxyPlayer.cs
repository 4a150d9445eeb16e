// Stand-in for ScopePartitioningLibrary's proxy players: a stand-in player that enemies can target
// and hurt. It keeps its health, raises Hurt with the amount and the attacking enemy's index, and is
// gone after Remove.
using System;
using System.Collections.Generic;
using Photon.Pun;
using UnityEngine;

namespace ScopePartitioningLibrary
{
    [Flags]
    public enum PlayerScope { None = 0, Enemies = 1 }

    public class ProxySettings
    {
        public string Name;
        public PlayerScope Scopes;
        public Transform Anchor;
        public Transform VisionPoint;
        public float EyeHeight;
        public PhysGrabObject Body;
        public int MaxHealth;
    }

    public sealed class ProxyHit
    {
        public int Amount;
        public int EnemyIndex;
    }

    public class ProxyPlayer
    {
        private static int lastViewId = 5000;
        /// <summary>The proxies in play, which enemies may pick as targets.</summary>
        public static readonly List<ProxyPlayer> Active = new List<ProxyPlayer>();

        public ProxySettings Settings { get; private set; }
        public int ViewId { get; private set; }
        public int Health { get; private set; }
        public bool Alive { get; private set; }
        public event EventHandler<ProxyHit> Hurt;

        /// <summary>A proxy tied to an object's photon view; null without a view or an anchor.</summary>
        public static ProxyPlayer CreateNetworked(ProxySettings settings, PhotonView view, int group)
        {
            if (settings == null || view == null || settings.Anchor == null) return null;
            var proxy = new ProxyPlayer { Settings = settings, ViewId = ++lastViewId, Alive = true };
            proxy.SetHealth(settings.MaxHealth, settings.MaxHealth);
            Active.Add(proxy);
            return proxy;
        }

        /// <summary>Where enemies see it: its vision point, or its anchor raised by the eye height.</summary>
        public Vector3 Position => Settings.VisionPoint != null ? Settings.VisionPoint.position
            : Settings.Anchor.position + Vector3.up * Settings.EyeHeight;

        public bool TargetableBy(PlayerScope scope) => Alive && Settings.Anchor != null && (Settings.Scopes & scope) != 0;

        public void SetHealth(int health, int max)
        {
            Health = Mathf.Clamp(health, 0, max);
        }

        /// <summary>An enemy's attack landing on the proxy.</summary>
        public void TakeDamage(int amount, int enemyIndex)
        {
            if (!Alive || amount <= 0) return;
            Health = Mathf.Max(0, Health - amount);
            Hurt?.Invoke(this, new ProxyHit { Amount = amount, EnemyIndex = enemyIndex });
        }

        public void Remove()
        {
            Alive = false;
            Active.Remove(this);
        }
    }
}
