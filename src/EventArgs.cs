namespace FEZPanel
{
    /// <summary>
    /// Occurs when a new device is connected to the system.
    /// </summary>
    /// <param name="sender">The source of the event.</param>
    /// <param name="e">A DeviceEventArgs that contains the event data.</param>
    public delegate void DeviceConnectedEventHandler(object sender, DeviceEventArgs e);
    /// <summary>
    /// Occurs when an EMX serial port responds to a command.
    /// </summary>
    /// <param name="sender">The source of the event.</param>
    /// <param name="e">A MessageEventArgs that contains the message response data.</param>
    public delegate void MessageEventHandler(object sender, MessageEventArgs e);
    /// <summary>
    /// Occurs when an EMX device has completed transmitting object data over serial.
    /// </summary>
    /// <param name="sender">The source of the event.</param>
    /// <param name="e">A ReceiveCompleteEventArgs that contains the reception response data.</param>
    public delegate void ReceiveCompleteEventHandler(object sender, ReceiveCompleteEventArgs e);
    /// <summary>
    /// Occurs when an EMX device receives an object over serial.
    /// </summary>
    /// <param name="sender">The source of the event.</param>
    /// <param name="e">A TransmitCompleteEventArgs that contains the transmission response data.</param>
    public delegate void TransmitCompleteEventHandler(object sender, TransmitCompleteEventArgs e);

    public class DeviceEventArgs : System.EventArgs
    {
        public Chipset Chipset { get; private set; }

        public DeviceEventArgs(Chipset chipset)
        {
            Chipset = chipset;
        }
    }

    public class MessageEventArgs : System.EventArgs
    {
        public string Message { get; private set; }
        public bool Result { get; private set; }

        public MessageEventArgs(string message, bool result)
        {
            Message = message;
            Result = result;
        }
    }

    public class TransmitCompleteEventArgs : System.EventArgs
    {
        public XModemResult Result { get; private set; }

        public TransmitCompleteEventArgs(XModemResult result)
        {
            Result = result;
        }
    }

    public class ReceiveCompleteEventArgs : System.EventArgs
    {
        public XModemResult Result { get; private set; }
        public byte[] Data { get; private set; }

        public ReceiveCompleteEventArgs(XModemResult result, byte[] data)
        {
            Result = result;
            Data = data;
        }
    }

    /// <summary>
    /// Negative values are failures, positive values are outcomes that ended without an error, and
    /// zero means no result.
    /// </summary>
    public enum XModemResult:int
    {
        None = 0,
        CancelledByRemote = -1,
        OutOfSync = -2,
        TransmissionError = -4,
        Failed = -5,
        Success = 1,
        UnSupportedDevice = 2
    }
}
