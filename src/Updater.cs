using System;
using System.Net;
using System.Windows.Forms;
using System.ComponentModel;
using System.IO;
using System.Security.Cryptography;
using System.Diagnostics;
using System.Threading;

namespace FEZPanel
{
    /// <summary>
    /// FEZPanel auto-updater. Allows for.. Checking, downloading, and applying the updates to the FEZPanel.
    /// </summary>
    public class Updater
    {
        /// <summary>
        /// Update check event
        /// </summary>
        public event UpdateCheckEventHandler UpdateCheckEvent;

        /// <summary>
        /// Update downloaded event
        /// </summary>
        public event UpdateDownloadedEventHandler UpdateDownloadEvent;

        /// <summary>
        /// Changelog check event
        /// </summary>
        public event ChangelogEventHandler ChangelogEvent;

        /// <summary>
        /// Update download progress event
        /// </summary>
        public event ProgressChangedEventHandler UpdateDownloadProgressEvent;

        /// <summary>
        /// FEZPanel updater URL
        /// </summary>
        public static string UpdateURL = "http://updates.example/downloads/tinyclr/fez-panel/";

        /// <summary>
        /// Event arguments for update events (Check, Download, etc..)
        /// </summary>
        public class UpdateEventArgs : EventArgs
        {
            /// <summary>
            /// FEZPanel MD5 has changed
            /// </summary>
            public bool NewUpdate { get; private set; }

            /// <summary>
            /// Updated file
            /// </summary>
            public byte[] NewAssembly { get; private set; }

            /// <summary>
            /// Should the GUI show a message?
            /// </summary>
            public bool ShowMessage { get; private set; }

            /// <summary>
            /// Error / Changelog / Result message
            /// </summary>
            public string Message { get; private set; }

            /// <summary>
            /// Create a new UpdateEventArgs object
            /// </summary>
            /// <param name="result">Has the check event result?</param>
            /// <param name="file">Updated FEZPanel.exe</param>
            /// <param name="showMessage">Should GUI show a message?</param>
            /// <param name="message">Error / Changelog / Result message</param>
            public UpdateEventArgs(bool result, byte[] file, bool showMessage, string message)
            {
                NewUpdate = result;
                NewAssembly = file;
                ShowMessage = showMessage;
                Message = message;
            }
        }

        /// <summary>
        /// Update check event handler
        /// </summary>
        /// <param name="sender">Object invoker</param>
        /// <param name="e">UpdateEventArgs</param>
        public delegate void UpdateCheckEventHandler(object sender, UpdateEventArgs e);

        /// <summary>
        /// Update downloaded event handler
        /// </summary>
        /// <param name="sender">Object invoker</param>
        /// <param name="e">UpdateEventArgs</param>
        public delegate void UpdateDownloadedEventHandler(object sender, UpdateEventArgs e);

        /// <summary>
        /// Changelog event handler
        /// </summary>
        /// <param name="sender">Object invoker</param>
        /// <param name="e">UpdateEventArgs</param>
        public delegate void ChangelogEventHandler(object sender, UpdateEventArgs e);

        /// <summary>
        /// Async check for FEZPanel updates
        /// </summary>
        /// <param name="showMessage">Should the GUI show the 'No new updates' message?</param>
        public void CheckAsync(bool showMessage)
        {
            // The download starts on a thread with no synchronization context, so UpdateCheckEvent
            // is raised off the UI thread. GUI handlers must marshal with Invoke.
            Thread t = new Thread(new ThreadStart(delegate
            {
                WebClient check = new WebClient();
                check.DownloadStringCompleted += new DownloadStringCompletedEventHandler(check_DownloadStringCompleted);
                // showMessage travels as the user state and comes back as e.UserState, which the
                // handler casts to bool.
                check.DownloadStringAsync(new Uri(UpdateURL + "md5.txt", UriKind.Absolute), showMessage);
            }));

            t.Start();
        }

        private void check_DownloadStringCompleted(object sender, DownloadStringCompletedEventArgs e)
        {
            ((WebClient)sender).Dispose();
            // On failure NewUpdate is false and Message carries the error text rather than a
            // result.
            if (e.Error != null)
            {
                if (UpdateCheckEvent != null)
                    UpdateCheckEvent(this, new UpdateEventArgs(false, null, (bool)e.UserState, e.Error.Message));
                return;
            }

            // GetSelfMD5 yields uppercase hyphenated hex. Any difference from md5.txt, including
            // case or a trailing newline, is reported as a new update.
            if (GetSelfMD5() != e.Result)
            {
                if (UpdateCheckEvent != null)
                    UpdateCheckEvent(this, new UpdateEventArgs(true, null, (bool)e.UserState, "A new update is available"));
            }
            else
                if (UpdateCheckEvent != null)
                    UpdateCheckEvent(this, new UpdateEventArgs(false, null, (bool)e.UserState, "No new updates"));
        }

        /// <summary>
        /// Download the new FEZPanel if exists
        /// </summary>
        /// <param name="showMessage">Should the GUI show the No new updates message?</param>
        public void DownloadAsync(bool showMessage)
        {
            // When called from the UI thread, WebClient raises progress and completion events back
            // on that thread.
            WebClient download = new WebClient();
            download.DownloadProgressChanged += new DownloadProgressChangedEventHandler(dl_DownloadProgressChanged);
            download.DownloadFileCompleted += new AsyncCompletedEventHandler(dl_DownloadFileCompleted);
            // The file lands in the per-user app data folder. The completion handler reads it back
            // from the same path.
            download.DownloadFileAsync(new Uri(UpdateURL + "FEZPanel.exe", UriKind.Absolute), Application.UserAppDataPath + "\\FEZPanel.exe", showMessage);
        }

        private void dl_DownloadFileCompleted(object sender, AsyncCompletedEventArgs e)
        {
            ((WebClient)sender).Dispose();
            if (e.Error != null)
            {
                if (UpdateDownloadEvent != null)
                    UpdateDownloadEvent(this, new UpdateEventArgs(false, null, (bool)e.UserState, e.Error.Message));
                return;
            }

            if (UpdateDownloadEvent != null)
                UpdateDownloadEvent(this, new UpdateEventArgs(true, File.ReadAllBytes(Application.UserAppDataPath + "\\FEZPanel.exe"), (bool)e.UserState, "Update downloaded"));
        }

        private void dl_DownloadProgressChanged(object sender, DownloadProgressChangedEventArgs e)
        {
            if (UpdateDownloadProgressEvent != null)
                UpdateDownloadProgressEvent(this, e);
        }

        /// <summary>
        /// Apply the update
        /// In the running FEZPanel.exe's folder, this moves it aside as old_FEZPanel.exe (removing an earlier one first), writes the new FEZPanel.exe, starts it there with the current process id and exits
        /// </summary>
        /// <param name="file">The new updated FEZPanel.exe</param>
        public void Update(byte[] file)
        {
            string oldfile = Application.ExecutablePath;
            // The new file is always named FEZPanel.exe, even if the running executable has
            // another name. The move below frees that name when they match.
            string newfile = Path.Combine(Path.GetDirectoryName(oldfile), "FEZPanel.exe");
            string workingdir = Path.GetDirectoryName(oldfile) + "\\";
            // File.Move throws if the destination exists, so an old_FEZPanel.exe left by an
            // earlier update has to go first.
            if (File.Exists(workingdir + "old_FEZPanel.exe"))
            {
                // File.Delete throws on a read-only file, so its attributes are reset before
                // deleting.
                File.SetAttributes(workingdir + "old_FEZPanel.exe", FileAttributes.Normal);
                File.Delete(workingdir + "old_FEZPanel.exe");
            }

            // Windows lets a running executable be renamed but not overwritten or deleted, so the
            // current file is moved aside before the new bytes are written under its name.
            File.Move(oldfile, workingdir + "old_FEZPanel.exe");
            File.WriteAllBytes(newfile, file);

            // The new process gets "update" followed by this process id, e.g. "update 4120".
            // Finish takes that id.
            ProcessStartInfo info = new ProcessStartInfo(newfile, ("update " + Process.GetCurrentProcess().Id));
            // Finish looks for old_FEZPanel.exe in Environment.CurrentDirectory, so the new
            // process must start in this folder.
            info.WorkingDirectory = Path.GetDirectoryName(oldfile);
            info.UseShellExecute = false;
            Process.Start(info);
            Application.Exit();
        }

        /// <summary>
        /// Finish the update
        /// </summary>
        /// <param name="processId">Parent process id (that started the FEZPanel.exe version that might have needed updates) will be terminated</param>
        public static void Finish(int processId)
        {
            // The old process's file can be deleted only once the process has exited.
            try { Process old = Process.GetProcessById(processId); old.Kill(); old.WaitForExit(); }
            catch { }
            // This runs whether or not the kill succeeded, since the catch also swallows the error
            // for a process that has already exited.
            if (File.Exists(Environment.CurrentDirectory + "\\old_FEZPanel.exe"))
            {
                File.SetAttributes(Environment.CurrentDirectory + "\\old_FEZPanel.exe", FileAttributes.Normal);
                File.Delete(Environment.CurrentDirectory + "\\old_FEZPanel.exe");
            }
        }

        /// <summary>
        /// Get the FEZPanel Changelog
        /// </summary>
        /// <returns>FEZPanel Changelog</returns>
        public string GetChangelog()
        {
            WebClient changelog = new WebClient();
            // This blocks the calling thread, and network errors propagate to the caller as
            // exceptions.
            string result = changelog.DownloadString(UpdateURL + "changelog.txt");
            changelog.Dispose();
            return result;
        }

        /// <summary>
        /// Async check for FEZPanel Changelog
        /// </summary>
        public void GetChangelogAsync()
        {
            WebClient changelog = new WebClient();
            changelog.DownloadStringCompleted += new DownloadStringCompletedEventHandler(changelog_DownloadStringCompleted);
            changelog.DownloadStringAsync(new Uri(UpdateURL + "changelog.txt", UriKind.Absolute));
        }

        private void changelog_DownloadStringCompleted(object sender, DownloadStringCompletedEventArgs e)
        {
            ((WebClient)sender).Dispose();
            if (e.Error != null)
            {
                if (ChangelogEvent != null)
                    ChangelogEvent(this, new UpdateEventArgs(false, null, true, e.Error.Message));
                return;
            }

            if (ChangelogEvent != null)
                ChangelogEvent(this, new UpdateEventArgs(true, null, true, e.Result));
        }

        /// <summary>
        /// Get the MD5 hash of FEZPanel.exe
        /// </summary>
        /// <returns>FEZPanel MD5 hash</returns>
        public static string GetSelfMD5()
        {
            var md5 = new MD5CryptoServiceProvider();
            // BitConverter.ToString writes each byte as two uppercase hex digits joined by
            // hyphens, e.g. 0x0A,0xFF gives "0A-FF". A 16-byte MD5 gives 47 characters.
            return BitConverter.ToString(md5.ComputeHash(File.ReadAllBytes(Application.ExecutablePath)));
        }
    }
}
