using FMOD;
using FMODUnity;

namespace VoiceGrunts
{
    /// <summary>
    /// Plays a chosen clip for a player: the local player hears the 2D sound, any other player's
    /// 3D sound plays at that player's position, raised to head height.
    /// </summary>
    internal static class GruntAudio
    {
        internal static void PlayMovementGrunt(PlayerAudio playerAudio, Plugin.SoundVariant? variant)
        {
            if (variant == null)
                return;

            Play(playerAudio, variant);
        }

        internal static Channel Play(PlayerAudio playerAudio, Plugin.SoundVariant variant)
        {
            if (Plugin.IsLocalPlayer(playerAudio))
                return Play2D(variant);

            RuntimeManager.CoreSystem.playSound(variant.Sound3D, default, true, out Channel channel);
            var position = playerAudio.transform.position;
            var at = new VECTOR { x = position.x, y = position.y + Plugin.AudioHeightOffset, z = position.z };
            var velocity = new VECTOR();
            channel.set3DAttributes(ref at, ref velocity);
            channel.setPaused(false);
            return channel;
        }

        internal static Channel Play2D(Plugin.SoundVariant variant)
        {
            RuntimeManager.CoreSystem.playSound(variant.Sound2D, default, false, out Channel channel);
            return channel;
        }
    }
}
