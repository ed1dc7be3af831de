/*
 * Lets the user attach a free-text alias to each certificate in Extra.certs, and keeps those
 * aliases in certificate.xml in the working directory, keyed by thumbprint. The constructor fills
 * the combo box with a "CN (Exp: date)" label for each certificate and records which certificate
 * each label stands for. Selecting a label reads the alias back from the file, and each edit of
 * the alias box rewrites the file. The isChanged flag links the two handlers, so text set while
 * loading an alias is not written back as an edit. File and XML errors are caught and ignored
 * without any message.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Xml;
using System.Windows;

namespace melnevel
{
    /// <summary>
    /// Interaction logic for Certs.xaml
    /// </summary>
    public partial class Certs : Window
    {
        /// <summary>
        /// Maps each combo box label back to its certificate. Two certificates with the same CN and
        /// expiry string share one key, and the later one is kept.
        /// </summary>
        private Dictionary<string, X509Certificate2> fcerts = new Dictionary<string, X509Certificate2>();
        /// <summary>
        /// True while the selection handler fills tbAlias. It makes TbAlias_TextChanged return
        /// without saving.
        /// </summary>
        bool isChanged = false;
        public Certs()
        {
            InitializeComponent();
            foreach (var c in Extra.certs)
            {
                Dictionary<string, string> propC = Extra.getCertCN(c.Value.SubjectName.Name);

                // Certificates whose subject has no CN are left out of both the combo box and the
                // map.
                if (propC.ContainsKey("CN"))
                {
                    cbCertificat.Items.Add(propC["CN"] + " (Exp: " + c.Value.GetExpirationDateString() + ")");
                    fcerts[propC["CN"] + " (Exp: " + c.Value.GetExpirationDateString() + ")"] = c.Value;
                }
            }
            // Setting the index raises CbCertificat_SelectionChanged, so the first certificate's
            // alias shows at once.
            if (cbCertificat.Items.Count > 0)
                cbCertificat.SelectedIndex = 0;
        }

        private void CbCertificat_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            isChanged = true;
            // Cleared first, so a certificate with no saved entry, or a missing or unreadable
            // file, shows an empty alias.
            tbAlias.Text = "";
            XmlDocument doc = new XmlDocument();
            if (File.Exists("certificate.xml"))
            {
                try
                {
                    doc.Load("certificate.xml");
                    X509Certificate2 c = fcerts[cbCertificat.Items[cbCertificat.SelectedIndex].ToString()];
                    foreach (XmlNode cert in doc["certificate"].ChildNodes)
                    {

                        if (cert.Name == "certificat" && cert.Attributes["value"] != null && cert.Attributes["id"] != null)
                        {
                            // The first entry whose id equals the thumbprint supplies the alias.
                            if(cert.Attributes["id"].Value == c.Thumbprint)
                            {
                                tbAlias.Text = cert.Attributes["value"].Value;
                                break;
                            }
                        }
                    }
                }
                catch
                {

                }
            }
            isChanged = false;
        }

        private void TbAlias_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            // Skips changes made by the selection handler, so only user typing gets saved.
            if (isChanged == true) return;
            try
            {
                XmlDocument doc = new XmlDocument();
                bool exist = false;
                if (File.Exists("certificate.xml"))
                {
                    try
                    {
                        doc.Load("certificate.xml");
                        X509Certificate2 c = fcerts[cbCertificat.Items[cbCertificat.SelectedIndex].ToString()];
                        foreach (XmlNode cert in doc["certificate"].ChildNodes)
                        {

                            if (cert.Name == "certificat" && cert.Attributes["value"] != null 
                                && cert.Attributes["id"] != null)
                            {
                                // There is no break here, so every entry carrying this thumbprint
                                // gets the new text.
                                if (cert.Attributes["id"].Value == c.Thumbprint)
                                {
                                    cert.Attributes["value"].Value = tbAlias.Text;
                                    exist = true;
                                }
                            }
                        }
                    }
                    catch
                    {

                    }
                }
                
                if (exist == false)
                {
                    XmlNode root;
                    // The root is missing when the file does not exist or could not be loaded, so
                    // a new root element is created.
                    if (doc["certificate"] == null)
                    {
                        root = doc.CreateElement("certificate");
                        doc.AppendChild(root);
                    }
                    else
                        root = doc["certificate"];

                    XmlNode cert = doc.CreateElement("certificat");
                    XmlAttribute atrib = doc.CreateAttribute("id");
                    // Here the thumbprint comes from Extra.certs looked up by the combo box text,
                    // not from fcerts.
                    atrib.Value = Extra.certs[cbCertificat.Text].Thumbprint;
                    cert.Attributes.Append(atrib);

                    atrib = doc.CreateAttribute("value");
                    atrib.Value = tbAlias.Text;
                    cert.Attributes.Append(atrib);

                    root.AppendChild(cert);

                    
                }
                // The whole document is written back on each text change.
                doc.Save("certificate.xml");
            }
            catch (Exception)
            {

            }
        }
    }
}
