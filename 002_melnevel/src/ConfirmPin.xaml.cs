using System.Windows;

namespace melnevel
{
  /// <summary>
  /// Asks the certificate PIN again before signing other PDFs: true only when it equals the PIN
  /// given at login. Cancel or closing the window leaves the result false.
  /// </summary>
  public partial class ConfirmPin : Window
  {
    public ConfirmPin()
    {
      InitializeComponent();
    }
    private void Button_Click(object sender, RoutedEventArgs e)
    {
      DialogResult = tbPin.Password == Extra.certpin;
      Close();
    }
  }
}
