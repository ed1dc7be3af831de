using Microsoft.Win32;
using System;
using System.Windows;
using System.Windows.Controls;

namespace melnevel
{
    /// <summary>
    /// Interaction logic for tabSolicitariSPV.xaml
    /// </summary>
    public partial class tabSolicitariSPV : UserControl
    {
        const string regPath = @"HKEY_CURRENT_USER\Software\obdelix";
        bool loaded = false;
        /// <summary>
        /// Bubbling routed events, so a parent element sends the request and prints the selected
        /// answers; this control only raises them.
        /// </summary>
        public static readonly RoutedEvent CerereSPV = EventManager.RegisterRoutedEvent("CerereSPV", RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(tabSolicitariSPV));
        public static readonly RoutedEvent PrintMesajeSpv = EventManager.RegisterRoutedEvent("PrintMesajeSpv", RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(tabSolicitariSPV));
        public static readonly RoutedEvent DescarcaMesajeSpv = EventManager.RegisterRoutedEvent("DescarcaMesajeSpv", RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(tabSolicitariSPV));

        public tabSolicitariSPV()
        {
            int i = 0;
            InitializeComponent();
            // The item index is the request type sent to ANAF, so every index up to the last known
            // type has an item. Only 3 (vector), 35 (annual record) and 38 (stop-invoice
            // duplicate) are named by the code that sends the request.
            for (i = 0; i <= 38; i++)
            {
                if (i == 3)
                {
                    cbTip.Items.Add("Vector fiscal");
                }
                else if (i == 35)
                {
                    cbTip.Items.Add("Cazier anual");
                }
                else if (i == 38)
                {
                    cbTip.Items.Add("Duplicat stop factura");
                }
                else
                {
                    cbTip.Items.Add("Tip " + i.ToString());
                }
            }
            cbTip.SelectedIndex = 3;
            // Besides a single CUI, the request accepts every permitted CUI or a picked selection.
            cbCUI.Items.Add("TOATE");
            cbCUI.Items.Add("SELECTIE");
            int startYear = DateTime.Now.Year;
            while (startYear > (DateTime.Now.Year - 5))
            {
                cbAn.Items.Add(startYear.ToString());
                startYear--;
            }
            for (i = 1; i <= 12; i++)
            {
                cbLuna.Items.Add(i.ToString());
                cbLunaStop.Items.Add(i.ToString());
            }
            cbAn.SelectedIndex = 0;
            cbLuna.SelectedIndex = cbLunaStop.SelectedIndex = DateTime.Now.Month - 1;
            if ((string)Registry.GetValue(regPath, "cbImprimaAutomatMesajeSL", "") == "1")
            {
                cbImprimaAutomatMesaje.IsChecked = true;
            }
            // Set last so the Click handler skips writing while the controls are being filled
            // from the registry.
            loaded = true;
        }

        private void ButtonCerere_Click(object sender, RoutedEventArgs e)
        {
            Extra.getServerStatus();
            if (cbCUI.Text == "")
            {
                MessageBox.Show("Nu ați selectat CUI-ul pentru care faceți cererea", "obdelix", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            MainWindow win = Window.GetWindow(this) as MainWindow;
            if (win.runStatus.solicitariRunning)
            {
                MessageBox.Show("Aveți solicitări în curs. După ce acestea se vor termina, sau le anulați, veți putea trimite o altă solicitare.", "obdelix", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            if (cbTip.SelectedIndex == 35)
            {
                if (cbMotivCazier.Text == "")
                {
                    MessageBox.Show("Nu ați completat motivul pentru care cereți cazierul", "obdelix", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }
                // No list of reasons is known, so the reason is typed; OnCerereSPV reads the
                // selected item, which is made the typed text.
                if (!cbMotivCazier.Items.Contains(cbMotivCazier.Text))
                    cbMotivCazier.Items.Add(cbMotivCazier.Text);
                cbMotivCazier.SelectedItem = cbMotivCazier.Text;
            }
            RaiseEvent(new RoutedEventArgs(tabSolicitariSPV.CerereSPV));
        }

        /// <summary>
        /// "1" marks request answers queued for download from now on to be printed once
        /// downloaded.
        /// </summary>
        private void CbImprimaAutomatMesaje_Click(object sender, RoutedEventArgs e)
        {
            if (!loaded) return;
            if (cbImprimaAutomatMesaje.IsChecked == true)
            {
                Registry.SetValue(regPath, "cbImprimaAutomatMesajeSL", "1", RegistryValueKind.String);
            }
            else
            {
                Registry.SetValue(regPath, "cbImprimaAutomatMesajeSL", "0", RegistryValueKind.String);
            }
        }

        private void btnTipareste_Click(object sender, RoutedEventArgs e)
        {
            RaiseEvent(new RoutedEventArgs(tabSolicitariSPV.PrintMesajeSpv));
        }

        private void btnDescarca_Click(object sender, RoutedEventArgs e)
        {
            RaiseEvent(new RoutedEventArgs(tabSolicitariSPV.DescarcaMesajeSpv));
        }
    }
}
