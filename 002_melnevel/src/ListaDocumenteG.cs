using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace melnevel
{
    public class ListaDocumenteG : ObservableCollection<Document>
    {
        /// <summary>
        /// Sets chk on every document, including ones hidden by the filter, and returns them all as
        /// a list.
        /// </summary>
        public List<Document> checkAll(bool t)
        {
            //prima dată deselectez toate documentele, inclusiv cele ascunse de filtru
            this.Select(c => { c.chk = false; return c; }).ToList();
            // Both passes run immediately through ToList; without it the Select would never
            // execute.
            return this.Select(c => { c.chk = t; return c; }).ToList();
        }
    }
}
