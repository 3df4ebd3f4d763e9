/*
 * Loads per-pack voice clips from the plugin's Sounds folder into FMOD sounds, then uses Harmony
 * to hook the game's player audio methods so each swing, jump, knockout and taunt also plays a
 * clip from the right player's pack. Awake binds the config, discovers pack folders and installs
 * the hooks. Start builds the static clip pools, and every hook returns early until those pools
 * exist. On the network path, the local swing call rewrites its power value through
 * VoicePackRegistry before sending. The server command and the client RPC hooks capture and strip
 * that value before the game's own swing playback sees it. Shared state is the static pool
 * dictionaries plus the registry's per-player-guid records, which are cleared when the client
 * stops.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using FMOD;
using FMODUnity;
using HarmonyLib;
using Mirror;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;
using Random = System.Random;

namespace VoiceGrunts
{
    /// <summary>
    /// BepInEx plugin entry point. Unity calls Awake before Start, and the code depends on that
    /// order: hooks are installed in Awake, while the pools they read are only filled in Start.
    /// </summary>
    [BepInPlugin(ModGuid, ModName, ModVersion)]
    public class Plugin : BaseUnityPlugin
    {
        public const string ModGuid = "sbg.voicegrunts";
        public const string ModName = "VoiceGrunts";
        public const string ModVersion = "1.7.0";
        /// <summary>
        /// Upper bound for pack ids everywhere in this class: config range, clamping, folder
        /// discovery and the logged range all use it, so changing it changes all of them together.
        /// </summary>
        public const int MaxPackCount = 9;

        private const string SoundsFolderName = "Sounds";
        internal const string VoicePackPrefix = "VoicePack";
        private const string KnockedFolderName = "Knocked";
        private const string DiveGruntFolderName = "DiveGrunt";
        private const string TauntsFolderName = "Taunts";
        /// <summary>
        /// Extensions are compared case-insensitively by IsSupportedAudioFile, so ".WAV" is
        /// accepted; any other file found in a pool folder is skipped without a log line.
        /// </summary>
        private static readonly string[] SupportedExtensions = { ".wav", ".ogg", ".mp3" };
        /// <summary>
        /// Distances in world units passed to set3DMinMaxDistance on every 3D sound, which is
        /// created with linear rolloff: full volume up to 8 and silent beyond 60.
        /// </summary>
        private const float Audio3DMinDistance = 8f;
        private const float Audio3DMaxDistance = 60f;
        internal const float AudioHeightOffset = 0.9f;
        internal static ManualLogSource Log;

        /// <summary>
        /// Keys are "VoicePack{id}/{tier folder}", for example "VoicePack2/SwingGrunt/LightTap",
        /// matched case-insensitively. PackHasAnyClips finds a pack's swing clips by
        /// prefix-matching these keys.
        /// </summary>
        private static readonly Dictionary<string, List<SoundVariant>> _swingPools = new Dictionary<string, List<SoundVariant>>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// These three pools are keyed directly by pack id, and an entry exists only when that pack
        /// folder produced at least one loadable clip.
        /// </summary>
        private static readonly Dictionary<int, List<SoundVariant>> _jumpPools = new Dictionary<int, List<SoundVariant>>();
        private static readonly Dictionary<int, List<SoundVariant>> _knockedPools = new Dictionary<int, List<SoundVariant>>();
        private static readonly Dictionary<int, List<SoundVariant>> _divePools = new Dictionary<int, List<SoundVariant>>();
        /// <summary>
        /// Pack id maps to emote id (1–10), which maps to clips. An emote's list can be empty if
        /// every loose file for it failed to load, so readers check the count.
        /// </summary>
        private static readonly Dictionary<int, Dictionary<int, List<SoundVariant>>> _tauntPools = new Dictionary<int, Dictionary<int, List<SoundVariant>>>();
        private static readonly Random _rng = new Random();
        /// <summary>
        /// Becomes true after Start if any pool anywhere loaded. The hook methods test it first, so
        /// nothing plays before Start or when no audio loaded.
        /// </summary>
        private static bool _poolsReady;

        internal static bool PoolsReady => _poolsReady;
        /// <summary>
        /// The highest pack id found. With folders VoicePack1 and VoicePack4 present it is 4.
        /// </summary>
        private static int _highestPackId;
        internal static ConfigEntry<int> _selectedVoicePack;

        /// <summary>
        /// Clamps on read so that a config value edited by hand outside the range still gives a
        /// usable id: 0 becomes 1 and 12 becomes 9.
        /// </summary>
        public static int SelectedVoicePack =>
            Mathf.Clamp(_selectedVoicePack.Value, 1, MaxPackCount);

        internal static int HighestPackId => _highestPackId;

        /// <summary>
        /// Clamps before storing, so the config file never receives an out-of-range value from this
        /// path. Storing also raises SettingChanged, which triggers the log line bound in Awake.
        /// </summary>
        internal static void SetSelectedVoicePack(int packId)
        {
            _selectedVoicePack.Value = Mathf.Clamp(packId, 1, MaxPackCount);
        }

        internal static string GetPackDisplayName(int packId)
        {
            return VoicePackNames.GetDisplayName(packId);
        }

        /// <summary>
        /// Fast accessor for PlayerAudio's private "playerInfo" field, built in Awake.
        /// GetPlayerInfo tolerates it being null or returning null by falling back to a component
        /// lookup.
        /// </summary>
        private static AccessTools.FieldRef<PlayerAudio, PlayerInfo> _playerInfoField;

        /// <summary>
        /// The Overcharged folder is loaded like a swing tier but is absent from SwingPowerTiers.
        /// It is never chosen by power, only through GetOverchargePool, which falls back to
        /// FullPower.
        /// </summary>
        private const string OverchargedTierFolder = "SwingGrunt/Overcharged";
        private const string FullPowerTierFolder = "SwingGrunt/FullPower";

        /// <summary>
        /// Scanned in order by GetSwingTierFolder, so each bound is an inclusive upper limit and
        /// entries must stay ascending. For example, 0.25 maps to LightTap and 0.26 to MediumGrunt.
        /// </summary>
        private static readonly (string Folder, float MaxNormalizedPower)[] SwingPowerTiers =
        {
            ("SwingGrunt/LightTap", 0.25f),
            ("SwingGrunt/MediumGrunt", 0.5f),
            ("SwingGrunt/StrongGrunt", 0.75f),
            (FullPowerTierFolder, 1f)
        };

        /// <summary>
        /// Lets taunt folders or loose files be named either by number or by a name, several of
        /// which share one emote id: "Clap", "GolfClap" and "3" all map to 3. Lookups ignore case.
        /// Names missing here still get a second chance through Emote enum parsing.
        /// </summary>
        private static readonly Dictionary<string, int> TauntFolderKeys = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase)
        {
            { "1", 1 },
            { "VictoryDance", 1 },
            { "2", 2 },
            { "Facepalm", 2 },
            { "3", 3 },
            { "GolfClap", 3 },
            { "Clap", 3 },
            { "4", 4 },
            { "PointAndLaugh", 4 },
            { "PointLaugh", 4 },
            { "5", 5 },
            { "ThumbsUp", 5 },
            { "6", 6 },
            { "VPose", 6 },
            { "7", 7 },
            { "Wave", 7 },
            { "8", 8 },
            { "Chicken", 8 },
            { "9", 9 },
            { "FistPump", 9 },
            { "10", 10 },
            { "HandsUp", 10 }
        };

        /// <summary>
        /// These reflection handles are resolved once when the class is first used. If the game
        /// lacks the property or either field, the handle stays null and
        /// PickKnockedClipIndexFromMovement returns index 0 instead of throwing.
        /// </summary>
        private static readonly PropertyInfo KnockedOutVfxDataProperty =
            AccessTools.Property(typeof(PlayerMovement), "NetworkknockedOutVfxData");

        /// <summary>
        /// Depends on the property above: without it, neither star-count field is looked up.
        /// </summary>
        private static readonly FieldInfo KnockedOutTotalStarCountField = KnockedOutVfxDataProperty != null
            ? AccessTools.Field(KnockedOutVfxDataProperty.PropertyType, "totalStarCount")
            : null;

        private static readonly FieldInfo KnockedOutColoredStarCountField = KnockedOutVfxDataProperty != null
            ? AccessTools.Field(KnockedOutVfxDataProperty.PropertyType, "coloredStarCount")
            : null;

        /// <summary>
        /// The order matters here. Log must be set first because every later step logs through it.
        /// The playerInfo accessor and the config entry must exist before the hooks are installed,
        /// since hook code reads both.
        /// </summary>
        private void Awake()
        {
            Log = Logger;
            // The AcceptableValueRange keeps the configuration UI within 1–9. SelectedVoicePack
            // still clamps on read, because the file itself can hold anything.
            _selectedVoicePack = Config.Bind(
                "Voice",
                "SelectedPack",
                1,
                new ConfigDescription(
                    "Your voice pack (1–9) for your own grunts.",
                    new AcceptableValueRange<int>(1, MaxPackCount)));
            _selectedVoicePack.SettingChanged += (_, __) =>
                Log?.LogInfo($"Local voice pack set to {SelectedVoicePack} (takes effect immediately for your swings).");
            // If the "playerInfo" field does not exist, AccessTools.Field yields null and building
            // the accessor can throw. Nothing catches that here, so Awake would stop before the
            // hooks are applied.
            _playerInfoField = AccessTools.FieldRefAccess<PlayerAudio, PlayerInfo>(
                AccessTools.Field(typeof(PlayerAudio), "playerInfo"));
            AnnouncerAudio.Initialize();
            VoicePackNames.Initialize(Config);
            VoicePackOverlay.Initialize(Config);
            // Only names the packs and records their ids at this point; the audio itself is not
            // loaded until Start.
            DiscoverInstalledVoicePacks();
            ApplyHarmonyPatches();
            Log.LogInfo($"{ModName} v{ModVersion} loaded (voice pools load in Start).");
        }

        /// <summary>
        /// Scans the pack folders early so VoicePackNames has display names before any UI uses
        /// them. Any exception is logged and swallowed, which leaves _highestPackId at
        /// whatever it held before.
        /// </summary>
        private void DiscoverInstalledVoicePacks()
        {
            try
            {
                string soundsDir = Path.Combine(Path.GetDirectoryName(Info.Location), SoundsFolderName);
                if (!Directory.Exists(soundsDir))
                {
                    Log.LogWarning($"Sounds folder missing: {soundsDir}");
                    return;
                }

                // Reset only after the folder is known to exist. If the folder is missing, the
                // early return keeps the previous value.
                _highestPackId = 0;
                foreach (int packId in DiscoverPackIds(soundsDir))
                {
                    _highestPackId = Mathf.Max(_highestPackId, packId);
                    string packFolder = Path.Combine(soundsDir, VoicePackPrefix + packId);
                    VoicePackNames.LoadFromPackFolder(packId, packFolder);
                }

                if (_highestPackId > 0)
                    Log.LogInfo($"Voice packs discovered: 1–{_highestPackId}");
            }
            catch (Exception ex)
            {
                Log.LogError($"Voice pack discovery failed: {ex}");
            }
        }

        /// <summary>
        /// The local player always uses the configured pack. Every other player is looked up in
        /// VoicePackRegistry by guid, so a remote player's pack is only known after one of their
        /// encoded swings has been captured.
        /// </summary>
        internal static int GetVoicePackId(PlayerAudio playerAudio)
        {
            if (IsLocalPlayer(playerAudio))
                return SelectedVoicePack;

            return VoicePackRegistry.GetPack(GetPlayerGuid(playerAudio));
        }

        internal static ulong GetPlayerGuid(PlayerAudio playerAudio)
        {
            return GetPlayerGuidFromPlayerInfo(GetPlayerInfo(playerAudio));
        }

        /// <summary>
        /// Tries the cached private field first, then the PlayerInfo component on the same
        /// GameObject. Returns null for a null PlayerAudio or when both lookups fail.
        /// </summary>
        internal static PlayerInfo GetPlayerInfo(PlayerAudio playerAudio)
        {
            if (playerAudio == null)
                return null;

            var info = _playerInfoField != null ? _playerInfoField(playerAudio) : null;
            if (info == null)
                info = playerAudio.GetComponent<PlayerInfo>();
            return info;
        }

        /// <summary>
        /// Returns 0 for a missing PlayerInfo or PlayerId, so every unidentified player shares the
        /// registry key 0.
        /// </summary>
        internal static ulong GetPlayerGuidFromPlayerInfo(PlayerInfo playerInfo)
        {
            if (playerInfo == null)
                return 0UL;

            var playerId = playerInfo.PlayerId;
            return playerId != null ? playerId.Guid : 0UL;
        }

        /// <summary>
        /// With no PlayerAudio to look up, falls back to pack 1 when pack 1 has clips. Otherwise it
        /// returns 1 anyway, because ResolveVoicePackId returns the requested id when no fallback
        /// applies.
        /// </summary>
        internal static int GetVoicePackIdForPlayerInfo(PlayerInfo playerInfo)
        {
            var playerAudio = playerInfo?.PlayerAudio;
            if (playerAudio == null)
                return ResolveVoicePackId(1);

            return GetVoicePackId(playerAudio);
        }

        /// <summary>
        /// One audio file loaded twice by TryLoadVariant: as a plain 2D sample and as a positional
        /// 3D sample. RelativePath, taken under the Sounds folder with forward slashes, is only
        /// used in log output.
        /// </summary>
        internal sealed class SoundVariant
        {
            public string RelativePath;
            public Sound Sound2D;
            public Sound Sound3D;
        }

        /// <summary>
        /// Three prefixes on the swing network path. The sending client encodes, the server command
        /// strips, and the RPC on each receiver strips again or re-encodes. Each one rewrites
        /// normalizedPower by ref before the game method runs.
        /// </summary>
        internal static class SwingNetworkPatch
        {
            /// <summary>
            /// Harmony fills __instance and binds the other parameters by name to the patched
            /// method's parameters, so these names must keep matching the game's. Only the local
            /// player's own swing is encoded; swings of other players pass through unchanged.
            /// </summary>
            internal static void EncodeLocalPackPrefix(PlayerAudio __instance, ref float normalizedPower)
            {
                if (__instance == null || !IsLocalPlayer(__instance))
                    return;
                // Skipped when the object is not networked at all, so offline swings keep their
                // raw power.
                if (!__instance.isClient && !__instance.isServer)
                    return;

                // The clip is chosen here, on the sender, from the local pack and the tier for the
                // raw power. It is stored as pending under the local guid so the sender's own
                // playback can use the same clip. The index then travels inside the encoded power.
                int clipIndex = PickSwingClipIndex(SelectedVoicePack, normalizedPower);
                VoicePackRegistry.SetPendingSwingClipIndex(GetPlayerGuid(__instance), clipIndex);
                normalizedPower = VoicePackRegistry.EncodeSwing(
                    normalizedPower, SelectedVoicePack, clipIndex);
            }

            /// <summary>
            /// Runs on the server when a client's swing command arrives. An encoded value is
            /// recorded against the swinging player's guid and stripped, so the game code below
            /// sees a plain power. Values that do not look encoded pass through untouched.
            /// </summary>
            internal static void CmdPlaySwingPrefix(PlayerAudio __instance, ref float normalizedPower, NetworkConnectionToClient sender)
            {
                if (!NetworkServer.active || __instance == null)
                    return;

                // Power from a client without this plugin fails the LooksEncoded test, so it is
                // left alone and no pack is recorded for that player.
                if (!VoicePackRegistry.LooksEncoded(normalizedPower))
                    return;

                VoicePackRegistry.CaptureFromEncodedPower(GetPlayerGuid(__instance), normalizedPower);
                normalizedPower = VoicePackRegistry.StripPackFromPower(normalizedPower);
            }

            /// <summary>
            /// Runs before RpcPlaySwing. On a plain client, an encoded value is captured and then
            /// stripped. When the server side is active, the power is instead re-encoded with the
            /// registry's pack and clip, so the value sent onward still carries the voice data.
            /// </summary>
            internal static void DecodeRemotePackPrefix(PlayerAudio __instance, NetworkConnectionToClient connection, ref float normalizedPower)
            {
                if (__instance == null)
                    return;

                if (VoicePackRegistry.LooksEncoded(normalizedPower))
                {
                    // The original encoded value is kept because the clip index must be decoded
                    // from it after normalizedPower has been overwritten with the stripped power.
                    float encoded = normalizedPower;
                    VoicePackRegistry.CaptureFromEncodedPower(GetPlayerGuid(__instance), normalizedPower);
                    normalizedPower = VoicePackRegistry.StripPackFromPower(normalizedPower);

                    // On a host, stripping alone would drop the voice data. Re-encoding uses the
                    // pack now stored in the registry together with the clip index read from the
                    // original value.
                    if (NetworkServer.active)
                    {
                        int packId = VoicePackRegistry.GetPack(GetPlayerGuid(__instance));
                        int clipIndex = VoicePackRegistry.DecodeClipIndexFromPower(encoded);
                        normalizedPower = VoicePackRegistry.EncodeSwing(normalizedPower, packId, clipIndex);
                    }

                    return;
                }

                // On the server, a value that is no longer encoded (because CmdPlaySwingPrefix
                // stripped it) is rebuilt from the registry. It uses the stored pack and the
                // pending swing clip index for that guid, or index 0 when none is pending.
                if (NetworkServer.active)
                {
                    ulong guid = GetPlayerGuid(__instance);
                    int packId = VoicePackRegistry.GetPack(guid);
                    VoicePackRegistry.TryGetPendingSwingClipIndex(guid, out int clipIndex);
                    normalizedPower = VoicePackRegistry.EncodeSwing(normalizedPower, packId, clipIndex);
                }
            }
        }

        /// <summary>
        /// Attached to BNetworkManager.OnStopClient, this empties the registry and the dive and
        /// taunt state after a client disconnects, so stale guid-to-pack records do not carry into
        /// the next session.
        /// </summary>
        internal static class NetworkLifecyclePatch
        {
            internal static void OnNetworkStoppedPostfix()
            {
                VoicePackRegistry.Clear();
                DiveGruntPatch.ClearSequences();
                TauntGruntService.Clear();
                TauntAudio.ClearAll();
            }
        }

        /// <summary>
        /// Installs the hooks by hand, each inside its own try block, so that one missing or
        /// changed game method only disables its own feature. After that it applies every
        /// attribute-based patch class in this assembly. patchCount counts only the hand-installed
        /// hooks.
        /// </summary>
        private static void ApplyHarmonyPatches()
        {
            var harmony = new Harmony(ModGuid);
            int patchCount = 0;

            try
            {
                var swingMethod = AccessTools.Method(
                    typeof(PlayerAudio),
                    "PlaySwingInternal",
                    new[] { typeof(float), typeof(SwingType) },
                    null);
                if (swingMethod == null)
                {
                    Log.LogError("Could not find PlayerAudio.PlaySwingInternal(float, SwingType)");
                }
                else
                {
                    // The prefix and postfix go on the same method. The prefix strips any encoded
                    // power first, so both the game's swing sound and the postfix's tier choice
                    // see the real power.
                    harmony.Patch(
                        swingMethod,
                        prefix: new HarmonyMethod(typeof(SwingGruntPatch), nameof(SwingGruntPatch.StripEncodedPackPrefix)),
                        postfix: new HarmonyMethod(typeof(SwingGruntPatch), nameof(SwingGruntPatch.Postfix)));
                    Log.LogInfo("Patched PlayerAudio.PlaySwingInternal (swing grunt layer)");
                    patchCount++;
                }
            }
            catch (Exception ex)
            {
                Log.LogError($"Failed to patch PlayerAudio swing hook: {ex}");
            }

            try
            {
                var jumpMethod = AccessTools.Method(
                    typeof(PlayerAudio),
                    "PlayJumpInternal");
                if (jumpMethod == null)
                {
                    Log.LogError("Could not find PlayerAudio.PlayJumpInternal()");
                }
                else
                {
                    harmony.Patch(
                        jumpMethod,
                        postfix: new HarmonyMethod(typeof(JumpGruntPatch), nameof(JumpGruntPatch.Postfix)));
                    Log.LogInfo("Patched PlayerAudio.PlayJumpInternal (jump grunt layer)");
                    patchCount++;
                }
            }
            catch (Exception ex)
            {
                Log.LogError($"Failed to patch PlayerAudio jump hook: {ex}");
            }

            try
            {
                var swingCmdMethod = AccessTools.Method(
                    typeof(PlayerAudio),
                    "CmdPlaySwingForAllClients",
                    new[] { typeof(float), typeof(SwingType), typeof(NetworkConnectionToClient) },
                    null);
                if (swingCmdMethod == null)
                {
                    Log.LogWarning("Could not find PlayerAudio.CmdPlaySwingForAllClients for voice pack sync");
                }
                else
                {
                    harmony.Patch(
                        swingCmdMethod,
                        prefix: new HarmonyMethod(typeof(SwingNetworkPatch), nameof(SwingNetworkPatch.CmdPlaySwingPrefix)));
                    Log.LogInfo("Patched PlayerAudio.CmdPlaySwingForAllClients (voice pack capture on server)");
                    patchCount++;
                }
            }
            catch (Exception ex)
            {
                Log.LogError($"Failed to patch PlayerAudio CmdPlaySwing hook: {ex}");
            }

            try
            {
                var playSwingMethod = AccessTools.Method(
                    typeof(PlayerAudio),
                    "PlaySwingForAllClients",
                    new[] { typeof(float), typeof(SwingType) },
                    null);
                if (playSwingMethod == null)
                {
                    Log.LogWarning("Could not find PlayerAudio.PlaySwingForAllClients(float, SwingType) for voice pack sync");
                }
                else
                {
                    // This is the sending side of the voice data. Without it no swing is ever
                    // encoded, and remote players are never told which pack this player uses.
                    harmony.Patch(
                        playSwingMethod,
                        prefix: new HarmonyMethod(typeof(SwingNetworkPatch), nameof(SwingNetworkPatch.EncodeLocalPackPrefix)));
                    Log.LogInfo("Patched PlayerAudio.PlaySwingForAllClients (voice pack piggyback)");
                    patchCount++;
                }
            }
            catch (Exception ex)
            {
                Log.LogError($"Failed to patch PlayerAudio swing network hook: {ex}");
            }

            try
            {
                var rpcSwingMethod = AccessTools.Method(
                    typeof(PlayerAudio),
                    "RpcPlaySwing",
                    new[] { typeof(NetworkConnectionToClient), typeof(float), typeof(SwingType) },
                    null);
                if (rpcSwingMethod == null)
                {
                    Log.LogWarning("Could not find PlayerAudio.RpcPlaySwing for voice pack sync");
                }
                else
                {
                    // The receiving side. It strips the encoded value before the game's RPC body
                    // runs, and on a host it re-encodes the value for forwarding.
                    harmony.Patch(
                        rpcSwingMethod,
                        prefix: new HarmonyMethod(typeof(SwingNetworkPatch), nameof(SwingNetworkPatch.DecodeRemotePackPrefix)));
                    Log.LogInfo("Patched PlayerAudio.RpcPlaySwing (voice pack piggyback)");
                    patchCount++;
                }
            }
            catch (Exception ex)
            {
                Log.LogError($"Failed to patch PlayerAudio RpcPlaySwing hook: {ex}");
            }

            try
            {
                var knockedMethod = AccessTools.Method(
                    typeof(PlayerAudio),
                    "StartKnockoutLoopLocalOnly");
                if (knockedMethod == null)
                {
                    Log.LogWarning("Could not find PlayerAudio.StartKnockoutLoopLocalOnly for knocked grunt layer");
                }
                else
                {
                    // Hooked on the method that starts the knockout loop locally, so every client
                    // that runs this method plays the grunt itself.
                    harmony.Patch(
                        knockedMethod,
                        postfix: new HarmonyMethod(typeof(KnockedGruntPatch), nameof(KnockedGruntPatch.Postfix)));
                    Log.LogInfo("Patched PlayerAudio.StartKnockoutLoopLocalOnly (knocked grunt sync for all clients)");
                    patchCount++;
                }
            }
            catch (Exception ex)
            {
                Log.LogError($"Failed to patch PlayerAudio StartKnockoutLoopLocalOnly hook: {ex}");
            }

            try
            {
                // This hook is optional and logs nothing if the method is missing; it is the only
                // hand-installed hook without a warning for that case.
                var stopClientMethod = AccessTools.Method(typeof(BNetworkManager), "OnStopClient");
                if (stopClientMethod != null)
                {
                    harmony.Patch(
                        stopClientMethod,
                        postfix: new HarmonyMethod(
                            typeof(NetworkLifecyclePatch),
                            nameof(NetworkLifecyclePatch.OnNetworkStoppedPostfix)));
                    patchCount++;
                    Log.LogInfo("Patched BNetworkManager.OnStopClient (voice pack registry reset)");
                }
            }
            catch (Exception ex)
            {
                Log.LogError($"Failed to patch BNetworkManager.OnStopClient: {ex}");
            }

            Log.LogInfo(patchCount == 0
                ? "No Harmony patches were applied."
                : $"Applied {patchCount} Harmony patch(es).");

            // Any class in this assembly marked [HarmonyPatch] is patched by itself. A class that
            // fails is counted and logged, and the remaining classes are still applied.
            int featurePatchOk = 0;
            int featurePatchSkipped = 0;
            // Sorting by full name gives the same patch order on every run, regardless of the
            // order GetTypes returns.
            foreach (Type type in typeof(Plugin).Assembly.GetTypes()
                         .Where(t => t.GetCustomAttributes(typeof(HarmonyPatch), inherit: false).Length > 0)
                         .OrderBy(t => t.FullName, StringComparer.Ordinal))
            {
                try
                {
                    harmony.CreateClassProcessor(type).Patch();
                    featurePatchOk++;
                }
                catch (Exception ex)
                {
                    featurePatchSkipped++;
                    // Harmony tends to wrap the real cause in one or more layers, so the loop
                    // walks to the innermost exception to log a useful message.
                    Exception root = ex;
                    while (root.InnerException != null)
                        root = root.InnerException;

                    Log.LogWarning(
                        $"Patch {type.Name} skipped: {root.Message}");
                }
            }

            Log.LogInfo(
                $"Applied {featurePatchOk} feature patch class(es)" +
                (featurePatchSkipped > 0 ? $", {featurePatchSkipped} skipped (see warnings above)." : "."));
        }

        /// <summary>
        /// Builds the audio pools after Awake. Any failure is logged and leaves _poolsReady false,
        /// which turns every hook into a no-op.
        /// </summary>
        private void Start()
        {
            try
            {
                string soundsDir = Path.Combine(Path.GetDirectoryName(Info.Location), SoundsFolderName);
                if (!Directory.Exists(soundsDir))
                {
                    Log.LogError($"Sounds folder missing: {soundsDir}");
                    return;
                }

                LoadAllVoicePools(soundsDir);
            }
            catch (Exception ex)
            {
                Log.LogError($"Start failed: {ex}");
            }
        }

        /// <summary>
        /// Rebuilds all pools from scratch. For each discovered pack it loads the five swing
        /// folders, the jump, knocked and dive folders, and the taunts. It recomputes the highest
        /// pack id and finally sets _poolsReady.
        /// </summary>
        private static void LoadAllVoicePools(string soundsDir)
        {
            // The pools are cleared before reloading, so a pack removed from disk does not keep
            // its old entries.
            _swingPools.Clear();
            _jumpPools.Clear();
            _knockedPools.Clear();
            _divePools.Clear();
            _tauntPools.Clear();
            _highestPackId = 0;

            // Ids arrive sorted and already limited to 1–9 by DiscoverPackIds.
            foreach (int packId in DiscoverPackIds(soundsDir))
            {
                _highestPackId = Mathf.Max(_highestPackId, packId);
                // The folder path is rebuilt from the number rather than taken from the name found
                // on disk. A folder named "VoicePack03" yields id 3, but "Sounds/VoicePack3" is
                // what gets read, and the Exists check skips the pack if that folder is absent.
                string packFolder = VoicePackPrefix + packId;
                string packRoot = Path.Combine(soundsDir, packFolder);
                if (!Directory.Exists(packRoot)) continue;

                VoicePackNames.LoadFromPackFolder(packId, packRoot);

                // The four power tiers plus Overcharged, in that order. The slash-separated names
                // become OS paths below, and remain the slash form in pool keys.
                string[] swingTierFolders = SwingPowerTiers.Select(t => t.Folder)
                    .Concat(new[] { OverchargedTierFolder })
                    .ToArray();
                foreach (string tierFolder in swingTierFolders)
                {
                    string poolPath = Path.Combine(packRoot, tierFolder.Replace('/', Path.DirectorySeparatorChar));
                    if (!Directory.Exists(poolPath)) continue;

                    // Searches subfolders too, and sorts case-insensitively by full path. Clip
                    // order, and therefore what a given clip index selects, stays the same on
                    // every machine that has the same files.
                    List<string> audioFiles = Directory
                        .EnumerateFiles(poolPath, "*.*", SearchOption.AllDirectories)
                        .Where(IsSupportedAudioFile)
                        .OrderBy(path => path, StringComparer.OrdinalIgnoreCase)
                        .ToList();
                    if (audioFiles.Count == 0) continue;

                    // The key keeps the forward-slash tier name, matching the keys that
                    // PickSwingGrunt and GetOverchargePool build.
                    string poolKey = $"{packFolder}/{tierFolder}";
                    var variants = new List<SoundVariant>();
                    foreach (string audioPath in audioFiles)
                    {
                        if (TryLoadVariant(soundsDir, audioPath, out SoundVariant? variant))
                            variants.Add(variant);
                    }

                    if (variants.Count > 0)
                    {
                        _swingPools[poolKey] = variants;
                        Log.LogInfo($"Loaded {poolKey} ({variants.Count} clip(s))");
                        foreach (SoundVariant variant in variants)
                            Log.LogInfo($"  - {variant.RelativePath}");
                    }
                }

                LoadSimplePool(soundsDir, packRoot, packFolder, packId, "JumpGrunt", _jumpPools);
                LoadSimplePool(soundsDir, packRoot, packFolder, packId, KnockedFolderName, _knockedPools);
                LoadSimplePool(soundsDir, packRoot, packFolder, packId, DiveGruntFolderName, _divePools);
                LoadTauntPools(soundsDir, packRoot, packFolder, packId);
            }

            // One clip in any pool of any pack is enough to enable all the hooks. Per-event gaps
            // are handled by the pick methods, which return null.
            _poolsReady =
                _swingPools.Count > 0 ||
                _jumpPools.Count > 0 ||
                _knockedPools.Count > 0 ||
                _divePools.Count > 0 ||
                _tauntPools.Count > 0;

            if (_poolsReady)
                Log.LogInfo($"Voice packs installed: 1–{_highestPackId} (max selectable: {MaxPackCount})");
            else
                Log.LogError("No voice pack audio could be loaded.");
        }

        /// <summary>
        /// Two layouts are accepted under Taunts: a subfolder per emote (searched recursively) and
        /// loose files at the top level named after the emote. Subfolders load first, and both
        /// layouts can add to the same emote's list. The pack's entry is stored only if some emote
        /// was recognised.
        /// </summary>
        private static void LoadTauntPools(string soundsDir, string packRootPath, string packRootName, int packId)
        {
            string tauntsPath = Path.Combine(packRootPath, TauntsFolderName);
            if (!Directory.Exists(tauntsPath))
                return;

            var emotePools = new Dictionary<int, List<SoundVariant>>();

            // An unrecognised folder name is logged and skipped, and the other folders still load.
            foreach (string emoteFolder in Directory.GetDirectories(tauntsPath))
            {
                string folderName = Path.GetFileName(emoteFolder);
                if (!TryResolveTauntEmoteId(folderName, out int emoteId))
                {
                    Log?.LogWarning($"Ignoring {packRootName}/{TauntsFolderName}/{folderName}: unknown emote id/name.");
                    continue;
                }

                LoadTauntClipsIntoPool(soundsDir, emoteFolder, emotePools, emoteId);
            }

            // For loose files only the name without extension is matched, so "Wave.ogg" and
            // "7.wav" both go to emote 7. Files are taken in case-insensitive path order.
            foreach (string audioPath in Directory.EnumerateFiles(tauntsPath, "*.*", SearchOption.TopDirectoryOnly)
                         .Where(IsSupportedAudioFile)
                         .OrderBy(path => path, StringComparer.OrdinalIgnoreCase))
            {
                string baseName = Path.GetFileNameWithoutExtension(audioPath);
                if (!TryResolveTauntEmoteId(baseName, out int emoteId))
                {
                    Log?.LogWarning($"Ignoring {GetRelativePath(soundsDir, audioPath)}: filename must be emote id (1–10) or enum name.");
                    continue;
                }

                // The list is created before the load is attempted, so a file that fails to load
                // can leave an emote with an empty list.
                if (!emotePools.TryGetValue(emoteId, out var pool))
                {
                    pool = new List<SoundVariant>();
                    emotePools[emoteId] = pool;
                }

                if (TryLoadVariant(soundsDir, audioPath, out var variant))
                    pool.Add(variant);
            }

            // A pack with no recognised emotes gets no entry at all, which PackHasAnyClips and
            // PickTaunt treat as having no taunts.
            if (emotePools.Count == 0)
                return;

            _tauntPools[packId] = emotePools;

            foreach (var pair in emotePools.OrderBy(pair => pair.Key))
            {
                string emoteLabel = TryGetTauntEmoteLabel(pair.Key, out string name)
                    ? name
                    : pair.Key.ToString();

                Log.LogInfo($"Loaded {packRootName}/{TauntsFolderName}/{emoteLabel} ({pair.Value.Count} clip(s))");
                foreach (SoundVariant variant in pair.Value)
                    Log.LogInfo($"  - {variant.RelativePath}");
            }
        }

        /// <summary>
        /// Appends one folder's clips (recursively, in sorted order) to the emote's list. It
        /// creates the list only when the folder holds supported files, so an empty folder adds no
        /// entry.
        /// </summary>
        private static void LoadTauntClipsIntoPool(string soundsDir, string folderPath, Dictionary<int, List<SoundVariant>> emotePools, int emoteId)
        {
            List<string> clips = Directory
                .EnumerateFiles(folderPath, "*.*", SearchOption.AllDirectories)
                .Where(IsSupportedAudioFile)
                .OrderBy(path => path, StringComparer.OrdinalIgnoreCase)
                .ToList();

            if (clips.Count == 0)
                return;

            if (!emotePools.TryGetValue(emoteId, out var variants))
            {
                variants = new List<SoundVariant>();
                emotePools[emoteId] = variants;
            }

            foreach (string audioPath in clips)
            {
                if (TryLoadVariant(soundsDir, audioPath, out var variant))
                    variants.Add(variant);
            }
        }

        /// <summary>
        /// The explicit table is checked first, then case-insensitive Emote enum parsing as a
        /// fallback. Both paths only accept ids 1–10, and Emote.None is rejected. The key is
        /// trimmed, so " Wave " matches, and blank input returns false.
        /// </summary>
        private static bool TryResolveTauntEmoteId(string key, out int emoteId)
        {
            emoteId = 0;
            if (string.IsNullOrWhiteSpace(key))
                return false;

            if (TauntFolderKeys.TryGetValue(key.Trim(), out emoteId))
                return emoteId >= 1 && emoteId <= 10;

            // Enum.TryParse also accepts numeric text. "12" parses to Emote 12 and is then
            // rejected by the range check.
            if (Enum.TryParse(key.Trim(), true, out Emote emote) && emote != Emote.None)
            {
                emoteId = (int)emote;
                return emoteId >= 1 && emoteId <= 10;
            }

            return false;
        }

        /// <summary>
        /// Used only for log labels. It returns the enum name for defined ids 1–10; otherwise the
        /// caller prints the bare number.
        /// </summary>
        private static bool TryGetTauntEmoteLabel(int emoteId, out string label)
        {
            if (emoteId >= 1 && emoteId <= 10 && Enum.IsDefined(typeof(Emote), emoteId))
            {
                label = ((Emote)emoteId).ToString();
                return true;
            }

            label = null;
            return false;
        }

        /// <summary>
        /// Loads one flat per-pack pool (jump, knocked or dive), including clips in nested
        /// subfolders. The pack entry is written only when at least one clip loads, so a pool
        /// missing from the dictionary means no playable clips.
        /// </summary>
        private static void LoadSimplePool(string soundsDir, string packRootPath, string packRootName, int packId, string poolFolderName, Dictionary<int, List<SoundVariant>> targetPools)
        {
            string poolPath = Path.Combine(packRootPath, poolFolderName);
            if (!Directory.Exists(poolPath))
                return;

            List<string> clips = Directory
                .EnumerateFiles(poolPath, "*.*", SearchOption.AllDirectories)
                .Where(IsSupportedAudioFile)
                .OrderBy(path => path, StringComparer.OrdinalIgnoreCase)
                .ToList();

            var variants = new List<SoundVariant>();
            foreach (string audioPath in clips)
            {
                if (TryLoadVariant(soundsDir, audioPath, out SoundVariant? variant))
                    variants.Add(variant);
            }

            if (variants.Count > 0)
            {
                targetPools[packId] = variants;
                Log.LogInfo($"Loaded {packRootName}/{poolFolderName} ({variants.Count} clip(s))");
                foreach (SoundVariant variant in variants)
                    Log.LogInfo($"  - {variant.RelativePath}");
            }
        }

        /// <summary>
        /// Creates two FMOD sounds from one file. CREATESAMPLE loads each fully into memory, and
        /// the second also gets 3D positioning with linear rolloff. Both must succeed or the file
        /// is dropped, so callers never get a variant with only one sound.
        /// </summary>
        private static bool TryLoadVariant(string soundsDir, string audioPath, out SoundVariant? variant)
        {
            variant = null;
            string relativePath = GetRelativePath(soundsDir, audioPath);
            FMOD.System system = RuntimeManager.CoreSystem;

            RESULT result = system.createSound(audioPath, MODE.CREATESAMPLE, out Sound sound2D);
            if (result != RESULT.OK)
            {
                Log.LogError($"FMOD createSound (2D) failed for {relativePath}: {result}");
                return false;
            }

            result = system.createSound(audioPath, MODE.CREATESAMPLE | MODE._3D | MODE._3D_LINEARROLLOFF, out Sound sound3D);
            if (result != RESULT.OK)
            {
                Log.LogError($"FMOD createSound (3D) failed for {relativePath}: {result}");
                // The 2D sound is released when the 3D load fails, so that failed file leaves no
                // FMOD sound behind.
                sound2D.release();
                return false;
            }

            sound3D.set3DMinMaxDistance(Audio3DMinDistance, Audio3DMaxDistance);

            variant = new SoundVariant
            {
                RelativePath = relativePath,
                Sound2D = sound2D,
                Sound3D = sound3D
            };
            return true;
        }

        /// <summary>
        /// Matches on the final extension only, so "clip.wav.bak" is rejected.
        /// </summary>
        private static bool IsSupportedAudioFile(string path)
        {
            string ext = Path.GetExtension(path);
            return SupportedExtensions.Any(supported => string.Equals(ext, supported, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Cuts the root prefix by length and trims leading separators. It assumes fullPath starts
        /// with rootDir, which holds because every path passed in comes from enumerating under
        /// soundsDir. For example, root "Sounds" and "Sounds\VoicePack1\JumpGrunt\a.wav" give
        /// "VoicePack1/JumpGrunt/a.wav".
        /// </summary>
        private static string GetRelativePath(string rootDir, string fullPath)
        {
            return fullPath.Substring(rootDir.Length)
                .TrimStart(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)
                .Replace('\\', '/');
        }

        /// <summary>
        /// Clamps first, so negative power uses LightTap and anything above 1 uses FullPower. For
        /// example, 0.6 fails 0.25 and 0.5, then passes 0.75, giving StrongGrunt.
        /// </summary>
        private static string GetSwingTierFolder(float normalizedPower)
        {
            float power = Mathf.Clamp01(normalizedPower);
            foreach ((string folder, float maxNormalizedPower) in SwingPowerTiers)
            {
                if (power <= maxNormalizedPower)
                    return folder;
            }

            // Reached only when no bound matched; it returns the top tier in that case.
            return SwingPowerTiers[SwingPowerTiers.Length - 1].Folder;
        }

        /// <summary>
        /// Maps a requested pack to one with audio on this machine. The id is clamped to 1–9 and
        /// kept if it has clips. Otherwise it falls back to 1 when pack 1 has clips. If neither has
        /// clips, the clamped id is returned and the later lookup simply finds nothing. The warning
        /// is logged on every call that falls back.
        /// </summary>
        private static int ResolveVoicePackId(int requestedPackId)
        {
            int packId = Mathf.Clamp(requestedPackId, 1, MaxPackCount);
            if (PackHasAnyClips(packId))
                return packId;

            if (packId != 1 && PackHasAnyClips(1))
            {
                Log?.LogWarning($"Voice pack {packId} is not installed locally; falling back to VoicePack1.");
                return 1;
            }

            return packId;
        }

        /// <summary>
        /// The trailing "/" in the prefix keeps VoicePack1 from matching keys that belong to other
        /// ids starting with 1. For taunts, the pack counts if it has any emote entry, even one
        /// with an empty list.
        /// </summary>
        private static bool PackHasAnyClips(int packId)
        {
            string packPrefix = VoicePackPrefix + packId + "/";
            return _swingPools.Keys.Any(k => k.StartsWith(packPrefix, StringComparison.OrdinalIgnoreCase)) ||
                   _jumpPools.ContainsKey(packId) ||
                   _knockedPools.ContainsKey(packId) ||
                   _divePools.ContainsKey(packId) ||
                   (_tauntPools.TryGetValue(packId, out var taunts) && taunts.Count > 0);
        }

        /// <summary>
        /// Pools of size 0 or 1 give index 0 without hashing. Otherwise the index mixes the player
        /// guid, the emote id and the current network time in milliseconds, so it varies between
        /// taunts.
        /// </summary>
        internal static int PickRandomTauntClipIndex(ulong playerGuid, int emoteId, int poolSize)
        {
            if (poolSize <= 1)
                return 0;

            // Multiplication binds before XOR, so this is (timeMs * 31) ^ (emoteId * 17). The cast
            // is unchecked, so large times wrap instead of throwing.
            int salt = unchecked((int)(NetworkTime.time * 1000d)) * 31 ^ emoteId * 17;
            return PickDeterministicClipIndex(playerGuid, (uint)emoteId, default, salt, poolSize);
        }

        /// <summary>
        /// Folds both 32-bit halves of each guid, the ItemUseId hash and the salt into one int
        /// using the multiply-by-31 pattern. The result depends only on these arguments, so
        /// machines that pass the same values get the same index. poolSize 0 or less returns 0.
        /// </summary>
        internal static int PickDeterministicClipIndex(ulong primaryGuid, ulong secondaryGuid, ItemUseId itemUseId, int salt, int poolSize)
        {
            if (poolSize <= 0)
                return 0;

            int hash = unchecked(17 * 31 +
                (int)(primaryGuid & 0xffffffff));
            hash = unchecked(hash * 31 + (int)(primaryGuid >> 32));
            hash = unchecked(hash * 31 + (int)(secondaryGuid & 0xffffffff));
            hash = unchecked(hash * 31 + (int)(secondaryGuid >> 32));
            hash = unchecked(hash * 31 + itemUseId.GetHashCode());
            hash = unchecked(hash * 31 + salt);
            // The absolute value keeps the remainder in 0 to poolSize − 1. For example, a hash of
            // −10 with a pool of 4 gives 10 % 4 = 2.
            return Mathf.Abs(hash) % poolSize;
        }

        /// <summary>
        /// The size comes from the pack after fallback, so it matches what PickDiveGrunt will
        /// actually index into.
        /// </summary>
        internal static int GetDiveGruntPoolSize(int voicePackId)
        {
            int packId = ResolveVoicePackId(voicePackId);
            return _divePools.TryGetValue(packId, out var variants) ? variants.Count : 0;
        }

        /// <summary>
        /// Returns 0 both when the pack has no taunts and when this emote has none.
        /// </summary>
        internal static int GetTauntPoolSize(int voicePackId, int emoteId)
        {
            int packId = ResolveVoicePackId(voicePackId);
            if (!_tauntPools.TryGetValue(packId, out var emotePools))
                return 0;
            return emotePools.TryGetValue(emoteId, out var variants) ? variants.Count : 0;
        }

        internal static SoundVariant? PickDiveGrunt(int voicePackId, int clipIndex = -1)
        {
            return PickFromSimplePool(_divePools, voicePackId, clipIndex, "dive");
        }

        /// <summary>
        /// Resolves the pack, then the emote list. A missing or empty list gives null, which is
        /// logged only at debug level.
        /// </summary>
        internal static SoundVariant? PickTaunt(int voicePackId, int emoteId, int clipIndex = -1)
        {
            int packId = ResolveVoicePackId(voicePackId);
            if (!_tauntPools.TryGetValue(packId, out var emotePools) ||
                !emotePools.TryGetValue(emoteId, out var variants) ||
                variants.Count == 0)
            {
                Log?.LogDebug($"No taunt clips for VoicePack{packId} emote {emoteId}");
                return null;
            }

            // A non-negative clipIndex wraps into range, so index 7 in a pool of 3 selects item 1.
            // A negative index, the default, picks at random. The other pick methods in this class
            // apply the same rule.
            int index = clipIndex >= 0 ? clipIndex % variants.Count : _rng.Next(variants.Count);
            return variants[index];
        }

        /// <summary>
        /// Shared by the dive pool. The label only appears in the debug log line.
        /// </summary>
        private static SoundVariant? PickFromSimplePool(Dictionary<int, List<SoundVariant>> pools, int voicePackId, int clipIndex, string label)
        {
            int packId = ResolveVoicePackId(voicePackId);
            if (pools.TryGetValue(packId, out var variants) && variants.Count > 0)
            {
                int index = clipIndex >= 0 ? clipIndex % variants.Count : _rng.Next(variants.Count);
                return variants[index];
            }

            Log?.LogDebug($"No {label} clips for VoicePack{packId}");
            return null;
        }

        /// <summary>
        /// Uses the same tier mapping as PickSwingClipIndex, so an index chosen there lands in the
        /// same list when the same power is passed here.
        /// </summary>
        internal static SoundVariant? PickSwingGrunt(int voicePackId, float normalizedPower, int clipIndex = -1)
        {
            int packId = ResolveVoicePackId(voicePackId);
            string key = VoicePackPrefix + packId + "/" + GetSwingTierFolder(normalizedPower);
            if (_swingPools.TryGetValue(key, out var variants) && variants.Count > 0)
            {
                int index = clipIndex >= 0 ? clipIndex % variants.Count : _rng.Next(variants.Count);
                return variants[index];
            }

            Log?.LogDebug($"No swing clips for {key}");
            return null;
        }

        /// <summary>
        /// Picks the index only; the caller sends it and later plays it. It returns 0 when the tier
        /// has no clips.
        /// </summary>
        private static int PickSwingClipIndex(int voicePackId, float normalizedPower)
        {
            int packId = ResolveVoicePackId(voicePackId);
            string key = VoicePackPrefix + packId + "/" + GetSwingTierFolder(normalizedPower);
            if (_swingPools.TryGetValue(key, out var variants) && variants.Count > 0)
                return _rng.Next(variants.Count);
            return 0;
        }

        /// <summary>
        /// Prefers the pack's Overcharged clips and falls back to FullPower. Returns null if the
        /// resolved pack has neither.
        /// </summary>
        private static List<SoundVariant>? GetOverchargePool(int voicePackId)
        {
            int packId = ResolveVoicePackId(voicePackId);
            string basePath = VoicePackPrefix + packId + "/";

            if (_swingPools.TryGetValue(basePath + OverchargedTierFolder, out var overcharged) && overcharged.Count > 0)
                return overcharged;

            if (_swingPools.TryGetValue(basePath + FullPowerTierFolder, out var fullPower) && fullPower.Count > 0)
                return fullPower;

            return null;
        }

        /// <summary>
        /// A null pool gives index 0, which is harmless because PickOverchargeGrunt then returns
        /// null.
        /// </summary>
        internal static int PickOverchargeClipIndex(int voicePackId)
        {
            var pool = GetOverchargePool(voicePackId);
            return pool == null ? 0 : _rng.Next(pool.Count);
        }

        private static SoundVariant? PickOverchargeGrunt(int voicePackId, int clipIndex = -1)
        {
            var pool = GetOverchargePool(voicePackId);
            if (pool == null)
            {
                Log?.LogDebug($"No overcharged/full-power swing clips for VoicePack{voicePackId}");
                return null;
            }

            int index = clipIndex >= 0 ? clipIndex % pool.Count : _rng.Next(pool.Count);
            return pool[index];
        }

        /// <summary>
        /// Plays a jump or overcharge grunt. Only Overcharge selects the overcharge pool; every
        /// other kind uses the jump pool. It stops immediately before Start has loaded pools.
        /// </summary>
        internal static void PlayEventGrunt(PlayerAudio playerAudio, GruntEventKind kind)
        {
            if (!_poolsReady || playerAudio == null)
                return;

            ulong guid = GetPlayerGuid(playerAudio);
            int packId = GetVoicePackId(playerAudio);
            int clipIndex = -1;

            // The local player only peeks at its pending choice and keeps its own configured pack.
            // A remote player consumes the pending choice, and the pack carried in it overrides
            // the registry value. With no pending choice, clipIndex stays −1 and the clip is
            // random.
            if (IsLocalPlayer(playerAudio))
            {
                if (VoicePackRegistry.TryPeekPending(kind, guid, out GruntChoice peek))
                    clipIndex = peek.ClipIndex;
            }
            else if (VoicePackRegistry.TryConsumePending(kind, guid, out GruntChoice pending))
            {
                packId = pending.PackId;
                clipIndex = pending.ClipIndex;
            }

            SoundVariant? variant = kind == GruntEventKind.Overcharge
                ? PickOverchargeGrunt(packId, clipIndex)
                : PickJumpGrunt(packId, clipIndex);

            GruntAudio.PlayMovementGrunt(playerAudio, variant);
        }

        /// <summary>
        /// Returns a random index into the resolved pack's jump pool, or 0 when that pool is empty.
        /// </summary>
        internal static int PickJumpClipIndex(int voicePackId)
        {
            int packId = ResolveVoicePackId(voicePackId);
            return _jumpPools.TryGetValue(packId, out var variants) && variants.Count > 0
                ? _rng.Next(variants.Count) : 0;
        }

        private static SoundVariant? PickJumpGrunt(int voicePackId, int clipIndex = -1)
        {
            int packId = ResolveVoicePackId(voicePackId);
            if (_jumpPools.TryGetValue(packId, out var variants) && variants.Count > 0)
            {
                int index = clipIndex >= 0 ? clipIndex % variants.Count : _rng.Next(variants.Count);
                return variants[index];
            }

            Log?.LogDebug($"No jump clips for VoicePack{packId}");
            return null;
        }

        /// <summary>
        /// Returns 0 when the reflection handles are missing, the vfx data is null, or the pack has
        /// no knocked clips. Otherwise the index comes from the knockout's star counts, not from
        /// randomness.
        /// </summary>
        private static int PickKnockedClipIndexFromMovement(PlayerMovement movement, int voicePackId)
        {
            if (movement == null || KnockedOutVfxDataProperty == null ||
                KnockedOutTotalStarCountField == null || KnockedOutColoredStarCountField == null)
                return 0;

            object vfxData = KnockedOutVfxDataProperty.GetValue(movement, null);
            if (vfxData == null)
                return 0;

            // The field values are cast directly to int, so these fields must hold int values.
            int totalStars = (int)KnockedOutTotalStarCountField.GetValue(vfxData);
            int coloredStars = (int)KnockedOutColoredStarCountField.GetValue(vfxData);
            int packId = ResolveVoicePackId(voicePackId);
            if (!_knockedPools.TryGetValue(packId, out var pool) || pool.Count == 0)
                return 0;

            // For example, 5 total stars and 2 coloured with a pool of 4 gives (5 × 31 + 2) % 4 =
            // 157 % 4 = 1.
            return Math.Abs(totalStars * 31 + coloredStars) % pool.Count;
        }

        private static SoundVariant? PickKnockedGrunt(int voicePackId, int clipIndex = -1)
        {
            int packId = ResolveVoicePackId(voicePackId);
            if (_knockedPools.TryGetValue(packId, out var variants) && variants.Count > 0)
            {
                int index = clipIndex >= 0 ? clipIndex % variants.Count : _rng.Next(variants.Count);
                return variants[index];
            }

            Log?.LogDebug($"No knocked clips for VoicePack{packId}");
            return null;
        }

        /// <summary>
        /// Mirror's isLocalPlayer flag is checked first. As a fallback, the object is compared with
        /// the game's local golfer, so either source can mark the local player. A null argument
        /// returns false.
        /// </summary>
        internal static bool IsLocalPlayer(PlayerAudio playerAudio)
        {
            if (playerAudio != null && playerAudio.isLocalPlayer)
                return true;

            var localGolfer = GameManager.LocalPlayerAsGolfer;
            return localGolfer != null && playerAudio != null &&
                   playerAudio.gameObject == localGolfer.gameObject;
        }

        /// <summary>
        /// Hooks on the game's internal swing playback, which every client runs for every swing.
        /// </summary>
        internal static class SwingGruntPatch
        {
            /// <summary>
            /// Covers encoded values that arrive here without passing through the RPC hook. The
            /// pack is captured and the power stripped, so the game's own sound and the postfix see
            /// real power.
            /// </summary>
            internal static void StripEncodedPackPrefix(PlayerAudio __instance, ref float normalizedPower)
            {
                if (__instance == null)
                    return;

                if (!VoicePackRegistry.LooksEncoded(normalizedPower))
                    return;

                VoicePackRegistry.CaptureFromEncodedPower(GetPlayerGuid(__instance), normalizedPower);
                normalizedPower = VoicePackRegistry.StripPackFromPower(normalizedPower);
            }

            /// <summary>
            /// Receives normalizedPower after the prefix has rewritten it, so the tier is chosen
            /// from the stripped power.
            /// </summary>
            internal static void Postfix(PlayerAudio __instance, float normalizedPower)
            {
                if (!_poolsReady || __instance == null)
                    return;

                ulong guid = GetPlayerGuid(__instance);
                int clipIndex = -1;
                // A pending index (stored by EncodeLocalPackPrefix for the sender, or by the
                // registry capture) is consumed here, so each index is used for one swing only.
                // Without one, a random clip is picked.
                if (VoicePackRegistry.TryConsumePendingSwingClipIndex(guid, out int pending))
                    clipIndex = pending;

                int packId = GetVoicePackId(__instance);
                GruntAudio.PlayMovementGrunt(__instance, PickSwingGrunt(packId, normalizedPower, clipIndex));
            }
        }

        internal static class JumpGruntPatch
        {
            internal static void Postfix(PlayerAudio __instance)
            {
                PlayEventGrunt(__instance, GruntEventKind.Jump);
            }
        }

        /// <summary>
        /// The pack comes from the usual lookup. The clip comes from the star counts of the
        /// knockout rather than from network data.
        /// </summary>
        internal static class KnockedGruntPatch
        {
            internal static void Postfix(PlayerAudio __instance)
            {
                if (!_poolsReady || __instance == null)
                    return;

                int packId = GetVoicePackId(__instance);
                var movement = __instance.GetComponentInParent<PlayerMovement>();
                int clipIndex = PickKnockedClipIndexFromMovement(movement, packId);
                GruntAudio.PlayMovementGrunt(__instance, PickKnockedGrunt(packId, clipIndex));
            }
        }

        /// <summary>
        /// A lazy iterator: nothing is scanned until the caller enumerates it. It returns the ids
        /// of folders named VoicePack followed by a number from 1 to 9, sorted ascending.
        /// </summary>
        private static IEnumerable<int> DiscoverPackIds(string soundsDir)
        {
            if (!Directory.Exists(soundsDir))
                yield break;

            var found = new List<int>();
            foreach (string dir in Directory.GetDirectories(soundsDir))
            {
                string packFolder = Path.GetFileName(dir);
                if (!packFolder.StartsWith(VoicePackPrefix, StringComparison.OrdinalIgnoreCase))
                    continue;

                // int.TryParse accepts leading zeros, so "VoicePack3" and "VoicePack03" both give
                // 3, and that id is then yielded twice. Names with non-numeric suffixes are
                // skipped without a warning.
                if (!int.TryParse(packFolder.Substring(VoicePackPrefix.Length), out int packId))
                    continue;

                if (packId < 1 || packId > MaxPackCount)
                {
                    Log?.LogWarning($"Ignoring {packFolder}: pack id must be 1–{MaxPackCount}.");
                    continue;
                }

                found.Add(packId);
            }

            // Sorting makes the packs load in ascending id order regardless of the order in which
            // the file system lists the folders.
            found.Sort();
            foreach (int packId in found)
                yield return packId;
        }
    }
}
