using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using Photon.Pun;

namespace SunMirror;

/// <summary>
/// Приёмник RPC ослепления на персонаже: передаёт эффект в плагин.
/// </summary>
internal sealed class SunMirrorNet : MonoBehaviour
{
    /// <summary>
    /// Callers send the RPC by this name, so it must match the method name exactly.
    /// </summary>
    internal const string RpcName = "RPCA_SunMirrorBlind";

    // [PunRPC] lets Photon find and dispatch this method on the component.
    [PunRPC]
    public void RPCA_SunMirrorBlind(float seconds, int shooterViewID)
    {
        // The RPC can arrive before the plugin is set up or after it is torn down.
        if (Plugin.Instance == null) return;
        var target = GetComponent<Character>();
        // The effect is applied only when this component sits on the same object as a Character.
        if (target == null) return;
        Plugin.Instance.ApplyNetworkBlind(target, seconds, shooterViewID);
    }
}
