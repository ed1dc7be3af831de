/*
 * Observable list of e-invoice documents that the UI can bind to, refreshed by merging batches
 * through update. A document is accepted only when its issuer or buyer CIF is in Extra.cui_permis.
 * New ids are appended, while known ids have their fields copied onto the existing object, so
 * bound rows change in place instead of being replaced. The other methods count pending downloads
 * and read or set the chk flag on every document.
 */
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.ObjectModel;
using System.Linq;

namespace melnevel
{
    public class ListaEFactura : ObservableCollection<DocumentEFactura>
    {
        RunStatus r;
        public ListaEFactura() : base()
        {

        }
        public ListaEFactura(ref RunStatus r) : base()
        {
            this.r = r;
        }
        public long getMaxId()
        {
            // An empty list gives 0, so every positive id in the first batch counts as new.
            if (this.Count == 0) return 0;
            return this.Max(r => r.id);
        }
        public int getNedescarcate()
        {
            // A document is pending when descarcat is 0 or 10. Documents of tip "Erori incarcare"
            // are never counted.
            return this.Count(s => (s.descarcat == 0 || s.descarcat==10) && s.tip != "Erori incarcare");
        }
        public void update(ObservableCollection<DocumentEFactura> updateList)
        {
            // Taken once, before the loop. For example, existing ids 1 to 5 give m = 5, so an
            // incoming id 7 is appended, while an incoming id 3 is merged into the document
            // already held.
            long m = getMaxId();
            foreach (DocumentEFactura d in updateList)
            {
                
                if (Extra.cui_permis.ContainsKey(d.cifEmitent) || Extra.cui_permis.ContainsKey(d.cifBeneficiar))
                {
                    int nr = this.Where(s => s.id == d.id).Count();
                    if (d.id > m || nr==0)
                    {
                        this.Add(d);
                    }
                    else
                    {
                        // Neither id nor chk is copied, so the user's check mark survives the
                        // merge.
                        DocumentEFactura dold = this.Where(s => s.id == d.id).First();
                        dold.anaf_id = d.anaf_id;
                        dold.detalii = d.detalii;
                        dold.data_creare = d.data_creare;
                        dold.data_descarcare = d.data_descarcare;
                        dold.id_solicitare = d.id_solicitare;
                        dold.tip = d.tip;
                        dold.descarcat = d.descarcat;
                        dold.detalii_descarcare = d.detalii_descarcare;
                        dold.cifBeneficiar = d.cifBeneficiar;
                        dold.cifEmitent = d.cifEmitent;
                        dold.numeBeneficiar = d.numeBeneficiar;
                        dold.numeEmitent = d.numeEmitent;
                        dold.nrFact = d.nrFact;
                    
                }
                }
             
            }
        }
        public void checkAll(bool t)
        {
            foreach(var s in this)
            {
                s.chk = t;
            }
        }
        public int getChecked(bool sol)
        {
            return this.Where(s => s.chk).Count();
        }
    }
}
