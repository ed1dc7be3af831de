namespace melnevel
{
    public partial class MainWindow : System.Windows.Window
    {
        /// <summary>
        /// One lock per list, passed to EnableCollectionSynchronization in the constructor.
        /// </summary>
        static object _lockLR = new object();
        static object _lockLS = new object();
        static object _lockLF = new object();
        static object _lockQD = new object();
        public static bool? tokenOk = null;

    }
}
