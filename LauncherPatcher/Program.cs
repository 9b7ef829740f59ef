/*
 * Brings the files beside this patcher up to the build the update server names, and restarts
 * Launcher.exe if it was replaced. Main gets the version from version_launcher.json and reads that
 * branch's index.json, a map of relative path to MD5. It downloads each file whose local hash
 * differs, first renaming the present file with ".old" appended. A hidden PowerShell script
 * deletes those ".old" files after the patcher exits. The exit code is 0 without the flag or when
 * Launcher.exe is unchanged, 1 on a failed request or a caught exception, and 2 after a launcher
 * restart.
 */
using System;
using System.IO;
using System.Text;
using System.Diagnostics;
using System.Net.Http;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Security.Cryptography;
using Newtonsoft.Json;

namespace LauncherPatcher
{
    /// <summary>
    /// Only version is read; it names the branch folder, so "7" gives builds/main7.
    /// </summary>
    public class VersionConfig
    {
        public string version { get; set; }
    }

    class Program
    {
        /// <summary>
        /// Runs before Main, so Costura can resolve assemblies embedded in this exe when Main first
        /// needs them.
        /// </summary>
        static Program()
        {
            Costura.AssemblyLoader.Attach(true);
        }

        /// <summary>
        /// Both fields must be set before the first WriteCustomLog call, which reads them from the
        /// struct passed by ref.
        /// </summary>
        private struct PatcherLog
        {
            public string patcherLog;
            public string exePath;
        }

        static async Task<int> Main(string[] args)
        {
            // Without this flag followed by at least one more argument, the patcher exits with 0
            // and does nothing; the argument after the flag is never read.
            int tokenIndex = Array.IndexOf(args, "--v-Aslxm1_zQ3ask");

            if (tokenIndex == -1 || args.Length <= tokenIndex + 1)
            {
                return 0;
            }

            string baseLogPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Example Studio", "Logs");
            string todayFolder = Path.Combine(baseLogPath, DateTime.Now.ToString("dd-MM-yyyy"));

            if (!Directory.Exists(todayFolder))
                Directory.CreateDirectory(todayFolder);

            PatcherLog log;
            log.patcherLog = Path.Combine(todayFolder, "patcher_log.txt");
            log.exePath = Process.GetCurrentProcess().MainModule.FileName;

            string launcherDir = AppDomain.CurrentDomain.BaseDirectory;

            // The environment variable replaces the default server; paths starting with "/builds/"
            // are appended to it, so a trailing slash would give a double slash in every URL.
            string baseUrl = Environment.GetEnvironmentVariable("LAUNCHER_UPDATES_URL") ?? "https://api.launcher-updates.example";
            string versionUrl = baseUrl + "/builds/version_launcher.json";

            WriteCustomLog("HTTP", "SSL: OpenSSL/3.3.0 (Schannel)", ref log);
            WriteCustomLog("INIT", "Storage. Host: server1", ref log);

            bool launcherUpdated = false;
            string launcherExePath = Path.Combine(launcherDir, "Launcher.exe");
            List<string> filesToDelete = new List<string>();

            string oldLauncherPath = launcherExePath + ".old";
            if (File.Exists(oldLauncherPath)) filesToDelete.Add(oldLauncherPath);

            using (HttpClient client = new HttpClient())
            {
                client.Timeout = TimeSpan.FromSeconds(15);

                try
                {
                    HttpResponseMessage responseConfig = await client.GetAsync(versionUrl);
                    if (!responseConfig.IsSuccessStatusCode) return 1;

                    string configJson = await responseConfig.Content.ReadAsStringAsync();
                    VersionConfig serverConfig = JsonConvert.DeserializeObject<VersionConfig>(configJson);

                    if (serverConfig == null || string.IsNullOrEmpty(serverConfig.version)) return 1;

                    string currentVersion = serverConfig.version;
                    // Example: version "7" gives branch "main7" and the manifest URL
                    // <base>/builds/main7/index.json.
                    string targetBranch = "main" + currentVersion;
                    string manifestUrl = baseUrl + "/builds/" + targetBranch + "/index.json";

                    WriteCustomLog("INIT", "Branch. Key: " + targetBranch + "; Data: index.json", ref log);

                    HttpResponseMessage responseManifest = await client.GetAsync(manifestUrl);
                    if (!responseManifest.IsSuccessStatusCode) return 1;

                    string jsonContent = await responseManifest.Content.ReadAsStringAsync();
                    // Keys are relative paths with either slash. Values are MD5 hashes compared as
                    // exact strings with GetMD5's lowercase hex, so an uppercase hash on the
                    // server always causes a download.
                    Dictionary<string, string> serverManifest = JsonConvert.DeserializeObject<Dictionary<string, string>>(jsonContent);

                    if (serverManifest == null || serverManifest.Count == 0) return 1;

                    foreach (var fileEntry in serverManifest)
                    {
                        string relPath = fileEntry.Key.Replace("/", "\\");
                        string serverHash = fileEntry.Value;
                        string localPath = Path.Combine(launcherDir, relPath);

                        // A key such as "../x.dll", or an absolute path (which Path.Combine
                        // returns unchanged), resolves outside launcherDir and is logged and
                        // skipped.
                        if (!IsInsideFolder(launcherDir, localPath))
                        {
                            WriteCustomLog("CHECK", "Skip entry outside launcher folder. File: " + fileEntry.Key, ref log);
                            continue;
                        }

                        string urlRelPath = fileEntry.Key.Replace("\\", "/");
                        string downloadUrl = baseUrl + "/builds/" + targetBranch + "/" + urlRelPath;

                        WriteCustomLog("CHECK", "Push to check. File: " + localPath + "; Hash: " + serverHash, ref log);

                        // A missing file gives "" and an unreadable one "error"; neither matches a
                        // hash, so both are downloaded.
                        string localHash = GetMD5(localPath);
                        if (localHash != serverHash)
                        {
                            WriteCustomLog("CHECK", "[PATCHER]: Start Download. File: " + localPath, ref log);

                            // The whole body is read into memory before the disk is touched, so a
                            // failed or timed-out download leaves the local file as it was.
                            HttpResponseMessage fileResponse = await client.GetAsync(downloadUrl, HttpCompletionOption.ResponseHeadersRead);
                            if (!fileResponse.IsSuccessStatusCode) return 1;

                            byte[] fileData = await fileResponse.Content.ReadAsByteArrayAsync();
                            string localDir = Path.GetDirectoryName(localPath);
                            if (!Directory.Exists(localDir)) Directory.CreateDirectory(localDir);

                            // The present file is renamed rather than overwritten, since Windows
                            // lets a running exe be renamed but not overwritten. An older .old is
                            // deleted first because File.Move throws when the target exists.
                            if (File.Exists(localPath))
                            {
                                string oldPath = localPath + ".old";
                                if (File.Exists(oldPath)) File.Delete(oldPath);
                                File.Move(localPath, oldPath);
                                filesToDelete.Add(oldPath);
                            }

                            File.WriteAllBytes(localPath, fileData);
                            if (localPath.Equals(launcherExePath, StringComparison.OrdinalIgnoreCase)) launcherUpdated = true;
                            WriteCustomLog("CHECK", "Finish Download. Status: 0; File: " + localPath, ref log);
                        }
                    }
                }
                catch (Exception ex)
                {
                    WriteCustomLog("ERROR", ex.Message, ref log);
                    return 1;
                }
            }

            // The script waits two seconds, then tries up to 60 times, a second apart, to remove
            // each file. This lets files still held by this process or a launcher go once they are
            // released.
            if (filesToDelete.Count > 0)
            {
                string psCmd = "$ErrorActionPreference='SilentlyContinue'; Start-Sleep -Seconds 2; ";

                foreach (string file in filesToDelete)
                {
                    // Inside a single-quoted PowerShell string, a straight quote and each of these
                    // four curly quotes ends the string unless doubled; for example C:\it's\a.dll
                    // becomes 'C:\it''s\a.dll'.
                    string safePath = file.Replace("'", "''")
                        .Replace("\u2018", "\u2018\u2018").Replace("\u2019", "\u2019\u2019")
                        .Replace("\u201A", "\u201A\u201A").Replace("\u201B", "\u201B\u201B");
                    psCmd += $"$p='{safePath}'; for($i=0; $i -lt 60 -and (Test-Path -LiteralPath $p); $i++) {{ Remove-Item -LiteralPath $p -Force -ErrorAction SilentlyContinue; if(Test-Path -LiteralPath $p) {{ Start-Sleep -Seconds 1 }} }}; ";
                }

                string scriptPath = Path.Combine(Path.GetTempPath(), "LauncherPatcher-" + Guid.NewGuid().ToString("N") + ".ps1");
                // Written with a BOM so Windows PowerShell reads non-ASCII paths as UTF-8; the
                // last command deletes the script itself.
                File.WriteAllText(scriptPath, psCmd + "Remove-Item -LiteralPath $PSCommandPath -Force", new UTF8Encoding(true));

                ProcessStartInfo psi = new ProcessStartInfo();
                psi.FileName = "powershell.exe";
                // Bypass lets the unsigned temp script run; the process is started and not waited
                // for, so it keeps running after the patcher exits.
                psi.Arguments = "-NoProfile -NonInteractive -ExecutionPolicy Bypass -WindowStyle Hidden -File \"" + scriptPath + "\"";
                psi.CreateNoWindow = true;
                psi.WindowStyle = ProcessWindowStyle.Hidden;
                psi.UseShellExecute = false;
                Process.Start(psi);
            }

            if (launcherUpdated && File.Exists(launcherExePath))
            {
                ProcessStartInfo startInfo = new ProcessStartInfo();
                startInfo.FileName = launcherExePath;
                startInfo.WorkingDirectory = launcherDir;
                startInfo.UseShellExecute = true;
                Process.Start(startInfo);
            }

            return launcherUpdated ? 2 : 0;
        }

        private static void WriteCustomLog(string tag, string msg, ref PatcherLog log)
        {
            string line = string.Format("{0:HH:mm:ss} - [{1}::{2}] {3}\r\n", DateTime.Now, log.exePath, tag, msg);
            File.AppendAllText(log.patcherLog, line);
        }

        private static bool IsInsideFolder(string baseDir, string path)
        {
            string root = Path.GetFullPath(baseDir);
            // The trailing separator keeps a sibling such as C:\Launcher2 from matching the root
            // C:\Launcher; case is ignored, as in Windows paths.
            if (!root.EndsWith(Path.DirectorySeparatorChar.ToString())) root += Path.DirectorySeparatorChar;
            return Path.GetFullPath(path).StartsWith(root, StringComparison.OrdinalIgnoreCase);
        }

        private static string GetMD5(string path)
        {
            // Returns lowercase hex with no dashes, "" for a missing file, and "error" when the
            // file cannot be read, for example when it is locked.
            if (!File.Exists(path)) return "";
            try
            {
                using (MD5 md5 = MD5.Create())
                {
                    using (FileStream stream = File.OpenRead(path))
                    {
                        return BitConverter.ToString(md5.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
                    }
                }
            }
            catch
            {
                return "error";
            }
        }
    }
}
