using BepInEx.Configuration;
using UnityEngine;

namespace VoiceGrunts
{
    /// <summary>
    /// The in-game way to switch the local pack: the configured key moves to the next installed
    /// pack, wrapping back to 1, and a label shows the selected pack's display name.
    /// </summary>
    internal class VoicePackOverlay : MonoBehaviour
    {
        private static ConfigEntry<KeyCode> _cycleKey;

        internal static void Initialize(ConfigFile config)
        {
            _cycleKey = config.Bind("Overlay", "CycleKey", KeyCode.F8,
                new ConfigDescription("Key that switches your voice pack to the next installed pack."));
            new GameObject(nameof(VoicePackOverlay)).AddComponent<VoicePackOverlay>();
        }

        private void Update()
        {
            if (Input.GetKeyDown(_cycleKey.Value) && Plugin.HighestPackId > 0)
                Plugin.SetSelectedVoicePack(Plugin.SelectedVoicePack % Plugin.HighestPackId + 1);
        }

        private void OnGUI()
        {
            int packId = Plugin.SelectedVoicePack;
            GUI.Label(new Rect(10, 10, 320, 24), $"Voice pack {packId}: {Plugin.GetPackDisplayName(packId)}");
        }
    }
}
