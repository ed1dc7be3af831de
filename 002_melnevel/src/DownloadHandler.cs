/*
 * Forwards CefSharp download callbacks to two .NET events. Before a download starts, subscribers
 * are told, and the download then continues under its suggested file name with the save dialog
 * shown; progress updates are only forwarded.
 */
using CefSharp;
using System;
using System.Windows;

namespace melnevel
{
    public class DownloadHandler : IDownloadHandler
    {
        public event EventHandler<DownloadItem> OnBeforeDownloadFired;

        public event EventHandler<DownloadItem> OnDownloadUpdatedFired;

        public void OnBeforeDownload(IWebBrowser chromiumWebBrowser, IBrowser browser, DownloadItem downloadItem, IBeforeDownloadCallback callback)
        {   
            OnBeforeDownloadFired?.Invoke(this, downloadItem);

            // The callback is disposed right after Continue, so it is used only while it is still
            // alive.
            if (!callback.IsDisposed)
            {
                using (callback)
                {
                    callback.Continue(downloadItem.SuggestedFileName, showDialog: true);
                }
            }
        }

        public void OnDownloadUpdated(IWebBrowser chromiumWebBrowser, IBrowser browser, DownloadItem downloadItem, IDownloadItemCallback callback)
        {
          
            OnDownloadUpdatedFired?.Invoke(this, downloadItem);
        }
    }
}
