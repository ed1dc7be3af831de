/*
 * Defines three bindable record classes whose notifying setters raise PropertyChanged so that
 * bound views refresh. DocumentEFactura holds invoice metadata mapped from JSON and keeps
 * warnPeriod up to date: whenever the invoice month, the invoice year or the creation date
 * changes, it flags a creation date two or more calendar months after the invoice period. Its
 * loadDataFromXml fills the number, period, parties and tax codes from UBL invoice XML.
 * DocumentRobot holds a task entry with a FlowDocument. DocumentSPV holds a request or message
 * entry; it derives a background colour code from its details text and resolves the client name
 * from Extra.cuiNuiInfo when it is constructed.
 */
using System;
using System.Linq;
using System.ComponentModel;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Windows.Documents;
using Microsoft.EntityFrameworkCore;
using Xceed.Words.NET;

namespace melnevel
{
    /// <summary>
    /// Invoice row for a bindable list, read from JSON through the JsonProperty names or from UBL
    /// XML through loadDataFromXml.
    /// </summary>
    public class DocumentEFactura : INotifyPropertyChanged
    {
        public long id { get; set; }
        public long anaf_id { get; set; }
        private string _detalii;
        [JsonProperty("detalii")]
        public string detalii
        {
            get
            {
                return _detalii;
            }
            set
            {
                _detalii = value;
                NotifyPropertyChanged("detalii");
            }
        }
        private string _cifEmitent = "";
        [JsonProperty("cifEmitent")]
        public string cifEmitent
        {
            get
            {
                return _cifEmitent;
            }
            set
            {
                _cifEmitent = value;
                NotifyPropertyChanged("cifEmitent");
            }
        }
        private string _cifBeneficiar = "";
        [JsonProperty("cifBeneficiar")]
        public string cifBeneficiar
        {
            get
            {
                return _cifBeneficiar;
            }
            set
            {
                _cifBeneficiar = value;
                NotifyPropertyChanged("cifBeneficiar");
            }
        }
        private string _statusPrelucrare = "";
        [JsonProperty("statusPrelucrare")]
        public string statusPrelucrare
        {
            get
            {
                return _statusPrelucrare;
            }
            set
            {
                _statusPrelucrare = value;
                NotifyPropertyChanged("statusPrelucrare");
            }
        }
        private string _nrFact = "";
        [JsonProperty("nrFact")]
        public string nrFact
        {
            get
            {
                return _nrFact;
            }
            set
            {
                _nrFact = value;
                NotifyPropertyChanged("nrFact");
            }
        }
        private string _lunaFact = "";
        [JsonProperty("lunaFact")]
        public string lunaFact
        {
            get
            {
                return _lunaFact;
            }
            set
            {
                _lunaFact = value;
                // Runs the period check before notifying, so warnPeriod is already current when
                // listeners see lunaFact change; the same check runs from the anFact and
                // data_creare setters.
                checkWarnPeriod();
                NotifyPropertyChanged("lunaFact");
            }
        }

        private string _anFact = "";
        [JsonProperty("anFact")]
        public string anFact
        {
            get
            {
                return _anFact;
            }
            set
            {
                _anFact = value;
                checkWarnPeriod();
                NotifyPropertyChanged("anFact");
            }
        }

        private string _numeEmitent = "";
        [JsonProperty("numeEmitent")]
        public string numeEmitent
        {
            get
            {
                return _numeEmitent;
            }
            set
            {
                _numeEmitent = value;
                NotifyPropertyChanged("numeEmitent");
            }
        }

        private string _numeBeneficiar = "";
        [JsonProperty("numeBeneficiar")]
        public string numeBeneficiar
        {
            get
            {
                return _numeBeneficiar;
            }
            set
            {
                _numeBeneficiar = value;
                NotifyPropertyChanged("numeBeneficiar");
            }
        }

        private DateTime? _data_creare;
        /// <summary>
        /// Parsed and written with the exact "dd.MM.yyyy HH:mm:ss" pattern through
        /// JDateFormatConverter.
        /// </summary>
        [JsonProperty("data_creare"), JsonConverter(typeof(JDateFormatConverter), "dd.MM.yyyy HH:mm:ss")]
        public DateTime? data_creare
        {
            get
            {
                return _data_creare;
            }
            set
            {
                _data_creare = value;
                checkWarnPeriod();
                NotifyPropertyChanged("data_creare");
            }
        }
        
        private long _id_solicitare = 0;
        /// <summary>
        /// A null assignment is stored as 0, so the getter never returns null even though the type
        /// is nullable.
        /// </summary>
        public long? id_solicitare
        {
            get
            {
                return _id_solicitare;
            }
            set
            {
                if (value == null) _id_solicitare = 0;
                else _id_solicitare = value.Value;
                NotifyPropertyChanged("id_solicitare");
            }
        }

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

        public DateTime? _data_descarcare;
        [JsonConverter(typeof(JDateFormatConverter), "dd.MM.yyyy HH:mm:ss")]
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

        private int _descarcat = 0;
        public int descarcat
        {
            get
            {
                return _descarcat;
            }
            set
            {
                _descarcat = value;
                NotifyPropertyChanged("descarcat");
                // descarcatTxt is derived from _descarcat, so it is notified here too; otherwise a
                // bound label would keep the old text.
                NotifyPropertyChanged("descarcatTxt");
            }
        }
        /// <summary>
        /// Maps the status code to display text: 1 gives "Da", 10 gives "Err", and any other value,
        /// including the default 0, gives "Nu".
        /// </summary>
        public string descarcatTxt
        {
            get
            {
                if (_descarcat == 1) return "Da";
                if (_descarcat == 10) return "Err";
                return "Nu";
            }
            
        }
        public string _detalii_descarcare;
        public string detalii_descarcare
        {
            get
            {
                return _detalii_descarcare;
            }
            set
            {
                _detalii_descarcare = value;
                NotifyPropertyChanged("detalii_descarcare");
            }
        }

        private bool _chk = false;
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

        private string _warnPeriod = "";
        /// <summary>
        /// Read-only; only checkWarnPeriod changes it, to "1" when the period is late or to "".
        /// </summary>
        public string warnPeriod
        {
            get
            {
                return _warnPeriod;
            }
        }

        public DocumentEFactura()
        {
            
            // Text fields start empty rather than null, which the checks in checkWarnPeriod and
            // loadDataFromXml compare against; _detalii is still null.
            _warnPeriod = _cifBeneficiar = _cifEmitent = _numeBeneficiar = _numeEmitent = "";
        }

        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// With no subscriber the call does nothing.
        /// </summary>
        private void NotifyPropertyChanged(String propertyName)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }
        
        /// <summary>
        /// Counts whole calendar months from the first day of the invoice period to data_creare,
        /// ignoring days. Invoice month 11 of year N with creation in month 1 of year N+1 gives
        /// 12*1 + 1 - 11 = 2, which sets the warning; creation in month 12 of year N gives 1 and
        /// clears it. Because the JSON fields can arrive in any order, the value settles only once
        /// month, year and date have all been set.
        /// </summary>
        private void checkWarnPeriod()
        {
            if(_lunaFact != "" && _anFact != "" )
            {
                // Without a creation date the previous warnPeriod is kept and no notification is
                // raised.
                if (data_creare != null)
                {
                    // Builds text such as "2024-03-1" from the stored year and month; if those
                    // strings do not form a date, Parse throws and the exception leaves the setter
                    // that called this method.
                    DateTime? eF = DateTime.Parse((_anFact + "-" + _lunaFact + "-" + 1.ToString()));
                    var diferentaLuni = ((data_creare.Value.Year - eF.Value.Year) * 12) + data_creare.Value.Month - eF.Value.Month;
                    if (diferentaLuni >= 2)
                    {
                        _warnPeriod = "1";
                    }
                    else
                        _warnPeriod = "";

                    NotifyPropertyChanged("warnPeriod");
                }
            }
            
        }

        /// <summary>
        /// Reads only UBL content, detected by a case-insensitive "specification:ubl" match; any
        /// other text leaves the object unchanged. Most fields are written through their backing
        /// fields, so no PropertyChanged is raised and checkWarnPeriod is not run for them. If
        /// parsing or navigation throws, the fields set before that point keep their new values and
        /// the error is only logged.
        /// </summary>
        public void loadDataFromXml(string content, bool cuNume)
        {
            string cifEntitate = "";
            string cifTaxa = "";
            try
            {
                if (content.ToLower().Contains("specification:ubl"))
                {
                    UblSharp.InvoiceType invoice = UblSharp.UblDocument.Parse<UblSharp.InvoiceType>(content);
                    // An empty invoice ID keeps the previous number; otherwise the characters / '
                    // $ " @ ! # are removed and the result is trimmed.
                    if (invoice.ID.Value != "")
                        _nrFact = invoice.ID.Value.Replace("/", string.Empty).Replace("'", string.Empty).Replace("$", string.Empty).Replace("\"", string.Empty).Replace("@", string.Empty).Replace("!", string.Empty).Replace("#", string.Empty).Trim();
                    _anFact = invoice.IssueDate.Value.Year.ToString();
                    // Pads single-digit months so that month 3 is stored as "03", matching a
                    // two-digit month format.
                    _lunaFact = invoice.IssueDate.Value.Month.ToString();
                    if (_lunaFact.Length == 1)
                        _lunaFact = "0" + _lunaFact;

                    // The supplier name and code come from the first legal entity; a non-empty
                    // code from the first tax scheme is applied afterwards and so takes
                    // precedence.
                    if (invoice.AccountingSupplierParty.Party.PartyLegalEntity.Count > 0)
                    {
                        cifEntitate = invoice.AccountingSupplierParty.Party.PartyLegalEntity[0].CompanyID.Value;
                        _numeEmitent = invoice.AccountingSupplierParty.Party.PartyLegalEntity[0].RegistrationName.Value;
                    }
                    if (invoice.AccountingSupplierParty.Party.PartyTaxScheme.Count > 0)
                    {
                        cifTaxa = invoice.AccountingSupplierParty.Party.PartyTaxScheme[0].CompanyID.Value;
                    }
                    if (cifEntitate != "" && cifEntitate != null)
                        cifEmitent = cifEntitate;
                    if (cifTaxa != "" && cifTaxa != null)
                        cifEmitent = cifTaxa;
                    // Upper-cases the code and removes every "RO" occurrence, not just a leading
                    // one, so "ro12345" becomes "12345". If neither source gave a code, the
                    // previous value is normalised instead.
                    _cifEmitent = cifEmitent.ToUpper().Replace("RO", "");

                    // Clears the supplier values so they cannot carry over into the customer
                    // lookup.
                    cifEntitate = cifTaxa = "";
                    if (invoice.AccountingCustomerParty.Party.PartyLegalEntity.Count > 0)
                    {
                        cifEntitate = invoice.AccountingCustomerParty.Party.PartyLegalEntity[0].CompanyID.Value;
                        _numeBeneficiar = invoice.AccountingCustomerParty.Party.PartyLegalEntity[0].RegistrationName.Value;
                    }
                    if (invoice.AccountingCustomerParty.Party.PartyTaxScheme.Count > 0)
                    {
                        cifTaxa = invoice.AccountingCustomerParty.Party.PartyTaxScheme[0].CompanyID.Value;
                    }
                    if (cifEntitate != "" && cifEntitate != null)
                        _cifBeneficiar = cifEntitate;
                    if (cifTaxa != "" && cifTaxa != null)
                        _cifBeneficiar = cifTaxa;
                    // Reads back through the getter, which returns the _cifBeneficiar value just
                    // set, and normalises it the same way as the supplier code.
                    _cifBeneficiar = cifBeneficiar.ToUpper().Replace("RO", "");
                }
            }
            catch (Exception ex)
            {
                // The log entry includes the full XML content; the method then returns normally,
                // so callers get no sign of the failure.
                Extra.ev_log("efactura loadDataFromXml " + ex.ToString() + "\r\n" + content, true);
            }
            return;

        }
        
    }
    /// <summary>
    /// Task entry for a bindable list; id and data are auto-properties and raise no change
    /// notification.
    /// </summary>
    public class DocumentRobot : INotifyPropertyChanged
    {
        public int id { get; set; }
        public int _tip = 0;
        public int tip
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
        public string _mtip;
        public string mtip
        {
            get
            {
                return _mtip;
            }
            set
            {
                _mtip = value;
                NotifyPropertyChanged("mtip");
            }
        }
        public string _stare;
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
        public string _detalii;
        public string detalii
        {
            get
            {
                return _detalii;
            }
            set
            {
                _detalii = value;
                NotifyPropertyChanged("detalii");
            }
        }
        /// <summary>
        /// Dates use the minute-precision pattern "dd.MM.yyyy HH:mm" rather than the seconds
        /// pattern used by the other classes.
        /// </summary>
        [JsonConverter(typeof(JDateFormatConverter), "dd.MM.yyyy HH:mm")]
        public DateTime? data { get; set; }
        public int _status = 0;
        public int status
        {
            get
            {
                return _status;
            }
            set
            {
                _status = value;
                NotifyPropertyChanged("status");
            }
        }
        /// <summary>
        /// Plain fields with no change notification; nothing in these classes sets fd, and fdString
        /// starts empty.
        /// </summary>
        public FlowDocument fd;
        public string fdString = "";

        public DocumentRobot()
        {
        }

        public event PropertyChangedEventHandler PropertyChanged;
        private void NotifyPropertyChanged(String propertyName)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        /// <summary>
        /// Plain flags that raise no PropertyChanged, so bound views do not refresh when they
        /// change.
        /// </summary>
        public bool anulare;
        public bool vizualizat;
    }
    
    /// <summary>
    /// Request or message row for a bindable list; the constructor looks up the client name, and
    /// the detalii setter sets the row colour code.
    /// </summary>
    public class DocumentSPV : INotifyPropertyChanged
    {
        public int id { get; set; }
        public int anulat = 0;
        public int spv_id { get; set; }
        public int robot_id { get; set; }
        private string _cui = "";
        /// <summary>
        /// The JSON key "cif" maps to cui.
        /// </summary>
        [JsonProperty("cif")]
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
        private string _detalii;
        public string detalii
        {
            get
            {
                return _detalii;
            }
            set
            {
                _detalii = value;
                // bkgColor is reset first, then set to 1 only for a case-sensitive match of
                // "declararea ca inactiv"; as an auto-property it raises no notification of its
                // own, so views see the change only when they read it again.
                bkgColor = 0;
                if (_detalii != null && _detalii.Contains("declararea ca inactiv"))
                    bkgColor = 1;
                NotifyPropertyChanged("detalii");
            }
        }
        private DateTime? _data_creare;
        [JsonProperty("data_creare"), JsonConverter(typeof(JDateFormatConverter), "dd.MM.yyyy HH:mm:ss")]
        public DateTime? data_creare
        {
            get
            {
                return _data_creare;
            }
            set
            {
                _data_creare = value;
                NotifyPropertyChanged("data_creare");
            }
        }
        private long _id_solicitare = 0;
        public long? id_solicitare
        {
            get
            {
                return _id_solicitare;
            }
            set
            {
                // Like the invoice class, null is stored as 0.
                if (value == null) _id_solicitare = 0;
                else _id_solicitare = value.Value;
                NotifyPropertyChanged("id_solicitare");
            }
        }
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
        public DateTime? _data_descarcare;
        [JsonConverter(typeof(JDateFormatConverter), "dd.MM.yyyy HH:mm:ss")]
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
        private int _descarcat = 0;
        public int descarcat
        {
            get
            {
                return _descarcat;
            }
            set
            {
                _descarcat = value;
                // Unlike the invoice class, there is no text companion property to notify here.
                NotifyPropertyChanged("descarcat");
            }
        }
        public string _detalii_descarcare;
        public string detalii_descarcare
        {
            get
            {
                return _detalii_descarcare;
            }
            set
            {
                _detalii_descarcare = value;
                NotifyPropertyChanged("detalii_descarcare");
            }
        }

        public int sync { get; set; }
        private string _tip_cerere = "";
        public string tip_cerere
        {
            get
            {
                return _tip_cerere;
            }
            set
            {
                _tip_cerere = value;
                NotifyPropertyChanged("tip_cerere");
            }
        }

        private DateTime? _data_solicitare;
        /// <summary>
        /// The JSON key "data_cerere" maps to data_solicitare.
        /// </summary>
        [JsonProperty("data_cerere"), JsonConverter(typeof(JDateFormatConverter), "dd.MM.yyyy HH:mm:ss")]
        public DateTime? data_solicitare
        {
            get
            {
                return _data_solicitare;
            }
            set
            {
                _data_solicitare = value;
                NotifyPropertyChanged("data_solicitare");
            }
        }

        private bool _chk = false;
        public bool chk
        {
            set
            {
                _chk = value;
                NotifyPropertyChanged("chk");
            }
            get
            {
                return _chk;
            }
        }

        public bool _isEnabled = true;
        public bool isEnabled
        {
            set
            {
                _isEnabled = value;
                NotifyPropertyChanged("isEnabled");
            }
            get
            {
                return _isEnabled;
            }
        }
        /// <summary>
        /// Working flags and strings with no change notification; tryCount stays null until it is
        /// assigned.
        /// </summary>
        public int forDownload = 0;
        public bool toPrint = false;
        public string infoDownload = "";
        public string directDownload = "";
        public bool isVisible = true;
        public int? tryCount;

        /// <summary>
        /// c is used only as a lookup key: for a null or unknown key _client stays null, and cui is
        /// not set from it. The backing field is written directly, so no client change event is
        /// raised.
        /// </summary>
        public DocumentSPV(string c)
        {
            if (c != null && Extra.cuiNuiInfo.cuiInfo.ContainsKey(c))
            {
                _client = Extra.cuiNuiInfo.cuiInfo[c].denumire;
            }
        }
        public event PropertyChangedEventHandler PropertyChanged;
        private void NotifyPropertyChanged(String propertyName)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }
        /// <summary>
        /// 0 for normal rows, 1 when detalii reports an inactive status; set only by the detalii
        /// setter.
        /// </summary>
        public int bkgColor { get; set; }

        private string _client;
        public string client
        {
            get
            {
                return _client;
            }
            set
            {
                _client = value;
                NotifyPropertyChanged("client");
            }
        }

        private bool _frs = false;
        public bool frs
        {
            get
            {
                return _frs;
            }
            set
            {
                _frs = value;
                NotifyPropertyChanged("frs");
            }
        }

    }

}
