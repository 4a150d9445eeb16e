// Stand-in for Photon PUN: players, photon views and RPCs. There is no network: this client is the
// master, and an RPC meant for every client (or the master) is delivered to this client's own copy of
// the object, with the sender named, as Photon delivers it; the line it prints stands for the send.
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace Photon.Realtime
{
    public class Player
    {
        public int ActorNumber;
        public string NickName;
        public bool IsMasterClient => Pun.PhotonNetwork.MasterClient == this;
        public bool IsLocal => Pun.PhotonNetwork.LocalPlayer == this;
    }
}

namespace Photon.Pun
{
    using Photon.Realtime;

    public enum RpcTarget { All, Others, MasterClient, OthersBuffered }

    [AttributeUsage(AttributeTargets.Method)]
    public sealed class PunRPC : Attribute { }

    public struct PhotonMessageInfo
    {
        public readonly Player Sender;

        public PhotonMessageInfo(Player player, int timestamp, PhotonView view)
        {
            Sender = player;
        }
    }

    public static class PhotonNetwork
    {
        public static Player LocalPlayer { get; } = new Player { ActorNumber = 1, NickName = "Player" };
        public static Player MasterClient => LocalPlayer;
        public static bool IsMasterClient => LocalPlayer.IsMasterClient;
        public static readonly List<Player> PlayerList = new List<Player> { LocalPlayer };
    }

    public class PhotonView : MonoBehaviour
    {
        private static int lastViewId = 1000;
        public int ViewID;

        private void Awake()
        {
            if (ViewID == 0) ViewID = ++lastViewId;
        }

        public void RPC(string methodName, RpcTarget target, params object[] parameters)
        {
            Console.WriteLine($"[Photon] {methodName} sent to {target} from view {ViewID}.");
            // This client is the master, so only the Others targets leave it out.
            if (target == RpcTarget.Others || target == RpcTarget.OthersBuffered) return;
            var info = new PhotonMessageInfo(PhotonNetwork.LocalPlayer, 0, this);
            foreach (MonoBehaviour m in GetComponents<MonoBehaviour>())
            {
                foreach (MethodInfo method in m.GetType().GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                {
                    if (method.Name != methodName || method.GetCustomAttribute<PunRPC>() == null) continue;
                    ParameterInfo[] ps = method.GetParameters();
                    object[] args = parameters;
                    if (ps.Length == parameters.Length + 1 && ps[ps.Length - 1].ParameterType == typeof(PhotonMessageInfo))
                    {
                        args = new object[ps.Length];
                        parameters.CopyTo(args, 0);
                        args[ps.Length - 1] = info;
                    }
                    else if (ps.Length != parameters.Length) continue;
                    try { method.Invoke(m, args); }
                    catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); }
                }
            }
        }
    }
}
