using HarmonyLib;
using System.Collections.Generic;

namespace VoiceGrunts
{
    /// <summary>
    /// Turns the start of a player's emote into a taunt from that player's pack. The game's emote
    /// method runs again for an emote that goes on and with Emote.None when it ends, so the
    /// emote each player is doing is kept to tell a start from the rest.
    /// </summary>
    [HarmonyPatch(typeof(PlayerAudio), "PlayEmoteInternal")]
    internal static class TauntGruntService
    {
        private static readonly Dictionary<ulong, Emote> _emotes = new Dictionary<ulong, Emote>();

        private static void Postfix(PlayerAudio __instance, Emote emote)
        {
            if (!Plugin.PoolsReady || __instance == null)
                return;

            PlayerInfo playerInfo = Plugin.GetPlayerInfo(__instance);
            ulong guid = Plugin.GetPlayerGuidFromPlayerInfo(playerInfo);
            bool started = emote != Emote.None && (!_emotes.TryGetValue(guid, out Emote current) || current != emote);
            _emotes[guid] = emote;
            if (!started)
                return;

            int emoteId = (int)emote;
            int packId = Plugin.GetVoicePackIdForPlayerInfo(playerInfo);
            int clipIndex = Plugin.PickRandomTauntClipIndex(guid, emoteId, Plugin.GetTauntPoolSize(packId, emoteId));
            Plugin.SoundVariant? taunt = Plugin.PickTaunt(packId, emoteId, clipIndex);
            if (taunt != null)
                TauntAudio.Play(__instance, guid, taunt);
        }

        internal static void Clear() => _emotes.Clear();
    }
}
