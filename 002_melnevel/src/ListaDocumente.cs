using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;
using Microsoft.Win32;
using MimeKit;
using MailKit;
using MailKit.Net.Smtp;
using MailKit.Search;
using Org.BouncyCastle.Cms;
using Org.BouncyCastle.Utilities;
using iTextSharp.text.pdf;
using SharpCompress.Archives;
using SharpCompress.Archives.Zip;
using SharpCompress.Common;
using SharpCompress.Readers;
using Newtonsoft.Json;
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Input;
using System.Windows.Documents;
using System.Xml;
using System.Xml.Serialization;
using System.IO;
using System.Text;
using System.IO.Pipes;
using System.Timers;
using System.Collections.ObjectModel;
using OfficeOpenXml;
using System.Security.Cryptography;
using System.Diagnostics;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using System.Globalization;

namespace melnevel
{
  /// <summary>
  /// EF Core context that also hosts the batch sessions; the Documente set is both the persistent
  /// store and, through its local view, the list the UI shows.
  /// </summary>
  public class ListaDocumente : DbContext
  {
    /// <summary>
    /// Registry key from which every setting in this class is read with Registry.GetValue, each
    /// with its own default when the value is missing.
    /// </summary>
    private const string regPath = @"HKEY_CURRENT_USER\Software\obdelix";
    /// <summary>
    /// Outcome counters shared by the sessions. Each Begin method zeroes only the subset it uses,
    /// so a counter not reset by the session that just ran still holds the value from an earlier
    /// one.
    /// </summary>
    public int erori, procesate,total, erori_lunaan,opis, erori_procesare, erori_recipisa, erori_semnare, erori_ignorare,
        erori_extensie, erori_mutare, erori_preluareindex, erori_comunicatii, ignorate, erori_tehnicanaaf, erori_documentinvalid, erori_salvare, 
        erori_descarcare, erori_raspunsinvalid;

    /// <summary>
    /// Totals filled only by BeginD4200 while it walks mails and attachments; totalOpis is also
    /// reused by BeginDepunere as the count of pending A4200 rows.
    /// </summary>
    public int totalMail, totalAtasamente, totalRAR, totalZIP, total7Z,totalOpis;
    /// <summary>
    /// Paths of merged PDFs returned by Extra.printPdf: S after BeginSemnare, D, R and DR after
    /// BeginRecipise. BeginSemnare treats the text ERR as a failed merge.
    /// </summary>
    public string printFileS, printFileD, printFileR, printFileDR;

    /// <summary>
    /// Running text log for BeginD4200; it is written out through Extra.ev_log only from that
    /// method's error paths.
    /// </summary>
    private string logEvents = "";
    /// <summary>
    /// Cleared at the start of BeginSemnare and filled with the D394 mismatch report text for every
    /// file rejected on that ground.
    /// </summary>
    public string extraLog = "";

    /// <summary>
    /// All Document rows; the session methods add entities to the context with Add and persist them
    /// only when SaveChanges runs at the end of a session or inside sendinfo.
    /// </summary>
    public DbSet<Document> Documente
    {
        set;
        get;
    }

    /// <summary>
    /// The database file is named relative to the process working directory, so starting the
    /// program from another folder opens or creates a different database.
    /// </summary>
    protected override void OnConfiguring(DbContextOptionsBuilder optionsBuilder)
    {
      optionsBuilder.UseSqlite("Data Source=n4s_local.db");
    }


    // Notifier event
    public delegate void SemnareDoneHandler();
    /// <summary>
    /// Raised at the very end of each session without a null check, so a handler must be attached
    /// before the Begin method runs. D4200Done is raised from the worker thread inside Task.Run,
    /// the other three after the await.
    /// </summary>
    public event SemnareDoneHandler SemnareDone;

    public delegate void DepunereDoneHandler();
    public event DepunereDoneHandler DepunereDone;

    public delegate void RecipiseDoneHandler();
    public event RecipiseDoneHandler RecipiseDone;

    public delegate void D4200DoneHandler();
    public event D4200DoneHandler D4200Done;

    /// <summary>
    /// Cancellation flag polled between files and during retry countdowns; each Begin method sets
    /// it back to false at its start, so a cancel issued before a session starts has no effect on
    /// it.
    /// </summary>
    public bool anulare { get; set; }
    public string mailuser { get; set; }
    public string mailpass { get; set; }
    public string mailserver { get; set; }

    /// <summary>
    /// Runs raw SQL, which bypasses the change tracker: entities already loaded into
    /// Documente.Local stay there and stay tracked. With onlySync true only rows whose hash is sync
    /// are removed.
    /// </summary>
    public void deleteAll(bool onlySync)
    {
      if (onlySync)
      {
        Database.ExecuteSqlCommand("DELETE FROM [Documente] WHERE hash='sync'");
        return;
      }
      Database.ExecuteSqlCommand("DELETE FROM [Documente]");
    }

    /// <summary>
    /// SaveChanges writes every pending change of the context, not just this removal, so any rows a
    /// session has added but not yet saved are written too.
    /// </summary>
    public void deleteItem(Document d)
    {
      Remove(d);
      SaveChanges();
    }

    /// <summary>
    /// Detaches only entities still in the Added state, so rows added by an earlier unfinished run
    /// are not written by the next SaveChanges; modified or deleted entries are left untouched.
    /// </summary>
    private void discardChanges()
    {
      ChangeTracker.Entries().Where(e => e.Entity != null).Where(e => e.State == EntityState.Added).ToList().ForEach(e => { e.State = EntityState.Detached; });
    }

    /// <summary>
    /// Load pulls the whole table into the local view; EF Core keeps the returned collection in
    /// step with tracked entities, which is why the sessions call Add on the UI thread through the
    /// dispatcher.
    /// </summary>
    public ObservableCollection<Document> getResults()
    {
      Documente.Load();
      return Documente.Local.ToObservableCollection();
    }

        /// <summary>
        /// Stores the three nullable dates as text in the form dd.MM.yyyy HH:mm, so seconds are
        /// dropped and a round trip keeps only the minute. A null date is written as an empty
        /// string; on reading, blank text or text that fails the exact ro-RO parse becomes null
        /// instead of throwing.
        /// </summary>
        protected override void OnModelCreating(ModelBuilder modelBuilder)
        {
            // Each converter gets its own out target for TryParseExact because an out argument
            // inside an expression lambda must be a captured variable.
            var parsedDateTime = new DateTime();
            var parsedDateTime2 = new DateTime();
            var parsedDateTime3 = new DateTime();

            ValueConverter<DateTime?, string> dateConverter = new ValueConverter<DateTime?, string>(
              v => v.HasValue ? v.Value.ToString("dd.MM.yyyy HH:mm") : String.Empty,
              v => string.IsNullOrWhiteSpace(v) ? (DateTime?)null
                  : DateTime.TryParseExact(v, "dd.MM.yyyy HH:mm", new CultureInfo("ro-RO", false), DateTimeStyles.None, out parsedDateTime) ? parsedDateTime : (DateTime?)null);

            ValueConverter<DateTime?, string> dateConverter2 = new ValueConverter<DateTime?, string>(
              v => v.HasValue ? v.Value.ToString("dd.MM.yyyy HH:mm") : String.Empty,
              v => string.IsNullOrWhiteSpace(v) ? (DateTime?)null
                  : DateTime.TryParseExact(v, "dd.MM.yyyy HH:mm", new CultureInfo("ro-RO", false), DateTimeStyles.None, out parsedDateTime2) ? parsedDateTime2 : (DateTime?)null);

            ValueConverter<DateTime?, string> dateConverter3 = new ValueConverter<DateTime?, string>(
              v => v.HasValue ? v.Value.ToString("dd.MM.yyyy HH:mm") : String.Empty,
              v => string.IsNullOrWhiteSpace(v) ? (DateTime?)null
                  : DateTime.TryParseExact(v, "dd.MM.yyyy HH:mm", new CultureInfo("ro-RO", false), DateTimeStyles.None, out parsedDateTime3) ? parsedDateTime3 : (DateTime?)null);

            // One converter per column; all three apply the same format, so text written by any of
            // them can be read by any other.
            modelBuilder.Entity<Document>().Property(d => d.data_depunere).HasConversion(dateConverter);
      modelBuilder.Entity<Document>().Property(d => d.data_semnare).HasConversion(dateConverter2);
      modelBuilder.Entity<Document>().Property(d => d.data_descarcare).HasConversion(dateConverter3);
    }


    /// <summary>
    /// Returns documents whose signing, submission or download time falls in the range; a null
    /// bound returns the whole table. The end is moved to 23:59 of its day: an end of midnight on
    /// day D becomes D 23:59, which covers every stored time of that day since stored values have
    /// minute precision. Comparisons with a null date are false, so a row matches only through a
    /// date it actually has.
    /// </summary>
    public IEnumerable<Document> getByInterval(DateTime? a,DateTime? _b)
    {   
      if(a==null || _b ==null) return Documente.AsEnumerable();
      DateTime? b = _b.Value.AddHours(23).AddMinutes(59);
      List<Document> rez = new List<Document>();

      // Enumerating Documente runs the query and filters in memory, because the dates are stored
      // as dd.MM.yyyy text that SQL would not order by time.
      foreach(Document d in Documente)
      {
        if((d.data_semnare>=a && d.data_semnare <=b) || 
           (d.data_depunere >=a && d.data_depunere <=b)||
           (d.data_descarcare >= a && d.data_descarcare <= b))
        {
          rez.Add(d);
        }
      }

      return rez.AsEnumerable();
    }

    /// <summary>
    /// Collapses every A4200(...) type into one A4200 entry. The entry is added even when no such
    /// row exists, so it always appears in the sorted list.
    /// </summary>
    public List<string> getTip()
    {
      List<string> r = Documente.Where(ta => !ta.tip.Contains("A4200")).Select(ta => ta.tip).Distinct().ToList();
      r.Add("A4200");

      r.Sort();
      return r;
    }
    /// <summary>
    /// t selects the column: 1 for cui, 2 for denumire; any other value gives an empty list.
    /// </summary>
    public List<string> getFilter(int t)
    {
      List<string> l = new List<string>();
      if(t==1) l=Documente.Select(ta=>ta.cui).Distinct().ToList();
      if(t==2) l=Documente.Select(ta=>ta.denumire).Distinct().ToList();

      l.Sort();
      return l;
    }

    /// <summary>
    /// Expects valideaza to have left &lt;name&gt;_validat.pdf next to the source (for F1129 the
    /// source file itself is used) and writes &lt;name&gt;_semnat.pdf through Extra.semneaza. Sets
    /// d.semnare to 1 on success, 2 on a signing or file error, and 3 when no usable certificate is
    /// configured for the CUI.
    /// </summary>
    private void semneaza(Document d)
    {
            string fb = Path.GetFileNameWithoutExtension(d.fisier) + "_validat.pdf";
            if (d.tip == "F1129") fb = d.fisier;
            
      // Without the validator output there is nothing to pass on, so the document fails before any
      // certificate lookup.
      if (!File.Exists(d.cale + "\\" +  fb))
      {
        d.semnare=2;
        d.eroare_detalii=d.stare="Nu am gasit PDF generat de DUK!";
        return;
      }

      // Extra.semneaza reports its result text into this buffer with the given capacity; the exact
      // text OK is read below as success.
      StringBuilder sb=new StringBuilder(1024); sb.Clear();
      int semnat=0;
      // When cbVerificareCert is 1, the CUI's configured certificate serial decides which
      // certificate is used; otherwise the empty selector is passed and the document is marked as
      // sent to signing.
      string v=(string)Registry.GetValue(regPath,@"cbVerificareCert","");

      if(v=="1")
      {
                // A CUI known from Extra.cuiNuiInfo with a non-empty serial takes this branch; an
                // unknown CUI or empty serial falls to the else branch, which still calls
                // Extra.semneaza but then records state 3.
                if (Extra.cuiNuiInfo.cuiInfo.ContainsKey(d.cui) && Extra.cuiNuiInfo.cuiInfo[d.cui].certSerial!="")
                {
                    // Serials are compared with leading zeros trimmed and upper-cased on the
                    // certificate side, so a configured serial that still has leading zeros will
                    // not match.
                    if (Extra.cuiNuiInfo.cuiInfo[d.cui].certSerial.ToUpper()!= Extra.mycert.SerialNumber.TrimStart('0').ToUpper())
          {
            // Searches the other loaded certificates for the configured serial and passes the
            // lower-case thumbprint of a match; every matching entry triggers a call. If none
            // matches, semnat stays 0 and the document ends in state 3.
            foreach(KeyValuePair<string,System.Security.Cryptography.X509Certificates.X509Certificate2> v2 in Extra.certs)
            {
                            if(v2.Value.SerialNumber.TrimStart('0').ToUpper()==Extra.cuiNuiInfo.cuiInfo[d.cui].certSerial.ToUpper())
              {
                Extra.semneaza(d.cale + "\\" +fb,d.cale+"\\"+ Path.GetFileNameWithoutExtension(d.fisier) + "_semnat.pdf",sb,1024,v2.Value.GetCertHashString().ToLower());
                semnat=2;
              }
            }
          }
          else
          {
            Extra.semneaza(d.cale+"\\" +fb,d.cale+"\\"+ Path.GetFileNameWithoutExtension(d.fisier) + "_semnat.pdf",sb,1024,"");
            semnat=2;
          }
        }
        else
        {
          Extra.semneaza(d.cale+"\\" +fb,d.cale+"\\"+ Path.GetFileNameWithoutExtension(d.fisier) + "_semnat.pdf",sb,1024,"");
          semnat=1;
        }
      }
      else
      {
        Extra.semneaza(d.cale+"\\" +fb,d.cale+"\\"+ Path.GetFileNameWithoutExtension(d.fisier) + "_semnat.pdf",sb,1024,"");
        semnat=2;
      }

      // semnat 0 means a configured serial with no matching certificate, 1 means no serial
      // configured; both skip the success checks and leave the produced file unchecked.
      if(semnat==0 || semnat==1)
      {
                if (semnat == 0)
                {
                    d.semnare = 3;
                    d.stare = "Nu am gasit certificatul pentru semnare!";
                    // Only reached when the CUI key exists, since semnat stays 0 only inside the
                    // branch that checked ContainsKey.
                    d.eroare_detalii = "Acest CUI poate fi semnat doar cu certificatul atribuit de ANAF acestuia, cu seria " + Extra.cuiNuiInfo.cuiInfo[d.cui].certSerial;
                }
                if (semnat == 1)
                {
                    d.semnare = 3;
                    d.stare = "Acest CUI nu are nici un certificat configurat!";
                    d.eroare_detalii = "Nu am gasit acest CUI in SPV. Configurati manual certificatul pe care doriti sa il folositi la semnare din tab-ul Vector/Buton modifica vector…/Firma/Modifica date";
                }
      }
      else
      {
        // Any buffer text other than OK is an error, even if a file was produced.
        if(sb.ToString()!="OK") {d.semnare=2;d.eroare_detalii=d.stare="Eroare semnare.";}
        else
        {
          d.semnare=1;
          d.stare="Semnare fara probleme.";
        }
        
        // Checked after the buffer so a missing output file overrides a reported OK.
        if(!File.Exists(d.cale + "\\" +Path.GetFileNameWithoutExtension(d.fisier) + "_semnat.pdf"))
        {
          d.semnare=2;
          d.eroare_detalii=d.stare="Nu am gasit fisierul semnat.";
        }
      }

      // The intermediate validator PDF is removed whatever the outcome; a failed delete is
      // ignored.
      try {
        File.Delete(d.cale + "\\" +Path.GetFileNameWithoutExtension(d.fisier) + "_validat.pdf");
      }
      catch {}
    }

    private void valideaza(string path, string filename, string extension,string tip)
    {
      string tip2=tip;
      if(tip2.Contains("A4200")) tip2="A4200";

      string arg=" -jar \""+Extra.dukjar + "\" -p "+tip2+" \"" + path + "\\" + filename + extension + "\" \"" + path + "\\" + filename + extension + "_err.txt\"  0 0 \"" 
        + path + "\\" + filename + "_validat.pdf";

      // Released by whichever task finishes first: the process exiting or the 20 second watchdog,
      // so the caller waits at most about 20 seconds.
      ManualResetEvent mre = new ManualResetEvent(false);
      Process process = new Process();
      Task.Run(() =>
      {
        process.StartInfo.FileName = Extra.java;
        process.StartInfo.Arguments = arg;
        process.StartInfo.UseShellExecute = false;
        process.StartInfo.CreateNoWindow = true;
        process.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
        process.Start();
        process.WaitForExit();
        process.Close();
        mre.Set();
      });

      // The watchdog always sleeps the full 20 seconds, even after the process has ended; its Kill
      // on a closed process throws and is swallowed.
      Task.Run(() =>
      {
        System.Threading.Thread.Sleep(20000); // timeout 20seconds
        try
        {
          process.Kill();
          process.Close();
        }
        catch {}
        mre.Set();
      });
      mre.WaitOne();
    }
    /// <summary>
    /// Finds the row by the SHA-1 hex of the signed PDF that BeginSemnare stored in d.hash; the
    /// second argument does not take part in the lookup.
    /// </summary>
    private Document getDoc(string hash,string fn)
    {
      return Documente.Where<Document>(s => s.hash == hash).FirstOrDefault();
    }

    /// <summary>
    /// Callers read d.tip, d.cui and the other fields after this call and treat false as failure;
    /// BeginDepunere rethrows using d.eroare_detalii as the message.
    /// </summary>
    public bool getXmlFromDoc(Document d,string filename)
    {
            return Extra.getXmlFromDoc(d, filename,null);
    }

    /// <summary>
    /// Sends the whole document as JSON, followed by $$$, in a form POST to the address in the
    /// appLogUrl resource. When Extra.clientExtra contains dbSync the context is saved first, so
    /// every call also persists all pending rows. Any exception is only logged, so a failed send
    /// never stops a session.
    /// </summary>
    public void sendinfo(Document d, string etapa)
    {
      if(Extra.clientExtra.Contains("dbSync")) SaveChanges();
      try
      {
        // Tags the row with the session step before serializing, so the stage is part of the sent
        // JSON and of the stored row.
        d.etapa = etapa;
        string json=JsonConvert.SerializeObject(d)+"$$$";
        using (WebClient wbc = new WebClient(120000) { Encoding = System.Text.Encoding.UTF8, CachePolicy = new System.Net.Cache.RequestCachePolicy(System.Net.Cache.RequestCacheLevel.NoCacheNoStore), Headers = { [System.Net.HttpRequestHeader.ContentType] = "application/x-www-form-urlencoded" } })
        {
          NameValueCollection ns = new NameValueCollection();
          ns.Add("mesaj", "slog");
          ns.Add("certUid", Extra.certUid);
          ns.Add("info", json);
          byte[] response = wbc.UploadValues(new Uri((string)Application.Current.FindResource("appLogUrl")), "POST", ns);
        }
     }
      catch(Exception ex) { Extra.ev_log("sendinfo "+ex.ToString(),true); }
    }

    /// <summary>
    /// Signing session over the top-level files of Extra.semnarePath. Each file is classified by
    /// extension: PDFs have their embedded XML extracted, XML files are read directly, and
    /// p7b/p7m/p7s files are unpacked as CMS data, where an mReg header gathers its sibling parts
    /// into a subfolder. Validation output files then decide errors, semneaza runs only while
    /// d.semnare is still 0, and the result decides whether the file moves to signed, processed or
    /// error folders.
    /// </summary>
    public async Task BeginSemnare(tabProcesare tp,RunStatus rs)
    {
      // Drops rows added by an earlier session but never saved, so the SaveChanges at the end
      // writes only this session's rows.
      discardChanges();
      opis=ignorate=erori_extensie=erori_ignorare=erori_procesare=erori_semnare=total=erori=procesate=0;
      printFileS="";
      extraLog="";
      anulare=false;
      int i=0;
      // The stored password has 32 leading characters before its Base64 part; the code skips them
      // and decodes the rest as ASCII. A stored value shorter than 32 characters makes Substring
      // throw, which faults the returned task before any file is touched.
      string mailuser=(string)Registry.GetValue(regPath,@"SpvMailUser","");
      string mailpass=(string)Registry.GetValue(regPath,@"SpvMailPass","");
      if(mailpass!="") mailpass=System.Text.Encoding.ASCII.GetString(Convert.FromBase64String(mailpass.Substring(32)));
      string mailserver=((string)Registry.GetValue(regPath,@"SpvMailServer","")).Trim();

      bool erori394=false;
      // A missing value yields the default 2, so blocking on D394 mismatches is on unless the
      // setting holds another number.
      if((int)Registry.GetValue(regPath,@"cbOpreste394",2)==2) erori394=true;

      // Failed documents are collected to build one HTML mail per contact address after the loop.
      List<Document> eroriSemnare = new List<Document>();
      // Accumulates text from Extra.getBilantChangeInfo for S1005, S1003 and BILANT documents; it
      // is posted once at the end.
      string bilantInfo="";

      await Task.Run(() =>
      {
        List<System.Tuple<string,string>> routes = new List<System.Tuple<string,string>>();
        // Paired with changeSpvRunState(true) after the await, which runs even when the loop
        // breaks on cancellation.
        rs.changeSpvRunState(false);
        Extra.reloadCui();
        // Only the top level is listed, so the per-bundle subfolders created below are not scanned
        // as input.
        string[] ss=Directory.GetFiles(Extra.semnarePath);

        // The message box is shown from the worker thread; with no files the loop simply does not
        // run and the print, mail and save steps still follow.
        if(ss.Length==0) MessageBox.Show("Nu există nici un fișier în calea de semnare!","obdelix",MessageBoxButton.OK,MessageBoxImage.Exclamation);
        total=ss.Length;

        tp.setProgres(ss.Length,0,0,true);

        foreach(string s in ss)
        {
          // Needed because an mReg header moves its sibling part files into a subfolder, so later
          // names in this listing may no longer exist.
          if(!File.Exists(s)) {tp.setProgres(ss.Length,++i,erori,true,opis);continue;}

          bool isPdf=false;
          string idOpis="";
          string folderOpis="";

          if(anulare) break;
          Document d=new Document();
          d.fisier=Path.GetFileName(s);
          tp.setCurrentFile(d.fisier);
          d.cale=Path.GetDirectoryName(s);
          d.data_semnare=DateTime.Now;

          string extension=Path.GetExtension(s).ToLower();
          // Files with any other extension are moved to Extra.extensieneacceptataPath and recorded
          // as errors without further processing.
          if(extension!=".pdf" && extension!=".xml" && extension!=".p7b" && extension != ".p7m" && extension != ".p7s")
          {
            d.semnare=2;
            d.eroare_detalii=d.stare="Extensie neacceptată";
            try {Extra.MoveFile(s,Extra.extensieneacceptataPath + "\\" + Path.GetFileName(s));}
            catch(Exception ex) {d.eroare_detalii=ex.ToString();d.stare="Extensie neacceptată.Eroare mutare";}

            sendinfo(d,"semnare");
            Application.Current.Dispatcher.Invoke(new Action(() => {Add(d);}));

            erori++;erori_extensie++;
            tp.setProgres(ss.Length,++i,erori,true,opis);
            continue;
          }

          string filename=Path.GetFileNameWithoutExtension(d.fisier);
          extension=Path.GetExtension(d.fisier).ToLower();

          // Extracts every embedded attachment with an .XML extension to <name>.xml beside the
          // PDF; if several exist, each overwrites the same file and the last one wins.
          if(extension==".pdf")
          {
            isPdf=true;
            PdfReader reader = null;
            try
            {
              reader=new PdfReader(s);

              PdfDictionary catalog = null;
              PdfDictionary names = null;
              PdfDictionary embedded = null;
              PdfDictionary filespec = null;
              PdfDictionary refs = null;
              PrStream stream = null;

              catalog = (PdfDictionary)PdfReader.GetPdfObject(reader.Catalog.Get(PdfName.Names));
              if (catalog != null) {
                names = (PdfDictionary)PdfReader.GetPdfObject(catalog.Get(PdfName.Embeddedfiles));
                if (names != null && names.Keys.Count > 0)
                {
                  // check each name
                  PdfArray a = names.GetAsArray(PdfName.Names);
                  // The Names array alternates name and file specification, so the j++ inside the
                  // body plus the loop increment visits only odd slots: for [n0, f0, n1, f1] it
                  // reads j=1 and j=3.
                  for (int j = 0; j < a.Size; j++) 
                  {
                    j++; //skip ahead to the value - this will normally be an IndirectReference (at least, with iText)
                    filespec = a.GetAsDict(j);
                    refs = filespec.GetAsDict(PdfName.EF);
  
                    foreach(PdfName refKey in refs.Keys)
                    {
                      stream = (PrStream)PdfReader.GetPdfObject(refs.GetAsIndirectObject(refKey));
                      // The file name is read from the filespec under the same key as the stream
                      // in EF, so the extension check uses the name that goes with that stream.
                      String attachment = filespec.GetAsString(refKey).ToString();

                      if(Path.GetExtension(attachment).ToUpper()==".XML")
                      {
                        byte[] b = PdfReader.GetStreamBytes(stream);
                        File.WriteAllBytes(d.cale + "\\" + filename + ".xml",b);
                      }
                    }
                  }
                }
              }
              reader.Close();
            }
            catch(Exception ex)
            {
              d.stare=d.eroare_detalii="Eroare extragere XML.";
              d.eroare_detalii += "iEx: "+ex.ToString();
              d.semnare=2;
              erori++;erori_procesare++;
              tp.setProgres(ss.Length,++i,erori,true,opis);
              try {reader.Close();} catch {}

              sendinfo(d,"semnare");
              d.eroare_detalii="Eroare extragere XML. Verificati daca documentul nu este corupt.";
              try {File.Move(d.cale + "\\" +filename + ".pdf",Extra.eroriSemnarePath + "\\" + filename + ".pdf");} catch {}
              Application.Current.Dispatcher.Invoke(new Action(() => {Add(d);}));
              continue;
            }

            // A readable PDF without an XML attachment is moved with a FARA_XML_ prefix and not
            // processed further.
            if(!File.Exists(d.cale + "\\" +filename + ".xml"))
            {
              d.semnare=2;
              d.eroare_detalii=d.stare="Nu am găsit XML extras";
              try {File.Move(d.cale + "\\" +filename + ".pdf",Extra.eroriSemnarePath + "\\FARA_XML_" + filename + ".pdf");} catch {}

              erori++;erori_semnare++;
              tp.setProgres(ss.Length,++i,erori,true);

              Application.Current.Dispatcher.Invoke(new Action(() => {Add(d);}));
              sendinfo(d,"semnare");
              continue;
            }
          }

          // PDFs reach here with the XML already extracted; a false result from getXmlFromDoc
          // marks the document failed but still lets it flow through the common error handling
          // below.
          if(extension==".xml" || extension==".pdf")
          {
                        if (!getXmlFromDoc(d,filename))
            {
              d.semnare=2;
              erori_procesare++;erori++;
            }
            else
            {
              if (isPdf)
              {
                // The extracted copy is no longer needed once parsed; for a PDF the validator is
                // then given the original file with its own extension.
                try {File.Delete(d.cale + "\\" + filename + ".xml");} catch {}
              }
              // Each D112 read here registers its employer (name, register, administrator, address).
              if(d.tip=="D112")
                try {using(LAngajatori la=new LAngajatori()) la.addCui(d);} catch(Exception ex) {Extra.ev_log("addCui "+ex.ToString(),true);}

              // F1129 skips validation; semneaza signs the source file directly for that type.
              if(d.tip!="F1129")
              {
                valideaza(d.cale,filename,extension,d.tip);
              }
            } 
          }

                    // Signed containers: the CMS signed content is copied out, decoded as UTF-8,
                    // run through Regex.Unescape and parsed as XML. The root element decides the
                    // path: mReg is the header of a bundle, any other root is a part.
                    if (extension == ".p7b" || extension == ".p7m" || extension == ".p7s")
                    {
                        XmlDocument doc = new XmlDocument();
                        byte[] c;
                        string contentStr;
                        try
                        {
                            Byte[] encodedSignedCms = File.ReadAllBytes(s);
                            MemoryStream ms = new MemoryStream();
                            new CmsSignedDataParser(encodedSignedCms).GetSignedContent().ContentStream.CopyTo(ms);

                            c = ms.ToArray();
                            contentStr = System.Text.Encoding.UTF8.GetString(c);
                            doc.LoadXml(Regex.Unescape(contentStr));
                        }
                        catch (Exception ex)
                        {
                            // An unreadable container is recorded as failed and the file is left
                            // where it is.
                            d.eroare_detalii += "Fisier 4200 invalid!";
                            d.stare = "Fisier 4200 invalid!"; 
                            d.semnare = 2;
                            erori_semnare++;
                            erori++;
                            tp.setProgres(ss.Length, ++i, erori, true, opis);

                            Application.Current.Dispatcher.Invoke(new Action(() => {Add(d);}));
                            continue;
                        }

                        XmlElement root = doc.DocumentElement;
                        // The header's idM must be at least 24 characters: its first 10 characters
                        // name the bundle, characters 10 to 13 give the year and 14 to 15 the
                        // month. For an idM starting with 0123456789 then 2024 then 03, the type
                        // becomes A4200(0123456789), an is 2024 and luna is 03.
                        if (root.Name == "mReg")
                        {
                string id=root.GetAttribute("idM");
                            if (id.Length >= 24)
                            {
                                idOpis = id.Substring(0, 10);
                                folderOpis = idOpis + "\\";
                                d.tip = "A4200(" + id.Substring(0, 10) + ")"; d.cui=root.GetAttribute("cif");
                                d.denumire=Extra.getCuiName(d.cui,"");
                                d.an = id.Substring(10, 4);
                                d.luna = id.Substring(14, 2);if (d.luna.Length == 1) d.luna = "0" + d.luna;
                    int j=0;
                    // Clears a leftover subfolder with the same bundle name, giving up after a few
                    // tries 200 ms apart; errors from locked files are ignored.
                    while(Directory.Exists(Extra.semnarePath+"\\"+id.Substring(0,10)))
                                {
                                    try {Directory.Delete(Extra.semnarePath+"\\"+id.Substring(0,10),true);} catch{}
                                    if(j>4) break;Thread.Sleep(200);j++;
                    }
                    opis++;
                                Directory.CreateDirectory(Extra.semnarePath + "\\" + id.Substring(0, 10));
                                // The header file moves into the bundle subfolder and d.cale
                                // follows it, so validation and the later moves work inside that
                                // subfolder.
                                d.cale= Path.GetDirectoryName(Extra.MoveFile(s, Extra.semnarePath + "\\" + id.Substring(0, 10) + "\\" + d.fisier));

                                // find the others
                                foreach (string ps in Directory.GetFiles(Extra.semnarePath))
                                {
                                    string eps = Path.GetExtension(ps).ToLower();
                                    if (eps == ".p7b" || eps == ".p7m" || eps == ".p7s")
                                    {
                    try
                    {
                      Byte[] t_encodedSignedCms = File.ReadAllBytes(ps);
                      MemoryStream mst = new MemoryStream();
                      new CmsSignedDataParser(t_encodedSignedCms).GetSignedContent().ContentStream.CopyTo(mst);

                      c = mst.ToArray();
                      contentStr = System.Text.Encoding.UTF8.GetString(c);
                      
                      doc = new XmlDocument();
                      doc.LoadXml(Regex.Unescape(contentStr));
                      root = doc.DocumentElement;
                    }
                    catch (Exception ex)
                    {
                      d.stare="OPIS-ul contine cel putin un Z invalid!";
                      d.eroare_detalii="OPIS-ul contine cel putin un Z invalid!";
                      d.semnare = 2;
                      Extra.MoveFile(ps, Extra.semnarePath + "\\" + id.Substring(0, 10) + "\\" + Path.GetFileName(ps));
                                            continue;
                                        }


                                        // Other headers found in this scan are skipped because
                                        // their root is mReg; they are handled in their own turn
                                        // of the outer loop.
                                        if (root.Name != "mReg" && root.GetAttribute("idM").Substring(0, 10) == id.Substring(0, 10))
                                        {
                                            Extra.MoveFile(ps, Extra.semnarePath + "\\" + id.Substring(0, 10) + "\\" + Path.GetFileName(ps));
                                            
                                            string st = "NOTFOUND"; string lid="";
                                            foreach (XmlNode node in root.ChildNodes)
                                            {
                                                if (node.Name == "rB" || node.Name == "rT")
                                                {
                                                    st = Extra.processA4200(node.OuterXml);lid=node.Attributes["idR"].Value;
                                                    d.info4200 += root.GetAttribute("idM") + "###" + lid + "###" + st + "|||";
                                                    break;
                                                }
                                            }

                                            // Each gathered part counts as ignored, because it is
                                            // carried by the header's row rather than getting its
                                            // own.
                                            erori_ignorare++;
                                        }
                                    }
                                }
                                // A bundle with an unreadable part is not validated; it is added
                                // now and also passes through the common error steps below.
                                if (d.semnare == 2)
                                {
                                    erori_semnare++;erori++;
                                    Application.Current.Dispatcher.Invoke(new Action(() => {Add(d);}));
                                }
                                else
                                {
                                    // Only the header file is validated, as type A4200, from
                                    // inside the bundle subfolder.
                                    valideaza(d.cale,filename,extension,"A4200");
                                }
                            }
                            else
                            {
                                d.semnare = 2; d.eroare_detalii = "mReg fara lungime corecta";
                                i++;erori++;erori_semnare++;
                                tp.setProgres(ss.Length, i,erori,true, opis);

                                sendinfo(d, "semnare");
                                Application.Current.Dispatcher.Invoke(new Action(() => {Add(d);}));

                                continue;
                            }
                        }
                        else // part of 4200 on its own
                        {
                            d.stare = "Ignorat. Parte din 4200"; d.defaultShow = false;
                            i++;erori_ignorare++;
                            tp.setProgres(ss.Length, i,erori,true, opis);

                            Application.Current.Dispatcher.Invoke(new Action(() => {Add(d);}));
                            sendinfo(d, "semnare");
                            continue;
              
            }
                    }
          // The validator may leave a .log or .dukintegrator.xml.log next to the input; either one
          // marks the document failed. The log moves into the error folder, inside the bundle
          // subfolder for a bundle, and its text is appended to the details.
          if(File.Exists(d.cale+"\\"+filename+extension+".log") && d.tip!="D406") // nu exista pt d406
          {
            d.semnare=2;erori_semnare++;erori++;
            try
            {
              Extra.MoveFile(d.cale+"\\"+filename+extension+".log",Extra.eroriSemnarePath+"\\"+folderOpis+filename+extension+".log");
              d.eroare_detalii+=File.ReadAllText(Extra.eroriSemnarePath+"\\"+folderOpis+filename+extension+".log");
              d.stare="Fisier nevalidat";
            }
            catch
            {
              d.eroare_detalii+="Verificati fisierul .log generat de DUKIntegrator!";
            }
          }
          if(File.Exists(d.cale+"\\"+filename+extension+".dukintegrator.xml.log") && d.tip!="D406")
          {
            d.semnare=2;erori_semnare++;erori++;
            try
            {
              Extra.MoveFile(d.cale+"\\"+filename+extension+".dukintegrator.xml.log",Extra.eroriSemnarePath
              +"\\"+folderOpis+filename+extension+".dukintegrator.xml.log");
              d.eroare_detalii+=File.ReadAllText(Extra.eroriSemnarePath+"\\"+folderOpis+filename+extension+".dukintegrator.xml.log");
              d.stare="Fisier nevalidat";
            }
            catch
            {
              d.eroare_detalii+="Verificati fisierul .log generat de DUKIntegrator!";
            }
          }

          // The error file holding exactly ok means success; any other content fails the document
          // and the file moves to the error folder.
          if(File.Exists(d.cale+"\\"+filename+extension+"_err.txt"))
          {
            string e=File.ReadAllText(d.cale+"\\"+filename+extension+"_err.txt");
            if(e!="ok")
            {
              Extra.MoveFile(d.cale+"\\"+filename+extension+"_err.txt",Extra.eroriSemnarePath+"\\"+folderOpis+filename+extension+"_err.txt");

              d.semnare=2;d.stare="Eroare semnare";d.eroare_detalii+=e;erori_semnare++;erori++;
            }
          }

          // Applies only when the document carries D394 mismatches and the blocking setting is on.
          // The report is written to Extra.rapoartePath\D394 as <name>_<ddMMyyyy>_erori394.txt and
          // its text is added to extraLog.
          if(d.erori394 && erori394)
          {
            extraLog=extraLog+"\r\nNeconcordante D394 in fisierul "+filename+"\r\n";
            d.semnare=2;
            d.stare="Neconcordante in lista parteneri";
            d.eroare_detalii="Exista neconcordante legate de TVA pentru cel putin unul dintre partenerii din declaratie:\r\n"+
                d.d394rez;
            string caleRaport=Extra.rapoartePath + "\\D394";
            if(!Directory.Exists(caleRaport)) Directory.CreateDirectory(caleRaport);
            caleRaport = caleRaport + "\\"+filename+"_"+DateTime.Now.ToString("ddMMyyyy")+"_erori394.txt";
            File.WriteAllText(caleRaport, d.d394rez);

            extraLog=extraLog+d.d394rez+"Raportul pentru acest fisier a fost salvat in:\r\n"+caleRaport+"\r\n";
          }

          // Signing runs only if no earlier step set an error or ignore state.
          if (d.semnare==0)
          {
            semneaza(d);
          }

          // Success path: leftover logs are deleted, the signed PDF is renamed to the upper-cased
          // <denumire>_<tip>_<luna><an>_<cui>_semnat.pdf in Extra.semnatePath, and the file name
          // is taken from the path MoveFile returns. Any failure here turns the document into
          // state 2 and counts as a processing error.
          if(d.semnare==1)
          {
            try
            {
              try
              {
                File.Delete(d.cale + "\\" + filename + extension + ".log");
                File.Delete(d.cale + "\\" + filename + extension + "_err.txt");
                File.Delete(Extra.eroriSemnarePath+"\\" +folderOpis+filename + extension + ".log");
                File.Delete(Extra.eroriSemnarePath+"\\" +folderOpis+filename + extension + "_err.txt");
              }
              catch {}
              
                            string dd = (d.denumire + "_" + d.tip + "_" + d.luna + d.an + "_" + d.cui + "_semnat.pdf").ToUpper();

              d.fisier=Path.GetFileName(Extra.MoveFile(d.cale + "\\" + filename + "_semnat.pdf",Extra.semnatePath+"\\"+dd));
              routes.Add(new System.Tuple<string,string>(Extra.semnatePath+"\\"+d.fisier,""));

              // The SHA-1 hex of the signed file becomes d.hash, the key that BeginDepunere's
              // getDoc later uses to find this row from the same file.
              using(FileStream fs = File.OpenRead(Extra.semnatePath + "\\" + d.fisier))
              {
                SHA1Managed sha1 = new SHA1Managed();
                byte[] hash = sha1.ComputeHash(fs);
                d.hash=BitConverter.ToString(hash).Replace("-", "");
              }

              // adauga in evidenta hash semnat + hash fisier sursa
              try
              {
                string hashcheck="";
                using (FileStream fs = File.OpenRead(Extra.semnarePath + "\\" + filename + extension))
                {
                  SHA1Managed sha1 = new SHA1Managed();
                  byte[] hash = sha1.ComputeHash(fs);hashcheck=BitConverter.ToString(hash).Replace("-", "");
                }
                Extra.semnareHash[d.hash]=hashcheck;
              }
            catch(Exception ex) {Extra.ev_log(ex.ToString(),true);}

              // The source PDF goes to Extra.procesatePath; for a bundle every file still in its
              // subfolder follows, and the subfolder is deleted.
              if (isPdf)
              {
                Extra.MoveFile(d.cale+"\\"+filename+".pdf",Extra.procesatePath+"\\"+filename+".pdf");
                File.Delete(d.cale+"\\"+filename+".xml");
                        }
                        else
                        {
                            // xmlul -> mut si tot ce a aparut de la DUK in urma lui
                            try
                            {
                                Extra.MoveFile(d.cale + "\\" + filename + extension, Extra.procesatePath + "\\" + filename + extension);

                                if (idOpis != "")
                                {
                                    string[] filess = Directory.GetFiles(Extra.semnarePath + "\\" + idOpis);
                                    foreach (string f in filess)
                                        Extra.MoveFile(f, Extra.procesatePath + "\\" + Path.GetFileName(f));

                                    Directory.Delete(Extra.semnarePath + "\\" + idOpis, true);
                                }
                            }
                            catch (Exception ex)
                            {
                                d.stare += " Eroare mutare."; d.eroare_detalii += " Eroare mutare.";
                            }
                        }
                

              // The row's folder now points to the signed copy, which is where BeginDepunere will
              // look.
              d.cale=Extra.semnatePath;
              if(d.tip.ToUpper()=="S1005"||d.tip.ToUpper()=="S1003"||d.tip.ToUpper()=="BILANT")
                bilantInfo+=Extra.getBilantChangeInfo(d);

              procesate++;
            }
            catch(Exception ex)
            {
              d.semnare=2;d.stare="Eroare mutare in semnate";d.eroare_detalii+=ex.ToString();erori_procesare++;erori++;
            }
          }
          
          
          // Failed sources go to Extra.eroriSemnarePath, under the bundle subfolder name for a
          // bundle, together with all files left in that subfolder. A move failure replaces the
          // row's state and details with the exception.
          if(d.semnare==2)
          {
            eroriSemnare.Add(d);

            try {
              
              if(isPdf) Extra.MoveFile(d.cale+"\\"+filename+".pdf",Extra.eroriSemnarePath+"\\"+folderOpis+filename+".pdf");
              else Extra.MoveFile(d.cale+"\\"+filename+extension,Extra.eroriSemnarePath+"\\"+folderOpis+filename+extension);
              if (idOpis != "")
              {
                string[] filess = Directory.GetFiles(Extra.semnarePath + "\\" + idOpis);
                foreach (string f in filess)
                  Extra.MoveFile(f, Extra.eroriSemnarePath + "\\" + folderOpis + Path.GetFileName(f));

                Directory.Delete(Extra.semnarePath + "\\" + idOpis, true);
              }
            }catch(Exception ex){d.stare="Problema mutare";d.eroare_detalii=ex.ToString();}
          }

          // State 3 only cleans up validator logs and leaves the source in place, so the file is
          // picked up again by the next session once a certificate is configured.
          if(d.semnare==3)
          {
            try {
              File.Delete(d.cale + "\\" + filename + extension + ".log");
              File.Delete(d.cale + "\\" + filename + extension + "_err.txt");
              File.Delete(Extra.eroriSemnarePath+"\\" +folderOpis+filename + extension + ".log");
              File.Delete(Extra.eroriSemnarePath+"\\" +folderOpis+filename + extension + "_err.txt");
            }
            catch {}
          }

          // Every file that reaches the end of the loop body is counted, shown through Add and
          // reported with sendinfo.
          tp.setProgres(ss.Length,++i,erori,true,opis);
          Application.Current.Dispatcher.Invoke(new Action(() => {Add(d);}));
          sendinfo(d,"semnare");
        }

        // Merges the signed PDFs queued in routes; when cbPrintDupaSemnare is 1 and the merge did
        // not return ERR, the PDF viewer executable is started to print it silently to the printer
        // named in the registry.
        printFileS=Extra.printPdf(routes,"_S");
        if((string)Registry.GetValue(regPath,@"cbPrintDupaSemnare","")=="1" && printFileS!="ERR")
        {
          Process process2 = new Process();
          ProcessStartInfo pSI2 = new ProcessStartInfo();
          pSI2.FileName = "SumatraPDF.exe";
          string printerName=(string)Registry.GetValue(regPath,@"imprimanta","");
          pSI2.Arguments = "-print-to \"\"\"" + printerName + "\"\"\" -silent \"" + printFileS + "\"";
          process2.StartInfo = pSI2;
          process2.Start();
        }

        // trimitere mailuri
        if(mailuser!="" && mailpass!="" && mailserver!="")
        {
          tp.setCurrentFile("Trimitere mailuri cu informații sau probleme...");
          
          Dictionary<string,string> DictEro = new Dictionary<string,string>();
          foreach(Document d in eroriSemnare)
          {
            if(Extra.cuiNuiInfo.cuiInfo.ContainsKey(d.cui) && Extra.cuiNuiInfo.cuiInfo[d.cui].emailPersoanaContact.Length>5)
            {
              string em=Extra.cuiNuiInfo.cuiInfo[d.cui].emailPersoanaContact;
              // The header and opening table are written once per address; rows are appended per
              // failed document and the closing tags are added when the mail is built.
              if(!DictEro.ContainsKey(em))
              {
                DictEro[em]="";
                DictEro[em]+="Probleme in sesiunea de semnare, "+DateTime.Now.ToString("dd.MM.yyyy HH:mm")+": <br><br>";
                DictEro[em]+="<table style='border-collapse: collapse;' cellpadding='5' border=1>"+"<thead><tr>"+
                                "<th>CUI</th><th>Denumire</th><th>Tip</th><th>Detalii</th></tr></thead>" + "<tbody>";
              }

              string den="";
              if(Extra.cuiNuiInfo.cuiInfo.ContainsKey(d.cui)) den=Extra.cuiNuiInfo.cuiInfo[d.cui].denumire;
              
              DictEro[em]+="<tr>"+"<td>"+d.cui+"</td>"+"<td>"+den+"</td>"+"<td>"+d.tip+"</td>"+"<td>"+d.stare+"<br>"+d.eroare_detalii+"</td>"+"</tr>";
            }
          }

          foreach(KeyValuePair<string,string> kv in DictEro)
          {
            try {
              using (MailKit.Net.Smtp.SmtpClient client = Extra.getSmtpClient())
              {
                var message = new MimeMessage();
                message.Subject = "Erori semnare in sesiunea de depunere "+DateTime.Now.ToString("dd.MM.yyyy HH:mm");
                message.From.Add(new MailboxAddress("", mailuser.Trim()));
                // One stored value may hold several recipients separated by semicolons; each
                // becomes its own To address.
                foreach(string hs in kv.Key.Trim().Split(';')) message.To.Add(new MailboxAddress("", hs.Trim()));

                
                var bodyBuilder = new BodyBuilder();
                bodyBuilder.HtmlBody=kv.Value;
                bodyBuilder.HtmlBody+="</tbody></table>";
                message.Body = bodyBuilder.ToMessageBody();

                client.Send(message);
                client.Disconnect(true);
              }
            }
            catch(Exception ex) {Extra.ev_log("trimite_mail_semnare "+ex.ToString(),true);}
          }
        }
        // Posts the collected bilantInfo once, as form fields, to the api/pushInfo path under the
        // appUrl resource; a failure is only logged.
        try
        {
          if(bilantInfo!="")
          {
            NameValueCollection ns = new NameValueCollection();
            ns.Add("certUid",Extra.certUid);
            ns.Add("action","depasireBilant");
            ns.Add("data", bilantInfo);
            WebClient w = new WebClient();
            byte[] r1=w.UploadValues(new Uri((string)Application.Current.FindResource("appUrl")+"/api/pushInfo"), "POST", ns);
          }
        }
        catch(Exception ex) {Extra.ev_log("trimitere depasireBilant "+ex.ToString(),true);}

        // Writes the whole signed-to-source hash map as JSON into the working directory, replacing
        // the previous file.
        if((string)Registry.GetValue(regPath,@"cbEvidentaHash","")=="1")
        {
          try
          {
            string hashlink=JsonConvert.SerializeObject(Extra.semnareHash);
            File.WriteAllText("semnareLink.txt", hashlink);
          }
          catch(Exception ex) {Extra.ev_log("salvareHashSemnare "+ex.ToString(),true);}
        }

      });

      // Saves on the calling context after the worker finishes, so all rows added during the
      // session are written together, including those processed before a cancel.
      SaveChanges();
      rs.changeSpvRunState(true);
      SemnareDone();
    }


    /// <summary>
    /// Apelata de sesiunea de depunere asincrona
    /// </summary>
    public async Task BeginDepunere(tabProcesare tp,RunStatus rs,string luna,string an)
    {
      // totalOpis counts A4200 rows that have an index, have no receipt yet and were submitted in
      // the last 60 days. The date filter runs after ToList, in memory on DateTime values, because
      // in SQL it would compare the stored dd.MM.yyyy text.
      opis=erori=procesate=erori_mutare=erori_comunicatii=erori_extensie=erori_lunaan=erori_preluareindex=erori_raspunsinvalid=0;
      totalOpis=Documente.Where(s=>s.tip.Contains("A4200") && s.index_depunere>0 && s.recipisa==0).ToList().Where(s=>s.data_depunere>DateTime.Now.AddDays(-60)).Count();

      // Retry settings map combo indexes to values: interval 0, 1, 2 gives 60, 120, 300 seconds
      // and times 0, 1, 2 gives 5, 10, 25 passes; any other index keeps the first value.
      string da=(string)Registry.GetValue(regPath,@"cbDepunereRetry","");
      bool doRetry=false;if(da=="1") doRetry=true;
      int i=(int)Registry.GetValue(regPath,@"cbDepunereRetryInterval",0);
      int retryInterval=60;if(i==1) retryInterval=120;if(i==2) retryInterval=300;

      i=(int)Registry.GetValue(regPath,@"cbDepunereRetryTimes",0);
      int retryTimes=5;if(i==1) retryTimes=10;if(i==2) retryTimes=25;
      // Kept unchanged so the retry display can show attempt number against the configured total.
      int cretryTimes=retryTimes;

      anulare=false;
      i=0;

      await Task.Run(() =>
      {
        rs.changeSpvRunState(false);
        Extra.reloadCui();
        List<Document> deDepus=new List<Document>();
        List<Document> terminate=new List<Document>();
        Dictionary<string,ExcelPackage> rapoarte=new Dictionary<string,ExcelPackage>();
        // Only top-level PDFs of the signed folder are candidates; this is where BeginSemnare
        // moves its successes.
        string[] ss=Directory.GetFiles(Extra.semnatePath);

        if(ss.Length==0) MessageBox.Show("Nu există nici un fișier în calea de depunere!","obdelix",MessageBoxButton.OK,MessageBoxImage.Exclamation);
        total=ss.Length;

        tp.setProgres(ss.Length,0,0,true);

        foreach(string s in ss)
        {
          tp.setCurrentFile(Path.GetFileName(s));
          string filename=Path.GetFileNameWithoutExtension(s);
          string hash;
          try
          {
            // Non-PDF files are moved into an Extensie.neacceptata subfolder; the catch below
            // recognises this case by the word Extensie in the exception text and counts it
            // separately from open failures.
            if(Path.GetExtension(s).ToLower()!=".pdf")
            {
              try
              {
                if(File.Exists(s)) Extra.MoveFile(s,Extra.semnatePath+"\\Extensie.neacceptata\\"+Path.GetFileName(s));
              }
              catch {throw new Exception("Extensie neacceptată.Eroare mutare");}
              throw new Exception("Extensie neacceptată");
            }
            // Same SHA-1 hex format as BeginSemnare uses for d.hash, so a file signed there maps
            // back to its existing row.
            using(FileStream fs = File.OpenRead(s))
            {
              SHA1Managed sha1 = new SHA1Managed();
              hash=BitConverter.ToString(sha1.ComputeHash(fs)).Replace("-", "");
            }
          }
          catch(Exception ex)
          {
            Document dc=new Document();
            dc.denumire="";
            dc.semnare=dc.recipisa=dc.depunere=0;
            dc.fisier=Path.GetFileName(s);
            dc.cale=Path.GetDirectoryName(s);
            dc.hash="";
            dc.depunere=2;
            dc.eroare_detalii=ex.ToString();
            if(ex.ToString().Contains("Extensie"))
            {
              dc.stare="Extensie neacceptată";
              erori_extensie++;
            }
            else
            {
              dc.stare="Eroare deschidere fișier";
              erori_procesare++;
            }
            sendinfo(dc,"depunere");
            Application.Current.Dispatcher.Invoke(new Action(() => {Add(dc);}));
            i++;erori++;
            tp.setProgres(ss.Length,i,erori,true);
            continue;
          }

          // A file with no matching row gets a new one built from its embedded XML; the first
          // attachment whose extension contains XML is written beside it, parsed by getXmlFromDoc
          // and deleted again.
          Document d=getDoc(hash,"");
          if(d==null)
          {
            d=new Document();
            d.denumire="";
            d.hash=hash;
            d.semnare=d.recipisa=d.depunere=0;
            d.fisier=Path.GetFileName(s);
            d.cale=Path.GetDirectoryName(s);
            PdfReader reader=null;
            try
            {
              reader=new PdfReader(s);
              PdfDictionary catalog = null;
              PdfDictionary names = null;
              PdfDictionary filespec = null;
              PdfDictionary refs = null;
              PrStream stream = null;

              catalog = (PdfDictionary)PdfReader.GetPdfObject(reader.Catalog.Get(PdfName.Names));
              if (catalog != null)
              {
                names = (PdfDictionary)PdfReader.GetPdfObject(catalog.Get(PdfName.Embeddedfiles));
                if (names != null)
                {
                  PdfArray a = names.GetAsArray(PdfName.Names);
                  for (int j = 0; j < a.Size; j++)
                  {
                    j++;
                    filespec = a.GetAsDict(j);
                    refs = filespec.GetAsDict(PdfName.EF);
                    foreach(PdfName refKey in refs.Keys)
                    {
                      stream = (PrStream)PdfReader.GetPdfObject(refs.GetAsIndirectObject(refKey));
                      String attachment = filespec.GetAsString(refKey).ToString();
                      byte[] b = PdfReader.GetStreamBytes(stream);
                      if(Path.GetExtension(attachment).ToUpper().Contains("XML"))
                      {
                        File.WriteAllBytes(Extra.semnatePath + "\\" + filename + ".xml",b);
                      }
                    }
                  }
                }
              }
              reader.Close();
              // A PDF without an XML attachment cannot be typed or checked, so it fails here
              // instead of being submitted.
              if(!File.Exists(Extra.semnatePath + "\\" + filename + ".xml")) throw new Exception("Nu am gasit XML atasat");

              bool xmlOk=getXmlFromDoc(d,filename);
              try {File.Delete(Extra.semnatePath + "\\" + filename + ".xml");} catch {}
              if(!xmlOk) throw new Exception(d.eroare_detalii);
              Application.Current.Dispatcher.Invoke(new Action(() => {Add(d);}));
            }
            catch(Exception ex)
            {
              d.stare=d.eroare_detalii="Eroare extragere XML.";
              d.eroare_detalii += "iEx: "+ex.ToString();
              d.depunere=2;
              erori++;erori_procesare++;
              tp.setProgres(ss.Length,++i,erori,true);
              try {reader.Close();} catch {}
              Application.Current.Dispatcher.Invoke(new Action(() => {Add(d);}));
              sendinfo(d,"depunere");
              continue;
            }
            deDepus.Add(d);
          }
          else if(d.index_depunere>0)
          {
            d.stare+="Acest fisier are index depunere. Nu se re-depune. Vezi detalii";
            d.eroare_detalii+="\r\n"+DateTime.Now.ToString("dd.MM.yyyy HH:mm:ss")+": Acest fisier a fost depus deja si are index. Nu se redepune";
            d.depunere=3;
            tp.setProgres(ss.Length,++i,erori,true,opis);
            sendinfo(d,"depunere");
            terminate.Add(d);
          }
          else
          {
            d.eroare_detalii=d.eroare_detalii+"\r\n"+DateTime.Now.ToString("dd.MM.yyyy HH:mm:ss")+"Re-depunere. Index vechi: "+d.index_depunere+" / "+d.data_depunere.ToString();
            d.depunere=0;
            d.cale=Path.GetDirectoryName(s);
            d.fisier=Path.GetFileName(s);
            deDepus.Add(d);
          }
        }

        StringBuilder sbr=new StringBuilder(16384);
        bool gata=false;
        // Keeps making passes over the pending list until one pass ends the session, the list
        // empties or the user cancels. Only documents that hit a communication error stay pending
        // between passes.
        while(!gata && deDepus.Count>0 && !anulare)
        {
          foreach(Document nd in deDepus)
          {
            if(anulare) break;
            // Three seconds pass before every submission attempt.
            Thread.Sleep(3000);
            // retried after a communication error: its failed attempt is counted again below, its 4200 opis already was
            if(nd.depunere==4) {i--;erori--;erori_comunicatii--;}

            // Each A4200 submission attempt in this session adds to opis, and together with the
            // pending ones from earlier sessions must not exceed Extra.limita4200. With totalOpis
            // 8 and a limit of 10, the third A4200 of the session makes 3 plus 8, which is 11, so
            // it is held back with state 3.
            if(nd.tip.Contains("4200") && nd.depunere!=4)
            {
              opis++;
              if(opis+totalOpis>Extra.limita4200)
              {
                nd.stare="Nu se depune. Limita 4200 atinsă.";
                nd.depunere=3;
                tp.setProgres(ss.Length,++i,erori,true,opis);
                sendinfo(nd,"depunere");
                terminate.Add(nd);
                continue;
              }
            }

            nd.data_depunere=DateTime.Now;
            tp.setCurrentFile(nd.fisier);

            // The month and year check applies only when both were chosen and the type is not
            // A4200. If the first conversion throws, the defaults 1 and 2 already differ, so the
            // document fails the check instead of passing unchecked.
            if(!nd.tip.ToUpper().Contains("A4200") && luna!="" && an!="")
            {
              int lunaSel=1, lunaDoc=2, anSel=3, anDoc=4;
              try
              {
                lunaSel=Convert.ToInt32(luna);
                lunaDoc=Convert.ToInt32(nd.luna);
                anSel=Convert.ToInt32(an);
                anDoc=Convert.ToInt32(nd.an);
              }
              catch(Exception ex) {Extra.ev_log("depunere/verificare luna-an "+ex.ToString(),true);}

              if(lunaSel!=lunaDoc || anSel!=anDoc)
              {
                nd.stare="Verificare luna-an esuata.";
                nd.eroare_detalii="Verificarea se face in tab-ul Depunere, verificati ca acolo ati selectat corect luna si anul, uitati-va si in tabelul aplicatiei sa vedeti luna si anul declaratiilor. Puteti debifa ca sa nu mai facem verificarea";
                // The ERRLUNA_ prefix is added only once, even if the file already carries it from
                // an earlier session.
                if(!nd.fisier.StartsWith("ERRLUNA_"))
                {
                  Extra.MoveFile(nd.cale+"\\"+nd.fisier,nd.cale+"\\ERRLUNA_"+nd.fisier);
                  nd.fisier="ERRLUNA_"+nd.fisier;
                }
                nd.depunere=2;
                erori++;erori_lunaan++;
                tp.setProgres(ss.Length,++i,erori,true,opis);
                sendinfo(nd,"depunere");
                terminate.Add(nd);
                continue;
              }
            }

            if(!File.Exists(nd.cale+"\\"+nd.fisier))
            {
              nd.depunere=2;
              nd.stare=nd.eroare_detalii="Fisierul "+nd.fisier+" nu mai exista pe disc.";
              erori++;erori_procesare++;
              tp.setProgres(ss.Length,++i,erori,true,opis);
              sendinfo(nd,"depunere");
              terminate.Add(nd);
            }
            else
            {
              if(anulare) break;
              sbr=new StringBuilder(16384);sbr.Clear();
              // Extra.doDepunere returns success and writes its reply into the buffer; on success
              // the reply must parse to a positive integer, the submission index.
              bool ok=Extra.doDepunere(nd.cale+"\\"+nd.fisier,sbr,16384);
              string raspuns=sbr.ToString();
              if(ok)
              {
                int index=0;
                try
                {
                  index=Convert.ToInt32(raspuns);
                  if(index>0)
                  {
                    nd.depunere=1;
                    nd.recipisa=0;
                    nd.index_depunere=index;
                    nd.stare="";
                    nd.eroare_detalii="";
                    procesate++;

                    // The file moves to Extra.depusePath under the upper-cased
                    // <name>_<tip>_<luna><an>_<cui>.pdf, with the name from Extra.getCuiName;
                    // there are three tries 2.5 seconds apart. If all fail, the index is kept but
                    // the document gets state 3 and counts as an error.
                    int incercari=3;
                    bool eroareMutare=false;
                    while(incercari>0)
                    {
                      try
                      {
                        string numeNou=(Extra.getCuiName(nd.cui,nd.denumire)+"_"+nd.tip+"_"+nd.luna+nd.an+"_"+nd.cui+".pdf").ToUpper();
                        nd.fisier=Path.GetFileName(Extra.MoveFile(nd.cale+"\\"+nd.fisier,Extra.depusePath+"\\"+numeNou));
                        nd.cale=Extra.depusePath;
                        eroareMutare=false;
                        incercari=0;
                      }
                      catch(Exception ex)
                      {
                        incercari--;
                        eroareMutare=true;
                        Extra.ev_log("Depunere, mutare in depuse "+ex.ToString(),true);
                        Thread.Sleep(2500);
                      }
                    }
                    if(eroareMutare)
                    {
                      nd.depunere=3;
                      erori_mutare++;erori++;
                      nd.stare="Index bun. Eroare mutare in depuse";
                    }

                    // Submitted documents are added to one Excel workbook per contact, keyed as
                    // persoanaContact$email, so the name and addresses can be split apart again
                    // when mailing.
                    if(Extra.cuiNuiInfo.cuiInfo.ContainsKey(nd.cui) && Extra.cuiNuiInfo.cuiInfo[nd.cui].emailPersoanaContact!="")
                    {
                      string em=Extra.cuiNuiInfo.cuiInfo[nd.cui].persoanaContact+"$"+Extra.cuiNuiInfo.cuiInfo[nd.cui].emailPersoanaContact;
                      if(!rapoarte.ContainsKey(em))
                      {
                        rapoarte[em]=new ExcelPackage();
                        ExcelWorksheet wsNou=rapoarte[em].Workbook.Worksheets.Add("Raport depuneri");
                        wsNou.Cells[1,1].Value="Fisier";
                        wsNou.Cells[1,2].Value="Denumire";
                        wsNou.Cells[1,3].Value="CUI";
                        wsNou.Cells[1,4].Value="Tip";
                        wsNou.Cells[1,5].Value="Luna";
                        wsNou.Cells[1,6].Value="An";
                        wsNou.Cells[1,7].Value="Observatii";
                        wsNou.Cells[1,8].Value="Index depunere";
                        wsNou.Cells[1,9].Value="Data depunere";
                        wsNou.Cells[1,10].Value="Detalii";
                      }
                      ExcelWorksheet ws=rapoarte[em].Workbook.Worksheets["Raport depuneri"];
                      // The header row makes Dimension non-null, so the first data row is 2 and
                      // each later one goes right below the last used row.
                      int rand=ws.Dimension.End.Row+1;
                      ws.Cells[rand,1].Value=nd.fisier;
                      ws.Cells[rand,2].Value=nd.denumire;
                      ws.Cells[rand,3].Value=nd.cui;
                      ws.Cells[rand,4].Value=nd.tip;
                      ws.Cells[rand,5].Value=nd.luna;
                      ws.Cells[rand,6].Value=nd.an;
                      ws.Cells[rand,7].Value=nd.stare;
                      ws.Cells[rand,8].Value=nd.index_depunere;
                      ws.Cells[rand,9].Value=nd.data_depunere.Value.ToString("dd.MM.yyyy HH:mm");
                      ws.Cells[rand,10].Value=nd.eroare_detalii;
                    }
                  }
                  else
                  {
                    throw new Exception("Index 0");
                  }
                }
                catch(Exception ex)
                {
                  nd.stare="Eroare preluare index!";
                  nd.eroare_detalii=ex.ToString()+" / primit:"+raspuns;
                  nd.depunere=2;
                  erori++;erori_preluareindex++;
                }
              }
              else
              {
                nd.depunere=2;
                nd.stare=nd.eroare_detalii="Eroare: "+raspuns;
                if(raspuns.Contains("tehnic")) nd.stare=nd.eroare_detalii="Eroare ANAF: "+raspuns;
                if(raspuns=="ERRANAF2" || raspuns=="ERRANAF8" || raspuns=="ERRANAF7" || raspuns=="ERRANAF6")
                {
                  nd.stare=nd.eroare_detalii="Raspuns invalid ANAF";
                  erori_raspunsinvalid++;
                }
                if(raspuns=="ERRANAF4")
                {
                  nd.stare=nd.eroare_detalii="Eroare autentificare ANAF";
                  erori_comunicatii++;
                }
                if(raspuns=="ERRANAF1" || raspuns=="ERRANAF3" || raspuns=="ERRANAF5")
                {
                  nd.stare=nd.eroare_detalii="Eroare comunicatii ANAF";
                  nd.depunere=4;
                  erori_comunicatii++;
                }
                erori++;
              }

              tp.setProgres(ss.Length,++i,erori,true,opis);
              sendinfo(nd,"depunere");
              // Everything except state 4 goes to terminate and leaves the pending list after this
              // pass.
              if(nd.depunere!=4) terminate.Add(nd);
            }
          }

          // Removal happens after the pass because changing deDepus while it is being enumerated
          // would throw.
          foreach(Document nd in terminate)
          {
            if(deDepus.Contains(nd)) deDepus.Remove(nd);
          }
          terminate.Clear();

          // Without retry the loop ends after one pass. With retry, each wait counts down
          // retryInterval seconds and reports attempt, total and seconds left: with 5 retries, the
          // first wait shows attempt 1 of 5.
          if(!doRetry) gata=true;
          if(doRetry && deDepus.Count>0)
          {
            if(retryTimes>0)
            {
              retryTimes--;
              for(int secundeRamase=retryInterval;secundeRamase>0;secundeRamase--)
              {
                tp.setRetry(cretryTimes-retryTimes,cretryTimes,secundeRamase);
                Thread.Sleep(1000);
                if(anulare) break;
              }
            }
            else
            {
              gata=true;
            }
          }
        }

        // Reports are saved and mailed only when all mail settings are present; the workbook is
        // written to Extra.rapoartePath\Depuneri\<contact name> and attached. A failure stops the
        // remaining reports and is only logged.
        try
        {
          string mailuser=(string)Registry.GetValue(regPath,@"SpvMailUser","");
          string mailpass=(string)Registry.GetValue(regPath,@"SpvMailPass","");
          if(mailpass!="") mailpass=System.Text.Encoding.ASCII.GetString(Convert.FromBase64String(mailpass.Substring(32)));
          string mailserver=((string)Registry.GetValue(regPath,@"SpvMailServer","")).Trim();

          if(mailuser!="" && mailpass!="" && mailserver!="")
          {
            tp.setCurrentFile("Trimitere mailuri cu rezumat...");
            foreach(KeyValuePair<string,ExcelPackage> kv in rapoarte)
            {
              string[] k=kv.Key.Split('$');
              if(!Directory.Exists(Extra.rapoartePath+"\\Depuneri\\"+k[0])) Directory.CreateDirectory(Extra.rapoartePath+"\\Depuneri\\"+k[0]);
              string fisierRaport=Extra.rapoartePath+"\\Depuneri\\"+k[0]+"\\depuneri_"+DateTime.Now.ToString("dd.MM.yyyy HH.mm")+".xlsx";
              kv.Value.SaveAs(new FileInfo(fisierRaport));

              using (MailKit.Net.Smtp.SmtpClient client = Extra.getSmtpClient())
              {
                // A key splits into exactly two parts only when the contact name has no $ in it;
                // otherwise the report is saved but not mailed.
                if(k.Length==2)
                {
                  var message = new MimeMessage();
                  message.Subject = "Raport depuneri pentru responsabil "+k[0]+" ("+DateTime.Now.ToString("dd.MM.yyyy HH:mm")+")";
                  message.From.Add(new MailboxAddress("", mailuser.Trim()));
                  foreach(string hs in k[1].Trim().Split(';')) message.To.Add(new MailboxAddress("", hs.Trim()));

                  var bodyBuilder = new BodyBuilder();
                  bodyBuilder.TextBody="Raportul sesiunii de depunere este atasat.";
                  bodyBuilder.Attachments.Add(fisierRaport);
                  message.Body = bodyBuilder.ToMessageBody();

                  client.Send(message);
                  client.Disconnect(true);
                }
              }
              kv.Value.Dispose();
            }
          }
        }
        catch(Exception ex) {Extra.ev_log("trimire_mail_depunere "+ex.ToString(),true);}
      });

      rs.changeSpvRunState(true);
      SaveChanges();
      DepunereDone();
    }

    /// <summary>
    /// Receipt session over stored rows with an index, submitted in the last two months and with
    /// receipt state 0, 4 or 5. Each pass downloads every pending receipt, reads its text to set
    /// receipt state 1 for valid, 2 for errors or 3 for warnings, and keeps the rest for later
    /// passes. Printing, payment file generation and summary mails follow the passes.
    /// </summary>
    public async Task BeginRecipise(tabProcesare tp,RunStatus rs)
    {
      printFileD=printFileR=printFileDR="";
      DateTime dt = DateTime.Now;
      // One suffix per session, so all payment summaries written in this session share the same
      // CSV name.
      string sufixCentralizator = dt.ToString("ddMMyyyy_HHmmss");
      bool watermark = false;
      erori_tehnicanaaf=erori_recipisa=erori_procesare=erori_descarcare=erori_salvare=erori_comunicatii=erori=procesate=total=erori_documentinvalid=erori_raspunsinvalid=0;

      bool printDeclFirst=false;
      // Chooses whether each declaration is placed before or after its receipt in the combined
      // print.
      if(((string)Registry.GetValue(regPath,@"cbOrdinePrintDR",""))=="1") printDeclFirst=true;

            string tt=(string)Registry.GetValue(regPath,@"cbAutoRecp","");
            bool doRetry=false;
            if(tt=="1") doRetry=true;

      tt=(string)Registry.GetValue(regPath,@"cbDenumireRecp","");
      if(tt=="1") watermark=true;

      int i=(int)Registry.GetValue(regPath,@"cbAutoRecpInterval",0);
      // Interval indexes 0 to 4 map to 60, 180, 300, 600 and 900 seconds; retry indexes 0 to 2 map
      // to 10, 20 and 50 passes.
      int retryInterval=60;if(i==1) retryInterval=180;if(i==2) retryInterval=300;if(i==3) retryInterval=600;if(i==4) retryInterval=900;

      i=(int)Registry.GetValue(regPath,@"cbAutoRecpRetry",0);
      int retryTimes=10;if(i==1) retryTimes=20;if(i==2) retryTimes=50;

      int cretryTimes=retryTimes;

      bool genereazaOP=false;
      tt=(string)Registry.GetValue(regPath,@"cbGenereazaOP","");
      if(tt=="1") genereazaOP=true;

      anulare=false;

      StringBuilder sbr=new StringBuilder(16384);sbr.Clear();

      string mailuser=(string)Registry.GetValue(regPath,@"SpvMailUser","");
      string mailpass=(string)Registry.GetValue(regPath,@"SpvMailPass","");
      if(mailpass!="") mailpass=System.Text.Encoding.ASCII.GetString(Convert.FromBase64String(mailpass.Substring(32)));
      string mailserver=((string)Registry.GetValue(regPath,@"SpvMailServer","")).Trim();

      await Task.Run(() =>
      {
        Extra.reloadCui();
        rs.changeSpvRunState(false);
        // Unless Extra.mRecp is 1, receipts are fetched through the helper process started here
        // and reached over a named pipe by descarcaRecipisa; the helper is closed after the await.
        if(Extra.mRecp!=1)
        {
          deschideWeb();
        }

        List<Document> actualResults=new List<Document>();
        List<Document> procesateTura   = new List<Document>();
        List<Document> toate = new List<Document>();
        Dictionary<string,List<Document>> mailrec = new Dictionary<string,List<Document>>();
        List<System.Tuple<string,string>> routes = new List<System.Tuple<string,string>>();
        List<System.Tuple<string,string>> routes2 = new List<System.Tuple<string,string>>();
        List<System.Tuple<string,string>> routes3 = new List<System.Tuple<string,string>>();
        // Rows are chosen by receipt state, index and date, and grouped by contact key for the
        // per-contact summary mails at the end.
        foreach(Document d in Documente.ToList())
        {
          
          if(d.recipisa==0 || d.recipisa == 4 || d.recipisa == 5)
          {
            if(d.index_depunere>0 && d.data_depunere > DateTime.Now.AddMonths(-2))
            {
              total++;
              actualResults.Add(d);toate.Add(d);
              if (Extra.cuiNuiInfo.cuiInfo.ContainsKey(d.cui) && Extra.cuiNuiInfo.cuiInfo[d.cui].emailPersoanaContact!="")
              {
                string em=Extra.cuiNuiInfo.cuiInfo[d.cui].persoanaContact+"$"+Extra.cuiNuiInfo.cuiInfo[d.cui].emailPersoanaContact;
                if(!mailrec.ContainsKey(em)) mailrec[em]=new List<Document>();
                mailrec[em].Add(d);
              }
            }
          }
        }

        i=0;
        tp.setProgres(total,i,erori,true);
        bool gata=false;
        bool reloop=false;
        int secundeRamase=retryInterval;

        // Each turn first drops documents the previous pass finished (receipt 1, 2 or 3);
        // documents left at 0, 4 or 5 are tried again.
        while(gata==false && actualResults.Count>0)
        {
          if(anulare) break;

          foreach(Document d in procesateTura)
          {
            if(actualResults.Contains(d))
            {
              if(d.recipisa==1 || d.recipisa == 2  ||
                d.recipisa == 3)
              {
                actualResults.Remove(d);
              }
            }
          }
          procesateTura.Clear();

          // Before a repeat pass, waits one interval if retry is on and attempts remain. Otherwise
          // gata is set, but the pass below still runs once, so even without automatic retry a
          // pending document gets one immediate second try.
          if (reloop)
          {
            if (doRetry && retryTimes>0)
            {
              retryTimes--;

              secundeRamase=retryInterval;
              while(secundeRamase>0)
              {
                tp.setRetry(cretryTimes-retryTimes,cretryTimes,secundeRamase);
                Thread.Sleep(1000);
                if (anulare)
                {
                  break;
                }

                secundeRamase--;
              }
            }
            else
            {
              doRetry=false;
              gata=true;
            }
          }
          reloop=false;

          // Payment files are grouped per CUI within this pass and mailed right after it.
          Dictionary<string,List<string>> opmails=new Dictionary<string,List<string>>();
          foreach (Document d in actualResults)
          {
            // Two seconds pass between receipt requests.
            Thread.Sleep(2000);
            if(anulare) break;
            d.data_descarcare=DateTime.Now;
            string path;
            string fileName;
            tp.setCurrentFile(d.fisier);
            d.stare="În procesare...";

            try
            {
              bool ret=false;String retVal="";
              if(d.cui!="")
              {
                sbr=new StringBuilder(16384); sbr.Clear();
                path=Extra.GetFileName(Extra.recipisePath + "\\" + d.index_depunere + ".pdf");
                if (Extra.mRecp == 1)
                {
                  ret = Extra.doDescarcare(d.index_depunere, d.cui, path, sbr, 16384);
                  retVal = sbr.ToString().Trim();
                }
                else
                {
                  // The helper's reply lands in wRet; only DOWNLOADED counts as success, and any
                  // other reply is kept as the error text.
                  descarcaRecipisa(d.cui, d.index_depunere.ToString(), path);
                  retVal = wRet;
                  if (retVal == "DOWNLOADED")
                  {
                    ret = true;
                    retVal="";
                  }
                  else
                    ret = false;
                }
              }
              else
              {
                retVal="Lipsa CUI";
                ret=false;
              }

                // The raw reply is shown as the state until a branch below replaces it.
                d.stare = retVal;
                if (ret)
                {
                  d.fisier_recipisa=Extra.recipisePath+"\\"+d.index_depunere+".pdf";
                  d.recipisa=1;
                  d.stare="Documentul este valid.";
                  d.eroare_detalii="";
                  procesate++;

                  // The receipt is renamed to the upper-cased
                  // <name>_Recipisa_<tip>_<luna><an>_<cui>.pdf; a failed rename leaves state 3 and
                  // the old path.
                  try
                  {
                    string fn=(Extra.getCuiName(d.cui,d.denumire) + "_Recipisa_" + d.tip + "_" + d.luna + d.an + "_" + d.cui + ".pdf").ToUpper();
                    fileName=Path.GetFileName(Extra.MoveFile(Extra.recipisePath+"\\"+d.index_depunere+".pdf",Extra.recipisePath+"\\"+fn));
                    d.fisier_recipisa=Extra.recipisePath+"\\"+fileName;
                  }
                  catch{d.recipisa = 3;d.stare="Recipisa OK. Eroare redenumire.";}
                  
                  // Collects the text of all pages; the classification below works only on this
                  // text.
                  string pdfText="";
                  try
                  {
                    using (UglyToad.PdfPig.PdfDocument reader = UglyToad.PdfPig.PdfDocument.Open(d.fisier_recipisa))
                    for (int j = 1; j <= reader.NumberOfPages; j++)
                    {
                      pdfText+=UglyToad.PdfPig.DocumentLayoutAnalysis.TextExtractor.ContentOrderTextExtractor.GetText(reader.GetPage(j));
                    }
                  }
                  catch{d.recipisa = 3;d.stare="Recipisa descărcata. Eroare citire PDF.";}

                  try
                  {
                    // A technical validation error resets the receipt to 0 and asks for another
                    // pass, and the PDF moves to Extra.depuseEroriPath; such receipts are not
                    // queued for printing.
                    if (pdfText.Contains("erori tehnice de validare"))
                    {
                      d.recipisa = 0;reloop = true;d.stare = "Eroare tehnică de validare ANAF.";d.eroare_detalii = "Se va reincerca.";
                      Extra.MoveFile(d.fisier_recipisa, Extra.depuseEroriPath + "\\" + Path.GetFileName(d.fisier_recipisa));
                      d.fisier_recipisa = Extra.depuseEroriPath+"\\"+Path.GetFileName(d.fisier_recipisa);
                      erori_tehnicanaaf++;
                    }
                    else
                    {
                      if (pdfText.Contains("toarele ERORI") || pdfText.Contains("Au fost identificate următoarele ERORI") || pdfText.Contains("nu este un document valid"))
                      {
                        // The marker toarele ERORI is 13 characters long, so the Substring keeps
                        // the text right after it as the details; the declaration and its receipt
                        // move to Extra.depuseEroriPath.
                        d.recipisa=2;erori_recipisa++;d.stare="Erori în recipisă.";d.eroare_detalii=pdfText.Contains("toarele ERORI")?pdfText.Substring(pdfText.IndexOf("toarele ERORI")+13):pdfText;
                        if(File.Exists(d.cale+"\\"+d.fisier))
                        {
                          Extra.MoveFile(d.cale+"\\"+d.fisier,Extra.depuseEroriPath +"\\"+ d.fisier);
                          d.cale = Extra.depuseEroriPath;d.depunere=3;
                        }
                        Extra.MoveFile(d.fisier_recipisa,Extra.depuseEroriPath +"\\"+ Path.GetFileName(d.fisier_recipisa));
                        d.fisier_recipisa = Extra.depuseEroriPath+"\\"+Path.GetFileName(d.fisier_recipisa);
                      }
                      else
                      if (pdfText.Contains("atentionare") || pdfText.Contains("ATENȚIONĂRI") || pdfText.Contains("ATENTIONARI") || pdfText.Contains("ATENŢIONĂRI") || pdfText.Contains("ATEN?ION?RI"))
                      {
                        // Each later matching spelling of the warnings heading overrides the
                        // details taken from an earlier one.
                        d.recipisa=3;d.stare="Documentul este valid - ATENȚIONĂRI !";d.eroare_detalii="Cu atenționări";
                        if (pdfText.Contains("ATEN?ION?RI")) d.eroare_detalii = pdfText.Substring(pdfText.IndexOf("ATEN?ION?RI"));
                        if(pdfText.Contains("ATENȚIONĂRI"))  d.eroare_detalii=pdfText.Substring(pdfText.IndexOf("ATENȚIONĂRI"));
                        if(pdfText.Contains("ATENTIONARI"))  d.eroare_detalii=pdfText.Substring(pdfText.IndexOf("ATENTIONARI"));
                        if(pdfText.Contains("ATENŢIONĂRI")) d.eroare_detalii=pdfText.Substring(pdfText.IndexOf("ATENŢIONĂRI"));
                      }

                      // Payment files are made only for valid receipts or receipts with warnings,
                      // in Extra.opPath\<first 15 characters of denumire>\<luna><an>; the file
                      // paths returned by Extra.genereazaOP are kept for the mail.
                      if(genereazaOP)
                      if(d.recipisa==1 || d.recipisa==3)
                      {
                        try
                        {
                          string opCalea="";
                          if (d.denumire.Length >= 15) 
                          {
                            opCalea = Extra.opPath + "\\" + d.denumire.Substring(0, 15).Trim() + "\\" + d.luna + d.an;
                          }
                          else
                          {
                            opCalea = Extra.opPath + "\\" + d.denumire + "\\" + d.luna + d.an;
                          }

                          if (!Directory.Exists(opCalea)) Directory.CreateDirectory(opCalea);
                          
                          if(!opmails.ContainsKey(d.cui)) opmails[d.cui]=new List<string>();
                          opmails[d.cui].AddRange(Extra.genereazaOP(d.cale + "\\" + d.fisier,opCalea,"",opCalea + "\\centralizator_"+sufixCentralizator+".csv"));
                        }
                        catch(Exception ex) {Extra.ev_log("Generare OP "+ex.ToString(),true);}
                      }
                      

                      // A label made of the first 14 characters of the name plus type and period;
                      // it is passed as the second item of the print tuples when cbDenumireRecp is
                      // 1.
                      string rDenum=d.denumire;if(rDenum.Length>14)rDenum=rDenum.Substring(0,14);
                      rDenum+=" "+d.tip+" "+d.luna+d.an;
                      
                      // Every receipt except those with a technical validation error is queued for
                      // printing, including receipts with errors: routes holds declarations,
                      // routes2 receipts and routes3 both in the chosen order.
                      if(printDeclFirst)
                      {
                        if(watermark)
                        {
                          routes3.Add(new System.Tuple<string,string>(d.cale+"\\"+d.fisier,""));
                          routes3.Add(new System.Tuple<string,string>(d.fisier_recipisa,rDenum));
                        }
                        else
                        {
                          routes3.Add(new System.Tuple<string, string>(d.cale + "\\" + d.fisier,""));
                          routes3.Add(new System.Tuple<string, string>(d.fisier_recipisa,""));
                        }
                      }
                      else
                      {
                        if(watermark)
                        {
                          routes3.Add(new System.Tuple<string,string>(d.fisier_recipisa,rDenum));
                          routes3.Add(new System.Tuple<string,string>(d.cale+"\\"+d.fisier,""));
                        }
                        else
                        {
                          routes3.Add(new System.Tuple<string,string>(d.fisier_recipisa,""));
                          routes3.Add(new System.Tuple<string,string>(d.cale+"\\"+d.fisier,""));
                        }
                      }

                      if (watermark) routes2.Add(new System.Tuple<string, string>(d.fisier_recipisa, rDenum));else
                      routes2.Add(new System.Tuple<string,string>(d.fisier_recipisa,""));
                      routes.Add(new System.Tuple<string,string>(d.cale+"\\"+d.fisier,""));
                    }
                  }
                  catch(Exception ex) {d.recipisa = 3;d.stare="Recipisa descărcata. Eroare citiree/interpretare.";Extra.ev_log("Recipisa: "+ex.ToString(),true);}
                  
                }
                else
                {
                  d.recipisa=2;
                  erori++;
                  if (retVal.Contains("nu este un document valid"))
                  {
                    if(File.Exists(d.cale+"\\"+d.fisier))
                    {
                      Extra.MoveFile(d.cale+"\\"+d.fisier,Extra.depuseEroriPath +"\\"+ d.fisier);
                      d.cale = Extra.depuseEroriPath;d.depunere=3;
                    }
                    erori_documentinvalid++;
                  }
                  // A prelucrare reply is not counted as an error; state 5 keeps the document for
                  // a later pass.
                  if (retVal.Contains("prelucrare"))
                  {
                    d.recipisa = 5; 
                    reloop = true; 
                    erori--;
                  }
                  if (retVal.Contains("StareD112 indisponibil"))
                  {
                    d.recipisa = 4;
                    erori_comunicatii++;
                  }

                  if (retVal == "ERRAUTO" || retVal == "ERRAUTOFMT")
                  {
                    d.recipisa = 4;
                    d.stare="Eroare automatizare descărcare";
                  }

                  if(retVal=="ERRAUTOTIMEOUT")
                  {
                    d.recipisa = 4;
                    d.stare="Timeout automatizare descărcare";
                  }

                  // With retry on, the wait happens here and the break leaves the whole pass,
                  // skipping the counters, sendinfo and procesateTura for this document; the next
                  // turn of the outer loop starts a fresh pass.
                  if(retVal=="ERRANAF1" || retVal=="ERRANAF4" || retVal=="NOTDOWNLOADED")
                  {
                    d.recipisa = 4;
                    d.stare = "Eroare comunicatii/descarcare ANAF - reincercare.";

                    if(doRetry)
                    {
                        if (retryTimes > 0)
                        {
                            retryTimes--;

                            secundeRamase = retryInterval;
                            while (secundeRamase > 0)
                            {
                                tp.setRetry(cretryTimes - retryTimes, cretryTimes, secundeRamase);
                                Thread.Sleep(1000);
                                if (anulare)
                                {
                                    break;
                                }

                                secundeRamase--;
                            }
                            break;
                        }
                        else
                        {
                            doRetry = false;
                            gata = true;
                        }
                    }

                    if(retVal=="ERRANAF4") erori_descarcare++;else
                    erori_comunicatii++;
                  }

                  if(retVal=="ERRANAF5" || retVal=="ERRANAF6")
                  {
                    d.stare="Eroare salvare recipisă.";
                    erori_salvare++;
                  }

                  if (d.recipisa == 4) reloop = true;
                }

              sendinfo(d,"recipisa");
              procesateTura.Add(d);
              // Skips the progress step so a document still being processed does not advance the
              // count.
              if(!ret && retVal.Contains("prelucrare")) continue;
            }
            catch(Exception ex)
            {
              d.recipisa=2;
              d.stare="Eroare de procesare";
              d.eroare_detalii=ex.ToString();
              erori++;
              erori_procesare++;

              sendinfo(d,"recipisa");
              procesateTura.Add(d);
            }
            tp.setProgres(total,++i,erori,true);
          }

          // Mails each CUI's payment files to its emailOp addresses; a mail is sent only if at
          // least one listed file exists.
          if(genereazaOP && mailuser!="" && mailpass!="" && mailserver!="")
          {
            tp.setCurrentFile("Trimitere mailuri cu OP...");
            foreach (KeyValuePair<string,List<string>> kv in opmails)
            {
              if (Extra.cuiNuiInfo.cuiInfo.ContainsKey(kv.Key))
              {
                try {
                  using (MailKit.Net.Smtp.SmtpClient client = Extra.getSmtpClient())
                  {
                    var message = new MimeMessage();
                    string den="";if(Extra.cuiNuiInfo.cuiInfo.ContainsKey(kv.Key)) den=Extra.cuiNuiInfo.cuiInfo[kv.Key].denumire;int cnt=0;
                    message.Subject = "OP ale "+den+" ("+DateTime.Now.ToString("dd.MM.yyyy HH:mm")+")";
                    
                    message.From.Add(new MailboxAddress("", mailuser.Trim()));
                    foreach(string hs in Extra.cuiNuiInfo.cuiInfo[kv.Key].emailOp.Split(';')) message.To.Add(new MailboxAddress("", hs.Trim()));
                    
                    var bodyBuilder = new BodyBuilder();
                    bodyBuilder.TextBody="OP-urile generate automat in urma descarcarii recipiselor sunt atasate.";
                    foreach(string s in kv.Value)
                    {
                      if(File.Exists(s))
                      {
                        bodyBuilder.Attachments.Add(s);
                        cnt++;
                      }
                    }

                    message.Body = bodyBuilder.ToMessageBody();

                    if(cnt>0) client.Send(message);
                    client.Disconnect(true);
                  }
                }
                catch(Exception ex) {Extra.ev_log("trimite_mail_op "+ex.ToString(),true);}
              }
            }
          }
        }

        // Merges after all passes; the DR or RD suffix records the order chosen for declaration
        // and receipt.
        printFileD=Extra.printPdf(routes,"_D");
        printFileR=Extra.printPdf(routes2,"_R");
        if(printDeclFirst)
        {
          printFileDR=Extra.printPdf(routes3,"_DR");
        }
        else
        {
          printFileDR=Extra.printPdf(routes3,"_RD");
        }

        // The session summary goes to Extra.userMail and is not gated by the mail settings checked
        // for the other mails.
        if(toate.Count()>0)
        {
          try {
            using (MailKit.Net.Smtp.SmtpClient client = Extra.getSmtpClient())
            {
              var message = new MimeMessage();
              message.Subject = "Sesiune descărcări recipise - "+DateTime.Now.ToString("dd.MM.yyyy HH:mm");
              message.From.Add(new MailboxAddress("", Extra.userMail.Trim()));
              message.To.Add(new MailboxAddress("", Extra.userMail.Trim()));
              var bodyBuilder = new BodyBuilder();
              bodyBuilder.HtmlBody="Rezumatul sesiunii de descarcare recipise, "+DateTime.Now.ToString("dd.MM.yyyy HH:mm")+": <br><br>";
              bodyBuilder.HtmlBody+="<table style='border-collapse: collapse;' cellpadding='5' border=1>"+"<thead><tr>"+
                                "<th>CUI</th><th>Denumire</th><th>Tip</th><th>Index</th><th>Detalii</th>" + "</tr></thead>";
              foreach (Document d in toate)
              {
                bodyBuilder.HtmlBody+="<tr>";
                bodyBuilder.HtmlBody+="<td>"+d.cui+"</td>";
                bodyBuilder.HtmlBody+="<td>"+d.denumire+"</td>";
                bodyBuilder.HtmlBody+="<td>"+d.tip+"</td>";
                bodyBuilder.HtmlBody+="<td>"+d.index_depunere+"</td>";
                bodyBuilder.HtmlBody+="<td>"+d.stare+"<br>"+d.eroare_detalii+"</td>";
                bodyBuilder.HtmlBody+="</tr>";
              }
              bodyBuilder.HtmlBody+="</table>";
              message.Body = bodyBuilder.ToMessageBody();
              client.Send(message);
              client.Disconnect(true);
            }
          }
          catch(Exception ex) {Extra.ev_log("trimite_mail_recipise "+ex.ToString(),true);}
        }

        // Per-contact summaries list the documents selected for the contact at the start, with the
        // state each ended with.
        foreach(KeyValuePair<string,List<Document>> kv in mailrec)
        {
          try
          {
            string[] k = kv.Key.Split('$');
            if(k.Length==2)
            using (MailKit.Net.Smtp.SmtpClient client = Extra.getSmtpClient())
            {
              var message = new MimeMessage();
              message.Subject = "Sesiune descărcări recipise, responsabil "+k[0]+", "+DateTime.Now.ToString("dd.MM.yyyy HH:mm");
              
              message.From.Add(new MailboxAddress("", Extra.userMail.Trim()));
              foreach(string hs in k[1].Trim().Split(';')) message.To.Add(new MailboxAddress("", hs.Trim()));

              var bodyBuilder = new BodyBuilder();
              bodyBuilder.HtmlBody="Rezumatul sesiunii de descarcare recipise, responsabil"+k[0]+", "+DateTime.Now.ToString("dd.MM.yyyy HH:mm")+": <br><br>";
              bodyBuilder.HtmlBody+="<table style='border-collapse: collapse;' cellpadding='5' border=1>"+"<thead><tr>"+
                                "<th>CUI</th><th>Denumire</th><th>Tip</th><th>Index</th><th>Detalii</th>" + "</tr></thead>";
              foreach (Document d in kv.Value)
              {
                bodyBuilder.HtmlBody+="<tr>";
                bodyBuilder.HtmlBody+="<td>"+d.cui+"</td>";
                bodyBuilder.HtmlBody+="<td>"+d.denumire+"</td>";
                bodyBuilder.HtmlBody+="<td>"+d.tip+"</td>";
                bodyBuilder.HtmlBody+="<td>"+d.index_depunere+"</td>";
                bodyBuilder.HtmlBody+="<td>"+d.stare+"<br>"+d.eroare_detalii+"</td>";
                bodyBuilder.HtmlBody+="</tr>";
              }
              bodyBuilder.HtmlBody+="</table>";
              message.Body = bodyBuilder.ToMessageBody();
              client.Send(message);
              client.Disconnect(true);
            }
          }
          catch(Exception ex) {Extra.ev_log("trimite_mail_recipise/1 "+ex.ToString(),true);}
        }


      });

      if(Extra.mRecp!=1)
      {
        inchideWeb();
      }

      rs.changeSpvRunState(true);
      SaveChanges();
      RecipiseDone();
    }

    /// <summary>
    /// Moves CMS-signed files from path into Extra.semnarePath and returns how many it moved;
    /// totalReg counts the mReg headers found. vsf searches subfolders too, and expandArchives
    /// first extracts zip, rar and 7z files next to themselves and processes each extract once,
    /// without going further. Headers are moved in a first pass; only if one was moved are all
    /// other signed files moved as parts in a second pass.
    /// </summary>
    int process4200folder(string path,bool vsf,out int totalReg,bool expandArchives)
    {
      totalReg=0;
      totalReg=0;
      int s=0;
      string[] fps;
      // The file list is fixed before any extraction, so files extracted into extr.<name> folders
      // are handled by the nested call, not by this loop.
      if(vsf) fps=Directory.GetFiles(path,"*.*",SearchOption.AllDirectories);else fps=Directory.GetFiles(path,"*.*",SearchOption.TopDirectoryOnly);
      List<string> alreadyProcessed = new List<string>();
      bool mRegExisted=false;
      foreach(string file in fps)
      {
      if(anulare) break;
        string ext=Path.GetExtension(file).ToLower();
        string filename = Path.GetFileNameWithoutExtension(file);
        try
        {
          if(expandArchives)
            if (Path.GetExtension(file).ToLower() == ".zip" || Path.GetExtension(file).ToLower() == ".rar" || Path.GetExtension(file).ToLower() == ".7z")
            {// decompress the zip and check recursively
              string dest_dir = path + "\\extr." + filename;
              Directory.CreateDirectory(dest_dir);
              using (var archive = ArchiveFactory.Open(file))
              {
                foreach (var entry in archive.Entries)
                {
                  if (!entry.IsDirectory)
                  {
                    entry.WriteToDirectory(dest_dir, new ExtractionOptions()
                    {
                      ExtractFullPath = true,
                      Overwrite = true
                    });
                  }
                }
              }

              int t;
              process4200folder(dest_dir,false,out t,false);
            }
        }
        catch (Exception ex)
        {
          // An archive that cannot be opened or processed is logged and skipped; the other files
          // carry on.
          Extra.ev_log("Eroare extragere sau procesare ZIP existent in folder "+file,true);
          continue;
        }
        

        //zips above

        if (ext == ".p7b" || ext == ".p7m" || ext == ".p7s")
        {
          string contentStr="";
          try
          {
            // A container that cannot be read throws out of this method, so one bad file stops the
            // whole folder and the caller records an error.
            using (FileStream fs = new FileStream(file, FileMode.Open))
            using (MemoryStream ms = new MemoryStream())
            {
              CmsSignedData csd=new CmsSignedData(fs);
              csd.SignedContent.Write(ms);
              fs.Close();
              byte[] c = ms.ToArray();
              contentStr = System.Text.Encoding.UTF8.GetString(c);
            }
          }
          catch (Exception ex)
          {
            Exception pex = new Exception("Problema procesare fisier " + file + ". " + ex.ToString());
            Extra.ev_log(pex.ToString(),true);
            throw pex;
          }
          XmlDocument doc = new XmlDocument();
            doc.LoadXml(Regex.Unescape(contentStr));
            XmlElement root = doc.DocumentElement;
          if (root.Name == "mReg")
          {
            totalReg++;

            string id=root.GetAttribute("idM");
                        string nrRapI = root.GetAttribute("nrRapI");
                        string nrRapF = root.GetAttribute("nrRapF");

            if (id.Length >= 24)
            {
              string idOpis = id.Substring(0, 10);
              // A header becomes <first 10 characters of idM>_<nrRapI>_<nrRapF>_<MMyyyy>.p7b in
              // Extra.semnarePath; the month is padded to two digits, so March gives 03.
              string target_path = Extra.semnarePath + "\\" + idOpis + "_" + nrRapI + "_" + nrRapF + "_"+DateTime.Now.Month.ToString().PadLeft(2,'0')+DateTime.Now.Year.ToString()+".p7b";
                            alreadyProcessed.Add(file);
              int t;
              try {File.Delete(target_path);}
              catch{}
              // Removes an existing target with up to six delete attempts before moving; unlike
              // the loop below, there is no pause between attempts.
              for(t=0;File.Exists(target_path);t++)
              {
                try {File.Delete(target_path);} catch{}
                if(t>4) break;
              }
              Extra.MoveFile(file, target_path);mRegExisted=true;
              s++;
            }
            else
            {
              throw new Exception("mReg fara lungime :"+root.InnerXml+" "+root.InnerText+"\n");
            }
          }
        }
      }

      // Every signed file not moved as a header is treated as a part, whatever bundle its idM
      // names.
      if(mRegExisted)
      {
        foreach (string file in fps)
        {
          if(anulare) break;
          if (!alreadyProcessed.Contains(file))
          {
            string ext = Path.GetExtension(file);
            string filename = Path.GetFileNameWithoutExtension(file);
            ext = Path.GetExtension(file).ToLower();
            filename = Path.GetFileNameWithoutExtension(file);
            if (ext == ".p7b" || ext == ".p7m" || ext == ".p7s")
            {
              Byte[] encodedSignedCms = File.ReadAllBytes(file);
              MemoryStream ms = new MemoryStream();
              new CmsSignedDataParser(encodedSignedCms).GetSignedContent().ContentStream.CopyTo(ms);

              byte[] c = ms.ToArray();
              string contentStr = System.Text.Encoding.UTF8.GetString(c);
              XmlDocument doc = new XmlDocument();
              doc.LoadXml(Regex.Unescape(contentStr));
              XmlElement root = doc.DocumentElement;

              string id = root.GetAttribute("idM");
              // Parts become Z_<first 10 characters of idM>_<characters 24 to 27>.<ext>, which
              // needs an idM of at least 28 characters; a shorter one throws out of this method.
              string target_path = Extra.semnarePath + "\\Z_" + id.Substring(0, 10) + "_" + id.Substring(24, 4) + Path.GetExtension(file);
              s++;
              try {File.Delete(target_path);}
              catch{}
              int j=0;
              while (File.Exists(target_path))
              {
                try {File.Delete(target_path);} catch{}
                if(j>4) break;j++;
              }
              // File.Move throws if the target still exists after the delete attempts, ending this
              // folder's processing.
              File.Move(file, target_path);
            }
          }
        }
      }

      return s;
    }

    /// <summary>
    /// Collects signed bundles for BeginSemnare. tip 1 walks the folder set in the folder4200
    /// registry value; any other value reads the IMAP inbox, saves the wanted attachments to a
    /// temporary folder, processes them with process4200folder and files each message into a
    /// subfolder by result. Rows created here carry the hash 4200 and describe folders or mails,
    /// not documents.
    /// </summary>
    public async Task BeginD4200(tabProcesare tp,int tip)
    {
      discardChanges();
      anulare=false;
      int nrOrdine=1;
      totalMail=totalAtasamente=totalRAR=totalZIP=total7Z=totalOpis=0;

      // Rows from the previous run are marked for removal; they leave the local view now and leave
      // the table at the next save.
      foreach(Document d in Documente.Where(s=>s.hash=="4200").ToList())
      {
        Remove(d);
      }

      await Task.Run(() =>
      {
        if(!Directory.Exists(Extra.semnarePath))
        {
          MessageBox.Show("Nu exista directorul "+Extra.semnarePath+". Nu se poate continua.");
          Extra.ev_log("Nu exista directorul "+Extra.semnarePath+". Nu se poate continua.",true);
          // Raised from the worker thread, before the method's task completes.
          D4200Done();
          return;
        }

        if (tip == 1)
        {
          logEvents = "Procesare 4200 - folder";
          int i = 1;
          try
          {
            int opisuri;
            string sourcepath = (string)Registry.GetValue(regPath, "folder4200", "");
            // Each subfolder is processed recursively without expanding archives; the root is then
            // processed on its own, top level only, with archives expanded.
            string[] folders=Directory.GetDirectories(sourcepath);
            foreach (string f in folders)
            {
              Document d = new Document();
              d.nrordine=nrOrdine++;
              d.cale = "4200FOLDER " + Path.GetDirectoryName(f);
              d.src = d.fisier = Path.GetFileName(f); d.semnare=0;
              d.hash="4200";
              d.observatiiMail=new FlowDocument();

              Application.Current.Dispatcher.Invoke(new Action(() => {Add(d);}));

              try
              {
                tp.setCurrentFile(f);
                int np=process4200folder(f,true,out opisuri,false);
                d.stare = "Procesat " + np + " fisier(e)";
                d.semnare = 1;
              }
              catch(Exception ex)
              {
                d.semnare=2;
                d.stare="Eroare procesare";
                d.eroare_detalii=ex.ToString();
              }
              sendinfo(d, "4200");
              i++;
            }

            Document d2 = new Document();
            d2.nrordine=nrOrdine++;
            d2.src = d2.fisier = Path.GetFileName(sourcepath);
            d2.cale = "4200FOLDER " + Path.GetDirectoryName(sourcepath);
            d2.semnare = 0;
            d2.hash="4200";
            Application.Current.Dispatcher.Invoke(new Action(() => {Add(d2);}));
            i++;
            
            try {
              int np=process4200folder(sourcepath,false,out opisuri,true);
              d2.stare = "Procesat " + np + " fisier(e)";
              d2.semnare = 1;
            }
            catch(Exception ex)
            {
              d2.semnare=2;
              d2.stare="Eroare procesare";
              d2.eroare_detalii=ex.ToString();
            }
            sendinfo(d2, "4200");
          }
          catch (Exception ex)
          {
            Extra.ev_log("begin4200 folder \n" + logEvents+"\n"+ex.ToString(),true);
            D4200Done();
            return;
          }
          D4200Done();
          return;
        }

        string uName = (string)Registry.GetValue(regPath, "4200user", "");
        string uPass = (string)Registry.GetValue(regPath, "4200pass", "");
        // Same stored password layout as the mail settings: 32 leading characters, then Base64
        // decoded as ASCII.
        if (uPass != "") uPass = System.Text.Encoding.ASCII.GetString(Convert.FromBase64String(uPass.Substring(32)));
        string mServer = ((string)Registry.GetValue(regPath, "4200server", "")).Trim();
        int port = Convert.ToInt32((string)Registry.GetValue(regPath, "4200port", "0"));
        // The stored number is cast directly to SecureSocketOptions, so it must hold one of that
        // enum's values.
        int auth = (int)Registry.GetValue(regPath, "4200auth", 0);

        logEvents = "Procesare 4200 - mail";
        if (uName == "" || uPass == "" || mServer == "" || port == 0)
        {
          logEvents += "Setari email incomplete";
        }
        else
        {
          MailKit.Net.Imap.ImapClient im=null;

          try
          {
            im = new MailKit.Net.Imap.ImapClient();
            // Accepts a server certificate only when there are no policy errors; revocation is not
            // checked.
            im.ServerCertificateValidationCallback = (s, certificate, chain, sslPolicyErrors) => sslPolicyErrors == System.Net.Security.SslPolicyErrors.None;
            im.CheckCertificateRevocation = false;
            tp.setProgres("Conectare server...");
            
            try
            {
              tp.setProgres("Autentificare...");
              im.Connect(mServer,port, (MailKit.Security.SecureSocketOptions)auth);
              im.Authenticate(uName, uPass);
            }
            catch(Exception ex)
            {
              MessageBox.Show("Server de mail, utilizator si/sau parola greșite. Verificați dacă ați introdus corect datele de conectare.", "Eroare descarcare", MessageBoxButton.OK, MessageBoxImage.Error);
              Extra.ev_log(ex.ToString(),true);
              D4200Done();return;
            }
            
            tp.setProgres("Verificare setări...");

            MailKit.IMailFolder errorsFolder =null;
            MailKit.IMailFolder procFolder=null;
            MailKit.IMailFolder noOpisFolder=null;
            MailKit.IMailFolder multipleOpisFolder=null;
            MailKit.IMailFolder noResultFolder = null;
            MailKit.IMailFolder multipleResultsFolder = null;

            try
            {
              // GetSubfolder throws FolderNotFoundException for the first missing folder, so the
              // catch creates every folder still null and then fetches all six again.
              errorsFolder = im.Inbox.GetSubfolder("erori_4200");
              procFolder   = im.Inbox.GetSubfolder("procesate_4200");

              noOpisFolder = im.Inbox.GetSubfolder("fara_opis");
              multipleOpisFolder = im.Inbox.GetSubfolder("opis_multiplu");

              noResultFolder = im.Inbox.GetSubfolder("fara_rezultat");
              multipleResultsFolder = im.Inbox.GetSubfolder("rezultat_multiplu");
            }
            catch(MailKit.FolderNotFoundException fnf)
            {
                logEvents+="\nNu exista foldere. Creez.";
              try
              {
                if(procFolder==null) im.Inbox.Create("procesate_4200",true);
                if(errorsFolder==null) im.Inbox.Create("erori_4200",true);
                if(noOpisFolder==null) im.Inbox.Create("fara_opis",true);
                if(multipleOpisFolder==null) im.Inbox.Create("opis_multiplu",true);
                if(noResultFolder==null) im.Inbox.Create("fara_rezultat",true);
                if(multipleResultsFolder==null) im.Inbox.Create("rezultat_multiplu",true);
              }
              catch(Exception ex2){logEvents+="\r\n"+ex2.ToString();}
              finally
              {
                try
                {
                  errorsFolder = im.Inbox.GetSubfolder("erori_4200");
                  procFolder   = im.Inbox.GetSubfolder("procesate_4200");
                  noOpisFolder = im.Inbox.GetSubfolder("fara_opis");
                  multipleOpisFolder = im.Inbox.GetSubfolder("opis_multiplu");
                  noResultFolder = im.Inbox.GetSubfolder("fara_rezultat");
                  multipleResultsFolder = im.Inbox.GetSubfolder("rezultat_multiplu");
                }
                catch{}
              }
            }
            catch(Exception ex)
            {
              logEvents+="\r\n"+ex.ToString();
            }

            try
            {
              // If a folder is still missing after creation, the whole mail run stops in the catch
              // below.
              if(errorsFolder==null || procFolder==null || noOpisFolder==null || multipleOpisFolder==null || noResultFolder==null)
              {
                throw new Exception("Nu există toate folderele!");
              }

              if(!procFolder.IsSubscribed) procFolder.Subscribe();
              if(!errorsFolder.IsSubscribed) errorsFolder.Subscribe();
              if (!noOpisFolder.IsSubscribed) noOpisFolder.Subscribe();
              if (!multipleOpisFolder.IsSubscribed) multipleOpisFolder.Subscribe();
              if (!noResultFolder.IsSubscribed) noResultFolder.Subscribe();
              if (!multipleResultsFolder.IsSubscribed) multipleResultsFolder.Subscribe();

              // Clears the shared temporary root from an earlier run, trying up to six times 200
              // ms apart.
              int del = 0;string tmpPath = Path.GetTempPath() + "\\temporar.4200";
              try
              {
                Directory.Delete(tmpPath, true);
              }
              catch { }
              while (Directory.Exists(tmpPath))
              {
                try
                {
                  Directory.Delete(tmpPath, true);
                }
                catch { }
                Thread.Sleep(200);
                if (del > 4) break;del++;
              }


              tp.setProgres("Descărcare listă emailuri...");

              im.Inbox.Open(MailKit.FolderAccess.ReadWrite);
              int d = 1;int l = 0;
              List<Document> ld = new List<Document>();

              // First pass fetches summaries for every inbox message and shows a row per message
              // before anything is downloaded; the second pass downloads and processes them.
              foreach (var summary in im.Inbox.Fetch(0, -1, MailKit.MessageSummaryItems.UniqueId | MailKit.MessageSummaryItems.Size | MailKit.MessageSummaryItems.Flags | MailKit.MessageSummaryItems.InternalDate | MailKit.MessageSummaryItems.Headers | MailKit.MessageSummaryItems.BodyStructure | MailKit.MessageSummaryItems.Envelope))
              {
                l = 0;
                Document dd = new Document();
                dd.uniqueid = summary.UniqueId; dd.hash = "4200";dd.src = dd.fisier = summary.Envelope.From[0].ToString();
                dd.nrordine=nrOrdine++;
                tp.setCurrentFile(summary.Envelope.From.ToString());
                Application.Current.Dispatcher.Invoke(new Action(() => {
                  dd.observatiiMail=new FlowDocument();
                }));

                // Attachment count from the body structure, used only for the interim state text;
                // the second pass counts again from the downloaded message.
                foreach (MailKit.BodyPartBasic ss in summary.BodyParts) if (ss.IsAttachment) l++;
                dd.stare = "În curs - " + l + " atașamente";
                Application.Current.Dispatcher.Invoke(new Action(() => {Add(dd);}));

                ld.Add(dd);
                d++;
                totalMail++;
                if(anulare) break;
              }
              tp.setProgres("Procesare emailuri...");
              foreach (Document dd in ld)
              {
                if(anulare) break;
                l = 0;
                var message = im.Inbox.GetMessage(dd.uniqueid);
                dd.stare = "Descărcare atașamente...";
                foreach (var attachment in message.Attachments)
                {
                  l++;totalAtasamente++;
                }
                logEvents += "\n\n\nMail de la "+message.From[0].ToString()+" cu "+l+" atasamente.\n";

                

                Application.Current.Dispatcher.Invoke(new Action(() => {
                  Paragraph p=new Paragraph();
                  p.Inlines.Add(new Bold(new Run("Mail de la "+message.From[0].ToString()+" cu "+l+" atașamente:\n")));
                  p.FontSize=14;p.Margin=new Thickness(1,1,1,4);
                  dd.observatiiMail.Blocks.Add(p);
                }));
                

                // A message without attachments goes straight to the errors folder.
                if (l == 0)
                {
                  dd.stare = "Mail fără atașamente"; dd.semnare = 2;
                  im.Inbox.MoveTo(dd.uniqueid, errorsFolder);
                  logEvents += "Mutare in 4200eroare\r\n";
                  sendinfo(dd, "4200");
                }
                else
                {
                  try
                  {
                    // Each message gets its own temporary folder named by its unique id, cleared
                    // first in case of leftovers.
                    tmpPath = Path.GetTempPath() + "\\temporar.4200\\" + dd.uniqueid.ToString();
                    del = 0;
                    try
                    {
                      Directory.Delete(tmpPath, true);
                    }
                    catch { }
                    while (Directory.Exists(tmpPath))
                    {
                      try
                      {
                        Directory.Delete(tmpPath, true);
                      }
                      catch { }
                      Thread.Sleep(200);
                      if (del > 4) break;del++;
                    }
                    Directory.CreateDirectory(tmpPath);

                    logEvents += "Descarcare atasamente in " + tmpPath + ".\n";
                    // Only signed containers and archives are written to disk; an attached message
                    // is written whole, any other part is decoded from its transfer encoding.
                    foreach (var attachment in message.Attachments)
                    {
                      if (anulare) break;
                      var fileName = Path.GetFileName(attachment.ContentDisposition?.FileName ?? attachment.ContentType.Name);
                      string ext = Path.GetExtension(fileName).ToLower();
                      if (
                      ext == ".p7b" || ext == ".p7m" || ext == ".p7s" || ext == ".zip" || ext == ".rar" || ext == ".7z"
                      )
                      {
                        using (var stream = File.Create(tmpPath + "\\" + fileName))
                        if (attachment is MimeKit.MessagePart)
                        {
                          var part = (MimeKit.MessagePart)attachment;
                          part.Message.WriteTo(stream);
                        }
                        else
                        {
                          var part = (MimeKit.MimePart)attachment;
                          part.Content.DecodeTo(stream);
                        }
                      }
                    }


                    // Archives are extracted to extr.<attachment number> and processed
                    // recursively; loose containers share the temporary folder itself, processed
                    // top level only so the extr folders are not read twice. A repeated file name
                    // is handled once.
                    List<string> processedFiles = new List<string>();
                    Dictionary<string, string> attToDst = new Dictionary<string, string>();
                    int j = 0; int rs = 0;
                    Dictionary<string,bool> foldere = new Dictionary<string,bool>();
                    foreach (var attachment in message.Attachments)
                    {
                      j++;
                      var fileName = Path.GetFileName(attachment.ContentDisposition?.FileName ?? attachment.ContentType.Name);
                      string ext= Path.GetExtension(fileName).ToLower();
                      if(
                      ext!= ".p7b" && ext!=".p7m" && ext!=".p7s" && ext!=".zip" && ext!=".rar" && ext!=".7z"
                      )
                      {
                          Application.Current.Dispatcher.Invoke(new Action(() => {
                              Paragraph p = new Paragraph();
                              p.Inlines.Add(new Run("Ignorare "+fileName+". Extensie neacceptata"));
                              p.FontSize = 14; p.Margin = new Thickness(1, 1, 1, 4);
                              dd.observatiiMail.Blocks.Add(p);
                          }));
                        continue;
                      }
                      if (!processedFiles.Contains(fileName))
                      {
                        logEvents += "Adaug pentru extragere: "+fileName+"\r\n";

                        if(Path.GetExtension(fileName).ToLower()==".zip" || Path.GetExtension(fileName).ToLower()==".rar" || Path.GetExtension(fileName).ToLower()==".7z")
                        {
                          string dest_dir = tmpPath + "\\extr."+j;
                          Directory.CreateDirectory(dest_dir);
                          if(Path.GetExtension(fileName).ToLower()==".zip") ++totalZIP;
                          if(Path.GetExtension(fileName).ToLower()==".rar") ++totalRAR;
                          if(Path.GetExtension(fileName).ToLower()==".7z") ++total7Z;

                          logEvents +="Extragere "+fileName;
                          Application.Current.Dispatcher.Invoke(new Action(() => {
                            Paragraph p = new Paragraph();
                            p.Inlines.Add(new Run("Extragere "+fileName+" în "+dest_dir));
                            p.FontSize = 14; p.Margin = new Thickness(1, 1, 1, 4);
                            dd.observatiiMail.Blocks.Add(p);
                            attToDst[dest_dir]=fileName;
                          }));
                          
                          try
                          {
                            using (var archive = ArchiveFactory.Open(tmpPath + "\\"+fileName))
                            {
                              foreach (var entry in archive.Entries)
                              {
                                if (!entry.IsDirectory)
                                {
                                  entry.WriteToDirectory(dest_dir, new ExtractionOptions()
                                  {
                                    ExtractFullPath = true,
                                    Overwrite = true
                                  });
                                }
                              }
                            }

                            foldere.Add(dest_dir,true);
                          }
                          catch (Exception ex)
                          {
                            logEvents += "Eroare: " + ex.ToString();
                            // A failed extraction sets rs to 5; that value seeds wholeResult
                            // below, so the mail ends as an error or mixed result.
                            rs = 5;
                          }
                        }
                        else
                        {
                          if (!foldere.ContainsKey(tmpPath))
                          {
                            foldere.Add(tmpPath,false);
                            attToDst[tmpPath] = "(fisiere atasate direct)";
                          }
                        }
                        processedFiles.Add(fileName);
                      }
                      else
                      {
                        logEvents += "Eroare extragere - exista deja extras: "+fileName+"\r\n";
                      }

                      if (anulare) break;
                    }


                    // Per folder: 5 for a processing error, 1 for more than one header, 2 for
                    // none, 0 when files were moved and 3 when nothing was. Results of 0 and 2 for
                    // two archives make the mail mixed, state 4. When all folders agree, the last
                    // rs equals that shared value, which the routing below uses directly.
                    int wholeResult=rs==5?5:-1;bool rezultateDiferite=false;foreach(KeyValuePair<string,bool> kv3 in foldere)
                    {
                      logEvents += "\r\nProcesare folder "+kv3.Key+"\r\n";

                      string rStr = "Procesare atașament " + attToDst[kv3.Key];

                      int opisuri=0;int allrez=0;
                      try
                      {
                        // Reset per folder so one folder's failure does not carry into the next
                        // folder's result.
                        rs = 0;
                        allrez = process4200folder(kv3.Key,kv3.Value,out opisuri,false);
                      }
                      catch
                      {
                        rs = 5;rStr+=": eroare de procesare. Cel mai probabil un fisier de la casa de marcat este corupt. Extrageti Z-ul din nou si reincercati.";
                      }

                      if (opisuri > 1)
                      {
                        rs = 1;rStr+=": opis multiplu.";
                      }
                      else
                      {
                        if (rs != 5)
                        {
                          if (opisuri == 0)
                          {
                            rs = 2;rStr+=": fără opis.";
                          }
                          else
                          {
                            if (allrez > 0)
                            {
                              // Counts one header per successful attachment, including duplicates
                              // from mails sent twice.
                              totalOpis++;
                              rs = 0;
                              rStr+=": procesare fără probleme.";
                            }
                            else
                            {
                              rs = 3;
                              rStr+=": procesare fără rezultate (atașament gol sau fără fișiere relevante).";
                            }
                          }
                        }
                      }

                      if (wholeResult == -1)
                      {
                        wholeResult = rs;
                      }
                      else
                      {
                        if (wholeResult != rs)
                        {
                          rezultateDiferite = true;
                        }
                      }

                      Application.Current.Dispatcher.Invoke(new Action(() => {
                        Paragraph p = new Paragraph();
                        p.Inlines.Add(new Run(rStr));
                        p.FontSize = 14; p.Margin = new Thickness(1, 1, 1, 4);
                        dd.observatiiMail.Blocks.Add(p);
                      }));
                    }

                    if (rezultateDiferite) rs = 4;


                    
                    // The message's temporary folder is removed before routing, with the same
                    // retry loop as at the start.
                    del = 0;
                    try
                    {
                      Directory.Delete(tmpPath, true);
                    }
                    catch { }
                    while (Directory.Exists(tmpPath))
                    {
                      try
                      {
                        Directory.Delete(tmpPath, true);
                      }
                      catch { }
                      Thread.Sleep(200);
                      if (del > 4) break;del++;
                    }
                    // rs picks the IMAP folder for the message: 0 processed, 1 multiple headers, 2
                    // no header, 3 no result, 4 mixed, 5 errors; only 0 keeps semnare 1.
                    dd.stare = "Procesat";
                    dd.semnare = 1;
                    if (rs == 0) im.Inbox.MoveTo(dd.uniqueid, procFolder);
                    if (rs == 1)
                    {
                      dd.semnare = 2;dd.stare = "Opis multiplu";
                      im.Inbox.MoveTo(dd.uniqueid, multipleOpisFolder);
                    }
                    if (rs == 2)
                    {
                      dd.semnare = 2;dd.stare = "Fara opis";
                      im.Inbox.MoveTo(dd.uniqueid, noOpisFolder);
                    }
                    if (rs == 3)
                    {
                      dd.semnare = 2;dd.stare = "Fara rezultat";
                      im.Inbox.MoveTo(dd.uniqueid, noResultFolder);
                    }
                    if (rs == 4)
                    {
                        dd.semnare = 3; dd.stare = "Atasamente cu rezultate de procesare diferite. Verificati manual.";
                        im.Inbox.MoveTo(dd.uniqueid, multipleResultsFolder);
                    }
                    if (rs == 5)
                    {
                      dd.semnare = 2;dd.stare = "Eroare de procesare";
                      im.Inbox.MoveTo(dd.uniqueid, errorsFolder);
                    }
                  }
                  catch (Exception ex)
                  {
                    dd.stare = "Eroare de procesare"; dd.semnare = 2;
                    logEvents+=ex.ToString();
                    im.Inbox.MoveTo(dd.uniqueid, errorsFolder);
                    sendinfo(dd, "4200");
                    continue;
                  }
                  logEvents += "---Terminat mail de la "+message.From[0].ToString()+". Mutare in procesate\n\n";
                  sendinfo(dd, "4200");
                  if(anulare) break;
                }
              }

              // Permanently removes messages still flagged as deleted in the inbox once processing
              // is done.
              im.Inbox.Expunge();
            }
            catch(Exception ex)
            {
              logEvents+="\n"+ex.ToString();
              Extra.ev_log("begin4200 \n" + logEvents+"\n"+ex.ToString(),true);
              D4200Done();
              return;
            }
            logEvents+="\r\n\r\nTotal mailuri : "+totalMail+"\r\n";
            logEvents+="\r\nTotal atasamente: "+totalAtasamente+"\r\n";
            logEvents+="\r\nTotal zip: "+totalZIP+"\r\n";
            logEvents+="\r\nTotal rar: "+totalRAR+"\r\n";
            logEvents+="\r\nTotal 7z: "+total7Z+"\r\n";
            logEvents+="\r\nTotal opis procesat (unul singur per atasament; include opisuri dublate, spre ex. mail trimis de 2 ori ): "+totalOpis+"\r\n";
            im.Disconnect(true);
          }
          catch(Exception ex)
          {
            try {if(im!=null)im.Disconnect(true);} catch{}
            Extra.ev_log("Procesare 4200 \n" + logEvents+"\n"+ex.ToString(),true);
          }
        }
        D4200Done();
      });
    }

    /// <summary>
    /// Completion callback for the pipe read started in descarcaRecipisa: the reply is read as
    /// ASCII with trailing NULs trimmed into wRet, the pipe is closed and the waiting caller
    /// released. On an exception wRet becomes ERRAUTO.
    /// </summary>
    private void readNP_done(IAsyncResult ar)
    {
      try
      {
        int bytesRead = pc.EndRead(ar);
        if(bytesRead>0) {wRet=Encoding.ASCII.GetString(npBuf);wRet=wRet.TrimEnd('\0');}
        pc.Close();
      }
      catch(Exception ex) {Extra.ev_log("readNP "+ex.ToString(),true);wRet="ERRAUTO";if(pc!=null)pc.Close();}
      mre.Set();
    }

    /// <summary>
    /// Fires 20 seconds after the request was written: wRet becomes ERRAUTOTIMEOUT, the pipe is
    /// closed and the caller released.
    /// </summary>
    private void WTmr_Elapsed(Object s, System.Timers.ElapsedEventArgs e)
    {
      wTmr.Stop();
      wRet="ERRAUTOTIMEOUT";pc.Close();mre.Set();
    }

    /// <summary>
    /// State shared by descarcaRecipisa, readNP_done and WTmr_Elapsed for one request at a time; a
    /// second concurrent request would replace these objects.
    /// </summary>
    string wRet="";
    private ManualResetEvent mre;
    System.Timers.Timer wTmr;
    private NamedPipeClientStream pc;
    byte[] npBuf;
    /// <summary>
    /// Sends cui#index#dst as ASCII over a local named pipe to the helper process and blocks until
    /// the reply callback or the timer releases it. The reply is left in wRet; a failure to connect
    /// within 15 seconds or to write sets ERRAUTO.
    /// </summary>
    public void descarcaRecipisa(string cui,string index,string dst)
    {
      wRet="";
      mre=new ManualResetEvent(false);
      pc = new NamedPipeClientStream(".", "N4SAPPCOMM", PipeDirection.InOut, PipeOptions.WriteThrough | PipeOptions.Asynchronous);
      npBuf = new byte[565536]; 
      try
      {
        byte[] b = Encoding.ASCII.GetBytes(cui+"#"+index+"#"+dst);
        
        wRet="";
        wTmr=new System.Timers.Timer(20000);
        wTmr.Elapsed += new ElapsedEventHandler(WTmr_Elapsed);

        pc.Connect(15000);
        // The 20 second timer starts only after the connection, so connect time is not counted
        // against it.
        wTmr.Start();
        pc.Write(b, 0, b.Length);
        pc.BeginRead(npBuf,0,npBuf.Length,new AsyncCallback(readNP_done),null);
        mre.WaitOne();
        wTmr.Stop();
      }
      catch(Exception ex) 
      {
        Extra.ev_log("descarcaRecipisa "+ex.ToString(),true);
        wRet="ERRAUTO";
        if(pc!=null) pc.Close();
      }
    }

    /// <summary>
    /// Starts the helper executable from the working directory or path; a failure to start is
    /// ignored, and later requests then end with ERRAUTO.
    /// </summary>
    public void deschideWeb()
    {
      System.Diagnostics.Process pro = new System.Diagnostics.Process();
      try
      {
        pro.StartInfo.FileName = "4sweb.exe";
        pro.StartInfo.UseShellExecute = false;
        pro.StartInfo.CreateNoWindow = false;
        pro.Start();
      }
      catch{;}
    }

    /// <summary>
    /// Asks the helper to exit by sending EXIT over the same pipe; if it cannot be reached, the
    /// error is ignored.
    /// </summary>
    public void inchideWeb()
    {
        pc = new NamedPipeClientStream(".", "N4SAPPCOMM" , PipeDirection.InOut, PipeOptions.WriteThrough | PipeOptions.Asynchronous);
        npBuf = new byte[0x200]; try
        {
          byte[] b = Encoding.ASCII.GetBytes("EXIT");
          pc.Connect(15000);pc.Write(b, 0, b.Length);
          pc.Close();
        }
        catch{}
    }
  }
  
}
