using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using Jalrotec;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Jalrotec.Tests
{
    /// <summary>Boots the game through Game.Bootstrap on the stand-in, as the player does, and drives its frames.</summary>
    static class Harness
    {
        public static readonly string Repo = FindRepo();
        public static readonly List<string> Errors = new List<string>();
        static string FindRepo() { var d = new DirectoryInfo(AppContext.BaseDirectory); while (!File.Exists(Path.Combine(d.FullName, "Jalrotec.slnx"))) d = d.Parent; return d.FullName; }

        /// <summary>A new scene with the save in a scratch PlayerPrefs file; saved holds that file's JSON, if any.</summary>
        public static Game Boot(string saved = null)
        {
            PlayerLoop.Reset();
            Errors.Clear();
            Application.logMessageReceived += (m, s, t) => { if (t == LogType.Error || t == LogType.Exception || t == LogType.Assert) Errors.Add(m); };
            UnityEngine.Debug.Echo = false;
            Resources.Root = Path.Combine(Repo, "Assets");
            PlayerPrefs.File = Path.Combine(Path.GetTempPath(), "jalrotec-tests-" + Environment.ProcessId + ".json");
            File.Delete(PlayerPrefs.File);
            if (saved != null) { PlayerPrefs.SetString("jalrotec.save.v1", saved); PlayerPrefs.Save(); PlayerPrefs.File = PlayerPrefs.File; }
            PlayerLoop.Start(typeof(Game).Assembly);
            PlayerLoop.Frame();
            return Game.Instance;
        }
        public static void Frames(int count) { for (int i = 0; i < count; i++) PlayerLoop.Frame(); }
        public static void Seconds(float seconds) { float end = Time.realtimeSinceStartup + seconds; while (Time.realtimeSinceStartup < end) PlayerLoop.Frame(); }
        /// <summary>Types a line of keys for one frame, then lets go, as a player's key press.</summary>
        public static void Press(string keys) { Input.Type(keys); PlayerLoop.Frame(); Input.Type(""); PlayerLoop.Frame(); }
        /// <summary>The saved JSON in the scratch PlayerPrefs file.</summary>
        public static string Saved() { PlayerPrefs.File = PlayerPrefs.File; return PlayerPrefs.GetString("jalrotec.save.v1", null); }

        /// <summary>Runs the player program with the given flags and returns its exit code and output.</summary>
        public static (int code, string output) Player(string arguments, string input = "", int seconds = 600)
        {
            var start = new ProcessStartInfo("dotnet", "\"" + Path.Combine(AppContext.BaseDirectory, "UnityPlayer.dll") + "\" " + arguments)
            { RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false, WorkingDirectory = Repo };
            start.Environment["UNITY_PLAYERPREFS"] = Path.Combine(Path.GetTempPath(), "jalrotec-player-" + Guid.NewGuid() + ".json");
            using var process = Process.Start(start);
            var output = process.StandardOutput.ReadToEndAsync(); var errors = process.StandardError.ReadToEndAsync();
            process.StandardInput.Write(input); process.StandardInput.Close();
            if (!process.WaitForExit(seconds * 1000)) { process.Kill(true); return (-1, output.Result + errors.Result); }
            return (process.ExitCode, output.Result + errors.Result);
        }
    }
}
