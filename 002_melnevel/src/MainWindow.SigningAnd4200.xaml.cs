/*
 * Runs the main window's signing, "4200" download, vector, SPV print and download actions, and
 * filters the document grid. Long work runs off the UI thread, in Tasks, Task.Run or awaited ld
 * calls, and every UI change is marshalled back through Application.Current.Dispatcher.Invoke.
 * OnSemnareAsync and the two 4200 handlers start a report in the fd or fdb flow document and set
 * wAction. OnSemnareDone and D4200Done append totals from ld to that same document and show it, so
 * the document must exist before they run. CollectionViewSource_Filter reads wAction to decide
 * whether the processing tab lists 4200 rows or the others.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Cache;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using Microsoft.Win32;

namespace melnevel
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        #region metode - window

        /// <summary>
        /// Resets the responsible-person filters to their first entry, then refills every CUI and
        /// name combo from Extra.cuiNuiInfo.cuiInfo. Each key and its denumire are added in the
        /// same loop pass.
        /// </summary>
        private void UpdateOtherFilters()
        {

            // The chained assignment selects index 0 in both combos. After OnModificareVector
            // rebuilds them, index 0 is "TOTI", which the grid filter treats as no restriction.
            fltResponsabil.SelectedIndex = TabVector.cbResponsabil.SelectedIndex = 0;

            // Each CUI and name pair starts with one blank item and then gets entries in the same
            // order, so index i in one combo names the same entry as index i in its partner.
            cbCUIVect.Items.Clear(); cbCUIVect.Items.Add("");
            cbDenumireVect.Items.Clear(); cbDenumireVect.Items.Add("");

            cbDocCUI.Items.Clear(); cbDocCUI.Items.Add("");
            cbDocDenumire.Items.Clear(); cbDocDenumire.Items.Add("");

            cbCUISpv.Items.Clear(); cbCUISpv.Items.Add("");
            cbDenumireSpv.Items.Clear(); cbDenumireSpv.Items.Add("");

            // Tab4200.cbCUI is cleared without a blank first item, so its indices run one lower
            // than those of the other CUI combos for the same key.
            Tab4200.cbCUI.Items.Clear();
            foreach (KeyValuePair<String, Extra.CuiInfo> item in Extra.cuiNuiInfo.cuiInfo)
            {
                cbCUIVect.Items.Add(item.Key);
                cbDenumireVect.Items.Add(item.Value.denumire);

                cbCUISpv.Items.Add(item.Key);
                cbDenumireSpv.Items.Add(item.Value.denumire);

                Tab4200.cbCUI.Items.Add(item.Key);

                cbDocCUI.Items.Add(item.Key);
                cbDocDenumire.Items.Add(item.Value.denumire);
            }
        }
        /// <summary>
        /// Posts certUid to appUrl/token and treats a 32-character reply as a login token for the
        /// Web dialog. After that dialog closes, it reloads CUI data in the background and rebuilds
        /// the responsible-person lists. Any exception is swallowed, which leaves the combos as
        /// they were.
        /// </summary>
        private void OnModificareVector(object sender, RoutedEventArgs e)
        {
            try
            {
                NameValueCollection data = new NameValueCollection();
                data.Add("certUid", Extra.certUid);

                WebClient wc = new WebClient();
                wc.Encoding = Encoding.UTF8;
                // NoCacheNoStore makes each click fetch a fresh token instead of reusing a cached
                // reply.
                wc.CachePolicy = new RequestCachePolicy(RequestCacheLevel.NoCacheNoStore);
                var response = wc.UploadValues(new System.Uri((string)Application.Current.FindResource("appUrl") + "/token"), "POST", data);
                var dataString = Encoding.ASCII.GetString(response);

                // Only a reply of exactly 32 characters opens the dialog. A reply of any other
                // length, such as an error text, ends the handler silently.
                if (dataString.Length == 32)
                {
                    Web vectorWeb = new Web((string)Application.Current.FindResource("appUrl") + "/tlogin?t=" + dataString + "&s=vector");
                    // ShowDialog blocks until the web window closes, so the reload below sees
                    // whatever was changed in it.
                    vectorWeb.ShowDialog();

                    // Extra.reloadCui runs on a pool thread. The combos are only touched inside
                    // Dispatcher.Invoke because they belong to the UI thread.
                    Task.Run(() =>
                    {
                        Extra.reloadCui();
                        Application.Current.Dispatcher.Invoke(() =>
                        {
                            // The tag stays "isLoading" while the lists are cleared and refilled
                            // and is reset to empty afterwards, so code reading gdFlt.Tag can tell
                            // a rebuild is in progress.
                            TabVector.gdFlt.Tag = "isLoading";

                            TabVector.cbResponsabil.Items.Clear();
                            fltResponsabil.Items.Clear();

                            // "TOTI" goes first in both lists so that index 0, chosen by
                            // UpdateOtherFilters, stands for all responsible persons.
                            fltResponsabil.Items.Add("TOTI");
                            TabVector.cbResponsabil.Items.Add("TOTI");
                            foreach (KeyValuePair<String, List<string>> item in Extra.responsabilCui)
                            {
                                TabVector.cbResponsabil.Items.Add(item.Key);
                                fltResponsabil.Items.Add(item.Key);
                            }
                            TabVector.gdFlt.Tag = "";
                            // Called last, after the responsible lists hold the reloaded keys, so
                            // its index-0 selection and CUI refill use the new data.
                            UpdateOtherFilters();
                        });
                    });
                }

            }
            catch { }
        }
        /// <summary>
        /// Loads the vector through loadVector on a background task while the tab control, the
        /// filter buttons and the filter grid are disabled. A continuation warns on failure and
        /// then restores the UI.
        /// </summary>
        private void OnAfisareVector(object sender, RoutedEventArgs e)
        {
            // Returns while the window is not yet loaded or a previous load is still running, so
            // repeated clicks start at most one task.
            if (!IsLoaded || isVectorUpdating) return;

            isVectorUpdating = true;
            // The task is created unstarted and only started after the continuation is attached.
            Task<int> task = new Task<int>(loadVector);
            try
            {
                tbControl.IsEnabled = btnStergeFiltreV.IsEnabled = btnAplicaFiltreVect.IsEnabled = TabVector.gdFlt.IsEnabled = false;
                TabVector.gdFlt.Opacity = 0.7;
                Mouse.OverrideCursor = Cursors.Wait;
                pb1.IsIndeterminate = true;
                task.ContinueWith(r =>
                {
                    // loadVector reports success as 0. Any other value shows the warning, and that
                    // call is made from the continuation thread before the controls are restored.
                    if (r.Result != 0)
                        MessageBox.Show("A apărut o eroare la interogarea vectorului. Vă rugăm să încercați din nou.\r\n\r\n"
                            + "Dacă problema persistă, contactați departamentul tehnic.", "4 secunde", MessageBoxButton.OK, MessageBoxImage.Warning);

                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        pb1.IsIndeterminate = false;
                        tbControl.IsEnabled = btnStergeFiltreV.IsEnabled = btnAplicaFiltreVect.IsEnabled = TabVector.gdFlt.IsEnabled = true;
                        TabVector.gdFlt.Opacity = 1;
                        Mouse.OverrideCursor = null;
                    });
                    // The flag is cleared after the synchronous Invoke returns, so a new load
                    // cannot begin while the controls are still disabled.
                    isVectorUpdating = false;
                });
            }
            catch
            {
                // Resetting the flag here keeps a setup exception from blocking later clicks.
                isVectorUpdating = false;
            }
            task.Start();

        }
        /// <summary>
        /// Starts the "download 4200 from mail" run. It builds the fdb report header, sets wAction
        /// to 1, shows the processing tab and awaits ld.BeginD4200 with 0, where the folder variant
        /// passes 1.
        /// </summary>
        async private void OnDo4200Async(object sender, RoutedEventArgs e)
        {

            fdb = new FlowDocument();
            Paragraph pb = new Paragraph();
            pb.Inlines.Add(new Bold(new Run("Raport 'Descărcare 4200 din mail' - " + DateTime.Now.ToString("dd.MM.yyyy HH:mm"))));
            pb.FontSize = 14;
            pb.Margin = new Thickness(1.0, 1.0, 1.0, 4.0);
            fdb.Blocks.Add(pb);

            // wAction 1 makes the grid filter keep only rows whose hash is "4200" while the
            // processing tab is selected.
            wAction = 1;

            showProgress("Procesare 4200", "Acțiunea '4200' se procesează...");
            showTabs(thProcesare, true);
            // D4200Done appends its totals to fdb, so fdb has to be created above before this
            // call.
            await ld.BeginD4200(TabProcesare, 0);

        }
        /// <summary>
        /// Same flow as OnDo4200Async, with the folder report title and argument 1 to
        /// ld.BeginD4200.
        /// </summary>
        async private void OnDo4200FAsync(object sender, RoutedEventArgs e)
        {
            fdb = new FlowDocument();
            Paragraph pb = new Paragraph();
            pb.Inlines.Add(new Bold(new Run("Raport 'Descărcare 4200 din folder' - " + DateTime.Now.ToString("dd.MM.yyyy HH:mm"))));
            pb.FontSize = 14;
            pb.Margin = new Thickness(1.0, 1.0, 1.0, 4.0);
            fdb.Blocks.Add(pb);

            wAction = 1;

            showProgress("Procesare 4200", "Acțiunea '4200' se procesează...");
            showTabs(thProcesare, true);
            wAction = 1;
            await ld.BeginD4200(TabProcesare, 1);

        }
        /// <summary>
        /// Prints every selected grid document by starting SumatraPDF once per file, with the
        /// printer name read from the registry. The UI is locked with a wait cursor and
        /// indeterminate progress until the continuation unlocks it.
        /// </summary>
        private void OnTiparire(object sender, RoutedEventArgs e)
        {

            pb1.IsIndeterminate = true;
            pb1.Value = 0;
            tbControl.IsEnabled = btnAplicaFiltreVect.IsEnabled = false;
            tbControl.Opacity = 0.75;
            Mouse.OverrideCursor = Cursors.Wait;
            Task t = new Task(() =>
            {
                // The task body dispatches the loop straight back to the UI thread, because
                // dgrid.SelectedItems belongs to it. The task mostly serves to run the restoring
                // continuation afterwards.
                Application.Current.Dispatcher.Invoke(() =>
                {
                    foreach (object item in dgrid.SelectedItems)
                    {
                        // An item that is not a Document becomes null, and its use below throws
                        // into the empty catch, so that item is skipped.
                        Document doc = item as Document;
                        try
                        {
                            Process P = new Process();
                            ProcessStartInfo PS = new ProcessStartInfo();

                            PS.FileName = "SumatraPDF.exe";

                            string printer = (string)Registry.GetValue(regPath, "imprimanta", "");
                            // For printer P1, cale C:\d and fisier a.pdf, the arguments are
                            // -print-to """P1""" -silent "C:\d\a.pdf".
                            PS.Arguments = "-print-to \"\"\"" + printer + "\"\"\" -silent \"" + doc.cale + "\\" + doc.fisier + "\"";

                            P.StartInfo = PS;
                            // Start does not wait for the process to exit, so one print process is
                            // launched per document without waiting for earlier ones.
                            P.Start();
                        }
                        catch (Exception)
                        {
                        }
                    }
                });
            });

            t.ContinueWith((_) =>
            {
                Application.Current.Dispatcher.Invoke(() =>
                {
                    pb1.IsIndeterminate = false;
                    pb1.Value = 0;
                    tbControl.IsEnabled = btnAplicaFiltreVect.IsEnabled = true;
                    tbControl.Opacity = 1;
                    Mouse.OverrideCursor = null;
                });
            });
            t.Start();

        }
        /// <summary>
        /// Asks listaSpv to prepare a print file for the checked SPV requests (true) or messages
        /// (false), depending on the active tab. The continuation then sends that file to
        /// SumatraPDF.
        /// </summary>
        private void OnPrintMesajeSpv(object sender, RoutedEventArgs e)
        {

            pb1.IsIndeterminate = true;
            pb1.Value = 0;
            tbControl.IsEnabled = btnAplicaFiltreVect.IsEnabled = false;
            tbControl.Opacity = 0.75;
            Mouse.OverrideCursor = Cursors.Wait;
            Task t = new Task(() =>
            {
                Application.Current.Dispatcher.Invoke(() =>
                {
                    if (thSolicitariSPV.IsSelected)
                        listaSpv.printSelected(true);
                    else listaSpv.printSelected(false);
                });
            });

            t.ContinueWith((_) =>
            {
                Application.Current.Dispatcher.Invoke(() =>
                {
                    pb1.IsIndeterminate = false;
                    pb1.Value = 0;
                    tbControl.IsEnabled = btnAplicaFiltreVect.IsEnabled = true;
                    tbControl.Opacity = 1;
                    Mouse.OverrideCursor = null;

                    // printFile selects one of three outcomes: empty means nothing to print, "ERR"
                    // shows a warning, and any other value is the path sent to the printer.
                    if (listaSpv.printFile != "")
                    {
                        if (listaSpv.printFile != "ERR")
                        {
                            Process P = new Process();
                            ProcessStartInfo PS = new ProcessStartInfo();

                            PS.FileName = "SumatraPDF.exe";

                            string printer = (string)Registry.GetValue(regPath, "imprimanta", "");
                            PS.Arguments = "-print-to \"\"\"" + printer + "\"\"\" -silent \"" + listaSpv.printFile + "\"";

                            P.StartInfo = PS;
                            P.Start();
                        }
                        else
                        {
                            MessageBox.Show("A apărut o eroare la deschiderea fisierului de tiparit.\r\nDacă problema persită, contactați departamentul tehnic.", "obdelix", MessageBoxButton.OK,
                                 MessageBoxImage.Warning);
                        }
                    }
                });
            });

            t.Start();
        }
        /// <summary>
        /// Queues the checked SPV requests or messages, depending on which tab is active, for the
        /// SPV loop to download, as EFacturi.descarca does for e-invoices.
        /// </summary>
        private void OnDescarcaMesajeSpv(object sender, RoutedEventArgs e)
        {
            // Both SPV tabs have their own redownload checkbox, and the one on the active tab is
            // used.
            CheckBox cbRedescarcare = thSolicitariSPV.IsSelected ? tabSolicitariSPV.cbRedescarcare : tabMesajeSPV.cbRedescarcare;
            // descarcaSelected returns how many items it queued. Zero means nothing was checked,
            // and the handler stops without changing any state.
            if (listaSpv.descarcaSelected(thSolicitariSPV.IsSelected, cbRedescarcare.IsChecked == true) == 0)
            {
                MessageBox.Show("Trebuie să selectați cel puțin un document!");
                return;
            }
            // After queuing, the checks, the grid selection, the select-all box and the redownload
            // box are all cleared, so the same items are not left selected for the next click.
            listaSpv.checkAll(false, thSolicitariSPV.IsSelected);
            dgridspv.SelectedItems.Clear();
            if (cbAll != null)
            {
                cbAll.IsChecked = false;
            }
            cbRedescarcare.IsChecked = false;
            // The run state is switched on only after the selection has been queued and reset.
            runStatus.changeSpvRunState(true);
        }
        /// <summary>
        /// On the UI thread, shows the filter buttons again and appends the 4200 totals from ld to
        /// fdb. The archive counts for RAR, ZIP and 7z go into a bulleted list, and every other
        /// total is its own paragraph. It then shows the report modally and calls showTabs(th4200,
        /// false).
        /// </summary>
        private void D4200Done()
        {
            Application.Current.Dispatcher.Invoke(() =>
            {
                btnAplicaFiltre.Visibility = btnAplicaFiltreSpv.Visibility = Visibility.Visible;
                btnAplicaFiltre.IsEnabled = btnAplicaFiltreSpv.IsEnabled = true;

                Paragraph p;
                List lst = new System.Windows.Documents.List();
                // When ld.anulare is set, a cancellation line is written before the totals, which
                // are still reported.
                if (ld.anulare)
                {
                    p = new Paragraph(new Run("Acțiunea a fost anulată de către utilizator."));
                    p.FontSize = 14;
                    fdb.Blocks.Add(p);
                }
                p = new Paragraph(new Run("Total mailuri: " + ld.totalMail));
                p.FontSize = 14;
                p.Margin = new Thickness(7, 2, 7, 7);
                fdb.Blocks.Add(p);

                p = new Paragraph(new Run("Total atașamente : " + ld.totalAtasamente));
                p.FontSize = 14;
                p.Margin = new Thickness(7, 2, 7, 7);
                fdb.Blocks.Add(p);

                p = new Paragraph(new Run("Total RAR: " + ld.totalRAR));
                p.Margin = new Thickness(.5);
                p.FontSize = 14;
                lst.ListItems.Add(new ListItem(p));

                p = new Paragraph(new Run("Total ZIP: " + ld.totalZIP));
                p.Margin = new Thickness(.5);
                p.FontSize = 14;
                lst.ListItems.Add(new ListItem(p));

                p = new Paragraph(new Run("Total 7z: " + ld.total7Z));
                p.Margin = new Thickness(.5);
                p.FontSize = 14;
                lst.ListItems.Add(new ListItem(p));

                lst.Margin = new Thickness(7, 7, 7, 2);
                fdb.Blocks.Add(lst);

                p = new Paragraph(new Run("Total OPIS-uri (unul singur per atasament; include opisuri dublate, spre ex. mail trimis de 2 ori ): " + ld.totalOpis));
                p.FontSize = 14;
                p.Margin = new Thickness(7, 2, 7, 7);
                fdb.Blocks.Add(p);

                p = new Paragraph();
                p.Inlines.Add(new Bold(new Run("Sfârșit 'Descarcare 4200' - " + DateTime.Now.ToString("dd.MM.yyyy HH:mm"))));
                p.FontSize = 14;
                p.Margin = new Thickness(1.0, 3.0, 1.0, 2.0);
                fdb.Blocks.Add(p);

                // Unlike the signing report, the dialog's choice is not read afterwards.
                rap = new Raport(false, "", false, "");
                rap.WindowStartupLocation = System.Windows.WindowStartupLocation.CenterScreen;
                rap.setRap(fdb);
                rap.ShowDialog();

                // Runs only after the report dialog closes, because ShowDialog blocks.
                showTabs(th4200, false);
            });
        }//acțiune finalizată
        /// <summary>
        /// In a background task, signs each PDF directly in semnarePath\Altele. For example,
        /// Altele\x.pdf is signed to Altele\Semnate\x_semnat.pdf. The continuation restores the tab
        /// layout with the signing tab selected.
        /// </summary>
        private void OnSemnareAltele(object sender, RoutedEventArgs e)
        {
            showProgress("Semnare alte documente", "Semnare alte documente");
            Task ts = new Task(() =>
            {
                // TopDirectoryOnly keeps files already in the Semnate and Originale subfolders
                // from being signed again.
                foreach (string file in Directory.EnumerateFiles(Extra.semnarePath + "\\Altele", "*.pdf", SearchOption.TopDirectoryOnly))
                {
                    try
                    {
                        // The buffer and its capacity of 1024 are passed to Extra.semneaza, which
                        // writes its result text there. Only "OK" counts as success, and any other
                        // text is logged.
                        StringBuilder errBuff = new StringBuilder(1024);
                        // The signed copy gets a "_semnat" suffix in Semnate. The original is
                        // moved to Originale only after signing answers "OK", so if signing fails,
                        // the file stays in Altele and is tried again on the next run.
                        Extra.semneaza(file, Extra.semnarePath + "\\Altele\\Semnate\\" + Path.GetFileNameWithoutExtension(file) + "_semnat.pdf", errBuff, 1024, "");
                        if (errBuff.ToString() == "OK")
                            Extra.MoveFile(file, Extra.semnarePath + "\\Altele\\Originale\\" + Path.GetFileName(file));
                        else
                            Extra.ev_log("semnareAltele " + file + " " + errBuff.ToString(), true);
                    }
                    catch (Exception er)
                    {
                        // An exception is logged for that file only, and the loop goes on with the
                        // next one.
                        Extra.ev_log("semnareAltele " + er.ToString(), true);
                    }
                }
            });

            // Shows every tab except thProcesare. thSmartBill is shown only when Extra.clientExtra
            // contains "raportSB", and thSemnare becomes the selected tab.
            ts.ContinueWith((_) =>
            {
                Application.Current.Dispatcher.Invoke(() =>
                {
                    btnAplicaFiltre.Visibility = btnAplicaFiltreSpv.Visibility = Visibility.Visible;
                    btnAplicaFiltre.IsEnabled = btnAplicaFiltreSpv.IsEnabled = true;

                    foreach (TabItem ti in tbControl.Items)
                    {
                        if (ti.Name != "thProcesare")
                        {
                            ti.Visibility = Visibility.Visible;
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
                            ti.Visibility = Visibility.Collapsed;

                        if (ti.Name == "thSemnare")
                        {
                            ti.IsSelected = true;
                        }
                    }

                    pb1.IsIndeterminate = false;
                    pb1.Value = 0;
                });
            });

            ts.Start();
        }
        /// <summary>
        /// Starts a signing run. It builds the fd report header, sets wAction to 0, shows the
        /// processing tab and awaits ld.BeginSemnare with TabProcesare and runStatus.
        /// </summary>
        async private void OnSemnareAsync(object sender, RoutedEventArgs e)
        {

            fd = new FlowDocument();
            Paragraph pb = new Paragraph();
            pb.Inlines.Add(new Bold(new Run("Raport 'Semnare' - " + DateTime.Now.ToString("dd.MM.yyyy HH:mm"))));
            pb.FontSize = 14;
            pb.Margin = new Thickness(1.0, 1.0, 1.0, 4.0);
            fd.Blocks.Add(pb);

            // wAction 0 makes the grid filter hide "4200" rows even on the processing tab.
            wAction = 0;

            showProgress("Semnare", "Acțiunea 'Semnare' se procesează...");
            showTabs(thProcesare, true);
            await ld.BeginSemnare(TabProcesare, runStatus);


        }//begin semnare
        /// <summary>
        /// On the UI thread, refreshes the grid and combos, restores the tabs and appends the
        /// signing totals from ld to fd. Depending on a registry setting or the report dialog, it
        /// then chains into OnDepunereAsync.
        /// </summary>
        private void OnSemnareDone()
        {
            Application.Current.Dispatcher.Invoke(() =>
            {
                // Refresh re-runs CollectionViewSource_Filter over every document, so state
                // changed by the run shows up in the grid.
                cvs.View.Refresh();
                updateSDRCombos();
                UpdateOtherFilters();

                btnAplicaFiltre.Visibility = btnAplicaFiltreSpv.Visibility = Visibility.Visible;
                btnAplicaFiltre.IsEnabled = btnAplicaFiltreSpv.IsEnabled = true;

                foreach (TabItem ti in tbControl.Items)
                {
                    if (ti.Name != "thProcesare")
                    {
                        ti.Visibility = Visibility.Visible;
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
                        ti.Visibility = Visibility.Collapsed;

                    if (ti.Name == "thSemnare")
                    {
                        ti.IsSelected = true;
                    }
                }

                pb1.IsIndeterminate = false;
                pb1.Value = 0;


                Paragraph p = new Paragraph();
                if (ld.anulare)
                {
                    p = new Paragraph(new Run("Acțiunea a fost anulată de către utilizator."));
                    p.FontSize = 14;
                    fd.Blocks.Add(p);
                }
                p = new Paragraph(new Run("Total fișiere în folder: " + ld.total));
                p.FontSize = 14;
                p.Margin = new Thickness(7, 2, 7, 7);
                fd.Blocks.Add(p);

                p = new Paragraph(new Run("Total fișiere procesate cu succes : " + ld.procesate));
                p.FontSize = 14;
                p.Margin = new Thickness(7, 2, 7, 7);
                fd.Blocks.Add(p);

                p = new Paragraph(new Run("Total fișiere ignorate (ex. parte din 4200): " + ld.erori_ignorare));
                p.Margin = new Thickness(7, 2, 7, 7);
                p.FontSize = 14;
                fd.Blocks.Add(p);

                List lst = new System.Windows.Documents.List();
                // The error breakdown appears only when ld.erori is above zero, and each category
                // line appears only when its own count is above zero.
                if (ld.erori > 0)
                {
                    p = new Paragraph(new Run("Total erori înregistrate: " + ld.erori + ", dintre care:"));
                    p.Margin = new Thickness(7, 2, 7, 2);
                    p.FontSize = 14;
                    fd.Blocks.Add(p);


                    if (ld.erori_extensie > 0)
                    {
                        p = new Paragraph(new Run("Total fișiere cu extensie greșită: " + ld.erori_extensie));
                        p.Margin = new Thickness(1);
                        p.FontSize = 14;
                        lst.ListItems.Add(new ListItem(p));
                    }

                    if (ld.erori_procesare > 0)
                    {
                        p = new Paragraph(new Run("Total fișiere cu erori de procesare: " + ld.erori_procesare));
                        p.Margin = new Thickness(.5);
                        p.FontSize = 14;
                        lst.ListItems.Add(new ListItem(p));
                    }
                    if (ld.erori_semnare > 0)
                    {
                        p = new Paragraph(new Run("Total fișiere cu erori de semnare: " + ld.erori_semnare));
                        p.Margin = new Thickness(1);
                        p.FontSize = 14;
                        lst.ListItems.Add(new ListItem(p));
                    }

                    lst.Margin = new Thickness(7, 7, 7, 2);

                    fd.Blocks.Add(lst);
                }

                // A non-empty ld.extraLog is printed under a bold dark-red heading about D394
                // mismatches.
                if (ld.extraLog != "")
                {
                    p = new Paragraph(new Bold(new Run("Există neconcordanțe D394 în cel puțin un fișier:\r\n") { Foreground = System.Windows.Media.Brushes.DarkRed }));
                    p.Inlines.Add(new Run(ld.extraLog));
                    p.Margin = new Thickness(1);
                    p.FontSize = 14;
                    fd.Blocks.Add(p);
                }

                p = new Paragraph();
                p.Inlines.Add(new Bold(new Run("Sfârșit 'Semnare' - " + DateTime.Now.ToString("dd.MM.yyyy HH:mm"))));
                p.FontSize = 14;
                p.Margin = new Thickness(1.0, 3.0, 1.0, 2.0);
                fd.Blocks.Add(p);

                // When the registry value continuaDupaSemnare is "1", the filing step starts at
                // once and the report built in fd is not shown.
                if ((string)Registry.GetValue(regPath, "continuaDupaSemnare", "") == "1")
                {
                    OnDepunereAsync(null, null);
                }
                else
                {
                    // The first argument true together with "Depunere" sets this report up
                    // differently from the 4200 one. rap.cont is read after the dialog closes to
                    // decide whether filing follows.
                    rap = new Raport(true, "Depunere", false, "");
                    rap.WindowStartupLocation = System.Windows.WindowStartupLocation.CenterScreen;
                    rap.setRap(fd);
                    rap.ShowDialog();
                    if (rap.cont)
                    {
                        OnDepunereAsync(null, null);
                    }
                }
            });
        }//acțiune finalizată
        /// <summary>
        /// Applies each active filter in turn and rejects the document at the first one that fails.
        /// A document is accepted only after it passes every check.
        /// </summary>
        private void CollectionViewSource_Filter(object sender, FilterEventArgs e)
        {
            Document doc = (Document)e.Item;

            /******** CAUTARE DUPA INDEX DEPUNERE******************************************/
            if (fltIndex.Text != "")
            {
                // The index filter is a substring match, so "12" keeps index 1234 and also 512.
                if (!doc.index_depunere.ToString().Contains(fltIndex.Text))
                {
                    e.Accepted = false;
                    return;
                }
            }

            /******** DOCUMENTE DOAR CU SEMNĂTURĂ SAU DOAR NESEMNATE / DOAR CU DEPUNERE SAU DOAR NEDEPUSE / 
             * EFECTUARE RECIPISĂ SAU NU / ETC **************/
            if ((fltSemnare.SelectedIndex == 1 && doc.semnare != 1) ||
                (fltSemnare.SelectedIndex == 2 && doc.semnare < 2) ||
                (fltDepunere.SelectedIndex == 1 && doc.depunere != 1) ||
                (fltDepunere.SelectedIndex == 2 && doc.depunere < 2) ||
                (fltRecipisa.SelectedIndex == 1 && doc.recipisa != 1) ||
                (fltRecipisa.SelectedIndex == 2 && doc.recipisa < 2))
            {
                e.Accepted = false;
                return;
            }

            /********** RESPONSABIL CUI *****************************************************************/
            if (fltResponsabil.Text != "" && fltResponsabil.Text != "TOTI" && !Extra.responsabilCui[fltResponsabil.Text].Contains(doc.cui))
            {
                e.Accepted = false;
                return;
            }

            /******** FILTRARE DUPA DATA *************************************************/
            if (fltDeLa.Text != "")
            {
                // The date compared depends on the selected tab, and no other tab filters by date.
                // Both bounds are exclusive. With De la 01.03, a document from 01.03 10:00 is
                // kept, because SelectedDate is midnight. A null SelectedDate makes every
                // comparison false, so nothing is rejected.
                if((thDepunere.IsSelected && doc.data_depunere <= fltDeLa.SelectedDate) || 
                    (thSemnare.IsSelected && doc.data_semnare <= fltDeLa.SelectedDate) || 
                    (thRecipise.IsSelected && doc.data_descarcare <= fltDeLa.SelectedDate))
                {
                    e.Accepted = false;
                    return;
                }
            }

            if (fltPanaLa.Text != "")
            {
                // && binds tighter than ||, so the unparenthesised first clause groups like the
                // other two. With Până la 05.03, any document from 05.03 is rejected.
                if (thDepunere.IsSelected && doc.data_depunere >= fltPanaLa.SelectedDate || 
                    (thSemnare.IsSelected && doc.data_semnare >= fltPanaLa.SelectedDate) || 
                    (thRecipise.IsSelected && doc.data_descarcare >= fltPanaLa.SelectedDate))
                {
                    e.Accepted = false;
                    return;
                }
            }

            /******* DOAR DOCUMENTELE VALIDE *********************************************/
            if (doc.defaultShow == false)
            {
                e.Accepted = false;
                return;
            }

            /******** FILTRARE DUPA CUI/DENUMIRE *******************************************/
            if (cbCUI.Text != "" && !doc.cui.Contains(cbCUI.Text))
            {
                e.Accepted = false;
                return;
            }

            if (cbDenumire.Text != "" && !doc.denumire.Contains(cbDenumire.Text))
            {
                e.Accepted = false;
                return;
            }

            /******** FILTRARE DUPA AN/LUNA ***********************************************/
            if (cbAn.SelectedIndex > 0)
            {
                // The year is compared as the combo's item text. Documents with a null an pass
                // this check.
                string anFiltru = cbAn.Items[cbAn.SelectedIndex].ToString();
                if (doc.an != null && !doc.an.Contains(anFiltru))
                {
                    e.Accepted = false;
                    return;
                }
            }

            // Months are compared as integers, so "03" matches "3". A null luna passes, and a
            // value that is not a number throws into the empty catch, which also lets the document
            // through.
            if (cbLuna.SelectedIndex > 0)
            {
                try
                {
                    if (doc.luna != null)
                    {
                        int lunaFiltru = Convert.ToInt32(cbLuna.Items[cbLuna.SelectedIndex].ToString());
                        int lunaDoc = Convert.ToInt32(doc.luna);
                        if (lunaFiltru != lunaDoc)
                        {
                            e.Accepted = false;
                            return;
                        }
                    }
                }
                catch { }
            }

            /********* FILTRARE DUPA TIP DRCLARAȚIE ****************************/
            if (cbTip.SelectedIndex > 0)
            {
                string tipFiltru = cbTip.Items[cbTip.SelectedIndex].ToString();
                if (!doc.tip.Contains(tipFiltru))
                {
                    e.Accepted = false;
                    return;
                }
            }

            /******* FILTRARE DUPA NUI ********************************************/
            if (cbNUI.Text != "" && !doc.tip.Contains(cbNUI.Text))
            {
                e.Accepted = false;
                return;
            }

            // The 4200 rows are also shown on the processing tab while wAction is 1, which means a
            // 4200 run was the last action started.
            if (th4200.IsSelected || (thProcesare.IsSelected && wAction == 1)) // in tabul 4200 nu se afiseaza decat mailurile din 4200, si nimic altceva
            {
                if (doc.hash != "4200")
                {
                    e.Accepted = false;
                    return;
                }
            }
            else // in tabul de semnare nu se doc de 4200
            {
                if (doc.hash == "4200")
                {
                    e.Accepted = false;
                    return;
                }
            }

            e.Accepted = true;
        }

        #endregion
        /// <summary>
        /// The window handle only exists from this point, so the hook that routes raw window
        /// messages to WndProc is attached here.
        /// </summary>
        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);
            HwndSource source = PresentationSource.FromVisual(this) as HwndSource;
            source.AddHook(WndProc);
            return;
        }

    }
}
