/*
 * Each test runs the Example process in one or two roles and checks the logged plays. Dive clips
 * are picked from the diver's id and dive count, so the client and the host that receives its
 * lines play the same clips. Stopping restarts that count. Emote starts play taunts, and a later
 * start or a stop ends them. Taunt pools load from emote folders and from loose files named by an
 * emote id or name.
 */
using System.IO;
using System.Linq;
using Xunit;

namespace VoiceGrunts.Tests
{
    public class DiveAndTauntTests
    {
        /// <summary>
        /// Adds one to the picked index to get the number in the file name, so index 0 gives
        /// dive1.wav.
        /// </summary>
        private static string DiveClip(ulong guid, int dive) =>
            $"Sounds/VoicePack1/DiveGrunt/dive{Plugin.PickDeterministicClipIndex(guid, 0UL, default, dive, 3) + 1}.wav";

        [Fact]
        public void DivesPlayTheClipOfEachDiveCountOnEveryInstance()
        {
            // The client's standard output holds the network lines it sent, and it is passed to
            // the host as that process's standard input.
            var (fromClient, clientLog) = Example.Run(Example.PluginFolder(), "", "client", 1, "dive", "dive", "dive");
            var (_, hostLog) = Example.Run(Example.PluginFolder(), fromClient, "host", 2);

            // Guid 1 is the diver's id, not the host's, so the expected list fits both logs. Dive
            // counts 1, 2 and 3 each give their own pick.
            string[] expected = Enumerable.Range(1, 3).Select(dive => DiveClip(1, dive)).ToArray();
            Assert.Equal(expected.Select(clip => clip + " 2D"), Example.Plays(clientLog));
            // The host hears the same three clips positioned in 3D.
            Assert.Equal(expected.Select(clip => clip + " 3D"), Example.Plays(hostLog));
        }

        [Fact]
        public void StoppingTheClientRestartsTheDiveCount()
        {
            // After "stop", the third dive expects the first dive's clip again, as if the count
            // had never run.
            var (_, log) = Example.Run(Example.PluginFolder(), "", "host", 4, "dive", "dive", "stop", "dive");

            Assert.Equal(new[] { DiveClip(4, 1), DiveClip(4, 2), DiveClip(4, 1) }.Select(clip => clip + " 2D"), Example.Plays(log));
        }

        [Fact]
        public void AnEmoteStartPlaysATauntThatTheNextOneOrAStopEnds()
        {
            // These lines arrive as if from player 5. The local player 1 also starts two Wave
            // taunts.
            string input = "PlayEmoteInternal 5 Wave\nPlayEmoteInternal 5 Wave\nPlayEmoteInternal 5 Chicken\nPlayEmoteInternal 5 GolfClap\nstop\n";
            var (_, log) = Example.Run(Example.PluginFolder(), input, "client", 1, "taunt", "wave", "taunt", "wave");

            string[] plays = Example.Plays(log);
            Assert.Equal(4, plays.Length);
            // The first two plays are the local player's Wave taunts, heard in 2D.
            Assert.All(plays.Take(2), play => Assert.Matches(@"^Sounds/VoicePack1/Taunts/Wave/wave\d\.wav 2D$", play));
            Assert.Matches(@"^Sounds/VoicePack1/Taunts/Wave/wave\d\.wav 3D$", plays[2]);
            // GolfClap is a single loose file, so its path is exact rather than a numbered
            // pattern.
            Assert.Equal("Sounds/VoicePack1/Taunts/GolfClap.wav 3D", plays[3]);
            // One stop for each player's second taunt, then both taunts still playing at the stop.
            Assert.Equal(4, log.Split("[FMOD] stopped").Length - 1);
            // Splitting on a text and subtracting one counts its occurrences: "a X b X".Split("X")
            // has three parts, which means two stops.
            Assert.Equal(2, log.Substring(log.IndexOf("[Game] client stopped")).Split("[FMOD] stopped").Length - 1);
        }

        [Fact]
        public void TauntsLoadFromEmoteFoldersAndLooseFiles()
        {
            string folder = Example.PluginFolder();
            // The new taunt files copy a shipped jump clip, so they hold real audio and load.
            byte[] clip = File.ReadAllBytes(Path.Combine(folder, "Sounds/VoicePack1/JumpGrunt/jump1.wav"));
            Example.Write(folder, "Sounds/VoicePack1/Taunts/7.wav", clip);
            Example.Write(folder, "Sounds/VoicePack1/Taunts/Clap/a.wav", clip);
            Example.Write(folder, "Sounds/VoicePack1/Taunts/Moonwalk/a.wav", clip);
            Example.Write(folder, "Sounds/VoicePack1/Taunts/Moonwalk.wav", clip);

            var (_, log) = Example.Run(folder, "", "host", 1);

            Assert.Contains("Loaded VoicePack1/Taunts/GolfClap (2 clip(s))", log);
            Assert.Contains("Loaded VoicePack1/Taunts/Wave (3 clip(s))", log);
            // The Moonwalk folder and the loose Moonwalk.wav are both rejected, each with its own
            // message.
            Assert.Contains("Ignoring VoicePack1/Taunts/Moonwalk: unknown emote id/name.", log);
            Assert.Contains("Ignoring VoicePack1/Taunts/Moonwalk.wav: filename must be emote id (1–10) or enum name.", log);
        }
    }
}
