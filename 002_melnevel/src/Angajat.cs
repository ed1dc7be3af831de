/*
 * Holds one employee record for display and storage: string and nullable date properties carry
 * captions in Description attributes, while chk is an unmapped selection flag that raises
 * PropertyChanged so bound controls refresh when it changes.
 */
using System;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations.Schema;
using System.Windows.Controls;

namespace melnevel
{
    public class Angajat : INotifyPropertyChanged
    {
        /// <summary>
        /// Backing field for chk, kept out of mapping like the id fields.
        /// </summary>
        [NotMapped]
        [IsIgnored]
        private bool _chk;

        [IsIgnored] public int id { get; set; }
        [IsIgnored] public int angajator_id { get; set; }
        /// <summary>
        /// Some captions contain a line break, giving a two-line header.
        /// </summary>
        [Description("Nume\nSOMAJ")]
        public string nume { get; set; }
        [Description("Prenume\nSOMAJ")]
        public string prenume { get; set; }
        [Description("CNP\nSOMAJ")]
        public string cnp { get; set; }
        [Description("Salariu brut\nSOMAJ")]
        public string salariuBrut { get; set; }
        [Description("Adresa")]
        public string adresa { get; set; }
        [Description("Judet")]
        public string judet { get; set; }
        [Description("Serie BI/CI")]
        public string serieCI { get; set; }
        [Description("Nr. BI/CI")]
        public string nrCI { get; set; }
        [Description("Nr. contract")]
        public string nrContract { get; set; }
        [Description("Functie")]
        public string functie { get; set; }
        [Description("Data contract")]
        public DateTime? dataContract { get; set; }
        [Description("Nr. anexa telemunca")]
        public string nrAnexa { get; set; }
        [Description("Data anexa telemunca")]
        public DateTime? dataAnexa { get; set; }
        [Description("Data incepere telemunca")]
        public DateTime? dataStartAnexa { get; set; }

        /// <summary>
        /// The setter raises the event even when the value is unchanged.
        /// </summary>
        [NotMapped] public bool chk
        {
            get { return _chk; }
            set
            {
                _chk = value;
                NotifyPropertyChanged("chk");
            }
        }
        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Skips raising when nothing is subscribed.
        /// </summary>
        private void NotifyPropertyChanged(String propertyName)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }
        public Angajat()
        {
           // Only these eight strings start empty; nrContract, functie, nrAnexa and all three
           // dates stay null.
           judet = salariuBrut = nrCI = serieCI = cnp = adresa = prenume = nume = "";
        }
    }
}
