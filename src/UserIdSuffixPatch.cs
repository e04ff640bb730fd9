using HarmonyLib;
using Photon.Realtime;

namespace SunMirror;

/// <summary>
/// Дописывает приписку к идентификатору Photon, когда клиент его ставит: два клиента на одной
/// машине под одним аккаунтом Steam входят в одну комнату как разные игроки.
/// </summary>
[HarmonyPatch(typeof(AuthenticationValues), nameof(AuthenticationValues.UserId), MethodType.Setter)]
internal static class UserIdSuffixPatch
{
    internal static string Suffix = "";
    internal static bool Applied;

    // An id that already ends in the suffix is left alone, so it is never added twice.
    private static void Prefix(ref string value)
    {
        if (string.IsNullOrEmpty(Suffix) || value == null || value.EndsWith(Suffix)) return;
        value += Suffix;
        Applied = true;
    }
}
