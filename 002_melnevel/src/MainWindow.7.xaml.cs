namespace melnevel
{
    public partial class MainWindow : System.Windows.Window, System.Windows.Markup.IComponentConnector, System.Windows.Markup.IStyleConnector
    {
        static object _lockLR = new object();
        static object _lockLS = new object();
        static object _lockLF = new object();
        static object _lockQD = new object();
        public static bool? tokenOk = null;

    }
}
