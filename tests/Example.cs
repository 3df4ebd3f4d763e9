using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace VoiceGrunts.Tests
{
    /// <summary>Runs the example, the host's part, as its own process: one plugin load per process.</summary>
    internal static class Example
    {
        /// <summary>A new plugin folder holding a copy of the shipped Sounds and, if given, a config file.</summary>
        internal static string PluginFolder(string config = null)
        {
            string folder = Directory.CreateTempSubdirectory("voicegrunts-").FullName;
            string shipped = Path.Combine(AppContext.BaseDirectory, "Sounds");
            foreach (string file in Directory.GetFiles(shipped, "*", SearchOption.AllDirectories))
                Write(folder, Path.Combine("Sounds", Path.GetRelativePath(shipped, file)), File.ReadAllBytes(file));
            if (config != null)
                File.WriteAllText(Path.Combine(folder, Plugin.ModGuid + ".cfg"), config);
            return folder;
        }

        internal static void Write(string folder, string relativePath, byte[] bytes)
        {
            string path = Path.Combine(folder, relativePath);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllBytes(path, bytes);
        }

        /// <summary>Runs "Example role folder id actions..." in the plugin folder with the given standard input.</summary>
        internal static (string Out, string Log) Run(string folder, string input, string role, uint id, params string[] actions)
        {
            var start = new ProcessStartInfo("dotnet")
            {
                WorkingDirectory = folder,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            foreach (string arg in new[] { Path.Combine(AppContext.BaseDirectory, "Example.dll"), role, folder, id.ToString() }.Concat(actions))
                start.ArgumentList.Add(arg);
            using Process process = Process.Start(start);
            process.StandardInput.Write(input);
            process.StandardInput.Close();
            var output = process.StandardOutput.ReadToEndAsync();
            string log = process.StandardError.ReadToEnd();
            process.WaitForExit();
            Assert.True(process.ExitCode == 0, log);
            return (output.Result, log);
        }

        /// <summary>The network line of a swing that the host sends on to its clients.</summary>
        internal static string Swing(uint id, float power) => $"RpcPlaySwing {id} {power.ToString(CultureInfo.InvariantCulture)} Normal\n";

        /// <summary>What FMOD played, in order: "Sounds/VoicePack1/JumpGrunt/jump1.wav 2D" or "... 3D".</summary>
        internal static string[] Plays(string log) =>
            Regex.Matches(log, @"\[FMOD\] playing (\S+ \dD)").Select(match => match.Groups[1].Value).ToArray();
    }
}
