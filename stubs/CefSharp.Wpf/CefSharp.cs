// Stand-in for the CefSharp library (namespace CefSharp), which is not served here. This is not CefSharp:
// it holds only the types and members that 002_melnevel uses (Web.xaml.cs, DownloadHandler.cs),
// written from those callers. There is no Chromium behind it.
using System;
using System.Threading.Tasks;

namespace CefSharp
{
    public interface IWebBrowser
    {
    }

    public interface IBrowser
    {
    }

    public interface IFrame
    {
        bool IsMain { get; }
    }

    public class DownloadItem
    {
        public string SuggestedFileName { get; set; }
    }

    public class FrameLoadEndEventArgs : EventArgs
    {
        public FrameLoadEndEventArgs(IFrame frame)
        {
            Frame = frame;
        }

        public IFrame Frame { get; private set; }
    }

    public interface IBeforeDownloadCallback : IDisposable
    {
        bool IsDisposed { get; }

        void Continue(string downloadPath, bool showDialog);
    }

    public interface IDownloadItemCallback
    {
    }

    public interface IDownloadHandler
    {
        void OnBeforeDownload(IWebBrowser chromiumWebBrowser, IBrowser browser, DownloadItem downloadItem, IBeforeDownloadCallback callback);

        void OnDownloadUpdated(IWebBrowser chromiumWebBrowser, IBrowser browser, DownloadItem downloadItem, IDownloadItemCallback callback);
    }

    public static class WebBrowserExtensions
    {
        // Returns the text of the page last loaded by the stand-in browser.
        public static Task<string> GetSourceAsync(this IWebBrowser browser)
        {
            var wpfBrowser = browser as CefSharp.Wpf.ChromiumWebBrowser;
            return wpfBrowser != null ? wpfBrowser.GetSourceAsync() : Task.FromResult("");
        }
    }
}

// The code imports these namespaces without using anything in them; one internal marker each lets the
// using directives bind.
namespace CefSharp.Enums
{
    internal static class CefSharpEnumsStandIn
    {
    }
}

namespace CefSharp.Handler
{
    internal static class CefSharpHandlerStandIn
    {
    }
}

namespace CefSharp.DevTools.Debugger
{
    internal static class CefSharpDevToolsDebuggerStandIn
    {
    }
}

namespace CefSharp.DevTools.DOM
{
    internal static class CefSharpDevToolsDomStandIn
    {
    }
}

namespace CefSharp.DevTools.Page
{
    internal static class CefSharpDevToolsPageStandIn
    {
    }
}

namespace CefSharp.DevTools.SystemInfo
{
    internal static class CefSharpDevToolsSystemInfoStandIn
    {
    }
}
