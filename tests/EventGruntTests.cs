/*
 * The jump, overcharge and knockout grunts choose a pack and a clip, and these tests check that
 * choice.
 */
using Xunit;

namespace VoiceGrunts.Tests
{
    public class EventGruntTests
    {
        /// <summary>
        /// Power 1 carrying pack 2 and clip index 0, as a swing line from the given player.
        /// </summary>
        private static string PackTwoSwing(uint id) =>
            Example.Swing(id, VoicePackRegistry.EncodeSwing(1f, 2, 0));

        [Fact]
        public void AJumpPlaysFromThePlayersPackOnceASwingOfTheirsIsSeen()
        {
            // Player 5 jumps before and after a swing that carries pack 2. The local player 1
            // jumps too.
            string input = "PlayJumpInternal 5\n" + PackTwoSwing(5) + "PlayJumpInternal 5\n";
            var (_, log) = Example.Run(Example.PluginFolder(), input, "client", 1, "jump");

            string[] plays = Example.Plays(log);
            Assert.Equal(4, plays.Length);
            // The local jump is heard in 2D. Player 5's first jump comes from VoicePack1, because
            // no swing of theirs has been seen yet.
            Assert.Matches(@"^Sounds/VoicePack1/JumpGrunt/jump\d\.wav 2D$", plays[0]);
            Assert.Matches(@"^Sounds/VoicePack1/JumpGrunt/jump\d\.wav 3D$", plays[1]);
            // The swing's own play sits between the two jumps, and after it the jump comes from
            // player 5's pack 2.
            Assert.Equal("Sounds/VoicePack2/JumpGrunt/jump1.wav 3D", plays[3]);
        }

        [Theory]
        [InlineData(1, "Sounds/VoicePack1/SwingGrunt/Overcharged/overcharged1.wav 2D")]
        [InlineData(2, @"Sounds/VoicePack2/SwingGrunt/FullPower/full\d.wav 2D")]
        public void AnOverchargePlaysOverchargedElseFullPower(int pack, string played)
        {
            // With pack 2 selected, the overcharge is expected to play a FullPower clip instead of
            // an Overcharged one.
            var (_, log) = Example.Run(Example.PluginFolder($"[Voice]\nSelectedPack = {pack}\n"), "", "host", 1, "overcharge");

            Assert.Matches($"^{played}$", Assert.Single(Example.Plays(log)));
        }

        [Fact]
        public void AKnockoutPlaysTheClipOfItsStarsOnEveryInstance()
        {
            var (fromClient, clientLog) = Example.Run(Example.PluginFolder(), "", "client", 1, "knockout", "5", "2");
            // The host receives the client's knockout, then a pack 2 swing from player 5, then
            // player 5's own knockout with the same values.
            string input = fromClient + PackTwoSwing(5) + "PlayKnockout 5 5 2\n";
            var (_, hostLog) = Example.Run(Example.PluginFolder(), input, "host", 2);

            // (5 × 31 + 2) % 4 clips in VoicePack1 and % 3 in VoicePack2 are both index 1.
            Assert.Equal(new[] { "Sounds/VoicePack1/Knocked/knocked2.wav 2D" }, Example.Plays(clientLog));
            Assert.Equal("Sounds/VoicePack1/Knocked/knocked2.wav 3D", Example.Plays(hostLog)[0]);
            // The middle play is player 5's swing, so the third play is their knockout from
            // VoicePack2.
            Assert.Equal("Sounds/VoicePack2/Knocked/knocked2.wav 3D", Example.Plays(hostLog)[2]);
        }
    }
}
