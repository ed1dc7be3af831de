/*
 * Shows the outcome of the filing and receipt-download runs in the main window, and starts server
 * requests and robot jobs. OnDepunereAsync and OnRecipiseAsync start a FlowDocument report in fd,
 * switch the window to the processing tab through showProgress and showTabs, and then await the
 * work in ld. OnRecipiseDone runs on the UI thread: it restores the tabs, adds the counters from
 * ld to that same fd, can launch silent printing, and shows the report in a modal Raport window.
 * startRequests fills listaSpv.listaCereri, sets a time limit, can register a robot job, and runs
 * listaSpv.cerereAnaf on a task, with mreMain/mreMainDone handshakes to runStatus.
 * OnReloadSettings copies registry values into controls and into ld, and loadVector fills vect
 * from a delimited server reply.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Threading;
using System.Windows.Xps.Packaging;
using Microsoft.Win32;
using melnevel.Properties;

namespace melnevel
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// All the work goes through Dispatcher.Invoke, so any thread can call this method. It adds
        /// to the fd document that OnRecipiseAsync started with its header line, so the report
        /// holds the header, the counters and the print notes in that order.
        /// </summary>
        private void OnRecipiseDone()
        {
            Application.Current.Dispatcher.Invoke(new Action(() =>
            {
                // cvs's view is refreshed before the SDR combos and the other filters are rebuilt,
                // so those rebuilds see the refreshed view.
                cvs.View.Refresh();
                updateSDRCombos();
                UpdateOtherFilters();
                // These filter buttons are the ones showProgress collapsed when the run started.
                // Here they are shown and enabled again.
                btnAplicaFiltreSpv.Visibility = btnAplicaFiltre.Visibility = Visibility.Visible;
                btnAplicaFiltreSpv.IsEnabled = btnAplicaFiltre.IsEnabled = true;
                // afisare taburi
                foreach (TabItem t in tbControl.Items)
                {
                    // This reverses showProgress: every tab except thProcesare becomes visible. On
                    // each pass thSmartBill is set again from whether clientExtra contains
                    // "raportSB", so that flag alone decides its final state, whatever the loop
                    // did to it.
                    if (t.Name != "thProcesare")
                    {
                        t.Visibility = Visibility.Visible;
                        if (Extra.clientExtra.Contains("raportSB"))
                        {
                            thSmartBill.Visibility = Visibility.Visible;
                        }
                        else
                        {
                            thSmartBill.Visibility = Visibility.Collapsed;
                        }
                    }
                    else
                    {
                        t.Visibility = Visibility.Collapsed;
                    }
                    // selectare tab recipise
                    if (t.Name == "thRecipise")
                    {
                        t.IsSelected = true;
                    }
                }
                // create report
                pb1.IsIndeterminate = false;
                // The progress bar was left indeterminate by showProgress. It is switched to
                // determinate and emptied so it no longer animates after the run.
                pb1.Value = 0;
                // l collects the breakdown of the error total. It is added as a single List block
                // right after the "Total erori ... dintre care:" paragraph, so the sub-counts
                // appear as bullets under that line.
                List l = new List();//liste scrise la final
                Paragraph p = new Paragraph();
                // The cancel notice comes before the totals, so a cancelled run is marked at the
                // top of this section.
                if (ld.anulare)
                {
                    p = new Paragraph(new Run("Acțiunea a fost anulată de către utilizator."));
                    p.FontSize = 14;
                    fd.Blocks.Add(p);
                }
                // details
                p = new Paragraph(new Run("Total recipise în lista de descărcare: " + ld.total.ToString()));
                p.FontSize = 14;
                p.Margin = new Thickness(7, 2, 7, 7);
                fd.Blocks.Add(p);
                p = new Paragraph(new Run("Total recipise descărcate cu succes : " + ld.procesate.ToString()));
                p.FontSize = 14;
                p.Margin = new Thickness(7, 2, 7, 7);
                fd.Blocks.Add(p);
                p = new Paragraph(new Run("Total recipise care se vor redescarca ('Eroare tehnică ANAF'): " + ld.erori_tehnicanaaf.ToString()));
                p.FontSize = 14;
                p.Margin = new Thickness(7, 2, 7, 7);
                fd.Blocks.Add(p);
                // The bottom margin here is 2, not 7, which keeps this line close to the bullet
                // list of sub-counts that follows it.
                p = new Paragraph(new Run("Total erori înregistrate: " + ld.erori.ToString() + ", dintre care:"));
                p.Margin = new Thickness(7, 2, 7, 2);
                p.FontSize = 14;
                fd.Blocks.Add(p);
                p = new Paragraph(new Run("Total erori interne de procesare: " + ld.erori_procesare.ToString()));
                p.Margin = new Thickness(.5);
                p.FontSize = 14;
                l.ListItems.Add(new ListItem(p));
                p = new Paragraph(new Run("Total erori de comunicații spre ANAF: " + ld.erori_comunicatii.ToString()));
                p.Margin = new Thickness(1);
                p.FontSize = 14;
                l.ListItems.Add(new ListItem(p));
                p = new Paragraph(new Run("Total fișiere cu erori de raspuns ANAF (invalid): " + ld.erori_raspunsinvalid.ToString()));
                p.Margin = new Thickness(1);
                p.FontSize = 14;
                l.ListItems.Add(new ListItem(p));
                p = new Paragraph(new Run("Total erori - documente invalide " + ld.erori_documentinvalid.ToString()));
                p.Margin = new Thickness(1);
                p.FontSize = 14;
                l.ListItems.Add(new ListItem(p));
                p = new Paragraph(new Run("Total erori - recipise cu erori " + ld.erori_recipisa.ToString()));
                p.Margin = new Thickness(1);
                p.FontSize = 14;
                l.ListItems.Add(new ListItem(p));
                p = new Paragraph(new Run("Total erori descărcare: " + ld.erori_descarcare.ToString()));
                p.Margin = new Thickness(1);
                p.FontSize = 14;
                l.ListItems.Add(new ListItem(p));
                p = new Paragraph(new Run("Total erori salvare pe calculator: " + ld.erori_salvare.ToString()));
                p.Margin = new Thickness(1);
                p.FontSize = 14;
                l.ListItems.Add(new ListItem(p));
                // The whole breakdown list is added once, after all seven sub-counts are in it.
                l.Margin = new Thickness(7, 7, 7, 2);
                fd.Blocks.Add(l);
                // scriere end / print
                p = new Paragraph();
                // This closing line with a timestamp ends the statistics. The saved-report list
                // and the print notes come after it.
                p.Inlines.Add(new Bold(new Run("Sfârșit 'Recipise' - " + (DateTime.Now.ToString("dd.MM.yyyy HH:mm")))));
                p.FontSize = 14;
                p.Margin = new Thickness(1, 3, 1, 2);
                fd.Blocks.Add(p);
                // Printing counts as enabled only when the registry string is exactly "1". Any
                // other value, including a missing one, leaves it off.
                string tip_r = (string)Registry.GetValue(regPath, "cbTiparesteRecp", "");
                bool okTip_R = false;
                if (tip_r == "1")
                {
                    okTip_R = true;
                }

                string tip_d = (string)Registry.GetValue(regPath, "cbTiparesteDecl", "");
                bool okTip_D = false;
                if (tip_d == "1")
                {
                    okTip_D = true;
                }

                // The "saved reports" section appears if any one of the three report paths is
                // non-empty. Each path that is set adds a bullet with only its file name.
                if (ld.printFileD != "" || ld.printFileR != "" || ld.printFileDR != "")
                {
                    // save path
                    p = new Paragraph();
                    p.Inlines.Add(new Bold(new Run("Rapoarte salvate în directorul 9.Rapoarte: ")));
                    p.FontSize = 14;
                    p.Margin = new Thickness(1, 10, 1, 2);
                    fd.Blocks.Add(p);
                    l = new List();

                    if (ld.printFileD != "")
                    {
                        p = new Paragraph(new Run("Raport doar cu declarații: " + System.IO.Path.GetFileName(ld.printFileD)));
                        p.Margin = new Thickness(1);
                        p.FontSize = 14;
                        l.ListItems.Add(new ListItem(p));
                    }

                    if (ld.printFileR != "")
                    {
                        p = new Paragraph(new Run("Raport doar cu recipise: " + System.IO.Path.GetFileName(ld.printFileR)));
                        p.Margin = new Thickness(1);
                        p.FontSize = 14;
                        l.ListItems.Add(new ListItem(p));
                    }

                    if (ld.printFileDR != "")
                    {
                        p = new Paragraph(new Run("Raport și cu recipise și cu declarații " + System.IO.Path.GetFileName(ld.printFileDR)));
                        p.Margin = new Thickness(1);
                        p.FontSize = 14;
                        l.ListItems.Add(new ListItem(p));
                    }

                    fd.Blocks.Add(l);
                }

                string sPrintFile = "";
                // The single | and & work on plain bools with no side effects, so they act like ||
                // and &&. The combined report wins only when both flags are on and printFileDR is
                // set. Otherwise the declaration check and then the receipt check each add their
                // notice. Example: both flags on, printFileDR empty, printFileD and printFileR
                // both set: both notices are added, but sPrintFile ends as printFileR, so only
                // that file is printed.
                if (okTip_D | okTip_R)
                {
                    if (okTip_D & okTip_R && ld.printFileDR != "")
                    {
                        sPrintFile = ld.printFileDR;
                        p = new Paragraph();
                        p.Inlines.Add(new Bold(new Run("Se va tipări automat raportul cu recipise și declarații după închiderea acestei ferestre.")));
                        p.FontSize = 14;
                        p.Margin = new Thickness(1, 5, 1, 2);
                        fd.Blocks.Add(p);
                    }
                    else
                    {
                        if (okTip_D && (ld.printFileD != ""))
                        {
                            sPrintFile = ld.printFileD;
                            p = new Paragraph();
                            p.Inlines.Add(new Bold(new Run("Se va tipări automat raportul cu declarații după închiderea acestei ferestre.")));
                            p.FontSize = 14;
                            p.Margin = new Thickness(1, 5, 1, 2);
                            fd.Blocks.Add(p);
                        }

                        if (okTip_R && (ld.printFileR != ""))
                        {
                            sPrintFile = ld.printFileR;
                            p = new Paragraph();
                            p.Inlines.Add(new Bold(new Run("Se va tipări automat raportul cu recipise după închiderea acestei ferestre.")));
                            p.FontSize = 14;
                            p.Margin = new Thickness(1, 5, 1, 2);
                            fd.Blocks.Add(p);
                        }
                    }

                    // A path equal to "ERR" is treated as a report that could not be produced. It
                    // only shows a warning, and no process is started.
                    if (sPrintFile != "")
                    {
                        if (sPrintFile != "ERR")
                        {
                            // The external viewer is started with the printer name saved in the
                            // registry and the silent flag. The argument string puts three double
                            // quotes on each side of the printer name and quotes the file path.
                            // The process is started and not waited on.
                            System.Diagnostics.Process process = new System.Diagnostics.Process();
                            System.Diagnostics.ProcessStartInfo startInfo = new System.Diagnostics.ProcessStartInfo();
                            startInfo.FileName = "SumatraPDF.exe";
                            string sPrinterName = (string)Registry.GetValue(regPath, "imprimanta", "");
                            startInfo.Arguments = "-print-to \"\"\"" + sPrinterName + "\"\"\" -silent \"" + sPrintFile + "\"";
                            process.StartInfo = startInfo;
                            process.Start();
                        }
                        else
                        {
                            MessageBox.Show("A apărut o eroare la deschiderea raportului de tipărire.\r\nDacă problema persită, contactați departamentul tehnic.", "obdelix", MessageBoxButton.OK, MessageBoxImage.Warning);
                        }
                    }
                }

                // ShowDialog blocks inside the synchronous Dispatcher.Invoke, so whoever called
                // OnRecipiseDone stays blocked until the user closes the report window.
                rap = new Raport(false, "", false, "");
                rap.WindowStartupLocation = WindowStartupLocation.CenterScreen;
                rap.setRap(fd);
                rap.ShowDialog();
            }));
        }
        /// <summary>
        /// Returns 0 on success, which includes an empty or unsplit reply, and 10 after logging any
        /// exception. The filters are read on the UI thread because they come from controls. The
        /// request itself runs on the calling thread, and each parsed record is added to vect back
        /// on the UI thread.
        /// </summary>
        public int loadVector()
        {
            byte[] rez;
            string[] rez_array;
            try
            {
                Application.Current.Dispatcher.Invoke(new Action(() =>
                {
                    vect.Clear();
                    nvfiltrevect = new NameValueCollection();
                    // luna is the 1-based month (first item → "1"). an is the text of the selected
                    // year item, and stare is the raw combo index. If no year is selected,
                    // Items[-1] throws, and the method ends up returning 10.
                    nvfiltrevect.Add("luna", Convert.ToString(TabVector.cbLuna.SelectedIndex + 1));
                    nvfiltrevect.Add("an", TabVector.cbAn.Items[TabVector.cbAn.SelectedIndex].ToString());
                    nvfiltrevect.Add("certUid", Extra.certUid);
                    nvfiltrevect.Add("cui", cbCUIVect.Text);
                    nvfiltrevect.Add("denumire", cbDenumireVect.Text);
                    nvfiltrevect.Add("responsabil", TabVector.cbResponsabil.Text);
                    nvfiltrevect.Add("stare", TabVector.cbStare.SelectedIndex.ToString());
                }));
                WebClient wc = new WebClient();
                wc.Headers[HttpRequestHeader.ContentType] = "application/x-www-form-urlencoded";
                // UploadValues sends nvfiltrevect as a form-encoded POST to appUrl + "/getvector"
                // and returns the raw response bytes.
                rez = wc.UploadValues(new Uri((string)Application.Current.FindResource("appUrl") + "/getvector"), nvfiltrevect);
                // The reply is decoded as UTF-8, split into records on "$$$", and each record is
                // split into fields on "###". A reply with no "$$$" at all gives one piece and
                // adds nothing. For example, "f1###…###f15$$$" splits into the record and an empty
                // piece: the record is added, and the empty piece (one field) is skipped.
                string[] splitRez = System.Text.Encoding.UTF8.GetString(rez).Split(new[] { "$$$" }, StringSplitOptions.None);
                if (splitRez.Length > 1)
                {
                    foreach (string s in splitRez)
                    {
                        rez_array = s.Split(new[] { "###" }, StringSplitOptions.None);
                        // Only records with exactly 15 fields become DocumentVect entries. Shorter
                        // or longer records are dropped without a log entry.
                        if (rez_array.Length == 15)
                        {
                            // rez_array is declared outside the loop and captured here. Invoke is
                            // synchronous, so the lambda reads the fields before the next pass
                            // overwrites them.
                            Application.Current.Dispatcher.Invoke(new Action(() =>
                            {
                                vect.Add(new DocumentVect(rez_array[0], rez_array[1], rez_array[2], rez_array[3], rez_array[4], rez_array[5], rez_array[6], rez_array[7], rez_array[8], rez_array[9], rez_array[10], rez_array[11], rez_array[12], rez_array[13], rez_array[14]));
                            }));
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Extra.ev_log("loadVector " + ex.ToString(), true);
                return 10;
            }
            return 0;
        }
        /// <summary>
        /// With showProcesare true, only thProcesare is visible and selected, and toSel is ignored.
        /// With false, thProcesare is hidden, every other tab is shown (thSmartBill still depends
        /// on "raportSB"), and toSel is selected. The first branch matches the tab by Name and the
        /// second by reference.
        /// </summary>
        public void showTabs(TabItem toSel, bool showProcesare)
        {
            pb1.IsIndeterminate = false;
            // shows tabs
            if (showProcesare == true)
            {
                foreach (TabItem t in tbControl.Items)
                {
                    if (t.Name == "thProcesare")
                    {
                        t.Visibility = Visibility.Visible;
                        t.IsSelected = true;
                    }
                    else
                    {
                        t.Visibility = Visibility.Collapsed;
                    }
                }
            }
            else
            {
                foreach (TabItem t in tbControl.Items)
                {
                    if (t == thProcesare)
                    {
                        t.Visibility = Visibility.Collapsed;
                    }
                    else
                    {
                        t.Visibility = Visibility.Visible;
                        if (Extra.clientExtra.Contains("raportSB"))
                        {
                            thSmartBill.Visibility = Visibility.Visible;
                        }
                        else
                        {
                            thSmartBill.Visibility = Visibility.Collapsed;
                        }
                    }
                }
                toSel.IsSelected = true;
            }
        }
        /// <summary>
        /// Copies the paths, option checkboxes, printer choice and mail credentials from the
        /// registry into the tabs and into ld. Any exception is logged and ends the reload, so the
        /// fields after the failing step keep their old values.
        /// </summary>
        void OnReloadSettings(object sender, RoutedEventArgs e)
        {
            try
            {
                TabSemnare.lbSemnarePath.Text = Extra.semnarePath;
                TabSemnare.lbSemnareAltelePath.Text = Extra.semnarePath + @"\Altele";
                TabRecipise.lbDescarcarePath.Text = Extra.recipisePath;
                folder4200 = (string)Registry.GetValue(regPath, "folder4200", "");
                Tab4200.lbPreluarePath.Text = folder4200;
                string s = (string)Registry.GetValue(regPath, "continuaDupaSemnare", "");
                // cbContinua, and both cbImprimaAutomatMesaje boxes below, are only ever set to
                // true here. A value other than "1" leaves them as they were. cbPrintPaginaAlba
                // and cbCuiRecipise are set both ways.
                if (s == "1")
                {
                    TabSemnare.cbContinua.IsChecked = true;
                }
                s = (string)Registry.GetValue(regPath, "cbPrintPaginaAlba", "");
                if (s == "1")
                {
                    TabSetari.cbPrintPaginaAlba.IsChecked = TabRecipise.cbPrintPaginaAlba.IsChecked = true;
                }
                else
                {
                    TabSetari.cbPrintPaginaAlba.IsChecked = TabRecipise.cbPrintPaginaAlba.IsChecked = false;
                }

                s = (string)Registry.GetValue(regPath, "cbCuiRecipiseMS", "");
                if (s == "1")
                {
                    tabMesajeSPV.cbCuiRecipise.IsChecked = true;
                }
                else
                {
                    tabMesajeSPV.cbCuiRecipise.IsChecked = false;
                }

                s = (string)Registry.GetValue(regPath, "cbImprimaAutomatMesajeMS", "");
                if (s == "1")
                {
                    tabMesajeSPV.cbImprimaAutomatMesaje.IsChecked = true;
                }

                s = (string)Registry.GetValue(regPath, "cbImprimaAutomatMesajeSL", "");
                if (s == "1")
                {
                    tabSolicitariSPV.cbImprimaAutomatMesaje.IsChecked = true;
                }

                // printer
                s = (string)Registry.GetValue(regPath, "imprimanta", "");
                // An empty printer value selects index 0 in both combos. Otherwise the position of
                // the matching name in TabSetari's list is applied to both combos, so both lists
                // are expected to be in the same order. If no name matches, neither selection
                // changes.
                int indx = 0;
                if (s == "")
                {
                    TabRecipise.cbImprimanta.SelectedIndex = TabSetari.cbImprimanta.SelectedIndex = 0;
                }
                else
                {
                    foreach (string item in TabSetari.cbImprimanta.Items)
                    {
                        if (s == item)
                        {
                            TabRecipise.cbImprimanta.SelectedIndex = TabSetari.cbImprimanta.SelectedIndex = indx;
                            break;
                        }
                        indx++;
                    }
                }
                // robot credentials
                ld.mailuser = d4200user = (string)Registry.GetValue(regPath, "4200user", "");
                ld.mailpass = d4200pass = (string)Registry.GetValue(regPath, "4200pass", "");
                if (d4200pass != "")
                {
                    // A stored password has its first 32 characters dropped, and the rest is
                    // Base64-decoded as ASCII. A stored value shorter than 32 characters throws,
                    // so the server and the text boxes below are not filled.
                    ld.mailpass = d4200pass = Encoding.ASCII.GetString(Convert.FromBase64String(d4200pass.Substring(32)));
                }
                ld.mailserver = d4200server = ((string)Registry.GetValue(regPath, "4200server", "")).Trim();
                if (d4200user != "")
                {
                    Tab4200.tbUser.Text = d4200user;
                }

                if (d4200pass != "")
                {
                    Tab4200.tbPass.Password = d4200pass;
                }

                if (d4200server != "")
                {
                    Tab4200.tbServer.Text = d4200server;
                }
            }
            catch (Exception ex)
            {
                Extra.ev_log("reload_settings: " + ex.ToString(), true);
            }
        }
        /// <summary>
        /// Sets both the window's anulare and ld.anulare. showProgress clears only ld.anulare when
        /// the next run starts.
        /// </summary>
        void OnAnulare(object sender, RoutedEventArgs e)
        {
            anulare = ld.anulare = true;
        }
        /// <summary>
        /// Prepares the window for a run. It clears ld's cancel flag, makes the progress bar
        /// indeterminate, resets the processing tab's labels and bar, shows only thProcesare, and
        /// hides the filter buttons until OnRecipiseDone brings them back.
        /// </summary>
        public void showProgress(string n, string sp)
        {
            ld.anulare = false;
            pb1.IsIndeterminate = true;
            TabProcesare.nume_proces = n;
            TabProcesare.btnAnulare.Content = "Oprește acțiunea";
            TabProcesare.btnAnulare.IsEnabled = true;
            TabProcesare.spTipActiune.Text = sp;
            TabProcesare.setCurrentFile("");
            TabProcesare.pbProgres.Value = 0;
            // shows tabs
            foreach (TabItem t in tbControl.Items)
            {
                if (t.Name != "thProcesare")
                {
                    t.Visibility = Visibility.Collapsed;
                }
                else
                {
                    t.Visibility = Visibility.Visible;
                    t.IsSelected = true;
                }
            }
            btnAplicaFiltreSpv.Visibility = btnAplicaFiltre.Visibility = Visibility.Collapsed;
        }
        /// <summary>
        /// A new fd is created only when both sender and e are non-null. A call with nulls adds
        /// this run's header to the existing fd, so one report can cover several runs. Exceptions
        /// from the awaited work surface on the dispatcher, because the method is async void.
        /// </summary>
        async void OnDepunereAsync(object sender, RoutedEventArgs e)
        {
            if (sender != null && e != null)
            {
                fd = new FlowDocument();
            }

            Paragraph p = new Paragraph();
            p.Inlines.Add(new Bold(new Run("Raport 'Depunere' - " + (DateTime.Now.ToString("dd.MM.yyyy HH:mm")))));
            p.FontSize = 14;
            p.Margin = new Thickness(1, 4, 1, 4);
            fd.Blocks.Add(p);
            wAction = 0;
            showProgress("Depunere", @"Acțiunea 'Depunere' se procesează...");
            // With true, showTabs ignores thDepunere and repeats the tab switch that showProgress
            // already made.
            showTabs(thDepunere, true);
            string FilterLUNA = "";
            string FilterAN = "";
            // The month and year filters are sent only when the date check is on. Otherwise
            // BeginDepunere gets two empty strings.
            if (TabDepunere.cbVerificareDataDepunere.IsChecked == true)
            {
                FilterLUNA = TabDepunere.cbDepunereLuna.Items[TabDepunere.cbDepunereLuna.SelectedIndex].ToString();
                FilterAN = TabDepunere.cbDepunereAn.Items[TabDepunere.cbDepunereAn.SelectedIndex].ToString();
            }
            await ld.BeginDepunere(TabProcesare, runStatus, FilterLUNA, FilterAN);
        }
        /// <summary>
        /// Same pattern as OnDepunereAsync, but for receipts. The fd started here is the one that
        /// OnRecipiseDone later fills with counters and shows.
        /// </summary>
        async void OnRecipiseAsync(object sender, RoutedEventArgs e)
        {
            if (sender != null && e != null)
            {
                fd = new FlowDocument();
            }

            Paragraph p = new Paragraph();
            p.Inlines.Add(new Bold(new Run("Raport 'Recipise' - " + (DateTime.Now.ToString("dd.MM.yyyy HH:mm")))));
            p.FontSize = 14;
            p.Margin = new Thickness(1, 4, 1, 4);
            fd.Blocks.Add(p);
            showProgress("Recipise", @"Acțiunea 'Recipise' se procesează...");
            showTabs(thRecipise, true);
            wAction = 0;
            await ld.BeginRecipise(TabProcesare, runStatus);
        }
        /// <summary>
        /// The CUI, time-limit and robot-registration steps run synchronously on the caller's
        /// thread. The request itself runs on a Task. tip is passed unchanged to cerereAnaf; for
        /// robots it is also part of the startJob URL.
        /// </summary>
        void startRequests(bool isRobot, string nume, string cui, string an, string luna, string _extra, int tip)
        {
            string extra = _extra;
            // raport 'structura fisier descarcat'
            if (isRobot == false)
            {
                // Only non-robot runs get a fresh runStatus.fd with a header. Robot runs leave
                // runStatus.fd as it is.
                Application.Current.Dispatcher.Invoke(new Action(() =>
                {
                    runStatus.fd = new FlowDocument(); // documentul pentru recipise
                    Paragraph p = new Paragraph();
                    p.Inlines.Add(new Bold(new Run("Raport '" + nume + "' - " + (DateTime.Now.ToString("dd.MM.yyyy HH:mm")))));
                    p.FontSize = 14;
                    p.Margin = new Thickness(1, 1, 1, 4);
                    runStatus.fd.Blocks.Add(p);
                }));
            }
            // CUI
            listaSpv.listaCereri = new Dictionary<string, string>();
            if (cui != "SELECTIE")
            {
                if (cui != "TOATE")
                {
                    listaSpv.listaCereri[cui] = cui;
                }
                else
                {
                    foreach (KeyValuePair<string, string> item in Extra.cui_permis)
                    {
                        listaSpv.listaCereri[item.Key] = item.Key;
                    }
                }
            }
            else
            {
                // The picker lists the permitted CUIs and skips those marked inactive. The label
                // is "denumire - CUI", or "CUI - CUI" when there is no info. Responsible persons
                // are listed separately. After the dialog closes, an empty listaCereri shows a
                // warning and returns before anything is started.
                SelectieCUI selectieCui = new SelectieCUI(this);
                ListBoxItem lst;
                foreach (KeyValuePair<string, string> item in Extra.cui_permis)
                {
                    lst = new ListBoxItem();
                    string addItemText;
                    if (Extra.cuiNuiInfo.cuiInfo.ContainsKey(item.Key))
                    {
                        if (Extra.cuiNuiInfo.cuiInfo[item.Key].activ == false) { continue; }
                        addItemText = Extra.cuiNuiInfo.cuiInfo[item.Key].denumire + " - " + item.Key;
                    }
                    else
                    {
                        addItemText = item.Key + " - " + item.Key;
                    }
                    lst.Content = addItemText;
                    lst.Tag = item.Key;
                    selectieCui.srcAvailable.Add(lst);
                }
                foreach (KeyValuePair<string, List<string>> item in Extra.responsabilCui)
                {
                    lst = new ListBoxItem();
                    lst.Content = item.Key;
                    selectieCui.lbRespSrc.Items.Add(lst);
                }
                selectieCui.ShowDialog();
                if (listaSpv.listaCereri.Count == 0)
                {
                    MessageBox.Show("Nu ați selectat nici un CUI!", "obdelix", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }
            }
            // max running time
            listaSpv.maxRobotRun = DateTime.Now.AddMinutes(30);
            if (tabRobot.cbWait.SelectedIndex == 0)
            {
                listaSpv.maxRobotRun = DateTime.Now.AddMinutes(30);
            }
            else if (tabRobot.cbWait.SelectedIndex == 1)
            {
                listaSpv.maxRobotRun = DateTime.Now.AddMinutes(60);
            }
            else if (tabRobot.cbWait.SelectedIndex == 2)
            {
                listaSpv.maxRobotRun = DateTime.Now.AddMinutes(120);
            }
            else if (tabRobot.cbWait.SelectedIndex == 3)
            {
                listaSpv.maxRobotRun = DateTime.Now.AddHours(8);
            }
            //robot running
            if (isRobot)
            {
                WebClient wc = new WebClient();
                // The server returns the robot job id as text. A non-numeric reply makes
                // Convert.ToInt32 throw, and the exception reaches the caller. The id replaces
                // extra and identifies the job in the later state update.
                int id = Convert.ToInt32(wc.DownloadString(new Uri((string)Application.Current.FindResource("appUrl") + "/robot/startJob/" + tip.ToString() + "?t=" + Extra.certUid)));
                extra = id.ToString();
                if (id > 0)
                {
                    // Signals runStatus and then blocks the calling thread until runStatus sets
                    // mreMainDone.
                    runStatus.mreMain.Set(); // trigger reporting stuff
                    runStatus.mreMainDone.WaitOne();// wait for reporting to be done
                }
                else
                {
                    MessageBox.Show("Eroare la generare ID robot/A");
                    return;
                }
            }

            // The task is created unstarted so that the continuation can be attached before
            // t.Start(). Exceptions inside are logged and shown, so the continuation always runs.
            Task t = new Task(() =>
            {
                try
                {
                    //processing
                    runStatus.changeSpvRunState(false);
                    listaSpv.cerereAnaf(tip, an, luna, extra, nume);
                    // if robot running end it in database
                    if (isRobot && extra != "")
                    {
                        WebClient wc = new WebClient();
                        wc.DownloadString(new Uri((string)Application.Current.FindResource("appUrl") + "/robot/changeJobState/" + extra + "/1?t=" + Extra.certUid));
                        runStatus.mreMain.Set(); // trigger reporting stuff
                        runStatus.mreMainDone.WaitOne();// wait for reporting to be done
                    }
                }
                catch (Exception ex)
                {
                    Extra.ev_log("startAutoProcess: " + nume + " " + ex.ToString(), true);
                    MessageBox.Show("A apărut o eroare la procesarea acțiunii.\r\nDacă problema persistă, contactați departamentul tehnic!", "obdelix", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
            });
            // Runs whatever happened in t. For non-robot runs it adds the end line to
            // runStatus.fd. It then resets the SPV run state that was turned off at the start, and
            // performs the last handshake.
            t.ContinueWith((_) =>
            {
                //finish
                if (isRobot == false)
                {
                    Application.Current.Dispatcher.Invoke(new Action(() =>
                    {
                        Paragraph p = new Paragraph();
                        p.Inlines.Add(new Bold(new Run("Sfârșit - " + (DateTime.Now.ToString("dd.MM.yyyy HH:mm")))));
                        p.FontSize = 14;
                        p.Margin = new Thickness(1, 3, 1, 2);
                        runStatus.fd.Blocks.Add(p);
                    }));
                }
                runStatus.changeSpvRunState(true);
                runStatus.mreMain.Set();
                runStatus.mreMainDone.WaitOne();
            });
            t.Start();
        }
        //robot running
        void OnStartRobot(object sender, RoutedEventArgs e)
        {
            // cbActiune index 0/1/2 maps to type 100/101/102. Any other index keeps tip 0 and an
            // empty robot name, and the method still goes on.
            string cui = tabRobot.cbCUI.Text;
            int tip = 0;
            // This runs before the duplicate-robot check, so it also happens when the method
            // returns at the warning.
            runStatus.setRobotRunning(1);
            if (tabRobot.cbActiune.SelectedIndex == 0)
            {
                tip = 100;
            }
            else if (tabRobot.cbActiune.SelectedIndex == 1)
            {
                tip = 101;
            }
            else if (tabRobot.cbActiune.SelectedIndex == 2)
            {
                tip = 102;
            }
            if (listaRobot.hasRobotRunning(tip))
            {
                MessageBox.Show("Aveți un robot de acest tip care nu a terminat. Un nou robot poate fi pornit doar după ce termină cel care rulează deja.", "obdelix", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            string robotName = "";
            if (tip == 100)
            {
                robotName = "Robot 4s - vectori fiscali";
            }
            else if (tip == 101)
            {
                robotName = "Robot 4s - procesare fise rol";
            }
            else if (tip == 102)
            {
                robotName = "Robot 4s - prelucrare date identificare";
            }
            try
            {
                // Robot runs pass an empty year, month and extra. This catch handles only failures
                // in the synchronous part of startRequests, such as the job-id request. Errors
                // inside the task are handled there.
                startRequests(true, robotName, cui, "", "", "", tip);
            }
            catch (Exception ex)
            {
                Extra.ev_log("OnStartRobot " + ex.ToString(), true);
                MessageBox.Show("A apărut o eroare la pornirea acțiunii. Dacă problema persită, contactați departamentul tehnic", "obdelix", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }
        // request SPV
        void OnCerereSPV(object sender, RoutedEventArgs e)
        {
            // The text of cbTip names the run, while its index becomes the request type passed to
            // startRequests.
            string cui = tabSolicitariSPV.cbCUI.Text;
            string an = tabSolicitariSPV.cbAn.Items[tabSolicitariSPV.cbAn.SelectedIndex].ToString();
            string luna = tabSolicitariSPV.cbLuna.Items[tabSolicitariSPV.cbLuna.SelectedIndex].ToString();
            string tip = tabSolicitariSPV.cbTip.Items[tabSolicitariSPV.cbTip.SelectedIndex].ToString();//string ce apare real in interfata
            string extra = tabSolicitariSPV.tbNrInreg.Text;
            int tipInt = tabSolicitariSPV.cbTip.SelectedIndex;//indexul selectat, convertit la SPV_CONSTANTs
            // For type 35, luna is the chosen reason with spaces replaced by "%20" (for example "a
            // b" becomes "a%20b"), and an is "S" when the simplified option is checked and "N"
            // otherwise.
            if (tipInt == 35)
            {//pt cazier anual
                luna = tabSolicitariSPV.cbMotivCazier.Items[tabSolicitariSPV.cbMotivCazier.SelectedIndex].ToString().Replace(" ", "%20");
                if (tabSolicitariSPV.cbCazierSimplificat.IsChecked == true)
                {
                    an = "S";
                }
                else {
                    an = "N";
                }
            }
            // For type 38, the selected stop month replaces the registration number that was read
            // into extra.
            if (tipInt == 38)
            {//cerere duplicat stop factura
                extra = tabSolicitariSPV.cbLunaStop.Items[tabSolicitariSPV.cbLunaStop.SelectedIndex].ToString();
            }
            startRequests(false, "Solicitare " + tip, cui, an, luna, extra, tipInt);
        }
    }
}
