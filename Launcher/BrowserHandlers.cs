using CefSharp;
using CefSharp.Handler;
using System.Windows.Forms;

namespace Launcher
{
    // The launcher stays one window: a popup the page asks for opens no second browser window.
    public class CustomLifeSpanHandler : ILifeSpanHandler
    {
        public bool OnBeforePopup(IWebBrowser chromiumWebBrowser, IBrowser browser, IFrame frame, string targetUrl, string targetFrameName, bool userGesture, out IWebBrowser newBrowser)
        {
            newBrowser = null;
            return true;
        }
    }

    // The page's drag and drop is refused, as InjectBridge blocks it in the page.
    public class CustomDragHandler : IDragHandler
    {
        public bool OnDragEnter(IWebBrowser chromiumWebBrowser, IBrowser browser)
        {
            return true;
        }
    }

    // F5 and F12 do nothing, as Form1_KeyDown does for the form.
    public class CustomKeyboardHandler : IKeyboardHandler
    {
        public bool OnPreKeyEvent(IWebBrowser chromiumWebBrowser, IBrowser browser, int windowsKeyCode, ref bool isKeyboardShortcut)
        {
            return windowsKeyCode == (int)Keys.F5 || windowsKeyCode == (int)Keys.F12;
        }
    }

    // No context menu is shown.
    public class MyContextMenuHandler : IContextMenuHandler
    {
        public MyContextMenuHandler(Form1 form)
        {
        }

        public void OnBeforeContextMenu(IWebBrowser chromiumWebBrowser, IBrowser browser, IFrame frame, IMenuModel model)
        {
            model.Clear();
        }
    }

    // Every request the page makes is handed to TokenResourceRequestHandler for the form.
    public class TokenInterceptorRequestHandler : RequestHandler
    {
        private readonly Form1 _form;
        public TokenInterceptorRequestHandler(Form1 form)
        {
            _form = form;
        }

        protected override IResourceRequestHandler GetResourceRequestHandler(IWebBrowser chromiumWebBrowser, IBrowser browser, IFrame frame, IRequest request, bool isNavigation, bool isDownload, string requestInitiator, ref bool disableDefaultHandling)
        {
            return new TokenResourceRequestHandler(_form);
        }
    }
}
