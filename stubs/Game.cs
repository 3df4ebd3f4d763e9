/*
 * Stand-in for the game itself (not the real one): the player components and the audio methods
 * that VoiceGrunts hooks. Each method prints the game's own sound as "[Game] ..." and calls the
 * others the way the game does: the local player's PlaySwingForAllClients plays the swing
 * locally and sends the command; the command on the server sends RpcPlaySwing to the clients;
 * RpcPlaySwing on a client plays it through PlaySwingInternal. The hooked methods are not inlined,
 * so that Harmony can patch them.
 */
using Mirror;
using System;
using System.Runtime.CompilerServices;
using UnityEngine;

public enum SwingType
{
    Normal
}

public enum Emote
{
    None = 0,
    VictoryDance = 1,
    Facepalm = 2,
    GolfClap = 3,
    PointAndLaugh = 4,
    ThumbsUp = 5,
    VPose = 6,
    Wave = 7,
    Chicken = 8,
    FistPump = 9,
    HandsUp = 10
}

/// <summary>Names one use of an item; the hash is the same in every process.</summary>
public struct ItemUseId
{
    public ulong userGuid;
    public int index;

    public override int GetHashCode() => unchecked((int)userGuid * 31 + (int)(userGuid >> 32) * 17 + index);
}

public class PlayerId
{
    public ulong Guid;
}

public class PlayerInfo : MonoBehaviour
{
    public PlayerId PlayerId;
    public PlayerAudio PlayerAudio;
}

public struct KnockedOutVfxData
{
    public int totalStarCount;
    public int coloredStarCount;
}

public class PlayerMovement : MonoBehaviour
{
    public KnockedOutVfxData NetworkknockedOutVfxData { get; set; }
}

public class PlayerGolfer : MonoBehaviour
{
}

public static class GameManager
{
    public static PlayerGolfer LocalPlayerAsGolfer { get; set; }
}

public class BNetworkManager : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void OnStopClient() => Console.Error.WriteLine("[Game] client stopped");
}

public class PlayerAudio : NetworkBehaviour
{
    private PlayerInfo playerInfo;

    private void Awake() => playerInfo = GetComponent<PlayerInfo>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PlaySwingForAllClients(float normalizedPower, SwingType swingType)
    {
        PlaySwingInternal(normalizedPower, swingType);
        CmdPlaySwingForAllClients(normalizedPower, swingType, null);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CmdPlaySwingForAllClients(float normalizedPower, SwingType swingType, NetworkConnectionToClient sender)
    {
        if (!NetworkServer.active)
        {
            NetworkLines.Send(this, nameof(CmdPlaySwingForAllClients), normalizedPower, swingType);
            return;
        }

        RpcPlaySwing(sender, normalizedPower, swingType);
    }

    /// <summary>Sent to every client; the player who swung has played it already.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RpcPlaySwing(NetworkConnectionToClient connection, float normalizedPower, SwingType swingType)
    {
        if (NetworkServer.active)
            NetworkLines.Send(this, nameof(RpcPlaySwing), normalizedPower, swingType);
        if (!isLocalPlayer)
            PlaySwingInternal(normalizedPower, swingType);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PlaySwingInternal(float normalizedPower, SwingType swingType) => Play($"swing {normalizedPower} {swingType}");

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PlayJumpInternal() => Play("jump");

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PlayOverchargeInternal() => Play("overcharge");

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PlayDiveInternal() => Play("dive");

    /// <summary>Runs with the emote the player is doing each time it is synced, and with Emote.None when it ends.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PlayEmoteInternal(Emote emote) => Play($"emote {emote}");

    /// <summary>Sets the knockout's stars that the game syncs on PlayerMovement, then starts the knockout loop.</summary>
    public void PlayKnockout(int totalStarCount, int coloredStarCount)
    {
        GetComponent<PlayerMovement>().NetworkknockedOutVfxData = new KnockedOutVfxData { totalStarCount = totalStarCount, coloredStarCount = coloredStarCount };
        StartKnockoutLoopLocalOnly();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void StartKnockoutLoopLocalOnly() => Play("knockout loop");

    private void Play(string sound) => Console.Error.WriteLine($"[Game] player {playerInfo.PlayerId.Guid}: {sound}");
}
