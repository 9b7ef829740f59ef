/*
 * Stand-in for CefSharp, the embedded Chromium: NuGet serves no CefSharp here and CEF does not run under Mono.
 * It holds only the members that the launcher uses. Cef keeps the settings, with their registered schemes, for
 * ChromiumWebBrowser (ChromiumWebBrowser.cs), which loads pages through them.
 */
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;

namespace CefSharp
{
    public enum LogSeverity { Default, Disable }

    public enum CefReturnValue { Cancel, Continue }

    public class CefCustomScheme
    {
        public string SchemeName { get; set; }
        public string DomainName { get; set; }
        public ISchemeHandlerFactory SchemeHandlerFactory { get; set; }
        public bool IsSecure { get; set; }
    }

    public class CefSettings
    {
        internal readonly List<CefCustomScheme> Schemes = new List<CefCustomScheme>();
        public LogSeverity LogSeverity { get; set; }
        public uint BackgroundColor { get; set; }
        public string RootCachePath { get; set; }
        public string CachePath { get; set; }
        public bool PersistSessionCookies { get; set; }
        public string BrowserSubprocessPath { get; set; }
        public string LocalesDirPath { get; set; }
        public string ResourcesDirPath { get; set; }
        public Dictionary<string, string> CefCommandLineArgs { get; } = new Dictionary<string, string>();
        public void RegisterScheme(CefCustomScheme scheme) { Schemes.Add(scheme); }
    }

    public static class Cef
    {
        internal static CefSettings Settings = new CefSettings();
        public static bool IsInitialized { get; private set; }

        /// <summary>
        /// This stub only stores the settings and always returns true; CefSharp's Initialize starts
        /// CEF itself and can return false.
        /// </summary>
        public static bool Initialize(CefSettings settings)
        {
            Settings = settings;
            IsInitialized = true;
            return true;
        }

        /// <summary>
        /// Only clears the flag; CefSharp's Shutdown also shuts CEF down.
        /// </summary>
        public static void Shutdown() { IsInitialized = false; }

        public static uint ColorSetARGB(uint a, uint r, uint g, uint b) { return (a << 24) | (r << 16) | (g << 8) | b; }

        /// <summary>
        /// Knows just these seven extensions and gives null for any other; CefSharp asks CEF, which
        /// knows many more, such as jpg.
        /// </summary>
        public static string GetMimeType(string extension)
        {
            switch (extension.ToLowerInvariant())
            {
                case "html": return "text/html";
                case "js": return "text/javascript";
                case "css": return "text/css";
                case "json": return "application/json";
                case "mp3": return "audio/mpeg";
                case "png": return "image/png";
                case "svg": return "image/svg+xml";
                default: return null;
            }
        }
    }

    public interface IBrowser { }
    public interface IWebBrowser { }
    public interface IRequestCallback { }
    public interface IResourceHandler { }

    public interface IFrame
    {
        bool IsMain { get; }
        void ExecuteJavaScriptAsync(string code, string scriptUrl = "about:blank", int startLine = 1);
    }

    public interface IRequest
    {
        string Url { get; }
        NameValueCollection Headers { get; }
        void SetHeaderByName(string name, string value, bool overwrite);
    }

    public interface ISchemeHandlerFactory
    {
        IResourceHandler Create(IBrowser browser, IFrame frame, string schemeName, IRequest request);
    }

    public class ResourceHandler : IResourceHandler
    {
        public Stream Stream { get; private set; }
        public string MimeType { get; private set; }
        public static ResourceHandler FromStream(Stream stream, string mimeType) { return new ResourceHandler { Stream = stream, MimeType = mimeType }; }
    }

    public interface IResourceRequestHandler
    {
        CefReturnValue OnBeforeResourceLoad(IWebBrowser chromiumWebBrowser, IBrowser browser, IFrame frame, IRequest request, IRequestCallback callback);
    }

    public interface IRequestHandler
    {
        IResourceRequestHandler GetResourceRequestHandler(IWebBrowser chromiumWebBrowser, IBrowser browser, IFrame frame, IRequest request, bool isNavigation, bool isDownload, string requestInitiator, ref bool disableDefaultHandling);
    }

    public interface ILifeSpanHandler
    {
        bool OnBeforePopup(IWebBrowser chromiumWebBrowser, IBrowser browser, IFrame frame, string targetUrl, string targetFrameName, bool userGesture, out IWebBrowser newBrowser);
    }

    public interface IDragHandler
    {
        bool OnDragEnter(IWebBrowser chromiumWebBrowser, IBrowser browser);
    }

    public interface IKeyboardHandler
    {
        bool OnPreKeyEvent(IWebBrowser chromiumWebBrowser, IBrowser browser, int windowsKeyCode, ref bool isKeyboardShortcut);
    }

    public interface IMenuModel
    {
        int Count { get; }
        bool Clear();
    }

    public interface IContextMenuHandler
    {
        void OnBeforeContextMenu(IWebBrowser chromiumWebBrowser, IBrowser browser, IFrame frame, IMenuModel model);
    }

    public class BindingOptions { }

    public class JavascriptBindingSettings
    {
        public bool LegacyBindingEnabled { get; set; }
    }

    public class JavascriptObjectRepository
    {
        internal readonly Dictionary<string, object> Objects = new Dictionary<string, object>();
        public JavascriptBindingSettings Settings { get; } = new JavascriptBindingSettings();
        /// <summary>
        /// isAsync and options are ignored here; in CefSharp, isAsync makes the bound methods
        /// return promises in the page.
        /// </summary>
        public void Register(string name, object objectToBind, bool isAsync = false, BindingOptions options = null) { Objects[name] = objectToBind; }
    }

    public class FrameLoadStartEventArgs : System.EventArgs
    {
        public IBrowser Browser { get; internal set; }
        public IFrame Frame { get; internal set; }
    }

    public class LoadingStateChangedEventArgs : System.EventArgs
    {
        public IBrowser Browser { get; internal set; }
        public bool IsLoading { get; internal set; }
    }
}

namespace CefSharp.Handler
{
    public class RequestHandler : IRequestHandler
    {
        IResourceRequestHandler IRequestHandler.GetResourceRequestHandler(IWebBrowser chromiumWebBrowser, IBrowser browser, IFrame frame, IRequest request, bool isNavigation, bool isDownload, string requestInitiator, ref bool disableDefaultHandling)
        {
            return GetResourceRequestHandler(chromiumWebBrowser, browser, frame, request, isNavigation, isDownload, requestInitiator, ref disableDefaultHandling);
        }

        protected virtual IResourceRequestHandler GetResourceRequestHandler(IWebBrowser chromiumWebBrowser, IBrowser browser, IFrame frame, IRequest request, bool isNavigation, bool isDownload, string requestInitiator, ref bool disableDefaultHandling)
        {
            return null;
        }
    }

    public class ResourceRequestHandler : IResourceRequestHandler
    {
        CefReturnValue IResourceRequestHandler.OnBeforeResourceLoad(IWebBrowser chromiumWebBrowser, IBrowser browser, IFrame frame, IRequest request, IRequestCallback callback)
        {
            return OnBeforeResourceLoad(chromiumWebBrowser, browser, frame, request, callback);
        }

        protected virtual CefReturnValue OnBeforeResourceLoad(IWebBrowser chromiumWebBrowser, IBrowser browser, IFrame frame, IRequest request, IRequestCallback callback)
        {
            return CefReturnValue.Continue;
        }
    }
}
