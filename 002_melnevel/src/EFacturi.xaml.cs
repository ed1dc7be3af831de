/*
 * Shows the e-invoice documents from the shared `runStatus.listaEFactura` in a sortable grid
 * through a filtered collection view, and lets the user check documents and open a download or
 * upload dialog. The constructor fills the filter combo boxes from the list and loads saved
 * options from the registry. `cvs_Filter` applies every filter again whenever the view is
 * refreshed. After a download, `descarca` unchecks everything, sets
 * `runStatus.efacturaSimpleRefresh` and signals `runStatus.mreEfactura`. `btnRedescarca_Click`
 * signals the same event with the flag cleared. The count on the download button is worked out by
 * the same conditions `descarca` uses.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Controls;
using System.Reflection;
using System.Web;
using UblSharp;
using Xceed.Document.NET;
using Xceed.Words.NET;
using Newtonsoft.Json.Linq;
using Microsoft.Win32;
using SharpCompress.Readers;
using System.Diagnostics;

namespace melnevel {
    /// <summary>
    /// Interaction logic for EFacturi.xaml
    /// </summary>
    public partial class EFacturi : Window {
		/// <summary>
		/// Shared state: the document list, the info text, the refresh flag and the event signalled
		/// after downloads.
		/// </summary>
		private RunStatus runStatus;
		private CollectionViewSource cvs;
		/// <summary>
		/// Key under the current user that holds the checkbox options and the second download
		/// destination.
		/// </summary>
		const string regPath = @"HKEY_CURRENT_USER\Software\obdelix";
		/// <summary>
		/// The header select-all checkbox, taken from the first click on it so `descarca` can
		/// untick it later; until then it is null.
		/// </summary>
		private CheckBox cbAll = null;

		public EFacturi(RunStatus _runStatus) {
			InitializeComponent();

			runStatus = _runStatus;
			
			// `FindResource` throws if the XAML has no resource with this key.
			cvs = (CollectionViewSource)this.FindResource("cvsEFacturi");
			cvs.Source = runStatus.listaEFactura;
			
			lbeFacturiDownload.Text = Extra.efacturaDownloadPath;
			lbeFacturiUpload.Text = Extra.efacturaUploadPath;
			lbeFacturiDownloadGrupat.Text = Extra.efacturaGrupatPath;

			// A blank first entry makes index 0 mean "no filter". Entries read "cif name", are
			// deduplicated by the exact string, and are skipped when the CIF is empty.
			cbEmitent.Items.Add("");
			cbBeneficiar.Items.Add("");
			foreach (DocumentEFactura doc in runStatus.listaEFactura) {
				if (!cbEmitent.Items.Contains(doc.cifEmitent + " " + doc.numeEmitent) && doc.cifEmitent.Length > 0) {
					cbEmitent.Items.Add(doc.cifEmitent + " " + doc.numeEmitent);
				}
				if (!cbBeneficiar.Items.Contains(doc.cifBeneficiar + " " + doc.numeBeneficiar) && doc.cifBeneficiar.Length > 0) {
					cbBeneficiar.Items.Add(doc.cifBeneficiar + " " + doc.numeBeneficiar);
				}
			}

			// `GetValue` gives the default "" when the value is missing and null when the key is
			// missing; both leave the box unchecked.
			string cbPDFAnaf = (string)Registry.GetValue(regPath, "cbPDFAnaf", "");
			if (cbPDFAnaf == "1") {
				this.cbPDFAnaf.IsChecked = true;
			} else {
				this.cbPDFAnaf.IsChecked = false;
			}

			// Month numbers as text, parsed back to integers in `cvs_Filter`.
			cbLuna.Items.Add("");
			cbLuna.Items.Add("1");
			cbLuna.Items.Add("2");
			cbLuna.Items.Add("3");
			cbLuna.Items.Add("4");
			cbLuna.Items.Add("5");
			cbLuna.Items.Add("6");
			cbLuna.Items.Add("7");
			cbLuna.Items.Add("8");
			cbLuna.Items.Add("9");
			cbLuna.Items.Add("10");
			cbLuna.Items.Add("11");
			cbLuna.Items.Add("12");
			cbAn.Items.Add("");
			// Three years counting down, so year Y yields Y, Y-1 and Y-2.
			for (int an = DateTime.Now.Year; an > DateTime.Now.Year - 3; an--) {
				cbAn.Items.Add(an.ToString());
			}
			// These texts are matched against `doc.tip` after trimming and uppercasing.
			cbTipDocument.Items.Add("");
			cbTipDocument.Items.Add("FACTURA TRIMISA");
			cbTipDocument.Items.Add("FACTURA PRIMITA");
			cbTipDocument.Items.Add("ERORI FACTURA");
			cbTipDocument.Items.Add("Erori incarcare");
			cbTipDocument.Items.Add("In prelucrare");
			cbTipDocument.Items.Add("MESAJ CUMPARATOR PRIMIT");
			cbTipDocument.Items.Add("MESAJ CUMPARATOR TRANSMIS");

			// Only ever checks the box; otherwise it keeps its XAML state.
			if ((string)Registry.GetValue(regPath, "cbMaileFacturi", "") == "1") {
				this.cbMaileFacturi.IsChecked = true;
			} 
		}

		private void Window_Loaded(object sender, RoutedEventArgs e) {
			// Binding the text to `runStatus.eFacturaInfo` lets status updates made through
			// `runStatus` appear in `tbInfo`.
			Binding bnd = new Binding("eFacturaInfo");
			bnd.Source = runStatus;
			tbInfo.SetBinding(TextBlock.TextProperty, bnd);

			// `PerformSort` is a non-public `DataGrid` method reached by reflection; if it is not
			// found, only the header arrow is set and the rows are not sorted.
			MethodInfo mi = typeof(DataGrid).GetMethod("PerformSort", BindingFlags.Instance | BindingFlags.NonPublic);
			dgrid.Columns[0].SortDirection = ListSortDirection.Descending;
			if (mi != null) {
				mi.Invoke(dgrid, new[] { dgrid.Columns[0] });
				mi.Invoke(dgrid, new[] { dgrid.Columns[0] });
			}
		}

		//Handle DataGrid double click
		private void DataGrid_MouseDoubleClick(object sender, MouseButtonEventArgs e) {
		}
		/// <summary>
		/// Must stay in step with the selection in `descarca`, or the count shown will differ from
		/// what is sent.
		/// </summary>
		private void setDescarcaLabel() {
			if (cbRedescarcare.IsChecked == true) {
				// The count leaves out upload errors and documents with no positive anaf_id.
				// Without Redescarcare it also counts only state 0 or 10, as descarca sends.
				btnDescarca.Content = "Descarcă facturile selectate (" + runStatus.listaEFactura.Where(s => s.chk == true && s.tip != "Erori incarcare" && s.anaf_id > 0).Count().ToString() + ")";
			} else {
				btnDescarca.Content = "Descarcă facturile selectate (" + runStatus.listaEFactura.Where(s => s.chk == true && s.tip != "Erori incarcare" && s.anaf_id > 0 && (s.descarcat == 0 || s.descarcat == 10)).Count().ToString() + ")";
			}
		}

		private void chkSelectAll_Click(object sender, RoutedEventArgs e) {
			cbAll = (CheckBox)e.Source;
			// Clearing the row selection leaves only the checkbox state to mark documents.
			dgrid.SelectedItems.Clear();
			// Checking acts only on documents that pass the current filter, but unchecking clears
			// the whole list.
			if (cbAll.IsChecked == true) {
				foreach (DocumentEFactura docEF in cvs.View) {
					docEF.chk = true;
				}
			} else {
				runStatus.listaEFactura.checkAll(false);
			}
			setDescarcaLabel();
		}

		private void CheckBox_Click(object sender, RoutedEventArgs e) {
			setDescarcaLabel();
		}

		private void ButtonCaleDownload(object sender, RoutedEventArgs e) {
			// Starting a folder path opens it in the shell.
			Process.Start(Extra.efacturaDownloadPath);
		}

		private void ButtonCaleUpload(object sender, RoutedEventArgs e) {
			Process.Start(Extra.efacturaUploadPath);
		}

		private void btnDescarcaSelectat(object sender, RoutedEventArgs e) {
			descarca();
		}

		/// <summary>
		/// Collects the checked documents, runs the status dialog on them, then resets all checks
		/// and tells `runStatus` that a simple refresh is due.
		/// </summary>
		private void descarca() {
			List<DocumentEFactura> lista;
			if (cbRedescarcare.IsChecked == true) {
				// With Redescarcare, every checked document with an ANAF index is sent, whatever
				// its download state; upload errors are left out. Otherwise only those in state 0
				// or 10 are sent.
				lista = runStatus.listaEFactura.Where(s => s.chk == true && s.tip != "Erori incarcare" && s.anaf_id > 0).ToList();
			} else {
				lista = runStatus.listaEFactura.Where(s => s.chk == true && s.tip != "Erori incarcare" && s.anaf_id > 0 && (s.descarcat == 0 || s.descarcat == 10)).ToList();
			}
			// With nothing eligible, only a message is shown and no state changes.
			if (lista.Count() == 0) {
				MessageBox.Show("Trebuie să selectați cel puțin un document!");
				return;
			}
			// `ShowDialog` blocks until the dialog closes, so every later step runs afterwards.
			EFacturiStatus efc = new EFacturiStatus(runStatus, true, lista);
			efc.ShowDialog();

			// Waits two seconds off the UI thread, then refreshes the view on the dispatcher so
			// changed document states are filtered and shown again.
			Task.Run(() => {
				Thread.Sleep(2000);
				Application.Current.Dispatcher.Invoke(() => {
					if (cvs != null) {
						cvs.View.Refresh();
					}
				});
			});

			// debifez toate ...
			runStatus.listaEFactura.checkAll(false);
			setDescarcaLabel();

			// True here and false in `btnRedescarca_Click`, set before the event is signalled.
			runStatus.efacturaSimpleRefresh = true;
			runStatus.mreEfactura.Set();
			if (cbAll != null) {
				cbAll.IsChecked = false;
			}
			// Resets re-download so the next run again sends only documents in state 0 or 10.
			cbRedescarcare.IsChecked = false;
		}

		private void btnIncarca(object sender, RoutedEventArgs e) {
			// Same dialog with the flag false and no document list.
			EFacturiStatus efc = new EFacturiStatus(runStatus, false, null);
			efc.ShowDialog();

			Task.Run(() => {
				Thread.Sleep(2000);
				Application.Current.Dispatcher.Invoke(() => {
					if (cvs != null) {
						cvs.View.Refresh();
					}
				});
			});
		}

		private void ButtonCaleDownloadGrupat(object sender, RoutedEventArgs e) {
			// OK with a non-blank path saves it to `Extra` and the registry. Cancel or a blank
			// path instead offers to clear destination 2, storing "".
			using (var dialog = new System.Windows.Forms.FolderBrowserDialog()) {
				System.Windows.Forms.DialogResult result = dialog.ShowDialog();
				if (result == System.Windows.Forms.DialogResult.OK && !string.IsNullOrWhiteSpace(dialog.SelectedPath)) {
					Extra.efacturaGrupatPath = lbeFacturiDownloadGrupat.Text = dialog.SelectedPath;
					Registry.SetValue(regPath, "efacturaGrupatPath", Extra.efacturaGrupatPath);
				} else {
					if (MessageBox.Show("Ati anulat selectia. Doriti sa stergeti complet destinatia 2 ?", "Stergere Destinatie 2", MessageBoxButton.YesNo) == MessageBoxResult.Yes) {
						Extra.efacturaGrupatPath = lbeFacturiDownloadGrupat.Text = "";
						Registry.SetValue(regPath, "efacturaGrupatPath", Extra.efacturaGrupatPath);
					}
				}
			}
		}

		private void dgrid_SelectionChanged(object sender, SelectionChangedEventArgs e) {
			// `SelectedItem` is null when the selection is cleared; the detail text is then left
			// as it was.
			DocumentEFactura docEFactura = (DocumentEFactura)dgrid.SelectedItem;
			if (docEFactura != null) {
				lbDetalii.Text = docEFactura.detalii;
			}
		}

		/// <summary>
		/// Each failing test sets `Accepted` to false and returns; an item that passes every test
		/// keeps the default `Accepted` value of true.
		/// </summary>
		private void cvs_Filter(object sender, FilterEventArgs e) {
            DocumentEFactura docEF = (DocumentEFactura)e.Item;

            // filtru document
            if (cbTipDocument.SelectedIndex > 0) {
                if (docEF.tip.Trim().ToUpper() != cbTipDocument.Text.Trim().ToUpper()) {
					e.Accepted = false;
					return;
				}
			}

			// filtru data
			if (fltDeLa.Text != "") {
				// The start date is inclusive from midnight of the chosen day, because
				// SelectedDate carries no time.
				if (docEF.data_creare < fltDeLa.SelectedDate) {
					e.Accepted = false;
					return;
				}
			}
			if (fltPanaLa.Text != "") {
				// The end date is inclusive up to the end of that day.
				if (docEF.data_creare >= fltPanaLa.SelectedDate.Value.AddDays(1)) {
					e.Accepted = false;
					return;
				}
			}

			// filru beneficiar
			if (cbBeneficiar.Text.Length > 3) {
				string[] param = cbBeneficiar.Text.Split(' ');
				if (!docEF.cifBeneficiar.Trim().ToUpper().Contains(param[0].Trim()) && !docEF.numeBeneficiar.Trim().ToUpper().Contains(param[0].Trim().ToUpper())) {
					e.Accepted = false;
					return;
				}
			}

			// filru cif / emitent
			if (cbEmitent.Text.Length > 3) {
				string[] param = cbEmitent.Text.Split(' ');
				if (!docEF.cifEmitent.Trim().ToUpper().Contains(param[0].Trim()) && !docEF.numeEmitent.Trim().ToUpper().Contains(param[0].Trim().ToUpper())) {
					e.Accepted = false;
					return;
				}
			}

			// filru an
			if (cbAn.SelectedIndex > 0) {
				// A substring test, so the year text only needs to appear within `anFact`.
				string year = cbAn.Items[cbAn.SelectedIndex].ToString();
				if (!docEF.anFact.Contains(year)) {
					e.Accepted = false;
					return;
				}
			}

			// filru luna
			if (cbLuna.SelectedIndex > 0) {
				// A document with no month is rejected. Parse errors are swallowed, which leaves
				// the item accepted.
				try {
					if (docEF.lunaFact != "") {
						int lunaSelectata = Convert.ToInt32(cbLuna.Items[cbLuna.SelectedIndex].ToString());
						int lunaDoc = Convert.ToInt32(docEF.lunaFact);
						if (lunaSelectata != lunaDoc) {
							e.Accepted = false;
							return;
						}
					} else {
						e.Accepted = false;
					}
				} catch { }
			}
		}

		private void BtnStergeFiltre_Click(object sender, RoutedEventArgs e) {
			// Resets every filter to "none" and then reapplies, so the full list is shown.
			cbLuna.SelectedIndex = cbAn.SelectedIndex = cbTipDocument.SelectedIndex = 0;
			cbEmitent.Text = fltDeLa.Text = fltPanaLa.Text = cbBeneficiar.Text = "";
			cvs.View.Refresh();
		}

		private void BtnAplicaFiltre_Click(object sender, RoutedEventArgs e) {
			if (cvs != null) {
				cvs.View.Refresh();
			}
		}

		/// <summary>
		/// Adapter that lets `SelectionChanged` run the same refresh; the null arguments are not
		/// used.
		/// </summary>
		private void BtnAplicaFiltre1_Click(object sender, SelectionChangedEventArgs e) {
			BtnAplicaFiltre_Click(sender, null);
		}

		private void cbRedescarcare_Click(object sender, RoutedEventArgs e) {
			setDescarcaLabel();
		}

		private void cbPDFAnaf_Click(object sender, RoutedEventArgs e) {
			if (cbPDFAnaf.IsChecked == true) {
				// Stored as the string "1" or "0", which the constructor reads back.
				Registry.SetValue(regPath, "cbPDFAnaf", "1", RegistryValueKind.String);
			} else {
				Registry.SetValue(regPath, "cbPDFAnaf", "0", RegistryValueKind.String);
			}
		}

		private void btnRedescarca_Click(object sender, RoutedEventArgs e) {
			// The button is disabled here and not re-enabled in this window.
			btnRedescarca.IsEnabled = false;
			runStatus.efacturaSimpleRefresh = false;
			runStatus.mreEfactura.Set();
		}

		private void cbMaileFacturi_Click(object sender, RoutedEventArgs e) {
			if (cbMaileFacturi.IsChecked == true) {
				Registry.SetValue(regPath, "cbMaileFacturi", "1", RegistryValueKind.String);
			} else {
				Registry.SetValue(regPath, "cbMaileFacturi", "0", RegistryValueKind.String);
			}
		}
    }
}
