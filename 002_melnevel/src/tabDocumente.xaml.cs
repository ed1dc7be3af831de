/*
 * Backs a documents tab: the constructor shows the accountant id and download folder from Extra,
 * derives the archive subfolder path or a prompt to set it, and restores the report checkbox from
 * the same per-user registry key that tabDepunere uses. The download button does not fetch
 * anything itself; it signals mreDocumente on the RunStatus found in DataContext.
 */
using CefSharp;
using CefSharp.Wpf;
using MailKit;
using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using OfficeOpenXml;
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
	/// Interaction logic for tabDocumente.xaml
	/// </summary>
	public partial class tabDocumente : UserControl
	{
		public tabDocumente()
		{
			InitializeComponent();
			tbContabilId.Text = Extra.contabilId;
			lbMobileDocPath.Text = Extra.documentePath;
			if (Extra.arhivarePath != "")
			{
				// The archive subfolder is the configured root plus "12.Documente";
				// BtnDeschideArhiva builds the same path.
				lbArhivaPath.Text = Extra.arhivarePath + "\\12.Documente";
			}
			else
			{
				// With no archive root configured, the label shows a prompt to set it in the
				// archive tab instead of a path.
				lbArhivaPath.Text = "SETAȚI CALEA DE ARHIVARE DIN TAB ARHIVĂ!!";
			}
			if ((string)Registry.GetValue(@"HKEY_CURRENT_USER\Software\obdelix", "cbQDRaport", "") == "1")
			{
				cbQDRaport.IsChecked = true;
			}
		}
		private void btnDescarca_Click(object sender, RoutedEventArgs e)
		{
			// The control's DataContext is expected to be a RunStatus supplied by its container.
			RunStatus runStatus = this.DataContext as RunStatus;
			MessageBox.Show("A început descărcarea documentelor. Veți primi un mesaj în aplicație când toate documentele au fost descărcate", "obdeLix", MessageBoxButton.OK, MessageBoxImage.Asterisk);
			// MessageBox.Show blocks until the user closes it, so the signal is set only after the
			// notice is dismissed.
			runStatus.mreDocumente.Set();
		}
		private void ButtonDeschide(object sender, RoutedEventArgs e)
		{
			Process.Start(lbMobileDocPath.Text);
		}
		private void cbQDRaport_Click(object sender, RoutedEventArgs e)
		{
			if (cbQDRaport.IsChecked == true)
			{
				// Stored as the string "1" or "0", matching how the constructor reads it back.
				Registry.SetValue(@"HKEY_CURRENT_USER\Software\obdelix", "cbQDRaport", "1", RegistryValueKind.String);
			}
			else
			{
				Registry.SetValue(@"HKEY_CURRENT_USER\Software\obdelix", "cbQDRaport", "0", RegistryValueKind.String);
			}
		}
		private void Button_Click(object sender, RoutedEventArgs e)
		{
		}
		private void BtnDeschideArhiva(object sender, RoutedEventArgs e)
		{
			// With an empty archive root nothing is opened.
			if (Extra.arhivarePath != "")
			{
				Process.Start(Extra.arhivarePath + "\\12.Documente");
			}
		}
	}
}
