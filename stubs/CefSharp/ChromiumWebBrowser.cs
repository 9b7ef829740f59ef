/*
 * Stand-in for CefSharp's WinForms browser control (see Cef.cs). Once its window is created it loads its address as
 * a browser would: the request goes through RequestHandler (OnBeforeResourceLoad), the scheme handler factory
 * registered for the address serves it, then FrameLoadStart (main frame) and LoadingStateChanged (not loading) are
 * raised. It prints what it loaded and each script run in the page.
 * It also stands in for the page: each line read from standard input, "method arg...", calls that method on the
 * object bound as cefClient, off the UI thread, and prints what it returns; "request URL [header: value]" makes a
 * page request; "popup URL", "key NAME", "menu" and "drag" pass the page's popup, key, context menu and drag to
 * their handlers. Arguments with spaces, or empty ones, are written in double quotes.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Drawing;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace CefSharp.WinForms
{
    public class ChromiumWebBrowser : Control, IWebBrowser
    {
        private readonly string address;
        private readonly IBrowser browser = new Browser();
        private readonly IFrame mainFrame = new Frame();

        public ChromiumWebBrowser(string address) { this.address = address; }

        public ILifeSpanHandler LifeSpanHandler { get; set; }
        public IDragHandler DragHandler { get; set; }
        public IKeyboardHandler KeyboardHandler { get; set; }
        public IContextMenuHandler MenuHandler { get; set; }
        public IRequestHandler RequestHandler { get; set; }
        public JavascriptObjectRepository JavascriptObjectRepository { get; } = new JavascriptObjectRepository();
        public bool IsBrowserInitialized { get; private set; }
        public event EventHandler<FrameLoadStartEventArgs> FrameLoadStart;
        public event EventHandler<LoadingStateChangedEventArgs> LoadingStateChanged;

        public IFrame GetMainFrame() { return mainFrame; }

        /// <summary>
        /// The load runs on a pool thread, and FrameLoadStart is raised only after it has finished,
        /// whereas in CefSharp it comes as the frame starts loading. This thread then goes on to
        /// read the page lines.
        /// </summary>
        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            if (IsBrowserInitialized) return;
            IsBrowserInitialized = true;
            Task.Run(() =>
            {
                Load(address, new NameValueCollection());
                FrameLoadStart?.Invoke(this, new FrameLoadStartEventArgs { Browser = browser, Frame = mainFrame });
                LoadingStateChanged?.Invoke(this, new LoadingStateChangedEventArgs { Browser = browser, IsLoading = false });
                ReadPage();
            });
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            e.Graphics.DrawString("CefSharp stand-in: " + address, Font, Brushes.Gray, 20, 20);
        }

        protected override void OnKeyDown(KeyEventArgs e) { e.Handled = PreKey(e.KeyCode); }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            if (e.Button == MouseButtons.Right) ShowContextMenu();
        }

        private void Load(string url, NameValueCollection headers)
        {
            var request = new Request { Url = url, Headers = headers };
            bool disableDefaultHandling = false;
            // Every load, including one from a "request" line, is passed as a navigation with a
            // null initiator, and OnBeforeResourceLoad gets a null callback where CefSharp passes
            // a callback object.
            IResourceRequestHandler handler = RequestHandler?.GetResourceRequestHandler(this, browser, mainFrame, request, true, false, null, ref disableDefaultHandling);
            if (handler != null && handler.OnBeforeResourceLoad(this, browser, mainFrame, request, null) == CefReturnValue.Cancel)
            {
                Console.WriteLine("[cef] cancelled " + url);
                return;
            }
            foreach (string name in request.Headers) Console.WriteLine("[cef] header " + name + ": " + request.Headers[name]);

            Uri uri = new Uri(url);
            // Only a registered scheme and host can be served; any other address, http and https
            // included, is reported as not found instead of being fetched from the network.
            CefCustomScheme scheme = Cef.Settings.Schemes.FirstOrDefault(s => s.SchemeName == uri.Scheme && s.DomainName == uri.Host);
            var resource = scheme?.SchemeHandlerFactory.Create(browser, mainFrame, uri.Scheme, request) as ResourceHandler;
            if (resource == null) Console.WriteLine("[cef] not found " + url);
            else Console.WriteLine("[cef] loaded " + url + " " + resource.MimeType + " " + resource.Stream.Length + " bytes");
        }

        private void ReadPage()
        {
            string line;
            while ((line = Console.In.ReadLine()) != null)
            {
                List<string> words = Regex.Matches(line, "\"([^\"]*)\"|(\\S+)").Cast<Match>()
                    .Select(m => m.Groups[1].Success ? m.Groups[1].Value : m.Groups[2].Value).ToList();
                if (words.Count == 0) continue;
                try
                {
                    switch (words[0])
                    {
                        case "request":
                            var headers = new NameValueCollection();
                            string header = string.Join(" ", words.Skip(2));
                            if (header.Contains(":")) headers[header.Substring(0, header.IndexOf(':'))] = header.Substring(header.IndexOf(':') + 1).Trim();
                            Load(words[1], headers);
                            break;
                        case "popup":
                            bool handled = LifeSpanHandler != null && LifeSpanHandler.OnBeforePopup(this, browser, mainFrame, words[1], "", true, out IWebBrowser newBrowser);
                            Console.WriteLine("[cef] popup " + words[1] + (handled ? ": no window opened" : ": opened in a new window"));
                            break;
                        case "key":
                            Console.WriteLine("[cef] key " + words[1] + (PreKey((Keys)Enum.Parse(typeof(Keys), words[1])) ? ": suppressed" : ": passed to the page"));
                            break;
                        case "menu":
                            ShowContextMenu();
                            break;
                        case "drag":
                            bool refused = DragHandler != null && DragHandler.OnDragEnter(this, browser);
                            Console.WriteLine("[cef] drag " + (refused ? "refused" : "accepted"));
                            break;
                        default:
                            Call(words[0], words.Skip(1).ToList());
                            break;
                    }
                }
                catch (Exception ex) { Console.WriteLine("[page] " + line + ": " + (ex.InnerException ?? ex).Message); }
            }
        }

        private void Call(string method, List<string> args)
        {
            object target = JavascriptObjectRepository.Objects["cefClient"];
            var info = target.GetType().GetMethod(method);
            object[] values = info.GetParameters().Select((p, i) => Convert.ChangeType(i < args.Count ? args[i] : "", p.ParameterType)).ToArray();
            object result = info.Invoke(target, values);
            if (result is Task task)
                task.ContinueWith(t => Console.WriteLine("[page] " + method + " -> " + info.ReturnType.GetProperty("Result")?.GetValue(t)));
            else
                Console.WriteLine("[page] " + method + " -> " + result);
        }

        private bool PreKey(Keys key)
        {
            bool isKeyboardShortcut = false;
            return KeyboardHandler != null && KeyboardHandler.OnPreKeyEvent(this, browser, (int)key, ref isKeyboardShortcut);
        }

        private void ShowContextMenu()
        {
            var model = new MenuModel();
            MenuHandler?.OnBeforeContextMenu(this, browser, mainFrame, model);
            Console.WriteLine("[cef] context menu: " + (model.Count == 0 ? "none shown" : string.Join(", ", model.Items)));
        }

        private class Browser : IBrowser { }

        private class Frame : IFrame
        {
            public bool IsMain { get { return true; } }
            /// <summary>
            /// Prints the script instead of running it.
            /// </summary>
            public void ExecuteJavaScriptAsync(string code, string scriptUrl = "about:blank", int startLine = 1)
            {
                Console.WriteLine("[js] " + Regex.Replace(code.Trim(), "\\s+", " "));
            }
        }

        private class Request : IRequest
        {
            public string Url { get; set; }
            public NameValueCollection Headers { get; set; }
            public void SetHeaderByName(string name, string value, bool overwrite)
            {
                if (overwrite || Headers[name] == null) Headers[name] = value;
            }
        }

        private class MenuModel : IMenuModel
        {
            /// <summary>
            /// A fixed list whatever was clicked; CefSharp fills the menu according to the context.
            /// </summary>
            public readonly List<string> Items = new List<string> { "Back", "Forward", "Reload", "Print", "View source" };
            public int Count { get { return Items.Count; } }
            public bool Clear() { Items.Clear(); return true; }
        }
    }
}
