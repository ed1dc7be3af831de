using System.Collections.Generic;

namespace melnevel
{
    //Aici sunt informatii agregate despre un client, pentru comparare cu datele primite
    //din smartbill si saga
    public class infoSB
    {
        public bool gasitInSaga;                        //au fost aduse date despre furnizori in saga?
        public int nrNoteInAfaraTop;
        
        public Dictionary<string, int> parteneri;
        public string denumire;

        /// <summary>
        /// Counts are only filled in while reading data for one client; the constructor leaves them
        /// at zero.
        /// </summary>
        public int nrNoteTotal;                         //cate note contabile am citit pentru acest client
        public int nrD112;
        public bool salarii1;
        public bool salarii2;
        public bool salarii3;
        public int nrD394;
        public string procentFurnizoriInSmartBill;      //cat la suta din facturile de cumparare din D394 sunt gasite in SmartBill
        public string sumaFacturiInSmartBill;
        public int nrFurnizoriDinD394;                  //Cati furnizori unici sunt in declaratia 394.
        public int nrFactIntr;
        public bool centreCostSaga;
        public bool sb;                                 //exista facturi in SmartBill pe acest client?

        public infoSB()
        {
            denumire = "";
            sb = false;
            gasitInSaga = false;
            // Percentage and sum are kept as text and start at "0" so they can be shown even when
            // no SmartBill data was found.
            procentFurnizoriInSmartBill = "0";
            sumaFacturiInSmartBill = "0";
            parteneri = new Dictionary<string, int>();
        }
    };
}
