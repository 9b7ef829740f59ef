/*
 * Tests the patcher on its own. A copy of LauncherPatcher.exe is placed in a fresh app folder,
 * pointed at a stub updates server through LAUNCHER_UPDATES_URL and started with the token
 * argument. Its exit code, files and patcher_log.txt are then checked. Exit 0 follows an update of
 * the folder, 2 a new Launcher.exe that was fetched and started, and 1 a fault. Without the full
 * token argument it exits 0 and creates no home folder.
 */
using System.IO;
using System.Linq;
using Xunit;

namespace LauncherTests
{
    public class PatcherTests
    {
        /// <summary>
        /// Its value, 100001, is also the last argument of each updates server here, and it shows
        /// up in the logged branch key main100001.
        /// </summary>
        const string TokenArgument = "--v-Aslxm1_zQ3ask 100001";

        // LauncherPatcher.exe copied alone into the launcher folder: Newtonsoft.Json comes from its embedded resource.
        static string Patcher(Harness h, string launcherFolder)
        {
            string exe = Path.Combine(launcherFolder, "LauncherPatcher.exe");
            // Only the exe is copied, so app holds no Newtonsoft.Json.dll, as the first test
            // checks.
            File.Copy(Path.Combine(Harness.Bin, "LauncherPatcher.exe"), exe);
            return exe;
        }

        static string Log(Harness h)
        {
            // Single fails unless exactly one patcher_log.txt exists under the logs folder.
            return File.ReadAllText(Directory.GetFiles(h.Home("Example Studio", "Logs"), "patcher_log.txt", SearchOption.AllDirectories).Single());
        }

        [Fact]
        public void UpdatesChangedFilesAloneInItsFolderAndDeletesTheOldCopies()
        {
            using (var h = new Harness())
            {
                // An update that replaces a few hundred files: their old copies outgrow a command line.
                string[] many = Enumerable.Range(1, 250).Select(i => "many/" + i + ".txt").ToArray();
                // Folder writes "server …" here and "app …" there, so all 250 shared files differ
                // in content. a.txt is older in app, and sub/b.txt is missing from it.
                string server = h.Folder("server", many.Concat(new[] { "a.txt", "sub/b.txt" }).ToArray());
                string app = h.Folder("app", many);
                File.WriteAllText(Path.Combine(app, "a.txt"), "older");
                string exe = Patcher(h, app);
                // The server also holds the same patcher exe, and the log must show no download of
                // it.
                File.Copy(exe, Path.Combine(server, "LauncherPatcher.exe"));
                h.Env["LAUNCHER_UPDATES_URL"] = h.Serve("updates", server, "100001");

                // Exit 0: the folder was updated and no new Launcher.exe was involved.
                Assert.Equal(0, h.Start(exe, TokenArgument).Exit());

                Assert.Equal(Harness.MD5Of(Path.Combine(server, "a.txt")), Harness.MD5Of(Path.Combine(app, "a.txt")));
                Assert.Equal(Harness.MD5Of(Path.Combine(server, "sub", "b.txt")), Harness.MD5Of(Path.Combine(app, "sub", "b.txt")));
                Assert.False(File.Exists(Path.Combine(app, "Newtonsoft.Json.dll")));
                string log = Log(h);
                Assert.Contains("::INIT] Branch. Key: main100001; Data: index.json", log);
                Assert.Contains("::CHECK] Push to check. File: ", log);
                Assert.Contains("::CHECK] Finish Download. Status: 0; File: " + Path.Combine(app, "a.txt"), log);
                Assert.DoesNotContain("Start Download. File: " + exe, log);
                // The .old copies are gone only some time after the patcher exits, so their
                // absence is polled.
                Harness.Eventually(() => !File.Exists(Path.Combine(app, "a.txt.old")) && Directory.GetFiles(Path.Combine(app, "many"), "*.old").Length == 0, "powershell to delete the old copies");
                // The last of the 250 files now holds the server's text.
                Assert.Equal("server many/250.txt", File.ReadAllText(Path.Combine(app, "many", "250.txt")));
            }
        }

        [Fact]
        public void ANewLauncherExeGivesExitTwoAndIsStarted()
        {
            using (var h = new Harness())
            {
                string server = h.Folder("server");
                // The game client stand-in serves as the new Launcher.exe: it writes mta_args.txt beside itself when started.
                File.Copy(Path.Combine(Harness.Bin, "stubs", "Multi Theft Auto.exe"), Path.Combine(server, "Launcher.exe"));
                string app = h.Folder("app");
                h.Env["LAUNCHER_UPDATES_URL"] = h.Serve("updates", server, "100001");

                // Exit code 2 follows the new Launcher.exe. mta_args.txt appearing in app shows
                // that the exe was started from there.
                Assert.Equal(2, h.Start(Patcher(h, app), TokenArgument).Exit());
                Harness.Eventually(() => File.Exists(Path.Combine(app, "mta_args.txt")), "the new Launcher.exe to start");
            }
        }

        [Fact]
        public void FaultsAndAMissingTokenArgument()
        {
            using (var h = new Harness())
            {
                string exe = Patcher(h, h.Folder("app"));
                // An updates URL with nothing behind it gives exit 1 and an ERROR line in the log.
                h.Env["LAUNCHER_UPDATES_URL"] = "http://127.0.0.1:9";
                Assert.Equal(1, h.Start(exe, TokenArgument).Exit());
                Assert.Contains("::ERROR] ", Log(h));

                // A server whose folder is empty gives an empty manifest: a fault too.
                h.Env["LAUNCHER_UPDATES_URL"] = h.Serve("updates", h.Folder("empty"), "100001");
                Assert.Equal(1, h.Start(exe, TokenArgument).Exit());

                // The home folder is removed, so the next two starts can be shown to create
                // nothing: the argument without its value, and no argument at all, both exit 0.
                Directory.Delete(h.Home(), true);
                Assert.Equal(0, h.Start(exe, "--v-Aslxm1_zQ3ask").Exit());
                Assert.Equal(0, h.Start(exe, "").Exit());
                Assert.False(Directory.Exists(h.Home()), "no log, no request");
            }
        }
    }
}
