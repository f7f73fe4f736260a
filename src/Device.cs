/*
 * Drives a board's serial bootloader from the PC. Device opens a SerialPort from a Settings object
 * and checks the device by sending a query and looking for "BL" in the reply. Its FirmwareClass
 * and ApplicationClass helpers share the parent's port, send single-letter commands and transfer
 * images with XModem. Before each open, the nested SerialPortFixer opens the port through the
 * Win32 API and clears the abort-on-error bit in its DCB. Every command first calls IsConnected,
 * which does a round trip on the port and raises DeviceDisconnectedEvent whenever the check fails,
 * so Connect must succeed first. The EMX upgrade leaves the serial bootloader partway and finishes
 * over USB through the MFDeploy engine.
 */
using System;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Threading;
using System.ComponentModel;
using System.Text;
using Microsoft.NetMicroFramework.Tools.MFDeployTool.Engine;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Runtime.ConstrainedExecution;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using Microsoft.Win32.SafeHandles;

namespace FEZPanel
{
    /// <summary>
    /// Owns the single SerialPort that both helper objects write through. The helpers reach it
    /// through their Parent field, so replacing _Port in Connect switches them too. No lock guards
    /// _Port: commands, IsConnected and the EMX worker thread all use it directly.
    /// </summary>
    public class Device : IDisposable
    {
        /// <summary>
        /// Null until the first Connect and replaced on each later one. Disconnect disposes it but
        /// keeps the reference, so later checks fail through exceptions rather than the null test.
        /// </summary>
        private SerialPort _Port;
        private Settings _Settings;
        /// <summary>
        /// Empty until a connection is confirmed, and reset to empty by Disconnect.
        /// </summary>
        private string _BootLoaderVersion;
        /// <summary>
        /// Set only in Connect, once a chipset other than None is found. Disconnect does not reset
        /// it, so IsUSBizi keeps the last detected value.
        /// </summary>
        private Chipset _Chipset;
        private FirmwareClass _Firmware;
        private ApplicationClass _Application;
        /// <summary>
        /// Backing delegate for DeviceConnectedEvent, raised only at the end of a successful
        /// Connect.
        /// </summary>
        private DeviceConnectedEventHandler DeviceConnectedEvent_Event;
        public event DeviceConnectedEventHandler DeviceConnectedEvent
        {
            // Lock-free subscribe: read the delegate, build a combined one, and store it only if
            // the field still holds what was read. If another thread changed it meanwhile,
            // CompareExchange returns that newer value and the loop retries with it. Example: the
            // field holds A and this thread builds A+B, but another thread stores A+C first; the
            // exchange fails, returns A+C, and the next pass stores A+C+B.
            add
            {
                DeviceConnectedEventHandler current, previous;
                current = DeviceConnectedEvent_Event;
                do
                {
                    previous = current;
                    current = Interlocked.CompareExchange<DeviceConnectedEventHandler>(ref DeviceConnectedEvent_Event, (DeviceConnectedEventHandler)System.Delegate.Combine(previous, value), previous);
                } while ((current != previous));
            }
            // Same retry loop as add, using Delegate.Remove. Removing a handler that was never
            // added leaves the field unchanged, so the loop ends on its first pass.
            remove
            {
                DeviceConnectedEventHandler current, previous;
                current = DeviceConnectedEvent_Event;
                do
                {
                    previous = current;
                    current = Interlocked.CompareExchange<DeviceConnectedEventHandler>(ref DeviceConnectedEvent_Event, (DeviceConnectedEventHandler)System.Delegate.Remove(previous, value), previous);
                } while ((current != previous));

            }
        }
        /// <summary>
        /// Backing delegate for DeviceDisconnectedEvent. It is raised by every failed IsConnected
        /// check and whenever the port is disposed while its Disposed handler is attached, so
        /// subscribers may see it several times for one loss of connection.
        /// </summary>
        private EventHandler DeviceDisconnectedEvent_Event;
        public event EventHandler DeviceDisconnectedEvent
        {
            // Same compare-and-retry subscription as DeviceConnectedEvent.
            add
            {
                EventHandler current, previous;
                current = DeviceDisconnectedEvent_Event;
                do
                {
                    previous = current;
                    current = Interlocked.CompareExchange<EventHandler>(ref DeviceDisconnectedEvent_Event, (EventHandler)System.Delegate.Combine(previous, value), previous);
                } while ((current != previous));
            }
            remove
            {
                EventHandler current, previous;
                current = DeviceDisconnectedEvent_Event;
                do
                {
                    previous = current;
                    current = Interlocked.CompareExchange<EventHandler>(ref DeviceDisconnectedEvent_Event, (EventHandler)System.Delegate.Remove(previous, value), previous);
                } while ((current != previous));

            }
        }
        /// <summary>
        /// Backing delegate for MessageEvent, which carries status and error text from Connect and
        /// from serial error notifications.
        /// </summary>
        private MessageEventHandler MessageEvent_Event;
        public event MessageEventHandler MessageEvent
        {
            add
            {
                MessageEventHandler current, previous;
                current = MessageEvent_Event;
                do
                {
                    previous = current;
                    current = Interlocked.CompareExchange<MessageEventHandler>(ref MessageEvent_Event, (MessageEventHandler)System.Delegate.Combine(previous, value), previous);
                } while ((current != previous));
            }
            remove
            {
                MessageEventHandler current, previous;
                current = MessageEvent_Event;
                do
                {
                    previous = current;
                    current = Interlocked.CompareExchange<MessageEventHandler>(ref MessageEvent_Event, (MessageEventHandler)System.Delegate.Remove(previous, value), previous);
                } while ((current != previous));

            }
        }
        /// <summary>
        /// Messages raised here always carry a result of true; FirmwareClass has its own Message
        /// that can pass false.
        /// </summary>
        protected void Message(string message)
        {
            if ((MessageEvent_Event != null))
            {
                MessageEvent_Event(this, new MessageEventArgs(message, true));
            }
        }
        /// <summary>
        /// Exposes the live port. Writes made through it skip the IsConnected check that the helper
        /// commands perform.
        /// </summary>
        public SerialPort Port
        {
            get { return _Port; }
        }
        public Settings Settings
        {
            get { return _Settings; }

            // Assigning new settings subscribes to their changes and runs the change handler at
            // once. An open port is therefore reconnected with the new values straight away, while
            // a closed port stays closed.
            set
            {
                _Settings = value;
                _Settings.PropertyChanged += new EventHandler(this._Settings_PropertyChanged);
                this._Settings_PropertyChanged(this, EventArgs.Empty);
            }
        }
        /// <summary>
        /// Opens the named port with raw Win32 calls just long enough to clear the abort-on-error
        /// bit of its device control block. Execute then disposes it at once.
        /// </summary>
        private class SerialPortFixer : IDisposable
        {
            // Methods
            private SerialPortFixer(string portName)
            {
                // Only names starting with COM, in any letter case, are accepted. Null or other
                // names throw ArgumentException before any native call.
                if (((portName == null) || (portName.StartsWith("COM", StringComparison.OrdinalIgnoreCase) != true)))
                {
                    throw new System.ArgumentException("Invalid Serial Port", "portName");
                }
                SafeFileHandle handle;
                // The \\.\ prefix opens the port through the Win32 device namespace. CreateFile
                // does not throw on failure; it returns an invalid handle, which is turned into an
                // IOException carrying the Win32 error text.
                handle = CreateFile((("\\\\.\\" + portName)), -1073741824, 0, System.IntPtr.Zero, 3, 1073741824, System.IntPtr.Zero);
                if (handle.IsInvalid)
                {
                    SerialPortFixer.WinIoError();
                }
                try
                {
                    // Only handles whose file type is 2 or 0 are kept; any other type is rejected
                    // with the same ArgumentException as a bad name.
                    int fileType = GetFileType(handle);
                    if ((fileType != 2)
                                && (fileType != 0))
                    {
                        throw new System.ArgumentException("Invalid Serial Port", "portName");
                    }
                    // The handle is stored before InitializeDcb because the comm-state helpers
                    // read it from m_Handle.
                    this.m_Handle = handle;
                    this.InitializeDcb();
                }
                catch
                {

                    // Any failure, including the ArgumentException from the type check or an
                    // IOException from InitializeDcb, closes the handle and rethrows. No native
                    // handle outlives a failed construction.
                    handle.Close();
                    this.m_Handle = null;
                    throw;

                }

            }
            [System.Runtime.InteropServices.DllImportAttribute("kernel32.dll", CharSet = System.Runtime.InteropServices.CharSet.Auto, EntryPoint = "FormatMessage", SetLastError = true)]
            private static extern int FormatMessage(int dwFlags, HandleRef lpSource, int dwMessageId, int dwLanguageId, System.Text.StringBuilder lpBuffer, int nSize, System.IntPtr arguments);

            [System.Runtime.InteropServices.DllImportAttribute("kernel32.dll", CharSet = System.Runtime.InteropServices.CharSet.Auto, EntryPoint = "GetCommState", SetLastError = true)]
            private static extern bool GetCommState(SafeFileHandle hFile, ref Dcb lpDcb);

            /// <summary>
            /// Tries GetCommState up to CommStateRetries (10) times, clearing pending comm errors
            /// before each try, and returns on the first success. A failing ClearCommError throws
            /// at once. A tenth failed GetCommState (attempt 9) throws an IOException built from
            /// the last Win32 error.
            /// </summary>
            private void GetCommStateNative(ref Dcb lpDcb)
            {
                int errors = 0;
                SerialPortFixer.Comstat comStat = default(SerialPortFixer.Comstat);
                int attempt = 0;
                while ((attempt < SerialPortFixer.CommStateRetries))
                {
                    if (ClearCommError(this.m_Handle, ref errors, ref comStat) != true)
                    {
                        SerialPortFixer.WinIoError();
                    }
                    if (GetCommState(this.m_Handle, ref lpDcb) != false)
                    {
                        return;
                    }
                    if ((attempt == SerialPortFixer.CommStateRetries - 1))
                    {
                        SerialPortFixer.WinIoError();
                    }
                    attempt++;
                }
            }

            /// <summary>
            /// Read-modify-write of the DCB: every field comes back from the driver and is written
            /// back unchanged except one flag bit.
            /// </summary>
            private void InitializeDcb()
            {
                SerialPortFixer.Dcb dcb = default(SerialPortFixer.Dcb);
                GetCommStateNative(ref dcb);
                // Clears bit 14 of Flags. 1u << 14 is 0x4000, and ANDing with its complement
                // zeroes only that bit, leaving the other flags as read.
                dcb.Flags &= ~(1u << SerialPortFixer.DcbFlagAbortOnError);

                SetCommStateNative(ref dcb);
            }

            /// <summary>
            /// Looks up the system text for a Win32 error in a 512-character buffer. FormatMessage
            /// returns 0 on failure, which yields "Unknown Error".
            /// </summary>
            private static string GetMessage(int errorCode)
            {
                StringBuilder buffer = new System.Text.StringBuilder(512);
                if (FormatMessage(0x3200, new HandleRef(null, System.IntPtr.Zero), errorCode, 0, buffer, buffer.Capacity, System.IntPtr.Zero) != 0)
                {
                    return buffer.ToString();
                }
                return "Unknown Error";
            }

            [System.Runtime.InteropServices.DllImportAttribute("kernel32.dll", CharSet = System.Runtime.InteropServices.CharSet.Auto, EntryPoint = "SetCommState", SetLastError = true)]
            private static extern bool SetCommState(SafeFileHandle hFile, ref Dcb lpDcb);

            /// <summary>
            /// Mirror of GetCommStateNative for writing: the same 10 tries, the same error clearing
            /// before each try and the same exception on the last failure.
            /// </summary>
            private void SetCommStateNative(ref Dcb lpDcb)
            {
                int errors = 0;
                SerialPortFixer.Comstat comStat = default(SerialPortFixer.Comstat);
                int attempt = 0;
                while ((attempt < SerialPortFixer.CommStateRetries))
                {
                    if (ClearCommError(this.m_Handle, ref errors, ref comStat) != true)
                    {
                        SerialPortFixer.WinIoError();
                    }
                    if (SetCommState(this.m_Handle, ref lpDcb) != false)
                    {
                        return;
                    }
                    if ((attempt == SerialPortFixer.CommStateRetries - 1))
                    {
                        SerialPortFixer.WinIoError();
                    }
                    attempt++;
                }
            }
            [System.Runtime.InteropServices.DllImportAttribute("kernel32.dll", CharSet = System.Runtime.InteropServices.CharSet.Auto, EntryPoint = "ClearCommError", SetLastError = true)]
            private static extern bool ClearCommError(SafeFileHandle hFile, ref int lpErrors, ref Comstat lpStat);

            /// <summary>
            /// Packs a Win32 error code into the HRESULT given to the IOException. Example: error 5
            /// gives 0x80070000 | 5 = 0x80070005.
            /// </summary>
            private static int MakeHrFromErrorCode(int errorCode)
            {
                return unchecked((int)0x80070000) | errorCode;
            }

            /// <summary>
            /// Must run directly after the failing native call. GetLastWin32Error returns the error
            /// saved by the most recent import marked SetLastError, and any such call in between
            /// would replace it. It always throws.
            /// </summary>
            private static void WinIoError()
            {
                int errorCode = System.Runtime.InteropServices.Marshal.GetLastWin32Error();
                throw new IOException(GetMessage(errorCode), MakeHrFromErrorCode(errorCode));
            }

            [System.Runtime.InteropServices.DllImportAttribute("kernel32.dll", CharSet = System.Runtime.InteropServices.CharSet.Auto, EntryPoint = "CreateFile", SetLastError = true)]
            private static extern Microsoft.Win32.SafeHandles.SafeFileHandle CreateFile(string lpFileName, int dwDesiredAccess, int dwShareMode, System.IntPtr securityAttrs, int dwCreationDisposition, int dwFlagsAndAttributes, System.IntPtr hTemplateFile);

            [System.Runtime.InteropServices.DllImportAttribute("kernel32.dll", EntryPoint = "GetFileType", SetLastError = true)]
            private static extern int GetFileType(SafeFileHandle hFile);

            /// <summary>
            /// Does all its work as a side effect of construction, then disposes at once. If the
            /// constructor throws, fixer is still null, the finally does nothing, and the exception
            /// reaches the caller; Connect ignores it.
            /// </summary>
            public static void Execute(string portName)
            {
                SerialPortFixer fixer = default(SerialPortFixer);
                try
                {
                    fixer = new SerialPortFixer(portName);
                }
                finally
                {
                    if (fixer != null)
                    {
                        fixer.Dispose();
                    }
                }
            }
            /// <summary>
            /// Closing the handle and setting it to null makes a second call do nothing.
            /// </summary>
            public void Dispose()
            {
                if ((this.m_Handle != null))
                {
                    this.m_Handle.Close();
                    this.m_Handle = null;
                }
            }
            /// <summary>
            /// Layout handed to ClearCommError; its contents are not read after the call.
            /// </summary>
            private struct Comstat
            {
                public readonly uint Flags;
                public readonly uint cbInQue;
                public readonly uint cbOutQue;
            }
            /// <summary>
            /// Passed by reference to GetCommState and SetCommState, so field order and sizes must
            /// stay as declared to match the native structure. Only Flags is changed in managed
            /// code; the readonly fields are filled by the native call and written back as read.
            /// </summary>
            private struct Dcb
            {
                public readonly uint DCBlength;
                public readonly uint BaudRate;
                public uint Flags;
                public readonly ushort wReserved;
                public readonly ushort XonLim;
                public readonly ushort XoffLim;
                public readonly byte ByteSize;
                public readonly byte Parity;
                public readonly byte StopBits;
                public readonly byte XonChar;
                public readonly byte XoffChar;
                public readonly byte ErrorChar;
                public readonly byte EofChar;
                public readonly byte EvtChar;
                public readonly ushort wReserved1;
            }
            /// <summary>
            /// Bit position of the abort-on-error flag inside Dcb.Flags.
            /// </summary>
            private const int DcbFlagAbortOnError = 14;
            private const int CommStateRetries = 10;
            /// <summary>
            /// Holds a value only while the constructor runs; it is null after Dispose or after a
            /// failed construction.
            /// </summary>
            private Microsoft.Win32.SafeHandles.SafeFileHandle m_Handle;
        }

        #region Firmware and application commands
        /// <summary>
        /// Firmware commands for the bootloader, sent over the parent's port. Each command first
        /// checks Parent.IsConnected, which itself writes to the port, so every command costs one
        /// query round trip before its own bytes are sent.
        /// </summary>
        public class FirmwareClass
        {
            /// <summary>
            /// Raised once per XModem packet and by the EMX deployment progress callback.
            /// </summary>
            private ProgressChangedEventHandler UpgradeProgressChangedEvent_Event;
            public event ProgressChangedEventHandler UpgradeProgressChangedEvent
            {
                // Same compare-and-retry subscription as the Device events.
                add
                {
                    ProgressChangedEventHandler current, previous;
                    current = UpgradeProgressChangedEvent_Event;
                    do
                    {
                        previous = current;
                        current = Interlocked.CompareExchange<ProgressChangedEventHandler>(ref UpgradeProgressChangedEvent_Event, (ProgressChangedEventHandler)System.Delegate.Combine(previous, value), previous);
                    } while ((current != previous));
                }
                remove
                {
                    ProgressChangedEventHandler current, previous;
                    current = UpgradeProgressChangedEvent_Event;
                    do
                    {
                        previous = current;
                        current = Interlocked.CompareExchange<ProgressChangedEventHandler>(ref UpgradeProgressChangedEvent_Event, (ProgressChangedEventHandler)System.Delegate.Remove(previous, value), previous);
                    } while ((current != previous));

                }
            }
            /// <summary>
            /// Raised when an asynchronous firmware upgrade ends, or at once with Failed when the
            /// device is not connected.
            /// </summary>
            private TransmitCompleteEventHandler UpgradeCompleteEvent_Event;
            public event TransmitCompleteEventHandler UpgradeCompleteEvent
            {
                add
                {
                    TransmitCompleteEventHandler current, previous;
                    current = UpgradeCompleteEvent_Event;
                    do
                    {
                        previous = current;
                        current = Interlocked.CompareExchange<TransmitCompleteEventHandler>(ref UpgradeCompleteEvent_Event, (TransmitCompleteEventHandler)System.Delegate.Combine(previous, value), previous);
                    } while ((current != previous));
                }
                remove
                {
                    TransmitCompleteEventHandler current, previous;
                    current = UpgradeCompleteEvent_Event;
                    do
                    {
                        previous = current;
                        current = Interlocked.CompareExchange<TransmitCompleteEventHandler>(ref UpgradeCompleteEvent_Event, (TransmitCompleteEventHandler)System.Delegate.Remove(previous, value), previous);
                    } while ((current != previous));

                }
            }

            /// <summary>
            /// Carries step-by-step progress and failure text from EMXUpgrade.
            /// </summary>
            private MessageEventHandler MessageUpdateEvent_Event;

            public event MessageEventHandler MessageUpdateEvent
            {
                add
                {
                    MessageEventHandler current, previous;
                    current = MessageUpdateEvent_Event;
                    do
                    {
                        previous = current;
                        current = Interlocked.CompareExchange<MessageEventHandler>(ref MessageUpdateEvent_Event, (MessageEventHandler)System.Delegate.Combine(previous, value), previous);
                    } while ((current != previous));
                }
                remove
                {
                    MessageEventHandler current, previous;
                    current = MessageUpdateEvent_Event;
                    do
                    {
                        previous = current;
                        current = Interlocked.CompareExchange<MessageEventHandler>(ref MessageUpdateEvent_Event, (MessageEventHandler)System.Delegate.Remove(previous, value), previous);
                    } while ((current != previous));

                }
            }

            /// <summary>
            /// result defaults to true; EMXUpgrade passes false with each error message so
            /// listeners can tell failures apart.
            /// </summary>
            private void Message(string message, bool result = true)
            {
                if ((MessageUpdateEvent_Event != null))
                {
                    MessageUpdateEvent_Event(this, new MessageEventArgs(message, result));
                }
            }
            /// <summary>
            /// The owning Device. Its _Port is read anew on every call, so commands always use the
            /// latest port created by Connect.
            /// </summary>
            private Device Parent;
            public FirmwareClass(Device parent) : base()
            {
                Parent = parent;
            }
            /// <summary>
            /// Sends E then Y without reading any reply, so true means only that the bytes were
            /// written, not that the erase finished. EMXErase is the form that waits for the
            /// result.
            /// </summary>
            public bool Erase()
            {
                if (Parent.IsConnected)
                {
                    Parent._Port.Write("E");
                    Parent._Port.Write("Y");
                    return true;
                }
                return false;
            }
            /// <summary>
            /// Sends R and then closes the serial connection; IsConnected reports false until
            /// Connect runs again.
            /// </summary>
            public bool Run()
            {
                if (Parent.IsConnected)
                {
                    Parent._Port.Write("R");
                    Parent.Disconnect();
                    return true;
                }
                return false;
            }
            /// <summary>
            /// Sends X to start the transfer, then sends the image by XModem on the calling thread.
            /// Returns true only for XModemResult.Success.
            /// </summary>
            public bool Upgrade(byte[] firmware)
            {
                if (!Parent.IsConnected)
                {
                    return false;
                }
                Parent._Port.Write("X");
                return (new XModem(Parent._Port)).XModemTransmit(firmware) == XModemResult.Success;
            }
            /// <summary>
            /// Non-blocking form of Upgrade; the result arrives through UpgradeCompleteEvent.
            /// </summary>
            public void UpgradeAsync(byte[] firmware)
            {
                XModem xmodem = new XModem(Parent._Port);
                // Subscribed before the connection check so that the not-connected path can report
                // through the same completion handler.
                xmodem.TransmitComplete += new TransmitCompleteEventHandler(this.XModem_TransmitComplete);

                if (Parent.IsConnected)
                {
                    Parent._Port.Write("X");
                    // Progress is wired only when a transfer actually starts.
                    xmodem.PacketSent += new ProgressChangedEventHandler(this.XModem_PacketSent);
                    xmodem.XModemTransmitAsync(firmware);
                }
                else
                {
                    // The not-connected failure is reported synchronously on the caller's thread,
                    // before UpgradeAsync returns.
                    this.XModem_TransmitComplete(this, new TransmitCompleteEventArgs(XModemResult.Failed));
                }
            }
            /// <summary>
            /// Re-raises the XModem completion with this object as sender.
            /// </summary>
            private void XModem_TransmitComplete(object sender, TransmitCompleteEventArgs e)
            {
                if (UpgradeCompleteEvent_Event != null)
                {
                    UpgradeCompleteEvent_Event(this, e);
                }
            }
            private void XModem_PacketSent(object sender, ProgressChangedEventArgs e)
            {
                if (UpgradeProgressChangedEvent_Event != null)
                {
                    UpgradeProgressChangedEvent_Event(this, e);
                }
            }
            /// <summary>
            /// Unlike Erase, this waits for the erase to finish. It polls once a second until the
            /// bootloader prompt "BL" appears in the accumulated text, for at most a minute, and
            /// success means "Done" was seen.
            /// </summary>
            public bool EMXErase()
            {
                if (Parent.IsConnected)
                {
                    Parent._Port.Write("E");
                    Parent._Port.Write("Y");
                    // Input that was already buffered is dropped, so only text arriving after the
                    // erase command is collected.
                    Parent._Port.DiscardInBuffer();
                    StringBuilder builder = new StringBuilder();

                    var loop = true;
                    var polls = 0;

                    // polls++ < 60 allows at most 60 one-second waits. The loop also stops early
                    // once BL shows up in the collected text.
                    while (loop && polls++ < 60)
                    {
                        Thread.Sleep(1000);
                        builder.Append(Parent._Port.ReadExisting());
                        // The check runs on the whole accumulated text, so a marker split across
                        // two reads is still found.
                        if (builder.ToString().Contains("BL"))
                        {
                            loop = false;
                        }
                    }
                    // Decided by Done alone: if the prompt never appeared within the minute, the
                    // result still depends on whether Done arrived.
                    return builder.ToString().Contains("Done");
                }
                return false;
            }

            /// <summary>
            /// Runs on a separate thread so the UI stays responsive. The steps must run in this
            /// order: erase EMX memory, send TinyBooter by XMODEM, leave the serial bootloader,
            /// then connect again over USB to deploy the runtime files. Any failed step, or any
            /// exception, reports a message and stops the remaining steps.
            /// </summary>
            public void EMXUpgrade(string tinybooter, SDKFile[] clr)
            {
                Thread upgrade = new Thread(delegate()
                {
                    // A failure that throws, such as a missing TinyBooter file or a serial timeout, is
                    // reported like the others instead of ending the program.
                    try
                    {
                        // These messages and the progress events are raised on this worker thread,
                        // so handlers that touch UI controls need to marshal to their own thread.
                        Message("Erasing EMX memory...");
                        if (EMXErase())
                        {
                            Message("EMX memory erased");
                        }
                        else
                        {
                            Message("ERROR: Could not erase EMX memory", false);
                            return;
                        }

                        Message("Updating TinyBooter...");
                        if (Upgrade(File.ReadAllBytes(tinybooter)))
                        {
                            Message("TinyBooter successfully updated");
                        }
                        else
                        {
                            Message("ERROR: Could not update TinyBooter", false);
                            return;
                        }

                        Message("Exiting RENVABEX BootLoader...");
                        // From here on Parent.IsConnected is false, so the remaining steps cannot
                        // use this class's serial commands.
                        Parent.Disconnect();

                        Message("Connecting to EMX device...");

                        MFDeploy app = new MFDeploy();
                        // The USB device is looked up by the fixed name EMX_EMX; a null result
                        // from Connect ends the upgrade.
                        MFUsbPort usbPort = new MFUsbPort("EMX_EMX");
                        MFDevice mFDevice = app.Connect(usbPort);

                        if (mFDevice == null)
                        {
                            Message("ERROR: Could not connect to EMX device", false);
                            return;
                        }

                        Message("Successfully connected");

                        // Deployment progress is turned into percentages by emx_OnProgress and
                        // reported through UpgradeProgressChangedEvent.
                        mFDevice.OnProgress += new MFDevice.OnProgressHandler(emx_OnProgress);
                        Message("Deploying EMX firmware...");
                        // Collects the entry-point addresses returned by Deploy, in file order; a
                        // zero address is skipped.
                        List<uint> executables = new List<uint>(4);
                        uint address;

                        foreach (SDKFile file in clr)
                        {
                            Message("Deploying: " + file.File);
                            // Reset before each file so that, unless Deploy sets it, that file
                            // adds no entry point.
                            address = 0;
                            if (mFDevice.Deploy(file.File, file.Signature, ref address))
                            {
                                if (address != 0)
                                    executables.Add(address);
                            }
                            else
                            {
                                // A failed file stops the upgrade. The device and the engine are
                                // released before returning, and the later files are not deployed.
                                Message("ERROR: Could not deploy \"" + file.File + "\"", false);
                                mFDevice.Dispose();
                                app.Dispose();
                                return;
                            }
                        }
                        // A final 0 is always appended, so Execute(0) runs after every collected
                        // address. Example: addresses 0x1000 and 0x2000 give the run order 0x1000,
                        // 0x2000, 0.
                        executables.Add(0);

                        Message("Executing firmware...");
                        foreach (uint entryPoint in executables)
                        {
                            // Every entry is executed even if an earlier one fails; each result is
                            // only reported, not acted on.
                            Message("execution result: " + (mFDevice.Execute(entryPoint) ? "success" : "failure"));
                        }
                        mFDevice.Dispose();
                        app.Dispose();
                    }
                    catch (Exception exception)
                    {
                        Message("ERROR: " + exception.Message, false);
                    }
                });
                upgrade.Start();
            }
            /// <summary>
            /// Converts byte counts to a truncated percentage. Example: 999 of 1000 gives 99.9,
            /// which the int cast turns into 99.
            /// </summary>
            private void emx_OnProgress(long value, long total, string status)
            {
                if (UpgradeProgressChangedEvent_Event != null)
                {
                    double percent = ((double)value / total) * 100;
                    UpgradeProgressChangedEvent_Event(this, new ProgressChangedEventArgs((int)percent, status));
                }
            }
        }

        /// <summary>
        /// Application-area commands, carried out only when the connected chipset is USBizi. On
        /// other chipsets they return false or report UnSupportedDevice.
        /// </summary>
        public class ApplicationClass
        {
            /// <summary>
            /// Raised when ReadAsync finishes, or at once with a null payload when the read cannot
            /// start.
            /// </summary>
            private ReceiveCompleteEventHandler ApplicationReceivedEvent_Event;

            public event ReceiveCompleteEventHandler ApplicationReceivedEvent
            {
                add
                {
                    ReceiveCompleteEventHandler current, previous;
                    current = ApplicationReceivedEvent_Event;
                    do
                    {
                        previous = current;
                        current = Interlocked.CompareExchange<ReceiveCompleteEventHandler>(ref ApplicationReceivedEvent_Event, (ReceiveCompleteEventHandler)System.Delegate.Combine(previous, value), previous);
                    } while ((current != previous));
                }
                remove
                {
                    ReceiveCompleteEventHandler current, previous;
                    current = ApplicationReceivedEvent_Event;
                    do
                    {
                        previous = current;
                        current = Interlocked.CompareExchange<ReceiveCompleteEventHandler>(ref ApplicationReceivedEvent_Event, (ReceiveCompleteEventHandler)System.Delegate.Remove(previous, value), previous);
                    } while ((current != previous));

                }
            }
            private TransmitCompleteEventHandler UpgradeCompleteEvent_Event;
            public event TransmitCompleteEventHandler UpgradeCompleteEvent
            {
                add
                {
                    TransmitCompleteEventHandler current, previous;
                    current = UpgradeCompleteEvent_Event;
                    do
                    {
                        previous = current;
                        current = Interlocked.CompareExchange<TransmitCompleteEventHandler>(ref UpgradeCompleteEvent_Event, (TransmitCompleteEventHandler)System.Delegate.Combine(previous, value), previous);
                    } while ((current != previous));
                }
                remove
                {
                    TransmitCompleteEventHandler current, previous;
                    current = UpgradeCompleteEvent_Event;
                    do
                    {
                        previous = current;
                        current = Interlocked.CompareExchange<TransmitCompleteEventHandler>(ref UpgradeCompleteEvent_Event, (TransmitCompleteEventHandler)System.Delegate.Remove(previous, value), previous);
                    } while ((current != previous));

                }
            }
            private ProgressChangedEventHandler UpgradeProgressChangedEvent_Event;
            public event ProgressChangedEventHandler UpgradeProgressChangedEvent
            {
                add
                {
                    ProgressChangedEventHandler current, previous;
                    current = UpgradeProgressChangedEvent_Event;
                    do
                    {
                        previous = current;
                        current = Interlocked.CompareExchange<ProgressChangedEventHandler>(ref UpgradeProgressChangedEvent_Event, (ProgressChangedEventHandler)System.Delegate.Combine(previous, value), previous);
                    } while ((current != previous));
                }
                remove
                {
                    ProgressChangedEventHandler current, previous;
                    current = UpgradeProgressChangedEvent_Event;
                    do
                    {
                        previous = current;
                        current = Interlocked.CompareExchange<ProgressChangedEventHandler>(ref UpgradeProgressChangedEvent_Event, (ProgressChangedEventHandler)System.Delegate.Remove(previous, value), previous);
                    } while ((current != previous));

                }
            }
            private Device Parent;
            public ApplicationClass(Device parent) : base()
            {
                Parent = parent;
            }
            /// <summary>
            /// Writes D then Y without reading any reply; true means only that the bytes were sent.
            /// </summary>
            public bool Erase()
            {
                // IsConnected runs first, so the port is still queried even when the chipset is
                // not USBizi.
                if (Parent.IsConnected && Parent.IsUSBizi)
                {
                    Parent._Port.Write("D");
                    Parent._Port.Write("Y");
                    return true;
                }
                return false;
            }
            /// <summary>
            /// Same pattern as Erase, with P in place of D.
            /// </summary>
            public bool Protect()
            {
                if (Parent.IsConnected && Parent.IsUSBizi)
                {
                    Parent._Port.Write("P");
                    Parent._Port.Write("Y");
                    return true;
                }
                return false;
            }
            /// <summary>
            /// L starts the transfer, and the image is then sent by XModem on the calling thread.
            /// </summary>
            public bool Upgrade(byte[] application)
            {
                if (Parent.IsConnected && Parent.IsUSBizi)
                {
                    Parent._Port.Write("L");
                    return (new XModem(Parent._Port)).XModemTransmit(application) == XModemResult.Success;
                }
                return false;
            }
            public void UpgradeAsync(byte[] application)
            {
                XModem xmodem = new XModem(Parent._Port);
                xmodem.TransmitComplete += new TransmitCompleteEventHandler(this.XModem_TransmitComplete);

                if (Parent.IsConnected && Parent.IsUSBizi)
                {
                    Parent._Port.Write("L");
                    xmodem.PacketSent += new ProgressChangedEventHandler(this.XModem_PacketSent);
                    xmodem.XModemTransmitAsync(application);
                }
                else
                {
                    // A USBizi board that is not connected reports Failed. Any other chipset
                    // reports UnSupportedDevice, connected or not. Both are raised synchronously
                    // before UpgradeAsync returns.
                    if (Parent.IsUSBizi)
                    {
                        this.XModem_TransmitComplete(this, new TransmitCompleteEventArgs(XModemResult.Failed));
                    }
                    else
                        this.XModem_TransmitComplete(this, new TransmitCompleteEventArgs(XModemResult.UnSupportedDevice));
                }
            }
            private void XModem_TransmitComplete(object sender, TransmitCompleteEventArgs e)
            {
                if (UpgradeCompleteEvent_Event != null)
                {
                    UpgradeCompleteEvent_Event(this, e);
                }
            }
            private void XModem_PacketSent(object sender, ProgressChangedEventArgs e)
            {
                if (UpgradeProgressChangedEvent_Event != null)
                {
                    UpgradeProgressChangedEvent_Event(this, e);
                }
            }
            /// <summary>
            /// Sends G and receives the application by XModem on the calling thread. application is
            /// set to null when the transfer cannot start.
            /// </summary>
            public bool Read(out byte[] application)
            {
                if (Parent.IsConnected && Parent.IsUSBizi)
                {
                    Parent._Port.Write("G");
                    return (new XModem(Parent._Port)).XModemReceive(out application) == XModemResult.Success;
                }
                application = null;
                return false;
            }
            /// <summary>
            /// The result arrives through ApplicationReceivedEvent; unlike UpgradeAsync, no
            /// progress events are wired for reading.
            /// </summary>
            public void ReadAsync()
            {
                XModem xmodem = new XModem(Parent._Port);
                xmodem.ReceiveComplete += new ReceiveCompleteEventHandler(this.XModem_ReceiveComplete);

                if (Parent.IsConnected && Parent.IsUSBizi)
                {
                    Parent._Port.Write("G");
                    xmodem.XModemReceiveAsync();
                }
                else
                {
                    if (Parent.IsUSBizi)
                    {
                        this.XModem_ReceiveComplete(this, new ReceiveCompleteEventArgs(XModemResult.Failed, null));
                    }
                    else
                        this.XModem_ReceiveComplete(this, new ReceiveCompleteEventArgs(XModemResult.UnSupportedDevice, null));
                }
            }
            private void XModem_ReceiveComplete(object sender, ReceiveCompleteEventArgs e)
            {
                if (ApplicationReceivedEvent_Event != null)
                {
                    ApplicationReceivedEvent_Event(this, e);
                }
            }
        }
        #endregion

        public string BootLoaderVersion
        {
            get { return _BootLoaderVersion; }
        }
        /// <summary>
        /// Follows _Chipset, which only Connect sets; before the first successful Connect it holds
        /// the enum's default value.
        /// </summary>
        public bool IsUSBizi
        {
            get { return _Chipset == Chipset.USBizi; }
        }
        public Chipset Chipset
        {
            get { return _Chipset; }
        }
        /// <summary>
        /// Performs a live check on each read rather than returning a stored flag. The port must
        /// still be listed by the system; then Q is written, the code waits 10 ms and expects BL
        /// somewhere in whatever has arrived. Every failing path raises DeviceDisconnectedEvent, so
        /// polling this property repeats that event.
        /// </summary>
        public bool IsConnected
        {
            get
            {
                bool success = false;
                // A port that has left the system list, such as a removed USB serial adapter,
                // fails here before any I/O.
                if ((_Port == null) || SerialPort.GetPortNames().Contains(_Port.PortName) != true)
                {
                    if ((DeviceDisconnectedEvent_Event != null))
                    {
                        DeviceDisconnectedEvent_Event(this, EventArgs.Empty);
                    }
                    return false;
                }
                try
                {
                    _Port.DiscardInBuffer();
                    _Port.Write("Q");
                    // Only 10 ms is allowed for the reply. Text arriving later is missed by this
                    // check and dropped by the next DiscardInBuffer.
                    Thread.Sleep(10);
                    success = _Port.ReadExisting().Contains("BL");
                }
                catch
                {
                    // Any exception, such as using a port that Disconnect already closed and
                    // disposed, counts as disconnected.
                    if ((DeviceDisconnectedEvent_Event != null))
                    {
                        DeviceDisconnectedEvent_Event(this, EventArgs.Empty);
                    }
                    return false;
                }
                // A matching reply on an open port is the only way to return true.
                if (_Port.IsOpen)
                {
                    if (success)
                        return true;
                }
                if ((DeviceDisconnectedEvent_Event != null))
                {
                    DeviceDisconnectedEvent_Event(this, EventArgs.Empty);
                }
                return false;
            }
        }

        /// <summary>
        /// Both constructors only prepare state; no port is opened until Connect.
        /// </summary>
        public Device(string port)
        {
            // A port name alone gets the default line settings from Settings.
            _Settings = new Settings(port);
            _Settings.PropertyChanged += new EventHandler(this._Settings_PropertyChanged);
            _BootLoaderVersion = "";

            _Firmware = new FirmwareClass(this);
            _Application = new ApplicationClass(this);
        }
        public Device(Settings settings)
        {
            _Settings = settings;
            _Settings.PropertyChanged += new EventHandler(this._Settings_PropertyChanged);
            _BootLoaderVersion = "";

            _Firmware = new FirmwareClass(this);
            _Application = new ApplicationClass(this);
        }

        /// <summary>
        /// Finalization disposes the port, as Dispose does.
        /// </summary>
        ~Device()
        {
            this.Dispose();
        }
        /// <summary>
        /// Reconnects only while the port is open; edits made while disconnected are used by the
        /// next Connect.
        /// </summary>
        private void _Settings_PropertyChanged(object sender, EventArgs e)
        {
            if ((_Port != null && _Port.IsOpen))
            {
                Connect();
            }
        }
        /// <summary>
        /// Returns true only when the port opens and GetChipset reports something other than
        /// Chipset.None. On success it records the loader version and chipset and raises
        /// DeviceConnectedEvent. Exceptions while opening become MessageEvent text and a false
        /// result.
        /// </summary>
        public bool Connect()
        {
            bool success = false;
            try
            {
                // Runs before the new SerialPort opens the port, since the fixer needs its own
                // handle to the device. Its failures are ignored and opening is attempted anyway.
                Device.SerialPortFixer.Execute(_Settings.PortName);
            }
            catch
            {
            }
            try
            {
                // Any earlier port is disposed first; if its Disposed handler is still attached,
                // this raises DeviceDisconnectedEvent.
                if (_Port != null) _Port.Dispose();
            }
            catch
            {
            }
            _Port = new SerialPort(
                _Settings.PortName,
                _Settings.BaudRate,
                _Settings.Parity,
                _Settings.DataBits,
                _Settings.StopBits);
            try
            {
                // Returning here still runs the finally, with success false.
                if (_Port.IsOpen)
                {
                    return false;
                }
                _Port.Open();
                // The 5000 ms timeouts apply to later reads and writes through this port object
                // unless changed.
                _Port.WriteTimeout = 5000;
                _Port.ReadTimeout = 5000;
                // Stale bytes from before the open are discarded in both directions.
                _Port.DiscardInBuffer();
                _Port.DiscardOutBuffer();
                success = true;
            }
            catch (IOException exception)
            {
                Message("IO Exception: " + exception.Message);
                success = false;
            }
            catch (UnauthorizedAccessException exception)
            {
                Message("Unauthorized Access Exception: " + exception.Message);
                success = false;
            }
            catch (Exception exception)
            {
                Message("Exception has occured: " + exception.Message);
                success = false;
            }
            finally
            {
                // Chipset detection sits in finally, but it runs only when the try reached success
                // = true.
                if (success)
                {
                    // A port that opens but reports no known chipset counts as a failed connection
                    // and raises no event.
                    if (_Port.GetChipset() != Chipset.None)
                    {
                        // Disposed is hooked so that any later disposal of this port raises
                        // DeviceDisconnectedEvent.
                        _Port.Disposed += new EventHandler(this._Port_Disposed);
                        _Port.ErrorReceived += new SerialErrorReceivedEventHandler(this._Port_ErrorReceived);
                        _BootLoaderVersion = _Port.GetLoaderVersion();
                        _Chipset = _Port.GetChipset();
                        if ((DeviceConnectedEvent_Event != null))
                        {
                            DeviceConnectedEvent_Event(this, new DeviceEventArgs(this._Chipset));
                        }
                    }
                    else
                    {
                        success = false;
                    }
                }
            }
            return success;
        }
        private void _Port_Disposed(object sender, EventArgs e)
        {
            if ((DeviceDisconnectedEvent_Event != null))
            {
                DeviceDisconnectedEvent_Event(this, EventArgs.Empty);
            }
        }
        /// <summary>
        /// SerialPort raises ErrorReceived on a secondary thread, so MessageEvent can fire off the
        /// UI thread here.
        /// </summary>
        private void _Port_ErrorReceived(object sender, SerialErrorReceivedEventArgs e)
        {
            Message("Error received: " + e.EventType.ToString());
        }
        /// <summary>
        /// Order matters: Dispose runs while the Disposed handler is still attached, so
        /// DeviceDisconnectedEvent is raised here, and the handler is detached only afterwards. The
        /// _Port reference is kept, and IsConnected then fails through its exception path.
        /// </summary>
        public void Disconnect()
        {
            if (_Port != null)
            {
                _Port.ErrorReceived -= new SerialErrorReceivedEventHandler(this._Port_ErrorReceived);
                if (_Port.IsOpen)
                {
                    try
                    {
                        // Errors from Close are ignored so that Dispose and the state reset still
                        // run.
                        _Port.Close();
                    }
                    catch
                    {
                    }
                }
                _Port.Dispose();
                _Port.Disposed -= new EventHandler(this._Port_Disposed);
            }
            _BootLoaderVersion = "";
        }

        public FirmwareClass Firmware
        {
            get { return _Firmware; }
        }
        public ApplicationClass Application
        {
            get { return _Application; }
        }

        /// <summary>
        /// Only the port is released, and subscribers on this object stay in place. If the Disposed
        /// handler is still attached, disposing the port raises DeviceDisconnectedEvent.
        /// </summary>
        public void Dispose()
        {
            try
            {
                if (_Port != null) _Port.Dispose();
            }
            catch
            {
            }
        }
    }
}
