using System.Linq;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;

namespace SlenderMan;

/// <summary>
/// The plug-in's RPCs, on the level generator's view, which every machine has in a level:
/// the host tells clients of each page taken, and a client asks the host to take it when its
/// sanity runs out.
/// </summary>
internal class SlenderNet : MonoBehaviour
{
    private static SlenderNet instance;
    private PhotonView view;

    /// <summary>Adds the component once, when the level generator wakes.</summary>
    [HarmonyPatch(typeof(LevelGenerator), nameof(LevelGenerator.Awake))]
    internal static class Attach
    {
        [HarmonyPostfix]
        private static void Postfix(LevelGenerator __instance)
        {
            if (!__instance.GetComponent<SlenderNet>()) __instance.gameObject.AddComponent<SlenderNet>();
        }
    }

    private void Awake()
    {
        instance = this;
        view = GetComponent<PhotonView>();
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    private static bool Ready(string what)
    {
        if (instance && instance.view) return true;
        Plugin.Log.LogWarning($"[Slender] can't send {what}: no network object in this level.");
        return false;
    }

    // ------------------------------------------------------------------ pages

    /// <summary>Host: a page was taken; clients set the same count.</summary>
    internal static void SendTaken(int index, int count, int reward, int actor)
    {
        if (!Ready("a page take")) return;
        instance.view.RPC(nameof(TakenRPC), RpcTarget.Others, index, count, reward, actor);
    }

    [PunRPC]
    private void TakenRPC(int index, int count, int reward, int actor, PhotonMessageInfo info = default)
    {
        // Only the master client's count is trusted.
        if (SemiFunc.IsMasterClientOrSingleplayer() || info.Sender == null || !info.Sender.IsMasterClient) return;
        Plugin.Log.LogDebug($"[Slender] host says page {index + 1} taken ({count}/{Plugin.PageCount}).");
        Pages.ApplyTaken(index, count, reward, collectedByMe: actor == PhotonNetwork.LocalPlayer.ActorNumber);
    }

    // ----------------------------------------------------------------- sanity

    /// <summary>Client: this player's sanity ran out; the host takes them.</summary>
    internal static void RequestSanityKill()
    {
        if (!Ready("a sanity kill")) return;
        instance.view.RPC(nameof(SanityKillRPC), RpcTarget.MasterClient);
    }

    [PunRPC]
    private void SanityKillRPC(PhotonMessageInfo info = default)
    {
        if (!SemiFunc.IsMasterClientOrSingleplayer() || !GameDirector.instance) return;
        // Only the sender's own avatar can be taken this way.
        PlayerAvatar avatar = GameDirector.instance.PlayerList
            .FirstOrDefault(p => p && p.photonView && info.Sender != null && p.photonView.Owner == info.Sender);
        Plugin.Log.LogDebug($"[Slender] {(info.Sender != null ? info.Sender.NickName : "someone")} asks to be taken: sanity ran out.");
        Patches.HostSanityKill(avatar);
    }
}
