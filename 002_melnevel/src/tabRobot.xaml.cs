/*
 * Lets the user pick a robot action for a selected CUI, start it, and open the robot reports
 * folder. The start button raises the bubbling StartRobot routed event only after a CUI is chosen.
 * The hosting MainWindow must also report no running requests (runStatus.solicitariRunning) and no
 * robot with requests still in progress (listaRobot.hasRequestsRunning).
 */
using System.Windows;
using System.Windows.Controls;

namespace melnevel
{
    /// <summary>
    /// Interaction logic for tabRobot.xaml
    /// </summary>
    public partial class tabRobot : UserControl
    {
        public static readonly RoutedEvent StartRobot = EventManager.RegisterRoutedEvent("StartRobot", RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(tabRobot));
        public tabRobot()
        {
            InitializeComponent();
            // The two actions are added in this order, so index 0 is the fiscal vectors download.
            cbActiune.Items.Add("Preluare vectori fiscali de la ANAF");
            cbActiune.Items.Add("Centralizare si evaluare Fise Rol");
            cbWait.SelectedIndex = cbActiune.SelectedIndex = 0;
            // The reports path shown in this label is also the folder that ButtonDeschideCale
            // opens.
            lbRapoarteRobot.Text = Extra.rapoartePath + "\\Robot";
        }

        private void CbActiune_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (!IsInitialized) return;
        }

        private void BtnStart_Click(object sender, RoutedEventArgs e)
        {
            Extra.getServerStatus();
            
            //Aici verific globals daca se face deja o solicitare pentru depunere
            if (cbCUI.Text == "")
            {
                MessageBox.Show("Nu ați selectat CUI-ul pentru care faceți cererea", "obdelix", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            // The checks below read their state from the MainWindow that hosts this control.
            MainWindow win = Window.GetWindow(this) as MainWindow;
            if (win.runStatus.solicitariRunning)
            {
                MessageBox.Show("Aveți solicitări în curs. După ce acestea se vor termina, sau le anulați, veți putea porni un alt robot.", "obdelix", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            if (win.listaRobot.hasRequestsRunning())
            {
                MessageBox.Show("Aveți un robot care nu a terminat de făcut solicitările la ANAF. După ce acesta va termina, sau îl anulați, veți putea porni un alt robot.", "obdelix", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Handlers above this control in the element tree receive the event; nothing is
            // started here.
            RaiseEvent(new RoutedEventArgs(tabRobot.StartRobot));
        }

        private void ButtonDeschideCale(object sender, RoutedEventArgs e)
        {
            // Creating the folder first means the open never points at a missing directory, even
            // before any report was written.
            if (!System.IO.Directory.Exists(lbRapoarteRobot.Text))
            {
                System.IO.Directory.CreateDirectory(lbRapoarteRobot.Text);
            }
            System.Diagnostics.Process.Start(lbRapoarteRobot.Text);
        }

        private void CbWait_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (!IsInitialized) return;
        }
    }
}
