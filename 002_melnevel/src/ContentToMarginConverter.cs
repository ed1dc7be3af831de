using System.Globalization;
using System.Windows.Data;
using System.Windows;
using System.Windows.Controls;
using System;
namespace melnevel
{
  /// <summary>
  /// Turns a ContentPresenter's height into a negative right margin, so a 20-unit-high header
  /// yields Thickness(0,0,-20,0).
  /// </summary>
  public class ContentToMarginConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            //value este transmisă de ContentPresenter ca parametru
            //ActualHeight și ActualWidth și le putem folosi ca atare
            
            return new Thickness(0, 0, -((ContentPresenter)value).ActualHeight, 0);
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
