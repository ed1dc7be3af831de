/*
 * Event handlers for the main window's grids, tabs and context menus. They open the files behind
 * grid rows (signed, filed, receipt, SPV-downloaded and robot reports), edit or delete rows,
 * filter collection views, and bind tab colours to the runStatus object. State is shared through
 * the window's fields ld, cvs, cvsQD, runStatus and listaRobot: handlers change records through ld
 * and then refresh the matching view so the grid shows the change. The context-menu handlers find
 * their row through the menu's PlacementTarget DataGrid and its SelectedItem. Background work runs
 * in Tasks, and their continuations go back through the Dispatcher to restore the UI.
 */
using CefSharp;
using Microsoft.Win32;
using melnevel.clase;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SharpCompress.Archives;
using SharpCompress.Common;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Shapes;
using System.Xml.Linq;
using static System.Windows.Forms.LinkLabel;

namespace melnevel {
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window {

        /// <summary>
        /// Resets every SPV filter: combo texts and the detail box to empty, selections to the
        /// first entry, and both date pickers to no date. It does not refresh the view itself.
        /// </summary>
        private void BtnStergeFiltreM_Click(object sender, RoutedEventArgs e) {
            tbDetaliiSpv.Text = cbTipSpv.Text = cbDenumireSpv.Text = cbCUISpv.Text = "";
            fltSpvDescarcat.SelectedIndex = cbIstoricSpv.SelectedIndex = cbTipSpv.SelectedIndex = cbDenumireSpv.SelectedIndex = cbCUISpv.SelectedIndex = 0;
            fltSpvDescarcare.Text = fltSpvCreare.Text = "";
            fltSpvDescarcare.SelectedDate = fltSpvCreare.SelectedDate = null;
        }

        private void FltSpvDescarcat_SelectionChanged(object sender, SelectionChangedEventArgs e) {

        }

        /// <summary>
        /// Rows at stage "4200" can't be deleted here. For other rows, once confirmed,
        /// ld.deleteItem removes the record, and cvs.View.Refresh() makes the grid drop the row.
        /// The file on disk is left alone.
        /// </summary>
        private void SDR_Delete(object sender, RoutedEventArgs e) {
            Document d = (Document)(((ContextMenu)((MenuItem)sender).Parent).PlacementTarget as DataGrid).SelectedItem;
            if (d.etapa == "4200") {
                return;
            }
            if (MessageBox.Show("Ștergere înregistrare din baza de date:\r\n " + d.denumire + " / " + d.cui + "\r\nFișier: " + d.cale + "\\" + d.fisier + "\r\n\r\nȘtergerea acestei intrări NU implică ștergerea de pe disc a fișierului. Confirmați ștergerea din baza de date?", "obdelix", MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes) {
                ld.deleteItem(d);
                cvs.View.Refresh();
            }
        }

        /// <summary>
        /// Environment.Exit ends the whole process, including any background tasks still running,
        /// so nothing outlives the main window.
        /// </summary>
        private void Window_Closed(object sender, EventArgs e) {
            Environment.Exit(0);
        }

        /// <summary>
        /// Opens the PDF for a downloaded SPV message. The expected file name is built from the
        /// company name (with " SRL"/" S.R.L." removed and cut to 15 characters), the CUI, the
        /// request type and the creation time. The search runs in two passes over the CUI folders
        /// under spvPath. Any failure, such as a missing spvPath, no selected row or a null
        /// data_creare, falls through to the catch.
        /// </summary>
        private void dgridspv_descarcatdblclick(object sender, MouseButtonEventArgs e) {
            try {
                bool found = false;

                DocumentSPV d = (DocumentSPV)dgridspv.SelectedItem;

                // The name is cut to 15 characters and trimmed, so a cut that ends in a space
                // doesn't leave a trailing blank in the file name.
                string companyName = Extra.getCuiName(d.cui, "").Replace(" SRL", "").Replace(" S.R.L.", "");
                if (companyName.Length > 15) companyName = companyName.Substring(0, 15).Trim();

                string filename = "";
                string filename2 = "";

                // tip_cerere is used only when it is longer than 3 characters; otherwise the
                // message type tip names the file.
                if (d.tip_cerere != null && d.tip_cerere != "" && d.tip_cerere.Length > 3) {
                    // Colons are swapped for dots because Windows file names can't contain ':'.
                    // The time part then reads like "dd.MM.yyyy HH.mm.ss".
                    filename = companyName + "_" + d.cui + "_" + d.tip_cerere + "_" + d.data_creare.Value.ToString("dd.MM.yyyy HH:mm:ss").Replace(':', '.') + ".pdf";
                    // filename2 is the same name without the company prefix. The second pass
                    // matches it as a suffix, so it still finds files whose company part differs,
                    // e.g. after a rename or a different cut.
                    filename2 = "_" + d.cui + "_" + d.tip_cerere + "_" + d.data_creare.Value.ToString("dd.MM.yyyy HH:mm:ss").Replace(':', '.') + ".pdf";
                } else {
                    filename = companyName + "_" + d.cui + "_" + d.tip + "_" + d.data_creare.Value.ToString("dd.MM.yyyy HH:mm:ss").Replace(':', '.') + ".pdf";
                    filename2 = "_" + d.cui + "_" + d.tip + "_" + d.data_creare.Value.ToString("dd.MM.yyyy HH:mm:ss").Replace(':', '.') + ".pdf";
                }

                List<string> paths = new List<string>();

                // Only direct subfolders of spvPath are checked. A folder matches when its name
                // ends in "_"+CUI, with or without one trailing space.
                foreach (string i in Directory.GetDirectories(Extra.spvPath, "*", SearchOption.TopDirectoryOnly)) {
                    if (i.EndsWith("_" + d.cui) || i.EndsWith("_" + d.cui + " ")) {
                        paths.Add(i);
                    }
                }

                string foldersSearched = "";
                // First pass: exact file name, first in the folder and then in its Robot
                // subfolder. The first hit is opened with the shell's default program and the
                // search stops.
                foreach (string bd in paths) {
                    foldersSearched += bd + "\r\n\r\n";
                    string path = bd;
                    string pathR = path + "\\Robot";
                    path = path + "\\" + filename;
                    pathR = pathR + "\\" + filename;

                    if (File.Exists(path)) {
                        found = true;
                        Process.Start(path);
                        break;
                    } else if (File.Exists(pathR)) {
                        found = true;
                        Process.Start(pathR);
                        break;
                    }
                }

                // Second pass, reached only if the exact name was not found anywhere. In each
                // folder, then its Robot subfolder, the first file ending in filename2 is opened.
                foreach (string bd in paths) {
                    if (found) break;
                    string[] files = Directory.GetFiles(bd, "*" + filename2);
                    for (int i = 0; i < files.Length; i++) {
                        string fisier = files[i];

                        found = true;
                        Process.Start(fisier);
                       
                        break;
                    }
                    if (found) break;
                    // A folder without a Robot subfolder has no match there.
                    files = Directory.Exists(bd + "\\Robot") ? Directory.GetFiles(bd + "\\Robot", "*" + filename2) : new string[0];
                    for (int i = 0; i < files.Length; i++) {
                        string fisier = files[i];

                        found = true;
                        Process.Start(fisier);
                        
                        break;
                    }
                    if (found) break;
                }
                // foldersSearched lists every matching CUI folder. If no folder matched, the
                // message shows the file name with an empty list.
                if (!found) {
                    MessageBox.Show("Fișierul\r\n\r\n" + filename + "\r\n\r\nnu a fost găsit pe disc in nici una din urmatoarele " +
                                "cai:\r\n" + foldersSearched, "Eroare deschidere", MessageBoxButton.OK, MessageBoxImage.Warning);
                }

            } catch (Exception ex) {
                // The full exception goes to the event log, and the user sees only a general retry
                // message.
                Extra.ev_log("dgridspv_descarcatdblclick \r\n" + ex.ToString(), true);
                MessageBox.Show("A aparut o eroare. Va rugam sa reincercati sau sa ne contactati daca problema persista!");
            }
        }

        /// <summary>
        /// Only rows at stage "4200" have details: their observatiiMail text is shown in a modal
        /// Raport window. Other rows do nothing.
        /// </summary>
        private void SDR_Detalii(object sender, RoutedEventArgs e) {
            Document d = (Document)(((ContextMenu)((MenuItem)sender).Parent).PlacementTarget as DataGrid).SelectedItem;
            if (d.etapa == "4200") {
                Raport r = new Raport(false, "Observatii mail 4200", false, d.src);
                r.setRap(d.observatiiMail);
                r.WindowStartupLocation = WindowStartupLocation.CenterScreen;
                r.ShowDialog();
            }
        }

        /// <summary>
        /// Opens the signed file at cale\fisier. A failure from Process.Start shows the same
        /// not-found message as a missing file.
        /// </summary>
        private void dgrid_semnatdblclick(object sender, MouseButtonEventArgs e) {
            Document d = (Document)dgrid.SelectedItem;
            try {
                if (System.IO.File.Exists(d.cale + "\\" + d.fisier)) {
                    Process.Start(d.cale + "\\" + d.fisier);
                } else {
                    MessageBox.Show("Fișierul nu a fost găsit pe disc!\r\n\r\n" + d.fisier, "Eroare deschidere", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
            } catch {
                MessageBox.Show("Fișierul nu a fost găsit pe disc!\r\n\r\n" + d.fisier, "Eroare deschidere", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        /// <summary>
        /// On double-click of a robot row, a report text held in fd is shown in a modal Raport. A
        /// type-100 row without it gets an explanation instead. Rows with status 3 and type 101
        /// then have their result files fetched and the Robot reports folder opened. Errors are
        /// only logged.
        /// </summary>
        private void DataGridRowRobot_MouseDoubleClick(object sender, MouseButtonEventArgs e) {
            
            try {
                DocumentRobot d = (DocumentRobot)dgridRobot.SelectedItem;
                if (d.fd != null) {
                    Raport r = new Raport(false, "", false, "");
                    r.WindowStartupLocation = WindowStartupLocation.CenterScreen;
                    r.setRap(d.fd);
                    r.ShowDialog();
                } else {
                    if (d.tip == 100) {
                        MessageBox.Show("Această cerere a fost executată în timpul unei alte sesiuni 4s. Rapoartele sunt disponibile exclusiv pe perioada în care aplicația este deschisă, și ulterior, dacă le salvați manual.", "obdelix", MessageBoxButton.OK, MessageBoxImage.Information);
                    }

                }
                // All three downloads go into rapoartePath\Robot and are stamped with the request
                // time to the minute. Each download is skipped when its file already exists, so a
                // repeat double-click reuses the cached files. Two requests in the same minute
                // would share the same names.
                if (d.status == 3 && d.tip == 101) {
                    WebClient wc = new WebClient();
                    string dstPath = Extra.rapoartePath + "\\Robot";
                    string dstPathGPR = Extra.rapoartePath + "\\Robot";
                    string dstPathXlsx = Extra.rapoartePath + "\\Robot";

                    if (!Directory.Exists(dstPath)) {
                        Directory.CreateDirectory(dstPath);
                    }
                    dstPath = dstPath + "\\FisaRol_" + d.data.Value.ToString("dd_MM_yyyy_HH_mm") + ".PDF";
                    dstPathXlsx = dstPathXlsx + "\\FisaRol_" + d.data.Value.ToString("dd_MM_yyyy_HH_mm") + ".XLSX";

                    if (!File.Exists(dstPath)) {
                        // The server is addressed with the certificate uid and the row id.
                        // DownloadFile writes straight to the target path.
                        wc.DownloadFile(Application.Current.FindResource("appUrl") + "/robot/getRaport?t=" + Extra.certUid + "&i=" + d.id.ToString(), dstPath);
                    }

                    if (!File.Exists(dstPathXlsx)) {
                        wc.DownloadFile(Application.Current.FindResource("appUrl") + "/robot/getRaportXls2?t=" + Extra.certUid + "&i=" + d.id.ToString(), dstPathXlsx);
                    }

                    dstPathGPR += "\\GrupatePerResponsabil";

                    if (!Directory.Exists(dstPathGPR)) {
                        Directory.CreateDirectory(dstPathGPR);
                    }
                    string dirPath = dstPathGPR;
                    // The zip is extracted and sendRaportFisaRol runs only when the zip is newly
                    // downloaded in this call. If the zip already exists, both steps are skipped.
                    dstPathGPR = dstPathGPR + "\\arhiva_" + d.data.Value.ToString("dd_MM_yyyy_HH_mm") + ".zip";
                    if (!File.Exists(dstPathGPR)) {
                        wc.DownloadFile(Application.Current.FindResource("appUrl") + "/robot/getRaportRobotZip?t=" + Extra.certUid + "&i=" + d.id.ToString(), dstPathGPR);

                        using (IArchive archive = ArchiveFactory.Open(dstPathGPR)) {
                            // The trailing backslash makes the StartsWith test reject sibling
                            // folders that only share the prefix. For example,
                            // "...\GrupatePerResponsabilX\a" does not start with
                            // "...\GrupatePerResponsabil\".
                            string baseDir = System.IO.Path.GetFullPath(dirPath).TrimEnd('\\') + "\\";
                            foreach (var entry in archive.Entries) {
                                if (!entry.IsDirectory) {
                                    // GetFullPath resolves any ".." parts in the entry key.
                                    // Entries that would land outside the extraction folder are
                                    // then skipped, not written.
                                    string entryTarget = System.IO.Path.GetFullPath(System.IO.Path.Combine(baseDir, entry.Key));
                                    if (!entryTarget.StartsWith(baseDir, StringComparison.OrdinalIgnoreCase)) {
                                        continue;
                                    }
                                    entry.WriteToDirectory(dirPath, new ExtractionOptions() {
                                        ExtractFullPath = true,
                                        Overwrite = true
                                    });
                                }
                            }
                        }
                        Extra.sendRaportFisaRol(dirPath);
                    }


                    Process.Start(Extra.rapoartePath + "\\Robot");
                }
                // Once listaRobot has no active requests or downloads left, the robot-running
                // indicator in runStatus is cleared.
                if(!listaRobot.hasActiveRequests() && !listaRobot.hasActiveDownloads()) {
                    runStatus.setRobotRunning(0);
                }
            } catch(Exception ex) {
                Extra.ev_log("dgridrobot dbl click " + ex.ToString(), true);
            }
        }

        /// <summary>
        /// Opens a filed declaration. The first try is cale\fisier, where it was filed; if that is
        /// missing, it falls back to the archive copy at the path that arhivareOpt selects.
        /// </summary>
        private void dgrid_depusdblclick(object sender, MouseButtonEventArgs e) {
            Document d = (Document)dgrid.SelectedItem;
            try {
                string caleArhiva = "nf";
                if (System.IO.File.Exists(d.cale + "\\" + d.fisier)) {
                    Process.Start(d.cale + "\\" + d.fisier);
                } else {
                    // arhivareOpt selects the archive layout. When it is 0 or missing, caleArhiva keeps
                    // the placeholder "nf", File.Exists fails, and the not-found message is shown.
                    int arhivareOpt = (int)Registry.GetValue(MainWindow.regPath, "arhivareOpt", 0);
                    if (arhivareOpt > 0) {
                        // The archive folder comes from Extra.getDstPathArhivare, using the layout
                        // option, the archive root, company, CUI, month, year and type. The
                        // original file name is added to it.
                        caleArhiva = Extra.getDstPathArhivare(arhivareOpt, Extra.arhivarePath, d.denumire, d.cui, d.luna, d.an, d.tip, false) + "\\" + d.fisier;
                    }
                    if (System.IO.File.Exists(caleArhiva)) {
                        Process.Start(caleArhiva);
                    } else {
                        MessageBox.Show("Fișierul nu a fost găsit în directorul de depunere sau în arhivă!\r\n\r\n" + d.cale + "\\" + d.fisier, "Eroare deschidere", MessageBoxButton.OK, MessageBoxImage.Warning);
                    }
                }
            } catch {
                MessageBox.Show("Fișierul nu a fost găsit în directorul de depunere sau în arhivă!\r\n\r\n" + d.cale + "\\" + d.fisier, "Eroare deschidere", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        /// <summary>
        /// Binds each SPV/robot tab header's "TabPath" shape Fill to a brush property on runStatus,
        /// so status changes recolour the tabs. This runs on Loaded because FindName on a template
        /// only finds parts once the template has been applied.
        /// </summary>
        private void Window_Loaded(object sender, RoutedEventArgs e) {

            var tabshape = this.thMesajeSPV.Template.FindName("TabPath", this.thMesajeSPV) as Shape;
            Binding myBinding = new Binding("bkgMesaje");
            myBinding.Source = runStatus;
            tabshape.SetBinding(Shape.FillProperty, myBinding);

            tabshape = this.thSolicitariSPV.Template.FindName("TabPath", this.thSolicitariSPV) as Shape;
            myBinding = new Binding("bkgSolicitari");
            myBinding.Source = runStatus;
            tabshape.SetBinding(Shape.FillProperty, myBinding);

            tabshape = this.thRobot.Template.FindName("TabPath", this.thRobot) as Shape;
            myBinding = new Binding("bkgRobot");
            myBinding.Source = runStatus;
            tabshape.SetBinding(Shape.FillProperty, myBinding);


            //Bindings for eFactura
            myBinding = new Binding("eFacturaInfo");
            myBinding.Source = runStatus;
            tbInfoEFactura.SetBinding(TextBlock.TextProperty, myBinding);

            myBinding = new Binding("bkgEFactura");
            myBinding.Source = runStatus;
            spInfoEfactura.SetBinding(Panel.BackgroundProperty, myBinding);
        }

        /// <summary>
        /// Opens a receipt. fisier_recipisa holds a full path. The archive fallback keeps only its
        /// file name and joins it to the archive folder computed for the row.
        /// </summary>
        private void dgrid_recipisadblclick(object sender, MouseButtonEventArgs e) {
            
            Document d = (Document)dgrid.SelectedItem;
            try {
                string caleArhiva = "nf";
                if (System.IO.File.Exists(d.fisier_recipisa)) {
                    Process.Start(d.fisier_recipisa);
                } else {
                    int arhivareOpt = (int)Registry.GetValue(MainWindow.regPath, "arhivareOpt", 0);
                    if (arhivareOpt > 0) {
                        caleArhiva = Extra.getDstPathArhivare(arhivareOpt, Extra.arhivarePath, d.denumire, d.cui, d.luna, d.an, d.tip, false) + "\\" + System.IO.Path.GetFileName(d.fisier_recipisa);
                    }
                    if (System.IO.File.Exists(caleArhiva)) {
                        Process.Start(caleArhiva);
                    } else {
                        MessageBox.Show("Fișierul nu a fost găsit pe disc!\r\nVedeți acest mesaj în cazul în care recipisa nu s-a descărcat sau a fost ștearsă.\r\n\r\n" + d.fisier_recipisa, "Eroare deschidere", MessageBoxButton.OK, MessageBoxImage.Warning);
                    }
                }
            } catch {
                MessageBox.Show("Fișierul nu a fost găsit pe disc!\r\nVedeți acest mesaj în cazul în care recipisa nu s-a descărcat sau a fost ștearsă.\r\n\r\n" + d.fisier_recipisa, "Eroare deschidere", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        /// <summary>
        /// The processing tab starts hidden. HotFix1 also keeps it collapsed when it restores the
        /// tabs.
        /// </summary>
        private void Window_Initialized(object sender, EventArgs e) {
            thProcesare.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Clears the receipt state of the selected row, except at stage "4200". SaveChanges and
        /// the refresh still run for a 4200 row, where nothing has changed.
        /// </summary>
        private void SDR_ResetRecipisa(object sender, RoutedEventArgs e) {
            Document d = (Document)(((ContextMenu)((MenuItem)sender).Parent).PlacementTarget as DataGrid).SelectedItem;
            if (d.etapa != "4200") {
                d.recipisa = 0;
            }
            ld.SaveChanges();
            cvs.View.Refresh();
        }

        /// <summary>
        /// Builds a preview of the payment order from the row's file. The tab control is disabled
        /// and the cursor set to Wait while a Task does the work off the UI thread.
        /// </summary>
        private void SDR_ViewOP(object sender, RoutedEventArgs e) {
            DataGrid s = (DataGrid)(((ContextMenu)((MenuItem)sender).Parent).PlacementTarget);
            Document d = (Document)s.SelectedItem;

            tbControl.IsEnabled = false;
            Mouse.OverrideCursor = Cursors.Wait;
            Task x = new Task(() => {
                try {
                    if (!File.Exists(d.cale + "\\" + d.fisier)) { MessageBox.Show("Fisierul " + d.cale + "\\" + d.fisier + " nu mai exista pe disc!", "obdelix", MessageBoxButton.OK, MessageBoxImage.Warning); return; }

                    // Output goes to a fixed OP_Vizualizare folder under the user temp path, which
                    // is created on first use and then opened in the shell.
                    string tDir = System.IO.Path.GetTempPath() + "\\OP_Vizualizare";
                    if (!Directory.Exists(tDir)) { Directory.CreateDirectory(tDir); }

                    Extra.genereazaOP(d.cale + "\\" + d.fisier, tDir, "", "");
                    Process.Start(tDir);

                } catch (Exception) {
                    MessageBox.Show("A apărut o eroare la previzualizarea OP\r\n" + d.cale + "\\" + d.fisier + "\r\n" + "Dacă eroarea persistă, contactați departamentul tehnic!", "obdelix", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
            });
            // The continuation runs whether the task returns early, succeeds or throws. It
            // dispatches back to the UI thread, the only place the controls and cursor can be
            // touched, to re-enable them.
            x.ContinueWith(_ => {
                System.Windows.Application.Current.Dispatcher.Invoke(() => {
                    tbControl.IsEnabled = true;
                    Mouse.OverrideCursor = null;
                });
            });
            x.Start();
        }

        /// <summary>
        /// Columns are shaped by attributes, found by type name. An attribute named "IsIgnored"
        /// stops the column being generated at all, and a DescriptionAttribute supplies its header
        /// text. An "IsIgnored" wins even if a Description came first.
        /// </summary>
        private void dgriddoc_AutoGeneratingColumn(object sender, DataGridAutoGeneratingColumnEventArgs e) {
            PropertyDescriptor propertyDescriptor = e.PropertyDescriptor as PropertyDescriptor;
            if (propertyDescriptor != null) {
                foreach (Attribute attr in propertyDescriptor.Attributes) {
                    if (attr.GetType().Name == "IsIgnored") {
                        e.Cancel = true; return;
                    } else if (attr.GetType().Name == "DescriptionAttribute") {
                        DescriptionAttribute description = (DescriptionAttribute)attr;
                        e.Column.Header = description.Description;
                    }
                }
            }
        }

        /// <summary>
        /// A row passes only if it meets both filters. Each filter is a case-sensitive substring
        /// match on CUI or name, and an empty box puts no limit on that field.
        /// </summary>
        private void cvQD_Filter(object sender, FilterEventArgs e) {
            QDStatus o = (QDStatus)e.Item;
            if (cbDocCUI.Text != "" && !o.cui.Contains(cbDocCUI.Text)) {
                e.Accepted = false;
                return;
            }
            if (cbDocDenumire.Text != "" && !o.denumire.Contains(cbDocDenumire.Text)) {
                e.Accepted = false;
                return;
            }
            e.Accepted = true;
        }

        /// <summary>
        /// Until the window has finished initializing, the refresh is skipped.
        /// </summary>
        private void btnAplicaFiltreDoc_Click(object sender, RoutedEventArgs e) {
            if (!this.IsInitialized) { return; }
            cvsQD.View.Refresh();
        }

        /// <summary>
        /// An overload of the same handler for SelectionChanged, so combo changes re-filter right
        /// away.
        /// </summary>
        private void btnAplicaFiltreDoc_Click(object sender, SelectionChangedEventArgs e) {
            if (!this.IsInitialized) { return; }
            cvsQD.View.Refresh();
        }

        /// <summary>
        /// Empties both document filters and refreshes, so every QD row shows again.
        /// </summary>
        private void btnStergeDoc_Click(object sender, RoutedEventArgs e) {
            this.cbDocDenumire.SelectedIndex = this.cbDocCUI.SelectedIndex = 0;
            this.cbDocDenumire.Text = this.cbDocCUI.Text = "";
            cvsQD.View.Refresh();
        }

        /// <summary>
        /// The SmartBill tab may stay visible only when clientExtra contains "raportSB". Any other
        /// attempt to show it is reversed here.
        /// </summary>
        private void thSmartBill_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e) {
            if (thSmartBill.Visibility != Visibility.Collapsed && !Extra.clientExtra.Contains("raportSB")) {
                thSmartBill.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// tokenOk has three states. true opens the e-Factura dialog with the shared runStatus.
        /// false means the token failed. null means no CUI has e-Factura set up.
        /// </summary>
        private void btnEFactura_Click(object sender, RoutedEventArgs e) {
            
            if(MainWindow.tokenOk == true) {
                EFacturi ef = new EFacturi(runStatus);
                ef.ShowDialog();
            } else {
                if(MainWindow.tokenOk == false) {
                    MessageBox.Show("Tokenul e-Factura nu a putut fi generat sau verificat!\n Puteți reîncerca prin repornirea aplicației.\n\nÎn cazul în care problema persistă, contactați departamentul tehnic obdeLix.", "eFactura", MessageBoxButton.OK);
                }
                if(MainWindow.tokenOk == null) {
                    MessageBox.Show("Nu ați configurat e-Factura pe nici un CUI din vector! Accesați 'Modifică date' (Tab Vector/Buton 'Deschide vector...'/Alegeti clientul/Modifica Date/e-Factura) pentru fiecare client pentru care doriți preluarea facturilor din SPV. Reporniți aplicația dupa ce i-ați setat pe toți.", "eFactura", MessageBoxButton.OK);
                }
            }
        }

        /// <summary>
        /// Marks a declaration as ignored for a client in the selected month. The declaration is
        /// the header of the clicked cell's column, in upper case, and the client is the selected
        /// row's CUI. After confirmation the values are POSTed as a form to the server. The vector
        /// is reloaded only if the upload succeeds; a failure is logged and returns early.
        /// </summary>
        private void VectorIgnoraDepunere(object sender, RoutedEventArgs e) {
            DataGrid d = ((ContextMenu)((MenuItem)sender).Parent).PlacementTarget as DataGrid;
            string dcl = ((string)d.CurrentCell.Column.Header).ToUpper();
            string luna = TabVector.cbLuna.Text;
            string an = TabVector.cbAn.Text;
            DocumentVect dv = (DocumentVect)d.SelectedItem;
            if (MessageBox.Show("Confirmați ignorarea declarației " + dcl + " în raportul de depuneri din luna " + luna + " " + an + " ?", "Confirmare", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes) {
                NameValueCollection nvc = new NameValueCollection();
                nvc.Add("certUid", Extra.certUid);
                nvc.Add("cui", dv.cui);
                nvc.Add("decl", dcl);
                nvc.Add("luna", luna);
                nvc.Add("an", an);
                try {
                    using (WebClient wc = new WebClient())
                        wc.UploadValues(new Uri(Application.Current.FindResource("appUrl") + "/vector/ignoradeclaratie"), "POST", nvc);
                } catch (Exception ex) {
                    Extra.ev_log("VectorIgnoraDepunere " + ex.ToString(), true);
                    MessageBox.Show("A aparut o eroare. Va rugam sa reincercati sau sa ne contactati daca problema persista!");
                    return;
                }
                OnAfisareVector(sender, e);

            }
        }

        /// <summary>
        /// Only a single click starts remote support. The tool is downloaded fresh into
        /// rootPath\dist, and the window closes when the root path is not in the registry.
        /// </summary>
        private void Image_MouseLeftButtonDown(object sender, MouseButtonEventArgs e) {
            if (e.ClickCount == 1) {
                if (MessageBox.Show("Această acțiune va lansa aplicația de suport de la distanță, va trebui să comunicați ID și parola colegului nostru care vă ajută prin telefon.\r\nDoriți să continuați?", "Suport obdelix", MessageBoxButton.YesNo) == MessageBoxResult.Yes) {
                    string rootPath = (string)Registry.GetValue(MainWindow.regPath, "root", "");
                    if (rootPath == "") {
                        MessageBox.Show("Aplicația nu este instalată corect. Lipsesc setări din registrul windows al utilizatorului curent.\r\nDescărcați kitul de instalare și reinstalați aplicația.\r\n\r\nArătați acest mesaj administratorului de retea: Pentru rezolvarea acestei probleme, la momentul instalării trebuie că utilizatorul de Windows pe care se face instalarea sa aibă PROPRIILE drepturi de administrator și nu sa introducă un Administrator credentialele in acel moment. Ulterior instalării se pot retrage aceste drepturi respectivului utilizator.", "obdelix", MessageBoxButton.OK, MessageBoxImage.Error);
                        Close();
                        return;
                    }
                    string tvPath = rootPath + "\\dist\\tvqs.exe";
                    try {
                        // Deleting first means the File.Exists check after the download shows only
                        // what DownloadTV wrote. Errors from the delete, such as a missing file,
                        // are ignored.
                        File.Delete(tvPath);
                    } catch { }
                    DownloadTV dTV = new DownloadTV(tvPath);
                    dTV.ShowDialog();
                    if (File.Exists(tvPath)) {
                        Process.Start(tvPath);
                    } else {
                        MessageBox.Show("Aplicația de suport nu a putut fi descărcată. Verificați dacă există permisiuni în folderul 'dist' din carea unde este instalată aplicația.", "obdelix", MessageBoxButton.OK, MessageBoxImage.Error);
                    }
                }
            }
        }

        /// <summary>
        /// After confirmation, rows with status 2 are left alone. Any other row gets its anulare
        /// flag set and its details text changed; this handler only sets the flag and stops nothing
        /// directly.
        /// </summary>
        private void Robot_Cancel(object sender, RoutedEventArgs e) {
            DocumentRobot d = (DocumentRobot)(((ContextMenu)((MenuItem)sender).Parent).PlacementTarget as DataGrid).SelectedItem;
            if (MessageBox.Show("Ați solicitat anulare acțiunii.\r\nDacă robotul este în faza de solicitări, va opri solicitările și va continua descărcările.\r\nDacă robotul este în faza de descărcare, va opri descărcările și va procesa raportul cu datele curente.\r\n\r\nContinuați anularea?", "obdelix", MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.No)
                return;

            if(d.status == 2)
                return;

            d.anulare = true;
            d.detalii = "Anulare....";
        }

        /// <summary>
        /// Window message hook. For message 562 it raises the size to at least 1300×600 and marks
        /// the message handled. It returns zero for every message.
        /// </summary>
        private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled) {
            if (msg == 562) {
                if (this.Width < 1300) { this.Width = 1300; }
                if (this.Height < 600) { this.Height = 600; }
                handled = true;
            }
            return IntPtr.Zero;
        }

        /// <summary>
        /// After confirmation, every document from a fixed start moment until now gets its receipt
        /// state reset to 0. Each change is sent with ld.sendinfo, and SaveChanges runs once at the
        /// end, all on a background Task.
        /// </summary>
        private void HotFix1(object sender, RoutedEventArgs e) {
                                                    
            Application.Current.Dispatcher.Invoke(() => {
                if (MessageBox.Show("Atentie! Aceasta actiune va declansa resetarea starilor recipiselor ANAF incepand cu 20.07.2022 ora 07:00. Continuati?", "HotFix", MessageBoxButton.YesNo) == MessageBoxResult.Yes) {
                    showProgress("HotFix", "Se procesează modificarile");                    
                    Task t = new Task(() => {
                        var docs = ld.getByInterval(new DateTime(2022, 07, 20, 7, 0, 0), DateTime.Now);
                        foreach(Document d in docs) {
                            d.recipisa = 0;
                            ld.sendinfo(d, "recipisa");
                        }
                        ld.SaveChanges();
                    });                    
                    // The continuation logs any fault and reports success or possible partial
                    // changes. On the UI thread it then refreshes the grid and filters and
                    // restores the filter buttons and tabs.
                    t.ContinueWith(antecedent => {
                        if (antecedent.IsFaulted) Extra.ev_log("HotFix1 " + antecedent.Exception.ToString(), true);
                        Application.Current.Dispatcher.Invoke(() => {
                            MessageBox.Show(antecedent.IsFaulted ? "A aparut o eroare. Modificarile pot fi incomplete." : "Modificarile au fost făcute.");
                            cvs.View.Refresh();
                            UpdateOtherFilters();
                            btnAplicaFiltre.Visibility = btnAplicaFiltreSpv.Visibility = Visibility.Visible;
                            btnAplicaFiltre.IsEnabled = btnAplicaFiltreSpv.IsEnabled = true;
                            // Every tab except the processing one is shown again, with SmartBill
                            // shown or hidden by "raportSB". The receipts tab ends up selected.
                            foreach (TabItem ti in tbControl.Items) {
                                if (ti.Name != "thProcesare") {
                                    ti.Visibility = Visibility.Visible;
                                    if (Extra.clientExtra.Contains("raportSB")) {
                                        thSmartBill.Visibility = Visibility.Visible;
                                    } else {
                                        thSmartBill.Visibility = Visibility.Collapsed;
                                    }
                                } else {
                                    ti.Visibility = Visibility.Collapsed;
                                }
                                if (ti.Name == "thRecipise") {
                                    ti.IsSelected = true;
                                }
                            }

                            // The progress bar goes back to an empty, determinate state.
                            pb1.IsIndeterminate = false;
                            pb1.Value = 0;
                        });
                    });
                    t.Start();
                }
            });
        }
    }
}
