// Stand-in for CefSharp.Wpf's ChromiumWebBrowser (CefSharp is not served here). This is not CefSharp and
// renders nothing: Load(url) fetches the page over HTTP (or reads a local file) and then raises FrameLoadEnd
// for the main frame on the control's Dispatcher; GetSourceAsync returns the fetched text. Only the members
// 002_melnevel uses (Web.xaml, Web.xaml.cs) are here, written from those callers.
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace CefSharp.Wpf
{
    public class ChromiumWebBrowser : ContentControl, IWebBrowser
    {
        public static readonly DependencyProperty IsBrowserInitializedProperty =
            DependencyProperty.Register("IsBrowserInitialized", typeof(bool), typeof(ChromiumWebBrowser),
                new PropertyMetadata(false, OnIsBrowserInitializedChanged));

        private readonly CookieContainer cookies = new CookieContainer();

        private Task<string> source = Task.FromResult("");

        public ChromiumWebBrowser()
        {
            Loaded += (s, e) => IsBrowserInitialized = true;
        }

        public event DependencyPropertyChangedEventHandler IsBrowserInitializedChanged;

        public event EventHandler<FrameLoadEndEventArgs> FrameLoadEnd;

        public bool IsBrowserInitialized
        {
            get { return (bool)GetValue(IsBrowserInitializedProperty); }
            private set { SetValue(IsBrowserInitializedProperty, value); }
        }

        public IDownloadHandler DownloadHandler { get; set; }

        public void Load(string url)
        {
            Content = url;
            var loading = Task.Run(() => Fetch(url));
            source = loading;
            loading.ContinueWith(t => Dispatcher.BeginInvoke(new Action(() =>
            {
                FrameLoadEnd?.Invoke(this, new FrameLoadEndEventArgs(new Frame(true)));
            })));
        }

        internal Task<string> GetSourceAsync()
        {
            return source;
        }

        // Cookies are kept between requests, as a browser keeps them across redirects and page loads.
        private string Fetch(string url)
        {
            WebRequest request = WebRequest.Create(url);
            var http = request as HttpWebRequest;
            if (http != null) http.CookieContainer = cookies;
            WebResponse response;
            try
            {
                response = request.GetResponse();
            }
            catch (WebException err)
            {
                // Like a browser, an HTTP error still shows the page the server sent back.
                response = err.Response;
                if (response == null) return "";
            }
            using (response)
            using (var reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
            {
                return reader.ReadToEnd();
            }
        }

        private static void OnIsBrowserInitializedChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ((ChromiumWebBrowser)d).IsBrowserInitializedChanged?.Invoke(d, e);
        }

        private class Frame : IFrame
        {
            public Frame(bool isMain)
            {
                IsMain = isMain;
            }

            public bool IsMain { get; private set; }
        }
    }
}
