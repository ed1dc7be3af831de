/*
 * Date-range picker window that starts with the range from one month ago to now; accepting only
 * closes it, leaving the chosen dates in fltDeLa and fltPanaLa.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace melnevel
{
    /// <summary>
    /// Interaction logic for SelectieInterval.xaml
    /// </summary>
    public partial class SelectieInterval : Window
    {
        public SelectieInterval()
        {
            InitializeComponent();
            fltDeLa.SelectedDate = DateTime.Now.AddMonths(-1);
            fltPanaLa.SelectedDate = DateTime.Now;
        }

        private void BtnAccept_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
