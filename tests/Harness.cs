/*
 * Starts the built programs under mono with a private temporary home and environment, collects
 * their output, and cleans up afterwards. A Harness owns one temp folder whose "home" subfolder
 * becomes XDG_DATA_HOME. It keeps an Env dictionary applied to every process it starts and a list
 * of processes that Dispose kills. Serve starts the stub server through the same Start path and
 * records it by URL. Proc wraps one started process: it queues its stdout and stderr lines as they
 * arrive, and lets a test wait for a line after a mark or send a line on standard input and read
 * the answer. Changes to Env only reach processes started after them.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LauncherTests
{
    // Runs the built programs (bin/) under mono, as the README starts them, each in its own home folder.
    public class Harness : IDisposable
    {
        /// <summary>
        /// Shared by every test. Bin is the folder whose Launcher.exe, LauncherPatcher.exe and
        /// stubs/ subfolder the tests run.
        /// </summary>
        public static readonly string Root = FindRoot();
        public static readonly string Bin = Path.Combine(Root, "bin");
        /// <summary>
        /// A fresh folder per Harness, so tests never see each other's files. The "N" format gives
        /// 32 hex digits with no dashes.
        /// </summary>
        public readonly string Dir = Path.Combine(Path.GetTempPath(), "launcher-tests-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Copied into each process's environment at Start. A key set here overrides the inherited
        /// variable of the same name.
        /// </summary>
        public readonly Dictionary<string, string> Env = new Dictionary<string, string>();
        /// <summary>
        /// Keyed by the URL Serve returned, so a test can find and kill one server through that
        /// URL.
        /// </summary>
        public readonly Dictionary<string, Proc> Servers = new Dictionary<string, Proc>();
        private readonly List<Process> processes = new List<Process>();

        public Harness()
        {
            Directory.CreateDirectory(Dir);
            // Points the programs' data folders under Dir/home, which Home() builds paths into.
            Env["XDG_DATA_HOME"] = Path.Combine(Dir, "home");
            Env["MONO_IOMAP"] = "all";
            Env["LAUNCHER_JWT_SECRET"] = "test secret";
            // The stubs' bin folder comes first, so a program name found there wins over the
            // system's. The user's dotnet tools folder follows, then the inherited PATH.
            Env["PATH"] = Path.Combine(Root, "stubs", "bin") + ":" + Environment.GetEnvironmentVariable("HOME") + "/.dotnet/tools:" + Environment.GetEnvironmentVariable("PATH");
        }

        /// <summary>
        /// Walks up parent folders until one holds Launcher.slnx. TrimEnd('/') makes
        /// GetDirectoryName drop the last folder name rather than just a trailing slash.
        /// </summary>
        static string FindRoot()
        {
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(dir, "Launcher.slnx"))) dir = Path.GetDirectoryName(dir.TrimEnd('/'));
            return dir;
        }

        /// <summary>
        /// For example, Home("a", "b") gives Dir/home/a/b. With no parts it is the home folder
        /// itself.
        /// </summary>
        public string Home(params string[] parts) { return Path.Combine(new[] { Dir, "home" }.Concat(parts).ToArray()); }

        /// <summary>
        /// Each file is created together with its subfolders and holds the text "name file". For
        /// example, Folder("mods", "42/mod.txd") writes "mods 42/mod.txd". Tests compare against
        /// that text to tell which folder a copy came from. Calling again with the same name
        /// overwrites the listed files and keeps the others.
        /// </summary>
        public string Folder(string name, params string[] files)
        {
            string folder = Path.Combine(Dir, name);
            Directory.CreateDirectory(folder);
            foreach (string file in files)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(folder, file)));
                File.WriteAllText(Path.Combine(folder, file), name + " " + file);
            }
            return folder;
        }

        public Proc Start(string exe, string args)
        {
            // The exe path is quoted, and args are passed as given. Standard input is redirected
            // so that Page and "exit" can write to it.
            var info = new ProcessStartInfo("mono", "\"" + exe + "\" " + args)
            {
                UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true, WorkingDirectory = Dir
            };
            foreach (var e in Env) info.EnvironmentVariables[e.Key] = e.Value;
            var proc = new Proc(Process.Start(info));
            // Tracked so that Dispose kills the process if it is still running.
            processes.Add(proc.Process);
            return proc;
        }

        // A stand-in server (stubs/StubServer) on a free port; returns its URL.
        public string Serve(string mode, params string[] args)
        {
            // Binding port 0 lets the system pick a free loopback port. The listener is stopped so
            // the stub server can bind that port itself.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            string url = "http://127.0.0.1:" + port;
            // Each extra argument is wrapped in quotes, so paths with spaces stay one argument.
            Servers[url] = Start(Path.Combine(Bin, "stubs", "StubServer.exe"), port + " " + mode + " " + string.Join(" ", args.Select(a => "\"" + a + "\"")));
            // Waits for the server's "Serving" line, so the URL is reachable before it is
            // returned.
            Servers[url].WaitFor("Serving");
            return url;
        }

        public static string MD5Of(string path)
        {
            // Lowercase hex with no dashes. Tests only compare two such values with each other.
            using (var md5 = MD5.Create()) return BitConverter.ToString(md5.ComputeHash(File.ReadAllBytes(path))).Replace("-", "").ToLowerInvariant();
        }

        // A bearer token as the launcher's TokenResourceRequestHandler checks it.
        public static string Token(string uid, long exp, string secret = "test secret", string iss = "prv-ms-auth")
        {
            // base64url without padding: "+" and "/" become "-" and "_", and trailing "=" are
            // dropped.
            Func<byte[], string> b64 = b => Convert.ToBase64String(b).TrimEnd('=').Replace('+', '-').Replace('/', '_');
            string body = b64(Encoding.UTF8.GetBytes("{\"alg\":\"HS512\"}")) + "." + b64(Encoding.UTF8.GetBytes("{\"uid\":\"" + uid + "\",\"iss\":\"" + iss + "\",\"exp\":" + exp + "}"));
            // Appends an HMAC-SHA512 signature over the "header.payload" text, keyed by the UTF-8
            // bytes of secret, matching the HS512 header.
            using (var hmac = new HMACSHA512(Encoding.UTF8.GetBytes(secret))) return body + "." + b64(hmac.ComputeHash(Encoding.UTF8.GetBytes(body)));
        }

        /// <summary>
        /// Polls every 100 ms. The deadline is checked only after a failed check, so a condition
        /// that turns true just at the end still passes.
        /// </summary>
        public static void Eventually(Func<bool> condition, string what, int seconds = 20)
        {
            var until = DateTime.Now.AddSeconds(seconds);
            while (!condition())
            {
                if (DateTime.Now > until) throw new Xunit.Sdk.XunitException("Timed out waiting for " + what);
                Thread.Sleep(100);
            }
        }

        public void Dispose()
        {
            // Kills every process this harness started that is still running. gta_sa processes are
            // not started through Start, so they are killed by name, machine-wide. Errors are
            // swallowed so the rest of the cleanup still runs.
            foreach (var p in processes) try { if (!p.HasExited) p.Kill(); } catch { }
            foreach (var p in Process.GetProcessesByName("gta_sa")) try { p.Kill(); } catch { }
            try { Directory.Delete(Dir, true); } catch { }
        }
    }

    /// <summary>
    /// Output and error lines share one queue in arrival order, so the indices used by Mark and
    /// WaitFor count both streams.
    /// </summary>
    public class Proc
    {
        public readonly Process Process;
        private readonly ConcurrentQueue<string> lines = new ConcurrentQueue<string>();

        public Proc(Process process)
        {
            Process = process;
            // A null Data marks the end of a stream and is not queued.
            process.OutputDataReceived += (s, e) => { if (e.Data != null) lines.Enqueue(e.Data); };
            process.ErrorDataReceived += (s, e) => { if (e.Data != null) lines.Enqueue(e.Data); };
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
        }

        /// <summary>
        /// Returns a snapshot array, so callers can enumerate it while more lines keep arriving.
        /// </summary>
        public IEnumerable<string> Lines { get { return lines.ToArray(); } }

        /// <summary>
        /// The count of lines so far. Passing it as "from" to WaitFor ignores all earlier output.
        /// </summary>
        public int Mark { get { return Lines.Count(); } }

        public string WaitFor(string text, int from = 0, int seconds = 30)
        {
            string found = null;
            // Scans from index "from" on each poll and keeps the first match. The timeout message
            // is built once at the call, so it lists only the lines seen before waiting began,
            // each cut to 200 characters.
            Harness.Eventually(() => (found = Lines.Skip(from).FirstOrDefault(l => l.Contains(text))) != null, "'" + text + "' in:\n" + string.Join("\n", Lines.Select(l => l.Length > 200 ? l.Substring(0, 200) : l)), seconds);
            return found;
        }

        public int Exit(int seconds = 30)
        {
            // Fails the test instead of hanging. ExitCode is read only after a confirmed exit.
            Assert.True(Process.WaitForExit(seconds * 1000), "the process should have exited");
            return Process.ExitCode;
        }

        // Types a line on the page (the CefSharp stand-in's standard input) and waits for the call's answer.
        public string Page(string line)
        {
            // The mark is taken before writing, so an answer to an earlier identical call is not
            // matched.
            int before = Mark;
            Process.StandardInput.WriteLine(line);
            // The answer is found by the call's first word. For example, "saveLanguage en" waits
            // for "[page] saveLanguage".
            string answer = WaitFor("[page] " + line.Split(' ')[0], before);
            // Returns what follows the first "-> ". For example, "[page] requestInfo -> {...}"
            // gives "{...}".
            return answer.Substring(answer.IndexOf("-> ") + 3);
        }
    }
}
