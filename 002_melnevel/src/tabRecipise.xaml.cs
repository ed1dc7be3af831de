/*
 * Shows the receipt settings, saves them under the per-user registry key and raises bubbling
 * routed events for a parent element to act on. The constructor fills the retry, interval and
 * printer lists, then copies each saved value into its control and sets loaded last. Until then
 * every Click and SelectionChanged handler returns early, so filling the controls never writes
 * back. Check boxes are saved as the strings "1" or "0" and the two lists as DWORD selected
 * indexes. Only the blank-page box and the printer raise ReloadSettings; the receipts button
 * raises Recipise.
 */
using Microsoft.Win32;
using System;
using System.Windows;
using System.Windows.Controls;

namespace melnevel
{
    /// <summary>
    /// Interaction logic for tabRecipise.xaml
    /// </summary>
    public partial class tabRecipise : UserControl
    {
        /// <summary>
        /// The same key the settings and messages tabs use, so a value written here is what they
        /// read.
        /// </summary>
        const string regPath = @"HKEY_CURRENT_USER\Software\obdelix";
        bool loaded = false;
        /// <summary>
        /// Bubbling routed events, so a parent element handles the receipts download and the
        /// settings reload; this control only raises them.
        /// </summary>
        public static readonly RoutedEvent Recipise = EventManager.RegisterRoutedEvent("Recipise", RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(tabRecipise));
        /// <summary>
        /// Shares its name with tabSetari.ReloadSettings but has a different owner type, so it is a
        /// separate routed event and a parent has to handle each one.
        /// </summary>
        public static readonly RoutedEvent ReloadSettings = EventManager.RegisterRoutedEvent("ReloadSettings", RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(tabRecipise));

        public tabRecipise()
        {
            InitializeComponent();
            // The retry lists follow the index mapping of BeginRecipise: times 10/20/50 and
            // intervals 60/180/300/600/900 seconds.
            cbAutoRecpRetry.Items.Add("10");
            cbAutoRecpRetry.Items.Add("20");
            cbAutoRecpRetry.Items.Add("50");
            cbAutoRecpInterval.Items.Add("1 minut");
            cbAutoRecpInterval.Items.Add("3 minute");
            cbAutoRecpInterval.Items.Add("5 minute");
            cbAutoRecpInterval.Items.Add("10 minute");
            cbAutoRecpInterval.Items.Add("15 minute");
            // The same list as the settings tab's (see tabSetari.incarcaImprimante).
            tabSetari.incarcaImprimante(cbImprimanta);

            // A missing value yields the "" default, or null if the key itself is missing; neither
            // equals "1", so the box stays unchecked.
            if ((string)Registry.GetValue(regPath, "cbAutoRecp", "") == "1")
            {
                cbAutoRecp.IsChecked = true;
            }
            // A missing key gives null and a non-DWORD value fails the int? cast; both fall back
            // to index 0. A stored DWORD 2 selects "50" here, and 3 in the next line selects "10
            // minute".
            cbAutoRecpRetry.SelectedIndex = (Registry.GetValue(regPath, "cbAutoRecpRetry", 0) as int?) ?? 0;
            cbAutoRecpInterval.SelectedIndex = (Registry.GetValue(regPath, "cbAutoRecpInterval", 0) as int?) ?? 0;
            if ((string)Registry.GetValue(regPath, "cbDenumireRecp", "") == "1")
            {
                cbDenumireRecp.IsChecked = true;
            }
            if ((string)Registry.GetValue(regPath, "cbGenereazaOP", "") == "1")
            {
                cbGenereazaOP.IsChecked = true;
            }
            if ((string)Registry.GetValue(regPath, "cbTiparesteDecl", "") == "1")
            {
                cbTiparesteDecl.IsChecked = true;
            }
            if ((string)Registry.GetValue(regPath, "cbTiparesteRecp", "") == "1")
            {
                cbTiparesteRecp.IsChecked = true;
            }
            if ((string)Registry.GetValue(regPath, "cbOrdinePrintDR", "") == "1")
            {
                cbOrdinePrintDR.IsChecked = true;
            }
            if ((string)Registry.GetValue(regPath, "cbPrintPaginaAlba", "") == "1")
            {
                cbPrintPaginaAlba.IsChecked = true;
            }
            // The label is filled once here; ButtonDeschide passes whatever it shows to
            // Process.Start.
            lbDescarcarePath.Text = Extra.recipisePath;
            loaded = true;
        }

        private void ButtonRecipise_Click(object sender, RoutedEventArgs e)
        {
            Extra.getServerStatus();
            // Runs Extra.getServerStatus on every click before raising Recipise; the download
            // itself is left to the parent's handler.
            RaiseEvent(new RoutedEventArgs(tabRecipise.Recipise));
        }

        private void ButtonDeschide(object sender, RoutedEventArgs e)
        {
            System.Diagnostics.Process.Start(lbDescarcarePath.Text);
        }

        private void CbAutoRecp_Click(object sender, RoutedEventArgs e)
        {
            if (!loaded) return;
            if (cbAutoRecp.IsChecked == true)
            {
                Registry.SetValue(regPath, "cbAutoRecp", "1", RegistryValueKind.String);
            }
            else
            {
                Registry.SetValue(regPath, "cbAutoRecp", "0", RegistryValueKind.String);
            }
            // Passes null for the event arguments, which the called handler never reads. Toggling
            // the auto box therefore also saves the current retry and interval indexes.
            CbAutoRecpCb_Click(sender, null);
        }

        /// <summary>
        /// Each run saves both indexes, whichever list changed. Setting SelectedIndex in the
        /// constructor also fires this, but loaded is still false then.
        /// </summary>
        private void CbAutoRecpCb_Click(object sender, SelectionChangedEventArgs e)
        {
            if (!loaded) return;
            // Saves the selected index, which BeginRecipise maps to seconds and times.
            Registry.SetValue(regPath, "cbAutoRecpInterval", cbAutoRecpInterval.SelectedIndex, RegistryValueKind.DWord);
            Registry.SetValue(regPath, "cbAutoRecpRetry", cbAutoRecpRetry.SelectedIndex, RegistryValueKind.DWord);
        }

        private void CbDenumireRecp_Click(object sender, RoutedEventArgs e)
        {
            if (!loaded) return;
            if (cbDenumireRecp.IsChecked == true)
            {
                Registry.SetValue(regPath, "cbDenumireRecp", "1", RegistryValueKind.String);
            }
            else
            {
                Registry.SetValue(regPath, "cbDenumireRecp", "0", RegistryValueKind.String);
            }
        }

        private void CbGenereazaOP_Click(object sender, RoutedEventArgs e)
        {
            if (!loaded) return;
            if (cbGenereazaOP.IsChecked == true)
            {
                Registry.SetValue(regPath, "cbGenereazaOP", "1", RegistryValueKind.String);
            }
            else
            {
                Registry.SetValue(regPath, "cbGenereazaOP", "0", RegistryValueKind.String);
            }
        }

        private void CbTiparesteDecl_Click(object sender, RoutedEventArgs e)
        {
            if (!loaded) return;
            if (cbTiparesteDecl.IsChecked == true)
            {
                Registry.SetValue(regPath, "cbTiparesteDecl", "1", RegistryValueKind.String);
            }
            else
            {
                Registry.SetValue(regPath, "cbTiparesteDecl", "0", RegistryValueKind.String);
            }
        }

        private void CbTiparesteRecp_Click(object sender, RoutedEventArgs e)
        {
            if (!loaded) return;
            if (cbTiparesteRecp.IsChecked == true)
            {
                Registry.SetValue(regPath, "cbTiparesteRecp", "1", RegistryValueKind.String);
            }
            else
            {
                Registry.SetValue(regPath, "cbTiparesteRecp", "0", RegistryValueKind.String);
            }
        }

        private void CbOrdinePrintDR_Click(object sender, RoutedEventArgs e)
        {
            if (!loaded) return;
            if (cbOrdinePrintDR.IsChecked == true)
            {
                Registry.SetValue(regPath, "cbOrdinePrintDR", "1", RegistryValueKind.String);
            }
            else
            {
                Registry.SetValue(regPath, "cbOrdinePrintDR", "0", RegistryValueKind.String);
            }
        }

        /// <summary>
        /// The settings tab shows the same box; the reload raised here copies the new value there.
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
            // Without this event the settings tab would keep showing the old value until it
            // reloads.
            RaiseEvent(new RoutedEventArgs(tabRecipise.ReloadSettings));
        }

        /// <summary>
        /// Saves the printer name as shown; the reload raised here selects it on the settings tab
        /// too.
        /// </summary>
        private void CbImprimanta_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (!loaded) return;
            // The list holds only strings, so the cast succeeds. The "no printer" entry is saved
            // as its own text, not "". When incarcaImprimante reads it back, that text is not "",
            // so SelectedItem matches the first item and still selects it.
            Registry.SetValue(regPath, "imprimanta", (string)cbImprimanta.SelectedItem, RegistryValueKind.String);
            RaiseEvent(new RoutedEventArgs(tabRecipise.ReloadSettings));
        }
    }
}
