// Stand-in for Photon PUN in one process. The host sets the state: offline (single player, the
// default), or in a room as the master client or as a client. An RPC reaches this machine when
// its target includes it; Others reaches nobody here.
using System;
using System.Linq;
using System.Reflection;
using Photon.Realtime;

namespace Photon.Realtime
{
    public class Player
    {
        public int ActorNumber;
        public string NickName;
        public bool IsLocal => this == Pun.PhotonNetwork.LocalPlayer;
        public bool IsMasterClient => this == Pun.PhotonNetwork.MasterClient;
    }
}

namespace Photon.Pun
{
    public enum RpcTarget { All, Others, MasterClient, AllBuffered, OthersBuffered }

    [AttributeUsage(AttributeTargets.Method)]
    public class PunRPC : Attribute { }

    public struct PhotonMessageInfo
    {
        public Player Sender;
    }

    public static class PhotonNetwork
    {
        /// <summary>Host side: in a room or offline, who this machine is and who is the master.</summary>
        public static bool InRoom;
        public static Player LocalPlayer = new() { ActorNumber = 1, NickName = "Player" };
        public static Player MasterClient = LocalPlayer;
        public static bool IsMasterClient => !InRoom || LocalPlayer == MasterClient;
    }

    public class PhotonView : UnityEngine.MonoBehaviour
    {
        public int ViewID;
        public Player Owner;
        public object[] InstantiationData;

        public void RPC(string methodName, RpcTarget target, params object[] parameters)
        {
            bool here = target is RpcTarget.All or RpcTarget.AllBuffered || target == RpcTarget.MasterClient && PhotonNetwork.IsMasterClient;
            if (!here) return;
            foreach (UnityEngine.MonoBehaviour c in GetComponents<UnityEngine.MonoBehaviour>())
            {
                MethodInfo m = c.GetType().GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (m == null || m.GetCustomAttribute<PunRPC>() == null) continue;
                ParameterInfo[] ps = m.GetParameters();
                object[] args = ps.Length > parameters.Length && ps[^1].ParameterType == typeof(PhotonMessageInfo)
                    ? parameters.Append(new PhotonMessageInfo { Sender = PhotonNetwork.LocalPlayer }).ToArray() : parameters;
                m.Invoke(c, args);
                return;
            }
        }
    }
}
