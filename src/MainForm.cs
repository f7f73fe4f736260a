/*
 * Builds the main window as stacked rows of labelled controls, with each button wired either to a
 * short delegate that calls Device, SDK or Updater and logs the outcome, or to a named handler
 * below. Device and Updater report back through events, some raised on worker threads, so handlers
 * send their window work through UI, which runs it on the window's thread. Firmware upload,
 * application upload and update downloads all drive the one progress bar. Once the window is shown
 * it displays the local SDK version, fetches the online release and beta versions on a background
 * thread and starts an update check.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.IO.Ports;
using System.Threading;
using System.Windows.Forms;

namespace FEZPanel
{
    /// <summary>
    /// The main window: one row of buttons for each part (board, firmware, application, SDK and
    /// updates), one progress bar and one log.
    /// </summary>
    public class MainForm : Form
    {
        /// <summary>
        /// One Device, built once with fresh Settings, is shared by every row; the events hooked in
        /// the constructor stay attached for the form's lifetime, and FormClosed disposes it.
        /// </summary>
        private Device device = new Device(new Settings());
        private Updater updater = new Updater();
        /// <summary>
        /// Holds one FlowLayoutPanel per Row call, stacked top to bottom without wrapping.
        /// </summary>
        private FlowLayoutPanel rows = new FlowLayoutPanel();
        private ComboBox portList = new ComboBox();
        private Label status = new Label();
        private Label sdkVersions = new Label();
        private ProgressBar progress = new ProgressBar();
        private TextBox log = new TextBox();

        public MainForm()
        {
            Text = "FEZPanel";
            Size = new Size(720, 520);
            rows.Dock = DockStyle.Top;
            rows.FlowDirection = FlowDirection.TopDown;
            rows.AutoSize = true;
            rows.WrapContents = false;
            progress.Dock = DockStyle.Bottom;
            log.Dock = DockStyle.Fill;
            log.Multiline = true;
            log.ReadOnly = true;
            log.ScrollBars = ScrollBars.Vertical;
            portList.DropDownStyle = ComboBoxStyle.DropDownList;
            // Filled once here; the first port is preselected so Connect has a name to use, and
            // with no ports the list stays empty and portList.Text is empty.
            portList.Items.AddRange(SerialPort.GetPortNames());
            if (portList.Items.Count > 0)
                portList.SelectedIndex = 0;
            status.AutoSize = true;
            sdkVersions.AutoSize = true;

            // Rows are added in this order, so they appear top to bottom as Board, Firmware,
            // Application, SDK, Updates; the Disconnect delegate logs IsConnected afterwards to
            // show the resulting state.
            Row("Board", portList, NewButton("Connect", Connect_Click), NewButton("Disconnect", delegate { device.Disconnect(); Log("Connected: " + device.IsConnected); }), status);
            // Erase and Run return their outcome directly, so these delegates log it at once,
            // while Upgrade reports later through UpgradeCompleteEvent.
            Row("Firmware", NewButton("Erase", delegate { Log("Firmware erase: " + device.Firmware.Erase()); }),
                NewButton("Upgrade", FirmwareUpgrade_Click), NewButton("Run", delegate { Log("Firmware run: " + device.Firmware.Run() + ", connected: " + device.IsConnected); }));
            // Read only starts ReadAsync; the data arrives later in Application_Received.
            Row("Application", NewButton("Erase", delegate { Log("Application erase: " + device.Application.Erase()); }),
                NewButton("Protect", delegate { Log("Application protect: " + device.Application.Protect()); }),
                NewButton("Upload", ApplicationUpload_Click), NewButton("Read", delegate { device.Application.ReadAsync(); }));
            Row("SDK", sdkVersions, NewButton("Build hash list", delegate { Log(SDK.BuildSDKHashList()); }));
            // This button passes true to CheckAsync while the automatic check in MainForm_Shown
            // passes false; the outcome comes back through UpdateCheckEvent.
            Row("Updates", NewButton("Check for updates", delegate { updater.CheckAsync(true); }),
                NewButton("Changelog", delegate { updater.GetChangelogAsync(); }));
            // The Fill-docked log is added before the Bottom and Top docked controls: WinForms
            // docks the last-added controls first, so the progress bar and rows take their edges
            // and the log gets the space left between them.
            Controls.Add(log);
            Controls.Add(progress);
            Controls.Add(rows);

            // These handlers go through Log or UI because some of these events, such as the XModem
            // completions, are raised on worker threads.
            device.MessageEvent += delegate(object sender, MessageEventArgs e) { Log(e.Message); };
            device.DeviceConnectedEvent += delegate(object sender, DeviceEventArgs e)
            {
                // The chipset comes from the event, while the bootloader version is read from the
                // device at that moment.
                UI(delegate { status.Text = "Chipset: " + e.Chipset + ", bootloader " + device.BootLoaderVersion; });
            };
            device.DeviceDisconnectedEvent += delegate { UI(delegate { status.Text = ""; }); };
            device.Firmware.MessageUpdateEvent += delegate(object sender, MessageEventArgs e) { Log(e.Message); };
            // Firmware, application and update download progress all report into the same bar, so
            // the latest report sets its value.
            device.Firmware.UpgradeProgressChangedEvent += Progress;
            device.Firmware.UpgradeCompleteEvent += delegate(object sender, TransmitCompleteEventArgs e) { Log("Firmware upgrade: " + e.Result); };
            device.Application.UpgradeProgressChangedEvent += Progress;
            device.Application.UpgradeCompleteEvent += delegate(object sender, TransmitCompleteEventArgs e) { Log("Application upload: " + e.Result); };
            device.Application.ApplicationReceivedEvent += Application_Received;
            updater.UpdateDownloadProgressEvent += Progress;
            updater.UpdateCheckEvent += Update_Checked;
            updater.UpdateDownloadEvent += Update_Downloaded;
            updater.ChangelogEvent += delegate(object sender, Updater.UpdateEventArgs e) { UI(delegate { UpdaterMessage(e); }); };
            Shown += MainForm_Shown;
            FormClosed += delegate { device.Dispose(); };
        }

        private void Row(string title, params Control[] controls)
        {
            FlowLayoutPanel row = new FlowLayoutPanel();
            row.AutoSize = true;
            Label label = new Label();
            label.Text = title;
            // The fixed 80-pixel label width lines up the first control of every row.
            label.Width = 80;
            label.TextAlign = ContentAlignment.MiddleLeft;
            row.Controls.Add(label);
            row.Controls.AddRange(controls);
            rows.Controls.Add(row);
        }

        private Button NewButton(string text, EventHandler click)
        {
            Button button = new Button();
            button.Text = text;
            button.AutoSize = true;
            button.Click += click;
            return button;
        }

        /// <summary>
        /// Runs on the window's thread; events raised on worker threads come here.
        /// </summary>
        private void UI(MethodInvoker action)
        {
            // Invoke blocks the calling worker until the action has run on the window's thread, so
            // the save dialog in Application_Received holds up its worker until the dialog closes.
            if (InvokeRequired)
                Invoke(action);
            else
                action();
        }

        private void Log(string message)
        {
            UI(delegate { log.AppendText(message + Environment.NewLine); });
        }

        private void Progress(object sender, ProgressChangedEventArgs e)
        {
            // ProgressBar.Value throws outside its 0 to 100 range, so the percentage is clamped
            // first; for example 120 becomes 100 and -5 becomes 0.
            UI(delegate { progress.Value = Math.Max(0, Math.Min(100, e.ProgressPercentage)); });
        }

        private void MainForm_Shown(object sender, EventArgs e)
        {
            Version local;
            // The local version is shown at once; when TryGetLocalSDKVersion fails the text reads
            // none.
            string text = "Local: " + (SDK.TryGetLocalSDKVersion(out local) ? local.ToString() : "none");
            sdkVersions.Text = text;
            // The online lookups run on a separate thread so the window is not held while they
            // run; the closure appends to text and then hands the full line back through UI.
            new Thread(delegate()
            {
                text += ", online release: " + SDK.GetOnlineSDKVersion(SDK.ReleaseSDKVersion) + ", beta: " + SDK.GetOnlineSDKVersion(SDK.BetaSDKVersion);
                UI(delegate { sdkVersions.Text = text; });
            }).Start();
            // The automatic update check starts right after the window is first shown.
            updater.CheckAsync(false);
        }

        private void Connect_Click(object sender, EventArgs e)
        {
            device.Settings.PortName = portList.Text;
            // Connect is skipped when the port is already open, so a second click on a connected
            // board does nothing; a failed Connect is logged with the chosen port name.
            if ((device.Port == null || !device.Port.IsOpen) && !device.Connect())
                Log("Not connected to " + portList.Text);
        }

        private void FirmwareUpgrade_Click(object sender, EventArgs e)
        {
            string sdk = SDK.GetSDKFolder();
            // With no SDK folder found the click does nothing.
            if (string.IsNullOrEmpty(sdk))
                return;
            // Every chipset other than EMX gets the USBizi image as one file through UpgradeAsync;
            // EMX takes the TinyBooter image followed by three HEX files, each paired with its
            // signature file.
            if (device.Chipset != Chipset.EMX)
                device.Firmware.UpgradeAsync(File.ReadAllBytes(sdk + @"\USBizi\Firmware\USBizi_CLR.GHI"));
            else
            {
                string firmware = sdk + @"\EMX\Firmware\";
                device.Firmware.EMXUpgrade(firmware + @"TinyBooter\TinyBooter.GHI", new SDKFile[] {
                    new SDKFile(firmware + "CLR.HEX", firmware + "CLR.sig"),
                    new SDKFile(firmware + "CLR2.HEX", firmware + "CLR2.sig"),
                    new SDKFile(firmware + "Config.HEX", firmware + "Config.sig") });
            }
        }

        private void ApplicationUpload_Click(object sender, EventArgs e)
        {
            OpenFileDialog dialog = new OpenFileDialog();
            // The file is read whole into memory before the asynchronous upload starts; cancelling
            // the dialog uploads nothing.
            if (dialog.ShowDialog(this) == DialogResult.OK)
                device.Application.UpgradeAsync(File.ReadAllBytes(dialog.FileName));
            dialog.Dispose();
        }

        private void Application_Received(object sender, ReceiveCompleteEventArgs e)
        {
            // Raised on the read's worker thread; Log marshals itself, and the save dialog is
            // shown through UI so it opens on the window's thread.
            Log("Application read: " + e.Result);
            // Only a successful read offers to save; other results are only logged.
            if (e.Result == XModemResult.Success)
                UI(delegate
                {
                    SaveFileDialog dialog = new SaveFileDialog();
                    if (dialog.ShowDialog(this) == DialogResult.OK)
                        File.WriteAllBytes(dialog.FileName, e.Data);
                    dialog.Dispose();
                });
        }

        private void UpdaterMessage(Updater.UpdateEventArgs e)
        {
            Log(e.Message);
            // Every updater message is logged; ShowMessage decides whether it also pops up a
            // message box.
            if (e.ShowMessage)
                MessageBox.Show(this, e.Message, "FEZPanel");
        }

        private void Update_Checked(object sender, Updater.UpdateEventArgs e)
        {
            UI(delegate
            {
                // With no new update the message is handled like any other; with one, the user is
                // asked before DownloadAsync starts.
                if (!e.NewUpdate)
                {
                    UpdaterMessage(e);
                    return;
                }
                Log(e.Message);
                if (MessageBox.Show(this, e.Message + ". Download it?", "FEZPanel", MessageBoxButtons.YesNo) == DialogResult.Yes)
                    updater.DownloadAsync(true);
            });
        }

        private void Update_Downloaded(object sender, Updater.UpdateEventArgs e)
        {
            UI(delegate
            {
                UpdaterMessage(e);
                // Only a download that reports NewUpdate hands its assembly to updater.Update; the
                // message is shown either way.
                if (e.NewUpdate)
                    updater.Update(e.NewAssembly);
            });
        }
    }
}
