/*
 * Downloads the file at the "tvDownloadUrl" resource to the path given to the constructor once the
 * window loads, and closes the window when the transfer ends. Progress and completion events are
 * marshalled to the UI dispatcher before they touch pb1 or the window.
 */
using System.Windows;

namespace melnevel
{
  public partial class DownloadTV : Window
  {
    const string regPath = @"HKEY_CURRENT_USER\Software\obdelix";

    private string dst;
    public DownloadTV(string _dst)
    {
      InitializeComponent();
      dst = _dst;
    }
    private void Window_Loaded(object sender, RoutedEventArgs re)
    {
      System.Uri uri = new System.Uri((string)Application.Current.FindResource("tvDownloadUrl"));
      WebClient wb = new WebClient(100000);
      wb.CachePolicy = new System.Net.Cache.RequestCachePolicy(System.Net.Cache.RequestCacheLevel.NoCacheNoStore);
      wb.DownloadProgressChanged += new System.Net.DownloadProgressChangedEventHandler((s, e) =>
      {
        Application.Current.Dispatcher.Invoke(new System.Action(() =>
        {
          pb1.Value = e.ProgressPercentage;
        }));
      });
      wb.DownloadFileCompleted += new System.ComponentModel.AsyncCompletedEventHandler((s, e) =>
      {
        // A failed or cancelled download leaves a partial file, which is removed here.
        if (e.Error != null || e.Cancelled)
        {
          try
          {
            // Delete errors are swallowed so the window still closes.
            System.IO.File.Delete(dst);
          }
          catch (System.Exception)
          {
          }
        }
        Application.Current.Dispatcher.Invoke(new System.Action(() =>
        {
          Close();
        }));
      });

      // The handlers above are attached before the download starts, so no events are missed.
      wb.DownloadFileAsync(uri, dst);
    }
  }
}
