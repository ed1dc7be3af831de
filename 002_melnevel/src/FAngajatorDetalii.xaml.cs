/*
 * Shows the employees of one employer, read from an LAngajati context that stays open for the
 * whole window, and lets the user add or change them. Adding and editing both go through edit,
 * which fills a DynTable from the Angajat properties and writes the values back by reflection only
 * when the dialog is saved. Every save goes through SaveChanges on the same context. The selection
 * generator receives that context too, so it sees the same tracked objects the grid shows.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Input;

namespace melnevel
{
    /// <summary>
    /// Interaction logic for FAngajatorDetalii.xaml: the employees of one employer.
    /// </summary>
    public partial class FAngajatorDetalii : Window
    {
        /// <summary>
        /// Set once in the constructor; its id filters the grid and becomes angajator_id of every
        /// new employee.
        /// </summary>
        Angajator ang;
        LAngajati lista_ang;
        public FAngajatorDetalii(Angajator a)
        {
            InitializeComponent();
            ang = a;
            // One context for the window's lifetime; the objects in the grid are its tracked
            // entities, so changing them and calling SaveChanges is enough to update the database.
            lista_ang = new LAngajati();
            tbAngajator.Text = ang.denumire + " (" + ang.cui + ")";
            dgrid.ItemsSource = lista_ang.getAngajatiList(ang.id);
        }
        /// <summary>
        /// Same editor as FAngajatori.edit: one DynTable row per property whose first attribute is a
        /// DescriptionAttribute. Dates are shown and read back as dd.MM.yyyy; an empty value clears
        /// them. Returns true when the user saved.
        /// </summary>
        private bool edit(Angajat ng)
        {
            string val = "";
            List<Entity> list = new List<Entity>();
            DynTable dynTable = new DynTable(list);
            var myinstfields = typeof(Angajat).GetProperties();
            foreach (var myinstfield in myinstfields)
            {
                Attribute[] attributes = myinstfield.GetCustomAttributes().ToArray();
                if (attributes.Length != 0 && attributes[0].GetType().Name != "IsIgnored")
                {
                    if (attributes[0].GetType().Name == "DescriptionAttribute")
                    {
                        System.ComponentModel.DescriptionAttribute diattr = (System.ComponentModel.DescriptionAttribute)attributes[0];
                        val = "";
                        // GetValue boxes a DateTime? that has a value as a plain DateTime, so the
                        // is-DateTime test catches set dates, and an unset date comes back as null
                        // and shows as "".
                        object v = myinstfield.GetValue(ng);
                        if (v is DateTime)
                        {
                            val = ((DateTime)v).ToString("dd.MM.yyyy");
                        }
                        else if (v != null)
                        {
                            val = (string)v;
                        }
                        dynTable.list.Add(new Entity() { prop = diattr.Description, val = val });
                    }
                }
            }
            // Returning here before any SetValue means a cancelled dialog leaves the employee
            // exactly as it was.
            if (dynTable.ShowDialog() != true) return false;
            foreach (var myinstfield in myinstfields)
            {
                Attribute[] attributes = myinstfield.GetCustomAttributes().ToArray();
                if (attributes.Length != 0 && attributes[0].GetType().Name == "DescriptionAttribute")
                {
                    System.ComponentModel.DescriptionAttribute diattr = (System.ComponentModel.DescriptionAttribute)attributes[0];
                    // Rows are matched back by their description text, so two properties with the
                    // same description would both read the first such row.
                    Entity e = list.Where(s => s.prop == diattr.Description).First();
                    if (myinstfield.PropertyType == typeof(string))
                    {
                        myinstfield.SetValue(ng, e.val);
                    }
                    else if (myinstfield.PropertyType == typeof(DateTime?))
                    {
                        DateTime dt;
                        if (String.IsNullOrWhiteSpace(e.val))
                            myinstfield.SetValue(ng, null);
                        else if (DateTime.TryParseExact(e.val.Trim(), "dd.MM.yyyy", CultureInfo.InvariantCulture, DateTimeStyles.None, out dt))
                            myinstfield.SetValue(ng, dt);
                    }
                }
            }
            return true;
        }

        private void BtnAdauga_Click(object sender, RoutedEventArgs e)
        {
            Angajat ng = new Angajat();
            ng.angajator_id = ang.id;
            if (edit(ng))
            {
                // Add marks the employee for insertion and puts it in Local, which is what
                // getAngajatiList reads from.
                lista_ang.Angajati.Add(ng);
                lista_ang.SaveChanges();
                // getAngajatiList returns a new collection on each call, so it is fetched again to
                // show the added row.
                dgrid.ItemsSource = lista_ang.getAngajatiList(ang.id);
            }
        }

        private void BtnEditeaza_Click(object sender, RoutedEventArgs e)
        {
            editSelected();
        }

        private void Dgrid_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            editSelected();
        }

        private void editSelected()
        {
            // SelectedItem is null when no row is selected, and then nothing happens.
            Angajat ng = (Angajat)dgrid.SelectedItem;
            if (ng != null && edit(ng))
            {
                lista_ang.SaveChanges();
                // Angajat raises no change for these properties, so the rows are redrawn.
                dgrid.Items.Refresh();
            }
        }

        private void BtnGenerare_Click(object sender, RoutedEventArgs e)
        {
            // The same context is passed, so the generator works on the tracked employees of this
            // employer rather than a fresh copy.
            GenerareSelectie gs = new GenerareSelectie(ang, lista_ang);
            gs.ShowDialog();
        }
    }
}
