using Microsoft.Win32;
using System;
using System.Windows;
using System.Windows.Controls;

namespace melnevel
{
    /// <summary>
    /// Interaction logic for tabMesajeSPV.xaml
    /// </summary>
    public partial class tabMesajeSPV : UserControl
    {
        const string regPath = @"HKEY_CURRENT_USER\Software\obdelix";
        bool loaded = false;
        /// <summary>
        /// Bubbling routed events, so a parent element prints the selected messages and reloads
        /// the settings; this control only raises them.
        /// </summary>
        public static readonly RoutedEvent PrintMesajeSpv = EventManager.RegisterRoutedEvent("PrintMesajeSpv", RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(tabMesajeSPV));
        public static readonly RoutedEvent DescarcaMesajeSpv = EventManager.RegisterRoutedEvent("DescarcaMesajeSpv", RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(tabMesajeSPV));
        public static readonly RoutedEvent ReloadSettings = EventManager.RegisterRoutedEvent("ReloadSettings", RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(tabMesajeSPV));

        public tabMesajeSPV()
        {
            InitializeComponent();
            if ((string)Registry.GetValue(regPath, "cbCuiRecipiseMS", "") == "1")
            {
                cbCuiRecipise.IsChecked = true;
            }
            if ((string)Registry.GetValue(regPath, "cbImprimaAutomatMesajeMS", "") == "1")
            {
                cbImprimaAutomatMesaje.IsChecked = true;
            }
            // Set last so the Click handlers skip writing while the controls are being filled
            // from the registry.
            loaded = true;
        }

        /// <summary>
        /// "1" lets the automatic SPV download take receipts (RECIPISA) too.
        /// </summary>
        private void CbCuiRecipise_Click(object sender, RoutedEventArgs e)
        {
            if (!loaded) return;
            if (cbCuiRecipise.IsChecked == true)
            {
                Registry.SetValue(regPath, "cbCuiRecipiseMS", "1", RegistryValueKind.String);
            }
            else
            {
                Registry.SetValue(regPath, "cbCuiRecipiseMS", "0", RegistryValueKind.String);
            }
            RaiseEvent(new RoutedEventArgs(tabMesajeSPV.ReloadSettings));
        }

        /// <summary>
        /// "1" marks messages queued for download from now on to be printed once downloaded.
        /// </summary>
        private void CbImprimaAutomatMesaje_Click(object sender, RoutedEventArgs e)
        {
            if (!loaded) return;
            if (cbImprimaAutomatMesaje.IsChecked == true)
            {
                Registry.SetValue(regPath, "cbImprimaAutomatMesajeMS", "1", RegistryValueKind.String);
            }
            else
            {
                Registry.SetValue(regPath, "cbImprimaAutomatMesajeMS", "0", RegistryValueKind.String);
            }
            RaiseEvent(new RoutedEventArgs(tabMesajeSPV.ReloadSettings));
        }

        private void btnTipareste_Click(object sender, RoutedEventArgs e)
        {
            RaiseEvent(new RoutedEventArgs(tabMesajeSPV.PrintMesajeSpv));
        }

        private void btnDescarca_Click(object sender, RoutedEventArgs e)
        {
            RaiseEvent(new RoutedEventArgs(tabMesajeSPV.DescarcaMesajeSpv));
        }
    }
}
