/*
 * Filters, tab switching and selection handling for the main window's document grids.
 * cvsSPV_Filter filters the SPV collection view: it checks the field filters in order, rejects an
 * item at the first one it fails, and copies the verdict into the item's isVisible. The Apply
 * buttons and tab changes re-run it through View.Refresh. TabControl_SelectionChanged picks the
 * grid and filter panel for each tab, refills the SPV type list, sets a default sort and tells
 * runStatus which tab is active. The SPV checkbox handlers keep each DocumentSPV's chk flag in
 * step with the grid's SelectedItems, and the other handlers show status messages or reset
 * filters.
 */
using CefSharp;
using CefSharp.Enums;
using CefSharp.Handler;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using System.Web.Configuration;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Input;

namespace melnevel
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Filter callback for the SPV view, called once per item on each refresh. Each rejecting
        /// branch sets e.Accepted and item.isVisible to false together, so isVisible always matches
        /// what the grid shows. The tab checks come after all the field filters, so a tab can only
        /// narrow the items that already pass them.
        /// </summary>
        private void cvsSPV_Filter(object sender, FilterEventArgs e)
        {
            var item = e.Item as DocumentSPV;

            // Starts each item as visible. Every later branch that rejects it resets this flag, so
            // no value is left over from an earlier refresh.
            item.isVisible = true;

            // fltSpvTipCUI index 0 hides items whose CUI is in cuiInfo and marked inactive, and
            // index 1 hides the known and active ones. A CUI missing from cuiInfo passes both, and
            // any other index applies no CUI filter.
            if (fltSpvTipCUI.SelectedIndex == 0 &&  Extra.cuiNuiInfo.cuiInfo.ContainsKey(item.cui) && !Extra.cuiNuiInfo.cuiInfo[item.cui].activ )
            {
                e.Accepted = item.isVisible = false;
                return;
            }

            if (fltSpvTipCUI.SelectedIndex==1 && Extra.cuiNuiInfo.cuiInfo.ContainsKey(item.cui) && Extra.cuiNuiInfo.cuiInfo[item.cui].activ)
            {
                e.Accepted = item.isVisible = false;
                return;
            }



            // The details match ignores case: text "abc" keeps an item whose detalii contains
            // "ABC". An empty box skips this filter.
            if (tbDetaliiSpv.Text!="" && !item.detalii.ToLower().Contains(tbDetaliiSpv.Text.ToLower()))
            {
                e.Accepted = item.isVisible = false;

                return;
            }

            // Unlike the details filter, the CUI and client-name matches are case-sensitive
            // substring tests.
            if (cbCUISpv.Text!="" && !item.cui.Contains(cbCUISpv.Text))
            {
                e.Accepted = item.isVisible = false;

                return;
            }
            // An item with a null client is never hidden by the name filter, whatever text is
            // typed.
            if(cbDenumireSpv.Text != "" && item.client!=null && !item.client.Contains(cbDenumireSpv.Text))
            {
                e.Accepted = item.isVisible = false;

                return;
            }
            // The type filter starts by rejecting the item, then accepts it if the text occurs in
            // tip or in tip_cerere, ignoring case. For example, "plata" keeps an item whose
            // tip_cerere is "Obligatii de plata" even when its tip does not match.
            if (cbTipSpv.Text!="")
            {
                e.Accepted = item.isVisible = false;
                if (item.tip.ToLower().Contains(cbTipSpv.Text.ToLower()))
                {
                    e.Accepted = item.isVisible = true;
                }

                // tip_cerere is checked for null, but tip is used without a check.
                if (item.tip_cerere != null && item.tip_cerere.ToLower().Contains(cbTipSpv.Text.ToLower()))
                {
                    e.Accepted = item.isVisible = true;
                }

                // Reached only after both matches failed; a matching item falls through to the
                // remaining filters.
                if (!e.Accepted)
                {
                    return;
                }
            }

           
            // fltSpvDescarcat indexes 1, 2 and 3 keep only items whose descarcat is 0, 1 and 2
            // respectively. Index 0 keeps all of them.
            if(fltSpvDescarcat.SelectedIndex==1 && item.descarcat!=0)
            {
                e.Accepted = item.isVisible = false;

                return;
            }

            if (fltSpvDescarcat.SelectedIndex == 2 && item.descarcat != 1)
            {
                e.Accepted = item.isVisible = false;

                return;
            }
            if (fltSpvDescarcat.SelectedIndex == 3 && item.descarcat != 2)
            {
                e.Accepted = item.isVisible = false;

                return;
            }

            // The window runs from the selected day at 00:00 up to, but not including, 00:00 of the
            // next day.
            if (fltSpvCreare.Text!="" && !( (item.data_creare>=fltSpvCreare.SelectedDate ) && (item.data_creare<fltSpvCreare.SelectedDate.Value.AddDays(1)))  )
            {
                e.Accepted = item.isVisible = false;

                return;
            }
            if (fltSpvDescarcare.Text != "" && !((item.data_descarcare >= fltSpvDescarcare.SelectedDate) && (item.data_descarcare < fltSpvDescarcare.SelectedDate.Value.AddDays(1))))
            {
                e.Accepted = item.isVisible = false;

                return;
            }

            // On the requests tab only "RASPUNS SOLICITARE" items are shown. The return means the
            // messages-tab check below never runs for this tab.
            if(thSolicitariSPV.IsSelected)
            {
                if(item.tip.Contains("RASPUNS SOLICITARE"))
                {
                    e.Accepted = item.isVisible = true;

                    return;
                }
                else
                {
                    e.Accepted = item.isVisible = false;

                    return;
                }
            }

            // The messages tab shows everything except request replies. RECIPISA items stay hidden
            // unless showRecipise is set.
            if (thMesajeSPV.IsSelected)
            {
                // This test matches tip exactly, while the request-reply tests use Contains.
                if (item.tip == "RECIPISA" && !showRecipise)
                {
                    e.Accepted = item.isVisible = false;

                    return;
                }


                if (!item.tip.Contains("RASPUNS SOLICITARE"))
                {
                    e.Accepted = item.isVisible = true;

                    return;
                }
                else
                {
                    e.Accepted = item.isVisible = false;

                    return;
                }
            }

            // Reached when no SPV tab is selected and every field filter passed.
            e.Accepted = true;
        }

        /// <summary>
        /// Refreshing the view re-runs cvsSPV_Filter on every item with the current filter values.
        /// </summary>
        private void btnAplicaFiltreSpv_Click(object sender, RoutedEventArgs e)
        {
            // Returns early while the window is still being initialized, because handlers wired in
            // XAML can fire before named elements such as the collection views are ready.
            if(!this.IsInitialized)
            {
                return;
            }
            cvsSpv.View.Refresh();
        }

        private void BtnAplicaFiltre_Click(object sender, RoutedEventArgs e)
        {
            if (!this.IsInitialized)
            {
                return;
            }
            cvs.View.Refresh();
        }

        /// <summary>
        /// Switches the visible grid and filter panel to match the selected tab. The SPV tabs
        /// return early after refreshing their own view; every other tab ends by refreshing cvs.
        /// </summary>
        private void TabControl_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (!this.IsInitialized)
            {
                return;
            }
            // SelectionChanged bubbles up from nested selectors such as ComboBoxes and DataGrids.
            // Only a change raised by tbControl itself is a tab switch.
            if(e.OriginalSource!=tbControl)
            {
                return;
            }

            // Sets 0 as the default active tab for runStatus; the SPV and robot branches below
            // replace it with 1, 2 or 3.
            runStatus.setActiveTab(0);

            if (thSmartBill.IsSelected)
            {
                Extra.sendAction("r117");
            }

            // The documents tab hides every other grid and filter panel. Leaving it hides the
            // documents grid and its filters again.
            if (thDocumente.IsSelected)
            {
                gdFltSpv2.Visibility = gdFltSpv.Visibility = dgridspv.Visibility = dgridRobot.Visibility = dgridvect.Visibility = gdFltVect.Visibility = gdFlt.Visibility = gdFlt2.Visibility = dgrid.Visibility = Visibility.Collapsed;
                gdFltDoc.Visibility = dgriddoc.Visibility = Visibility.Visible;

            }
            else
            {
                gdFltDoc.Visibility = dgriddoc.Visibility = Visibility.Collapsed;
            }

            // Both SPV tabs share dgridspv and its filters. The type list is rebuilt for each tab,
            // with an empty first entry that means no type filter in cvsSPV_Filter.
            if (thSolicitariSPV.IsSelected || thMesajeSPV.IsSelected)
            {
                tabMesajeSPV.cbRedescarcare.IsChecked = tabSolicitariSPV.cbRedescarcare.IsChecked = false;

                cbTipSpv.Items.Clear();
                cbTipSpv.Items.Add("");

                // PerformSort is a non-public DataGrid method looked up by reflection. If it is
                // not found, mi is null and the sort calls below are skipped.
                var mi = typeof(DataGrid).GetMethod(
        "PerformSort",
         System.Reflection.BindingFlags.NonPublic |
          System.Reflection.BindingFlags.Instance);

                // The messages tab hides the request ID and request date columns and sorts by
                // column 6. The requests tab shows those columns and sorts by column 8.
                if (thMesajeSPV.IsSelected)
                {
                    runStatus.setActiveTab(1);

                    colSpvIDSolicitare.Visibility = colSpvDataSolicitare.Visibility = Visibility.Hidden;
                    cbTipSpv.Items.Add("RECIPISA");
                    cbTipSpv.Items.Add("DECIZIE");
                    cbTipSpv.Items.Add("PLATA");
                    cbTipSpv.Items.Add("SOMATII");
                    cbTipSpv.Items.Add("ADRESE");
                    cbTipSpv.Items.Add("RAPOARTE ANALIZA DE RISC");
                    cbTipSpv.Items.Add("CERTIFICAT FISCAL");
                    cbTipSpv.Items.Add("NOTIFICARE");
                    cbTipSpv.Items.Add("ADEVERINTA VENIT");
                    cbTipSpv.Items.Add("DECLARATIE");
                    cbTipSpv.Items.Add("EXTRAS DE CONT");
                    cbTipSpv.Items.Add("RASPUNS SESIZARE FORMULAR UNIC DE CONTAC");
                    cbTipSpv.Items.Add("VECTOR FISCAL");

                    // The direction is set on the column before PerformSort runs. PerformSort is
                    // called twice in a row on the same column.
                    dgridspv.Columns[6].SortDirection = ListSortDirection.Descending;
                    if (mi != null)
                        mi.Invoke(dgridspv, new object[] { dgridspv.Columns[6] });

                    if (mi != null)
                        mi.Invoke(dgridspv, new object[] { dgridspv.Columns[6] });
                }
                else
                {
                    runStatus.setActiveTab(2);

                    cbTipSpv.Items.Add("RASPUNS SOLICITARE");
                    cbTipSpv.Items.Add("Istoric bilant");
                    cbTipSpv.Items.Add("D112Contrib");
                    cbTipSpv.Items.Add("DATE IDENTIFICARE");
                    cbTipSpv.Items.Add("VECTOR FISCAL");
                    cbTipSpv.Items.Add("Situatie Sintetica");
                    cbTipSpv.Items.Add("Obligatii de plata");
                    cbTipSpv.Items.Add("Nota obligatiilor de plata");
                    cbTipSpv.Items.Add("Istoric Spatiu Virtual");
                    cbTipSpv.Items.Add("InterogariBanci");
                    cbTipSpv.Items.Add("Registru intrari-iesiri");
                    cbTipSpv.Items.Add("Fisa Rol");
                    cbTipSpv.Items.Add("Bilant anual");
                    cbTipSpv.Items.Add("Bilant semestrial");
                    cbTipSpv.Items.Add("Istoric declaratii");
                    cbTipSpv.Items.Add("Duplicat Recipisa");
                    cbTipSpv.Items.Add("D205");
                    cbTipSpv.Items.Add("D120");
                    cbTipSpv.Items.Add("D130");
                    cbTipSpv.Items.Add("D101");
                    cbTipSpv.Items.Add("D392");
                    cbTipSpv.Items.Add("D393");
                    cbTipSpv.Items.Add("D106");
                    cbTipSpv.Items.Add("D300");
                    cbTipSpv.Items.Add("D390");
                    cbTipSpv.Items.Add("D100");
                    cbTipSpv.Items.Add("D112");
                    cbTipSpv.Items.Add("D208");
                    cbTipSpv.Items.Add("D394");
                    cbTipSpv.Items.Add("D301");
                    cbTipSpv.Items.Add("D180");
                    cbTipSpv.Items.Add("D311");
                    cbTipSpv.Items.Add("D212");


                    colSpvIDSolicitare.Visibility = colSpvDataSolicitare.Visibility = Visibility.Visible;

                    dgridspv.Columns[8].SortDirection = ListSortDirection.Descending;
                    if (mi != null)
                        mi.Invoke(dgridspv, new object[] { dgridspv.Columns[8] });

                    if (mi != null)
                        mi.Invoke(dgridspv, new object[] { dgridspv.Columns[8] });
                }

                // The classic grid, the robot grid, the vector grid and their filter panels are
                // collapsed, so only the SPV grid and its first filter panel stay visible.
                dgrid.Visibility = dgridRobot.Visibility = dgridvect.Visibility = gdFltVect.Visibility = gdFlt.Visibility = gdFlt2.Visibility = gdFltSpv2.Visibility = Visibility.Collapsed;
                gdFltSpv.Visibility = dgridspv.Visibility  = Visibility.Visible;


                // Refreshes the view over dgridspv.ItemsSource so that cvsSPV_Filter applies the
                // newly selected tab's rule.
                System.Windows.Data.CollectionViewSource.GetDefaultView(dgridspv.ItemsSource).Refresh();

                // A disabled robot tab is taken as a sign that the application started without
                // SPV, so the user is told the section is unavailable.
                if(!tabRobot.IsEnabled)
                {
                    // Showing the message box from Task.Run lets the tab switch finish without
                    // waiting for the user to close it.
                    System.Threading.Tasks.Task.Run(() =>
                    {
                        System.Windows.MessageBox.Show("Această secțiune nu este disponibilă deoarece ați pornit apliația fără SPV activ. Pentru a accesa această secțiune, reporniți aplicația cu bifa SPV pusă.", "obdelix", MessageBoxButton.OK, MessageBoxImage.Information);
                    });
                }

                // Returns so that the shared cvs.View.Refresh at the end is not run for the SPV
                // tabs.
                return;
            }

            if(thVector.IsSelected)
            {
                dgrid.Visibility = dgridRobot.Visibility = dgridspv.Visibility = gdFltSpv2.Visibility = gdFltSpv.Visibility = gdFlt2.Visibility = gdFlt.Visibility = gdFltDoc.Visibility = dgriddoc.Visibility = Visibility.Collapsed;
                dgridvect.Visibility = gdFltVect.Visibility = Visibility.Visible;
                // Sets the state filter to its second entry before loading the vector data.
                TabVector.cbStare.SelectedIndex = 1;
                OnAfisareVector(sender, e);
            }

            // The 4200 tab uses the main grid but shows only the order number, source, state and
            // error columns.
            if (th4200.IsSelected)
            {
                dgrid.Visibility = Visibility.Visible;
                dgridRobot.Visibility = dgridspv.Visibility = dgridvect.Visibility = gdFltSpv2.Visibility = gdFltSpv.Visibility = gdFlt2.Visibility = gdFltVect.Visibility = Visibility.Collapsed;
                gdFlt.Visibility =  gdFltDoc.Visibility = Visibility.Visible;
                foreach (DataGridColumn dc in dgrid.Columns)
                {
                    if(dc==colNrOrdine || dc== colSrc || dc ==colStare || dc ==colEroare)
                    {
                        dc.Visibility = Visibility.Visible;
                    }
                    else
                    {
                        dc.Visibility = Visibility.Hidden;
                    }
                }
            }

            // The signing, filing, receipt and archiving tabs show the main grid with the opposite
            // column set to the 4200 tab. Then one date column is shown and the grid is sorted
            // ascending by column 7, 8 or 9, depending on the tab.
            if (thSemnare.IsSelected || thDepunere.IsSelected || thRecipise.IsSelected || thArhivare.IsSelected )
            {

                gdFlt.Visibility = gdFlt2.Visibility = dgrid.Visibility = Visibility.Visible;
                dgridRobot.Visibility = dgridvect.Visibility = gdFltVect.Visibility = gdFltSpv.Visibility = gdFltSpv2.Visibility = dgridspv.Visibility = Visibility.Collapsed;


                foreach (DataGridColumn dc in dgrid.Columns)
                {
                    if (dc == colNrOrdine || dc == colSrc || dc == colStare || dc == colEroare)
                    {
                        dc.Visibility = Visibility.Hidden;
                    }
                    else
                    {
                        dc.Visibility = Visibility.Visible;
                    }
                }

                // All three date columns are hidden first, so only the selected tab's date column
                // ends up visible.
                colDataSemnare.Visibility = colDataDepunere.Visibility = colDataDescarcare.Visibility = Visibility.Hidden;

                if (thSemnare.IsSelected)
                {
                    colDataSemnare.Visibility = Visibility.Visible;
                    dgrid.Columns[7].SortDirection = ListSortDirection.Ascending;
                    var mi = typeof(DataGrid).GetMethod(
            "PerformSort",
             System.Reflection.BindingFlags.NonPublic |
              System.Reflection.BindingFlags.Instance);

                    if (mi != null)
                        mi.Invoke(dgrid, new object[] { dgrid.Columns[7] });
                }

                if (thDepunere.IsSelected)
                {
                    colDataDepunere.Visibility = Visibility.Visible;
                    dgrid.Columns[8].SortDirection = ListSortDirection.Ascending;
                    var mi = typeof(DataGrid).GetMethod(
            "PerformSort",
             System.Reflection.BindingFlags.NonPublic |
              System.Reflection.BindingFlags.Instance);

                    if (mi != null)
                        mi.Invoke(dgrid, new object[] { dgrid.Columns[8] });
                }

                if (thRecipise.IsSelected)
                {
                    dgrid.Columns[9].SortDirection = ListSortDirection.Ascending;
                    var mi = typeof(DataGrid).GetMethod(
            "PerformSort",
             System.Reflection.BindingFlags.NonPublic |
              System.Reflection.BindingFlags.Instance);

                    if (mi != null)
                        mi.Invoke(dgrid, new object[] { dgrid.Columns[9] });


                    colDataDescarcare.Visibility = Visibility.Visible;

                    // The receipts tab and the settings tab both reload the settings whenever they
                    // are selected.
                    OnReloadSettings(null, null);
                }
            }

            if(thSetari.IsSelected)
            {
                OnReloadSettings(null, null);
            }

            // The robot tab shows only dgridRobot and marks tab 3 as active. It shows the same
            // notice as the SPV tabs when the robot tab is disabled.
            if(thRobot.IsSelected)
            {
                dgrid.Visibility = dgridspv.Visibility = dgridvect.Visibility = gdFlt.Visibility = gdFlt2.Visibility = gdFltSpv.Visibility = gdFltSpv2.Visibility = gdFltVect.Visibility = Visibility.Collapsed;
                dgridRobot.Visibility = Visibility.Visible;
                runStatus.setActiveTab(3);

                if (!tabRobot.IsEnabled)
                {
                    System.Threading.Tasks.Task.Run(() =>
                    {
                        System.Windows.MessageBox.Show("Această secțiune nu este disponibilă deoarece ați pornit apliația fără SPV activ. Pentru a accesa această secțiune, reporniți aplicația cu bifa SPV pusă.", "obdelix", MessageBoxButton.OK, MessageBoxImage.Information);
                    });
                }
            }

            // Re-runs the main view's filter for every tab that did not return early above.
            cvs.View.Refresh();
        }

        private void BtnAplicaFiltreVect_Click(object sender, RoutedEventArgs e)
        {
            if (!this.IsInitialized)
            {
                return;
            }

            // OnAfisareVector enables the button again when its query ends.
            btnAplicaFiltreVect.IsEnabled = false;
            OnAfisareVector(sender, e);
        }

        /// <summary>
        /// The vector view accepts every item; its filtering happens in OnAfisareVector.
        /// </summary>
        private void cvsVect_Filter(object sender, FilterEventArgs e)
        {
            e.Accepted = true;
        }

         /// <summary>
         /// Exposes the window's main progress bar, pb1.
         /// </summary>
         public ProgressBar getMainPb()
        {
            return pb1;
        }

        /// <summary>
        /// Shows a status message for the double-clicked document. The status comes from the latest
        /// processing stage that has a positive value.
        /// </summary>
        private void Dgrid_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            
            try
            {
                Document d = (Document)(dgrid.SelectedItem);

                // Later stages override earlier ones: receipt over filing, and filing over
                // signing. For example, semnare 1, depunere 2 and recipisa 0 give StatusDoc 2,
                // which shows the error message with stare and eroare_detalii.
                int StatusDoc = 0;

                if (d.semnare > 0)
                {
                    StatusDoc = (int)d.semnare;
                }

                if (d.depunere > 0)
                {
                    StatusDoc = (int)d.depunere;
                }

                if (d.recipisa > 0)
                {
                    StatusDoc = (int)d.recipisa;
                }
                
                
                // The status is worked out on the UI thread before this task starts. The task only
                // shows the message box, so the grid stays responsive while it is open.
                Task.Run(new Action(() => {
                     // A document whose hash is "4200" shows its stare text instead of a
                     // processing status.
                     if(d.hash=="4200")
                    {
                        MessageBox.Show("Detalii 4200:\r\n\r\n" + d.stare, "obdelix info", MessageBoxButton.OK, MessageBoxImage.Information);
                        return;
                    }
                    // StatusDoc 0 means not yet processed, 1 success, 2 error and 3 partial. Any
                    // other value shows no message.
                    if(StatusDoc==0)
                    {
                        MessageBox.Show("Fișierul nu a fost procesat încă.", "obdelix info", MessageBoxButton.OK, MessageBoxImage.Information);
                    }
                    if(StatusDoc == 2)
                    {
                        MessageBox.Show("Fișierul nu fost procesat din cauza unei erori:\r\n" + d.stare + "\r\n" + d.eroare_detalii, "obdelix info", MessageBoxButton.OK, MessageBoxImage.Warning);
                    }
                    if (StatusDoc == 1)
                    {
                        MessageBox.Show("Fișierul a fost procesat cu succes.", "obdelix info", MessageBoxButton.OK, MessageBoxImage.Information);
                    }
                    if(StatusDoc == 3)
                    {
                        MessageBox.Show("Fișierul a fost procesat partial din cauza unei erori. Motivul detaliat:\n\n" + d.stare + "\r\n" + d.eroare_detalii, "obdelix info", MessageBoxButton.OK, MessageBoxImage.Warning);
                    }
                    }));
            }
            catch
            {
                return;
            }
        }

        /// <summary>
        /// Clicking the message indicator opens any pending messages, then reports and clears the
        /// pending notifications held in runStatus.
        /// </summary>
        private void MsjInfo_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // Opens the messaging window modally. The flag is cleared and the indicator hidden
            // only after it closes.
            if (this.newMessages == true)
            {
                Mesagerie oWindow = new Mesagerie(false);
                oWindow.WindowStartupLocation = WindowStartupLocation.CenterScreen;
                oWindow.ShowDialog();

                this.newMessages = false;
                msjInfo.Visibility = Visibility.Collapsed;
            }

            // notificationType 2 reports finished request downloads and 3 finished message
            // downloads. It is reset to 0 afterwards, so each notification appears once.
            if (runStatus.notificationType == 2)
            {
                MessageBox.Show("S-a terminat descărcarea solicitărilor din SPV. Mai multe detalii în tab-ul 'Solicitări SPV'", "obdelix", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            if (runStatus.notificationType == 3)
            {
                MessageBox.Show("S-a terminat descărcarea mesajelor din SPV. Mai multe detalii în tab-ul 'Mesaje SPV'", "obdelix", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            runStatus.notificationType = 0;
            // The downloaded-document count is shown once, then reset to zero.
            if (runStatus.downloadedDocs > 0)
            {
                MessageBox.Show("Ați documente încărcate de clienți. Accesați tabul Documente pentru mai multe informații.\r\n\r\nDocumente descărcate: " + runStatus.downloadedDocs, "obdeLix - Documente descărcate", MessageBoxButton.OK, MessageBoxImage.Information);
                runStatus.downloadedDocs = 0;
            }
        }

        /// <summary>
        /// Select-all checkbox for the SPV grid. On the requests tab, checkAll is told to limit
        /// itself to requests.
        /// </summary>
        private void chkSelectAllSpv_Click(object sender, RoutedEventArgs e)
        {
            bool onlySolicitations = false;
            if (thSolicitariSPV.IsSelected)
            {
                onlySolicitations = true;
            }
            // Keeps the clicked checkbox in the cbAll field.
            cbAll = (CheckBox)e.Source;
            dgridspv.SelectedItems.Clear();

            if (cbAll.IsChecked == true)
            {

                // checkAll(true, ...) returns the items it checked, and each one is added to the
                // grid selection so that checks and selection match.
                foreach (var item in listaSpv.checkAll(true, onlySolicitations))
                {
                    dgridspv.SelectedItems.Add(item);
                }
            }
            else
            {
                // Unchecking leaves the selection empty, because it was cleared above, and
                // unchecks the items through checkAll(false, ...).
                listaSpv.checkAll(false, onlySolicitations);
            }

        }

        /// <summary>
        /// A row click makes the checkboxes follow the selection: every item is unchecked, then
        /// each selected row's chk is set to true.
        /// </summary>
        private void DataGridRow_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {

            bool onlySolicitations = false;
            if (thSolicitariSPV.IsSelected)
            {
                onlySolicitations = true;
            }
            listaSpv.checkAll(false,onlySolicitations);

            foreach(var item in dgridspv.SelectedItems)
            {
                ((DocumentSPV)item).chk = true;
            }
        }

        /// <summary>
        /// Rebuilds the grid selection after a row checkbox is clicked. Enabled items that are
        /// selected or checked are kept, and disabled items are dropped.
        /// </summary>
        private void CheckBox_Click(object sender, RoutedEventArgs e)
        {
            CheckBox cb = (CheckBox)sender;
            DocumentSPV x = cb.DataContext as DocumentSPV;

            DataGridRow.GetRowContainingElement((cb.TemplatedParent as ContentPresenter).Parent as DataGridCell);

            // The items are collected first and the selection is replaced afterwards, so
            // SelectedItems is never changed while it is being read.
            List<DocumentSPV> lst = new List<DocumentSPV>();

            foreach (DocumentSPV d in listaSpv)
            {
                if (d.isEnabled)
                {
                    // For the clicked item only its new chk value counts, so unchecking it removes
                    // it from the selection even if its row was selected.
                    if (d == x)
                    {
                        if (d.chk == true)
                        {
                            lst.Add(d);
                        }

                        continue;
                    }

                    if (dgridspv.SelectedItems.Contains(d) || d.chk)
                    {
                        lst.Add(d);
                    }
                }
            }

            dgridspv.SelectedItems.Clear();

            foreach (DocumentSPV d in lst)
            {
                if (!dgridspv.SelectedItems.Contains(d))
                {
                    dgridspv.SelectedItems.Add(d);
                }
            }


        }

        /// <summary>
        /// Sets every main-grid filter back to its first entry and clears the text filters, then
        /// refreshes the main view.
        /// </summary>
        private void BtnStergeFiltre_Click(object sender, RoutedEventArgs e)
        {
            cbCUI.SelectedIndex = cbDenumire.SelectedIndex = cbAn.SelectedIndex = cbTip.SelectedIndex = cbLuna.SelectedIndex = fltSemnare.SelectedIndex = fltRecipisa.SelectedIndex = fltDepunere.SelectedIndex = 0;
            cbCUI.Text = fltIndex.Text = fltDeLa.Text = fltPanaLa.Text = "";
            cvs.View.Refresh();
        }

        /// <summary>
        /// Resets the vector CUI and name filters to their first entry and reloads the vector data.
        /// </summary>
        private void BtnStergeFiltreV_Click(object sender, RoutedEventArgs e)
        {
            cbCUIVect.SelectedIndex = cbDenumireVect.SelectedIndex = 0;
            // OnAfisareVector enables both vector buttons again when its query ends.
            this.btnStergeFiltreV.IsEnabled = this.btnAplicaFiltreVect.IsEnabled = false;
            OnAfisareVector(sender, e);
        }
    }
}
