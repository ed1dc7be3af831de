/*
 * Holds one declaration as a row that views can bind to. It carries the columns stored in the
 * database plus values used only in memory, which getXmlFromDoc and other code fill in. Each
 * notifying setter stores the value first and then raises PropertyChanged with the property name
 * as a literal string, even when the new value equals the old one. Members marked [NotMapped] stay
 * out of the entity model, so they never reach the database and come back empty after a reload.
 */
using System;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations.Schema;
using System.Windows.Documents;

using Newtonsoft.Json;

namespace melnevel
{
    /// <summary>
    /// One row of table Documente (ListaDocumente); the three dates are stored as text through the
    /// converters in ListaDocumente.OnModelCreating.
    /// </summary>
    public class Document : INotifyPropertyChanged
    {
        /// <summary>
        /// Plain auto-property. Assigning it raises no PropertyChanged, so a bound view does not
        /// see a new key until it reads the object again.
        /// </summary>
        public int id { get; set; }
        /// <summary>
        /// _fisier, _an, _luna, _cale and _fisier_recipisa start null, while most other text fields
        /// start as "". Code that reads these five must allow null.
        /// </summary>
        private string _fisier;
        public string fisier
        {
            get
            {
                return _fisier;
            }
            set
            {
                _fisier = value;
                // The string must match the property name exactly. If the property is renamed and
                // this literal is not, its bindings stop updating without any error.
                NotifyPropertyChanged("fisier");
            }
        }
        private string _denumire = "";
        public string denumire
        {
            get
            {
                return _denumire;
            }
            set
            {
                _denumire = value;
                NotifyPropertyChanged("denumire");
            }
        }
        /// <summary>
        /// getXmlFromDoc sets this to the type code taken from the XML root element, for example
        /// D112 or D394.
        /// </summary>
        private string _tip = "";
        public string tip
        {
            get
            {
                return _tip;
            }
            set
            {
                _tip = value;
                NotifyPropertyChanged("tip");
            }
        }
        private string _stare = "";
        public string stare
        {
            get
            {
                return _stare;
            }
            set
            {
                _stare = value;
                NotifyPropertyChanged("stare");
            }
        }
        /// <summary>
        /// When getXmlFromDoc sets it, the value has no RO prefix and no spaces.
        /// </summary>
        private string _cui = "";
        public string cui
        {
            get
            {
                return _cui;
            }
            set
            {
                _cui = value;
                NotifyPropertyChanged("cui");
            }
        }
        /// <summary>
        /// an and luna hold the period exactly as the declaration XML writes it. So luna may be "3"
        /// or "03", and any comparison must allow both forms.
        /// </summary>
        private string _an;
        public string an
        {
            get
            {
                return _an;
            }
            set
            {
                _an = value;
                NotifyPropertyChanged("an");
            }
        }
        private string _luna;
        public string luna
        {
            get
            {
                return _luna;
            }
            set
            {
                _luna = value;
                NotifyPropertyChanged("luna");
            }
        }
        private string _cale;
        public string cale
        {
            get
            {
                return _cale;
            }
            set
            {
                _cale = value;
                NotifyPropertyChanged("cale");
            }
        }
        /// <summary>
        /// data_arhivare and arhivat are plain auto-properties. Changing them does not refresh a
        /// bound view.
        /// </summary>
        public string data_arhivare { get; set; }
        private string _fisier_recipisa;
        public string fisier_recipisa
        {
            get
            {
                return _fisier_recipisa;
            }
            set
            {
                _fisier_recipisa = value;
                NotifyPropertyChanged("fisier_recipisa");
            }
        }
        private int _depunere;
        public int depunere
        {
            get
            {
                return _depunere;
            }
            set
            {
                _depunere = value;
                NotifyPropertyChanged("depunere");
            }
        }
        private int _semnare;
        public int semnare
        {
            get
            {
                return _semnare;
            }
            set
            {
                _semnare = value;
                NotifyPropertyChanged("semnare");
            }
        }
        private int _recipisa;
        public int recipisa
        {
            get
            {
                return _recipisa;
            }
            set
            {
                _recipisa = value;
                NotifyPropertyChanged("recipisa");
            }
        }
        public int arhivat { get; set; }
        private DateTime? _data_depunere;
        public DateTime? data_depunere
        {
            get
            {
                return _data_depunere;
            }
            set
            {
                _data_depunere = value;
                NotifyPropertyChanged("data_depunere");
            }
        }
        private DateTime? _data_semnare;
        public DateTime? data_semnare
        {
            get
            {
                return _data_semnare;
            }
            set
            {
                _data_semnare = value;
                NotifyPropertyChanged("data_semnare");
            }
        }
        private DateTime? _data_descarcare;
        public DateTime? data_descarcare
        {
            get
            {
                return _data_descarcare;
            }
            set
            {
                _data_descarcare = value;
                NotifyPropertyChanged("data_descarcare");
            }
        }
        /// <summary>
        /// When an XML cannot be used, getXmlFromDoc writes the reason here and a short status in
        /// stare.
        /// </summary>
        private string _eroare_detalii = "";
        public string eroare_detalii
        {
            get
            {
                return _eroare_detalii;
            }
            set
            {
                _eroare_detalii = value;
                NotifyPropertyChanged("eroare_detalii");
            }
        }
        private int _index_depunere;
        public int index_depunere
        {
            get
            {
                return _index_depunere;
            }
            set
            {
                _index_depunere = value;
                NotifyPropertyChanged("index_depunere");
            }
        }
        private string _hash = "";
        public string hash
        {
            get
            {
                return _hash;
            }
            set
            {
                _hash = value;
                NotifyPropertyChanged("hash");
            }
        }
        /// <summary>
        /// Every new instance starts at true. Like id, it is a plain auto-property with no
        /// [NotMapped].
        /// </summary>
        public bool defaultShow { get; set; } = true;

        // Not columns of table Documente: [NotMapped] keeps each of them out of the EF model.
        [NotMapped]
        public MailKit.UniqueId uniqueid { get; set; }

        // Typed object so that loading the class needs no WPF assembly; only the accessors touch
        // FlowDocument. JsonIgnore: sendinfo serialises the entity from a worker thread.
        private object _observatiiMail;
        [NotMapped]
        [JsonIgnore]
        public FlowDocument observatiiMail
        {
            get
            {
                return (FlowDocument)_observatiiMail;
            }
            set
            {
                _observatiiMail = value;
            }
        }
        private string _src = "";
        [NotMapped]
        public string src
        {
            get
            {
                return _src;
            }
            set
            {
                _src = value;
                NotifyPropertyChanged("src");
            }
        }
        private int _nrordine;
        [NotMapped]
        public int nrordine
        {
            get
            {
                return _nrordine;
            }
            set
            {
                _nrordine = value;
                NotifyPropertyChanged("nrordine");
            }
        }
        /// <summary>
        /// Not persisted and raises no notification, so a bound view only shows a change after it
        /// reads the object again.
        /// </summary>
        [NotMapped]
        public string etapa { get; set; } = "";
        /// <summary>
        /// Not persisted, but it notifies, so a bound control follows changes made in code.
        /// </summary>
        private bool _chk;
        [NotMapped]
        public bool chk
        {
            get
            {
                return _chk;
            }
            set
            {
                _chk = value;
                NotifyPropertyChanged("chk");
            }
        }
        private string _tipimpozit = "";
        [NotMapped]
        public string tipimpozit
        {
            get
            {
                return _tipimpozit;
            }
            set
            {
                _tipimpozit = value;
                NotifyPropertyChanged("tipimpozit");
            }
        }
        private string _responsabilintern = "";
        [NotMapped]
        public string responsabilintern
        {
            get
            {
                return _responsabilintern;
            }
            set
            {
                _responsabilintern = value;
                NotifyPropertyChanged("responsabilintern");
            }
        }
        /// <summary>
        /// This group of declarant and contact fields is filled by getXmlFromDoc from attributes on
        /// the XML root or its descendants. None of them is persisted, and none raises a
        /// notification.
        /// </summary>
        [NotMapped]
        public string regCom { get; set; } = "";
        [NotMapped]
        public string nume_admin { get; set; } = "";
        [NotMapped]
        public string adresaD { get; set; } = "";
        [NotMapped]
        public string nume_declar { get; set; } = "";
        [NotMapped]
        public string prenume_declar { get; set; } = "";
        [NotMapped]
        public string functie_declar { get; set; } = "";
        [NotMapped]
        public string telefon { get; set; } = "";
        [NotMapped]
        public string fax { get; set; } = "";
        [NotMapped]
        public string mail { get; set; } = "";
        /// <summary>
        /// getXmlFromDoc stores counts in hasd604cod and hasd100suma. hasd604cod is the number of
        /// obligatie elements with code 604. hasd100suma is the number of obligatie elements with
        /// at least one non-zero suma attribute.
        /// </summary>
        [NotMapped]
        public int hasd604cod { get; set; }
        [NotMapped]
        public int hasd100suma { get; set; }
        /// <summary>
        /// These hold the D394 partner check. d394rez gets one line per mismatch and erori394 is
        /// true when there is any. getXmlFromDoc resets both before every read.
        /// </summary>
        [NotMapped]
        public string d394rez { get; set; } = "";
        [NotMapped]
        public bool erori394 { get; set; }
        [NotMapped]
        public string info4200 { get; set; } = "";

        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Raises the event on the calling thread and does nothing when there is no subscriber. A
        /// setter called from a worker thread therefore notifies on that worker thread.
        /// </summary>
        private void NotifyPropertyChanged(String propertyName)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }
    }
}
