/*
 * Dialog that sends the code and e-mail address from its constructor to the app's confirmemail
 * endpoint as soon as it loads, then asks the user to type the code back. The dialog result is
 * true only when the typed text equals that code. If the send fails, the user sees a message and
 * the dialog ends with false.
 */
using System.Windows;
using System.Windows.Controls;

namespace melnevel
{
  public partial class ConfirmCode : Window
  {
    private string cod, mail;
    public ConfirmCode(string _cod, string _mail)
    {
      InitializeComponent();
      cod = _cod;
      mail = _mail;
    }
    private void Button_Click(object sender, RoutedEventArgs e)
    {
      // The comparison is exact and case-sensitive, so extra spaces make it fail.
      if (cod == tbCod.Text)
        DialogResult = true;
      else
        DialogResult = false;
      Close();
    }

    private void Window_Loaded(object sender, RoutedEventArgs e)
    {
      WebClient wb = new WebClient();
      wb.Encoding = System.Text.Encoding.UTF8;
      System.Collections.Specialized.NameValueCollection val = new System.Collections.Specialized.NameValueCollection();
      val.Add("mail", mail);
      val.Add("cod", cod);
      wb.CachePolicy = new System.Net.Cache.RequestCachePolicy(System.Net.Cache.RequestCacheLevel.NoCacheNoStore);
      try
      {
        // The base address comes from the "appUrl" application resource; a missing resource also
        // lands in the catch below.
        wb.UploadValues((string)Application.Current.FindResource("appUrl")+ "/api/confirmemail", "POST", val);
      }
      catch (System.Exception)
      {
        MessageBox.Show("A aparut o problema la conectarea spre infrastrctura 4S. Va rugam sa reincercati", "obdelix");
        DialogResult = false;
        Close();
      }
    }
  }
}
