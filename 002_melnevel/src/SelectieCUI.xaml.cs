/*
 * Lets the user move CUI entries and responsabil names between source and destination list boxes,
 * then turns the chosen entries into the request dictionary mw.listaSpv.listaCereri. The caller
 * fills srcAvailable before the window renders; the first render copies it into lbCuiSrc, and the
 * search box rebuilds lbCuiSrc from it. Each move creates new ListBoxItems with the same Content
 * and Tag, because a WPF item can belong to only one list box. Duplicates are detected by
 * comparing Content text. The dictionary starts empty, stays empty on cancel, and only the confirm
 * button fills it.
 */
using System;
using System.ComponentModel;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Diagnostics;

namespace melnevel
{
    /// <summary>
    /// Interaction logic for SelectieCUI.xaml
    /// </summary>
    public partial class SelectieCUI : Window
    {
        /// <summary>
        /// Main window whose listaSpv.listaCereri receives the confirmed CUIs.
        /// </summary>
        private MainWindow mw;
        /// <summary>
        /// All selectable CUI items, with Content for display and Tag holding the CUI string; read
        /// on the first render and on each search keystroke, and never changed here.
        /// </summary>
        public List<ListBoxItem> srcAvailable = new List<ListBoxItem>();

        public SelectieCUI(MainWindow mw)
        {
            this.mw = mw;
            // Replaces the dictionary at construction, so earlier requests are gone even if the
            // window closes without confirming.
            this.mw.listaSpv.listaCereri = new Dictionary<string, string>();
            // The trace switch is static, so this limits data-binding trace output to critical
            // messages for the whole application, not just this window.
            PresentationTraceSources.DataBindingSource.Switch.Level = SourceLevels.Critical;
            InitializeComponent();
        }

        /// <summary>
        /// Makes the copy of srcAvailable happen on the first ContentRendered only.
        /// </summary>
        private bool _shown;

        protected override void OnContentRendered(EventArgs e)
        {
            base.OnContentRendered(e);

            if (_shown)
                return;

            _shown = true;
            // Adds copies, which keeps the srcAvailable items free of a list box parent so the
            // search can copy them again.
            foreach (ListBoxItem item in srcAvailable)
            {
                ListBoxItem lbi = new ListBoxItem();
                lbi.Content = item.Content;
                lbi.Tag = item.Tag;
                lbCuiSrc.Items.Add(lbi);
            }

            sort();
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            mw.listaSpv.listaCereri.Clear();
            Close();
        }

        /// <summary>
        /// Rebuilds listaCereri from both destination lists; each entry uses the CUI as both key
        /// and value.
        /// </summary>
        private void ButtonConf_Click(object sender, RoutedEventArgs e)
        {
            mw.listaSpv.listaCereri.Clear();

            // Dictionary.Add throws on a CUI that appears twice in lbCuiDst, and a name missing
            // from responsabilCui also throws; either case stops the filling with whatever was
            // added so far, and the window still closes.
            try
            {
                foreach (ListBoxItem item in lbCuiDst.Items)
                {
                    // Tag holds the CUI; Content serves only for display and duplicate checks.
                    string cui = (string)item.Tag;
                    // A CUI known in cuiInfo is requested only if active; an unknown one only if
                    // listed in cui_permis. A CUI that is in cui_permis but marked inactive in
                    // cuiInfo is therefore skipped.
                    if (Extra.cuiNuiInfo.cuiInfo.ContainsKey(cui))
                    {
                        if (Extra.cuiNuiInfo.cuiInfo[cui].activ)
                        {
                            mw.listaSpv.listaCereri.Add(cui, cui);
                        }
                    }
                    else
                    {
                        if (Extra.cui_permis.ContainsKey(cui))
                        {
                            mw.listaSpv.listaCereri.Add(cui, cui);
                        }
                    }
                }
                // Each chosen responsabil name expands to its CUIs through responsabilCui. These
                // CUIs must pass all three checks at once and are skipped if the loop above
                // already requested them.
                foreach (ListBoxItem item in lbRespDst.Items)
                {
                    foreach(var v in Extra.responsabilCui[item.Content.ToString()])
                    {
                        if(!mw.listaSpv.listaCereri.ContainsKey(v) && Extra.cui_permis.ContainsKey(v) && Extra.cuiNuiInfo.cuiInfo.ContainsKey(v) && Extra.cuiNuiInfo.cuiInfo[v].activ)
                        {
                            mw.listaSpv.listaCereri.Add(v, v);
                        }
                    }
                }

            }
            catch (Exception)
            {

            }
            Close();
        }

        /// <summary>
        /// Moves every source CUI to the destination, skipping those whose Content is already
        /// there, then empties the source.
        /// </summary>
        private void FullR_Click(object sender, RoutedEventArgs e)
        {
            bool adauga;
            foreach (ListBoxItem li1 in lbCuiSrc.Items)
            {
                adauga = true;
                foreach (ListBoxItem li2 in lbCuiDst.Items)
                {
                    if (li2.Content.ToString().Equals(li1.Content.ToString()))
                    {
                        adauga = false;
                    }
                }
                if (adauga)
                {
                    ListBoxItem lbi = new ListBoxItem();
                    lbi.Content = li1.Content;
                    lbi.Tag = li1.Tag;
                    lbCuiDst.Items.Add(lbi);
                }
            }
            lbCuiSrc.Items.Clear();
            sort();
        }

        private void SingleR_Click(object sender, RoutedEventArgs e)
        {
            bool adauga;
            // Selected items are removed after the loop, because removing from Items while
            // enumerating it throws.
            List<ListBoxItem> rem = new List<ListBoxItem>();
            foreach (ListBoxItem li1 in lbCuiSrc.Items)
            {
                if (li1.IsSelected)
                {
                    adauga = true;
                    foreach (ListBoxItem li2 in lbCuiDst.Items)
                    {
                        if (li2.Content.ToString().Equals(li1.Content.ToString()))
                        {
                            adauga = false;
                        }
                    }
                    if (adauga)
                    {
                        ListBoxItem lbi = new ListBoxItem();
                        lbi.Content = li1.Content;
                        lbi.Tag = li1.Tag;
                        lbCuiDst.Items.Add(lbi);
                    }
                    // The source item is removed even when its copy was skipped as a duplicate.
                    rem.Add(li1);

                }
            }
            foreach (ListBoxItem li1 in rem)
            {
                lbCuiSrc.Items.Remove(li1);
            }
            sort();
        }

        /// <summary>
        /// Moves the selected destination items back to the source without a duplicate check.
        /// </summary>
        private void SingleL_Click(object sender, RoutedEventArgs e)
        {
            List<ListBoxItem> rem = new List<ListBoxItem>();
            foreach (ListBoxItem li1 in lbCuiDst.Items)
            {
                if (li1.IsSelected)
                {
                    ListBoxItem lbi = new ListBoxItem();
                    lbi.Content = li1.Content;
                    lbi.Tag = li1.Tag;
                    lbCuiSrc.Items.Add(lbi);
                    rem.Add(li1);

                }
            }
            foreach (ListBoxItem li1 in rem)
            {
                lbCuiDst.Items.Remove(li1);
            }
            sort();
        }

        /// <summary>
        /// Returns all destination items to the source and empties the destination.
        /// </summary>
        private void FullL_Click(object sender, RoutedEventArgs e)
        {
            foreach (ListBoxItem li1 in lbCuiDst.Items)
            {
                ListBoxItem lbi = new ListBoxItem();
                lbi.Content = li1.Content;
                lbi.Tag = li1.Tag;
                lbCuiSrc.Items.Add(lbi);
            }
            lbCuiDst.Items.Clear();
            sort();
        }

        /// <summary>
        /// Adds an ascending sort on Content to each of the four list views, so entries stay
        /// alphabetical as items are added.
        /// </summary>
        private void sort()
        {
            lbCuiSrc.Items.SortDescriptions.Add(new SortDescription("Content", ListSortDirection.Ascending));
            lbCuiDst.Items.SortDescriptions.Add(new SortDescription("Content", ListSortDirection.Ascending));
            lbRespDst.Items.SortDescriptions.Add(new SortDescription("Content", ListSortDirection.Ascending));
            lbRespSrc.Items.SortDescriptions.Add(new SortDescription("Content", ListSortDirection.Ascending));

        }


        /// <summary>
        /// Sorts once at load, before the first render copies srcAvailable in.
        /// </summary>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            sort();
        }

        private void TbCautare_KeyUp(object sender, KeyEventArgs e)
        {
            bool adauga;
            // A non-empty search clears lbCuiSrc and refills it from srcAvailable with the
            // matching entries not already chosen.
            if (tbCautare.Text.Length > 0)
            {
                lbCuiSrc.Items.Clear();
                foreach (ListBoxItem lbi1 in srcAvailable)
                {
                    adauga = true;
                    // Both sides are upper-cased, so srl matches ALFA SRL.
                    if (lbi1.Content.ToString().ToUpper().Contains(tbCautare.Text.ToUpper()))
                    {
                        foreach (ListBoxItem lbi2 in lbCuiDst.Items)
                        {
                            if (lbi2.Content.ToString().Equals(lbi1.Content.ToString()))
                            {
                                adauga = false;
                            }
                        }
                        if (adauga)
                        {
                            ListBoxItem lbi = new ListBoxItem();
                            lbi.Content = lbi1.Content;
                            lbi.Tag = lbi1.Tag;
                            lbCuiSrc.Items.Add(lbi);
                        }
                    }
                }
            }
            else
            {
                // An empty search restores without clearing: it adds each srcAvailable entry found
                // in neither lbCuiSrc nor lbCuiDst, so items already shown are not doubled.
                foreach (ListBoxItem lbi1 in srcAvailable)
                {
                    adauga = true;
                    foreach (ListBoxItem lbi2 in lbCuiDst.Items)
                    {
                        if (lbi2.Content.ToString().Equals(lbi1.Content.ToString()))
                        {
                            adauga = false;
                        }
                    }
                    foreach (ListBoxItem lbi2 in lbCuiSrc.Items)
                    {
                        if (lbi2.Content.ToString().Equals(lbi1.Content.ToString()))
                        {
                            adauga = false;
                        }
                    }
                    if (adauga)
                    {
                        ListBoxItem lbi = new ListBoxItem();
                        lbi.Content = lbi1.Content;
                        lbi.Tag = lbi1.Tag;
                        lbCuiSrc.Items.Add(lbi);
                    }
                }
                sort();
            }
        }

        /// <summary>
        /// Same move as FullR_Click, for responsabil names; their Content later serves as the key
        /// into Extra.responsabilCui.
        /// </summary>
        private void respFullR_Click(object sender, RoutedEventArgs e)
        {
            bool adauga;
            foreach (ListBoxItem li1 in lbRespSrc.Items)
            {
                adauga = true;
                foreach (ListBoxItem li2 in lbRespDst.Items)
                {
                    if (li2.Content.ToString().Equals(li1.Content.ToString()))
                    {
                        adauga = false;
                    }
                }
                if (adauga)
                {
                    ListBoxItem lbi = new ListBoxItem();
                    lbi.Content = li1.Content;
                    lbi.Tag = li1.Tag;
                    lbRespDst.Items.Add(lbi);
                }
            }
            lbRespSrc.Items.Clear();
            sort();
        }

        /// <summary>
        /// Selected names are removed after the loop; a name already in the destination leaves the
        /// source without adding a new copy.
        /// </summary>
        private void respSingleR_Click(object sender, RoutedEventArgs e)
        {
            bool adauga;
            List<ListBoxItem> rem = new List<ListBoxItem>();
            foreach (ListBoxItem li1 in lbRespSrc.Items)
            {
                if (li1.IsSelected)
                {
                    adauga = true;
                    foreach (ListBoxItem li2 in lbRespDst.Items)
                    {
                        if (li2.Content.ToString().Equals(li1.Content.ToString()))
                        {
                            adauga = false;
                        }
                    }
                    if (adauga)
                    {
                        ListBoxItem lbi = new ListBoxItem();
                        lbi.Content = li1.Content;
                        lbi.Tag = li1.Tag;
                        lbRespDst.Items.Add(lbi);
                    }
                    rem.Add(li1);

                }
            }
            foreach (ListBoxItem li1 in rem)
            {
                lbRespSrc.Items.Remove(li1);
            }
            sort();
        }

        /// <summary>
        /// Moves the selected names back without a duplicate check.
        /// </summary>
        private void respSingleL_Click(object sender, RoutedEventArgs e)
        {
            List<ListBoxItem> rem = new List<ListBoxItem>();
            foreach (ListBoxItem li1 in lbRespDst.Items)
            {
                if (li1.IsSelected)
                {
                    ListBoxItem lbi = new ListBoxItem();
                    lbi.Content = li1.Content;
                    lbi.Tag = li1.Tag;
                    lbRespSrc.Items.Add(lbi);
                    rem.Add(li1);

                }
            }
            foreach (ListBoxItem li1 in rem)
            {
                lbRespDst.Items.Remove(li1);
            }
            sort();
        }

        /// <summary>
        /// Returns all chosen names to the source and clears the destination.
        /// </summary>
        private void respFullL_Click(object sender, RoutedEventArgs e)
        {
            foreach (ListBoxItem li1 in lbRespDst.Items)
            {
                ListBoxItem lbi = new ListBoxItem();
                lbi.Content = li1.Content;
                lbi.Tag = li1.Tag;
                lbRespSrc.Items.Add(lbi);
            }
            lbRespDst.Items.Clear();
            sort();
        }
    }
}
