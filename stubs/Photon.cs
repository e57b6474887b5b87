// Stand-in for Photon PUN: the room state, players, and RPCs that run the [PunRPC] method on the same view as the target player.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Photon.Realtime;
using UnityEngine;

namespace Photon.Realtime
{
    public class Player
    {
        public Player(int actorNumber, string nickName)
        {
            ActorNumber = actorNumber;
            NickName = nickName;
        }

        public int ActorNumber { get; }
        public string NickName { get; set; }
        public bool IsLocal => Pun.PhotonNetwork.LocalPlayer == this;
    }
}

namespace Photon.Pun
{
    public enum RpcTarget { MasterClient }

    [AttributeUsage(AttributeTargets.Method)]
    public class PunRPC : Attribute
    {
    }

    public struct PhotonMessageInfo
    {
        public PhotonMessageInfo(Player sender) => Sender = sender;
        public Player Sender { get; }
    }

    public static class PhotonNetwork
    {
        /// <summary>The players in the room; out of a room only the local player.</summary>
        public static List<Player> PlayerList { get; } = new() { new Player(1, "Host") };

        public static bool InRoom { get; set; }
        public static Player LocalPlayer { get; set; } = PlayerList[0];
        public static Player MasterClient { get; set; } = PlayerList[0];
        public static bool IsMasterClient => LocalPlayer == MasterClient;
    }

    public class PhotonView : MonoBehaviour
    {
        /// <summary>Every RPC sent, with the player it went to and the one who sent it.</summary>
        public static readonly List<(string method, Player target, Player sender)> Sent = new();

        public int ViewID { get; set; }

        public void RPC(string methodName, RpcTarget target, params object[] parameters) =>
            RPC(methodName, PhotonNetwork.MasterClient, parameters);

        /// <summary>Runs the method on this view as the target player, with the caller as the sender.</summary>
        public void RPC(string methodName, Player targetPlayer, params object[] parameters)
        {
            var sender = PhotonNetwork.LocalPlayer;
            Sent.Add((methodName, targetPlayer, sender));
            foreach (var behaviour in gameObject.GetComponents<MonoBehaviour>())
            {
                var method = behaviour.GetType().GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                    .FirstOrDefault(m => m.Name == methodName && m.IsDefined(typeof(PunRPC)));
                if (method == null) continue;
                var args = parameters.ToList();
                var declared = method.GetParameters();
                if (declared.Length == args.Count + 1 && declared[^1].ParameterType == typeof(PhotonMessageInfo))
                    args.Add(new PhotonMessageInfo(sender));
                PhotonNetwork.LocalPlayer = targetPlayer;
                try
                {
                    method.Invoke(behaviour, args.ToArray());
                }
                finally
                {
                    PhotonNetwork.LocalPlayer = sender;
                }
                return;
            }
            throw new MissingMethodException(GetType().Name, methodName);
        }
    }

    public class MonoBehaviourPun : MonoBehaviour
    {
        public PhotonView photonView => GetComponent<PhotonView>();
    }
}
