/*
 * Registers the current certificate with the service through the native lib4s library. A new
 * account is identified by a CUI, and an existing account is recovered by email. Recovery checks
 * the email and requires an entry chosen from certificate.xml. It confirms the email with a random
 * code dialog, then runs register on a background task and maps the text reply to a numeric code
 * that do_register turns into a message or a close. The CUI path calls preRegister, repeats the
 * check every five seconds while the reply is "0", and finishes with a "register2" call once it
 * answers "1". Change handlers copy the text fields into private fields. canClose and regFinished
 * record whether the window may close and whether registration succeeded.
 */
using System;
using System.Collections.Specialized;
using System.Net.Mail;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using System.Xml;

namespace melnevel
{
    public partial class NewCert : Window
    {
        /// <summary>
        /// The reply text is written into r, whose capacity rLen is passed alongside it; the
        /// boolean result is marshalled as a single byte.
        /// </summary>
        [DllImport("lib4s.dll", CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.I1)]
        public static extern bool doRegister(
            [MarshalAs(UnmanagedType.LPStr)] string mod,
            [MarshalAs(UnmanagedType.LPStr)] string email,
            [MarshalAs(UnmanagedType.LPStr)] string telefon,
            [MarshalAs(UnmanagedType.LPStr)] string nume,
            int nrcui,
            [MarshalAs(UnmanagedType.LPStr)] string cui,
            [MarshalAs(UnmanagedType.LPStr)] StringBuilder r,
            Int32 rLen
            );

        /// <summary>
        /// Writes its reply into r with capacity rLen; btnVerificaCui_Click reads "0", "1" or
        /// "CUIINVALID" from it.
        /// </summary>
        [DllImport("lib4s.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern void preRegister(
            [MarshalAs(UnmanagedType.LPStr)] string cui,
            [MarshalAs(UnmanagedType.LPStr)] StringBuilder r,
            Int32 rLen
            );

        public bool canClose;
        /// <summary>
        /// True only after a REGOK reply; set back to false when the user chooses to close before
        /// finishing.
        /// </summary>
        public bool regFinished;
        /// <summary>
        /// Copies of the form fields kept up to date by the change handlers, so background tasks
        /// read them without touching controls.
        /// </summary>
        private string email, telefon, nrcui, nume, cui;
        /// <summary>
        /// Holds certificate.xml once loaded; it stays empty when the file is missing or fails to
        /// load.
        /// </summary>
        private XmlDocument d;
        /// <summary>
        /// Initializeaza user-ul in clasa Extra si apoi form-ul
        /// </summary>
        public NewCert()
        {
            InitializeComponent();
            nume = email = telefon = nrcui = cui = "";
            d = new XmlDocument();
            // Index 0 is a prompt that btnRecover_Click rejects, and index 1 matches no stored
            // entry, so it leaves telefon empty.
            cbOldCert.Items.Add("--> ALEGETI CERTIFICATUL EXPIRAT PE CARE IL INLOCUITI CU CEL NOU <---");
            cbOldCert.Items.Add("--> ADAUGA UN CERTIFICAT NOU PE CONT");
            if (System.IO.File.Exists("certificate.xml"))
            {
                try
                {
                    d.Load("certificate.xml");
                    foreach (XmlNode x in d["certificate"].ChildNodes)
                    {
                        // Lists every stored entry except the current certificate; the current
                        // serial is compared with leading zeros trimmed and in upper case. Entries
                        // without a serial attribute are skipped.
                        if (x.Attributes["serial"] != null && Extra.mycert.SerialNumber.TrimStart(new Char[] { '0' }).ToUpper() != x.Attributes["serial"].Value)
                        {
                            cbOldCert.Items.Add(x.Attributes["value"].Value);
                        }
                    }
                }
                catch (Exception e)
                {
                    Extra.ev_log("newcert/load " + e.ToString(), true);
                }
            }
            // Starting on the prompt item forces the user to make a choice before recovering.
            cbOldCert.SelectedIndex = 0;
        }

        private void rdF_Click(object sender, RoutedEventArgs e)
        {
            gbD.Opacity = 100;
            gbD.IsEnabled = true;
            spNew.Visibility = Visibility.Visible;
            spRecover.Visibility = Visibility.Collapsed;
            btnNew.Content = "Confirmă înregistrarea contului";
        }

        private void rdR_Click(object sender, RoutedEventArgs e)
        {
            spNew.Visibility = Visibility.Collapsed;
            spRecover.Visibility = Visibility.Visible;
        }

        private void btnNew_Click(object sender, RoutedEventArgs e)
        {
        }

        private void do_register(int recover)
        {
            // Locks both forms and the mode choice while the request runs; only the error path
            // turns them back on.
            rdF.IsEnabled = rdR.IsEnabled = false;
            gbR.IsEnabled = gbD.IsEnabled = false;
            gbR.Opacity = gbD.Opacity = 0.85;
            btnRecover.Content = btnNew.Content = "Se procesează, vă rog așteptați...";
            Task<int> t = new Task<int>(() =>
            {
                return register(recover);
            });
            // Code 0 closes the window as finished, and codes 1, 2, 3, 5 and 10 show their message
            // and re-enable the forms. register returns only these six values.
            t.ContinueWith((r) =>
            {
                if (r.Result == 0)
                {
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        canClose = true;
                        regFinished = true;
                        Close();
                    });
                }
                if (r.Result == 1 || r.Result == 2 || r.Result == 3 || r.Result == 5 || r.Result == 10)
                {
                    if (r.Result == 1)
                    {
                        MessageBox.Show("Adresa de email și/sau telefonul există deja în baza de date. Dacă ați mai avut un cont obdelix, utilizați opțiunea 'Am mai folosit aplicația obdelix'.\n\nPentru mai multe detalii sau asistență la înregistrare, contactați departamentul de suport.", "Eroare obdelix", MessageBoxButton.OK, MessageBoxImage.Error);
                    }
                    if (r.Result == 3)
                    {
                        MessageBox.Show("Adresa de email nu este înregistrată în sistemele obdelix.\n\nPentru mai multe detalii sau asistență la înregistrare, contactați departamentul de suport.", "Eroare obdelix", MessageBoxButton.OK, MessageBoxImage.Error);
                    }
                    if (r.Result == 2)
                    {
                        MessageBox.Show("A apărut o eroare la validarea certificatului.\nVerificați conexiunea la internet și token-ul USB pentru certificat și încercați din nou.\nDacă problema persistă, contactați departamentul tehnic.", "Eroare obdelix", MessageBoxButton.OK, MessageBoxImage.Error);
                    }
                    if (r.Result == 5)
                    {
                        MessageBox.Show("CUI-ul introdus nu este corect!\n\nPentru mai multe detalii sau asistență la înregistrare, contactați departamentul de suport.", "Eroare obdelix", MessageBoxButton.OK, MessageBoxImage.Error);
                    }
                    if (r.Result == 10)
                    {
                        MessageBox.Show("A apărut o eroare la înregistrare.\nVerificați conexiunea la internet și token-ul USB pentru certificat și încercați din nou.\nDacă problema persistă, contactați departamentul tehnic.", "Eroare obdelix", MessageBoxButton.OK, MessageBoxImage.Error);
                    }

                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        rdF.IsEnabled = rdR.IsEnabled = true;
                        btnNew.IsEnabled = true;
                        gbR.Opacity = gbD.Opacity = 100;
                        gbD.IsEnabled = gbR.IsEnabled = true;
                        btnNew.Content = btnRecover.Content = "Confirmă înregistrarea certificatului";
                    });
                }
            });
            t.Start();
        }

        private bool IsValidEmail(String email)
        {
            try
            {
                MailAddress addr = new MailAddress(email);
                return addr.Address == email;
            }
            catch
            {
                return false;
            }
        }

        private void btnRecover_Click(object sender, RoutedEventArgs e)
        {
            if (tbEmailR.Text.Length == 0 || !IsValidEmail(tbEmailR.Text))
            {
                MessageBox.Show("Adresa de email nu este corectă!", "Completare date", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }
            if (cbOldCert.SelectedIndex == 0)
            {
                MessageBox.Show("Este necesar să alegeți o varianta de înregistrare pentru noul certificat !", "Completare date", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }
            string rexp;
            using (RandomNumberGenerator rng = RandomNumberGenerator.Create())
            {
                byte[] buf = new byte[4];
                rng.GetBytes(buf);
                // Four random bytes read as an unsigned number, modulo 89999, plus 10000, always
                // give a five-digit code from 10000 to 99998. For example, 123456 % 89999 = 33457
                // becomes 43457.
                rexp = (10000 + (int)(BitConverter.ToUInt32(buf, 0) % 89999)).ToString();
            }
            ConfirmCode cc = new ConfirmCode(rexp, tbEmailR.Text);
            // Registration runs only when the dialog reports true, meaning the emailed code was
            // confirmed.
            if (cc.ShowDialog() == true)
            {
                do_register(1);
            }
            else
            {
                MessageBox.Show("Această acțiune nu a reușit deoarece nu ați confirmat adresa de mail prin introducerea codului primit acolo.", "obdelix");
            }
        }

        private int register(int recover)
        {
            string mod = "register";
            // Recovery sends "0" as nrcui so the conversion below has a number to parse.
            if (recover == 1)
            {
                mod = "recover";
                nrcui = "0";
            }
            string resp;
            StringBuilder sb = new StringBuilder(512 * 1024);
            sb.Clear();
            // The same 512 K capacity is both allocated and passed as the buffer length. A false
            // return, or any reply not listed below, gives 10.
            if (doRegister(mod, email, telefon, nume, Convert.ToInt32(nrcui), cui, sb, 512 * 1024))
            {
                resp = sb.ToString();
                if (resp == "EXISTS")
                {
                    return 1;
                }
                if (resp == "CERTERROR")
                {
                    return 2;
                }
                if (resp == "EMAILNOTFOUND")
                {
                    return 3;
                }
                if (resp == "CUIINVALID")
                {
                    return 5;
                }
                if (resp == "REGOK")
                {
                    return 0;
                }
            }
            return 10;            
        }

        private void tbEmailR_TextChanged(object sender, TextChangedEventArgs e)
        {
            email = tbEmailR.Text;
        }

        private void cbOldCert_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            telefon = "";
            // Resets telefon first, so choosing an item with no matching entry, or having no
            // loaded file, leaves it empty.
            if (d["certificate"] == null || cbOldCert.SelectedIndex < 0)
            {
                return;
            }
            foreach (XmlNode x in d["certificate"].ChildNodes)
            {
                // Matches the chosen text against each entry's value; when several entries match,
                // the last one's serial wins.
                if (x.Attributes["value"].Value == cbOldCert.Items[cbOldCert.SelectedIndex].ToString())
                {
                    telefon = x.Attributes["serial"].Value;
                }
            }
        }

        private void btnVerificaCui_Click(object sender, RoutedEventArgs e)
        {
            // Invoked from the UI thread, this runs synchronously before the background task
            // starts. A null sender marks a repeated check, which keeps the waiting text.
            Application.Current.Dispatcher.Invoke(new Action(() =>
            {
                gbD.IsEnabled = false;
                gbD.Opacity = 0.5;
                pbText.Visibility = pb1.Visibility = Visibility.Visible;
                if (sender != null)
                {
                    pbText.Text = "Verificare CUI...";
                }
            }));
            Task<int> t = new Task<int>(() =>
            {
                NameValueCollection nvc = new NameValueCollection();
                nvc.Add("certInfo", Extra.certInfo);
                nvc.Add("cui", cui);
                StringBuilder sb = new StringBuilder(512 * 1024);
                try
                {
                    preRegister(cui, sb, 512 * 1024);
                    string resp = sb.ToString();
                    // "0" means the check should be repeated, "1" means registration can be
                    // completed, and "CUIINVALID" gives 2. Any other reply or an exception gives
                    // 10.
                    if (resp == "0")
                    {
                        return 0;
                    }
                    if (resp == "1")
                    {
                        return 1;
                    }
                    if (resp == "CUIINVALID")
                    {
                        return 2;
                    }
                }
                catch (Exception)
                {
                    return 10;
                }
                return 10;
            });
            t.ContinueWith((r) =>
            {
                Application.Current.Dispatcher.Invoke(new Action(() =>
                {
                    if (r.Result == 0)
                    {
                        pbText.Text = "Așteptare completare formular...";
                        // The form opens only on a click, not on the five-second repeats, which
                        // pass null arguments.
                        if (sender != null && e != null)
                        {
                            System.Diagnostics.Process.Start("https://forms.office.com/Pages/ResponsePage.aspx?id=FORM_ID_PLACEHOLDER");
                        }
                        // Polls again every 5 s, calling this handler with null arguments, until
                        // the reply is no longer "0" or the window is closed.
                        Task t2 = new Task(() =>
                        {
                            System.Threading.Thread.Sleep(5000);
                            Application.Current.Dispatcher.Invoke(() =>
                            {
                                if (IsVisible) btnVerificaCui_Click(null, null);
                            });
                        });
                        t2.Start();
                    }
                    if (r.Result == 1)
                    {
                        StringBuilder sb = new StringBuilder(512 * 1024);
                        // Runs on the UI thread inside the dispatcher call; REGOK closes the
                        // window as finished.
                        if (doRegister("register2", "", "", "", 0, cui, sb, 512 * 1024) && sb.ToString() == "REGOK")
                        {
                            canClose = true;
                            regFinished = true;
                            Close();
                        }
                        else
                        {
                            pbText.Text = "";
                            pbText.Visibility = pb1.Visibility = Visibility.Hidden;
                            gbD.IsEnabled = true;
                            gbD.Opacity = 100;
                            MessageBox.Show("A apărut o eroare la finalizarea înregistrării. Vă rugăm să încercați din nou în câteva momente. Dacă problema persistă, vă rugăm să ne contactați !", "obdelix", MessageBoxButton.OK, MessageBoxImage.Warning);
                        }
                    }
                    // Both codes restore the form so the user can correct the CUI and check again.
                    if (r.Result == 10 || r.Result == 2)
                    {
                        pbText.Text = "";
                        pbText.Visibility = pb1.Visibility = Visibility.Hidden;
                        gbD.IsEnabled = true;
                        gbD.Opacity = 100;
                        if (r.Result == 10)
                        {
                            MessageBox.Show("A apărut o eroare la această acțiune. Vă rugăm să încercați din nou în câteva momente. Dacă problema persistă, vă rugăm să ne contactați !", "obdelix", MessageBoxButton.OK, MessageBoxImage.Warning);
                        }
                        if (r.Result == 2)
                        {
                            MessageBox.Show("CUI-ul introdus nu este uni CUI valid!", "obdelix", MessageBoxButton.OK, MessageBoxImage.Warning);
                        }
                    }
                }));
            });
            t.Start();
        }

        private void TbCui_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Any edit clears the progress display left by a previous check.
            cui = tbCui.Text;
            pbText.Text = "";
            pbText.Visibility = pb1.Visibility = Visibility.Hidden;
        }

        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // Once registration has succeeded, the window closes without asking. Otherwise, No
            // keeps it open and Yes closes it with regFinished false.
            if (!canClose)
            {
                if(MessageBox.Show("Nu ați finalizat înregistrarea certificatului. Fără completarea acestei etape nu veți putea deschide aplicația.\n\nÎnchideți fereastra ?", "Închidere", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.No)
                {
                    e.Cancel = true;
                }
                else
                {
                    regFinished = false;
                }
            }
        }
    }
}
