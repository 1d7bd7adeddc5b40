using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Versioning;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

// The bridge is found in /proc, so the tests run on Linux only.
[assembly: SupportedOSPlatform("linux")]

namespace ChatTalk.McpRelay.Tests {
    /// <summary>The built relay, copied to a temporary folder and run under mono as its client runs it.</summary>
    sealed class Relay : IDisposable {
        public static readonly string Bridge = Built("Bridge");

        public readonly string Folder = Directory.CreateTempSubdirectory("relay").FullName;
        public readonly string Link = "t" + Guid.NewGuid().ToString("N");
        Process process;
        Task<string> pending;

        public Relay(string target) {
            // A target.txt left there by a start by hand is not this test's.
            foreach (string file in Directory.GetFiles(Built("Relay")))
                if (Path.GetFileName(file) != "target.txt")
                    File.Copy(file, Path.Combine(Folder, Path.GetFileName(file)));
            if (target != null) Target(target);
        }

        static string Built(string key) {
            return typeof(Relay).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>()
                .Single(a => a.Key == key).Value;
        }

        public void Target(string path) {
            File.WriteAllText(Path.Combine(Folder, "target.txt"), path);
        }

        /// <summary>A shell script named *.exe, which mono's Process.Start runs directly.</summary>
        public string Script(string name, string body) {
            string path = Path.Combine(Folder, name + ".exe");
            File.WriteAllText(path, "#!/bin/sh\n" + body + "\n");
            File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
            return path;
        }

        public Process Start() {
            return Start("--link", Link);
        }

        public Process Start(params string[] args) {
            ProcessStartInfo info = new ProcessStartInfo("mono") {
                RedirectStandardInput = true, RedirectStandardOutput = true,
            };
            info.ArgumentList.Add(Path.Combine(Folder, "AppBridgeRelay.exe"));
            foreach (string arg in args) info.ArgumentList.Add(arg);
            return process = Process.Start(info);
        }

        public void Send(string line) {
            process.StandardInput.WriteLine(line);
        }

        public void Close() {
            process.StandardInput.Close();
        }

        /// <summary>The next line the client gets.</summary>
        public JsonNode Next() {
            if (pending == null) pending = process.StandardOutput.ReadLineAsync();
            Assert.True(pending.Wait(10000), "no line from the relay");
            string line = pending.Result;
            pending = null;
            return JsonNode.Parse(line);
        }

        public int Exit() {
            Assert.True(process.WaitForExit(15000), "the relay did not exit");
            return process.ExitCode;
        }

        /// <summary>Bridge processes of this relay, found by their command line.</summary>
        public int[] Bridges() {
            return Directory.GetDirectories("/proc").Select(Path.GetFileName)
                .Where(pid => pid.All(char.IsDigit)).Where(pid => {
                    try {
                        string line = File.ReadAllText("/proc/" + pid + "/cmdline");
                        return line.Contains("--mcp-stdio\0--link\0" + Link + "\0");
                    } catch (IOException) { return false; }
                }).Select(int.Parse).ToArray();
        }

        /// <summary>Kills the bridge and waits until it has gone, and a moment more so the relay has seen it.</summary>
        public void KillBridge() {
            Process.GetProcessById(Assert.Single(Bridges())).Kill();
            for (int i = 0; i < 100 && Bridges().Length > 0; i++) Thread.Sleep(100);
            Assert.Empty(Bridges());
            Thread.Sleep(500);
        }

        public void Dispose() {
            try { if (process != null && !process.HasExited) process.Kill(true); } catch (Exception) { }
            try { Directory.Delete(Folder, true); } catch (Exception) { }
        }
    }
}
