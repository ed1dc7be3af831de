/*
 * Holds the signing settings and buttons, and hands the actual work to ancestor elements through
 * bubbling routed events. Print-after-signing and the cbOpreste394 choice are persisted under the
 * current user's registry key regPath and restored in the constructor. The continue-after-signing
 * checkbox is written to the same key. Signing, signing other files and printing each raise their
 * own event, and signing other files first requires the ConfirmPin dialog to return true.
 */
using Microsoft.Win32;
using System;
using System.Windows;
using System.Windows.Controls;

namespace melnevel
{
    /// <summary>
    /// Interaction logic for tabSemnare.xaml
    /// </summary>
    public partial class tabSemnare : UserControl
    {
        const string regPath = "HKEY_CURRENT_USER\\Software\\obdelix";

        public tabSemnare()
        {
            InitializeComponent();
            
            // GetValue yields the "" default when the value is missing and null when the key is
            // missing; in both cases the checkbox keeps its XAML state.
            if ((string)Registry.GetValue(regPath, "cbPrintDupaSemnare", "") == "1")
            {
                cbPrintDupaSemnare.IsChecked = true;
            }
            // The index is stored as a DWord, so it reads back as an int; a missing key, a missing
            // value or a non-int value falls back to index 2.
            cbOpreste394.SelectedIndex = (Registry.GetValue(regPath, "cbOpreste394", 2) as int?) ?? 2;
        }
        //Representation of the Routed Event. A Static readonly field can be called without instanciate its enclosing class.
        public static readonly RoutedEvent Semnare = EventManager.RegisterRoutedEvent("Semnare", RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(tabSemnare));
        /// <summary>
        /// Ancestors attach to these events with AddHandler on the static fields; ReloadSettings
        /// also has the CLR wrapper below.
        /// </summary>
        public static readonly RoutedEvent SemnareAltele = EventManager.RegisterRoutedEvent("SemnareAltele", RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(tabSemnare));
        public static readonly RoutedEvent ReloadSettings = EventManager.RegisterRoutedEvent("ReloadSettings", RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(tabSemnare));
        public static readonly RoutedEvent Tiparire = EventManager.RegisterRoutedEvent("Tiparire", RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(tabSemnare));

        // Only route the Semnare event to upper window
        private void Button_Click(object sender, RoutedEventArgs e)
        {
            // Refreshes server status before raising Semnare, the same call made before a robot is
            // started.
            Extra.getServerStatus();
            RoutedEventArgs newEventArgs = new RoutedEventArgs(tabSemnare.Semnare);
            RaiseEvent(newEventArgs);
        }

        public event RoutedEventHandler ReloadSettingsEventHandler
        {
            add { AddHandler(tabSemnare.ReloadSettings, value); }
            remove { RemoveHandler(tabSemnare.ReloadSettings, value); }
        }

        private void ButtonDeschide(object sender, RoutedEventArgs e)
        {
            System.Diagnostics.Process.Start(lbSemnarePath.Text);
        }

        private void cbContinuaClick(object sender, RoutedEventArgs e)
        {
            if (cbContinua.IsChecked == true)
            {
                // Stored as the strings "1" and "0", matching the "1" comparison used when
                // cbPrintDupaSemnare is read back.
                Registry.SetValue(regPath, "continuaDupaSemnare", "1", RegistryValueKind.String);
            } else
            {
                Registry.SetValue(regPath, "continuaDupaSemnare", "0", RegistryValueKind.String);
            }
        }

        private void CbPrintDupaSemnare_Click(object sender, RoutedEventArgs e)
        {
            if (cbPrintDupaSemnare.IsChecked == true)
            {
                Registry.SetValue(regPath, "cbPrintDupaSemnare", "1", RegistryValueKind.String);
            } else
            {
                Registry.SetValue(regPath, "cbPrintDupaSemnare", "0", RegistryValueKind.String);
            }
        }

        private void cbOpreste394_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Written on each selection change as a DWord, the type the constructor expects when
            // it reads the value with as int?.
            Registry.SetValue(regPath, "cbOpreste394", cbOpreste394.SelectedIndex, RegistryValueKind.DWord);
        }

        private void btnTipareste_Click(object sender, RoutedEventArgs e)
        {
            RoutedEventArgs newEventArgs = new RoutedEventArgs(tabSemnare.Tiparire);
            RaiseEvent(newEventArgs);
        }

        private void Button_Click_1(object sender, RoutedEventArgs e)
        {
            // Opens the path in lbSemnareAltelePath through Process.Start, like ButtonDeschide
            // does for lbSemnarePath.
            System.Diagnostics.Process.Start(lbSemnareAltelePath.Text);
        }

        private void btnSemneazaAltele_Click(object sender, RoutedEventArgs e)
        {
            ConfirmPin newpin = new ConfirmPin();
            // ShowDialog returns true only when the dialog sets DialogResult to true; false or
            // null, including closing the dialog, leads to the wrong-PIN message.
            if (newpin.ShowDialog() == true)
            {
                RoutedEventArgs args = new RoutedEventArgs(tabSemnare.SemnareAltele);
                RaiseEvent(args);
            } else
            {
                MessageBox.Show("PIN-ul introdus nu este corect! ");
            }
        }
    }
}
