/*
 * Plain data classes that Newtonsoft.Json fills from the tax authority's responses. One is a VAT
 * lookup whose found list holds general company data plus three status flags, and another is a
 * paged e-Factura message list. Fields bind to JSON keys by name, except detalii, whose setter
 * also extracts the issuer and beneficiary CIFs from the message text. AsiguratD112 and
 * Partener394 only hold string fields.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace melnevel
{
    public class tvaDateGenerale
    {
        public string cui;
        public string denumire;
        public string adresa;
    }
    public class tvaInregistrareScop
    {
        public bool scpTVA;
    }

    public class tvaIncasare
    {
        public bool statusTvaIncasare;
    }

    public class tvaInactivi
    {
        public bool statusInactivi;
    }
    public class rspAnafTva
    {
        public tvaDateGenerale date_generale;
        public tvaInregistrareScop inregistrare_scop_Tva;
        public tvaIncasare inregistrare_RTVAI;
        public tvaInactivi stare_inactiv;


    }

    public class rspAnafTvaMain
    {

        public List<rspAnafTva> found;


    }

    public class rspAnafEFactura
    {
        public string cif;
        public Int64 id_solicitare;
        public string _detalii;
        public string tip;
        public Int64 id;
        public string data_creare;

        public string cifEmitent;
        public string cifBeneficiar;

        public string numeEmitent;
        public string numeBeneficiar;

        /// <summary>
        /// Newtonsoft.Json fills this property from the detalii key, so the CIFs are derived during
        /// deserialisation; assigning the public _detalii field directly skips that parsing.
        /// </summary>
        [JsonProperty("detalii")]
        public string detalii {
            get { return _detalii; }
            set { _detalii = value; 
                // Each CIF comes from Extra.firstOccurence, called with the key= marker and a
                // space as the delimiter, and is then trimmed.
                cifEmitent=Extra.firstOccurence(_detalii, "cif_emitent=", " ").Trim();
                cifBeneficiar = Extra.firstOccurence(_detalii, "cif_beneficiar=", " ").Trim();

                // If either CIF came out empty and the text contains "in numele", both are
                // replaced together: the issuer from "transmisa de cif=" and the beneficiary from
                // "in numele cif=".
                if (cifEmitent == "" || cifBeneficiar == "") {
                    if (_detalii.Contains("in numele")) {
                        cifEmitent = Extra.firstOccurence(_detalii, "transmisa de cif=", " ").Trim();
                        cifBeneficiar =Extra.firstOccurence(_detalii, "in numele cif=", " ").Trim();
                    }
                }


            }
        }
    }

    public class rspAnafEFacturaMain
    {
        /// <summary>
        /// Paging counts and indexes are kept as strings and start empty.
        /// </summary>
        public string cui = "";
        public string serial = "";
        public string titlu = "";
        public string eroare = "";
        public string numar_inregistrari_in_pagina = "";
        public string numar_total_inregistrari_per_pagina = "";
        public string numar_total_inregistrari = "";
        public string numar_total_pagini = "";
        public string index_pagina_curenta = "";
        public List<rspAnafEFactura> mesaje;

        /// <summary>
        /// Trims both CIFs of each message; a null mesaje list is skipped.
        /// </summary>
        public void trimAllCui() {
            if (mesaje != null) {
                foreach (var p in mesaje) {
                    p.cifBeneficiar = p.cifBeneficiar.Trim();
                    p.cifEmitent = p.cifEmitent.Trim();
                }
            }
        }
    }

    public class AsiguratD112
    {
        public string nume;
        public string prenume;
        public string cnp;
        public string salariu;
    }

    /// <summary>
    /// The comments name the system each code belongs to: melnevel, the 394 declaration, or the tax
    /// authority.
    /// </summary>
    public class Partener394
    {
        public string tip; // denumirea tip partener in melnevel
        public string tip_partener; // in 394
        public string tip_anaf; // in anaf
        public string tip_partener_anaf; // in 394

    }
}
