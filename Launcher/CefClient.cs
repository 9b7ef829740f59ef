/*
 * Connects a browser-hosted launcher page to the local machine: it reads and writes two small JSON
 * settings files, picks the install folder, keeps the game files current and starts the game. Its
 * public methods take the page's requests and answer only by running JavaScript in the form's
 * browser through ExecuteJs, for example progress bars, popups and game-state flags. Most of the
 * work runs in PerformUpdateAndLaunch, which follows a fixed order: reach the server, fetch the
 * base manifest, merge workshop mod manifests, hash local files in parallel, download the files
 * that differ through temp files, and optionally start the game. The class state shared across
 * calls is the _isProcessing guard, the current _updateCts, the queued _workshopTasks and the
 * _accessToken that decides whether the user's mods are fetched.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using CefSharp;
using CefSharp.WinForms;
using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Launcher
{
    public class CefClient
    {
        private readonly Form1 _form;
        private bool _isReady = false;
        /// <summary>
        /// A single static client is shared by every request in the class. Only the reachability
        /// check puts its own time limit on a request.
        /// </summary>
        private static readonly HttpClient _httpClient = new HttpClient();
        /// <summary>
        /// The GAME_API_URL environment variable overrides the built-in base address. Every
        /// endpoint (index, manifest, game files, mod manifests, branch list) is formed by
        /// appending a path to this value.
        /// </summary>
        private static readonly string ApiUrl = Environment.GetEnvironmentVariable("GAME_API_URL") ?? "https://api.nordvale.example";
        private static readonly string ManifestUrl = ApiUrl + "/manifest.json";

        /// <summary>
        /// A new source is created at the start of each update run, so cancelUpdate only affects
        /// the run that started last.
        /// </summary>
        private CancellationTokenSource _updateCts;
        /// <summary>
        /// Set synchronously when PerformUpdateAndLaunch begins and cleared in its finally block.
        /// While it is set, startUpdate, gameCheck and gameStart do nothing, which stops a second
        /// run from starting over one already in progress.
        /// </summary>
        private bool _isProcessing = false;

        /// <summary>
        /// The lock object is static, so appends to the day's log file are serialized across all
        /// instances in this process, including calls from the parallel hash check.
        /// </summary>
        private static object _logLock = new object();

        /// <summary>
        /// A pending workshop request. The update run acts only on Action values "INSTALL" and
        /// "UNINSTALL", but it takes every queued task off the list, whatever its Action.
        /// </summary>
        public class WorkshopTask
        {
            public string Action { get; set; }
            public string ModId { get; set; }
        }

        /// <summary>
        /// The lowercase property name matches the JSON field, so Json.NET can fill it from the
        /// branch endpoint's reply. It holds the mod ids the signed-in user has active.
        /// </summary>
        public class MyModsResponse
        {
            public List<string> uid { get; set; }
        }

        /// <summary>
        /// Written by addWorkshopTask and read by the update run. Each access locks on the list
        /// itself.
        /// </summary>
        private List<WorkshopTask> _workshopTasks = new List<WorkshopTask>();

        /// <summary>
        /// Empty until sendAccessToken is called and null after logout. The update run asks the
        /// server for the user's mods only when this value is neither null nor empty.
        /// </summary>
        private string _accessToken = "";

        /// <summary>
        /// Maps a stored setting key to paths relative to the game folder. When that key is stored
        /// as false, IsFileProtected makes the update skip every file equal to a listed path or
        /// inside it as a folder, so user edits to those files are neither checked nor overwritten.
        /// </summary>
        private readonly Dictionary<string, string[]> _mtaFilesMapping = new Dictionary<string, string[]> {
            { "settings:can-change-weather", new[] { "data\\timecyc.dat" } },
            { "settings:can-change-particle", new[] { "models\\particle.txd" } },
            { "settings:can-change-cgui", new[] { "MTA\\cgui" } },
            { "settings:can-change-audio", new[] { "audio" } },
            { "settings:can-change-effects", new[] { "models\\effects.fxp" } },
            { "settings:can-change-vehicles", new[] { "models\\generic\\vehicle.txd" } },
            { "settings:can-change-grass", new[] { "models\\grass" } },
            { "settings:can-change-hud", new[] { "models\\hud.txd" } },
            { "settings:can-change-fonts", new[] { "models\\fonts.txd" } }
        };

        public CefClient(Form1 form)
        {
            _form = form;
        }

        /// <summary>
        /// Appends one line to cloud_log.txt inside a per-day folder under local app data, creating
        /// the folder when needed. Every failure is swallowed, so logging can never break a
        /// download.
        /// </summary>
        private void LogCloud(string message)
        {
            try
            {
                string folder = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "Nordvale Studio",
                    "Logs",
                    DateTime.Now.ToString("dd-MM-yyyy")
                );

                if (!Directory.Exists(folder)) Directory.CreateDirectory(folder);

                string path = Path.Combine(folder, "cloud_log.txt");
                // The line holds the time, the full path of the running executable tagged
                // ::DOWNLOAD, and the message. An example is "14:05:09 - [C:\app\x.exe::DOWNLOAD]
                // [FINISH] 0".
                string entry = $"{DateTime.Now.ToString("HH:mm:ss")} - [{System.Diagnostics.Process.GetCurrentProcess().MainModule.FileName}::DOWNLOAD] {message}{Environment.NewLine}";

                lock (_logLock)
                {
                    File.AppendAllText(path, entry);
                }
            }
            catch { }
        }

        /// <summary>
        /// Tasks are not deduplicated. They take effect at the start of the next update run, not
        /// immediately.
        /// </summary>
        public void addWorkshopTask(string action, string modId)
        {
            lock (_workshopTasks) _workshopTasks.Add(new WorkshopTask { Action = action, ModId = modId });
        }

        /// <summary>
        /// Kills the game, proxy and client processes by name, then tells the page the game is no
        /// longer running. If any kill throws, for example on access denied, the remaining kills
        /// and the page notification are skipped.
        /// </summary>
        public void gameStop()
        {
            try
            {
                foreach (var p in System.Diagnostics.Process.GetProcessesByName("gta_sa")) p.Kill();
                foreach (var p in System.Diagnostics.Process.GetProcessesByName("proxy_sa")) p.Kill();
                foreach (var p in System.Diagnostics.Process.GetProcessesByName("Multi Theft Auto")) p.Kill();

                ExecuteJs("if(window.setGameState) window.setGameState(false);");
            }
            catch { }
        }

        private string GetLauncherSettingsPath()
        {
            var appData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            return Path.Combine(appData, "Contoso Studio", "Launcher", "Settings", "launcher.dat");
        }

        private string GetMtaSettingsPath()
        {
            var appData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            return Path.Combine(appData, "Contoso Studio", "Launcher", "Settings", "mta", "main.dat");
        }

        /// <summary>
        /// A few launcher-level keys go to launcher.dat and every other key goes to the game's
        /// main.dat. For example, "settings:language" resolves to launcher.dat, while
        /// "settings:can-change-hud" and "root:folder" resolve to main.dat.
        /// </summary>
        private string GetSettingsPathForKey(string key)
        {
            if (key == "settings:language" || key == "auth:connect" || key == "legacy:settings" || key == "window:can-move" || key == "branch:key")
            {
                return GetLauncherSettingsPath();
            }
            return GetMtaSettingsPath();
        }

        /// <summary>
        /// Reads the install folder from main.dat. "root:folder" is preferred, "game-path" is used
        /// when the first is missing or blank, and an empty string means no folder has been chosen
        /// or the file is unreadable.
        /// </summary>
        private string GetGamePath()
        {
            try
            {
                string filePath = GetMtaSettingsPath();
                if (File.Exists(filePath))
                {
                    JObject obj = JObject.Parse(File.ReadAllText(filePath));
                    if (obj["root:folder"] != null && !string.IsNullOrWhiteSpace(obj["root:folder"].ToString()))
                    {
                        return obj["root:folder"].ToString();
                    }
                    if (obj["game-path"] != null && !string.IsNullOrWhiteSpace(obj["game-path"].ToString()))
                    {
                        return obj["game-path"].ToString();
                    }
                }
            }
            catch { }
            return string.Empty;
        }

        public void setReady()
        {
            if (!_isReady)
            {
                _isReady = true;
            }
        }

        public void setGameBranch(string branch)
        {
            UpdateSetting("branch:key", branch);
        }

        /// <summary>
        /// Accepts either a drive index from the page or a full folder path, saves it as the
        /// install folder, and points the registry file-cache path at its mods\deathmatch
        /// subfolder.
        /// </summary>
        public void setGameDrive(string pathOrIndex)
        {
            if (string.IsNullOrEmpty(pathOrIndex)) return;

            string fullPath;
            // A purely numeric string with no slashes is read as an index into the ready fixed
            // drives, the same filter getStorageInfo uses. With drives C: and D:, "1" gives "D:\"
            // plus the studio folder name.
            if (int.TryParse(pathOrIndex, out int index) && !pathOrIndex.Contains("\\") && !pathOrIndex.Contains("/"))
            {
                var drives = DriveInfo.GetDrives().Where(d => d.IsReady && d.DriveType == DriveType.Fixed).ToList();
                if (index >= 0 && index < drives.Count)
                {
                    fullPath = Path.Combine(drives[index].Name, "Nordvale Studio");
                }
                else
                {
                    // An index outside the list falls back to a folder beside the launcher
                    // executable. For example, "5" when only two drives exist.
                    fullPath = Path.Combine(Application.StartupPath, "Nordvale Studio");
                }
            }
            else
            {
                fullPath = pathOrIndex;
            }

            // Both path keys are written so that GetGamePath finds the folder under either name.
            // Setting legacy:settings to true stops requestInfo from clearing these paths again.
            UpdateSetting("root:folder", fullPath);
            UpdateSetting("game-path", fullPath);
            UpdateSetting("legacy:settings", true);

            try
            {
                // The 32-bit registry view under HKEY_LOCAL_MACHINE is opened, and writing there
                // normally needs elevation. Access denied shows an ACL warning popup, and any
                // other failure is ignored.
                using (RegistryKey registry = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32))
                using (RegistryKey subKey = registry.CreateSubKey(@"SOFTWARE\Nordvale Online\Common", RegistryKeyPermissionCheck.ReadWriteSubTree))
                {
                    if (subKey != null)
                    {
                        // For a folder "D:\Studio" the stored value is
                        // "D:\Studio\mods\deathmatch".
                        string cachePath = Path.Combine(fullPath, "mods", "deathmatch");
                        subKey.SetValue("File Cache Path", cachePath, RegistryValueKind.String);
                    }
                }
            }
            catch (UnauthorizedAccessException)
            {
                ExecuteJs("if(window.setPopupWindow) window.setPopupWindow({title: 'warning_acl_title', desc: 'warning_acl_desc', isVisible: true});");
                PlaySound("error");
            }
            catch (Exception)
            {
            }

            // Asks the page to pull fresh settings, which in turn calls requestInfo.
            ExecuteJs("if(window.request_info) window.request_info();");
        }

        /// <summary>
        /// Shows a folder picker and saves the chosen folder through setGameDrive. It returns an
        /// empty string when the dialog is cancelled, and nothing is saved in that case.
        /// </summary>
        public async Task<string> selectFolder()
        {
            string selectedPath = "";
            var tsc = new TaskCompletionSource<string>();

            // The dialog must run on the form's UI thread. Invoke waits for the delegate to
            // finish, so the completion source is already set by the time it is awaited.
            _form.Invoke((Action)(() =>
            {
                using (FolderBrowserDialog fbd = new FolderBrowserDialog())
                {
                    if (fbd.ShowDialog() == DialogResult.OK) selectedPath = fbd.SelectedPath;
                }
                tsc.SetResult(selectedPath);
            }));

            string path = await tsc.Task;
            if (!string.IsNullOrEmpty(path)) setGameDrive(path);
            return path;
        }

        /// <summary>
        /// Signals the running update to stop and resets the bar at once. Before any run has
        /// started, _updateCts is null and only the UI reset and error sound happen.
        /// </summary>
        public void cancelUpdate()
        {
            _updateCts?.Cancel();
            UpdateProgressBar(false, 0, "", "");
            PlaySound("error");
        }

        /// <summary>
        /// startUpdate and gameCheck behave the same way: they update without launching. The
        /// returned task is not awaited, because PerformUpdateAndLaunch catches its own errors.
        /// </summary>
        public void startUpdate() { if (!_isProcessing) PerformUpdateAndLaunch(null, null, false); }
        public void gameCheck() { if (!_isProcessing) PerformUpdateAndLaunch(null, null, false); }

        public void gameStart(string ip, string port)
        {
            if (!_isProcessing) PerformUpdateAndLaunch(ip, port, true);
        }

        /// <summary>
        /// Sound is on by default. The stored "settings:activate-sound-effects" value, which
        /// GetSettingsPathForKey resolves to main.dat, can turn it off, and a missing file or key
        /// leaves it on.
        /// </summary>
        private void PlaySound(string soundType)
        {
            try
            {
                bool isEnabled = true;
                string settingsPath = GetSettingsPathForKey("settings:activate-sound-effects");

                if (File.Exists(settingsPath))
                {
                    JObject obj = JObject.Parse(File.ReadAllText(settingsPath));
                    if (obj["settings:activate-sound-effects"] != null)
                        isEnabled = (bool)obj["settings:activate-sound-effects"];
                }

                if (!isEnabled) return;

                // Dispatches a 'launcher-audio' DOM event whose detail is soundType placed
                // directly in a quoted string literal. The callers here pass only "error" and
                // "success".
                ExecuteJs($@"
            var evt = new CustomEvent('launcher-audio', {{ detail: '{soundType}' }});
            window.dispatchEvent(evt);
        ");
            }
            catch { }
        }

        /// <summary>
        /// Downloads one manifest entry to a temp file, then swaps it into place. Returns false
        /// when the target falls outside gamePath or when any step fails, and onProgress receives
        /// the size of each chunk written.
        /// </summary>
        private async Task<bool> DownloadFileWithLog(GameFile file, string gamePath, CancellationToken token, Action<long> onProgress)
        {
            string fullPath = Path.Combine(gamePath, file.path);
            if (!IsInsideFolder(gamePath, fullPath)) return false;
            var dir = Path.GetDirectoryName(fullPath);
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);

            // A GUID prefix keeps temp names unique, so concurrent downloads of the same file name
            // never collide.
            string tempFile = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString() + "-" + Path.GetFileName(file.path) + ".prv");
            LogCloud($"[START] {fullPath} {tempFile} {file.url}");

            try
            {
                using (var response = await _httpClient.GetAsync(file.url, HttpCompletionOption.ResponseHeadersRead, token))
                {
                    response.EnsureSuccessStatusCode();
                    using (var stream = await response.Content.ReadAsStreamAsync())
                    using (var fs = new FileStream(tempFile, FileMode.Create, FileAccess.Write, FileShare.None))
                    {
                        var buffer = new byte[8192];
                        int read;
                        while ((read = await stream.ReadAsync(buffer, 0, buffer.Length, token)) > 0)
                        {
                            await fs.WriteAsync(buffer, 0, read, token);
                            onProgress?.Invoke(read);
                        }
                    }
                }

                // The old file is deleted first because File.Move fails when the destination
                // already exists.
                if (File.Exists(fullPath)) File.Delete(fullPath);
                File.Move(tempFile, fullPath);

                LogCloud("[FINISH] 0");
                return true;
            }
            catch (Exception)
            {
                LogCloud("[FINISH] -1");
                if (File.Exists(tempFile)) try { File.Delete(tempFile); } catch { }
                return false;
            }
        }

        /// <summary>
        /// Checks that fullPath, once normalized, stays inside basePath. This blocks manifest paths
        /// containing "..", such as "..\x" from "C:\Game", which resolves to "C:\x" and is
        /// rejected.
        /// </summary>
        private static bool IsInsideFolder(string basePath, string fullPath)
        {
            try
            {
                // Adding a separator means "C:\GameX\a" does not count as inside "C:\Game", which
                // a bare prefix test would allow. Any exception from path normalization counts as
                // outside.
                string root = Path.GetFullPath(basePath).TrimEnd('\\', '/') + Path.DirectorySeparatorChar;
                string target = Path.GetFullPath(fullPath);
                return target.StartsWith(root, StringComparison.OrdinalIgnoreCase);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// True when the relative path falls under an entry of _mtaFilesMapping whose setting is
        /// stored as false in main.dat. A missing settings file, a missing key or a parse failure
        /// all leave the file unprotected.
        /// </summary>
        private bool IsFileProtected(string relativePath)
        {
            string settingsPath = GetMtaSettingsPath();
            if (!File.Exists(settingsPath)) return false;

            try
            {
                var obj = JObject.Parse(File.ReadAllText(settingsPath));
                // Paths are compared with backslashes and no leading separator. For example,
                // "/models/grass/a.dff" becomes "models\grass\a.dff" and matches "models\grass"
                // through the prefix test.
                string normalized = relativePath.Replace('/', '\\').TrimStart('\\');

                foreach (var map in _mtaFilesMapping)
                {
                    var val = obj[map.Key];
                    bool isUserDisabled = val != null && !val.Value<bool>();

                    if (isUserDisabled)
                    {
                        foreach (var folder in map.Value)
                        {
                            if (normalized.Equals(folder, StringComparison.OrdinalIgnoreCase) ||
                                normalized.StartsWith(folder + "\\", StringComparison.OrdinalIgnoreCase))
                            {
                                return true;
                            }
                        }
                    }
                }
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Runs the whole update: sets the busy flag and cancel source, fails early with a popup
        /// when the server cannot be reached or the manifest cannot be fetched, and resets the
        /// progress bar and loading state on every exit path.
        /// </summary>
        private async Task PerformUpdateAndLaunch(string ip, string port, bool launchAfterUpdate)
        {
            _isProcessing = true;
            _updateCts = new CancellationTokenSource();
            var token = _updateCts.Token;
            List<GameFile> files;
            string gamePath;
            ConcurrentBag<GameFile> toDownloadBag;
            int processedFiles;
            long lastReportTime;
            int totalManifestFiles;

            try
            {
                gamePath = GetGamePath();
                // No install folder is stored, so the run stops quietly and asks the page to open
                // drive selection instead.
                if (string.IsNullOrEmpty(gamePath))
                {
                    UpdateProgressBar(false, 0, "", "");
                    ExecuteJs("if(window.setLoading) window.setLoading(false);");
                    ExecuteJs("if(window.onLauncherDriveSelect) window.onLauncherDriveSelect();");
                    return;
                }

                if (!Directory.Exists(gamePath))
                {
                    Directory.CreateDirectory(gamePath);
                }

                UpdateProgressBar(true, 5, "mp_game_first_prepair", "mp_percent: 5%");
                try
                {
                    // The reachability probe is linked to the user's token and also cut off after
                    // one second. Any exception here, including that timeout or a user cancel,
                    // shows the download popup and ends the run.
                    using (var checkCts = CancellationTokenSource.CreateLinkedTokenSource(token))
                    {
                        checkCts.CancelAfter(1000);
                        var checkRequest = new HttpRequestMessage(HttpMethod.Get, ApiUrl + "/index.php");
                        await _httpClient.SendAsync(checkRequest, checkCts.Token);
                    }
                }
                catch (Exception)
                {
                    ExecuteJs("if(window.setPopupWindow) window.setPopupWindow({title: 'oops_download_title', desc: 'oops_download_desc', isVisible: true});");
                    UpdateProgressBar(false, 0, "", "");
                    ExecuteJs("if(window.setLoading) window.setLoading(false);");
                    PlaySound("error");
                    return;
                }

                if (token.IsCancellationRequested) token.ThrowIfCancellationRequested();
                // The 45% and 100% "prepare" stages advance the bar only cosmetically, with short
                // delays between them. Those delays also respond to cancellation.
                UpdateProgressBar(true, 45, "mp_game_first_prepair", "mp_percent: 45%");
                await Task.Delay(100, token);

                UpdateProgressBar(true, 100, "mp_game_first_prepair", "mp_percent: 100%");
                await Task.Delay(50, token);

                UpdateProgressBar(true, 1, "mp_game_check", "mp_percent: 0%");
                string manifestJson;
                try
                {
                    using (var response = await _httpClient.GetAsync(ManifestUrl, token))
                    {
                        response.EnsureSuccessStatusCode();
                        manifestJson = await response.Content.ReadAsStringAsync();
                    }
                }
                catch (OperationCanceledException) { throw; }
                catch (Exception)
                {
                    ExecuteJs("if(window.setPopupWindow) window.setPopupWindow({title: 'oops_download_title', desc: 'oops_download_desc', isVisible: true});");
                    UpdateProgressBar(false, 0, "", "");
                    ExecuteJs("if(window.setLoading) window.setLoading(false);");
                    PlaySound("error");
                    return;
                }

                // The manifest is first read as a map of relative path to hash, and each file's
                // URL is built as "/game/" plus the path with forward slashes. For example,
                // "models\hud.txd" becomes ApiUrl + "/game/models/hud.txd".
                files = new List<GameFile>();
                try
                {
                    var basicManifest = JsonConvert.DeserializeObject<Dictionary<string, string>>(manifestJson);
                    foreach (var kvp in basicManifest)
                    {
                        files.Add(new GameFile
                        {
                            path = kvp.Key,
                            hash = kvp.Value,
                            size = 0,
                            url = ApiUrl + "/game/" + kvp.Key.Replace("\\", "/")
                        });
                    }
                }
                catch
                {
                    // When the map form fails, for example because the JSON is an array, the
                    // manifest is read as a list of full GameFile objects. A null result becomes
                    // an empty list.
                    files = JsonConvert.DeserializeObject<List<GameFile>>(manifestJson) ?? new List<GameFile>();
                }

                var activeMods = new List<string>();
                // The user's active mods are fetched only while signed in. A failed request or an
                // unsuccessful status leaves the list empty, but cancellation is rethrown so that
                // the run stops.
                if (!string.IsNullOrEmpty(_accessToken))
                {
                    try
                    {
                        var myModsRequest = new HttpRequestMessage(HttpMethod.Get, ApiUrl + "/branches/ext/my");
                        myModsRequest.Headers.Add("Authorization", "Bearer " + _accessToken);
                        var myModsResponse = await _httpClient.SendAsync(myModsRequest, token);

                        if (myModsResponse.IsSuccessStatusCode)
                        {
                            string content = await myModsResponse.Content.ReadAsStringAsync();
                            var modsData = JsonConvert.DeserializeObject<MyModsResponse>(content);
                            if (modsData != null && modsData.uid != null)
                            {
                                activeMods.AddRange(modsData.uid);
                            }
                        }
                    }
                    catch (OperationCanceledException) { throw; }
                    catch { }
                }

                List<WorkshopTask> queued;
                // A snapshot is taken under the lock, so the page can keep queuing tasks while
                // this run works through the copy.
                lock (_workshopTasks) queued = _workshopTasks.ToList();
                // Uninstalls run before merging: the mod leaves the active list, and every file
                // listed in its manifest that resolves inside the game folder is deleted along
                // with its ".bak" sibling. Errors for a mod are swallowed and the loop moves on.
                foreach (var task in queued.Where(t => t.Action == "UNINSTALL"))
                {
                    if (token.IsCancellationRequested) token.ThrowIfCancellationRequested();
                    activeMods.Remove(task.ModId);
                    try
                    {
                        string modManifestUrl = $"{ApiUrl}/ext/manifests/{task.ModId}.json";
                        using (var response = await _httpClient.GetAsync(modManifestUrl, token))
                        {
                            response.EnsureSuccessStatusCode();
                            string modJson = await response.Content.ReadAsStringAsync();
                            var modFiles = JsonConvert.DeserializeObject<List<GameFile>>(modJson);
                            foreach (var mf in modFiles)
                            {
                                string modFilePath = Path.Combine(gamePath, mf.path.Replace("/", "\\"));
                                if (!IsInsideFolder(gamePath, modFilePath)) continue;
                                string backupPath = modFilePath + ".bak";
                                if (File.Exists(modFilePath))
                                {
                                    try { File.Delete(modFilePath); } catch { }
                                }
                                if (File.Exists(backupPath))
                                {
                                    try { File.Delete(backupPath); } catch { }
                                }
                            }
                        }
                    }
                    catch (OperationCanceledException) { throw; }
                    catch { }
                }

                // Installs only add the id to the active set when it is not already there. Their
                // files arrive through the merge below.
                foreach (var task in queued.Where(t => t.Action == "INSTALL"))
                {
                    if (!activeMods.Contains(task.ModId)) activeMods.Add(task.ModId);
                }
                // WorkshopTask does not override equality, so Contains matches by reference. Only
                // the tasks in this snapshot are removed, and tasks queued during the run remain
                // for the next one.
                lock (_workshopTasks) _workshopTasks.RemoveAll(queued.Contains);

                // For each active mod, its manifest entries replace any base entry with the same
                // path (compared case-insensitively, with separators normalized), and any leftover
                // ".bak" next to the target is deleted.
                foreach (var modId in activeMods)
                {
                    if (token.IsCancellationRequested) token.ThrowIfCancellationRequested();
                    try
                    {
                        string modManifestUrl = $"{ApiUrl}/ext/manifests/{modId}.json";
                        using (var response = await _httpClient.GetAsync(modManifestUrl, token))
                        {
                            response.EnsureSuccessStatusCode();
                            string modJson = await response.Content.ReadAsStringAsync();
                            var modFiles = JsonConvert.DeserializeObject<List<GameFile>>(modJson);
                            foreach (var mf in modFiles)
                            {
                                string normalizedPath = mf.path.Replace("/", "\\");
                                string modFilePath = Path.Combine(gamePath, normalizedPath);
                                if (!IsInsideFolder(gamePath, modFilePath)) continue;
                                mf.path = normalizedPath;
                                // Removing before adding keeps one entry per path. When two mods
                                // list the same file, the mod processed later wins.
                                files.RemoveAll(f => f.path.Replace("/", "\\").Equals(normalizedPath, StringComparison.OrdinalIgnoreCase));
                                files.Add(mf);

                                string backupPath = modFilePath + ".bak";
                                if (File.Exists(backupPath))
                                {
                                    try { File.Delete(backupPath); } catch { }
                                }
                            }
                        }
                    }
                    catch (OperationCanceledException) { throw; }
                    catch { }
                }

                toDownloadBag = new ConcurrentBag<GameFile>();
                totalManifestFiles = files.Count;
                // A floor of 1 keeps the percentage division below from dividing by zero when the
                // manifest is empty.
                if (totalManifestFiles == 0) totalManifestFiles = 1;

                processedFiles = 0;
                lastReportTime = Environment.TickCount;

                await Task.Run(() =>
                {
                    // Checks every entry on up to one thread per core. Files that are missing or
                    // whose MD5 differs from the manifest hash go into a thread-safe bag for the
                    // download phase.
                    Parallel.ForEach(files, new ParallelOptions
                    {
                        MaxDegreeOfParallelism = Environment.ProcessorCount,
                        CancellationToken = token
                    },
                    file =>
                    {
                        if (token.IsCancellationRequested) return;

                        // Files the user chose to keep are skipped before any hashing, so they
                        // never reach the download list.
                        if (IsFileProtected(file.path)) return;

                        var cleanPath = file.path.Replace("/", "\\");
                        string fullPath = Path.Combine(gamePath, cleanPath);
                        if (!IsInsideFolder(gamePath, fullPath)) return;
                        var localFile = new FileInfo(fullPath);
                        bool isDownload = false;

                        if (!localFile.Exists)
                        {
                            isDownload = true;
                        }
                        else
                        {
                            string localHash = GetMD5(fullPath);
                            // The comparison ignores case because GetMD5 returns lowercase hex and
                            // the manifest may use either case.
                            if (!localHash.Equals(file.hash, StringComparison.OrdinalIgnoreCase))
                            {
                                isDownload = true;
                            }
                        }

                        if (isDownload)
                        {
                            toDownloadBag.Add(file);
                        }

                        int current = Interlocked.Increment(ref processedFiles);
                        long now = Environment.TickCount;

                        // Bar updates are limited to at most one per 50 ms window. The timestamp
                        // is swapped atomically, but two threads may still both report within the
                        // same window.
                        if (now - Interlocked.Read(ref lastReportTime) > 50)
                        {
                            Interlocked.Exchange(ref lastReportTime, now);

                            // Example: 10 of 250 checked gives 4%. The value is clamped to 1–100
                            // so the bar stays visible and never overflows.
                            int percent = (current * 100) / totalManifestFiles;
                            if (percent < 1) percent = 1;
                            if (percent > 100) percent = 100;

                            if (!token.IsCancellationRequested)
                            {
                                UpdateProgressBar(true, percent, "mp_game_check", $"mp_percent: {percent}%");
                            }
                        }
                    });
                }, token);

                var toDownload = toDownloadBag.ToList();
                int totalFilesToDownload = toDownload.Count;

                if (totalFilesToDownload > 0)
                {
                    try
                    {
                        long downloadedBytesTotal = 0;
                        int downloadedFilesCount = 0;
                        var sw = new System.Diagnostics.Stopwatch();
                        sw.Start();

                        UpdateProgressBar(true, 0, "mp_game_install", "mp_percent: 0 MB");

                        // Downloads run one at a time in list order. Each one streams to a temp
                        // file and is then moved over the target.
                        foreach (var file in toDownload)
                        {
                            if (token.IsCancellationRequested) token.ThrowIfCancellationRequested();

                            if (IsFileProtected(file.path)) continue;

                            string fullPath = Path.Combine(gamePath, file.path);
                            if (!IsInsideFolder(gamePath, fullPath)) continue;
                            var dir = Path.GetDirectoryName(fullPath);
                            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);

                            string tempFile = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString() + "-" + Path.GetFileName(file.path) + ".prv");
                            LogCloud($"[START] {fullPath} {tempFile} {file.url}");

                            try
                            {
                                using (var response = await _httpClient.GetAsync(file.url, HttpCompletionOption.ResponseHeadersRead, token))
                                {
                                    response.EnsureSuccessStatusCode();
                                    using (var stream = await response.Content.ReadAsStreamAsync())
                                    using (var fs = new FileStream(tempFile, FileMode.Create, FileAccess.Write, FileShare.None))
                                    {
                                        var buffer = new byte[8192];
                                        int read;
                                        while ((read = await stream.ReadAsync(buffer, 0, buffer.Length, token)) > 0)
                                        {
                                            await fs.WriteAsync(buffer, 0, read, token);
                                            downloadedBytesTotal += read;

                                            // A mid-file update is sent at most every 200 ms. The
                                            // percentage counts only completed files, while the
                                            // text shows total megabytes received.
                                            if (sw.ElapsedMilliseconds > 200)
                                            {
                                                int percent = (downloadedFilesCount * 100) / totalFilesToDownload;
                                                // Integer division truncates. For example, 5,500,000
                                                // bytes shows as 5 MB.
                                                long downloadedMB = (downloadedBytesTotal / 1024) / 1024;

                                                if (!token.IsCancellationRequested)
                                                {
                                                    UpdateProgressBar(true, percent, "mp_game_install", $"mp_percent: {downloadedMB} MB");
                                                }
                                                sw.Restart();
                                            }
                                        }
                                    }
                                }

                                if (File.Exists(fullPath)) File.Delete(fullPath);
                                File.Move(tempFile, fullPath);

                                LogCloud("[FINISH] 0");
                                downloadedFilesCount++;

                                // Example: after 3 of 8 files the bar shows 37%.
                                int percentDone = (downloadedFilesCount * 100) / totalFilesToDownload;
                                long usedMB = (downloadedBytesTotal / 1024) / 1024;
                                UpdateProgressBar(true, percentDone, "mp_game_install", $"mp_percent: {usedMB} MB");
                            }
                            catch
                            {
                                LogCloud("[FINISH] -1");
                                if (File.Exists(tempFile)) try { File.Delete(tempFile); } catch { }
                                // The temp file is removed and the error rethrown. The outer catch
                                // then shows the download popup and abandons the remaining files
                                // and the launch.
                                throw;
                            }
                        }
                    }
                    catch (OperationCanceledException) { throw; }
                    catch (Exception)
                    {
                        ExecuteJs("if(window.setPopupWindow) window.setPopupWindow({title: 'oops_download_title', desc: 'oops_download_desc', isVisible: true});");
                        UpdateProgressBar(false, 0, "", "");
                        ExecuteJs("if(window.setLoading) window.setLoading(false);");
                        PlaySound("error");
                        return;
                    }
                }

                // The game starts only for gameStart, and only after every needed file has been
                // downloaded.
                if (launchAfterUpdate)
                {
                    if (token.IsCancellationRequested) token.ThrowIfCancellationRequested();

                    string exePath = Path.Combine(gamePath, "Multi Theft Auto.exe");
                    if (!File.Exists(exePath))
                    {
                        ExecuteJs("if(window.setPopupWindow) window.setPopupWindow({title: 'startup_with_error_title', desc: 'startup_with_error_desc', isVisible: true});");
                        UpdateProgressBar(false, 0, "", "");
                        ExecuteJs("if(window.setLoading) window.setLoading(false);");
                        PlaySound("error");
                        return;
                    }

                    if (string.IsNullOrWhiteSpace(port) && !string.IsNullOrWhiteSpace(ip) && ip.Contains(":"))
                    {
                        string[] parts = ip.Split(new[] { ':' }, 2);
                        ip = parts[0];
                        port = parts[1];
                    }

                    string arguments = string.Empty;
                    if (!string.IsNullOrWhiteSpace(ip) && !string.IsNullOrWhiteSpace(port))
                    {
                        arguments = $"mtasa://{ip}:{port}";
                        UpdateSetting("connect:server", $"{ip}:{port}");
                    }
                    else
                    {
                        arguments = "";
                    }

                    var gameProcess = new System.Diagnostics.Process();
                    gameProcess.StartInfo = new System.Diagnostics.ProcessStartInfo
                    {
                        FileName = exePath,
                        Arguments = arguments,
                        WorkingDirectory = gamePath,
                        UseShellExecute = true
                    };

                    // Raising events must be enabled for Exited to fire. The handler tells the
                    // page the game stopped and disposes the process object.
                    gameProcess.EnableRaisingEvents = true;
                    gameProcess.Exited += (s, e) =>
                    {
                        ExecuteJs("if(window.setGameState) window.setGameState(false);");
                        gameProcess.Dispose();
                    };

                    try
                    {
                        if (gameProcess.Start())
                        {
                            ExecuteJs("if(window.setGameState) window.setGameState(true);");
                            PlaySound("success");

                            // Auto-minimize is off unless main.dat stores
                            // "settings:activate-auto-rollup" as true. This default differs from
                            // the true default that requestInfo reports.
                            bool autoRollup = false;
                            try
                            {
                                string settingsPath = GetMtaSettingsPath();
                                if (File.Exists(settingsPath))
                                {
                                    var obj = JObject.Parse(File.ReadAllText(settingsPath));
                                    if (obj["settings:activate-auto-rollup"] != null)
                                        autoRollup = (bool)obj["settings:activate-auto-rollup"];
                                }
                            }
                            catch { }

                            if (autoRollup) rollup();
                        }
                        else
                        {
                            ExecuteJs("if(window.setPopupWindow) window.setPopupWindow({title: 'startup_with_error_title', desc: 'startup_with_error_desc', isVisible: true});");
                            PlaySound("error");
                        }
                    }
                    catch (Exception)
                    {
                        ExecuteJs("if(window.setPopupWindow) window.setPopupWindow({title: 'startup_with_error_title', desc: 'startup_with_error_desc', isVisible: true});");
                        PlaySound("error");
                    }
                }

                // Reached on success and on every path that did not return early, so the bar and
                // loading spinner are always cleared.
                UpdateProgressBar(false, 0, "", "");
                ExecuteJs("if(window.setLoading) window.setLoading(false);");
            }
            catch (OperationCanceledException)
            {
                UpdateProgressBar(false, 0, "", "");
                ExecuteJs("if(window.setLoading) window.setLoading(false);");
            }
            catch (Exception)
            {
                ExecuteJs("if(window.setPopupWindow) window.setPopupWindow({title: 'oops_download_title', desc: 'oops_download_desc', isVisible: true});");
                UpdateProgressBar(false, 0, "", "");
                ExecuteJs("if(window.setLoading) window.setLoading(false);");
                PlaySound("error");
            }
            finally
            {
                // Clearing the flag here allows the next start request even after a failure.
                _isProcessing = false;
            }
        }

        /// <summary>
        /// Opens only absolute http or https links in the default handler. Anything else, including
        /// file: or custom schemes, is ignored.
        /// </summary>
        public void openLink(string url)
        {
            if (string.IsNullOrEmpty(url)) return;
            if (!Uri.TryCreate(url, UriKind.Absolute, out Uri link) || (link.Scheme != Uri.UriSchemeHttp && link.Scheme != Uri.UriSchemeHttps)) return;
            try
            {
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                {
                    FileName = url,
                    UseShellExecute = true
                });
            }
            catch { }
        }

        public void openGameFolder()
        {
            try
            {
                System.Diagnostics.Process.Start("explorer.exe", GetGamePath());
            }
            catch { }
        }

        public void saveLanguage(string lang)
        {
            UpdateSetting("settings:language", lang);
        }

        /// <summary>
        /// Ids in the list are stored with a "settings:" prefix and therefore land in main.dat. For
        /// example, "can-change-hud" becomes "settings:can-change-hud", which IsFileProtected
        /// reads. Other ids are stored as given.
        /// </summary>
        public void changeCheckbox(string id, bool value)
        {
            var launcherKeys = new string[] {
        "activate-auto-rollup", "activate-beta-mode", "activate-discord-rpc",
        "activate-game-position", "activate-sound-effects",
        "can-change-audio", "can-change-cgui", "can-change-effects",
        "can-change-fonts", "can-change-grass", "can-change-hud",
        "can-change-particle", "can-change-vehicles", "can-change-weather",
        "close-launcher-after-launch", "send-game-dumps"
    };

            if (launcherKeys.Contains(id))
            {
                UpdateSetting("settings:" + id, value);
            }
            else
            {
                UpdateSetting(id, value);
            }
        }

        /// <summary>
        /// Builds one flat settings object for the page. Built-in defaults come first, then values
        /// from main.dat with the "settings:" prefix removed, then launcher.dat values, so a later
        /// source overrides an earlier one on the same key.
        /// </summary>
        public string requestInfo()
        {
            var combined = new JObject()
            {
                ["auth:connect"] = "",
                ["branch:key"] = "",
                ["connect:server"] = "",
                ["game-path"] = "",
                ["root:folder"] = "",
                ["legacy:settings"] = true,
                ["window:can-move"] = true,
                ["settings:language"] = "ru",
                ["activate-sound-effects"] = true,
                ["activate-auto-rollup"] = true,
                ["activate-beta-mode"] = false,
                ["activate-discord-rpc"] = true,
                ["activate-game-position"] = true,
                ["can-change-audio"] = true,
                ["can-change-cgui"] = true,
                ["can-change-effects"] = true,
                ["can-change-fonts"] = true,
                ["can-change-grass"] = true,
                ["can-change-hud"] = true,
                ["can-change-particle"] = true,
                ["can-change-vehicles"] = true,
                ["can-change-weather"] = true,
                ["close-launcher-after-launch"] = true,
                ["send-game-dumps"] = true
            };

            try
            {
                string gameSettingsPath = GetMtaSettingsPath();
                string launcherSettingsPath = GetLauncherSettingsPath();

                if (File.Exists(gameSettingsPath))
                {
                    var gameObj = JObject.Parse(File.ReadAllText(gameSettingsPath));
                    foreach (var prop in gameObj.Properties())
                    {
                        string key = prop.Name;
                        // 9 is the length of "settings:", so "settings:can-change-hud" becomes
                        // "can-change-hud", matching the default key names.
                        if (key.StartsWith("settings:")) key = key.Substring(9);
                        combined[key] = prop.Value;
                    }
                }

                if (File.Exists(launcherSettingsPath))
                {
                    var launcherObj = JObject.Parse(File.ReadAllText(launcherSettingsPath));

                    // An explicit false marks stored paths that must be reset. They are cleared in
                    // main.dat and the flag is set back to true, so the reset happens only once.
                    if (launcherObj["legacy:settings"] != null && (bool)launcherObj["legacy:settings"] == false)
                    {
                        UpdateSetting("root:folder", "");
                        UpdateSetting("game-path", "");
                        UpdateSetting("legacy:settings", true);
                        launcherObj["legacy:settings"] = true;
                    }

                    foreach (var prop in launcherObj.Properties())
                    {
                        combined[prop.Name] = prop.Value;
                    }
                }
            }
            catch { }

            return combined.ToString(Formatting.None);
        }

        /// <summary>
        /// Returns a JSON array of the ready fixed drives with label, root such as "C:" (trailing
        /// backslash removed), and free and total bytes. A fallback label is used for unnamed
        /// volumes, and any failure returns "[]".
        /// </summary>
        public string getStorageInfo()
        {
            try
            {
                return JsonConvert.SerializeObject(
                    DriveInfo.GetDrives().Where(d => d.IsReady && d.DriveType == DriveType.Fixed)
                    .Select(d => new {
                        label = string.IsNullOrEmpty(d.VolumeLabel) ? "Локальный диск" : d.VolumeLabel,
                        used = d.Name.TrimEnd('\\'),
                        freeSpace = d.AvailableFreeSpace,
                        totalSpace = d.TotalSize
                    })
                    .ToList()
                );
            }
            catch { return "[]"; }
        }

        /// <summary>
        /// Minimizes the form on its UI thread. Errors, such as a form that is already closed, are
        /// ignored.
        /// </summary>
        public void rollup()
        {
            try { _form.Invoke((Action)(() => { _form.MinimizeWithAnimation(); })); } catch { }
        }

        /// <summary>
        /// Clears the in-memory token and stores an empty "auth:connect", so later update runs skip
        /// the user's mods.
        /// </summary>
        public void logout()
        {
            _accessToken = null;
            UpdateSetting("auth:connect", "");
        }

        public void exit()
        {
            try { _form.Invoke((Action)(() => { _form.Close(); })); } catch { }
        }

        /// <summary>
        /// Releases mouse capture and sends the form a non-client button-down message with the
        /// caption hit-test value, the usual Win32 way to let the system move a borderless window.
        /// </summary>
        public void dragWindow()
        {
            try
            {
                _form.Invoke((Action)(() =>
                {
                    Form1.ReleaseCapture();
                    Form1.SendMessage(_form.Handle, Form1.WM_NCLBUTTONDOWN, Form1.HT_CAPTION, 0);
                }));
            }
            catch { }
        }

        /// <summary>
        /// Keeps the token for mod requests during update runs and saves it as "auth:connect" in
        /// launcher.dat.
        /// </summary>
        public void sendAccessToken(string token)
        {
            _accessToken = token;
            UpdateSetting("auth:connect", token);
        }

        /// <summary>
        /// Reads the target file, sets one key and writes the whole object back, creating the
        /// folder and file when missing. Any failure, such as a corrupt file that cannot be parsed,
        /// leaves the setting unchanged and silently drops it.
        /// </summary>
        private void UpdateSetting(string key, object value)
        {
            try
            {
                string filePath = GetSettingsPathForKey(key);
                JObject obj = File.Exists(filePath) ? JObject.Parse(File.ReadAllText(filePath)) : new JObject();
                obj[key] = JToken.FromObject(value);
                Directory.CreateDirectory(Path.GetDirectoryName(filePath));
                File.WriteAllText(filePath, obj.ToString(Formatting.None));
            }
            catch { }
        }

        /// <summary>
        /// Returns the file's MD5 as 32 lowercase hex characters without dashes, in the same form
        /// the download check compares against manifest hashes.
        /// </summary>
        private string GetMD5(string path)
        {
            using (var md5 = MD5.Create())
            using (var stream = File.OpenRead(path))
                return BitConverter.ToString(md5.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
        }

        /// <summary>
        /// Sends the bar state to the page as a JSON object. enabled=false with progress 0 and
        /// empty strings is the reset form used throughout.
        /// </summary>
        private void UpdateProgressBar(bool enabled, int progress, string state, string details)
        {
            string jsonData = JsonConvert.SerializeObject(new { enabled, progress, state, details });
            ExecuteJs($"if(window.setProgressBarData) window.setProgressBarData({jsonData});");
        }

        /// <summary>
        /// Converts bytes to the named binary unit, rounded to a whole number. For example, "MB"
        /// with 1,572,864 gives 1.5, which rounds to 2, and an unknown unit returns bytes
        /// unchanged.
        /// </summary>
        private long ConvertBytesToUnit(long bytes, string unit)
        {
            double value = bytes;
            switch (unit)
            {
                case "KB": value = bytes / 1024.0; break;
                case "MB": value = bytes / 1024.0 / 1024.0; break;
                case "GB": value = bytes / 1024.0 / 1024.0 / 1024.0; break;
                case "TB": value = bytes / 1024.0 / 1024.0 / 1024.0 / 1024.0; break;
            }
            return (long)Math.Round(value);
        }

        /// <summary>
        /// Divides by 1024 until the value is below 1024 and rounds the last fractional quotient.
        /// For example, 3,000,000 gives 2929.69 then 2.86, so the output is "3 MB". Values under
        /// 1024 print as bytes.
        /// </summary>
        private string FormatBytes(long bytes)
        {
            string[] s = { "B", "KB", "MB", "GB", "TB" };
            int i = 0;
            double dblAmount = bytes;
            while (i < s.Length && bytes >= 1024)
            {
                dblAmount = bytes / 1024.0;
                bytes /= 1024;
                i++;
            }
            return $"{(int)Math.Round(dblAmount)} {s[i]}";
        }

        /// <summary>
        /// Scripts run only after the browser has initialized, and calls made earlier are silently
        /// dropped. Execution is asynchronous and returns no result.
        /// </summary>
        private void ExecuteJs(string script)
        {
            if (_form.browser != null && _form.browser.IsBrowserInitialized)
            {
                _form.browser.GetMainFrame().ExecuteJavaScriptAsync(script, "about:blank", 1);
            }
        }
    }
}
