using HarmonyLib;
using System.Collections.Generic;

namespace VoiceGrunts
{
    /// <summary>
    /// Plays a dive grunt on every client. The clip comes from the player's guid and how many
    /// dives that player has made, so every client picks the same one without network data.
    /// </summary>
    [HarmonyPatch(typeof(PlayerAudio), "PlayDiveInternal")]
    internal static class DiveGruntPatch
    {
        private static readonly Dictionary<ulong, int> _diveCounts = new Dictionary<ulong, int>();

        private static void Postfix(PlayerAudio __instance)
        {
            if (!Plugin.PoolsReady || __instance == null)
                return;

            ulong guid = Plugin.GetPlayerGuid(__instance);
            _diveCounts.TryGetValue(guid, out int count);
            _diveCounts[guid] = ++count;
            int packId = Plugin.GetVoicePackId(__instance);
            int clipIndex = Plugin.PickDeterministicClipIndex(guid, 0UL, default, count, Plugin.GetDiveGruntPoolSize(packId));
            GruntAudio.PlayMovementGrunt(__instance, Plugin.PickDiveGrunt(packId, clipIndex));
        }

        internal static void ClearSequences() => _diveCounts.Clear();
    }
}
