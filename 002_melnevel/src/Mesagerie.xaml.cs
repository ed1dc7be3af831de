/*
 * Shows messages fetched from the messaging service for the current certificate, and keeps the
 * window open until the user confirms reading them. The constructor starts a background POST to
 * getUnread, with all=1 when requested. It splits the reply into Mesaj items, adds them to the
 * window's ListaMesaje resource on the UI thread, and then sets the header from the count.
 * Window_Closing blocks closing until canClose is set. Confirming there, or pressing the button,
 * posts readAll and closes the window from that request's continuation.
 */
using System;
using System.ComponentModel;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Collections.Specialized;
using System.Xml.XPath;

namespace melnevel
{
    public partial class Mesagerie : Window
    {
        /// <summary>
        /// Same instance as the "listamesaje" window resource, so items added here reach whatever
        /// the XAML binds to that resource.
        /// </summary>
        public ListaMesaje lm;

        /// <summary>
        /// Stays false until the readAll request has finished or the fetch could not be started;
        /// Window_Closing uses it to let the close through.
        /// </summary>
        private bool canClose;

        /// <summary>
        /// Initializeaza form-ul
        /// </summary>
        public Mesagerie(bool all)
        {
            InitializeComponent();
            canClose = false;
            lm = (ListaMesaje)Resources["listamesaje"];
            try
            {
                int cnt = 0;
                Task t = new Task(() =>
                {
                    NameValueCollection nvc = new NameValueCollection();
                    nvc.Add("certUid", Extra.certUid);
                    if (all)
                    {
                        nvc.Add("all", "1");
                    }
                    Uri uri = new Uri((string)Application.Current.FindResource("appMesagerieUrl") + "/getUnread");
                    var client = new WebClient();
                    var val = client.UploadValues(uri, nvc);
                    var resp = Encoding.UTF8.GetString(val);
                    // Records are separated by "$$$$" and fields by "####"; for example
                    // "d1####t1$$$$d2####t2" yields two messages and a count of 2.
                    string[] mesaje = resp.Split(new string[] { "$$$$" }, StringSplitOptions.None);
                    foreach (string m in mesaje)
                    {
                        string[] row = m.Split(new string[] { "####" }, StringSplitOptions.None);
                        // Any segment without exactly one "####", such as an empty trailing
                        // segment, is skipped and not counted.
                        if (row.Length == 2)
                        {
                            // Invoke blocks the task until the item is added on the UI thread, so
                            // messages are added in reply order.
                            Application.Current.Dispatcher.Invoke(() =>
                            {
                                Mesaj mm = new Mesaj();
                                mm.data_primire = row[0];
                                mm.mesaj = row[1];
                                lm.Add(mm);
                            });
                            // Only this task writes cnt, and the continuation reads it only after
                            // the task has ended.
                            cnt++;
                        }
                    }
                });
                // This continuation runs even when the fetch task throws; the fault is logged and
                // shown in the header. The catch below only sees exceptions from building and
                // starting the task, not from the request.
                t.ContinueWith((r) =>
                {
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        if (r.IsFaulted)
                        {
                            Extra.ev_log("mesagerie: " + r.Exception.ToString(), true);
                            tb1.Text = "A apărut o eroare la preluarea mesajelor.";
                        }
                        // With all set, every message is listed, so the "new messages" header is
                        // left at its XAML default, as it is when no message was received.
                        else if (!all)
                        {
                            if (cnt > 1)
                            {
                                tb1.Text = "Aveți " + cnt.ToString() + " mesaje noi:";
                            }
                            else if (cnt == 1)
                            {
                                tb1.Text = "Aveți un mesaj nou:";
                            }
                        }
                    });
                });
                t.Start();
            }
            catch (Exception e)
            {
                Extra.ev_log("mesagerie: " + e.ToString(), true);
                // Set before Close so Window_Closing does not ask for confirmation.
                canClose = true;
                Close();
            }
        }

        private void Window_Closing(object sender, CancelEventArgs e)
        {
            if (canClose)
            {
                return;
            }
            // Any answer cancels this close attempt; Yes starts readAll, whose continuation closes
            // the window again with canClose set.
            if (MessageBox.Show("Pentru a continua trebuie să confirmați citirea mesajelor.\n\nConfirmați citirea mesajelor?", "Citire mesaje", MessageBoxButton.YesNo, MessageBoxImage.Asterisk) == MessageBoxResult.Yes)
            {
                Button_Click(null, null);
            }            
            e.Cancel = true;
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            // Disabling the button stops a second readAll from starting while one is in flight.
            btnClose.IsEnabled = false;
            btnClose.Content = "Se procesează...";
            Task t = new Task(() =>
            {
                NameValueCollection nvc = new NameValueCollection();
                nvc.Add("certUid", Extra.certUid);
                Uri uri = new Uri((string)Application.Current.FindResource("appMesagerieUrl") + "/readAll");
                var client = new WebClient();
                var val = client.UploadValues(uri, nvc);
            });
            // The window closes whether or not the readAll request succeeded; a failure is
            // logged.
            t.ContinueWith((r) =>
            {                
                if (r.IsFaulted)
                {
                    Extra.ev_log("mesagerie readAll: " + r.Exception.ToString(), true);
                }
                // Set before the Close call so the closing handler returns at once.
                canClose = true;
                Application.Current.Dispatcher.Invoke(() =>
                {                    
                    Close();
                });
            });
            t.Start();
        }

    }
}
