/*
 * Defines the observable collection type that holds the Mesaj items shown in the message window.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;

namespace melnevel
{
    public class ListaMesaje : ObservableCollection<Mesaj>
    {
        public ListaMesaje() : base() { }
    }
}
