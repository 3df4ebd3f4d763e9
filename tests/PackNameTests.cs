/*
 * Pack display names are checked here, along with the F8 key that cycles the local pack and saves
 * the choice to the config file.
 */
using BepInEx.Configuration;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace VoiceGrunts.Tests
{
    public class PackNameTests
    {
        [Fact]
        public void ANameComesFromTheConfigElseTheNameFileElseTheFolder()
        {
            // Pack 3 has the shipped name Tiny, shown later on screen, but this config entry must
            // win over it.
            string folder = Example.PluginFolder("[Pack Names]\nVoicePack3 = Custom\n");
            VoicePackNames.Initialize(new ConfigFile(Path.Combine(folder, Plugin.ModGuid + ".cfg")));
            foreach (int pack in new[] { 1, 2, 3 })
                VoicePackNames.LoadFromPackFolder(pack, Path.Combine(folder, "Sounds", "VoicePack" + pack));

            // Pack 1's name is Gruff, which is not its folder name. Pack 2 has no name set, so its
            // folder name is shown.
            Assert.Equal(new[] { "Gruff", "VoicePack2", "Custom" }, new[] { 1, 2, 3 }.Select(VoicePackNames.GetDisplayName));
        }

        [Fact]
        public void TheKeyCyclesThroughTheInstalledPacksAndTheChoiceIsKept()
        {
            string folder = Example.PluginFolder();
            // Four presses starting from pack 1 give 2, 3, 1, 2. The cycle wraps after 3, the
            // highest installed pack.
            var (_, log) = Example.Run(folder, "", "host", 1, "key", "F8", "key", "F8", "key", "F8", "key", "F8");

            Assert.Equal("2312", string.Concat(Regex.Matches(log, @"Local voice pack set to (\d)").Select(match => match.Groups[1].Value)));
            Assert.Equal(new[] { "VoicePack2", "VoicePack3", "VoicePack1", "VoicePack2" }, Example.Plays(log).Select(play => play.Split('/')[1]));
            Assert.All(Example.Plays(log), play => Assert.EndsWith(" 2D", play));
            Assert.Contains("[Screen] Voice pack 3: Tiny", log);
            // The last choice is written to the config file, so the second run in the same folder
            // starts on pack 2.
            Assert.Contains("SelectedPack = 2", File.ReadAllText(Path.Combine(folder, Plugin.ModGuid + ".cfg")));

            (_, log) = Example.Run(folder, "", "host", 1, "jump");
            Assert.Contains("[Screen] Voice pack 2: VoicePack2", log);
            Assert.StartsWith("Sounds/VoicePack2/JumpGrunt/", Assert.Single(Example.Plays(log)));
        }
    }
}
