/*
 * End-to-end tests that start the launcher through Harness with stub update and game servers. They
 * drive its page bridge over standard input and check its output lines, settings files, logs,
 * registry and game folder. Launcher sets up the servers once per harness by writing GAME_API_URL
 * and LAUNCHER_UPDATES_URL into Env, so later starts reuse them. Ready retries a start until the
 * page script is printed, and Settings reads the current settings through the requestInfo call.
 * Tests take a mark before each step and wait only on lines after it, since earlier steps print
 * the same text.
 */
using System;
using System.IO;
using System.Linq;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;
using Xunit;

namespace LauncherTests
{
    public class LauncherTests
    {
        /// <summary>
        /// Printed when the page leaves its loading state. Tests wait for it after a mark to learn
        /// that an update run has ended, whether it finished or was cancelled.
        /// </summary>
        const string Done = "[js] if(window.setLoading) window.setLoading(false);";

        // Launcher.exe from bin/, its patcher served an up-to-date bin/, the game API serving a game folder of three
        // files (the game client stand-in among them) and mod 42 for the user u1.
        static Proc Launcher(Harness h, string launcherFolder = null)
        {
            // GAME_API_URL doubles as the sign that setup already ran. A second call, such as a
            // retry from Ready, starts the launcher again without new servers or folders.
            if (!h.Env.ContainsKey("GAME_API_URL"))
            {
                string game = h.Folder("server-game", "gta.dat", "models/hud.txd");
                // The game folder gets a copy of the built client program, so a downloaded game
                // can be started.
                File.Copy(Path.Combine(Harness.Bin, "stubs", "Multi Theft Auto.exe"), Path.Combine(game, "Multi Theft Auto.exe"));
                h.Folder("mods", "42/mod.txd");
                // The per-user mod list: u1 owns mod 42, whose folder under mods is given to the
                // game server.
                File.WriteAllText(Path.Combine(h.Dir, "my.json"), "{\"u1\": [\"42\"]}");
                // A value set by the test before the first call is kept. Otherwise the updates
                // server serves bin/ itself.
                if (!h.Env.ContainsKey("LAUNCHER_UPDATES_URL")) h.Env["LAUNCHER_UPDATES_URL"] = h.Serve("updates", Harness.Bin, "100001");
                h.Env["GAME_API_URL"] = h.Serve("game", game, Path.Combine(h.Dir, "mods"), Path.Combine(h.Dir, "my.json"));
            }
            return h.Start(Path.Combine(launcherFolder ?? Harness.Bin, "Launcher.exe"), "");
        }

        static Proc Ready(Harness h, string launcherFolder = null)
        {
            // Mono now and then hangs in the patcher's exit, after its work is done (seen about once in twenty runs):
            // such a start is ended and made again.
            for (int attempt = 1; ; attempt++)
            {
                Proc launcher = Launcher(h, launcherFolder);
                try
                {
                    // A start counts as ready once the bridge script is printed within 15 s. On
                    // the third failure the when filter lets the exception escape and the test
                    // fails.
                    launcher.WaitFor("[js] (async function()", 0, 15);
                    return launcher;
                }
                catch (Xunit.Sdk.XunitException) when (attempt < 3)
                {
                    // A hung patcher is killed by matching its full command line, then the
                    // launcher is killed. The next pass of the loop calls Launcher again, which
                    // reuses the servers.
                    System.Diagnostics.Process.Start("pkill", "-f " + Path.Combine(launcherFolder ?? Harness.Bin, "LauncherPatcher.exe")).WaitForExit();
                    launcher.Process.Kill();
                }
            }
        }

        /// <summary>
        /// Parses the JSON answer of requestInfo, the settings the tests assert on.
        /// </summary>
        static JObject Settings(Proc launcher) { return JObject.Parse(launcher.Page("requestInfo")); }

        [Fact]
        public void StartsWithItsSettingsPageAndBridgeAndCloses()
        {
            using (var h = new Harness())
            {
                Proc launcher = Ready(h);
                launcher.WaitFor("[cef] loaded https://launcher-ui.example/index.html text/html");
                // Single fails unless exactly one dumps_log.txt exists somewhere under the logs
                // folder.
                Assert.Contains("Establishing connection", File.ReadAllText(Directory.GetFiles(h.Home("Contoso Studio", "Logs"), "dumps_log.txt", SearchOption.AllDirectories).Single()));
                string settings = h.Home("Contoso Studio", "Launcher", "Settings");
                // The first start writes default settings files: window:can-move and
                // settings:can-change-hud are true, and the language is ru.
                Assert.Equal(true, (bool)JObject.Parse(File.ReadAllText(Path.Combine(settings, "launcher.dat")))["window:can-move"]);
                Assert.Equal(true, (bool)JObject.Parse(File.ReadAllText(Path.Combine(settings, "mta", "main.dat")))["settings:can-change-hud"]);
                Assert.Equal("ru", (string)Settings(launcher)["settings:language"]);

                // "exit" on standard input ends the launcher, which must return 0.
                launcher.Process.StandardInput.WriteLine("exit");
                Assert.Equal(0, launcher.Exit());

                // Installed where its user may not write (the page's pack made immutable, as the tests run as root).
                string copy = h.Folder("launcher");
                // A full copy of bin/ is made, so chattr touches only this copy's page pack.
                foreach (string file in Directory.GetFiles(Harness.Bin)) File.Copy(file, Path.Combine(copy, Path.GetFileName(file)));
                string pak = Path.Combine(h.Folder("launcher/UX"), "launcher.pak");
                File.Copy(Path.Combine(Harness.Bin, "UX", "launcher.pak"), pak);
                // The updates server now serves the copy, which holds the same files as bin/.
                h.Env["LAUNCHER_UPDATES_URL"] = h.Serve("updates", copy, "100001");
                // "chattr +i" makes the pack immutable. The finally block lifts this again, so
                // Dispose can delete Dir.
                System.Diagnostics.Process.Start("chattr", "+i " + pak).WaitForExit();
                try { Ready(h, copy).WaitFor("[cef] loaded https://launcher-ui.example/index.html text/html"); }
                finally { System.Diagnostics.Process.Start("chattr", "-i " + pak).WaitForExit(); }
            }
        }

        [Fact]
        public void ExitsAtOnceWithoutItsOwnPatcherOrWhenThePatcherFails()
        {
            using (var h = new Harness())
            {
                string copy = h.Folder("launcher");
                foreach (string file in Directory.GetFiles(Harness.Bin)) File.Copy(file, Path.Combine(copy, Path.GetFileName(file)));
                // Without LauncherPatcher.exe beside it, the launcher must exit 0 and print no
                // browser line.
                File.Delete(Path.Combine(copy, "LauncherPatcher.exe"));
                Proc launcher = Launcher(h, copy);
                Assert.Equal(0, launcher.Exit());
                Assert.DoesNotContain(launcher.Lines, l => l.StartsWith("[cef]"));

                // One zero byte appended makes the patcher's bytes differ from the built file.
                File.WriteAllBytes(Path.Combine(copy, "LauncherPatcher.exe"), File.ReadAllBytes(Path.Combine(Harness.Bin, "LauncherPatcher.exe")).Concat(new byte[] { 0 }).ToArray());
                // Started directly. The servers created by the first start stay in Env.
                launcher = h.Start(Path.Combine(copy, "Launcher.exe"), "");
                Assert.Equal(0, launcher.Exit());
                Assert.DoesNotContain(launcher.Lines, l => l.StartsWith("[cef]"));

                // An updates URL that no server of this harness listens on.
                h.Env["LAUNCHER_UPDATES_URL"] = "http://127.0.0.1:9";
                launcher = h.Start(Path.Combine(Harness.Bin, "Launcher.exe"), "");
                Assert.Equal(0, launcher.Exit());
                Assert.DoesNotContain(launcher.Lines, l => l.StartsWith("[cef]"));
            }
        }

        [Fact]
        public void LegacySettingsFalseClearsTheGameFolder()
        {
            using (var h = new Harness())
            {
                string settings = h.Home("Contoso Studio", "Launcher", "Settings");
                Directory.CreateDirectory(Path.Combine(settings, "mta"));
                // Settings files written before the first start: legacy:settings is false, and an
                // old game folder is set.
                File.WriteAllText(Path.Combine(settings, "launcher.dat"), "{\"legacy:settings\":false}");
                File.WriteAllText(Path.Combine(settings, "mta", "main.dat"), "{\"root:folder\":\"/old\",\"game-path\":\"/old\"}");
                // After Ready starts the launcher over these files, the answer shows both folder
                // keys emptied and the flag turned true.
                JObject info = Settings(Ready(h));
                Assert.Equal("", (string)info["root:folder"]);
                Assert.Equal("", (string)info["game-path"]);
                Assert.Equal(true, (bool)info["legacy:settings"]);
            }
        }

        [Fact]
        public void BrowserHandlersKeepOneWindowAndCheckTheBearerToken()
        {
            using (var h = new Harness())
            {
                Proc launcher = Ready(h);
                // All six lines are written at once. Each expected answer is then looked for
                // anywhere in the output.
                foreach (string line in new[] { "popup https://example.org", "key F5", "key F12", "key A", "menu", "drag" })
                    launcher.Process.StandardInput.WriteLine(line);
                launcher.WaitFor("[cef] popup https://example.org: no window opened");
                launcher.WaitFor("[cef] key F5: suppressed");
                launcher.WaitFor("[cef] key F12: suppressed");
                launcher.WaitFor("[cef] key A: passed to the page");
                launcher.WaitFor("[cef] context menu: none shown");
                launcher.WaitFor("[cef] drag refused");

                // An expiry one hour ahead. later - 7200 is one hour in the past.
                long later = DateTimeOffset.UtcNow.ToUnixTimeSeconds() + 3600;
                // Four rejected inputs: an expired token, one signed with another secret, one from
                // another issuer, and a string with two parts instead of three.
                foreach (string bad in new[] { Harness.Token("u1", later - 7200), Harness.Token("u1", later, "YOUR_JWT_SECRET"), Harness.Token("u1", later, iss: "someone"), "a.b" })
                {
                    int mark = launcher.Mark;
                    launcher.Process.StandardInput.WriteLine("request https://launcher-ui.example/x Authorization: Bearer " + bad);
                    // A rejected token leaves the Authorization header empty, and none of the four
                    // is stored as auth:connect.
                    Assert.Equal("[cef] header Authorization: ", launcher.WaitFor("[cef] header Authorization", mark));
                }
                Assert.Equal("", (string)Settings(launcher)["auth:connect"]);

                string good = Harness.Token("u1", later);
                launcher.Process.StandardInput.WriteLine("request https://launcher-ui.example/x Authorization: Bearer " + good);
                // A valid token passes through unchanged and becomes the auth:connect setting.
                launcher.WaitFor("[cef] header Authorization: Bearer " + good);
                Assert.Equal(good, (string)Settings(launcher)["auth:connect"]);
            }
        }

        [Fact]
        public void SettingsCallsAndTheGameFolder()
        {
            using (var h = new Harness())
            {
                Proc launcher = Ready(h);
                // Each Page call waits for its answer line, so the calls complete in this order
                // before requestInfo reads them back.
                launcher.Page("saveLanguage en");
                launcher.Page("setGameBranch beta");
                launcher.Page("changeCheckbox can-change-hud false");
                launcher.Page("sendAccessToken t");
                string game = h.Folder("game");
                launcher.Page("setGameDrive " + game);
                // An empty path after a folder was set leaves both root:folder and game-path at
                // that folder, as asserted below.
                launcher.Page("setGameDrive \"\"");
                JObject info = Settings(launcher);
                Assert.Equal("en", (string)info["settings:language"]);
                Assert.Equal("beta", (string)info["branch:key"]);
                Assert.Equal(false, (bool)info["can-change-hud"]);
                Assert.Equal("t", (string)info["auth:connect"]);
                Assert.Equal(game, (string)info["root:folder"]);
                Assert.Equal(game, (string)info["game-path"]);
                // The game folder is also written to the 32-bit view of HKLM as the file cache
                // path, game/mods/deathmatch.
                using (var key = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32).OpenSubKey(@"SOFTWARE\Nordvale Online\Common"))
                    Assert.Equal(Path.Combine(game, "mods", "deathmatch"), key.GetValue("File Cache Path"));

                launcher.Page("logout");
                // logout clears the stored token.
                Assert.Equal("", (string)Settings(launcher)["auth:connect"]);

                // getStorageInfo answers with a JSON array of drives. Choosing index 0 sets the
                // root folder to that drive's "used" path plus a fixed studio folder name.
                JArray drives = JArray.Parse(launcher.Page("getStorageInfo"));
                Assert.NotEmpty(drives);
                launcher.Page("setGameDrive 0");
                Assert.Equal(Path.Combine((string)drives[0]["used"], "Nordvale Studio"), (string)Settings(launcher)["root:folder"]);
            }
        }

        [Fact]
        public void UpdatesTheGameWithModsProtectedFilesAndWorkshopTasks()
        {
            using (var h = new Harness())
            {
                Proc launcher = Ready(h);
                string game = h.Folder("game");
                launcher.Page("setGameDrive " + game);
                // The mark is taken before startUpdate, so Done and the progress line are looked
                // for only in this run.
                int mark = launcher.Mark;
                launcher.Page("startUpdate");
                launcher.WaitFor(Done, mark);
                // One line of this run must report the install state together with progress 100.
                Assert.Contains(launcher.Lines.Skip(mark), l => l.Contains("\"state\":\"mp_game_install\"") && l.Contains("\"progress\":100"));
                // All three server files must arrive byte for byte.
                foreach (string file in new[] { "gta.dat", "models/hud.txd", "Multi Theft Auto.exe" })
                    Assert.Equal(Harness.MD5Of(Path.Combine(h.Dir, "server-game", file)), Harness.MD5Of(Path.Combine(game, file)));
                // Exactly one cloud_log.txt must exist. It must record the start of the gta.dat
                // download and a finish with status 0.
                string log = File.ReadAllText(Directory.GetFiles(h.Home("Nordvale Studio", "Logs"), "cloud_log.txt", SearchOption.AllDirectories).Single());
                Assert.Contains("::DOWNLOAD] [START] " + Path.Combine(game, "gta.dat"), log);
                Assert.Contains("::DOWNLOAD] [FINISH] 0", log);

                // Second run: the hud file is edited by hand, gta.dat is changed, can-change-hud
                // is false, and the token carries uid u1.
                File.WriteAllText(Path.Combine(game, "models", "hud.txd"), "my own hud");
                File.WriteAllText(Path.Combine(game, "gta.dat"), "changed");
                launcher.Page("changeCheckbox can-change-hud false");
                launcher.Page("sendAccessToken " + Harness.Token("u1", 0));
                mark = launcher.Mark;
                launcher.Page("startUpdate");
                launcher.WaitFor(Done, mark);
                // The hud file is kept while gta.dat is restored from the server, and u1's mod 42
                // file is placed at the game root.
                Assert.Equal("my own hud", File.ReadAllText(Path.Combine(game, "models", "hud.txd")));
                Assert.Equal("server-game gta.dat", File.ReadAllText(Path.Combine(game, "gta.dat")));
                Assert.Equal("mods 42/mod.txd", File.ReadAllText(Path.Combine(game, "mod.txd")));

                // The queued uninstall of mod 42 takes effect at the next update run, which
                // deletes mod.txd.
                launcher.Page("addWorkshopTask UNINSTALL 42");
                mark = launcher.Mark;
                launcher.Page("startUpdate");
                launcher.WaitFor(Done, mark);
                Assert.False(File.Exists(Path.Combine(game, "mod.txd")));
            }
        }

        [Fact]
        public void StartsAndStopsTheGame()
        {
            using (var h = new Harness())
            {
                Proc launcher = Ready(h);
                string game = h.Folder("game");
                launcher.Page("setGameDrive " + game);
                // Host and port given apart, or joined with an empty extra argument, must both
                // give the same connect address.
                foreach (string start in new[] { "gameStart 127.0.0.1 22003", "gameStart 127.0.0.1:22003 \"\"" })
                {
                    int mark = launcher.Mark;
                    launcher.Page(start);
                    launcher.WaitFor("Multi Theft Auto started: mtasa://127.0.0.1:22003", mark);
                    launcher.WaitFor("window.setGameState(true)", mark);
                    Assert.Equal("127.0.0.1:22003", (string)Settings(launcher)["connect:server"]);
                    // A gta_sa process must appear, then disappear after gameStop.
                    Harness.Eventually(() => System.Diagnostics.Process.GetProcessesByName("gta_sa").Any(), "the game");
                    mark = launcher.Mark;
                    launcher.Page("gameStop");
                    launcher.WaitFor("window.setGameState(false)", mark);
                    Harness.Eventually(() => !System.Diagnostics.Process.GetProcessesByName("gta_sa").Any(), "the game to end");
                }

                int before = launcher.Mark;
                // A link opens a web address alone, never a program of this machine.
                launcher.Page("openLink " + Path.Combine(Harness.Root, "stubs", "bin", "explorer.exe"));
                launcher.Page("openGameFolder");
                launcher.WaitFor("explorer.exe: open " + game, before);
                // Exactly one open line follows the mark, the one from openGameFolder. So the
                // openLink call with a local program path produced none.
                Assert.Single(launcher.Lines.Skip(before), l => l.StartsWith("explorer.exe: open"));
            }
        }

        [Fact]
        public void FaultsShowTheirPopupsAndCancelStopsTheDownload()
        {
            using (var h = new Harness())
            {
                Proc launcher = Ready(h);
                string game = h.Folder("game");
                launcher.Page("setGameDrive " + game);
                // With the client program removed from the server's game folder, gameStart must
                // show the startup error title.
                File.Delete(Path.Combine(h.Dir, "server-game", "Multi Theft Auto.exe"));
                int mark = launcher.Mark;
                launcher.Page("gameStart 127.0.0.1 22003");
                launcher.WaitFor("startup_with_error_title", mark);

                // A 1 GiB file (1L << 30 bytes) keeps the download running long enough to cancel
                // it. The 60 s wait allows time to reach the install state.
                using (var big = File.Create(Path.Combine(h.Dir, "server-game", "big.img"))) big.SetLength(1L << 30);
                mark = launcher.Mark;
                launcher.Page("startUpdate");
                launcher.WaitFor("\"state\":\"mp_game_install\"", mark, 60);
                launcher.Page("cancelUpdate");
                // Done after the cancel marks the end of the run, and the partly downloaded file
                // must not remain.
                launcher.WaitFor(Done, mark);
                Assert.False(File.Exists(Path.Combine(game, "big.img")));

                // Killing the game API server, found by its URL, makes the next update show the
                // download error title.
                h.Servers[h.Env["GAME_API_URL"]].Process.Kill();
                mark = launcher.Mark;
                launcher.Page("startUpdate");
                launcher.WaitFor("oops_download_title", mark);
            }
        }
    }
}
