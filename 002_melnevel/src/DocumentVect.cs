/*
 * Holds one row of per-company data: identifier, name, responsible person, tax and VAT status,
 * plus ten "value/second value" strings that are each split into a plain property and an
 * s-prefixed partner. The full constructor also chooses two resource image paths. One depends on
 * whether the identifier is a key in Extra.cui_permis, and the other on the VAT status code.
 * Callers read the results through the public properties.
 */
using System.ComponentModel;

namespace melnevel
{
    public class DocumentVect : INotifyPropertyChanged
    {

        public DocumentVect(string _cui, string _denumire, string _d112, string _d300, string _d301, string _d394, string _d100, string _d101, string _d390, string _d205, string _d406, string _bilant, string _resp, string _statusTva, string _impozit)
        {
            // Both image paths start empty, so an identifier that is not listed, or a status
            // outside "1" to "4", leaves an empty path rather than null.
            imgSpv = imgTva = "";
            // These pack URIs point into the melnevel assembly's resources.
            if (Extra.cui_permis != null && Extra.cui_permis.ContainsKey(_cui)) { imgSpv = "/melnevel;component/Resources/spv.png"; }
            // The four status checks compare against distinct values, so at most one of these
            // assignments takes effect.
            if (_statusTva == "4") { imgTva = "/melnevel;component/Resources/inactiv.png"; }
            if (_statusTva == "3") { imgTva = "/melnevel;component/Resources/incasare.png"; }
            if (_statusTva == "2") { imgTva = "/melnevel;component/Resources/tva.png"; }
            if (_statusTva == "1") { imgTva = "/melnevel;component/Resources/faratva.png"; }
            cui = _cui;
            denumire = _denumire;
            responsabil = _resp;
            statusTva = _statusTva;
            impozit = _impozit;
            // Each input must contain exactly one slash. For example, "5/7" gives d112 "5" and
            // sd112 "7". Both "5" and "5/7/9" split into a number of parts other than two, so both
            // properties stay null. A null input throws a NullReferenceException on Split.
            string[] tmp = _d112.Split('/');
            if (tmp.Length == 2) { d112 = tmp[0]; sd112 = tmp[1]; }
            tmp = _d300.Split('/');
            if (tmp.Length == 2) { d300 = tmp[0]; sd300 = tmp[1]; }
            tmp = _d301.Split('/');
            if (tmp.Length == 2) { d301 = tmp[0]; sd301 = tmp[1]; }
            tmp = _d394.Split('/');
            if (tmp.Length == 2) { d394 = tmp[0]; sd394 = tmp[1]; }
            tmp = _d100.Split('/');
            if (tmp.Length == 2) { d100 = tmp[0]; sd100 = tmp[1]; }
            tmp = _d101.Split('/');
            if (tmp.Length == 2) { d101 = tmp[0]; sd101 = tmp[1]; }
            tmp = _d390.Split('/');
            if (tmp.Length == 2) { d390 = tmp[0]; sd390 = tmp[1]; }
            tmp = _d205.Split('/');
            if (tmp.Length == 2) { d205 = tmp[0]; sd205 = tmp[1]; }
            tmp = _d406.Split('/');
            if (tmp.Length == 2) { d406 = tmp[0]; sd406 = tmp[1]; }
            tmp = _bilant.Split('/');
            if (tmp.Length == 2) { bilant = tmp[0]; sbilant = tmp[1]; }
        }
        /// <summary>
        /// Leaves every property null, including both image paths, unlike the full constructor.
        /// </summary>
        public DocumentVect()
        {
        }

        public string cui { get; set; }
        public string responsabil { get; set; }
        public string denumire { get; set; }
        public string impozit { get; set; }
        public string d112 { get; set; }
        public string d300 { get; set; }
        public string d301 { get; set; }
        public string d394 { get; set; }
        public string d100 { get; set; }
        public string d101 { get; set; }
        public string d390 { get; set; }
        public string d205 { get; set; }
        public string d406 { get; set; }
        public string bilant { get; set; }
        public string sd112 { get; set; }
        public string sd300 { get; set; }
        public string sd301 { get; set; }
        public string sd394 { get; set; }
        public string sd100 { get; set; }
        public string sd101 { get; set; }
        public string sd390 { get; set; }
        public string sd205 { get; set; }
        public string sd406 { get; set; }
        public string sbilant { get; set; }
        public string statusTva { get; set; }
        public string imgSpv { get; set; }
        public string imgTva { get; set; }

        public event PropertyChangedEventHandler PropertyChanged;
        private void NotifyPropertyChanged(string propertyName)
        {
            // The null check skips raising the event when no handler is attached.
            if (PropertyChanged != null) { PropertyChanged(this, new PropertyChangedEventArgs(propertyName)); }
        }
    }
}
