/*
 * A swing power carries the sender's pack and clip index across the network. The tests cover how
 * that value is encoded and stripped back to its tier, the fallback when a pack is missing, and
 * how raw powers from players without a known pack are handled.
 */
using System;
using System.Linq;
using Xunit;

namespace VoiceGrunts.Tests
{
    public class SwingTests
    {
        [Fact]
        public void ASwingPlaysTheSendersPackAndClipOnEveryInstance()
        {
            // Three processes are chained: client 1 on pack 2 feeds host 2 on pack 3, which feeds
            // client 3 on the default pack.
            var (fromClient, clientLog) = Example.Run(Example.PluginFolder("[Voice]\nSelectedPack = 2\n"), "", "client", 1, "swing", "1");
            var (fromHost, hostLog) = Example.Run(Example.PluginFolder("[Voice]\nSelectedPack = 3\n"), fromClient, "host", 2, "swing", "1");
            var (_, otherLog) = Example.Run(Example.PluginFolder(), fromHost, "client", 3);

            string clip = Assert.Single(Example.Plays(clientLog));
            Assert.Matches(@"^Sounds/VoicePack2/SwingGrunt/FullPower/full\d\.wav 2D$", clip);
            string clip3D = clip.Replace(" 2D", " 3D");
            // The host hears its own swing in 2D. It then hears the client's swing in 3D, with
            // exactly the clip the client picked, because the clip index travels in the power.
            Assert.Equal(new[] { "Sounds/VoicePack3/SwingGrunt/FullPower/full1.wav 2D", clip3D }, Example.Plays(hostLog));
            // Client 3 plays pack 3 for the host's swing even though its own pack is 1.
            Assert.Equal(new[] { "Sounds/VoicePack3/SwingGrunt/FullPower/full1.wav 3D", clip3D }, Example.Plays(otherLog));
            // The game sees the plain power 1, not the encoded value.
            Assert.Contains("[Game] player 1: swing 1 Normal", otherLog);
        }

        [Fact]
        public void PowersCarryPackAndClipAndStripToTheirTier()
        {
            // Each tier's upper bound survives encoding unchanged. The smallest float above the
            // previous bound strips to a value inside that tier. For bound 0.5, just above 0.25
            // stays in (0.25, 0.5].
            foreach (float bound in new[] { 0.25f, 0.5f, 0.75f, 1f })
            {
                Assert.Equal(bound, VoicePackRegistry.StripPackFromPower(VoicePackRegistry.EncodeSwing(bound, 3, 7)));
                float above = VoicePackRegistry.StripPackFromPower(VoicePackRegistry.EncodeSwing(MathF.BitIncrement(bound - 0.25f), 3, 7));
                Assert.InRange(above, MathF.BitIncrement(bound - 0.25f), bound);
            }

            // Plain powers, including ones outside 0 to 1, are not taken as encoded.
            foreach (float raw in new[] { -1f, 0f, 0.6f, 1f, 2f })
                Assert.False(VoicePackRegistry.LooksEncoded(raw));

            // Every pack from 1 to 9 and each of these clip indices must round-trip.
            foreach (int pack in Enumerable.Range(1, 9))
            foreach (int clip in new[] { 0, 1, 57, 1000 })
            {
                float power = VoicePackRegistry.EncodeSwing(0.6f, pack, clip);
                Assert.True(VoicePackRegistry.LooksEncoded(power));
                Assert.Equal(clip, VoicePackRegistry.DecodeClipIndexFromPower(power));
                // Capturing the power for player 42 stores both the pack and a pending clip index.
                // Reading the index leaves it in place, and consuming it removes it, so a second
                // consume fails.
                VoicePackRegistry.CaptureFromEncodedPower(42, power);
                Assert.Equal(pack, VoicePackRegistry.GetPack(42));
                Assert.True(VoicePackRegistry.TryGetPendingSwingClipIndex(42, out int read) && read == clip);
                Assert.True(VoicePackRegistry.TryConsumePendingSwingClipIndex(42, out int taken) && taken == clip);
                Assert.False(VoicePackRegistry.TryConsumePendingSwingClipIndex(42, out _));
            }

            VoicePackRegistry.Clear();
            // After Clear, a player with no stored pack reads as pack 1.
            Assert.Equal(1, VoicePackRegistry.GetPack(42));
        }

        [Fact]
        public void PowerPicksTheTierAndAMissingPackFallsBackToVoicePack1()
        {
            // A swing from player 5 whose pack 7 is not installed on this machine.
            string missingPack = Example.Swing(5, VoicePackRegistry.EncodeSwing(1f, 7, 0));
            var (_, log) = Example.Run(Example.PluginFolder(), missingPack, "host", 1, "swing", "0.2", "swing", "0.25", "swing", "0.26", "swing", "0.6", "swing", "1");

            string[] tiers = Example.Plays(log).Select(play => play.Split('/')[3]).ToArray();
            // 0.25 still counts as LightTap and 0.26 does not, so each tier includes its upper
            // bound. The sixth play is player 5's swing.
            Assert.Equal(new[] { "LightTap", "LightTap", "MediumGrunt", "StrongGrunt", "FullPower", "FullPower" }, tiers);
            Assert.Contains("Voice pack 7 is not installed locally; falling back to VoicePack1.", log);
            // The missing pack falls back to VoicePack1 but keeps clip index 0, which gives full1.
            Assert.Equal("Sounds/VoicePack1/SwingGrunt/FullPower/full1.wav 3D", Example.Plays(log).Last());
        }

        [Fact]
        public void ARawPowerPlaysTheReceiversPackForThatPlayerUntilTheClientStops()
        {
            // Player 5 first sends an encoded pack 2 swing and then raw powers. Player 6 only ever
            // sends a raw power.
            string input = Example.Swing(5, VoicePackRegistry.EncodeSwing(1f, 2, 0)) + Example.Swing(5, 0.6f) + Example.Swing(6, 0.6f) + "stop\n" + Example.Swing(5, 0.6f);
            var (_, log) = Example.Run(Example.PluginFolder(), input, "client", 1);

            Assert.Contains("[Game] player 6: swing 0.6 Normal", log);
            string[] packs = Example.Plays(log).Select(play => play.Split('/')[1]).ToArray();
            // Player 5's raw swing reuses their remembered pack 2. Player 6 and player 5 after the
            // stop get the receiver's pack 1.
            Assert.Equal(new[] { "VoicePack2", "VoicePack2", "VoicePack1", "VoicePack1" }, packs);
        }
    }
}
