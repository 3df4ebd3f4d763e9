using FMOD;
using System.Collections.Generic;

namespace VoiceGrunts
{
    /// <summary>Plays taunts, at most one per player: a player's new taunt stops the previous one.</summary>
    internal static class TauntAudio
    {
        private static readonly Dictionary<ulong, Channel> _channels = new Dictionary<ulong, Channel>();

        internal static void Play(PlayerAudio playerAudio, ulong guid, Plugin.SoundVariant variant)
        {
            if (_channels.TryGetValue(guid, out Channel previous))
                previous.stop();
            _channels[guid] = GruntAudio.Play(playerAudio, variant);
        }

        internal static void ClearAll()
        {
            foreach (Channel channel in _channels.Values)
                channel.stop();
            _channels.Clear();
        }
    }
}
