using BepInEx.Configuration;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace VoiceGrunts
{
    /// <summary>
    /// A pack's display name: the "Pack Names" config entry for its folder when that is not empty,
    /// else the first line of name.txt in the pack folder, else the folder's own name.
    /// </summary>
    internal static class VoicePackNames
    {
        private const string NameFileName = "name.txt";
        private static ConfigFile _config;
        private static readonly Dictionary<int, string> _names = new Dictionary<int, string>();
        private static readonly Dictionary<int, ConfigEntry<string>> _overrides = new Dictionary<int, ConfigEntry<string>>();

        internal static void Initialize(ConfigFile config)
        {
            _config = config;
        }

        internal static void LoadFromPackFolder(int packId, string packFolder)
        {
            string folderName = Path.GetFileName(packFolder);
            string nameFile = Path.Combine(packFolder, NameFileName);
            string name = File.Exists(nameFile) ? File.ReadLines(nameFile).FirstOrDefault()?.Trim() : null;
            _names[packId] = string.IsNullOrEmpty(name) ? folderName : name;
            _overrides[packId] = _config.Bind("Pack Names", folderName, "",
                new ConfigDescription($"Display name for {folderName}; empty uses its {NameFileName} or folder name."));
        }

        internal static string GetDisplayName(int packId)
        {
            if (_overrides.TryGetValue(packId, out var entry) && !string.IsNullOrWhiteSpace(entry.Value))
                return entry.Value.Trim();
            return _names.TryGetValue(packId, out string name) ? name : Plugin.VoicePackPrefix + packId;
        }
    }
}
