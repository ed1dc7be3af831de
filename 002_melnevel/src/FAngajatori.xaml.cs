/*
 * Shows the employers held by LAngajatori in a data grid and lets the user open details for them
 * or edit them. The window's "cvs" CollectionViewSource gets the context's Local collection, so
 * the grid shows the entities that the context tracks. A double-click opens FAngajatorDetalii for
 * the selected row. A right-click on a cell selects its row and opens a menu whose one item calls
 * edit. edit turns the described properties of an Angajator into label/value pairs, lets DynTable
 * change them, then writes the strings back, saves and refreshes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;

namespace melnevel
{
    /// <summary>
    /// Interaction logic for FAngajatori.xaml
    /// </summary>
    public partial class FAngajatori : Window
    {
        CollectionViewSource cvs;
        /// <summary>
        /// One context lasts as long as the window, and edit saves through it, so changes to the
        /// entities it loaded are the ones persisted.
        /// </summary>
        LAngajatori lista_ang;
        public FAngajatori()
        {
            InitializeComponent();
            cvs = (CollectionViewSource)FindResource("cvs");
            lista_ang = new LAngajatori();
            cvs.Source = this.lista_ang.get();
            cvs.View.Refresh();


        }
        private void edit(Angajator ang)
        {
            string val = "";
            List<Entity> list = new List<Entity>();
            // The dialog is given list, and after it closes the edited values are read from list.
            // The dialog must therefore change those entries in place.
            DynTable dynTable = new DynTable(list);
            var myinstfields = typeof(Angajator).GetProperties();
            foreach (var myinstfield in myinstfields)
            {
                Attribute[] attributes = myinstfield.GetCustomAttributes().ToArray();
                // Only the first custom attribute of each property counts. Properties with no
                // attribute, or whose first one is IsIgnored or anything other than
                // DescriptionAttribute, are left out.
                if (attributes.Length != 0 && attributes[0].GetType().Name != "IsIgnored")
                {
                    if (attributes[0].GetType().Name == "DescriptionAttribute")
                    {
                        System.ComponentModel.DescriptionAttribute diattr = (System.ComponentModel.DescriptionAttribute)attributes[0];
                        val = "";
                        // A null value is shown as an empty string.
                        if (myinstfield.GetValue(ang) != null)
                        {
                            val = (string)myinstfield.GetValue(ang);
                        }
                        // The description text is both the row label and the key used to find the
                        // value again after the dialog closes.
                        dynTable.list.Add(new Entity() { prop = diattr.Description, val = val });
                    }
                }
            }
            // On cancel nothing is written back, and the entity keeps its values.
            if (dynTable.ShowDialog() == true)
            {
                foreach (var myinstfield in myinstfields)
                {
                    Attribute[] attributes = myinstfield.GetCustomAttributes().ToArray();
                    if (attributes.Length != 0 && attributes[0].GetType().Name == "DescriptionAttribute")
                    {
                        System.ComponentModel.DescriptionAttribute diattr = (System.ComponentModel.DescriptionAttribute)attributes[0];
                        // Entries are matched by label, so two properties with the same
                        // description would both take the first matching entry.
                        Entity e = list.Where(s => s.prop == diattr.Description).First();
                        if (e != null)
                        {
                            // Only string-typed properties are assigned; other types keep their
                            // values.
                            if (myinstfield.PropertyType.Name.ToLower() == "string")
                            {
                                myinstfield.SetValue(ang, e.val);
                            }
                        }
                    }
                }
                // SaveChanges stores changes to the entities tracked by lista_ang, which are the
                // ones bound to the grid. Refresh then redraws the view.
                lista_ang.SaveChanges();
                cvs.View.Refresh();
            }
        }
        /// <summary>
        /// Leaves e.Accepted at its default of true, so no row is filtered out.
        /// </summary>
        private void CollectionViewSource_Filter(object sender, FilterEventArgs e)
        {
            
        }

        private void Dgrid_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            Angajator a = (Angajator)dgrid.SelectedItem;
            if(a!=null)
            {
                FAngajatorDetalii fdet = new FAngajatorDetalii(a);
                fdet.ShowDialog();
            }

        }

        private void DataGridRow_MouseRightButtonUp(object sender, MouseButtonEventArgs e)
        {
            DependencyObject dep = (DependencyObject)e.OriginalSource;
            // Walks up the visual tree from the clicked element. A click outside any cell, such as
            // on a header or an empty area, reaches null and is ignored.
            while (dep != null && !(dep is DataGridCell))
            {
                dep = VisualTreeHelper.GetParent(dep);
            }
            if (dep == null) return;
            
            if (dep is DataGridCell)
            {

                var cell = dep as DataGridCell;
                cell.Focus();


                // Continues upward from the cell to the row that contains it.
                while (dep != null && !(dep is DataGridRow))
                {
                    dep = VisualTreeHelper.GetParent(dep);
                }

                var row = dep as DataGridRow; 
                if (row != null)
                {

                    // Makes the right-clicked employer the grid's selection before the menu opens.
                    row.IsSelected = true;

                    var item = row.Item as Angajator;
                    // A new menu is built on each right-click, and its handler captures this row's
                    // item, so Edit acts on the row that was clicked.
                    var contextMenu = new ContextMenu();
                    var menuItemEdit = new MenuItem();
                    menuItemEdit.Header = "Editează companie";
                    menuItemEdit.Click += (x, y) =>
                    {
                        edit(item);
                    };
                    contextMenu.Items.Add(menuItemEdit);

                    contextMenu.IsOpen = true;
                }
            }
        }
    }
}
