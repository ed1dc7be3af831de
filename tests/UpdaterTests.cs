/*
 * Runs the built 4supdate.exe under mono against a temporary app folder that holds old files and
 * an update folder of new ones, then checks the folder afterwards. The constructor lays out that
 * folder. Each test starts the updater once through Run, which waits up to a minute, and reads
 * results with Read. melnevel.exe is a shell script that writes started.marker, so Started can
 * tell whether the updater launched the app.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Xunit;

namespace melnevel.Tests
{
    // Runs the built 4supdate.exe under Mono in a throw-away app folder, as the login starts it.
    public class UpdaterTests : IDisposable
    {
        readonly string app = Path.Combine(Path.GetTempPath(), "upd_" + Guid.NewGuid().ToString("N"));

        public UpdaterTests()
        {
            // sub exists on both sides, so the update's sub/s.dat replaces a file and sub/t.dat
            // adds a new one.
            Directory.CreateDirectory(Path.Combine(app, "sub"));
            File.WriteAllText(Path.Combine(app, "a.dll"), "old a");
            // keep.txt has no copy in update/, so it must survive untouched.
            File.WriteAllText(Path.Combine(app, "keep.txt"), "keep");
            File.WriteAllText(Path.Combine(app, "sub", "s.dat"), "old s");
            // After the update this content is expected under melnevel.exe.config.old.
            File.WriteAllText(Path.Combine(app, "melnevel.exe.config"), "old config");
            // The restarted app: a script that leaves a marker in its working folder.
            File.WriteAllText(Path.Combine(app, "melnevel.exe"), "#!/bin/sh\necho started > started.marker\n");
            // Without the execute bit the script could not run when it is started.
            Run("chmod", "+x melnevel.exe");
            Directory.CreateDirectory(Path.Combine(app, "update", "sub"));
            File.WriteAllText(Path.Combine(app, "update", "a.dll"), "new a");
            File.WriteAllText(Path.Combine(app, "update", "b.dll"), "new b");
            File.WriteAllText(Path.Combine(app, "update", "melnevel.exe.config"), "new config");
            // This file is expected not to be copied: after the run there is no 4supdate.exe in
            // the app folder.
            File.WriteAllText(Path.Combine(app, "update", "4supdate.exe"), "skipped");
            File.WriteAllText(Path.Combine(app, "update", "sub", "s.dat"), "new s");
            File.WriteAllText(Path.Combine(app, "update", "sub", "t.dat"), "new t");
        }

        public void Dispose()
        {
            try { Directory.Delete(app, true); } catch { }
        }

        int Run(string file, string args)
        {
            // UseShellExecute must be false to set environment variables. The working folder is
            // the app folder, where the updater and the script act.
            var psi = new ProcessStartInfo(file, args) { WorkingDirectory = app, UseShellExecute = false };
            // MONO_IOMAP=all lets mono ignore case and accept backslashes in paths, so
            // Windows-style paths resolve on Linux.
            psi.EnvironmentVariables["MONO_IOMAP"] = "all";
            using (var p = Process.Start(psi))
            {
                // A hung updater fails the test after 60 seconds instead of blocking the run.
                Assert.True(p.WaitForExit(60000));
                return p.ExitCode;
            }
        }

        void RunUpdater()
        {
            // The updater is taken from the test output folder and quoted in case that path has
            // spaces. Its exit code is ignored; results are judged from the files.
            Run("mono", "\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "4supdate.exe") + "\"");
        }

        string Read(params string[] parts) => File.ReadAllText(Path.Combine(app, Path.Combine(parts)));

        bool Started()
        {
            // Polls up to 50 times at 100 ms, about five seconds, since the app is launched
            // without being waited for.
            for (int i = 0; i < 50 && !File.Exists(Path.Combine(app, "started.marker")); i++) Thread.Sleep(100);
            return File.Exists(Path.Combine(app, "started.marker"));
        }

        [Fact]
        public void Update_moves_new_files_in_keeps_old_config_and_restarts_app()
        {
            RunUpdater();

            Assert.Equal("new a", Read("a.dll"));
            Assert.Equal("new b", Read("b.dll"));
            Assert.Equal("keep", Read("keep.txt"));
            Assert.Equal("new s", Read("sub", "s.dat"));
            Assert.Equal("new t", Read("sub", "t.dat"));
            Assert.Equal("new config", Read("melnevel.exe.config"));
            // the login merges <exe>.config.old, i.e. melnevel.exe.config.old
            Assert.Equal("old config", Read("melnevel.exe.config.old"));
            // Neither the updater, nor the update folder, nor an update.old backup may remain, and
            // there is no updatefailed file on success.
            Assert.False(File.Exists(Path.Combine(app, "4supdate.exe")));
            Assert.False(Directory.Exists(Path.Combine(app, "update")));
            Assert.False(Directory.Exists(Path.Combine(app, "update.old")));
            Assert.False(File.Exists(Path.Combine(app, "updatefailed")));
            Assert.True(Started());
        }

        [Fact]
        public void Failed_move_writes_updatefailed_restores_backups_and_does_not_restart()
        {
            // A root file of update/ whose name is a folder of the app: its move fails after
            // sub/s.dat was already replaced.
            Directory.CreateDirectory(Path.Combine(app, "blocker"));
            File.WriteAllText(Path.Combine(app, "update", "blocker"), "file");

            RunUpdater();

            // updatefailed is expected to hold the exception text; sub/s.dat back at its old
            // content shows that earlier moves were undone.
            Assert.Contains("Exception", Read("updatefailed"));
            Assert.Equal("old s", Read("sub", "s.dat"));
            // After a failure the app must not be launched.
            Assert.False(Started());
        }

        [Fact]
        public void Running_app_is_stopped_before_the_files_move()
        {
            // /bin/sleep copied as melnevel gives a running process of that name that would
            // otherwise last 120 seconds.
            string fake = Path.Combine(app, "melnevel");
            File.Copy("/bin/sleep", fake);
            Run("chmod", "+x melnevel");
            using (var running = Process.Start(new ProcessStartInfo(fake, "120") { UseShellExecute = false }))
            {
                RunUpdater();

                // Ending within 10 seconds, well under the sleep, shows the updater stopped it;
                // the new a.dll shows the move still happened.
                Assert.True(running.WaitForExit(10000));
                Assert.Equal("new a", Read("a.dll"));
            }
        }
    }
}
