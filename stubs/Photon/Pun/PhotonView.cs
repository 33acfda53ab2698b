// Stand-in for Photon.Pun.PhotonView, PunRPC and RpcTarget (Photon PUN 2): the network identity of a
// GameObject. There are no other clients, so an RPC runs only where it would run on this client
// (the [PunRPC] method of that name on the object's behaviours), at once.
using System;
using System.Reflection;
using Photon.Realtime;
using UnityEngine;

namespace Photon.Pun
{
    [AttributeUsage(AttributeTargets.Method)]
    public class PunRPC : Attribute { }

    public enum RpcTarget
    {
        All,
        Others,
        MasterClient,
        AllBuffered,
        OthersBuffered,
        AllViaServer,
        AllBufferedViaServer,
    }

    public class PhotonView : MonoBehaviour
    {
        public int ViewID { get; set; }
        /// <summary>Actor number of the owner; 0 = a room object (the master client's).</summary>
        public int OwnerActorNr { get; set; }

        public Player Owner => PhotonNetwork.CurrentRoom == null ? null : PhotonNetwork.CurrentRoom.GetPlayer(OwnerActorNr);

        public static PhotonView Get(Component component)
        {
            return component == null ? null : component.GetComponentInParent<PhotonView>();
        }

        public void TransferOwnership(Player newOwner)
        {
            TransferOwnership(newOwner == null ? 0 : newOwner.ActorNumber);
        }

        public void TransferOwnership(int newOwnerId)
        {
            OwnerActorNr = newOwnerId;
        }

        public void RPC(string methodName, RpcTarget target, params object[] parameters)
        {
            switch (target)
            {
                case RpcTarget.Others:
                case RpcTarget.OthersBuffered:
                    return;
                case RpcTarget.MasterClient:
                    if (!PhotonNetwork.IsMasterClient) return;
                    break;
            }
            InvokeLocally(methodName, parameters);
        }

        public void RPC(string methodName, Player targetPlayer, params object[] parameters)
        {
            if (targetPlayer != null && targetPlayer.IsLocal) InvokeLocally(methodName, parameters);
        }

        // Every behaviour on the object that has a matching [PunRPC] method gets the call.
        private void InvokeLocally(string methodName, object[] parameters)
        {
            parameters = parameters ?? new object[0];
            const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
            bool found = false;
            foreach (MonoBehaviour behaviour in GetComponents<MonoBehaviour>())
            {
                if (behaviour == null) continue;
                MethodInfo match = null;
                for (Type t = behaviour.GetType(); match == null && t != null && t != typeof(MonoBehaviour); t = t.BaseType)
                {
                    foreach (MethodInfo method in t.GetMethods(flags))
                    {
                        if (method.Name == methodName && method.IsDefined(typeof(PunRPC), true)
                            && method.GetParameters().Length == parameters.Length)
                        {
                            match = method;
                            break;
                        }
                    }
                }
                if (match == null) continue;
                found = true;
                match.Invoke(behaviour, parameters);
            }
            if (!found)
                Debug.LogError("PhotonView with ID " + ViewID + " has no RPC method \"" + methodName + "\" taking " + parameters.Length + " parameter(s).");
        }
    }
}
