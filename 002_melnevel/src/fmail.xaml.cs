/*
 * A mail-composing window. The constructor fills the subject, recipients and a default message. On
 * send, a check box decides whether the body comes from the checked radio button in a group or
 * from the free-text box. The text is then sent as plain text through the SMTP client from Extra,
 * with a sender address read from the current user's registry. On failure the window shows an
 * error, closes and logs the exception; on success it confirms and closes. Two click handlers
 * switch which of the text box and the radio-button group is visible.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace melnevel
{
    /// <summary>
    /// Interaction logic for fmail.xaml
    /// </summary>
    public partial class FMail : Window
    {
        public FMail(string subiect, string destinatar, string default_msg)
        {
            InitializeComponent();

            tbSubiect.Text = subiect;
            tbDestinatar.Text = destinatar;
            tbRaspuns.Text = default_msg;
        }

        private void BtnSend_Click(object sender, RoutedEventArgs e)
        {
            string msg = "";
            if (cbPredef.IsChecked == true)
            {
                // Only direct visual children of spGbRaspuns are checked. If none is checked, msg
                // stays empty; if several are checked, the last one in child order wins.
                var childCount = VisualTreeHelper.GetChildrenCount(this.spGbRaspuns);
                for (int i = 0; i < childCount; i++)
                {
                    var child = (Visual)VisualTreeHelper.GetChild(this.spGbRaspuns, i);

                    if (child is RadioButton)
                    {
                        if ((child as RadioButton).IsChecked == true)
                        {
                            msg = (child as RadioButton).Content as string;
                        }
                    }
                }
            }
            else
            {
                msg = tbRaspuns.Text;
            }
            try
            {
                // Any exception from here through Send is handled by the single catch below,
                // including a bad address or a failed connection.
                var email = (string)Microsoft.Win32.Registry.GetValue("HKEY_CURRENT_USER\\Software\\obdelix", "4200user", "");

                

                using (var client = Extra.getSmtpClient())
                {
                    var message = new MimeKit.MimeMessage();
                    message.Subject = tbSubiect.Text;
                    message.From.Add(new MimeKit.MailboxAddress("", email.Trim()));
                    // Several recipients are separated by ';', and each part is trimmed before it
                    // is added; empty parts are skipped.
                    foreach (var dest in tbDestinatar.Text.Split(';'))
                        if (dest.Trim() != "")
                            message.To.Add(new MimeKit.MailboxAddress("", dest.Trim()));

                    message.Body = new MimeKit.TextPart("plain")
                    {
                        Text = msg
                    };
                    client.Send(message);
                    client.Disconnect(true);
                }
            }
            catch (System.Exception ex)
            {
                MessageBox.Show("A apărut o eroare la trimiterea mailului. Verificați dacă ați introdus corect datele serverului de mail.",
                                "obdelix", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                // The window is closed before the exception text is logged with Extra.ev_log.
                Close();
                Extra.ev_log("trimite_mail " + ex.ToString(), true);
                return;
            }

            MessageBox.Show("Mesajul a fost trimis!", "obdelix", MessageBoxButton.OK, MessageBoxImage.Information);
            Close();
        }

        private void BtnCancel_Click(object sender, RoutedEventArgs e) => Close();

        /// <summary>
        /// These two handlers keep the text box and the radio-button group mutually exclusive on
        /// screen.
        /// </summary>
        private void CbPredef_Click(object sender, RoutedEventArgs e)
        {
            tbRaspuns.Visibility = Visibility.Hidden;
            gbRaspuns.Visibility = Visibility.Visible;
        }

        private void CbManual_Click(object sender, RoutedEventArgs e)
        {
            tbRaspuns.Visibility = Visibility.Visible;
            gbRaspuns.Visibility = Visibility.Hidden;
        }
    }
}
