using HarmonyLib;

namespace VoiceGrunts
{
    /// <summary>Starts the overcharge grunt when the game plays a player's overcharge sound.</summary>
    [HarmonyPatch(typeof(PlayerAudio), "PlayOverchargeInternal")]
    internal static class OverchargeGruntPatch
    {
        private static void Postfix(PlayerAudio __instance) => Plugin.PlayEventGrunt(__instance, GruntEventKind.Overcharge);
    }
}
