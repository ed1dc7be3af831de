/*
 * Holds an employer's identification, address, administrator, bank account and contact details as
 * string properties. Description attributes attach a readable label to each stored field. The
 * fields marked NotMapped are kept only on the object and are left out of database mapping.
 */
using System.ComponentModel.DataAnnotations.Schema;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace melnevel
{
    public class Angajator:INotifyPropertyChanged
    {
        /// <summary>
        /// Under Entity Framework naming conventions, a property named id becomes the table's
        /// primary key.
        /// </summary>
        [IsIgnored]
        public int id { get; set; }
        [Description("CUI")]
        public string cui { get; set; }
        [Description("Denumire")]
        public string denumire { get; set; }
        [Description("Adresa")]
        public string adresa { get; set; }
        [Description("Reg. Com.")]
        public string regCom { get; set; }
        [Description("Administrator")]
        public string numeAdministrator { get; set; }
        [Description("Date administrator (adresa,etc)")]
        public string detaliiAdministrator { get; set; }
        [Description("Cont bancar")]
        public string cont { get; set; }
        [Description("Telefon")]
        public string telefon { get; set; }
        [Description("Email")]
        public string email { get; set; }
        /// <summary>
        /// NotMapped keeps this property and those below it out of the Entity Framework table, so
        /// any values set on them are not persisted.
        /// </summary>
        [IsIgnored]
        [NotMapped]
        public string caen { get; set; }
        [IsIgnored]
        [NotMapped]
        public string denumireCaen { get; set; }
        [IsIgnored]
        [NotMapped]
        public string judet { get; set; }
        [IsIgnored]
        [NotMapped]
        public string codJudet { get; set; }


        [IsIgnored]
        [NotMapped]
        public string data { get; set; }
        [IsIgnored]
        [NotMapped]
        public string text2 { get; set; }
        [IsIgnored]
        [NotMapped]
        public string text3 { get; set; }

        public event PropertyChangedEventHandler PropertyChanged;
    }



}
