namespace VoiceGrunts
{
    /// <summary>When the selected pack changes, the local player hears one clip of the new pack in 2D.</summary>
    internal static class AnnouncerAudio
    {
        internal static void Initialize()
        {
            Plugin._selectedVoicePack.SettingChanged += (_, __) => Announce(Plugin.SelectedVoicePack);
        }

        private static void Announce(int packId)
        {
            if (!Plugin.PoolsReady)
                return;

            Plugin.SoundVariant? clip = Plugin.PickSwingGrunt(packId, 1f);
            if (clip != null)
                GruntAudio.Play2D(clip);
        }
    }
}
