/*
 * Filter tab for the vector list: the handlers read the year, month, status and responsible
 * selectors. Display, edit and Excel actions are raised as bubbling routed events for an ancestor
 * element to handle. Printing downloads a PDF from the server into the Rapoarte.Vectori folder and
 * opens it in a Web window, and another button asks the server to mail the situation.
 */
using System;
using System.Collections.Specialized;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace melnevel
{
    /// <summary>
    ///  Lista vectori
    /// </summary>
    public partial class tabVector : UserControl
    {
        /// <summary>
        /// The events carry plain RoutedEventArgs, so a handler receives no filter values in the
        /// arguments, only the source control.
        /// </summary>
        public static readonly RoutedEvent AfisareVector = EventManager.RegisterRoutedEvent("AfisareVector", RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(tabVector));
        public static readonly RoutedEvent ModificareVector = EventManager.RegisterRoutedEvent("ModificareVector", RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(tabVector));
        public static readonly RoutedEvent XLSVector = EventManager.RegisterRoutedEvent("XLSVector", RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(tabVector));

        public tabVector()
        {
            InitializeComponent();
            // Lists the current year and the four before it, newest first, so index 0 is the
            // current year.
            int ya = DateTime.Now.Year;
            while (ya > DateTime.Now.Year - 5)
            {
                cbAn.Items.Add(ya.ToString());
                ya--;
            }
            cbLuna.Items.Add("01"); cbLuna.Items.Add("02"); cbLuna.Items.Add("03"); cbLuna.Items.Add("04"); cbLuna.Items.Add("05"); cbLuna.Items.Add("06");
            cbLuna.Items.Add("07"); cbLuna.Items.Add("08"); cbLuna.Items.Add("09"); cbLuna.Items.Add("10"); cbLuna.Items.Add("11"); cbLuna.Items.Add("12");
            // Preselects the previous month. In January that is 12 of the previous year (index 11,
            // year index 1); otherwise it is index Month-2, so in March index 1 selects 02 of the
            // current year.
            if (DateTime.Now.Month == 1)
            {
                cbLuna.SelectedIndex = 11;
                cbAn.SelectedIndex = 1;
            }
            else
            {
                cbLuna.SelectedIndex = DateTime.Now.Month - 2;
                cbAn.SelectedIndex = 0;
            }
            cbStare.SelectedIndex = 0;
        }

        private void btnVectWeb_Click(object sender, RoutedEventArgs e)
        {
            Extra.getServerStatus();
            RaiseEvent(new RoutedEventArgs(ModificareVector));
        }

        private void BtnPrint_Click(object sender, RoutedEventArgs e)
        {
            Extra.getServerStatus();
            TabItem item = this.Parent as TabItem;
            TabControl p = item.Parent as TabControl;
            string pdfFile = "";

            Task t1 = new Task(() =>
            {
                try
                {
                    Application.Current.Dispatcher.Invoke(new Action(() =>
                    {
                        pdfFile = Extra.rapoartePath + "\\Rapoarte.Vectori";
                        if (System.IO.Directory.Exists(pdfFile) == false)
                            System.IO.Directory.CreateDirectory(pdfFile);
                        // The file name joins the month number without zero padding directly to
                        // the year (March gives 3 followed by the four-digit year), then adds the
                        // responsible person and a timestamp.
                        pdfFile = pdfFile + "\\RaportVectori_" + Convert.ToString(cbLuna.SelectedIndex + 1) + cbAn.Items[cbAn.SelectedIndex].ToString() + "_" + cbResponsabil.Text + "_" + DateTime.Now.ToString("dd_MM_yyyy_HH_mm") + ".PDF";

                        string responsabil = cbResponsabil.Text;
                        // The URL path carries the certificate id, month, year, responsible person
                        // and the status index, and ends in .pdf.
                        string URL = (string)Application.Current.FindResource("appUrl") + "/printVector/" + Extra.certUid + "/" + Convert.ToString(cbLuna.SelectedIndex + 1) + "/" + cbAn.Items[cbAn.SelectedIndex].ToString() + "/" + responsabil + "/" + cbStare.SelectedIndex.ToString()+ ".pdf";
                        p.IsEnabled = false;
                        Mouse.OverrideCursor = Cursors.Wait;
                        // The download is inside Dispatcher.Invoke, so it executes on the UI
                        // thread while the tab control is disabled.
                        WebClient wc = new WebClient(240000);
                        wc.DownloadFile(URL, pdfFile);
                    }));
                }
                catch (Exception err)
                {
                    Extra.ev_log("TiparireRaportVector " + err.ToString(), true);
                    pdfFile = "";
                    MessageBox.Show("A apărut o eroare. Dacă problema persistă, contactați departamentul tehnic", "obdelix", MessageBoxButton.OK, MessageBoxImage.Error);
                }
                return;
            });
            // The continuation restores the tab control and cursor on the UI thread whether the
            // download succeeded or not.
            t1.ContinueWith(t =>
            {
                Application.Current.Dispatcher.Invoke(new Action(() =>
                {
                    p.IsEnabled = true;
                    Mouse.OverrideCursor = null;
                    Web w = new Web(pdfFile);
                    // Opens the viewer only when the report was downloaded; the path is emptied
                    // when building it or the download failed.
                    if (pdfFile != "") w.ShowDialog();
                }));
            });
            t1.Start();
        }

        private void BtnShow_Click(object sender, SelectionChangedEventArgs e)
        {
            Extra.getServerStatus();

            // No AfisareVector is raised while gdFlt.Tag holds isLoading.
            if (gdFlt.Tag != null && gdFlt.Tag.ToString() == "isLoading") return;

            RaiseEvent(new RoutedEventArgs(AfisareVector));
        }

        private void BtnXLS_Click(object sender, RoutedEventArgs e)
        {
            RaiseEvent(new RoutedEventArgs(XLSVector));
        }

        /// <summary>
        /// Posts only the certificate id to /vector/trimitemail; success is reported whenever the
        /// call returns without throwing, and failures are logged and shown.
        /// </summary>
        private void btnSendVect_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                NameValueCollection reqparm = new NameValueCollection();
                WebClient wc = new WebClient();
                reqparm.Add("certUid", Extra.certUid);
                wc.UploadValues(new Uri((string)Application.Current.FindResource("appUrl") + "/vector/trimitemail"), "POST", reqparm);
                MessageBox.Show("Situatia a fost trimisa pe mail.", "obdelix", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception err)
            {
                Extra.ev_log("TrimitereMailVector " + err.ToString(), true);
                MessageBox.Show("A apărut o eroare. Dacă problema persistă, contactați departamentul tehnic", "obdelix", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
    }
}
