/*
 * Declares the fields shared by the Termene.ro tab's partial files. On construction it shows the
 * stored CUI, locking the field when the CUI is longer than one character, and sets the download
 * folder.
 */
using System.Windows;
using System.Windows.Controls;

namespace melnevel
{
    /// <summary>
    /// Interaction logic for tabTermene.xaml
    /// </summary>
    public partial class tabTermene : UserControl
    {
        private TabControl p;
        private MainWindow mw;
        private string cui;
        public tabTermene()
        {
            InitializeComponent();
            tbCUI.Text = Extra.cui;
            if (Extra.cui.Length > 1) tbCUI.IsReadOnly = true;
            lbDescarcarePath.Text = Extra.rapoartePath + "\\Termene.ro";
        }
    }
}
