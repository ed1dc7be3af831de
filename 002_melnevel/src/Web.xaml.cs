/*
 * Shows a browser window that loads a given URL once the browser is initialized. Each time the
 * main frame finishes loading, it reads the page source for an <a4109> element, whose text is a
 * comma list: luna, an, then one or more cui-nui pairs. For each well-formed pair it posts
 * certUid, cui, nui, luna and an to the getA4109 endpoint under the appUrl resource. The response
 * is written to Extra.semnarePath as F4109_cui_luna_an.xml. Message boxes then report any
 * successes and any failures.
 */
using CefSharp;
using System;
using System.Linq;
using System.Net;
using System.Windows;
using System.Windows.Controls;

namespace melnevel
{
    /// <summary>
    /// Interaction logic for Web.xaml
    /// </summary>
    public partial class Web : Window
    {
        /// <summary>
        /// Kept until Wb_IsBrowserInitializedChanged can load it.
        /// </summary>
        private string url;
        /// <summary>
        /// Raw text between &lt;a4109&gt; and &lt;/a4109&gt; from the last main-frame load that
        /// contained the tag.
        /// </summary>
        public string a4109;
        public Web(string _url)
        {
            url = _url;
            InitializeComponent();
           

            // Loading waits for this event because wb.Load is called only once
            // IsBrowserInitialized is true.
            wb.IsBrowserInitializedChanged += Wb_IsBrowserInitializedChanged;
            wb.DownloadHandler = new DownloadHandler();
            wb.FrameLoadEnd += Wb_FrameLoadEnd;
        }

        private void Wb_FrameLoadEnd(object sender, CefSharp.FrameLoadEndEventArgs e)
        {
            // Only the main frame triggers parsing, so loads of inner frames do not repeat the
            // uploads.
            if (e.Frame.IsMain)
            {
                wb.GetSourceAsync().ContinueWith(taskHtml => {
                    var html = taskHtml.Result;
                    bool generat = false;
                    bool eroare = false;
                    if (html.Contains("<a4109>"))
                    {
                        // 7 is the length of "<a4109>". For example, "x<a4109>a,b,c-d</a4109>"
                        // gives start 8 and length 15 - 1 - 7 = 7, which yields "a,b,c-d".
                        a4109 = html.Substring(html.IndexOf("<a4109>")+7, html.IndexOf("</a4109>")- html.IndexOf("<a4109>") - 7);
                        var arr = a4109.Split(',');
                        // At least luna, an and one pair are needed; a shorter list sends nothing
                        // and shows no message.
                        if (arr.Length>=3)
                        {
                            string luna = arr[0];
                            string an = arr[1];
                            for (int i = 2; i < arr.Length; i++)
                            {
                                var bn = arr[i].Split('-');
                                // A pair needs exactly one dash with text on both sides, so "c-d"
                                // passes while "c-", "c" and "c-d-e" are skipped.
                                if (bn.Length==2 && (bn[0]!="" && bn[1]!=""))
                                {
                                    string cui = bn[0];
                                    string nui = bn[1];
                                    System.Collections.Specialized.NameValueCollection nvc = new System.Collections.Specialized.NameValueCollection();
                                    nvc.Add("certUid", Extra.certUid);
                                    nvc.Add("cui", cui);
                                    nvc.Add("nui", nui);
                                    nvc.Add("luna", luna);
                                    nvc.Add("an", an);
                                    string fileName = "F4109_" + cui + "_" + luna + "_" + an + ".xml";
                                    // The file name is built from cui, luna and an, so a pair
                                    // whose values hold characters not allowed in file names is
                                    // skipped without any request.
                                    if (fileName.IndexOfAny(System.IO.Path.GetInvalidFileNameChars()) >= 0)
                                    {
                                        continue;
                                    }
                                    WebClient wc = new WebClient();
                                    string filePath = Extra.semnarePath + "\\" + fileName;
                                    // The server response is saved as is, one file per pair, into
                                    // the signing folder. A pair that fails is logged and the next
                                    // pair is still tried.
                                    try
                                    {
                                        byte[] response = wc.UploadValues(new Uri((String)Application.Current.FindResource("appUrl") + "/a4200/getA4109"), "POST", nvc);
                                        System.IO.File.WriteAllBytes(filePath, response);
                                        generat = true;
                                    }
                                    catch (Exception ex)
                                    {
                                        Extra.ev_log("A4109 " + cui + "-" + nui + " " + ex.ToString(), true);
                                        eroare = true;
                                    }
                                }
                            }
                        }
                        // Both flags can be set when some pairs succeed and others fail, in which
                        // case both messages appear.
                        if (generat)
                        {
                            MessageBox.Show("Au fost generate fișierele A4109 pentru NUI selectate. Acestea sunt în calea 'De Semnat'.", "obdelix", MessageBoxButton.OK, MessageBoxImage.Information);
                        }
                        if (eroare)
                        {
                            MessageBox.Show("A apărut o eroare la generarea unor fișiere A4109. Dacă problema persistă, contactați departamentul tehnic", "obdelix", MessageBoxButton.OK, MessageBoxImage.Error);
                        }
                      
                    }
                   
                });
            }
        }

        /// <summary>
        /// The event also fires when initialization is lost, so loading happens only on the change
        /// to true.
        /// </summary>
        private void Wb_IsBrowserInitializedChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (wb.IsBrowserInitialized)
            {
                wb.Load(url);
            }
        }
    }
}
