/*
 * Tests Updater and SDK's online version lookup against a local web site started through StandIn
 * (site.py), which serves files from a temp folder. xUnit builds a new instance for each test, so
 * each test gets its own folder and site. Each test also gets WebRequest.DefaultWebProxy set to
 * the site's address, so the program's web requests reach it. Tests pick what is served by writing
 * or deleting files in the folder before each call. Event-based Updater calls are turned into
 * blocking waits with a TaskCompletionSource and a 10 second limit.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Threading.Tasks;
using System.Windows.Forms;
using FEZPanel;
using Xunit;

namespace FEZPanel.Tests
{
    /// <summary>
    /// Against the stand-in web site, reached as the HTTP proxy as the program reaches it.
    /// </summary>
    public class UpdaterTests : IDisposable
    {
        private string folder = Path.Combine(Path.GetTempPath(), "site-" + Guid.NewGuid());
        private StandIn site;

        public UpdaterTests()
        {
            Directory.CreateDirectory(folder);
            site = new StandIn("site.py 0 " + folder);
            // DefaultWebProxy is process-wide, which is one reason the assembly turns off parallel
            // test runs.
            WebRequest.DefaultWebProxy = new WebProxy(site.Address);
        }

        /// <summary>
        /// Stops the site before its folder is deleted.
        /// </summary>
        public void Dispose()
        {
            site.Dispose();
            Directory.Delete(folder, true);
        }

        /// <summary>
        /// Blocks for up to 10 seconds for the event's arguments and fails the test if none arrive.
        /// </summary>
        private static Updater.UpdateEventArgs Wait(TaskCompletionSource<Updater.UpdateEventArgs> done)
        {
            Assert.True(done.Task.Wait(10000), "no updater event");
            return done.Task.Result;
        }

        /// <summary>
        /// Subscribes before CheckAsync starts, so an early event is not missed. SetResult throws
        /// if the event is raised a second time.
        /// </summary>
        private Updater.UpdateEventArgs Check()
        {
            Updater updater = new Updater();
            TaskCompletionSource<Updater.UpdateEventArgs> done = new TaskCompletionSource<Updater.UpdateEventArgs>();
            updater.UpdateCheckEvent += (sender, e) => done.SetResult(e);
            updater.CheckAsync(true);
            return Wait(done);
        }

        [Fact]
        public void OnlineSDKVersionsAndTheirFallback()
        {
            File.WriteAllText(Path.Combine(folder, "release-sdk-version.txt"), "4.1.8");
            File.WriteAllText(Path.Combine(folder, "beta-sdk-version.txt"), "4.2.0");
            // The version is parsed from the plain text the site serves, for example "4.1.8" gives
            // 4.1.8.
            Assert.Equal(new Version(4, 1, 8), SDK.GetOnlineSDKVersion(SDK.ReleaseSDKVersion));
            Assert.Equal(new Version(4, 2, 0), SDK.GetOnlineSDKVersion(SDK.BetaSDKVersion));

            File.WriteAllText(Path.Combine(folder, "beta-sdk-version.txt"), "<html>Service unavailable</html>");
            // When the text does not parse, the lookup is expected to return 1.0.11.
            Assert.Equal(new Version(1, 0, 11), SDK.GetOnlineSDKVersion(SDK.BetaSDKVersion));

            File.Delete(Path.Combine(folder, "beta-sdk-version.txt"));
            // A missing file gives the same 1.0.11 result.
            Assert.Equal(new Version(1, 0, 11), SDK.GetOnlineSDKVersion(SDK.BetaSDKVersion));
        }

        [Fact]
        public void CheckComparesTheServedBuildWithTheRunningOne()
        {
            // No FEZPanel.exe is served yet, so the check reports a 404.
            Assert.Contains("404", Check().Message);

            // Serving a byte copy of the running executable counts as the same build.
            File.Copy(Application.ExecutablePath, Path.Combine(folder, "FEZPanel.exe"));
            Updater.UpdateEventArgs same = Check();
            Assert.False(same.NewUpdate);
            Assert.Equal("No new updates", same.Message);
            Assert.True(same.ShowMessage);

            // Appending bytes changes the served file, which the check is expected to report as a
            // new update.
            File.AppendAllText(Path.Combine(folder, "FEZPanel.exe"), "newer");
            Updater.UpdateEventArgs newer = Check();
            Assert.True(newer.NewUpdate);
            Assert.Equal("A new update is available", newer.Message);
        }

        [Fact]
        public void DownloadHandsOverTheServedBuild()
        {
            // Seed 1 makes the 200000 random bytes the same on every run. The size is large enough
            // for the test to expect progress events.
            byte[] served = new byte[200000];
            new Random(1).NextBytes(served);
            File.WriteAllBytes(Path.Combine(folder, "FEZPanel.exe"), served);

            Updater updater = new Updater();
            List<int> progress = new List<int>();
            TaskCompletionSource<Updater.UpdateEventArgs> done = new TaskCompletionSource<Updater.UpdateEventArgs>();
            updater.UpdateDownloadProgressEvent += (sender, e) => progress.Add(e.ProgressPercentage);
            updater.UpdateDownloadEvent += (sender, e) => done.SetResult(e);
            updater.DownloadAsync(true);
            Updater.UpdateEventArgs downloaded = Wait(done);
            Assert.True(downloaded.NewUpdate);
            // The downloaded assembly must match the served bytes exactly.
            Assert.Equal(served, downloaded.NewAssembly);
            Assert.NotEmpty(progress);
        }

        [Fact]
        public void ChangelogIsTheServedText()
        {
            File.WriteAllText(Path.Combine(folder, "changelog.txt"), "1.1: faster uploads");
            Updater updater = new Updater();
            // The same Updater serves the synchronous call and then the event-based one.
            Assert.Equal("1.1: faster uploads", updater.GetChangelog());

            TaskCompletionSource<Updater.UpdateEventArgs> done = new TaskCompletionSource<Updater.UpdateEventArgs>();
            updater.ChangelogEvent += (sender, e) => done.SetResult(e);
            updater.GetChangelogAsync();
            Assert.Equal("1.1: faster uploads", Wait(done).Message);
        }

        [Fact]
        public void FinishEndsTheOldProcessAndDeletesItsFile()
        {
            // The current directory is process-wide, so it is saved here and restored in the
            // finally block.
            string directory = Environment.CurrentDirectory;
            // A sleeping process plays the old program that Finish has to end.
            Process old = Process.Start("sleep", "60");
            try
            {
                Environment.CurrentDirectory = folder;
                File.WriteAllText(Path.Combine(folder, "old_FEZPanel.exe"), "old");
                Updater.Finish(old.Id);
                // Finish is expected to end the process within 5 seconds and delete
                // old_FEZPanel.exe from the current directory.
                Assert.True(old.WaitForExit(5000));
                Assert.False(File.Exists(Path.Combine(folder, "old_FEZPanel.exe")));
            }
            finally
            {
                Environment.CurrentDirectory = directory;
            }
        }
    }
}
