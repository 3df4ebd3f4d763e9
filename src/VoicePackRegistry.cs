using System;
using System.Collections.Generic;

namespace VoiceGrunts
{
    internal enum GruntEventKind
    {
        Swing,
        Jump,
        Overcharge
    }

    /// <summary>A pack and one clip index in that pack's pool.</summary>
    internal readonly struct GruntChoice
    {
        public GruntChoice(int packId, int clipIndex)
        {
            PackId = packId;
            ClipIndex = clipIndex;
        }

        public int PackId { get; }
        public int ClipIndex { get; }
    }

    /// <summary>
    /// Carries the sender's pack and clip index inside the swing power that the game sends, and
    /// keeps what has been learnt per player guid: the pack, and pending choices keyed by kind.
    /// An encoded power is the whole number EncodedBase + (clipIndex * 10 + packId) * 101 +
    /// hundredths of power, far above any real power, and exact in a float up to 2^24.
    /// </summary>
    internal static class VoicePackRegistry
    {
        private const float EncodedBase = 1000000f;
        private const int PowerSteps = 101;

        private static readonly Dictionary<ulong, int> _packs = new Dictionary<ulong, int>();
        private static readonly Dictionary<(GruntEventKind, ulong), GruntChoice> _pending = new Dictionary<(GruntEventKind, ulong), GruntChoice>();

        /// <summary>
        /// Power is kept in hundredths, so the tier bounds 0.25, 0.5, 0.75 and 1 come back exactly.
        /// A power just above a bound that rounds down onto it goes one hundredth up instead, so
        /// that it stays in its tier.
        /// </summary>
        internal static float EncodeSwing(float normalizedPower, int packId, int clipIndex)
        {
            double power = Math.Clamp(normalizedPower, 0f, 1f) * 100d;
            int hundredths = (int)Math.Round(power);
            if (hundredths % 25 == 0 && hundredths < power)
                hundredths++;
            return EncodedBase + (clipIndex * 10 + packId) * PowerSteps + hundredths;
        }

        internal static bool LooksEncoded(float normalizedPower) => normalizedPower >= EncodedBase;

        internal static float StripPackFromPower(float normalizedPower) => Payload(normalizedPower) % PowerSteps / 100f;

        internal static int DecodeClipIndexFromPower(float normalizedPower) => Payload(normalizedPower) / PowerSteps / 10;

        private static int DecodePackFromPower(float normalizedPower) => Payload(normalizedPower) / PowerSteps % 10;

        private static int Payload(float normalizedPower) => (int)(normalizedPower - EncodedBase);

        /// <summary>Records the pack for this guid and the clip index as its pending swing choice.</summary>
        internal static void CaptureFromEncodedPower(ulong guid, float normalizedPower)
        {
            int packId = DecodePackFromPower(normalizedPower);
            _packs[guid] = packId;
            _pending[(GruntEventKind.Swing, guid)] = new GruntChoice(packId, DecodeClipIndexFromPower(normalizedPower));
        }

        /// <summary>Pack 1 for a player whose pack has not been seen.</summary>
        internal static int GetPack(ulong guid) => _packs.TryGetValue(guid, out int packId) ? packId : 1;

        internal static void SetPendingSwingClipIndex(ulong guid, int clipIndex) =>
            _pending[(GruntEventKind.Swing, guid)] = new GruntChoice(GetPack(guid), clipIndex);

        internal static bool TryGetPendingSwingClipIndex(ulong guid, out int clipIndex)
        {
            bool found = TryPeekPending(GruntEventKind.Swing, guid, out GruntChoice choice);
            clipIndex = choice.ClipIndex;
            return found;
        }

        internal static bool TryConsumePendingSwingClipIndex(ulong guid, out int clipIndex)
        {
            bool found = TryConsumePending(GruntEventKind.Swing, guid, out GruntChoice choice);
            clipIndex = choice.ClipIndex;
            return found;
        }

        internal static bool TryPeekPending(GruntEventKind kind, ulong guid, out GruntChoice choice) =>
            _pending.TryGetValue((kind, guid), out choice);

        internal static bool TryConsumePending(GruntEventKind kind, ulong guid, out GruntChoice choice) =>
            _pending.Remove((kind, guid), out choice);

        internal static void Clear()
        {
            _packs.Clear();
            _pending.Clear();
        }
    }
}
