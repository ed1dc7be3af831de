/*
 * Holds one record as ten string properties, each tagged with a Description attribute carrying its
 * display label, and declares the INotifyPropertyChanged event.
 */
using System.ComponentModel;

namespace melnevel {
    public class QDStatus : INotifyPropertyChanged {

        /// <summary>
        /// Description text is metadata read through reflection or TypeDescriptor, while code and
        /// bindings use the property name itself.
        /// </summary>
        [Description("CUI")]
        public string cui { get; set; }
        [Description("Denumire")]
        public string denumire { get; set; }
        [Description("-GENERIC-")]
        public string generic { get; set; }
        [Description("Facturi servicii")]
        public string facturiservicii { get; set; }
        [Description("Facturi marfa")]
        public string facturimarfa { get; set; }
        [Description("Facturi protocol")]
        public string facturiprotocol { get; set; }
        [Description("Extrase bancare")]
        public string extrasebancare { get; set; }
        [Description("Achiziții intracomunitare")]
        public string achizitiiintracom { get; set; }
        [Description("Importuri")]
        public string importuri { get; set; }
        [Description("Bonuri fiscale")]
        public string bonurifiscale { get; set; }

        /// <summary>
        /// Declaring this event satisfies INotifyPropertyChanged.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;
    }

}
