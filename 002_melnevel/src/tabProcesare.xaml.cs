/*
 * Shows the progress of a long-running process and lets the user cancel it. Callers push the
 * current file name, progress counts or free text, and retry countdowns through the public
 * setters. Each setter marshals its update onto the UI thread with Dispatcher.Invoke, so they can
 * be called from worker threads. Cancelling asks for confirmation, disables the button and raises
 * the bubbling Anulare routed event, which ancestors subscribe to through AnulareEventHandler.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace melnevel
{
    /// <summary>
    /// Interaction logic for tabProcesare.xaml
    /// </summary>
    public partial class tabProcesare : UserControl
    {
        public static readonly RoutedEvent Anulare = EventManager.RegisterRoutedEvent("Anulare", RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(tabSemnare));

        public string try_cnt;
        public string try_minsec;
        public string nume_proces;

        public tabProcesare()
        {
            InitializeComponent();
            // XAML bindings in this control resolve against the control's own members.
            DataContext = this;
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            
            if (MessageBox.Show("Sunteți sigur că doriți întreruperea procesului '"+nume_proces+"' ?", "Întrerupere proces", MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes)
            {
                // Disabling the button after confirmation keeps a second Anulare from being raised
                // while the first cancel is handled.
                btnAnulare.Content = "Se anulează...";
                btnAnulare.IsEnabled = false;
                RoutedEventArgs newEventArgs = new RoutedEventArgs(tabProcesare.Anulare);
                RaiseEvent(newEventArgs);
            }
        }

        /// <summary>
        /// CLR wrapper over AddHandler/RemoveHandler so the routed event can be subscribed with +=
        /// and removed with -=.
        /// </summary>
        public event RoutedEventHandler AnulareEventHandler
        {
            add { AddHandler(tabProcesare.Anulare, value); }
            remove { RemoveHandler(tabProcesare.Anulare, value); }
        }

        public void setCurrentFile(string fn)
        {
            this.Dispatcher.Invoke(() => {
                tbFileName.Text = fn;
            });
        }

        public void setProgres(int total, int procesate)
        {
            // Passing -1 for opis keeps the 4200 part out of the summary text, because only a
            // positive opis selects that branch.
            setProgres(total, procesate, 0, true, -1);
        }

        public void setProgres(int total, int procesate, int erori, bool withSummary)
        {
            setProgres(total, procesate, erori, withSummary, -1);
        }

        public void setProgres(int total, int procesate, int erori, bool withSummary, int opis)
        {
            
            // Invoke is synchronous, so the caller waits until the UI has applied the values.
            this.Dispatcher.Invoke(() =>
            {
                pbProgres.Maximum = total;
                pbProgres.Value = procesate;
                pbProgres.IsIndeterminate = false;
                if (withSummary)
                {
                    if (opis > 0)
                    {
                        // Remaining is total minus procesate; for example total 10, procesate 4,
                        // opis 3 and erori 1 give "Total: 10, din care opis 4200: 3. Rămase: 6.
                        // Erori: 1."
                        tbProgres.Text = "Total: " + total.ToString() + ", din care opis 4200: " + opis.ToString() + ". Rămase: " + Convert.ToString(total - procesate) + ". Erori: " + erori.ToString() + ".";
                    }
                    else
                    {
                        tbProgres.Text = "Total: " + total.ToString() + ". Rămase: " + Convert.ToString(total - procesate) + ". Erori: " + erori.ToString() + ".";
                    }
                }
                else
                {
                    // Without a summary the bar switches to indeterminate mode, overriding the
                    // IsIndeterminate = false set above.
                    tbProgres.Text = "Acțiune în derulare...";
                    pbProgres.IsIndeterminate = true;
                }
            });
        }

        public void setProgres(string t)
        {
            this.Dispatcher.Invoke(() => {
                tbProgres.Text = t;
            });
        }

        public void setRetry(int current, int max, int timeleft)
        {
            this.Dispatcher.Invoke(() => {
                // The retry group box is made visible on a retry update and is not hidden again
                // anywhere in this class.
                gbErori.Visibility = System.Windows.Visibility.Visible;
                tbTryCnt.Text = "Aceasta este încercarea " + current.ToString() + " din " + max.ToString() + ".";
                tbTryTime.Text = "Următoarea încercare în ";
                // Splits the seconds into whole minutes and a remainder: timeleft 125 gives min 2
                // and sec 5, shown as "2 minute și 5 secunde."; timeleft 61 uses the singular
                // forms, "1 minut și o secundă."
                int min = (int)Math.Floor((decimal)timeleft / (decimal)60);
                int sec = timeleft - 60 * min;
                if (min == 1)
                {
                    tbTryTime.Text += min.ToString() + " minut și ";
                }
                else
                {
                    tbTryTime.Text += min.ToString() + " minute și ";
                }
                if (sec == 1)
                {
                    tbTryTime.Text += "o secundă.";
                }
                else
                {
                    tbTryTime.Text += sec.ToString() + " secunde.";
                }

            });
        }
    }
}
