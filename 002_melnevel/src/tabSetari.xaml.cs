using Microsoft.Win32;
using System;
using System.Drawing.Printing;
using System.Text;
using System.Windows;
using System.Windows.Controls;

namespace melnevel
{
    /// <summary>
    /// Interaction logic for tabSetari.xaml
    /// </summary>
    public partial class tabSetari : UserControl
    {
        const string regPath = @"HKEY_CURRENT_USER\Software\obdelix";
        bool loaded = false;
        /// <summary>
        /// Bubbling routed event, raised after a setting shown on other tabs too was saved, so the
        /// parent reloads the settings into all of them.
        /// </summary>
        public static readonly RoutedEvent ReloadSettings = EventManager.RegisterRoutedEvent("ReloadSettings", RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(tabSetari));

        public tabSetari()
        {
            InitializeComponent();
            incarcaImprimante(cbImprimanta);
            if ((string)Registry.GetValue(regPath, "cbPrintPaginaAlba", "") == "1")
            {
                cbPrintPaginaAlba.IsChecked = true;
            }
            if ((string)Registry.GetValue(regPath, "cbVerificareCert", "") == "1")
            {
                cbVerificareCert.IsChecked = true;
            }
            if ((string)Registry.GetValue(regPath, "cbEvidentaHash", "") == "1")
            {
                cbEvidentaHash.IsChecked = true;
            }
            tbSpvMailUser.Text = (string)Registry.GetValue(regPath, "SpvMailUser", "");
            tbSpvMailServer.Text = (string)Registry.GetValue(regPath, "SpvMailServer", "");
            string s = (string)Registry.GetValue(regPath, "SpvMailPass", "");
            if (s != "")
            {
                try
                {
                    // Stored as 32 random characters followed by the Base64 of the password.
                    tbSpvMailPass.Password = Encoding.ASCII.GetString(Convert.FromBase64String(s.Substring(32)));
                }
                catch (Exception ex)
                {
                    Extra.ev_log("tabSetari SpvMailPass: " + ex.ToString(), true);
                }
            }
            lbDirGrupat.Text = (string)Registry.GetValue(regPath, "lbDirGrupat", "");
            lbArhivarePath3.Text = Extra.arhivarePath3;
            lbSagaPath.Text = Extra.caleSaga;
            lbCielPath.Text = Extra.caleCiel;
            lbMentorPath.Text = Extra.caleMentor;
            // Set last so the Click and SelectionChanged handlers skip writing while the controls
            // are being filled from the registry.
            loaded = true;
        }

        /// <summary>
        /// Fills a printer list and selects the saved printer. The receipts tab uses it too, so both
        /// lists hold the same strings in the same order: the settings reload applies one index to
        /// both.
        /// </summary>
        internal static void incarcaImprimante(ComboBox cb)
        {
            cb.Items.Add("Fără imprimantă (alegere la tipărire)");
            foreach (string printer in PrinterSettings.InstalledPrinters)
            {
                cb.Items.Add(printer);
            }
            string s = (string)Registry.GetValue(regPath, "imprimanta", "");
            if (s == "")
            {
                cb.SelectedIndex = 0;
            }
            else
            {
                cb.SelectedItem = s;
            }
        }

        /// <summary>
        /// The receipts tab shows the same box; the reload raised here copies the new value there.
        /// </summary>
        private void CbPrintPaginaAlba_Click(object sender, RoutedEventArgs e)
        {
            if (!loaded) return;
            if (cbPrintPaginaAlba.IsChecked == true)
            {
                Registry.SetValue(regPath, "cbPrintPaginaAlba", "1", RegistryValueKind.String);
            }
            else
            {
                Registry.SetValue(regPath, "cbPrintPaginaAlba", "0", RegistryValueKind.String);
            }
            RaiseEvent(new RoutedEventArgs(tabSetari.ReloadSettings));
        }

        /// <summary>
        /// Saves the printer name as shown; the reload raised here selects it on the receipts tab
        /// too.
        /// </summary>
        private void CbImprimanta_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (!loaded) return;
            Registry.SetValue(regPath, "imprimanta", (string)cbImprimanta.SelectedItem, RegistryValueKind.String);
            RaiseEvent(new RoutedEventArgs(tabSetari.ReloadSettings));
        }

        private void CbVerificareCert_Click(object sender, RoutedEventArgs e)
        {
            if (!loaded) return;
            if (cbVerificareCert.IsChecked == true)
            {
                Registry.SetValue(regPath, "cbVerificareCert", "1", RegistryValueKind.String);
            }
            else
            {
                Registry.SetValue(regPath, "cbVerificareCert", "0", RegistryValueKind.String);
            }
        }

        /// <summary>
        /// Read by signing and archiving when they run; the link file itself is loaded at login.
        /// </summary>
        private void CbEvidentaHash_Click(object sender, RoutedEventArgs e)
        {
            if (!loaded) return;
            if (cbEvidentaHash.IsChecked == true)
            {
                Registry.SetValue(regPath, "cbEvidentaHash", "1", RegistryValueKind.String);
            }
            else
            {
                Registry.SetValue(regPath, "cbEvidentaHash", "0", RegistryValueKind.String);
            }
        }

        /// <summary>
        /// The password is stored the way the 4200 tab stores its own: 32 random characters and
        /// then the Base64 of the ASCII bytes.
        /// </summary>
        private void ButtonSalveazaMail_Click(object sender, RoutedEventArgs e)
        {
            Registry.SetValue(regPath, "SpvMailUser", tbSpvMailUser.Text, RegistryValueKind.String);
            Registry.SetValue(regPath, "SpvMailServer", tbSpvMailServer.Text, RegistryValueKind.String);
            Registry.SetValue(regPath, "SpvMailPass", Guid.NewGuid().ToString().Replace('-', 'r').Substring(0, 32) + Convert.ToBase64String(Encoding.ASCII.GetBytes(tbSpvMailPass.Password)), RegistryValueKind.String);
        }

        private void ButtonDirGrupat(object sender, RoutedEventArgs e)
        {
            using (var dialog = new System.Windows.Forms.FolderBrowserDialog())
            {
                System.Windows.Forms.DialogResult result = dialog.ShowDialog();
                if (result == System.Windows.Forms.DialogResult.OK && !string.IsNullOrWhiteSpace(dialog.SelectedPath))
                {
                    lbDirGrupat.Text = dialog.SelectedPath;
                    Registry.SetValue(regPath, "lbDirGrupat", lbDirGrupat.Text);
                }
                else
                {
                    // Cancelling can clear the folder, which turns the grouped copies off.
                    if (MessageBox.Show("Ati anulat selectia. Doriti sa stergeti complet directorul de descarcare grupata ?", "obdelix", MessageBoxButton.YesNo) == MessageBoxResult.Yes)
                    {
                        lbDirGrupat.Text = "";
                        Registry.SetValue(regPath, "lbDirGrupat", lbDirGrupat.Text);
                    }
                }
            }
        }

        private void ButtonArhivarePath3(object sender, RoutedEventArgs e)
        {
            using (var dialog = new System.Windows.Forms.FolderBrowserDialog())
            {
                System.Windows.Forms.DialogResult result = dialog.ShowDialog();
                if (result == System.Windows.Forms.DialogResult.OK && !string.IsNullOrWhiteSpace(dialog.SelectedPath))
                {
                    Extra.arhivarePath3 = lbArhivarePath3.Text = dialog.SelectedPath;
                    Registry.SetValue(regPath, "arhivarePath3", Extra.arhivarePath3);
                }
                else
                {
                    // Cancelling can clear the destination; D112 files are then archived with the
                    // others.
                    if (MessageBox.Show("Ati anulat selectia. Doriti sa stergeti complet destinatia D112 ?", "obdelix", MessageBoxButton.YesNo) == MessageBoxResult.Yes)
                    {
                        Extra.arhivarePath3 = lbArhivarePath3.Text = "";
                        Registry.SetValue(regPath, "arhivarePath3", Extra.arhivarePath3);
                    }
                }
            }
        }
    }
}
