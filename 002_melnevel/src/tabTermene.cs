/*
 * Requests Termene.ro PDF reports from the application server for one CUI, for every active CUI or
 * for a user selection. Each report is saved to the download folder and can be mailed to the
 * client's addresses. startTermene builds the CUI list and runs the requests one after another on
 * a background task that reports progress to the main window's processing tab. Afterwards, on the
 * UI thread, it assembles a FlowDocument log and shows it in a Raport window. showProgress and
 * hideProgress switch the tab control between the processing tab and the normal tabs around that
 * run, and BtnEmail_Click sends a test message with the stored mail settings.
 */
using MailKit;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using Xceed.Words.NET;

namespace melnevel
{
    public partial class tabTermene : UserControl
    {

        /// <summary>
        /// Finds the main window, and finds the TabControl through this control's TabItem parent,
        /// so the control must sit directly inside a TabItem of a TabControl. It then fills the
        /// processing tab's labels, enables its cancel button, hides the grid, sets an
        /// indeterminate progress bar and leaves only thProcesare visible and selected.
        /// </summary>
        private void showProgress()
        {
            mw = Window.GetWindow(this) as MainWindow;

            TabItem t = this.Parent as TabItem;
            TabControl p = t.Parent as TabControl;

            mw.TabProcesare.nume_proces = "Rapoarte Termene.ro";
            mw.TabProcesare.btnAnulare.Content = "Oprește acțiunea";
            mw.TabProcesare.btnAnulare.IsEnabled = true;
            mw.TabProcesare.spTipActiune.Text = "Rapoarte Termene.ro";

            mw.dgrid.Visibility = Visibility.Collapsed;
            mw.pb1.IsIndeterminate = true;

            foreach (TabItem ti in p.Items)
            {
                if (ti.Name == "thProcesare")
                {
                    ti.Visibility = Visibility.Visible;
                    ti.IsSelected = true;
                }
                else ti.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Reverses showProgress: re-enables the tab control, clears the wait cursor, resets the
        /// progress bar to zero, selects thTermene and makes every tab except thProcesare visible
        /// again.
        /// </summary>
        private void hideProgress()
        {
            mw = Window.GetWindow(this) as MainWindow;

            TabItem t = this.Parent as TabItem;
            TabControl p = t.Parent as TabControl;

            mw.dgrid.Visibility = Visibility.Collapsed;

            p.IsEnabled = true;
            Mouse.OverrideCursor = null;
            mw.pb1.IsIndeterminate = false;
            mw.pb1.Value = 0;

            mw.dgrid.Visibility = Visibility.Visible;

            foreach (TabItem ti in p.Items)
            {
                if (ti.Name == "thTermene")
                {
                    ti.IsSelected = true;
                }
                if (ti.Name != "thProcesare")
                    ti.Visibility = Visibility.Visible;
                else ti.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Requests the report for the own CUI. The guard rejects only when both the stored
        /// Extra.cui and the typed text are at most one character long. Otherwise the typed text
        /// overwrites Extra.cui and the field is locked, as the constructor does when a CUI is
        /// already stored.
        /// </summary>
        private void BtnSelf_Click(object sender, RoutedEventArgs e)
        {
            if (Extra.cui.Length <= 1 && tbCUI.Text.Length <= 1)
            {
                MessageBox.Show("Completați CUI propriu pentru a putea trimite cererea", "obdelix", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            Extra.cui = tbCUI.Text;
            tbCUI.IsReadOnly = true;
            cui = tbCUI.Text;
            startTermene();
        }
        /// <summary>
        /// Passes the combo box text as given; startTermene treats the values SELECTIE and TOATE
        /// specially.
        /// </summary>
        private void BtnAltii_Click(object sender, RoutedEventArgs e)
        {
            cui = cbCUI.Text;
            startTermene();
        }

        private void startTermene()
        {
            string log = "";
            mw = Window.GetWindow(this) as MainWindow;
            List<string> lcui = new List<string>();
            // For SELECTIE the dialog is filled with every known CUI and every responsible person,
            // and after it closes the CUIs are taken from the keys of mw.listaSpv.listaCereri
            // rather than from the dialog object.
            if (cui == "SELECTIE")
            {
                SelectieCUI sel = new SelectieCUI(mw);
                foreach (KeyValuePair<string, Extra.CuiInfo> CUI in Extra.cuiNuiInfo.cuiInfo)
                {
                    ListBoxItem lbi = new ListBoxItem();
                    lbi.Content = CUI.Key + " - " + CUI.Value.denumire;
                    lbi.Tag = CUI.Key;
                    sel.srcAvailable.Add(lbi);
                }
                foreach (KeyValuePair<string, List<string>> rs in Extra.responsabilCui)
                {
                    ListBoxItem lbi = new ListBoxItem();
                    lbi.Content = rs.Key;
                    sel.lbRespSrc.Items.Add(lbi);
                }
                sel.ShowDialog();
                cui = "";

                foreach (KeyValuePair<string, string> entry in mw.listaSpv.listaCereri)
                {
                    lcui.Add(entry.Key);
                }
            }
            else if (cui == "TOATE")
            {
                // TOATE keeps only entries marked activ; any other text is requested as a single
                // CUI.
                foreach (KeyValuePair<string, Extra.CuiInfo> CUI in Extra.cuiNuiInfo.cuiInfo)
                    if (CUI.Value.activ) lcui.Add(CUI.Key);
            }
            else lcui.Add(cui);

            // The report header is built here on the UI thread; result lines are appended only in
            // the continuation, after the task ends.
            FlowDocument fd = new FlowDocument();
            Paragraph p = new Paragraph();
            p.Inlines.Add(new Bold(new Run("Raport cereri Termene.ro' - " + DateTime.Now.ToString("dd.MM.yyyy HH:mm"))));
            p.FontSize = 14;
            p.Margin = new Thickness(1, 4, 1, 4);
            fd.Blocks.Add(p);
            p = new Paragraph();
            p.Inlines.Add(new Bold(new Run("Rapoartele sunt salvate în calea: " + lbDescarcarePath.Text)));
            p.FontSize = 14;
            p.Margin = new Thickness(1, 4, 1, 4);
            fd.Blocks.Add(p);

            showProgress();
            List<string> ret = new List<string>();
            // pr counts processed CUIs, failed ones included, and er counts failures; both feed
            // setProgres together with the list size.
            int pr = 0, er = 0;
            mw.anulare = false;

            NameValueCollection reqparm = new NameValueCollection();
            reqparm.Add("certUid", Extra.certUid);

            bool withMail = false;
            if (cbTrimiteMail.IsChecked == true) withMail = true;
            // The folder and the mail checkbox are read here, before the task starts, because WPF
            // controls cannot be read from the task's thread.
            string dst = lbDescarcarePath.Text;
            string basedst = lbDescarcarePath.Text;

            mw.anulare = false;
            // Runs all requests sequentially off the UI thread. log is a captured variable, so
            // after a fault the continuation still sees the partial line of the CUI that was being
            // processed.
            Task task = new Task(() =>
            {
                foreach (string s in lcui)
                {
                    log = "Cerere pentru CUI " + s + " (" + (Extra.cuiNuiInfo.cuiInfo.ContainsKey(s) ? Extra.cuiNuiInfo.cuiInfo[s].denumire : "") + "): ";
                    // mw.anulare is checked before each CUI; once it is set, every remaining CUI
                    // is only logged as ANULAT and not requested.
                    if (mw.anulare)
                    {
                        log += " ANULAT";
                        ret.Add(log);
                    }
                    else
                    {
                        mw.TabProcesare.setProgres(lcui.Count, pr, er, true);
                        mw.TabProcesare.setCurrentFile("Cerere pentru CUI " + s);
                        WebClient wc = new WebClient();
                        // The name is the CUI, the first 15 characters of the company name
                        // (trimmed only when cut), a timestamp and .pdf. Example: CUI 123 named
                        // ALFA CONSTRUCT SERVICE SRL cuts to "ALFA CONSTRUCT " and trims to
                        // 123_ALFA CONSTRUCT_Termene_ro_ followed by ddMMyyyy_HHmm.pdf. An unknown
                        // CUI gives 123__Termene_ro_.
                        dst = basedst + "\\" + s + "_" +
                            (Extra.cuiNuiInfo.cuiInfo.ContainsKey(s) ?
                            (Extra.cuiNuiInfo.cuiInfo[s].denumire.Length > 15 ? Extra.cuiNuiInfo.cuiInfo[s].denumire.Substring(0, 15).Trim() : Extra.cuiNuiInfo.cuiInfo[s].denumire) : "")
                            + "_Termene_ro_" + DateTime.Now.ToString("ddMMyyyy_HHmm") + ".pdf";
                        dst = Extra.GetFileName(dst);
                        // Each request posts the certificate id, the own CUI from Extra.cui and
                        // the requested CUI as form fields to /termene/getRaport.
                        reqparm = new NameValueCollection();
                        reqparm.Add("certUid", Extra.certUid);
                        reqparm.Add("clientCUI", Extra.cui);
                        reqparm.Add("requestCUI", s);

                        byte[] r = wc.UploadValues(new Uri((string)Application.Current.FindResource("appUrl") + "/termene/getRaport"), "POST", reqparm);
                        // A valid reply must start with the %PDF header. A reply shorter than four
                        // bytes or with another start is read as ASCII error text, counted in er
                        // and not saved.
                        if (r.Length < 4 || (r[0] != 0x25 || r[1] != 0x50 || r[2] != 0x44 || r[3] != 0x46))
                        {
                            string err = Encoding.ASCII.GetString(r);
                            log += " EROARE / " + err;
                            er++;
                        }
                        else
                        {
                            // Mailing happens only when the checkbox was ticked, a SpvMailUser
                            // sender is stored in the registry and the CUI is in cuiNuiInfo;
                            // recipients come from its emailTermene split on semicolons.
                            File.WriteAllBytes(dst, r);
                            if (withMail)
                            {
                                string from = (string)Registry.GetValue("HKEY_CURRENT_USER\\Software\\obdelix", "SpvMailUser", "");
                                if (from != "")
                                {
                                    mw.TabProcesare.setCurrentFile("Trimitere mail cu raport pentru " + s);
                                    if (Extra.cuiNuiInfo.cuiInfo.ContainsKey(s))
                                        try
                                        {
                                            using (var _smtpClient = Extra.getSmtpClient())
                                            {
                                                var message = new MimeKit.MimeMessage();
                                                string denumire = "";
                                                if (Extra.cuiNuiInfo.cuiInfo.ContainsKey(s))
                                                {
                                                    denumire = Extra.cuiNuiInfo.cuiInfo[s].denumire;
                                                }
                                                message.Subject = "Raport Termene.ro ale " + denumire + " (" + DateTime.Now.ToString("dd.MM.yyyy HH:mm") + ")";
                                                message.From.Add(new MimeKit.MailboxAddress("", from.Trim()));
                                                foreach (string email in Extra.cuiNuiInfo.cuiInfo[s].emailTermene.Split(';'))
                                                    message.To.Add(new MimeKit.MailboxAddress("", email.Trim()));

                                                var builder = new MimeKit.BodyBuilder();
                                                builder.HtmlBody = @"Buna ziua.<br><br>

Contabilul dumneavoastra, utilizand aplicatia obdeLix de management al activitatii companiilor de contabilitate, v-a trimis un raport complet al companiei dumneavoastra, asa cum il genereaza <a href='https://termene.ro/inregistreazate?utm_source=4sec&footer_text_type=2'><b><i>Termene.ro</i></b></a>, cel mai puternic instrument de verificare și monitorizare firme și dosare din Romania.
<br><br>
Acest raport utilizeaza surse de informatii publice si poate fi accesat de oricine in cadrul platformei <a href='https://termene.ro/inregistreazate?utm_source=4sec&footer_text_type=2'><b><i>Termene.ro</i></b></a>. Prezenta comunicare s-a realizat exclusiv intre firma dumneavoastra de contabilitate si dumneavoastra.
<br><br>
Speram sa va fie de folos,<br>

Echipa obdelix
<br><br>

<a href='https://termene.ro/inregistreazate?utm_source=4sec&footer_text_type=2'>Deschide acum cont gratuit pe www.termene.ro</a>

";
                                                // Attaches the saved file by path, so the PDF must
                                                // already be written when the message is built.
                                                builder.Attachments.Add(dst);
                                                message.Body = builder.ToMessageBody();
                                                _smtpClient.Send(message);
                                                _smtpClient.Disconnect(true);
                                            }
                                        }
                                        catch (Exception e)
                                        {
                                            // Mail failures are only logged and do not reach the
                                            // report: the line still ends in OK because the PDF is
                                            // already saved.
                                            Extra.ev_log("trimite_mail_termene " + e.ToString(), true);
                                        }
                                }
                            }
                            log += " OK";
                        }
                        // Every processed CUI, successful or failed, adds one line and advances
                        // pr.
                        ret.Add(log);
                        pr++;
                    }
                }
                return;
            });
            // The continuation runs after success or fault and marshals to the UI thread to
            // restore the tabs and show the report.
            task.ContinueWith(t =>
            {
                Application.Current.Dispatcher.Invoke(new Action(() =>
                {
                    hideProgress();
                    // A fault ends the loop early. The exception is logged and the partial line
                    // gets its inner message, so CUIs after it get no line at all.
                    if (t.IsFaulted)
                    {
                        Extra.ev_log("termene " + t.Exception.ToString(), true);
                        ret.Add(log + " EROARE / " + t.Exception.InnerException.Message);
                    }
                    foreach (string s in ret)
                    {
                        p = new Paragraph(new Run(s));
                        p.FontSize = 14;
                        p.Margin = new Thickness(7, 2, 7, 7);
                        fd.Blocks.Add(p);
                    }
                    p = new Paragraph();
                    p.Inlines.Add(new Bold(new Run("Sfârșit - " + DateTime.Now.ToString("dd.MM.yyyy HH:mm"))));
                    p.FontSize = 14;
                    p.Margin = new Thickness(1, 3, 1, 2);
                    fd.Blocks.Add(p);
                    // The report window opens modally, with openFolder set to the download folder.
                    Raport re = new Raport(false, "", true, "")
                    {
                        openFolder = basedst,
                        WindowStartupLocation = WindowStartupLocation.CenterScreen
                    };
                    re.setRap(fd);
                    re.ShowDialog();
                }));
            });
            task.Start();
        }

        /// <summary>
        /// Sends a test message from the stored SpvMailUser address to that same address or
        /// addresses split on semicolons. The tab control stays disabled under a wait cursor until
        /// the continuation restores both on the UI thread. Success and failure are both reported
        /// by message box.
        /// </summary>
        private void BtnEmail_Click(object sender, RoutedEventArgs e)
        {
            TabItem item = this.Parent as TabItem;
            p = item.Parent as TabControl;
            p.IsEnabled = false;
            Mouse.OverrideCursor = Cursors.Wait;
            Task t1 = new Task(() =>
            {
                try
                {
                    using (var _smtpClient = Extra.getSmtpClient())
                    {
                        string from = (string)Registry.GetValue("HKEY_CURRENT_USER\\Software\\obdelix", "SpvMailUser", "");

                        var message = new MimeKit.MimeMessage();
                        message.Subject = "Test setari email";
                        message.From.Add(new MimeKit.MailboxAddress("", from.Trim()));
                        foreach (string email in from.Split(';'))
                            message.To.Add(new MimeKit.MailboxAddress("", email.Trim()));
                        _smtpClient.Send(message);
                        _smtpClient.Disconnect(true);

                        MessageBox.Show("Verificare reușită. Setările sunt corecte", "Verificare setări", MessageBoxButton.OK, MessageBoxImage.Information);
                    }
                }
                catch (Exception ex)
                {
                    MessageBox.Show(ex.ToString(), "Eroare verificare setari", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            });
            t1.ContinueWith(t =>
            {
                Application.Current.Dispatcher.Invoke(new Action(() =>
                {
                    p.IsEnabled = true;
                    Mouse.OverrideCursor = null;
                }));
            });
            t1.Start();
        }
        private void ButtonDeschideCale(object sender, RoutedEventArgs e)
        {
            // Opens the Termene.ro subfolder of the report path, the same folder the constructor
            // shows in lbDescarcarePath.
            Process.Start(Extra.rapoartePath + "\\Termene.ro");
        }
    }
}
