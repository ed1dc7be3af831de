/*
 * Finds companies whose earlier D100 declarations all carry zero sums, lists them in a grid, and
 * writes empty D100 XML declarations for the companies the user selects. The constructor starts
 * getList on a background task. getList fetches a per-company vector from the server, then reads
 * declarations from files (XML directly, anything else through the PDF extractor). It collects the
 * companies that qualify and adds them to the bound list on the UI thread. Row selection and the
 * row checkboxes are kept in step through the chk flag, and Button_Click generates one file per
 * checked Document.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Data;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Mail;
using System.Security;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Input;

namespace melnevel
{
    public partial class GD100 : Window
    {
        /// <summary>
        /// Collection shown by the grid through the cvsd100 view source; rows are added to it only
        /// on the UI thread, and it never holds two Documents with the same cui.
        /// </summary>
        ListaDocumenteG ld;
        CollectionViewSource cvsd100;
        /// <summary>
        /// Either a folder to scan recursively or one of the markers "4S" (archive and filed
        /// folders, D100 files only) and "4SVECTOR" (no files, companies taken from
        /// Extra.cuiNuiInfo).
        /// </summary>
        string path;
        /// <summary>
        /// 0 selects the zero-sum D100 search and enables generation; 1 selects the D205 list built
        /// from 2023 D100 files and hides the generate button.
        /// </summary>
        int tip;
        /// <summary>
        /// Quarter month (3, 6, 9 or 12 in the branches below) and year of the declaration to
        /// generate; prevAn is an minus one.
        /// </summary>
        int luna, an, prevAn;
        string subj;
        /// <summary>
        /// _an must parse as an integer, otherwise Convert.ToInt32 throws before the load starts.
        /// For any other tip value subj stays null and the heading ends up empty.
        /// </summary>
        public GD100(string _path,int _tip, int _luna, string _an)
        {
            InitializeComponent();
            ld = new ListaDocumenteG();
            cvsd100 = (CollectionViewSource)this.FindResource("cvsd100");
            cvsd100.Source = ld;

            path = _path;
            tip = _tip;
            luna = _luna;
            an = Convert.ToInt32(_an);
            prevAn = an - 1;

            if(tip==0)
            {
                subj = "Lista companiilor găsite în declarațiile D100 anterioare cu sume 0:";
            }
            if (tip == 1)
            {
                subj = "Lista necesar D205 pe baza declaratiilor D100 din 2023";
                btnGen.Visibility = Visibility.Hidden;
            }
            // The wait cursor and the heading are reset only in the continuation, which runs after
            // getList finishes whether or not it failed, because getList catches its own
            // exceptions.
            Mouse.OverrideCursor = Cursors.Wait;
            // getList runs off the UI thread, so every change it makes to ld or to controls goes
            // through the Dispatcher.
            Task t = new Task(() => { getList(); });
            t.ContinueWith((_) =>
            {
                Application.Current.Dispatcher.Invoke(() =>
                {
                    tbSubject.Text = subj;
                    Mouse.OverrideCursor = null;
                });
            });
            t.Start();
        }

        /// <summary>
        /// Makes the checkboxes mirror the grid selection: every chk is cleared, then only the
        /// currently selected rows are checked.
        /// </summary>
        private void DataGridRow_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            ld.checkAll(false);
            foreach(object ob in dgridd100.SelectedItems)
            {
                ((Document)ob).chk = true;
            }
        }

        /// <summary>
        /// Select-all header checkbox: checkAll(true) checks every Document and yields them, and
        /// each one is added to the grid selection; unchecking clears both the selection and every
        /// chk.
        /// </summary>
        private void chkSelectAllSpv_Click(object sender, RoutedEventArgs e)
        {
            var chk = (CheckBox)e.Source;
            dgridd100.SelectedItems.Clear();
            if (chk.IsChecked == true)
            {
                foreach (Document nd in ld.checkAll(true))
                {
                    dgridd100.SelectedItems.Add(nd);
                }
            }
            else
            {
                ld.checkAll(false);
            }
        }
        /// <summary>
        /// The checkbox binding has already flipped chk on the clicked Document when this runs. The
        /// new selection is therefore the clicked row only if it is now checked, plus every other
        /// row that is selected or checked. The selection is then rebuilt from that list.
        /// </summary>
        private void CheckBox_Click(object sender, RoutedEventArgs e)
        {
            var chk = (CheckBox)sender;
            var clickedItem = chk.DataContext as Document;

            var row = DataGridRow.GetRowContainingElement((chk.TemplatedParent as ContentPresenter).Parent as DataGridCell);

            List<Document> lst = new List<Document>();

            foreach (Document nd in ld)
            {
                if (nd == clickedItem)
                {
                    if (nd.chk)
                        lst.Add(nd);
                }
                else
                {
                    if (dgridd100.SelectedItems.Contains(nd) || nd.chk)
                        lst.Add(nd);
                }
            }
            // Clearing before re-adding lets an unchecked row drop out of the selection; the
            // Contains test keeps an item from being added twice.
            dgridd100.SelectedItems.Clear();
            foreach (Document nd in lst)
            {
                if(!dgridd100.SelectedItems.Contains(nd))
                dgridd100.SelectedItems.Add(nd);
            }

            
        }

        void getList()
        {
            try
            {
                // The filter fields are fixed: month "12", the current calendar year and empty
                // cui, name, responsible and state, whatever luna and an are.
                var data = new NameValueCollection();

                data.Add("luna", "12");
                data.Add("an", DateTime.Now.Year.ToString());
                data.Add("certUid", Extra.certUid);
                data.Add("cui", "");
                data.Add("denumire", "");
                data.Add("responsabil", "");
                data.Add("stare", "");

                var wb = new WebClient();
                wb.Headers[HttpRequestHeader.ContentType] = "application/x-www-form-urlencoded";
                var response = wb.UploadValues(new Uri((string)Application.Current.FindResource("appUrl")+ "/getvector"), data);
                String[] delim = new String[] { "$$$" };
                // The reply is split into records on "$$$" and each record into fields on "###".
                // Only records with exactly 15 fields become DocumentVect entries, and a reply
                // with no "$$$" separator yields an empty vector.
                String[] arr = Encoding.UTF8.GetString(response).Split(delim, StringSplitOptions.None);
                List<DocumentVect> vect = new List<DocumentVect>();
                if (arr.Length > 1)
                {
                    foreach (string str in arr)
                    {
                        string[] delim2 = new String[] { "###" };
                        string[] xt = str.Split(delim2, StringSplitOptions.None);
                        if (xt.Length == 15)
                        {
                            Application.Current.Dispatcher.Invoke(() =>
                            {
                                vect.Add(new DocumentVect(xt[0], xt[1], xt[2], xt[3], xt[4], xt[5], xt[6], xt[7], xt[8], xt[9], xt[10], xt[11], xt[12], xt[13], xt[14]));
                            });
                        }
                    }
                }
                List<string> cuSume = new List<string>();
                List<Document> lista = new List<Document>();
                List<string> files = new List<string>();
                // When true, only files whose upper-cased path contains "D100" are parsed.
                bool onlyD100 = false;
                if (path != "4SVECTOR")
                {
                    if (path == "4S")
                    {
                        onlyD100 = true;
                        // An empty archive path skips that folder; the filed-documents folder is
                        // always scanned in "4S" mode.
                        if (Extra.arhivarePath != "")
                        {
                            files.AddRange(Directory.EnumerateFiles(Extra.arhivarePath, "*.*", SearchOption.AllDirectories).ToList());
                        }
                        files.AddRange(Directory.EnumerateFiles(Extra.depusePath, "*.*", SearchOption.AllDirectories).ToList());
                    }
                    else
                    {
                        files = Directory.EnumerateFiles(path, "*.*", SearchOption.AllDirectories).ToList();
                    }
                }
                int xcnt = 0;

                // Upper-cased file paths are matched against month+year substrings of the earlier
                // quarters back to the previous December. Each single-digit month appears both
                // with and without a leading zero. Example: luna 6, an 2024 gives "032024",
                // "32024", "122023", "092023" and "92023". Any other luna leaves the list empty,
                // so with tip 0 in "4S" mode no file passes.
                var PrevlunaD100 = new List<string>();
                string prevAnStr = prevAn.ToString();
                if (luna == 3)
                {
                    PrevlunaD100.Add("12" + prevAnStr);
                    PrevlunaD100.Add("09" + prevAnStr);
                    PrevlunaD100.Add("9" + prevAnStr);
                    PrevlunaD100.Add("06" + prevAnStr);
                    PrevlunaD100.Add("6" + prevAnStr);
                }
                if (luna == 6)
                {
                    PrevlunaD100.Add("03" + an.ToString());
                    PrevlunaD100.Add("3" + an.ToString());
                    PrevlunaD100.Add("12" + prevAnStr);
                    PrevlunaD100.Add("09" + prevAnStr);
                    PrevlunaD100.Add("9" + prevAnStr);
                }
                if (luna == 9)
                {
                    PrevlunaD100.Add("06" + an.ToString());
                    PrevlunaD100.Add("6" + an.ToString());
                    PrevlunaD100.Add("03" + an.ToString());
                    PrevlunaD100.Add("3" + an.ToString());
                    PrevlunaD100.Add("12" + prevAnStr);
                }
                if (luna == 12)
                {
                    PrevlunaD100.Add("09" + an.ToString());
                    PrevlunaD100.Add("9" + an.ToString());
                    PrevlunaD100.Add("06" + an.ToString());
                    PrevlunaD100.Add("6" + an.ToString());
                    PrevlunaD100.Add("03" + an.ToString());
                    PrevlunaD100.Add("3" + an.ToString());
                    PrevlunaD100.Add("12" + prevAnStr);
                }
                bool gasit = false;
                foreach (string file in files)
                {

                    xcnt++;
                    // Reset per file because the inner loop only ever sets it to true.
                    gasit = false;
                    // Progress text goes into the heading while files are read; the continuation
                    // in the constructor replaces it with subj at the end.
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        tbSubject.Text = "Procesare fisier " + xcnt.ToString() + " din " + files.Count.ToString();
                    });

                    if (onlyD100 && !file.ToUpper().Contains("D100"))
                        continue;

                    // The period filter applies only to tip 0 in "4S" mode; plain folders are
                    // scanned in full.
                    if (onlyD100 && tip == 0)
                    {
                        foreach (string str in PrevlunaD100)
                        {
                            if (file.ToUpper().Contains(str))
                            {
                                gasit = true;
                                break;
                            }
                        }
                        if (!gasit)
                            continue;
                    }

                    Document nd = new Document();
                    // Files with an .xml extension are parsed directly; any other file goes
                    // through getXmlFromPdf first. A file that throws while being parsed is
                    // skipped without logging.
                    try
                    {
                        if (Path.GetExtension(file).ToLower() == ".xml")
                        {
                            Extra.getXmlFromDoc(nd, file, null);
                        }
                        else
                        {
                            Extra.getXmlFromDoc(nd, "", Extra.getXmlFromPdf(file, ""));
                        }
                    }
                    catch { continue; }

                    // For tip 1 a qualifying D100 goes straight into ld, still deduplicated by
                    // cui. This branch does not use cuSume, the contact lookup or the vector.
                    if (tip == 1)
                    {
                        if (nd.tip == "D100" && nd.hasd604cod > 0 && nd.an == "2023")
                        {
                            Application.Current.Dispatcher.Invoke(() =>
                            {
                                if (ld.Where(xd => xd.cui == nd.cui).Count() == 0)
                                {
                                    ld.Add(nd);
                                }
                            });
                        }
                    }
                    else
                    {
                        // A company with a nonzero D100 sum in either year goes into cuSume. It is
                        // excluded at the end even if other files for it had zero sums, because
                        // the filter runs only after every file has been read.
                        if (nd.tip == "D100" && nd.hasd100suma > 0 && (nd.an == prevAnStr || nd.an == an.ToString()))
                        {
                            if(!cuSume.Contains(nd.cui))
                                cuSume.Add(nd.cui);
                        }

                        // Only companies known to Extra.cuiNuiInfo are considered, and that lookup
                        // supplies the responsible person.
                        if (Extra.cuiNuiInfo != null && Extra.cuiNuiInfo.cuiInfo != null && Extra.cuiNuiInfo.cuiInfo.ContainsKey(nd.cui))
                        {
                            nd.responsabilintern = Extra.cuiNuiInfo.cuiInfo[nd.cui].persoanaContact;
                            nd.tipimpozit = "";

                            // Only the first vector record for the cui is used because of the
                            // break. A non-empty d101 is checked after d100, so it wins and gives
                            // "Profit". A cui with no record, or with both fields empty, keeps an
                            // empty tipimpozit and is not listed.
                            foreach (DocumentVect v in vect.Where(x => x.cui == nd.cui))
                            {
                                if (v.d100 != "")
                                {
                                    nd.tipimpozit = "Micro";
                                }
                                if (v.d101 != "")
                                {
                                    nd.tipimpozit = "Profit";
                                }
                                break;
                            }
                            if (nd.tipimpozit != "")
                            {
                                if (nd.an.ToUpper()== prevAnStr.ToUpper() && nd.tip == "D100")
                                {
                                    lista.Add(nd);
                                }
                                else
                                {
                                    lista.Add(nd);
                                }

                            }
                        }
                    }
                }

                // In vector mode files is empty, so every company in cuiInfo is listed with an
                // empty tax type. cuSume stays empty, so none of them is filtered out.
                if (path == "4SVECTOR")
                {
                    foreach (var kv in Extra.cuiNuiInfo.cuiInfo)
                    {
                        Document nd = new Document();
                        nd.cui = kv.Key;
                        nd.denumire = kv.Value.denumire;
                        nd.responsabilintern = kv.Value.persoanaContact;
                        nd.tipimpozit = "";
                        lista.Add(nd);
                    }
                }

                // The final merge runs on the UI thread because ld is bound to the grid. A cui
                // already in ld or found in cuSume is skipped, so several zero-sum files of one
                // company give a single row.
                Application.Current.Dispatcher.Invoke(() =>
                {
                    foreach (Document nd in lista)
                    {
                        if (!cuSume.Contains(nd.cui) && ld.Where(xd => xd.cui == nd.cui).Count() == 0)
                        {
                            ld.Add(nd);
                        }
                    }
                    // Sorting on the first column goes through DataGrid's non-public PerformSort
                    // via reflection. If the method is not found, only the column's sort direction
                    // indicator is set.
                    var method = typeof(DataGrid).GetMethod("PerformSort", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
                    dgridd100.Columns[0].SortDirection = System.ComponentModel.ListSortDirection.Ascending;
                    if (method != null)
                        method.Invoke(dgridd100, new object[] { dgridd100.Columns[0] });
                });
                
            }
            catch (Exception er)
            {
                // Errors are logged with the full exception text and the user gets a generic
                // message; ld keeps whatever rows were added before the failure.
                Extra.ev_log("getList d100 " + er.ToString(), true);
                MessageBox.Show("A apărut o eroare la procesarea acțiunii. Vă rugăm să contactați departamentul tehnic.");
            }
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Same request and record parsing as in getList.
                var data = new NameValueCollection();

                data.Add("luna", "12");
                data.Add("an", DateTime.Now.Year.ToString());
                data.Add("certUid", Extra.certUid);
                data.Add("cui", "");
                data.Add("denumire", "");
                data.Add("responsabil", "");
                data.Add("stare", "");

                var wb = new WebClient();
                wb.Headers[HttpRequestHeader.ContentType] = "application/x-www-form-urlencoded";
                var response = wb.UploadValues(new Uri((string)Application.Current.FindResource("appUrl") + "/getvector"), data);
                String[] delim = new String[] { "$$$" };
                String[] arr = Encoding.UTF8.GetString(response).Split(delim, StringSplitOptions.None);
                List<DocumentVect> vect = new List<DocumentVect>();
                if (arr.Length > 1)
                {
                    foreach (string str in arr)
                    {
                        string[] delim2 = new String[] { "###" };
                        string[] xt = str.Split(delim2, StringSplitOptions.None);
                        if (xt.Length == 15)
                        {
                            Application.Current.Dispatcher.Invoke(() =>
                            {
                                vect.Add(new DocumentVect(xt[0], xt[1], xt[2], xt[3], xt[4], xt[5], xt[6], xt[7], xt[8], xt[9], xt[10], xt[11], xt[12], xt[13], xt[14]));
                            });
                        }
                    }
                }


                // Template with placeholders {0} to {13}. {8}, {9} and {10} are whole optional
                // attributes (telefon, fax, mail), and {11}, {12} and {13} fill cod_oblig,
                // scadenta and nr_evid. Every amount is fixed at zero.
                string f = "<?xml version=\"1.0\"?>\r\n<declaratie100\r\nluna=\"{0}\" an=\"{1}\"\r\nd_anulare=\"0\"\r\nd_succ=\"0\"\r\nd_dizolv=\"0\"\r\nnume_declar=\"{2}\"\r\nprenume_declar=\"{3}\"\r\nfunctie_declar=\"{4}\"\r\ncui=\"{5}\"\r\nden =\"{6}\"\r\nadresa=\"{7}\"\r\n{8} {9} {10}\r\ntotalPlata_A=\"0\"\r\nxmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\"\r\nxsi:schemaLocation=\"mfp:anaf:dgti:d100:declaratie:v2 D100.xsd\" xmlns=\"mfp:anaf:dgti:d100:declaratie:v2\">\r\n<obligatie cod_oblig=\"{11}\"\r\n    cod_bugetar=\"5503XXXXXX\"\r\n    scadenta=\"{12}\"\r\n    nr_evid=\"{13}\"\r\n    suma_bonif=\"0\" suma_dat=\"0\" suma_ded=\"0\" suma_plata=\"0\" suma_rest=\"0\"/>\r\n </declaratie100>\r\n";


                int cntok = 0;
                // Only checked rows are generated, whatever the grid selection is; cntok counts
                // them to choose the closing message.
                foreach (Document nd in ld.Where(c => c.chk))
                {
                    cntok++;
                    string[] data1 = new string[15];
                    data1[0] = luna.ToString();
                    data1[1] = an.ToString();
                    // SecurityElement.Escape replaces XML special characters so the values can sit
                    // inside double-quoted attributes.
                    data1[2] = SecurityElement.Escape(nd.nume_declar);
                    data1[3] = SecurityElement.Escape(nd.prenume_declar);
                    data1[4] = SecurityElement.Escape(nd.functie_declar);
                    data1[5] = SecurityElement.Escape(nd.cui);
                    data1[6] = SecurityElement.Escape(nd.denumire);
                    data1[7] = SecurityElement.Escape(nd.adresaD);
                    data1[8] = "telefon=\"" + SecurityElement.Escape(nd.telefon) + "\"";
                    data1[9] = "fax=\"" + SecurityElement.Escape(nd.fax) + "\"";
                    data1[10] = "mail=\"" + SecurityElement.Escape(nd.mail) + "\"";
                    // A Micro row gets obligation code 121 and every other row, including an empty
                    // tax type, gets 103.
                    if (nd.tipimpozit == "Micro")
                        data1[11] = "121";
                    else
                        data1[11] = "103";

                    string _data = "";
                    string _nrevid = "";
                    // Two-digit year, for example 2024 gives "24". For luna 3, 6 or 9 the due date
                    // is the 25th of the following month, and for 12 it is 25 June of the next
                    // year. _data is DDMMYY and _nrevid is MMYY. With any other luna, scadenta and
                    // these two parts stay empty.
                    string _an = (an % 100).ToString("00");
                    if (luna == 3)
                    {
                        data1[12] = "25.04." + an.ToString();
                        _data = "2504" + _an;
                        _nrevid = "03" + _an;
                    }
                    if (luna == 6)
                    {
                        data1[12] = "25.07." + an.ToString();
                        _data = "2507" + _an;
                        _nrevid = "06" + _an;
                    }
                    if (luna == 9)
                    {
                        data1[12] = "25.10." + an.ToString();
                        _data = "2510" + _an;
                        _nrevid = "09" + _an;
                    }
                    if (luna == 12)
                    {
                        data1[12] = "25.06." + (an + 1).ToString();
                        _data = "2506" + ((an + 1) % 100).ToString("00");
                        _nrevid = "12" + _an;
                    }

                    // nr_evid is the concatenation followed by the digit sum of the concatenation,
                    // keeping only its last two digits when it exceeds 99. Example: Micro, luna 3,
                    // an 2024 gives "101210103242504240000", whose digits add to 32, so nr_evid is
                    // "10121010324250424000032". A sum under 10 appends a single digit.
                    string _temp = "10" + data1[11] + "01" + _nrevid + _data + "0000";
                    int _calc = 0;
                    for (int i = 0; i < _temp.Length; i++)
                        _calc += Convert.ToInt32(_temp[i].ToString());
                    string __temp = _calc.ToString();
                    if (_calc > 99)
                        _temp += __temp.Substring(__temp.Length - 2);
                    else
                        _temp += __temp;
                    data1[13] = _temp;

                    // Empty contact fields drop the whole attribute rather than writing an empty
                    // value.
                    if (nd.telefon=="")
                        data1[8] = "";
                    if (nd.fax == "")
                        data1[9] = "";
                    if (nd.mail == "")
                        data1[10] = "";
                    string doc = String.Format(f, data1);
                    // The file name is name_cui_D100GOL_ followed by a two-digit month and the
                    // year, for example "..._D100GOL_032024.xml". The name is not escaped for path
                    // characters, and an existing file with the same name is overwritten.
                    File.WriteAllText(Extra.semnarePath + "\\" + nd.denumire + "_" + nd.cui + "_D100GOL_" + luna.ToString("00") + an.ToString() + ".xml", doc);
                }
                // The window closes only after at least one file was written; an exception partway
                // leaves the files already written in place.
                if (cntok > 0)
                {
                    MessageBox.Show("Au fost generate declaratiile D100 goale pentru companiile selecte. Sunt salvate în calea pentru semnare. Puteți continua cu procesul de semnare.");
                    this.Close();
                }
                else
                {
                    MessageBox.Show("Nu ați selectat nici o companie pentru a genera D100");
                }
            }
            catch (Exception er)
            {
                Extra.ev_log("generare d100 " + er.ToString(), true);
                MessageBox.Show("A apărut o eroare la procesarea acțiunii. Vă rugăm să contactați departamentul tehnic.");
            }
        }

        /// <summary>
        /// The preview lists every row in ld, checked or not, one line each in the order of the
        /// underlying collection, and shows it modally in a Raport window.
        /// </summary>
        private void Button_PrintList(object sender, RoutedEventArgs e)
        {
            FlowDocument fd = new FlowDocument();

            Paragraph p = new Paragraph();
            p.Inlines.Add(new Bold(new Run("Previzualizare generare D100 goale")));
            p.FontSize = 14;
            p.Margin = new Thickness(1, 4, 1, 4);
            fd.Blocks.Add(p);

            p = new Paragraph();
            p.Inlines.Add(new Run("Responsabil - Denumire - CUI - Tip Impozit\n\n"));
            foreach (Document nd in ld){
                p.Inlines.Add(new Run(nd.responsabilintern+" " + nd.denumire+" "+nd.cui+" "+nd.tipimpozit+"\n"));
            }
            p.FontSize = 14;
            fd.Blocks.Add(p);
            
            Raport r = new Raport(false, "", false, "");
            r.setRap(fd);
            r.ShowDialog();
        }
    }
}
