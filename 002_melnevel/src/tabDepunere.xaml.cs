/*
 * Backs a filing tab: the constructor fills the year and month pickers, preselects the month
 * before the current one, restores checkbox and combo settings from a per-user registry key, and
 * shows the signed and filed folder paths taken from Extra. Checkbox and combo handlers write each
 * setting back to that key, as "1"/"0" strings or DWORD indexes; most of them check the loaded
 * flag first so that events fired during setup do not overwrite stored values. The filing and
 * printing buttons do no work here; they raise bubbling routed events for an ancestor element to
 * handle.
 */
using CefSharp;
using CefSharp.Wpf;
using MailKit;
using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using System;
using System.Diagnostics;
using System.IO.Compression;
using System.Net.NetworkInformation;
using System.Net.Security;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace melnevel
{
	/// <summary>
	/// Interaction logic for tabDepunere.xaml
	/// </summary>
	public partial class tabDepunere : UserControl
	{
		/// <summary>
		/// Per-user registry key that holds every setting this tab reads and writes; tabDocumente
		/// uses the same key literal.
		/// </summary>
		const string regPath = @"HKEY_CURRENT_USER\Software\obdelix";
		/// <summary>
		/// Stays false until the constructor finishes, so handlers that check it skip registry
		/// writes triggered while controls are being initialized.
		/// </summary>
		bool loaded = false;
        /// <summary>
        /// Bubbling routed events let a containing element handle filing, settings reload and
        /// printing without this control referencing it.
        /// </summary>
        public static readonly RoutedEvent Depunere = EventManager.RegisterRoutedEvent("Depunere", RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(tabDepunere));
        public static readonly RoutedEvent ReloadSettings = EventManager.RegisterRoutedEvent("ReloadSettings", RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(tabDepunere));
        public static readonly RoutedEvent Tiparire = EventManager.RegisterRoutedEvent("Tiparire", RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(tabDepunere));
		public tabDepunere()
		{
			int i = 0;
			InitializeComponent();
			// 15.12.2017 completeaza ani si luni depunere
			int startYear = DateTime.Now.Year;
			// Adds the current year and the four before it, newest first, so index 0 is the
			// current year and index 1 the previous one.
			while ( startYear > (DateTime.Now.Year - 5))
			{
				cbDepunereAn.Items.Add(startYear.ToString());
				startYear--;
			}
			for ( i = 1; i <= 12; i++)
			{
				cbDepunereLuna.Items.Add(i.ToString());
			}
			cbDepunereLuna.SelectedIndex = DateTime.Now.Month - 1;
			// setam anul si luna depunerii
			if (DateTime.Now.Month == 1)
			{
				// In January the period to file is December of the previous year: month index 11
				// and year index 1.
				cbDepunereLuna.SelectedIndex = 11;
				cbDepunereAn.SelectedIndex = 1;
			}
			else
			{
				// Otherwise the previous month of the current year, e.g. in month 5 the index is
				// 3, which selects the item "4".
				cbDepunereLuna.SelectedIndex = DateTime.Now.Month - 2;
				cbDepunereAn.SelectedIndex = 0;
			}
			// Flags are stored as the strings "1" or "0"; a missing value returns the empty
			// default and leaves the box unchecked.
			if((string)Registry.GetValue(regPath, "cbDepunereRetry", "") == "1" )
			{
				cbDepunereRetry.IsChecked = true;
			}
			// Combo selections are stored as DWORD indexes written by CbDepunereRetryCb_Click; a
			// missing value falls back to index 0.
			cbDepunereRetryInterval.SelectedIndex = (int)Registry.GetValue(regPath, "cbDepunereRetryInterval", 0);
			cbDepunereRetryTimes.SelectedIndex = (int)Registry.GetValue(regPath, "cbDepunereRetryTimes", 0);
			if ((string)Registry.GetValue(regPath, "continuaDupaDepunere", "") == "1" )
			{
				cbContinua.IsChecked = true;
			}
			// 26.07.2019 cbVerificareDataDepunere
			if ((string)Registry.GetValue(regPath, "cbVerificareDataDepunere", "") == "1" )
			{
				cbVerificareDataDepunere.IsChecked = true;
			}
			lbDepunerePath.Text = Extra.semnatePath;
			lbDepusePath.Text = Extra.depusePath;
			loaded = true;    // signal that it has loaded
		}
		private void ButtonDepunere_Click(object sender, RoutedEventArgs e)
		{
			// Extra.getServerStatus is called before the event is raised, so it runs before any
			// handler of Depunere.
			Extra.getServerStatus();
			RaiseEvent(new RoutedEventArgs(tabDepunere.Depunere));
		}
		private void ButtonSchimbaSursa(object sender, RoutedEventArgs e)
		{
		}
		private void ButtonDeschide(object sender, RoutedEventArgs e)
		{
			// The folder path shown in the label is passed straight to Process.Start, which opens
			// it through the shell.
			Process.Start(lbDepunerePath.Text);
		}
		private void cbContinuaClick(object sender, RoutedEventArgs e)
		{
			if (cbContinua.IsChecked == true)
			{
				Registry.SetValue(regPath , "continuaDupaDepunere", "1", RegistryValueKind.String);
			}
			else
			{
				Registry.SetValue(regPath , "continuaDupaDepunere", "0", RegistryValueKind.String);
			}
		}
		private void CbVerificareDataDepunere_Click(object sender, RoutedEventArgs e)
		{
			if (!loaded) return;    //can't save settings until all items are initialized
			if (cbVerificareDataDepunere.IsChecked == true)
			{
				Registry.SetValue(regPath, "cbVerificareDataDepunere", "1", RegistryValueKind.String);
			}
			else
			{
				Registry.SetValue(regPath, "cbVerificareDataDepunere", "0", RegistryValueKind.String);
			}
		}
		private void ButtonDeschideDepuse(object sender, RoutedEventArgs e)
		{
			Process.Start(lbDepusePath.Text);
		}
		private void CbDepunereRetry_Click(object sender, RoutedEventArgs e)
		{
			if (!loaded) return;    //can't save settings until all items are initialized
			if (cbDepunereRetry.IsChecked == true)
			{
				Registry.SetValue(regPath, "cbDepunereRetry", "1", RegistryValueKind.String);
			}
			else
			{
				Registry.SetValue(regPath, "cbDepunereRetry", "0", RegistryValueKind.String);
			}
			// Toggling retry also saves the current interval and count indexes; passing null is
			// fine because that handler does not read its arguments.
			CbDepunereRetryCb_Click( sender, null);
		}
		private void CbDepunereRetryCb_Click(object sender, SelectionChangedEventArgs e)
		{
			if (!loaded) return;    //can't save settings until all items are initialized
			// Both indexes are written on any change to either combo, so the stored pair tracks
			// both selections together.
			Registry.SetValue(regPath, "cbDepunereRetryInterval", cbDepunereRetryInterval.SelectedIndex, RegistryValueKind.DWord);
			Registry.SetValue(regPath, "cbDepunereRetryTimes", cbDepunereRetryTimes.SelectedIndex, RegistryValueKind.DWord);
		}
		private void btnTipareste_Click(object sender, RoutedEventArgs e)
		{
			RaiseEvent(new RoutedEventArgs(tabDepunere.Tiparire));
		}
	}
}
