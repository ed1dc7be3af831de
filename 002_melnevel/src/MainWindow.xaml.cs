/*
 * Runs the main window's two background polling loops and handles the end of a filing run.
 * run_eFactura repeatedly takes a CIF list from the application server at appUrl and downloads
 * each allowed CIF's e-Factura message pages from ANAF. It fills in party names through VAT
 * lookups, which it caches in a local dictionary, posts each enriched page back to the server, and
 * then reloads the local list. run polls getInfo on the same server, splits the reply into status
 * fields and the SPV and robot lists, and merges them. Both loops share runStatus with the rest of
 * the window, which holds the wait handles that wake them early, the flags and the status text.
 * OnDepunereDone runs on the UI thread after filing: it restores the tabs, appends a summary to
 * the report document and may continue straight to receipts.
 */
using System;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Controls;
using Microsoft.Win32; //openfiledialog
using System.Threading;
using System.Collections.ObjectModel; //ienumerable lists
using System.Collections.Generic;
using System.Net;
using System.Diagnostics;
using Newtonsoft.Json;
using System.Windows.Controls.Primitives;
using SharpCompress.Archives;
using SharpCompress.Common;
using MailKit;
using MailKit.Net.Smtp;
using MailKit.Search;
using System.Security.Cryptography;
using melnevel.Database;
using System.Text;
using Xceed.Words.NET;

using System.Web;
using CefSharp;
using System.Collections.Specialized;
using System.Windows.Controls.Primitives;



namespace melnevel
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Loops without end. Each cycle waits, then does one of two things: a full refresh that
        /// pulls messages from ANAF for every listed CIF before reloading the list, or, when a
        /// simple refresh is flagged, only the reload. The one break out of the outer loop is taken
        /// when no token can be obtained.
        /// </summary>
        void run_eFactura()
        {
            // rsp holds the CIF list from the current getCuiList call and prev_rsp the list from
            // the previous full cycle. A token check runs only when the two differ.
            string rsp = "";
            string prev_rsp = "";
            string rsp_cui_tva = "";
            Extra.efacturaLocalLog("Pornire proces eFactura, v" + Application.Current.FindResource("appVersion") as String);
            NameValueCollection data2;
            WebClient client;
            // Maps a CIF to its registered name. It is seeded once from getCuiTva and grows with
            // every successful VAT lookup. It lives for the whole life of the loop and is never
            // cleared, so a CIF resolved once is never queried again.
            Dictionary<string, string> cuitva = new Dictionary<string, string>();

            data2 = new NameValueCollection();
            data2.Add("certUid", Extra.certUid);

            client = new WebClient();

            try
            {
                // A failure here is only logged, and the loop starts without the stored names.
                rsp_cui_tva =
                    System.Text.Encoding.UTF8.GetString(client.UploadValues(new Uri(Application.Current.FindResource("appUrl") as String + "/efactura/getCuiTva"), "POST", data2));
                // Records are separated by "$$$" and each record is "cif###name". For example
                // "123###ALFA SRL$$$456###BETA" yields two entries. A record that does not split
                // into exactly two parts is skipped, and a repeated CIF keeps the last name given.
                foreach (var xx in rsp_cui_tva.Split(new string[] { "$$$" }, StringSplitOptions.None))
                {
                    string[] ppp = xx.Split(new string[] { "###" }, StringSplitOptions.None);
                    if (ppp.Length == 2)
                    {
                        cuitva[ppp[0]] = ppp[1];
                    }
                }
            }
            catch (Exception e)
            {
                Extra.ev_log("run_eFactura, eroare preluare denumiritva" + e.ToString() + e.StackTrace);
                Extra.efacturaLocalLog(e.ToString() + e.StackTrace);
            }

            while (true)
            {
                // The status text doubles as a retry flag. After an ANAF problem the next attempt
                // comes in 4 minutes, otherwise in 15. Signalling runStatus.mreEfactura ends the
                // wait early.
                if (runStatus.eFacturaInfo.Contains("Problemă la ANAF"))
                {
                    runStatus.mreEfactura.WaitOne(new TimeSpan(0, 4, 0));
                }
                else
                {
                    runStatus.mreEfactura.WaitOne(new TimeSpan(0, 15, 0));
                }
                // ultimulPas records the last step reached. It is written into the log if the cycle
                // throws.
                string ultimulPas = " NEW " + DateTime.Now.ToString("dd.MM.yyyy HH: mm:ss");

                try
                {
                    // When efacturaSimpleRefresh is true, the whole ANAF download is skipped and
                    // the cycle goes straight to reloading the list from getList.
                    if (runStatus.efacturaSimpleRefresh == false)
                    {
                        Extra.efacturaLocalLog("Preluare lista, simple=" + Convert.ToString(runStatus.efacturaSimpleRefresh));
                        runStatus.eFacturaInfo = "e-Factura: Preluare listă";
                        rsp = "";
                        data2 = new NameValueCollection();
                        data2.Add("certUid", Extra.certUid);
                        ultimulPas = "STEP1 " + DateTime.Now.ToString("dd.MM.yyyy HH: mm:ss");
                        client = new WebClient();
                        // The reply is a "###"-separated list of CIFs to poll.
                        rsp =
                          System.Text.Encoding.UTF8.GetString(client.UploadValues(new Uri(Application.Current.FindResource("appUrl") as String + "/efactura/getCuiList"), "POST", data2));



                        // The token is checked only when the CIF list changed, is longer than 3
                        // characters, and no token is held yet. Otherwise the existing token is
                        // reused.
                        if (rsp != prev_rsp && rsp.Length > 3)
                        {
                            if (Extra.token == "")
                            {
                                if (!Extra.checkToken() || Extra.token == "")
                                {
                                    tokenOk = false;
                                    Application.Current.Dispatcher.Invoke(() =>
                                    {
                                        runStatus.eFacturaInfo = "e-Factura: Problemă generare token";
                                        Extra.efacturaLocalLog("Problema generare token");
                                    });
                                    // This break leaves the outer while loop, so run_eFactura
                                    // returns and the thread stops polling.
                                    break;
                                }
                                else tokenOk = true;
                            }
                        }
                        // prev_rsp is updated even when the list is empty or short, so the next
                        // comparison is against this reply.
                        prev_rsp = rsp;

                        int nr_crt = 1;
                        // RemoveEmptyEntries drops the blanks produced by leading, trailing or
                        // doubled separators. For example "123###456###" gives two CIFs.
                        string[] cuiList = rsp.Split(new string[] { "###" }, StringSplitOptions.RemoveEmptyEntries);
                        // A pending runStatus.eFacturaRefreshList replaces the server list for
                        // this cycle only. It is emptied once it has been taken, so the next cycle
                        // uses getCuiList again.
                        if (runStatus.eFacturaRefreshList.Count > 0)
                        {
                            cuiList = runStatus.eFacturaRefreshList.ToArray();
                            runStatus.eFacturaRefreshList.Clear();
                        }

                        foreach (string elem in cuiList)
                        {
                            // The progress counter advances for every element, including the ones
                            // skipped below, so "(3/5)" counts positions in the list, not CIFs
                            // actually queried.
                            runStatus.eFacturaInfo = "e-Factura: Preluare listă (" + nr_crt.ToString() + "/" + cuiList.Length.ToString() + ")";
                            Extra.efacturaLocalLog("e-Factura: Preluare listă (" + nr_crt.ToString() + "/" + cuiList.Length.ToString() + ")");
                            nr_crt++;
                            if (elem.Length < 3) continue;

                            // Only CIFs present in Extra.cui_permis are queried. The rest are
                            // logged and skipped.
                            if (Extra.cui_permis.ContainsKey(elem))
                            {
                                if (elem.Length < 3) continue;
                                string url, rsp_ef;
                                long timeStart, timeEnd;

                                // The normal window starts one day back. The first time a CIF is
                                // seen in this process it is not yet in firstRunE, so the window
                                // starts 50 days back instead and the CIF is then recorded, making
                                // every later cycle use one day.
                                timeStart = new DateTimeOffset(DateTime.Now).Subtract(new TimeSpan(1, 0, 0, 0)).ToUnixTimeMilliseconds();


                                if (!firstRunE.Contains(elem))
                                {
                                    timeStart = new DateTimeOffset(DateTime.Now).Subtract(new TimeSpan(50, 0, 0, 0)).ToUnixTimeMilliseconds();
                                    firstRunE.Add(elem);
                                }

                                // The window ends 5 minutes before now. For a cycle at 12:00 it
                                // runs from 12:00 the day before to 11:55, both as Unix
                                // milliseconds.
                                timeEnd = new DateTimeOffset(DateTime.Now).Subtract(new TimeSpan(0, 0, 5, 0)).ToUnixTimeMilliseconds();

                                // Pages are numbered from 1. The do-while below requests one page
                                // per iteration.
                                int pag = 1;
                                rspAnafEFacturaMain rsp_rez;
                                do
                                {
                                    url = "https://api.anaf.ro/prod/FCTEL/rest/listaMesajePaginatieFactura?startTime=" + timeStart.ToString() + "&endTime=" + timeEnd.ToString() + "&cif=" + elem + "&pagina=" + pag.ToString();
                                    Extra.efacturaLocalLog("eFactura Req: " + url);

                                    // Each ANAF request carries the OAuth bearer token obtained
                                    // through Extra.checkToken.
                                    client = new WebClient(240000);
                                    client.Headers["Authorization"] = "Bearer " + Extra.token;
                                    rsp_ef = client.DownloadString(url);
                                    // An empty reply ends paging for this CIF without posting
                                    // anything to setList.
                                    if (rsp_ef.Length == 0)
                                    {
                                        Extra.ev_log("efactura: Cerere " + url + ": PROBLEMA, raspuns gol " + rsp_ef, false);
                                        Extra.efacturaLocalLog("efactura: Cerere " + url + ": PROBLEMA, raspuns gol ");
                                        break;
                                    }

                                    Extra.efacturaLocalLog("eFactura Rsp: " + rsp_ef);
                                    rsp_rez = null;
                                    try
                                    {
                                        rsp_rez = JsonConvert.DeserializeObject<rspAnafEFacturaMain>(rsp_ef);
                                        rsp_rez.trimAllCui();
                                    }
                                    catch
                                    {
                                        // A maintenance reply sets a status that starts with
                                        // "Problemă la ANAF". That status shortens the next wait
                                        // to 4 minutes and stops the CIF loop after this CIF.
                                        if (rsp_ef.ToLower().Contains("mentenanta")) runStatus.eFacturaInfo = "Problemă la ANAF. Reverificare la " + DateTime.Now.AddMinutes(4).ToString("HH:mm");
                                        Extra.ev_log("efactura, DeserializeObject rspAnafEFacturaMain: " + rsp_ef, false);
                                        Extra.efacturaLocalLog("efactura, DeserializeObject rspAnafEFacturaMain: " + rsp_ef);
                                        break;
                                    }

                                    // A reply without a message list ends paging for this CIF.
                                    // Nothing is posted for it.
                                    if (rsp_rez.mesaje == null)
                                    {
                                        rsp_rez.mesaje = new List<rspAnafEFactura>();
                                        break;
                                    }

                                    int trecere = 1;
                                    // Today's date in yyyy-MM-dd form is the date sent with every
                                    // VAT query.
                                    string today = DateTime.Now.ToString("yyyy-MM-dd");

                                    int max_crt = 0, crt = 0;
                                    string body = "";
                                    List<String> cifuri = new List<string>();
                                    // Each pass rebuilds the set of still-unresolved CIFs and
                                    // queries them again. Passes 1 to 3 go to the public VAT
                                    // service. Pass 4 (direct4S) goes through the back-office
                                    // getTvaDenumiri endpoint. After pass 4 the loop exits with
                                    // trecere equal to 5.
                                    while (true)
                                    {
                                        bool direct4S = false;
                                        if (trecere == 4)
                                            direct4S = true;
                                        if (trecere > 4) break;

                                        max_crt = 0;
                                        crt = 0;
                                        body = "";
                                        cifuri = new List<string>();
                                        string cui_de_rezolvat = "";
                                        foreach (rspAnafEFactura elf in rsp_rez.mesaje)
                                        {
                                            // A CIF is queued once per pass and only when it is 4
                                            // to 9 characters long and not already named in
                                            // cuitva. Both the issuer and the beneficiary are
                                            // checked, so one message can queue two CIFs.
                                            if (!cifuri.Contains(elf.cifEmitent) && elf.cifEmitent.Length > 3 && elf.cifEmitent.Length < 10 && !cuitva.ContainsKey(elf.cifEmitent))
                                            {
                                                cifuri.Add(elf.cifEmitent);
                                                cui_de_rezolvat += elf.cifEmitent + " ";
                                            }
                                            if (!cifuri.Contains(elf.cifBeneficiar) && elf.cifBeneficiar.Length > 3 && elf.cifBeneficiar.Length < 10 && !cuitva.ContainsKey(elf.cifBeneficiar))
                                            {
                                                cifuri.Add(elf.cifBeneficiar);
                                                cui_de_rezolvat += elf.cifBeneficiar + " ";
                                            }
                                        }

                                        if (cifuri.Count > 0)
                                        {
                                            Extra.ev_log("Efactura, nr cui de rezolvat: " + cifuri.Count.ToString() + " => " + cui_de_rezolvat, false);
                                            Extra.efacturaLocalLog("Efactura, nr cui de rezolvat: " + cifuri.Count.ToString() + " => " + cui_de_rezolvat);
                                        }
                                        int cnt = 0;
                                        int tva_ok = 0;
                                        foreach (string cif in cifuri)
                                        {
                                            cnt++;
                                            if (cif.Length > 9) continue;


                                            // Requests are built as a JSON array of {cui, data}
                                            // objects. The cui is written as an unquoted number.
                                            if (max_crt == 0) body = " [ ";
                                            max_crt++;
                                            body += "{ \"cui\":" + cif + ", \"data\":\"" + today + "\"},";
                                            // A batch is sent after 91 entries or at the last CIF.
                                            // With 200 CIFs, the batches hold 91, 91 and 18.
                                            if (max_crt > 90 || cnt >= cifuri.Count)
                                            {
                                                max_crt = 0;
                                                // Drops the trailing comma left by the last object
                                                // and closes the array.
                                                body = body.Substring(0, body.Length - 1) + "]";
                                                try
                                                {
                                                    client = new WebClient(120000);
                                                    client.Headers[System.Net.HttpRequestHeader.ContentType] = "application/json";
                                                    string rsp3;

                                                    // Passes 1 to 3 call ANAF's public VAT service
                                                    // directly. Pass 4 sends the same body to the
                                                    // server's getTvaDenumiri endpoint.
                                                    if (direct4S == false)
                                                    {
                                                        ultimulPas = "STEP2 " + DateTime.Now.ToString("dd.MM.yyyy HH: mm:ss");
                                                        Extra.efacturaLocalLog("ApiTVA Req din ANAF: " + body);
                                                        rsp3 = client.UploadString("https://webservicesp.anaf.ro/PlatitorTvaRest/api/v8/ws/tva", body);
                                                    }
                                                    else
                                                    {
                                                        ultimulPas = "STEP3 " + DateTime.Now.ToString("dd.MM.yyyy HH: mm:ss");
                                                        Extra.efacturaLocalLog("ApiTVA Req din 4S: " + body);
                                                        data2 = new NameValueCollection();
                                                        data2.Add("certUid", Extra.certUid);
                                                        data2.Add("tvarequest", body);
                                                        client = new WebClient(120000);
                                                        var response = client.UploadValues(new Uri(Application.Current.FindResource("appUrl") as String + "/api/getTvaDenumiri"), "POST", data2);
                                                        // The server reply is decoded as ASCII, while the
                                                        // other server replies in this method are decoded as
                                                        // UTF-8.
                                                        rsp3 =
                                                            System.Text.Encoding.ASCII.GetString(response);
                                                    }

                                                    try
                                                    {
                                                        Extra.efacturaLocalLog("ApiTVA Rsp: " + rsp3);
                                                        rspAnafTvaMain rez2 = JsonConvert.DeserializeObject<rspAnafTvaMain>(rsp3);

                                                        // The raw VAT reply and the request are forwarded to
                                                        // pushInfo. A failure there is only logged, and the
                                                        // names are still stored below.
                                                        try
                                                        {
                                                            ultimulPas = "STEP4 " + DateTime.Now.ToString("dd.MM.yyyy HH: mm:ss");
                                                            data2 = new NameValueCollection();
                                                            data2.Add("certUid", Extra.certUid);
                                                            data2.Add("action", "anafTva");
                                                            data2.Add("data", rsp3);
                                                            data2.Add("tvarequest", body);
                                                            client = new WebClient(120000);
                                                            client.UploadValues(new Uri(Application.Current.FindResource("appUrl") as String + "/api/pushInfo"), "POST", data2);
                                                        }
                                                        catch (Exception e)
                                                        {
                                                            Extra.ev_log("incarcare TVA/mainwindow/efactura " + e.ToString());
                                                        }

                                                        // Every entry in found adds or overwrites a name in
                                                        // cuitva and counts toward tva_ok. If the reply does
                                                        // not deserialize, the catch below logs it and this
                                                        // batch adds nothing.
                                                        foreach (rspAnafTva r in rez2.found)
                                                        {
                                                            cuitva[r.date_generale.cui] = r.date_generale.denumire;
                                                            tva_ok++;
                                                        }
                                                    }
                                                    catch
                                                    {
                                                        Extra.ev_log("efactura, DeserializeObject rspAnafTvaMain: " + rsp3);
                                                        Extra.efacturaLocalLog("DeserializeObject rspAnafTvaMain: " + rsp3);
                                                    }

                                                }
                                                catch (Exception e)
                                                {
                                                    Extra.ev_log("efactura, apel API TVA, din4S=" + direct4S.ToString() + " " + e.ToString());
                                                    Extra.efacturaLocalLog("efactura, apel API TVA, din4S=" + direct4S.ToString() + " " + e.ToString());
                                                }
                                                // After every batch the loop pauses 4.5 seconds,
                                                // whether the call succeeded or failed.
                                                Thread.Sleep(4500);
                                            }
                                        }
                                        // The passes end when nothing was left to resolve or when
                                        // every queued CIF came back found. Otherwise the next
                                        // pass, after a 4-second pause, rebuilds the queue from
                                        // the CIFs still missing in cuitva.
                                        if (cifuri.Count == 0 || tva_ok == cifuri.Count)
                                        {
                                            break;
                                        }
                                        else
                                        {
                                            trecere = trecere + 1;
                                            Thread.Sleep(4000);
                                        }
                                    }

                                    // trecere above 4 means all four passes ran without resolving
                                    // everything. cifuri still holds the CIFs queued in the last
                                    // pass, and these are the ones logged.
                                    if (trecere > 4)
                                    {
                                        Extra.ev_log("Efactura, problema rezolvare nume TVA, mai mult de 3 rulari ANAF si 1 4S  dar nu s-au rezolvat toate", false);
                                        string ramase = "";
                                        foreach (string c in cifuri)
                                        {
                                            ramase = ramase + " " + c;
                                        }

                                        Extra.efacturaLocalLog("Problema rezolvare nume TVA, mai mult de 3 rulari ANAF si 1 4S  dar nu s-au rezolvat toate. Au ramas: " + ramase);
                                    }

                                    // Names are filled in only on messages whose type does not
                                    // contain "ERORI", compared case-insensitively. Error messages
                                    // keep whatever names they already had.
                                    foreach (rspAnafEFactura x in rsp_rez.mesaje)
                                    {
                                        if (x.tip.ToUpper().Contains("ERORI") == false)
                                        {
                                            if (cuitva.ContainsKey(x.cifEmitent))
                                            {
                                                // " SRL" and " S.R.L." are removed wherever they
                                                // occur, so "ALFA SRL" becomes "ALFA".
                                                x.numeEmitent = cuitva[x.cifEmitent].Replace(" SRL", "").Replace(" S.R.L.", "");
                                                // A stored name of 2 characters or fewer is still
                                                // applied, but it is logged.
                                                if (cuitva[x.cifEmitent].Length <= 2)
                                                {
                                                    Extra.ev_log("Efactura, emitent denumire TVA l<=2, pentru " + x.cifEmitent + " : " + cuitva[x.cifEmitent], false);
                                                    Extra.efacturaLocalLog("Efactura, emitent denumire TVA l<=2, pentru " + x.cifEmitent + " : " + cuitva[x.cifEmitent]);
                                                }
                                            }
                                            else if (x.cifEmitent.Length < 10)
                                            {
                                                Extra.ev_log("Efactura, emitent denumire TVA, lipsa " + x.cifEmitent, false);
                                                Extra.efacturaLocalLog("Efactura, emitent denumire TVA, lipsa " + x.cifEmitent);
                                            }

                                            if (cuitva.ContainsKey(x.cifBeneficiar))
                                            {
                                                x.numeBeneficiar = cuitva[x.cifBeneficiar].Replace(" SRL", "").Replace(" S.R.L.", "");
                                                if (cuitva[x.cifBeneficiar].Length <= 2)
                                                {
                                                    Extra.ev_log("Efactura,beneficiar denumire TVA l<=2, pentru " + x.cifBeneficiar + " : " + cuitva[x.cifBeneficiar], false);
                                                    Extra.efacturaLocalLog("Efactura,beneficiar denumire TVA l<=2, pentru " + x.cifBeneficiar + " : " + cuitva[x.cifBeneficiar]);
                                                }
                                            }
                                            else if (x.cifBeneficiar.Length < 10)
                                            {
                                                Extra.ev_log("Efactura, beneficiar denumire TVA, lipsa " + x.cifBeneficiar, false);
                                                Extra.efacturaLocalLog("Efactura, beneficiar denumire TVA, lipsa " + x.cifBeneficiar);
                                            }

                                        }
                                    }

                                    // The enriched page, not the raw ANAF reply, is what gets
                                    // posted to setList.
                                    string rsp_ef2 = JsonConvert.SerializeObject(rsp_rez);


                                    ultimulPas = "STEP5 " + DateTime.Now.ToString("dd.MM.yyyy HH:mm:ss");
                                    client = new WebClient(240000);
                                    data2 = new NameValueCollection();
                                    data2.Add("certUid", Extra.certUid);
                                    data2.Add("raw", rsp_ef2);

                                    client.UploadValues(new Uri(Application.Current.FindResource("appUrl") as String + "/efactura/setList"), "POST", data2);
                                    pag++;
                                } while (pag <= Convert.ToInt32(rsp_rez.numar_total_pagini));
                                // After an ANAF problem the remaining CIFs are skipped for this
                                // cycle.
                                if (runStatus.eFacturaInfo.Contains("Problemă la ANAF"))
                                {
                                    break;
                                }
                            }
                            else
                            {
                                Extra.ev_log("efactura: CUI " + elem + " nu se afla in lista de cui permise", false);
                                Extra.efacturaLocalLog("efactura: CUI " + elem + " nu se afla in lista de cui permise");
                            }
                        }
                    }
                    // After a full fetch that hit the ANAF problem, skips getList and the status
                    // update, so the 4-minute retry wait applies next.
                    if (runStatus.efacturaSimpleRefresh == false && runStatus.eFacturaInfo.Contains("Problemă la ANAF"))
                    {
                        continue;
                    }

                    // The reload below runs after a full refresh without an ANAF problem, and
                    // after a simple refresh.
                    ultimulPas = "FSTEP " + DateTime.Now.ToString("dd.MM.yyyy HH:mm:ss");

                    client = new WebClient(240000);
                    data2 = new NameValueCollection();
                    data2.Add("certUid", Extra.certUid);

                    // The server's full e-Factura list replaces or merges into listaEFactura
                    // through its update method.
                    ListaEFactura local = JsonConvert.DeserializeObject<ListaEFactura>(Encoding.UTF8.GetString(client.UploadValues(new Uri(Application.Current.FindResource("appUrl") as String + "/efactura/getList"), "POST", data2)));
                    listaEFactura.update(local);
                    // The status shows how many messages are not yet downloaded and when the next
                    // check is due, 15 minutes from now, the same as the normal wait.
                    runStatus.eFacturaInfo = "eFactura: " + listaEFactura.getNedescarcate().ToString() + " nedescărcate. Reverificare la " + DateTime.Now.AddMinutes(15).ToString("HH:mm");

                    // The simple-refresh flag is cleared only after a successful reload. If an
                    // exception occurs first, the next cycle is again a simple refresh.
                    runStatus.efacturaSimpleRefresh = false;
                }
                catch (Exception e)
                {

                    // Any unhandled error is logged, and the next cycle starts after the usual wait.
                    Extra.ev_log("run_eFactura ds " + ultimulPas + " current " + DateTime.Now.ToString("dd.MM.yyyy HH:mm:ss") + "\n" + e.ToString() + e.StackTrace, true);
                    Extra.efacturaLocalLog("run_eFactura ds " + ultimulPas + " current " + DateTime.Now.ToString("dd.MM.yyyy HH:mm:ss") + "\n" + e.ToString() + e.StackTrace);
                }
            }
        }

        /// <summary>
        /// Polls the server for messages, settings and list changes, until the process ends.
        /// </summary>
        private void run()
        {
            while (true)
            {
                // Waits up to 45 seconds, or less if runStatus.mreMain is signalled.
                runStatus.mreMain.WaitOne(45000);
                // canSpvRun stays false while a poll is in progress and is set back to true after
                // it, whether the poll succeeded or failed.
                runStatus.canSpvRun = false;

                try
                {
                    var data2 = new NameValueCollection();
                    data2.Add("certUid", Extra.certUid);
                    // The highest ids already held for the SPV and robot lists are sent, and the
                    // server replies with the list data in fields 3 and 4.
                    data2.Add("mid_spv", listaSpv.getMaxId().ToString());
                    data2.Add("mid_rs", listaRobot.getMaxId().ToString());

                    var client = new WebClient();
                    string all = System.Text.Encoding.UTF8.GetString(client.UploadValues(new Uri(Application.Current.FindResource("appUrl") as String + "/getInfo"), "POST", data2));

                    int pos = 0;
                    string rsp_spv = "", rsp_rs = "", rssMsj = "";
                    // The reply is a "####"-separated sequence of positional fields, read by index
                    // in the loop below.
                    string[] allmsg = all.Split(new string[] { "####" }, StringSplitOptions.None);

                    foreach (string elem in allmsg)
                    {
                        // Each field is parsed inside its own try, so a field that is not a number
                        // or not well formed is ignored without affecting the others.
                        try
                        {
                            // Field 0 is a count of new messages. A positive value shows msjInfo.
                            // The UI change is queued to the UI thread because this loop runs on a
                            // background thread.
                            if (pos == 0 && Convert.ToInt32(elem) > 0)
                            {
                                Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                                {
                                    newMessages = true;

                                    msjInfo.Visibility = Visibility.Visible;
                                }));
                            }
                            if (pos == 1 && elem != "")
                            {
                                rssMsj = elem;
                            }

                            // Field 2 replaces tsec only when it is a positive integer.
                            if (pos == 2 && Convert.ToInt32(elem) > 0)
                            {
                                tsec = Convert.ToInt32(elem);
                            }
                            if (pos == 3) rsp_spv = elem;
                            if (pos == 4) rsp_rs = elem;

                            if (pos == 5)
                            {
                                // Field 5 has the form "a-b". For example "12-3" shows 12 waiting
                                // documents received from 3 CUI. Without a '-', indexing tmp[1]
                                // throws and the status text is left unchanged.
                                string[] tmp = elem.Split(new char[] { '-' });
                                string statusDoc = "Documente în așteptare: " + tmp[0] + ", primite de la " + tmp[1] + " CUI";
                                Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                                {
                                    this.tabDocumente.tbStatusDoc.Text = statusDoc;
                                }));

                            }
                        }
                        catch { }
                        // pos advances even when a field throws, so later fields keep their
                        // positions.
                        pos++;
                    }


                    // A non-empty field 1 is shown as an urgent-message dialog on the UI thread.
                    // BeginInvoke does not wait for it, so polling continues while the dialog is
                    // open.
                    if (rssMsj != "")
                    {
                        Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                        {
                            FlowDocument offline = new FlowDocument();
                            Paragraph p = new Paragraph();
                            p.Inlines.Add(new Bold(new Run("Mesaj urgent de la obdelix:")));
                            p.FontSize = 14;
                            p.Margin = new Thickness(1, 3, 1, 2);
                            offline.Blocks.Add(p);

                            p = new Paragraph();
                            p.Inlines.Add(new Run(rssMsj));
                            p.FontSize = 14;
                            offline.Blocks.Add(p);

                            Raport r = new Raport(false, "Mesaj urgent de la obdelix");
                            r.setRap(offline);
                            r.WindowStartupLocation = WindowStartupLocation.CenterScreen;
                            r.ShowDialog();
                        }));
                    }

                    try
                    {
                        // Both lists are parsed and merged in one try. If the SPV list fails to
                        // deserialize or update, the robot list is not updated in that poll.
                        ListaSPV local_spv = JsonConvert.DeserializeObject<ListaSPV>(rsp_spv);
                        listaSpv.update(local_spv);


                        ListaRobot local_rs = JsonConvert.DeserializeObject<ListaRobot>(rsp_rs);
                        listaRobot.update(local_rs);

                        // mreMainDone is set on success and on a failed list update, so anyone
                        // waiting on it is released; a failed getInfo request does not set it.
                        runStatus.mreMainDone.Set();

                        // The unread warnings are shown once, after the first poll that merges the
                        // lists successfully.
                        if (firstRun)
                        {
                            int a = listaSpv.hasImportantUnread();
                            // MessageBox.Show is called here on the loop's thread, which stays
                            // blocked until the user closes the box.
                            if (a > 0) MessageBox.Show("Atenție! Aveți mesaje importante în SPV de descărcat (" + a.ToString() + "). Acestea sunt evidențiate cu rosu!", "obdelix - ListaMesaje SPV", MessageBoxButton.OK, MessageBoxImage.Warning);
                            firstRun = false;

                            string message = listaSpv.getUnread();
                            if (message != "")
                            {
                                MessageBox.Show(message + "Accesați tabul SPV pentru descărcare", "obdelix - ListaMesaje SPV", MessageBoxButton.OK, MessageBoxImage.Information);
                            }
                        }
                    }

                    catch (Exception e)
                    {
                        runStatus.mreMainDone.Set();
                        Extra.ev_log("mainwindow run " + e.ToString(), true);
                    }
                }
                catch (Exception e)
                {
                    Extra.ev_log("main_runloop error " + e.ToString(), true);
                }
                // Reached after both success and failure, so SPV work is not left blocked by a
                // failed poll.
                runStatus.canSpvRun = true;
            }
        }
        
        /// <summary>
        /// Finishes a filing run. It restores the UI, appends totals taken from ld to the report
        /// document fd, and either shows the report or moves on to receipts.
        /// </summary>
        private void OnDepunereDone()
        {
            // Invoke runs the whole body on the UI thread and blocks the caller until it
            // completes.
            Application.Current.Dispatcher.Invoke(() =>
            {
                cvs.View.Refresh();
                updateSDRCombos();
                UpdateOtherFilters();
                btnAplicaFiltreSpv.Visibility = btnAplicaFiltre.Visibility = Visibility.Visible;
                btnAplicaFiltreSpv.IsEnabled = btnAplicaFiltre.IsEnabled = true;

                // Every tab except thProcesare is shown again, and thDepunere is selected.
                foreach (TabItem t in tbControl.Items)
                {
                    if (t.Name == "thProcesare")
                        t.Visibility = Visibility.Collapsed;
                    else
                    {
                        // thSmartBill is shown only when Extra.clientExtra contains "raportSB". It
                        // is set on each pass through the loop, and all passes give the same
                        // result.
                        t.Visibility = Visibility.Visible;

                        // show or hide thSmartBill
                        if (Extra.clientExtra.Contains("raportSB") == true)
                            thSmartBill.Visibility = Visibility.Visible;
                        else
                            thSmartBill.Visibility = Visibility.Collapsed;
                    }

                    if (t.Name == "thDepunere")
                        t.IsSelected = true;
                }
                // Switches the progress bar back to determinate mode and resets it to zero.
                pb1.IsIndeterminate = false;
                pb1.Value = 0;

                Paragraph p = new Paragraph();
                // A cancelled run notes the cancellation first, but the totals below are still
                // reported.
                if (ld.anulare)
                {
                    p = new Paragraph(new Run("Acțiunea a fost anulată de către utilizator."));
                    p.FontSize = 14;
                    fd.Blocks.Add(p);
                }
                p = new Paragraph(new Run("Total fișiere în folder: " + ld.total.ToString()));
                p.FontSize = 14;
                p.Margin = new Thickness(7, 2, 7, 7);
                fd.Blocks.Add(p);
                p = new Paragraph(new Run("Total fișiere procesate cu succes (inclusiv erori mutare dar cu index): " + ld.procesate.ToString()));
                p.FontSize = 14;
                p.Margin = new Thickness(7, 2, 7, 7);
                fd.Blocks.Add(p);

                // Warns when the 4200 declarations in the folder plus the receipts still pending
                // reach the limit. For example, with a limit of 100, 60 pending and 40 in the
                // folder, 100 ≥ 100 triggers the warning.
                if (ld.opis + ld.totalOpis >= Extra.limita4200)
                {
                    MessageBox.Show("Atenție ! Limita de depunere a declarațiilor 4200 a fost atinsă. Verificați raportul pentru mai multe informații", "obdelix", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                    p = new Paragraph(new Run("Limită de depunere 4200 depășită. Există " + ld.totalOpis.ToString() + " recipise 4200 nedescărcate și " + ld.opis.ToString() + " declarații 4200 în folder. Suma nu poate depăși " + Extra.limita4200.ToString() + " opisuri! Descărcați recipisele în așteptare și încercați din nou."));
                    p.FontSize = 14;
                    p.Margin = new Thickness(7, 2, 7, 7);
                    fd.Blocks.Add(p);
                }
                // The error breakdown is listed only when at least one error was recorded.
                if (ld.erori > 0)
                {
                    p = new Paragraph(new Run("Total erori înregistrate: " + ld.erori.ToString() + ", dintre care:"));
                    p.Margin = new Thickness(7, 2, 7, 2);
                    p.FontSize = 14;
                    fd.Blocks.Add(p);

                    var l = new List();
                    p = new Paragraph(new Run("Total erori mutare: " + ld.erori_mutare.ToString()));
                    p.FontSize = 14;
                    l.ListItems.Add(new ListItem(p));

                    p = new Paragraph(new Run("Total fișiere cu extensie greșită: " + ld.erori_extensie.ToString()));
                    p.Margin = new Thickness(1);
                    p.FontSize = 14;
                    l.ListItems.Add(new ListItem(p));

                    p = new Paragraph(new Run("Total fișiere cu erori de procesare: " + ld.erori_procesare.ToString()));
                    p.Margin = new Thickness(0.5);
                    p.FontSize = 14;
                    l.ListItems.Add(new ListItem(p));

                    p = new Paragraph(new Run("Total fișiere cu erori de comunicații spre ANAF: " + ld.erori_comunicatii.ToString()));
                    p.Margin = new Thickness(1);
                    p.FontSize = 14;
                    l.ListItems.Add(new ListItem(p));

                    p = new Paragraph(new Run("Total fișiere cu erori de raspuns ANAF (invalid): " + ld.erori_raspunsinvalid.ToString()));
                    p.Margin = new Thickness(1);
                    p.FontSize = 14;
                    l.ListItems.Add(new ListItem(p));

                    p = new Paragraph(new Run("Total fișiere cu erori de validare luna/an: " + ld.erori_lunaan.ToString()));
                    p.Margin = new Thickness(1);
                    p.FontSize = 14;
                    l.ListItems.Add(new ListItem(p));

                    p = new Paragraph(new Run("Total fișiere cu erori de preluare index: " + ld.erori_preluareindex.ToString()));
                    p.Margin = new Thickness(1);
                    p.FontSize = 14;
                    l.ListItems.Add(new ListItem(p));

                    l.Margin = new Thickness(7, 7, 7, 2);
                    fd.Blocks.Add(l);
                }

                p = new Paragraph();
                p.Inlines.Add(new Bold(new Run("Sfârșit 'Depunere' - " + DateTime.Now.ToString("dd.MM.yyyy HH:mm"))));
                p.FontSize = 14;
                p.Margin = new Thickness(1, 3, 1, 2);
                fd.Blocks.Add(p);

                // The retry hint is shown only when communication errors occurred and the registry
                // value is exactly "0". A missing value does not trigger it.
                if (ld.erori_comunicatii > 0 && (string)Registry.GetValue(regPath, "cbDepunereRetry", "") == "0")
                {
                    MessageBox.Show("Au existat erori la comunicarea cu ANAF. Pentru a ușura procesul de depunere, vă recomandăm să utilizați reîncercarea automată, cu ajutorul bifei 'Daca ANAF este indisponibil reincearca automat', din tab Depunere. ");
                }

                // With continuaDupaDepunere set to "1", the report is not shown and the method
                // continues straight to receipts.
                if ((String)Registry.GetValue(regPath, "continuaDupaDepunere", "") == "1")
                {
                    OnRecipiseAsync(null, null);
                    return;
                }
                // The report opens as a modal dialog. If the user chooses to continue, rap.cont is
                // true and receipts are fetched next.
                rap = new Raport(true, "Recipise");
                rap.WindowStartupLocation = WindowStartupLocation.CenterScreen;
                rap.setRap(fd);
                rap.ShowDialog();
                if (rap.cont == true)
                {
                    OnRecipiseAsync(null, null);
                }
            });
        }
    }
}
