/*
 * Hosts a borderless, fixed-size WinForms window whose whole interface is a CefSharp browser page,
 * served from an AES-encrypted zip archive that is decrypted into memory. The constructor first
 * logs startup, checks LauncherPatcher.exe against an expected MD5 hash and runs it, then quits,
 * relaunches or continues depending on its exit code. Only after that does it write default
 * settings files, initialize CEF and build the browser. Requests to the registered https domain
 * are answered by PakSchemeHandlerFactory from PakFileManager's in-memory dictionary. A script
 * injected on each main-frame load binds the cefClient object and defines the window functions the
 * page calls. Once loading ends, the hidden window fades and scales into view.
 */
using CefSharp;
using CefSharp.WinForms;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Launcher
{
    public partial class Form1 : Form
    {
        public const int WM_NCLBUTTONDOWN = 0xA1;
        public const int HT_CAPTION = 0x2;
        /// <summary>
        /// WndProc masks the wParam of WM_SYSCOMMAND and compares the result with SC_MINIMIZE and
        /// SC_RESTORE.
        /// </summary>
        public const int WM_SYSCOMMAND = 0x0112;
        public const int SC_MINIMIZE = 0xF020;
        /// <summary>
        /// Created in InitializeBrowser and null before that, which is why RestoreWithAnimation
        /// uses a null-conditional call.
        /// </summary>
        public ChromiumWebBrowser browser;
        /// <summary>
        /// Assigned when the object is registered with the JavaScript repository in
        /// InitializeBrowser, so SetAuthenticatedUser must not run before the browser is built.
        /// </summary>
        private CefClient cefClient;
        private bool isExiting = false;
        private const int SC_RESTORE = 0xF120;
        /// <summary>
        /// Passed to the patcher as the argument after its fixed flag.
        /// </summary>
        private string LauncherVersion = "100001";
        /// <summary>
        /// Compared with the lowercase hex MD5 of LauncherPatcher.exe returned by GetFileHash; any
        /// mismatch ends the process from the constructor.
        /// </summary>
        private string expectedPatcherHash = BuiltPatcherHash;

        [DllImport("user32.dll")]
        public static extern bool ReleaseCapture();

        [DllImport("user32.dll")]
        public static extern int SendMessage(IntPtr hWnd, int Msg, int wParam, int lParam);

        /// <summary>
        /// Called by ApplyNativeWindowStyles with an attribute id and an int value passed by
        /// reference.
        /// </summary>
        [DllImport("dwmapi.dll")]
        public static extern int DwmSetWindowAttribute(IntPtr hwnd, int attr, ref int attrValue, int attrSize);


        /// <summary>
        /// Used when closing to hide the window with a 200 ms centered blend.
        /// </summary>
        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool AnimateWindow(IntPtr hWnd, int time, AnimateWindowFlags flags);

        [Flags]
        private enum AnimateWindowFlags : uint
        {
            AW_HOR_POSITIVE = 0x00000001,
            AW_HOR_NEGATIVE = 0x00000002,
            AW_VER_POSITIVE = 0x00000004,
            AW_VER_NEGATIVE = 0x00000008,
            AW_CENTER = 0x00000010,
            AW_HIDE = 0x00010000,
            AW_ACTIVATE = 0x00020000,
            AW_SLIDE = 0x00040000,
            AW_BLEND = 0x00080000
        }

        /// <summary>
        /// InitializeCef points the native DLL search path at the UX folder so the CEF libraries
        /// stored there can be loaded.
        /// </summary>
        [DllImport("kernel32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern bool SetDllDirectory(string lpPathName);

        /// <summary>
        /// SHA-256 of the UTF-8 bytes yields exactly 32 bytes, the key length for AES-256.
        /// </summary>
        private static byte[] GetKey(string password)
        {
            using (SHA256 sha = SHA256.Create())
            {
                return sha.ComputeHash(Encoding.UTF8.GetBytes(password));
            }
        }

        /// <summary>
        /// MD5 yields 16 bytes, which matches the AES block size that an IV must have.
        /// </summary>
        private static byte[] GetIV(string password)
        {
            using (MD5 md5 = MD5.Create())
            {
                return md5.ComputeHash(Encoding.UTF8.GetBytes(password));
            }
        }

        /// <summary>
        /// Static store that lives for the whole process: LoadPak fills it once, and every
        /// scheme-handler request reads it through GetFile.
        /// </summary>
        public static class PakFileManager
        {
            private static readonly byte[] Key = GetKey("<PAK_KEY_PASSWORD>");
            private static readonly byte[] IV = GetIV("1234567890123456");
            /// <summary>
            /// Keys are compared case-insensitively and use forward slashes, so a URL path like
            /// "Static/A.mp3" finds the entry "static/a.mp3"; a later entry with the same path
            /// overwrites an earlier one.
            /// </summary>
            private static Dictionary<string, byte[]> _files = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase); public static void LoadPak(string pakPath)
            {
                // A missing archive leaves the dictionary empty, so every page request then gets
                // null.
                if (!File.Exists(pakPath)) return;
                // Any failure, such as a wrong key, bad padding or a corrupt zip, is swallowed;
                // entries already copied before the failure stay in the dictionary.
                try
                {
                    using (Aes aes = Aes.Create())
                    {
                        aes.Key = Key; aes.IV = IV;
                        // The whole file is decrypted into a MemoryStream and rewound before being
                        // opened, because ZipArchive reads from a seekable stream and CryptoStream
                        // is not seekable. Entries with an empty Name are folders and are skipped.
                        // Backslashes in names are turned into slashes so they match URL paths.
                        using (FileStream fs = new FileStream(pakPath, FileMode.Open, FileAccess.Read))
                        using (ICryptoTransform d = aes.CreateDecryptor())
                        using (CryptoStream cs = new CryptoStream(fs, d, CryptoStreamMode.Read))
                        using (MemoryStream ms = new MemoryStream())
                        { cs.CopyTo(ms); ms.Position = 0; using (ZipArchive archive = new ZipArchive(ms)) { foreach (var entry in archive.Entries) { if (!string.IsNullOrEmpty(entry.Name)) { using (Stream es = entry.Open()) using (MemoryStream em = new MemoryStream()) { es.CopyTo(em); _files[entry.FullName.Replace("\\", "/")] = em.ToArray(); } } } } }
                    }
                }
                catch (Exception) { }
            }
            /// <summary>
            /// TryGetValue leaves the out value at its default, so an absent path returns null.
            /// </summary>
            public static byte[] GetFile(string path) { _files.TryGetValue(path, out byte[] d); return d; }
        }
        /// <summary>
        /// Registered in InitializeCef for the https scheme on one domain, so the page's own URLs
        /// are served from the archive and never go out to the network.
        /// </summary>
        public class PakSchemeHandlerFactory : ISchemeHandlerFactory
        {
            public IResourceHandler Create(IBrowser browser, IFrame frame, string schemeName, IRequest request)
            { Uri u = new Uri(request.Url); string p = u.AbsolutePath.TrimStart('/'); if (string.IsNullOrEmpty(p)) p = "index.html"; byte[] d = PakFileManager.GetFile(p); if (d != null) { MemoryStream ms = new MemoryStream(d); string m = Cef.GetMimeType(Path.GetExtension(p).TrimStart('.')) ?? "text/plain"; return ResourceHandler.FromStream(ms, m); } return null; }
        }
        /// <summary>
        /// The order matters: the patcher gate runs before any window exists, settings files are
        /// written before CEF starts, and CEF must be initialized before the ChromiumWebBrowser is
        /// created.
        /// </summary>
        public Form1()
        {
            // Registered before anything else so that assemblies kept in the UX subfolder are
            // found by their simple name; the handler returns null when no such DLL file exists.
            AppDomain.CurrentDomain.AssemblyResolve += (sender, args) =>
            {
                string dllName = new AssemblyName(args.Name).Name + ".dll";
                string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "UX", dllName);
                return File.Exists(path) ? Assembly.LoadFrom(path) : null;
            };

            string programDir = AppDomain.CurrentDomain.BaseDirectory;
            // The log folder is per day, named in dd-MM-yyyy format under the local application
            // data folder, and is created on first use.
            string logsDir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "Contoso Studio",
                    "Logs",
                    DateTime.Now.ToString("dd-MM-yyyy")
                );
            if (!Directory.Exists(logsDir)) Directory.CreateDirectory(logsDir);
            string logFile = Path.Combine(logsDir, "dumps_log.txt");
            // The full path of the running executable is included in each log line.
            string processPath = Process.GetCurrentProcess().MainModule.FileName;
            // A failed log write is ignored so that logging can never stop startup.
            try
            {
                File.AppendAllText(logFile, $"{DateTime.Now:HH:mm:ss} - [{processPath}::INIT] Establishing connection\r\n");
            }
            catch { }

            string patcherPath = Path.Combine(programDir, "LauncherPatcher.exe");
            // Without the patcher, or with a patcher whose hash differs, the process exits quietly
            // with code 0 before any window is shown.
            if (!File.Exists(patcherPath)) { Environment.Exit(0); return; }
            if (GetFileHash(patcherPath) != expectedPatcherHash) { Environment.Exit(0); return; }

            // The patcher runs hidden in the program folder and receives a fixed flag followed by
            // LauncherVersion.
            ProcessStartInfo psi = new ProcessStartInfo { FileName = patcherPath, Arguments = "--v-Aslxm1_zQ3ask " + LauncherVersion, UseShellExecute = false, CreateNoWindow = true, WorkingDirectory = programDir };
            try
            {
                using (Process p = Process.Start(psi))
                {
                    // The wait is synchronous, so the constructor blocks until the patcher
                    // finishes. Exit code 1 quits, exit code 2 starts Launcher.exe again and
                    // quits, and any other code lets startup continue.
                    p.WaitForExit();
                    if (p.ExitCode == 1) { Environment.Exit(0); return; }
                    if (p.ExitCode == 2) { Process.Start(Path.Combine(programDir, "Launcher.exe")); Environment.Exit(0); return; }
                }

            }
            catch (Exception) { Environment.Exit(0); return; }

            InitializeComponent();

            // Makes sure both settings files exist before the browser page can ask for them.
            InitializeLauncherData();

            // Same color as the CEF background set in InitializeCef and the browser's BackColor,
            // so nothing flashes while the page loads.
            BackColor = Color.FromArgb(20, 22, 26);

            BackgroundImageLayout = ImageLayout.None;

            SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            FormBorderStyle = FormBorderStyle.None;
            // The form starts invisible and fully transparent; AnimateShow reveals it after the
            // first page load finishes.
            Opacity = 0;
            Visible = false;

            // Equal minimum and maximum sizes keep the window at 1265x727. AnimateShow clears
            // MinimumSize for a moment so it can start smaller.
            Size = new Size(1265, 727);
            MinimumSize = new Size(1265, 727);
            MaximumSize = new Size(1265, 727);
            StartPosition = FormStartPosition.CenterScreen;

            this.SetStyle(ControlStyles.ResizeRedraw |
              ControlStyles.AllPaintingInWmPaint |
              ControlStyles.OptimizedDoubleBuffer, true);
            this.UpdateStyles();
            this.BackColor = System.Drawing.ColorTranslator.FromHtml("#14161a");
            // A 1-pixel padding keeps the docked browser inside the edges, so the border drawn in
            // OnPaint stays visible.
            this.Padding = new System.Windows.Forms.Padding(0x1);

            InitializeCef();
            InitializeBrowser();
        }

        /// <summary>
        /// Returns the MD5 as lowercase hex without dashes, so bytes 0A-1B become "0a1b". It
        /// returns "not_found" or "error" instead of throwing.
        /// </summary>
        private string GetFileHash(string filename)
        {
            if (!File.Exists(filename)) return "not_found";
            try
            {
                using (var md5 = MD5.Create())
                using (var stream = File.OpenRead(filename))
                {
                    return BitConverter.ToString(md5.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
                }
            }
            catch { return "error"; }
        }
        /// <summary>
        /// Creates the Settings and mta folders and both JSON settings files when they are missing,
        /// and runs a one-time migration of older settings.
        /// </summary>
        private void InitializeLauncherData()
        {
            string appDataPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Contoso Studio", "Launcher", "Settings");
            string orbitaDir = Path.Combine(appDataPath, "mta");
            string launcherDatPath = Path.Combine(appDataPath, "launcher.dat");
            string mainDatPath = Path.Combine(orbitaDir, "main.dat");

            if (!Directory.Exists(appDataPath)) Directory.CreateDirectory(appDataPath);

            if (File.Exists(launcherDatPath))
            {
                try
                {
                    JObject ld = JObject.Parse(File.ReadAllText(launcherDatPath));
                    // A missing flag skips the migration. A value that is not a boolean makes the
                    // cast throw, which the catch below swallows.
                    if (ld["legacy:settings"] != null && !(bool)ld["legacy:settings"])
                    {
                        if (File.Exists(mainDatPath))
                        {
                            JObject m = JObject.Parse(File.ReadAllText(mainDatPath));
                            // The migration clears the stored root folder and game path but keeps
                            // every other key in main.dat.
                            m["root:folder"] = "";
                            m["game-path"] = "";
                            File.WriteAllText(mainDatPath, m.ToString(Newtonsoft.Json.Formatting.None));
                        }
                        // launcher.dat is rewritten only after main.dat, so if the first write
                        // fails the flag stays false and the migration runs again on the next
                        // start. Once the flag is true it never runs again.
                        ld["legacy:settings"] = true;
                        File.WriteAllText(launcherDatPath, ld.ToString(Newtonsoft.Json.Formatting.None));
                    }
                }
                catch { }
            }

            // Also covers the case where the file was never created. New installs start with
            // legacy:settings already true, so they skip the migration.
            if (!File.Exists(launcherDatPath))
            {
                string defaultLauncher = "{\"auth:connect\":\"\",\"branch:key\":\"\",\"legacy:settings\":true,\"window:can-move\":true}";
                File.WriteAllText(launcherDatPath, defaultLauncher, Encoding.UTF8);
            }

            if (!Directory.Exists(orbitaDir)) Directory.CreateDirectory(orbitaDir);
            // Defaults are written only when the file is missing; an existing file is never merged
            // with keys it lacks.
            if (!File.Exists(mainDatPath))
            {
                string defaultMain = "{" +
                    "\"branch:key\":\"\"," +
                    "\"root:folder\":\"\"," +
                    "\"settings:activate-auto-rollup\":true," +
                    "\"settings:activate-beta-mode\":false," +
                    "\"settings:activate-discord-rpc\":true," +
                    "\"settings:activate-game-position\":true," +
                    "\"settings:activate-sound-effects\":true," +
                    "\"settings:can-change-audio\":true," +
                    "\"settings:can-change-cgui\":true," +
                    "\"settings:can-change-effects\":true," +
                    "\"settings:can-change-fonts\":true," +
                    "\"settings:can-change-grass\":true," +
                    "\"settings:can-change-hud\":true," +
                    "\"settings:can-change-particle\":true," +
                    "\"settings:can-change-vehicles\":true," +
                    "\"settings:can-change-weather\":true," +
                    "\"settings:close-launcher-after-launch\":true," +
                    "\"settings:send-game-dumps\":true" +
                    "}";
                File.WriteAllText(mainDatPath, defaultMain, Encoding.UTF8);
            }
        }

        /// <summary>
        /// The window handle exists by this point, which the DWM call and the Region need.
        /// </summary>
        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            ApplyNativeWindowStyles();
        }

        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);

            // The region depends on the current size, so it is rebuilt after every resize, but not
            // while the window is minimized or maximized.
            if (WindowState == FormWindowState.Normal)
            {
                ApplyRoundedCorners();
            }
        }
        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // The hide animation runs before CEF shuts down, while the browser content can still
            // be drawn.
            AnimateWindow(this.Handle, 200, AnimateWindowFlags.AW_CENTER | AnimateWindowFlags.AW_HIDE | AnimateWindowFlags.AW_BLEND);
            Cef.Shutdown();
            base.OnFormClosing(e);
        }

        /// <summary>
        /// Can be called from a thread-pool continuation, so it re-enters itself on the UI thread.
        /// The opacity check means only the first completed load plays the show animation.
        /// </summary>
        public void ShowLauncher()
        {
            if (InvokeRequired) { Invoke(new Action(ShowLauncher)); return; }
            if (Opacity < 0.1) AnimateShow();
        }

        private Rectangle _normalBounds;
        /// <summary>
        /// Guards AnimateShow against running twice at once, since its awaits let other messages
        /// run in between.
        /// </summary>
        private bool _isAnimating = false;
        protected override void WndProc(ref Message m)
        {
            if (m.Msg == 0x83)
            {
                // When message 0x83 arrives with wParam 1, the code returns zero without calling
                // the base handler, so the default handling of that message does not run.
                if (m.WParam.ToInt32() == 1)
                {
                    m.Result = IntPtr.Zero;
                    return;
                }
            }
            if (m.Msg == WM_SYSCOMMAND)
            {
                // Windows uses the low four bits of a system command value, so they are masked off
                // before the comparison.
                int wParam = m.WParam.ToInt32() & 0xFFF0;

                if (wParam == SC_MINIMIZE)
                {
                    MinimizeWithAnimation();
                    return;
                }
                // A restore is only intercepted when the window is actually minimized; otherwise
                // it falls through to the default handling.
                if (wParam == SC_RESTORE && this.WindowState == FormWindowState.Minimized)
                {
                    RestoreWithAnimation();
                    return;
                }
            }
            base.WndProc(ref m);
        }

        /// <summary>
        /// Traces the corners clockwise from top-left with diameter-sized arc boxes. With radius 15
        /// and bounds 1264 wide, the box is 30x30 and the top-right arc starts at X=1234. A radius
        /// of 0 returns a plain rectangle.
        /// </summary>
        private GraphicsPath GetRoundedPath(Rectangle bounds, int radius)
        {
            int diameter = radius * 2;
            Size size = new Size(diameter, diameter);
            Rectangle arc = new Rectangle(bounds.Location, size);
            GraphicsPath path = new GraphicsPath();

            if (radius == 0)
            {
                path.AddRectangle(bounds);
                return path;
            }

            path.AddArc(arc, 180, 90);

            arc.X = bounds.Right - diameter;
            path.AddArc(arc, 270, 90);

            arc.Y = bounds.Bottom - diameter;
            path.AddArc(arc, 0, 90);

            arc.X = bounds.Left;
            path.AddArc(arc, 90, 90);

            path.CloseFigure();
            return path;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            e.Graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            e.Graphics.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
            float borderThickness = 1f;
            int borderRadius = 15;
            // Width and height are reduced by one so the 1-pixel pen stays inside the client area;
            // for 1265x727 the rectangle is 1264x726.
            Rectangle borderRect = new Rectangle(0, 0, this.Width - 1, this.Height - 1);
            using (GraphicsPath path = GetRoundedPath(borderRect, borderRadius))
            using (Pen borderPen = new Pen(ColorTranslator.FromHtml("#393939"), borderThickness))
            {
                e.Graphics.DrawPath(borderPen, path);
            }
        }
        private void ApplyNativeWindowStyles()
        {
            // Sets DWM attribute 33 to 2 on every OS build. Builds below 22000 also get a rounded
            // Region of radius 15 clipped onto the window.
            int attribute = 33;
            int value = 2;
            DwmSetWindowAttribute(this.Handle, attribute, ref value, sizeof(int));
            if (Environment.OSVersion.Version.Build < 22000)
            {
                int radius = 15;
                Rectangle bounds = new Rectangle(0, 0, this.Width, this.Height);
                using (GraphicsPath path = GetRoundedPath(bounds, radius))
                {
                    this.Region = new Region(path);
                }
            }
        }

        private void ApplyRoundedCorners()
        {
            // Returns early on build 22000 and later, so the Region is only replaced on older
            // builds. The old Region is disposed after the new one is assigned.
            if (Environment.OSVersion.Version.Build >= 22000) return;

            int radius = 15;
            Rectangle bounds = new Rectangle(0, 0, this.Width, this.Height);

            using (GraphicsPath path = GetRoundedPath(bounds, radius))
            {
                Region oldRegion = this.Region;
                this.Region = new Region(path);

                if (oldRegion != null)
                {
                    oldRegion.Dispose();
                }
            }
        }
        /// <summary>
        /// Only switches to the minimized state and returns a task that has already completed; it
        /// does nothing if the window is already minimized. WndProc does not await it.
        /// </summary>
        public async Task MinimizeWithAnimation()
        {
            if (WindowState == FormWindowState.Minimized) return;
            WindowState = FormWindowState.Minimized;
            await Task.CompletedTask;
            return;
        }

        /// <summary>
        /// Restores and activates the window. After a 50 ms delay it repaints the browser; in
        /// WinForms that continuation resumes on the UI thread.
        /// </summary>
        public async Task RestoreWithAnimation()
        {
            if (WindowState != FormWindowState.Minimized) return;
            WindowState = FormWindowState.Normal;
            Activate();
            await Task.Delay(50);
            browser?.Invalidate();
            return;
        }
        protected override CreateParams CreateParams
        {
            get
            {
                // Extra style and class-style bits are ORed onto the base values each time the
                // handle is created, so the base styles are kept.
                CreateParams cp = base.CreateParams;
                cp.Style |= 0x00020000;
                cp.Style |= 0x00080000;
                cp.Style |= 0x00800000 | 0x00400000;
                cp.ClassStyle |= 0x00020000;
                return cp;
            }
        }

        /// <summary>
        /// Grows the window from 94% to full size while fading it in over 18 steps of about 10 ms
        /// each. With progress p, opacity is 1-(1-p)^3, an ease-out curve. At step 9, p=0.5, so
        /// opacity is 0.875 and the scale is 0.94+0.06*0.875=0.9925, giving a width of 1255.
        /// </summary>
        private async Task AnimateShow()
        {
            if (_isAnimating) return;
            _isAnimating = true;
            int finalW = 1265, finalH = 727;
            double startScale = 0.94;
            // Without this the fixed MinimumSize would block the smaller starting size of
            // 1189x683.
            this.MinimumSize = Size.Empty;
            this.Width = (int)(finalW * startScale);
            this.Height = (int)(finalH * startScale);
            this.Opacity = 0;
            this.CenterToScreen();
            this.Visible = true;

            int steps = 18;
            for (int i = 1; i <= steps; i++)
            {
                double progress = (double)i / steps;

                double opacity = 1 - Math.Pow(1 - progress, 3);
                this.Opacity = opacity;

                // The scale follows the eased opacity rather than the raw progress, so size and
                // fade move together.
                double currentScale = startScale + (1.0 - startScale) * opacity;
                this.Width = (int)(finalW * currentScale);
                this.Height = (int)(finalH * currentScale);

                // Re-centering on every step makes the window grow around its center instead of
                // from its top-left corner.
                this.CenterToScreen();
                ApplyRoundedCorners();

                await Task.Delay(10);
            }

            // The exact final size is set because the int casts truncate, and the fixed
            // MinimumSize is then restored.
            this.Size = new Size(finalW, finalH);
            this.MinimumSize = this.Size;
            this.Opacity = 1;
            this.CenterToScreen();
            ApplyRoundedCorners();
            this.Invalidate();

            _isAnimating = false;
            this.TopMost = false;
        }

        private void InitializeCef()
        {
            // CEF can only be initialized once per process, so later calls return at once.
            if (Cef.IsInitialized == true) return;

            string uxDir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "UX");
            SetDllDirectory(uxDir);

            string cachePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                                    "Contoso Studio", "Launcher", "Web");

            CefSettings settings = new CefSettings();
            settings.LogSeverity = LogSeverity.Disable;

            settings.BackgroundColor = Cef.ColorSetARGB(255, 20, 22, 26);

            // Cache and cookies persist under the local application data folder, so sessions
            // survive restarts.
            settings.RootCachePath = cachePath;
            settings.CachePath = cachePath;
            settings.PersistSessionCookies = true;
            settings.BrowserSubprocessPath = Path.Combine(uxDir, "LauncherRender.exe");
            settings.LocalesDirPath = Path.Combine(uxDir, "locales");
            settings.ResourcesDirPath = uxDir;

            // Lets the page's launcher-audio sounds play without a user click first.
            settings.CefCommandLineArgs.Add("autoplay-policy", "no-user-gesture-required");

            // Maps https on this one domain to the in-memory archive. IsSecure lets the page
            // behave as a secure origin.
            settings.RegisterScheme(new CefCustomScheme
            {
                SchemeName = "https",
                DomainName = "launcher-ui.example",
                SchemeHandlerFactory = new PakSchemeHandlerFactory(),
                IsSecure = true
            });

            Cef.Initialize(settings);
        }

        private void InitializeBrowser()
        {
            string pakFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "UX", "launcher.pak");
            // The archive is loaded before the browser exists so the first request for index.html
            // can be served.
            if (File.Exists(pakFile)) PakFileManager.LoadPak(pakFile);

            string url = "https://launcher-ui.example/index.html";

            browser = new ChromiumWebBrowser(url)
            {
                Dock = DockStyle.Fill,
                BackColor = System.Drawing.Color.FromArgb(20, 22, 26)
            };
            browser.LifeSpanHandler = new CustomLifeSpanHandler();
            browser.DragHandler = new CustomDragHandler();
            browser.KeyboardHandler = new CustomKeyboardHandler();

            // With legacy binding off, the page must call CefSharp.BindObjectAsync itself, which
            // the script in InjectBridge does.
            browser.JavascriptObjectRepository.Settings.LegacyBindingEnabled = false;
            // Registered as async, so each cefClient method returns a promise in JavaScript. The
            // field is assigned here as well.
            browser.JavascriptObjectRepository.Register("cefClient", cefClient = new CefClient(this), isAsync: true, options: null);
            browser.MenuHandler = new MyContextMenuHandler(this);

            // Runs again on every main-frame navigation, so the bridge is rebuilt after each
            // reload.
            browser.FrameLoadStart += (s, e) => { if (e.Frame.IsMain) InjectBridge(e.Frame); };

            browser.LoadingStateChanged += (sender, args) =>
            {
                if (!args.IsLoading)
                {
                    // Each time loading finishes, ShowLauncher is queued after 150 ms on a
                    // thread-pool continuation; ShowLauncher moves itself to the UI thread.
                    Task.Delay(150).ContinueWith(_ => ShowLauncher());
                }
            };

            this.Controls.Add(browser);
            browser.RequestHandler = new TokenInterceptorRequestHandler(this);
        }
        /// <summary>
        /// The uid is ignored; only the token is forwarded to cefClient.
        /// </summary>
        public void SetAuthenticatedUser(string uid, string token)
        {
            cefClient.sendAccessToken(token);
        }
        /// <summary>
        /// The injected script blocks drag and drop, binds cefClient and defines the window
        /// functions the page calls, turning null or undefined arguments into empty strings. It
        /// removes the previous audio listener before adding a new one, so reinjection does not
        /// play each sound twice. It caches the drive list, then calls setReady and dispatches
        /// 'cef-ready'. Any error inside is swallowed silently.
        /// </summary>
        private void InjectBridge(IFrame frame)
        {
            frame.ExecuteJavaScriptAsync(@"
                (async function() {
                    try {
                        // --- ПОЛНАЯ БЛОКИРОВКА DRAG & DROP В БРАУЗЕРЕ ---
                        document.addEventListener('dragstart', function(e) { e.preventDefault(); return false; });
                        document.addEventListener('drop', function(e) { e.preventDefault(); return false; });
                        document.addEventListener('dragover', function(e) { e.preventDefault(); return false; });
                        // ------------------------------------------------

                        await CefSharp.BindObjectAsync('cefClient');
                        
                        window.rollup = function() { 
                            if (window.cefClient) window.cefClient.rollup(); 
                        };
                        window.game_stop = function() { 
                            if (window.cefClient) window.cefClient.gameStop(); 
                        };
                        window.exit = function() { 
                            if (window.cefClient) window.cefClient.exit(); 
                        };
                        window.start_window_moving = function() { 
                            if (window.cefClient) window.cefClient.dragWindow(); 
                        };
                        window.stop_window_moving = function() {};
                        window.open_link = function(url) { 
                            if (window.cefClient) window.cefClient.openLink(url ? url.toString() : ''); 
                        };
                        window.open_game_folder = function() { 
                            if (window.cefClient) window.cefClient.openGameFolder(); 
                        };
                        window.save_language = function(lang) {
                            if (window.cefClient) window.cefClient.saveLanguage(lang ? lang.toString() : '');
                        };
                        window.set_game_branch = function(branch) {
                            if (window.cefClient) {
                                const sBranch = (branch !== null && branch !== undefined) ? branch.toString() : '';
                                window.cefClient.setGameBranch(sBranch);
                            }
                        };
                        // Исправление для чекбоксов
                        window.change_checkbox = function(id, value) {
                            if (window.cefClient) window.cefClient.changeCheckbox(id ? id.toString() : '', value);
                        };
                        window.game_start = function(ip, port) {
                            if (window.cefClient) {
                                const sIp = (ip !== null && ip !== undefined) ? ip.toString() : '';
                                const sPort = (port !== null && port !== undefined) ? port.toString() : '';
                                window.cefClient.gameStart(sIp, sPort);
                            }
                        };
                        window.game_check = function() {
                            if (window.cefClient) window.cefClient.gameCheck();
                        };
                        window.request_info = async function() {
                            try {
                                const res = await window.cefClient.requestInfo();
                                const info = JSON.parse(res);
                                if(window.setServiceInfo) window.setServiceInfo(info);
                                if(window.setSettingsData) window.setSettingsData(info); // Передаем настройки в React
                                if(info['settings:language'] && window.setGeneralLanguage) {
                                    window.setGeneralLanguage(info['settings:language']);
                                }
                            } catch(e) {}
                        };
                        window.get_storage_info = function() {
                            return window._cachedDrives || [];
                        };
                        window.send_access_token = function(token) { 
                            if (window.cefClient) window.cefClient.sendAccessToken(token); 
                        };
                        window.set_game_drive = function(path) {
                            if (window.cefClient) {
                                const sPath = (path !== null && path !== undefined) ? path.toString() : '';
                                window.cefClient.setGameDrive(sPath);
                            }
                        };
                        window.install_game = function() {
                            if (window.cefClient) window.cefClient.startUpdate();
                        };
                        window.cancel_install = function() {
                            if (window.cefClient) window.cefClient.cancelUpdate();
                        };
                        window.select_folder = async function() {
                            if (window.cefClient) return await window.cefClient.selectFolder();
                        };
                        window.add_workshop_task = function(action, modId) {
                            if (window.cefClient) window.cefClient.addWorkshopTask(action, modId);
                        };

                window.removeEventListener('launcher-audio', window._launcherAudioHandler);
                window._launcherAudioHandler = function(e) {
                    const soundType = e.detail;
                    const paths = {
                        'success': 'static/loading_complete-DuWkxfMx.mp3',
                        'error': 'static/loading_error-0_PUahcR.mp3'
                    };
                    const volumes = { 'success': 0.4, 'error': 0.4};
                    
                    const audioPath = paths[soundType];
                    if (audioPath) {
                        const audio = new Audio(audioPath);
                        audio.volume = volumes[soundType] || 0.5;
                        audio.play().catch(err => console.debug('Audio blocked:', err));
                    }
                };
                window.addEventListener('launcher-audio', window._launcherAudioHandler);

                        try {
                            const drives = await window.cefClient.getStorageInfo();
                            window._cachedDrives = JSON.parse(drives);
                        } catch(e) {
                            window._cachedDrives = [];
                        }

                        window.cefClient.setReady();
                        window.dispatchEvent(new CustomEvent('cef-ready'));
                    } catch(e) {}
                })();
            ", "about:blank", 1);
        }
        /// <summary>
        /// F12 and F5 reaching the form are marked handled and their key press is suppressed.
        /// </summary>
        private void Form1_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.KeyCode == Keys.F12 || e.KeyCode == Keys.F5)
            {
                e.Handled = true;
                e.SuppressKeyPress = true;
            }
        }

        /// <summary>
        /// Wired in the designer to FormClosing, which the base call in OnFormClosing raises.
        /// </summary>
        private void Form1_FormClosing(object sender, FormClosingEventArgs e)
        {
            Cef.Shutdown();
        }
    }
}
