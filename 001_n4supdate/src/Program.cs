/*
 * Replaces the files of the app in the working directory with those staged in its "update"
 * subfolder, then restarts the app. It first kills every running "melnevel" process, then clears
 * any earlier "update.old" folder. Each existing file is moved into "update.old" before its new
 * version is moved in. On an exception the backups are moved back, and the reason is written to
 * "updatefailed". All paths are built from Environment.CurrentDirectory with backslashes, so the
 * program must be started with the app folder as its working directory.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace n4supdate
{
    class Program
    {
        static void Main(string[] args)
        {
            Console.WriteLine("Actualizare obdelix...");
            int incercari = 4;
            bool gasit = false;
            // Up to four passes that kill every process named "melnevel", waiting 1.5 s between
            // passes; a pass that finds none exits early with gasit false.
            while(incercari>0)
            {
                gasit = false;
                foreach(Process CP in Process.GetProcesses())
                {
                    try
                    {
                        if(CP.ProcessName=="melnevel")
                        {
                            gasit = true;
                            CP.Kill();
                        }
                    }
                    catch(InvalidOperationException) { } // the process ended after GetProcesses()
                }
                if(!gasit)
                {
                    break;
                }
                incercari--;
                Thread.Sleep(1500);
            }
            if(gasit)
            {
                // Reached only when a process named "melnevel" was still found on the last of the
                // four passes; nothing has been moved yet, so writing the failure note and
                // stopping leaves the app folder untouched.
                File.WriteAllText(Environment.CurrentDirectory + @"\updatefailed", "Nu s-a inchis aplicatia");
                return;
            }
            try
            {
                // Up to three attempts, 300 ms apart, to remove an "update.old" left by an earlier
                // run. The backup step below needs an empty folder, or old backups would mix with
                // new ones.
                incercari = 3;
                while(Directory.Exists(Environment.CurrentDirectory + @"\update.old"))
                {
                    try
                    {
                        Directory.Delete(Environment.CurrentDirectory + @"\update.old", true);
                    }
                    catch { }
                    Thread.Sleep(300);
                    
                    incercari--;
                    if(incercari<=0)
                    {
                        break;
                    }
                }
                // If the folder survived all three attempts, the run stops here before any file is
                // touched.
                if(Directory.Exists(Environment.CurrentDirectory + @"\update.old"))
                {
                    File.WriteAllText(Environment.CurrentDirectory + @"\updatefailed", "Nu s-a putut sterge update.old");
                    return;
                }

                Directory.CreateDirectory(Environment.CurrentDirectory + @"\update.old");
                // Only first-level subfolders of "update" are walked, and only the files directly
                // inside each are moved. Folders nested deeper are not copied.
                foreach(string DIR in Directory.GetDirectories(Environment.CurrentDirectory+@"\update"))
                {
                    string DIRNAME = Path.GetFileName(DIR);
                    if(Directory.Exists(Environment.CurrentDirectory+@"\"+DIRNAME)==false)
                    {
                        Directory.CreateDirectory(Environment.CurrentDirectory + @"\" + DIRNAME);
                    }
                    foreach(string FIL in Directory.GetFiles(DIR))
                    {
                        string FILNAME = Path.GetFileName(FIL);
                        // A file named 4supdate.exe, in any letter case, stays in "update" and is
                        // never installed.
                        if (FILNAME.ToLower() == "4supdate.exe")
                        {
                            continue;
                        }
                        string OUTDIR = Environment.CurrentDirectory + @"\" + DIRNAME;
                        // File.Move throws when the target exists, so the current file is first
                        // moved to the same relative path under "update.old". That both frees the
                        // target and keeps the copy the undo path restores.
                        if(File.Exists(OUTDIR+@"\"+FILNAME))
                        {
                            if(Directory.Exists(Environment.CurrentDirectory + @"\update.old\" + DIRNAME)==false)
                            {
                                Directory.CreateDirectory(Environment.CurrentDirectory + @"\update.old\" + DIRNAME);
                            }
                            File.Move(OUTDIR + @"\" + FILNAME, Environment.CurrentDirectory + @"\update.old\" + DIRNAME + @"\" + FILNAME);
                        }
                        File.Move(FIL, OUTDIR + @"\" + FILNAME);
                    }
                }

                // Top-level files follow the same backup-then-move rule. "update.old" already
                // exists from the CreateDirectory call above.
                foreach(string FIL in Directory.GetFiles(Environment.CurrentDirectory + @"\update"))
                {
                    string FILNAME = Path.GetFileName(FIL);
                    if (FILNAME.ToLower() == "4supdate.exe")
                    {
                        continue;
                    }
                    if(File.Exists(Environment.CurrentDirectory+@"\"+FILNAME))
                    {
                        File.Move(Environment.CurrentDirectory + @"\" + FILNAME, Environment.CurrentDirectory + @"\update.old\" + FILNAME);
                    }
                    File.Move(FIL, Environment.CurrentDirectory + @"\" + FILNAME);
                }
                try
                {
                    // Keeps the previous config beside the new one as melnevel.exe.config.old. Any
                    // failure is ignored, such as no old config or an existing .old file, which
                    // File.Copy without overwrite refuses to replace.
                    File.Copy(Environment.CurrentDirectory + @"\update.old\melnevel.exe.config", Environment.CurrentDirectory + @"\melnevel.exe.config.old");
                }
                catch { }

                // After a successful install the backups are no longer needed. Up to four delete
                // attempts are made, and if the folder still remains the run goes on without
                // reporting it.
                incercari = 4;
                while (Directory.Exists(Environment.CurrentDirectory + @"\update.old"))
                {
                    try
                    {
                        Directory.Delete(Environment.CurrentDirectory + @"\update.old", true);
                    }
                    catch { }
                    Thread.Sleep(300);
                    incercari--;
                    if (incercari <= 0)
                    {
                        break;
                    }
                }
                // The count is checked before it is decremented, so this loop tries up to five
                // times: with incercari at 4, 3, 2, 1 and 0.
                incercari = 4;
                while (Directory.Exists(Environment.CurrentDirectory + @"\update"))
                {
                    try
                    {
                        Directory.Delete(Environment.CurrentDirectory + @"\update", true);
                    }
                    catch { }
                    Thread.Sleep(300);
                    if (incercari <= 0)
                    {
                        break;
                    }
                    incercari--;
                }
            }
            catch(Exception D)
            {
                // The full exception text is written to "updatefailed" before the undo, so the
                // note exists even if the undo itself fails.
                File.WriteAllText(Environment.CurrentDirectory + @"\updatefailed", D.ToString());

                //undo

                try
                {
                    // Each backup in "update.old" is moved back over the new file at the same
                    // relative path. The new file is deleted first because File.Move will not
                    // overwrite. Files added by the update that had no earlier version are left in
                    // place.
                    foreach (string DIR in Directory.GetDirectories(Environment.CurrentDirectory + @"\update.old"))
                    {
                        string DIRNAME = Path.GetFileName(DIR);
                        foreach (string FIL in Directory.GetFiles(DIR))
                        {
                            string FILNAME = Path.GetFileName(FIL);
                            if (FILNAME.ToLower() == "4supdate.exe")
                            {
                                continue;
                            }
                            string OUTDIR = Environment.CurrentDirectory + @"\" + DIRNAME;
                            if (File.Exists(OUTDIR + @"\" + FILNAME))
                            {
                                File.Delete(OUTDIR + @"\" + FILNAME);
                            }
                            File.Move(FIL, OUTDIR + @"\" + FILNAME);
                        }
                    }

                    foreach (string FIL in Directory.GetFiles(Environment.CurrentDirectory + @"\update.old"))
                    {
                        string FILNAME = Path.GetFileName(FIL);
                        if (FILNAME.ToLower() == "4supdate.exe")
                        {
                            continue;
                        }
                        if (File.Exists(Environment.CurrentDirectory + @"\" + FILNAME))
                        {
                            File.Delete(Environment.CurrentDirectory + @"\" + FILNAME);
                        }
                        File.Move(FIL, Environment.CurrentDirectory + @"\" + FILNAME);
                    }
                }
                catch { }
                // No restart after a failure. Only the success path reaches Process.Start below.
                return;
            }

            // Reached only when no exception occurred during the install, even if "update.old" or
            // "update" could not be deleted.
            Process.Start("melnevel.exe");
        }
    }
}
