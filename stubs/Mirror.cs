/*
 * Stand-in for the Mirror networking library (not the real one). A call that crosses to another
 * machine leaves this process as one line on standard output and arrives as one line on standard
 * input (see NetworkLines), so processes joined by pipes are a client, a host and another client.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace Mirror
{
    public class NetworkBehaviour : MonoBehaviour
    {
        public bool isLocalPlayer { get; set; }
        public bool isClient { get; set; }
        public bool isServer { get; set; }
        public uint netId { get; set; }
    }

    /// <summary>The server's end of one client's connection; the game stand-in only passes it along.</summary>
    public class NetworkConnectionToClient
    {
    }

    public static class NetworkServer
    {
        /// <summary>True in the process that is the host.</summary>
        public static bool active { get; set; }
    }

    public static class NetworkTime
    {
        private static readonly Stopwatch Clock = Stopwatch.StartNew();

        /// <summary>Seconds since this process started; each process keeps its own time.</summary>
        public static double time => Clock.Elapsed.TotalSeconds;
    }

    /// <summary>
    /// The wire: "Method netId arg ..." lines. Receive runs the method on the object with that
    /// netId; the host also passes every line on to its other clients, except a command, whose
    /// own RPC sends what the clients get.
    /// </summary>
    public static class NetworkLines
    {
        public static TextWriter Output { get; set; } = Console.Out;

        public static void Send(NetworkBehaviour target, string method, params object[] args)
        {
            Output.WriteLine(string.Join(" ", new object[] { method, target.netId }.Concat(args)
                .Select(arg => Convert.ToString(arg, CultureInfo.InvariantCulture))));
            Output.Flush();
        }

        public static void Receive(string line, Func<uint, NetworkBehaviour> findOrSpawn)
        {
            var words = new Queue<string>(line.Split(' ', StringSplitOptions.RemoveEmptyEntries));
            string methodName = words.Dequeue();
            NetworkBehaviour target = findOrSpawn(uint.Parse(words.Dequeue(), CultureInfo.InvariantCulture));
            MethodInfo method = target.GetType().GetMethod(methodName);
            // A connection is not written on the wire: the receiver knows who sent the line.
            object[] args = method.GetParameters().Select(parameter => parameter.ParameterType == typeof(NetworkConnectionToClient)
                ? new NetworkConnectionToClient()
                : parameter.ParameterType.IsEnum
                    ? Enum.Parse(parameter.ParameterType, words.Dequeue())
                    : Convert.ChangeType(words.Dequeue(), parameter.ParameterType, CultureInfo.InvariantCulture)).ToArray();
            if (NetworkServer.active && !methodName.StartsWith("Cmd"))
            {
                Output.WriteLine(line);
                Output.Flush();
            }
            method.Invoke(target, args);
        }
    }
}
