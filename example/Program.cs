// The host's part: loads the plugin from a plugin folder through the chainloader stand-in, runs
// frames, spawns the local player (and remote players from network lines), and turns the
// arguments into the local player's actions. Standard output and input are the network.
using BepInEx;
using Mirror;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;

if (args.Length < 3 || (args[0] != "host" && args[0] != "client"))
    return Usage();

bool host = args[0] == "host";
NetworkServer.active = host;
Chainloader.LoadPlugin(typeof(VoiceGrunts.Plugin).Assembly, args[1]);
EngineLoop.RunFrame();

var players = new Dictionary<uint, PlayerAudio>();
PlayerAudio me = Spawn(uint.Parse(args[2]), true);
var networkManager = new GameObject("NetworkManager").AddComponent<BNetworkManager>();

if (!DoAll(new Queue<string>(args.Skip(3))))
    return Usage();

// Each line of standard input is a network line (it starts with the method's name) or more actions.
for (string line; Console.IsInputRedirected && (line = Console.In.ReadLine()) != null;)
{
    var words = new Queue<string>(line.Split(' ', StringSplitOptions.RemoveEmptyEntries));
    if (words.Count > 0 && char.IsUpper(words.Peek()[0]))
    {
        NetworkLines.Receive(line, id => players.TryGetValue(id, out PlayerAudio player) ? player : Spawn(id, false));
        EngineLoop.RunFrame();
    }
    else if (!DoAll(words))
        return Usage();
}
return 0;

// Runs the local player's actions, each followed by a frame; false at an unknown action.
bool DoAll(Queue<string> words)
{
    while (words.Count > 0)
    {
        switch (words.Dequeue())
        {
            case "swing": me.PlaySwingForAllClients(float.Parse(words.Dequeue(), CultureInfo.InvariantCulture), SwingType.Normal); break;
            case "jump": Act(nameof(PlayerAudio.PlayJumpInternal)); break;
            case "overcharge": Act(nameof(PlayerAudio.PlayOverchargeInternal)); break;
            case "dive": Act(nameof(PlayerAudio.PlayDiveInternal)); break;
            case "knockout": Act(nameof(PlayerAudio.PlayKnockout), int.Parse(words.Dequeue()), int.Parse(words.Dequeue())); break;
            case "taunt":
                // An emote is a one-shot: it starts, runs a frame and ends.
                Act(nameof(PlayerAudio.PlayEmoteInternal), Enum.Parse<Emote>(words.Dequeue(), true));
                EngineLoop.RunFrame();
                Act(nameof(PlayerAudio.PlayEmoteInternal), Emote.None);
                break;
            case "key": Input.PressKey(Enum.Parse<KeyCode>(words.Dequeue(), true)); break;
            case "stop": networkManager.OnStopClient(); break;
            default: return false;
        }
        EngineLoop.RunFrame();
    }
    return true;
}

// Runs one of the local player's actions here and sends it to the other processes.
void Act(string method, params object[] values)
{
    typeof(PlayerAudio).GetMethod(method).Invoke(me, values);
    NetworkLines.Send(me, method, values);
}

// Players stand 5 units apart along x, in the order they appear.
PlayerAudio Spawn(uint id, bool local)
{
    var gameObject = new GameObject($"Player{id}");
    gameObject.transform.position = new Vector3(players.Count * 5, 0, 0);
    var info = gameObject.AddComponent<PlayerInfo>();
    info.PlayerId = new PlayerId { Guid = id };
    gameObject.AddComponent<PlayerMovement>();
    var audio = gameObject.AddComponent<PlayerAudio>();
    info.PlayerAudio = audio;
    audio.netId = id;
    audio.isLocalPlayer = local;
    audio.isClient = true;
    audio.isServer = host;
    if (local)
        GameManager.LocalPlayerAsGolfer = gameObject.AddComponent<PlayerGolfer>();
    return players[id] = audio;
}

static int Usage()
{
    Console.Error.WriteLine("usage: Example host|client PLUGIN_FOLDER PLAYER_ID [swing POWER | jump | overcharge | dive | taunt EMOTE | knockout TOTAL COLORED | key KEY | stop] ...");
    return 2;
}
