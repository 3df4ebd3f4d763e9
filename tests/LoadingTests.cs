/*
 * Loading a plugin folder fills the clip pools, and these tests check it. Bad files and
 * out-of-range pack folders are skipped with a log line. A missing Sounds folder still lets the
 * game run. The configured pack is clamped into the installed range.
 */
using System.IO;
using System.Text;
using Xunit;

namespace VoiceGrunts.Tests
{
    public class LoadingTests
    {
        [Fact]
        public void LoadingAPluginFolderFillsThePools()
        {
            string folder = Example.PluginFolder();
            // A .wav holding text must fail to load without emptying the rest of the JumpGrunt
            // pool.
            Example.Write(folder, "Sounds/VoicePack1/JumpGrunt/notes.wav", Encoding.ASCII.GetBytes("not audio"));
            // Pack folders are numbered 1 to 9, so VoicePack12 is rejected even though it is
            // empty.
            Directory.CreateDirectory(Path.Combine(folder, "Sounds/VoicePack12/JumpGrunt"));

            var (_, log) = Example.Run(folder, "", "host", 1, "jump");

            Assert.Contains("FMOD createSound (2D) failed for VoicePack1/JumpGrunt/notes.wav: ERR_FORMAT", log);
            Assert.Contains("Loaded VoicePack1/JumpGrunt (2 clip(s))", log);
            Assert.Contains("Ignoring VoicePack12: pack id must be 1–9.", log);
            Assert.Contains("Voice packs installed: 1–3", log);
            Assert.Matches(@"^Sounds/VoicePack1/JumpGrunt/jump\d\.wav 2D$", Assert.Single(Example.Plays(log)));

            // A folder with no Sounds at all: the game still logs the jump, but nothing plays.
            string empty = Directory.CreateTempSubdirectory("voicegrunts-").FullName;
            (_, log) = Example.Run(empty, "", "host", 1, "jump", "swing", "1");
            Assert.Contains("Sounds folder missing", log);
            Assert.Contains("[Game] player 1: jump", log);
            Assert.Empty(Example.Plays(log));
        }

        [Theory]
        [InlineData(0, "VoicePack1")]
        [InlineData(12, "VoicePack9")]
        public void SelectedPackInTheConfigFileIsClamped(int selected, string played)
        {
            string folder = Example.PluginFolder($"[Voice]\nSelectedPack = {selected}\n");
            // Renaming VoicePack3 to VoicePack9 lets 12 clamp down to 9, while 0 clamps up to 1.
            Directory.Move(Path.Combine(folder, "Sounds/VoicePack3"), Path.Combine(folder, "Sounds/VoicePack9"));

            var (_, log) = Example.Run(folder, "", "host", 1, "jump");

            Assert.StartsWith($"Sounds/{played}/JumpGrunt/", Assert.Single(Example.Plays(log)));
        }
    }
}
