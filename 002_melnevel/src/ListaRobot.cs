/*
 * Keeps an observable list of robot jobs (DocumentRobot) in step with job lists supplied by the
 * caller, gives each job a display label and status text, and reports overall progress to a shared
 * RunStatus. update merges by id: entries above the current highest id are appended, and the rest
 * overwrite the matching entry's date, details, status and type. Each entry's text ends with the
 * number of RunStatus.listaSpv items linked to it. When an existing tip-101 job is at status 3
 * after an update, any of its PDF, XLSX or zip reports not yet on disk are downloaded under
 * Extra.rapoartePath; a newly fetched zip is also extracted and handed to Extra.sendRaportFisaRol.
 * The query methods only scan the current list for jobs in a given status or type.
 */
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SharpCompress.Archives;
using SharpCompress.Archives.Zip;
using SharpCompress.Common;
using System;
using System.Collections.ObjectModel;
using System.ComponentModel.Design;
using System.ComponentModel.Design.Serialization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using System.Windows;
using System.Windows.Controls;

namespace melnevel
{
    /// <summary>
    /// Being an ObservableCollection, every Add here raises a collection-change notification.
    /// Changes to properties of entries already in the list reach the UI only if DocumentRobot
    /// itself raises them.
    /// </summary>
    public class ListaRobot:ObservableCollection<DocumentRobot>
    {
        /// <summary>
        /// Shared run state. It supplies listaSpv for the per-job CUI counts and receives
        /// setRobotRunning and notificationString. Only the ref constructor sets it.
        /// </summary>
        private RunStatus r;

        /// <summary>
        /// Leaves r unset. The query methods still work, but update reads r.listaSpv and calls
        /// r.setRobotRunning.
        /// </summary>
        public ListaRobot()
        {
           
        }

        public ListaRobot(ref RunStatus r)

        
        {
            this.r = r;

        }

       

       
        /// <summary>
        /// Status values below 3 (0, 1 or 2) are the unfinished stages. For example, one tip-101
        /// job at status 2 makes hasRobotRunning(101) true, while hasRobotRunning(100) stays false
        /// unless a tip-100 job is also unfinished.
        /// </summary>
        public bool hasRobotRunning(int tip)
        {
            if (((from s in this where s.status <3 && s.tip==tip 
                    select s).Count() > 0))
            {

                return true;

            }

            return false;
        }


        /// <summary>
        /// True when at least one job, of any type, is at status 0.
        /// </summary>
        public bool hasRequestsRunning()
        {
            if (((from s in this
                  where s.status == 0
                  select s).Count() > 0))
            {

                return true;

            }

            return false;
        }


        /// <summary>
        /// True when at least one job is at status 0, whatever its type.
        /// </summary>
        public bool hasActiveRequests()
        {
            if (((from s in this
                  where s.status == 0 
                  select s).Count() > 0))
            {

                return true;

            }

            return false;
        }


        /// <summary>
        /// True when at least one job is at status 1, whatever its type.
        /// </summary>
        public bool hasActiveDownloads()
        {
            if (((from s in this
                      where s.status == 1 
                      select s).Count() > 0))
            {

                return true;

            }


            return false;
        }

        /// <summary>
        /// An empty list gives 0, so every positive incoming id counts as new. With ids 3 and 7
        /// present the result is 7; an incoming id 8 is then appended, and id 5 is treated as an
        /// update.
        /// </summary>
        public int getMaxId()
        {
            if (this.Count == 0) { return 0; }
            return (from r in this select r.id).Max();
        }

        /// <summary>
        /// Merges updateList into this list, rebuilds the display texts, and at the end sets the
        /// robot state on r from stareRobot.
        /// </summary>
        public  void update(ObservableCollection<DocumentRobot> updateList)
        {

            // Taken once before the loop, so entries appended during the loop do not move the
            // boundary between new and existing ids.
            int maxid = getMaxId();
            // A value of -1 means no unfinished or newly finished job was seen. Values 0 to 2 hold
            // the status of the last unfinished job. A value of 3 means an existing job moved to
            // status 3 in this batch, and it then sticks for the rest of the loop.
            int stareRobot = -1;

            try
            {

                foreach (DocumentRobot document in updateList)
                {

                   
                    // Only ids above the previous maximum are treated as new, so this depends on
                    // incoming ids growing over time.
                    if (document.id > maxid)
                    {



                        // A new job that is still running (status below 3) marks the batch as
                        // running, unless a known job has already finished in this batch; a new
                        // job that is already finished does not raise the finish notification.
                        if (stareRobot < 3 && document.status < 3)
                        {
                            stareRobot = document.status;

                        }

                        // afisare pe ui pentru solicitari & descarcari 

                        DocumentRobot d = document;

                        // Types 100, 101 and 102 each get a label, plus a text for statuses 0, 1
                        // and 2. For any other type, mtip and stare are left as they arrived.
                        if (d.tip == 100)
                        {
                            d.mtip = "Robot 4s - vectori fiscali";
                            if (d.status == 0)
                            {
                                d.stare = "Solicitare vectori - tab 'Solicitari SPV'";
                            }

                            if (d.status == 1)
                            {
                                d.stare = "Descărcare vectori - tab 'Solicitari SPV'";
                            }

                            if (d.status == 2)
                            {
                                d.stare = "În procesare - prelucrare server...";
                            }
                        }

                        if (d.tip == 101)
                        {
                            d.mtip = "Robot 4s - procesare fise rol";
                            if (d.status == 0)
                            {
                                d.stare = "Solicitare fișe rol - tab 'Solicitari SPV'";
                            }

                            if (d.status == 1)
                            {
                                d.stare = "Descărcare fișe rol - tab 'Solicitari SPV'";
                            }

                            if (d.status == 2)
                            {
                                d.stare = "În procesare - prelucrare server...";
                            }
                        }


                        if (d.tip ==102)
                        {
                            d.mtip = "Robot 4s - prelucrare date identificare";
                            if (d.status == 0)
                            {
                                d.stare = "Solicitare date identificare - tab 'Solicitari SPV'";
                            }

                            if (d.status == 1)
                            {
                                d.stare = "Descărcare date identificare - tab 'Solicitari SPV'";
                            }

                            if (d.status == 2)
                            {
                                d.stare = "În procesare - prelucrare server...";
                            }
                        }

                        // Status 3 gets the same finished text for every type.
                        if (d.status == 3)
                        {
                            d.stare = "Acțiune încheiată";

                        }

                        // The count is taken from r.listaSpv at this moment, so it reflects only
                        // the items already linked to this robot id.
                        int count = (from s in r.listaSpv where s.robot_id ==
                                     document.id select s).Count();

                        d.stare = d.stare+" (Nr. CUI:" + count.ToString() + ")";

                        this.Add(document);
                    }
                    else
                    {
                        // First throws if no entry has this id. The outer catch then logs it, the
                        // rest of updateList is skipped, and setRobotRunning is not called.
                        DocumentRobot docToupdate = (from s in this
                                                    where s.id == document.id
                                                    select s).First();
                       
                        //  daca unul dintre robotii aflati in procesare termina
                        // -> in_lucru=3

                        if(document.status == 3 && docToupdate.status < 3)
                        {
                            stareRobot = 3;
                            
                        }

                        // pana la primul robot terminat se va mentine 
                        // starea robotului in lucru

                        if(stareRobot < 3 && document.status < 3)
                        {
                            stareRobot = document.status;

                        }

                        // Only these four fields are copied; id stays as it is. mtip and stare are
                        // rebuilt below from the new tip and status.
                        docToupdate.data = document.data;
                        docToupdate.detalii = document.detalii;
                        docToupdate.status = document.status;
                        docToupdate.tip = document.tip;



                        if (docToupdate.tip == 100)
                        {
                            docToupdate.mtip = "Robot 4s - vectori fiscali";
                            if (docToupdate.status == 0)
                            {
                                docToupdate.stare = "Solicitare vectori - tab 'Solicitari SPV'";
                            }

                            if (docToupdate.status == 1)
                            {
                                docToupdate.stare = "Descărcare vectori - tab 'Solicitari SPV'";
                            }
                            
                            if (docToupdate.status == 2)
                            {
                                docToupdate.stare = "În procesare - prelucrare server...";
                            }
                        }

                        if (docToupdate.tip == 101)
                        {
                            docToupdate.mtip = "Robot 4s - procesare fise rol";
                            if (docToupdate.status == 0)
                            {
                                docToupdate.stare = "Solicitare fișe rol - tab 'Solicitari SPV'";
                            }

                            if (docToupdate.status == 1)
                            {
                                docToupdate.stare = "Descărcare fișe rol - tab 'Solicitari SPV'";
                            }

                            if (docToupdate.status == 2)
                            {
                                docToupdate.stare = "În procesare - prelucrare server...";
                            }
                        }


                        if (docToupdate.tip == 102)
                        {
                            docToupdate.mtip = "Robot 4s - prelucrare date identificare";
                            if (docToupdate.status == 0)
                            {
                                docToupdate.stare = "Solicitare date identificare - tab 'Solicitari SPV'";
                            }

                            if (docToupdate.status == 1)
                            {
                                docToupdate.stare = "Descărcare date identificare - tab 'Solicitari SPV'";
                            }

                            if (docToupdate.status == 2)
                            {
                                docToupdate.stare = "În procesare - prelucrare server...";
                            }
                        }


                        if (docToupdate.status == 3)
                        {

                            docToupdate.stare = "Acțiune încheiată";

                            // daca a tip = 101 iesire terminat ->
                            // descarca rapoartele

                            if (docToupdate.tip == 101)
                            {
                               
                                // Any failure in fetching or extracting reports is logged, so one
                                // broken download never stops the rest of the list from updating.
                                try
                                {
                                    WebClient wc = new WebClient();


                                    // The three paths start from the same Robot folder and are
                                    // each extended differently below: PDF and XLSX report files,
                                    // and a zip under GrupatePerResponsabil.
                                    string raportFisaRolPath = Extra.rapoartePath + "\\Robot";

                                    string cpath = Extra.rapoartePath + "\\Robot";
                                    string xlspath = Extra.rapoartePath + "\\Robot";

                                    if (!Directory.Exists(raportFisaRolPath))
                                    {
                                        Directory.CreateDirectory(raportFisaRolPath);
                                    }

                                    // data is dereferenced with .Value; a null date throws here,
                                    // and the catch below only logs it, so no report is fetched
                                    // for that job.
                                    raportFisaRolPath = raportFisaRolPath + "\\FisaRol_" + docToupdate.data.Value.ToString("dd_MM_yyyy_HH_mm") + ".PDF";
                                    xlspath = xlspath + "\\FisaRol_" + docToupdate.data.Value.ToString("dd_MM_yyyy_HH_mm") + ".XLSX";


                                    // A report file already on disk is not downloaded again. So a
                                    // finished job that keeps appearing in later updates only
                                    // fetches whatever is still missing.
                                    if (!File.Exists(raportFisaRolPath))
                                    {
                                        // The request URL is built from the appUrl application
                                        // resource, with Extra.certUid as t and the job id as i.
                                        wc.DownloadFile(App.Current.FindResource("appUrl") + "/robot/getRaport?t=" + Extra.certUid + "&i=" + docToupdate.id.ToString(), raportFisaRolPath);

                                    }

                                    if (!File.Exists(xlspath))
                                    {
                                        wc.DownloadFile(App.Current.FindResource("appUrl") + "/robot/getRaportXls2?t=" + Extra.certUid + "&i=" + docToupdate.id.ToString(), xlspath);

                                    }


                                    


                                    cpath = cpath + "\\GrupatePerResponsabil";

                                    if (!Directory.Exists(cpath))
                                    {
                                        Directory.CreateDirectory(cpath);
                                    }

                                    // Keeps the folder path before cpath is extended into the zip
                                    // file path, so extraction and sending use the folder.
                                    string dirGrupate = cpath;

                                    cpath = cpath + "\\arhiva_" + docToupdate.data.Value.ToString("dd_MM_yyyy_HH_mm") + ".zip";

                                    // Extraction and sending run only right after the zip is
                                    // downloaded. If the zip already exists, neither step runs
                                    // again, even if an earlier extraction failed partway.
                                    if (!File.Exists(cpath))
                                    {
                                        wc.DownloadFile(App.Current.FindResource("appUrl") + "/robot/getRaportRobotZip?t=" + Extra.certUid + "&i=" + docToupdate.id.ToString(), cpath);


                                        string extractRoot = Path.GetFullPath(dirGrupate);
                                        // The trailing separator keeps the prefix check below
                                        // exact. Without it, a target in a sibling folder such as
                                        // GrupatePerResponsabil2 would still start with the root
                                        // text.
                                        if (!extractRoot.EndsWith(Path.DirectorySeparatorChar.ToString()))
                                        {
                                            extractRoot = extractRoot + Path.DirectorySeparatorChar;
                                        }

                                        using (var archive = ArchiveFactory.Open(cpath))
                                        {
                                            foreach (var entry in archive.Entries)
                                            {
                                                if (!entry.IsDirectory)
                                                {
                                                    // Resolving the combined path collapses any ".."
                                                    // parts in the entry key before it is compared with
                                                    // the root.
                                                    string entryTarget = Path.GetFullPath(Path.Combine(extractRoot, entry.Key));
                                                    // Entries whose resolved path falls outside the
                                                    // extraction root are skipped and not written.
                                                    if (!entryTarget.StartsWith(extractRoot, StringComparison.OrdinalIgnoreCase))
                                                    {
                                                        continue;
                                                    }

                                                    // ExtractFullPath recreates the entry's subfolders
                                                    // under dirGrupate, and Overwrite replaces files
                                                    // left by an earlier archive.
                                                    entry.WriteToDirectory(dirGrupate, new ExtractionOptions()
                                                    {

                                                        ExtractFullPath = true,
                                                        Overwrite = true
                                                    });
                                                }
                                            }
                                        }




                                        // Called only after all entries have been written, so it
                                        // sees the complete extracted folder.
                                        Extra.sendRaportFisaRol(dirGrupate);
                                       

                                    }

                                }
                                catch (Exception exc)
                                {
                                    // Logged with the job context. The job's status text and CUI
                                    // count below are still updated.
                                    Extra.ev_log("updateListaRobot raport " + exc.ToString(), true);
                                }


                            } // end daca a tip 101 --> descarcare rapoarte




                        } // end daca a status 3 -->  actiune terminata

                        

                       

                        // actualizare numar CUI asociate robotului


                        int countx = (from s in r.listaSpv
                                     where s.robot_id ==
                                             document.id
                                     select s).Count();

                        docToupdate.stare = docToupdate.stare + " (Nr. CUI:" + countx.ToString() + ")";


                    }

                   

                } // sfarsit rulare foreach

                // For example, an existing job at status 2 updated to 1 and a new job at status 0
                // leave stareRobot at 0, so the robot is marked as running (1). An empty batch, or
                // one holding only jobs that were already finished, leaves -1 and no call is made.
                if (stareRobot < 3 && stareRobot >= 0)
                {

                    r.setRobotRunning(1);
                }

                


                // For example, an existing job moving from 2 to 3, followed by a new job at status
                // 0, leaves stareRobot at 3: the finished state wins over the running one and the
                // notification text is set.
                if (stareRobot == 3)
                {
                    r.setRobotRunning(2);


                    r.notificationString = "Cel puțin un robot a terminat. Verificați tab-ul Robot.";
                }


            } // end try
            catch (Exception e)
            {
                // Any failure outside the report block lands here, such as a missing id or a
                // problem reading r. It stops the merge at that item, and entries changed before
                // it keep their changes.
                Extra.ev_log("updateListaRobot " + e.ToString(), true);
            }

        }


    }
}
