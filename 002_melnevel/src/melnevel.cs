/*
 * A dialog window that shows property/value rows in a grid and reports whether the user saved,
 * plus a WebClient subclass that configures each request. DynTable binds the caller's own list to
 * its grid rather than a copy. WebClient sets headers, cache policy and encoding once in its
 * constructors, then applies its timeout and keep-alive setting to every request the base class
 * builds.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Serialization;
using System.Threading;
using System.Windows;
using System.Windows.Forms;
using System.Windows.Controls;
using System.Windows.Documents;

using System.Net;
using System.Net.Mime;
using System.Net.NetworkInformation;
using System.Collections.ObjectModel;

using Microsoft.Win32;
using Microsoft.EntityFrameworkCore;

using Newtonsoft.Json;


using Xceed.Words.NET;
using Xceed.Document.NET;

using iTextSharp.text.pdf;

namespace melnevel
{
    internal class ListaVect : ObservableCollection<DocumentVect>
    {

    }
    public class Entity
    {
        public string prop { get; set; }
        public string val { get; set; }
    }
    /// <summary>
    /// Interaction logic for DynTable.xaml
    /// </summary>
    public partial class DynTable : Window
    {
        public List<Entity> list;
        public DynTable(List<Entity> list)
        {
            InitializeComponent();
            this.list = list;
            this.dgrid.ItemsSource = list;
        }

        private void btnSalvare_Click(object sender, RoutedEventArgs e)
        {
            // Setting DialogResult to true makes ShowDialog return true; the cancel handler leaves
            // it unset, so ShowDialog returns false there.
            DialogResult = true;
            Close();
        }

        private void btnAnulare_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }

    public class WebClient : System.Net.WebClient
    {
        /// <summary>
        /// Request timeout in milliseconds; the default of 75000 allows 75 seconds.
        /// </summary>
        public int _Timeout;

        public WebClient() {
            _Timeout = 75000;
            Headers["user-agent"] = "Mozilla/5.0 (Windows NT 10.0; Win64; x64; rv:58.0) Gecko/20100101 Firefox/58.0";
            CachePolicy = new System.Net.Cache.RequestCachePolicy(System.Net.Cache.RequestCacheLevel.NoCacheNoStore);
            Encoding = Encoding.UTF8;
        }
        public WebClient(int timeout)
        {
            _Timeout = timeout;
            Headers["user-agent"] = "Mozilla/5.0 (Windows NT 10.0; Win64; x64; rv:58.0) Gecko/20100101 Firefox/58.0";
            CachePolicy = new System.Net.Cache.RequestCachePolicy(System.Net.Cache.RequestCacheLevel.NoCacheNoStore);
            Encoding = Encoding.UTF8;
        }
        protected override WebRequest GetWebRequest(Uri uri)
        {
            // The cast assumes an HTTP or HTTPS address.
            HttpWebRequest w = (HttpWebRequest) base.GetWebRequest(uri);
            w.Timeout = _Timeout;
            // With keep-alive off, each request opens its own connection instead of reusing one.
            w.KeepAlive = false;
            return w;
        }
    }
}
