/*
 * Holds the serial line parameters that a Device opens its port with. PropertyChanged is raised
 * after any one of them is set, so an open connection can be reopened with the new values.
 */
using System;
using System.IO.Ports;
using System.Runtime.CompilerServices;

namespace FEZPanel
{
    public class Settings
    {
        /// <summary>
        /// The defaults describe a 115200-baud line with 8 data bits, no parity and one stop bit,
        /// starting on COM1.
        /// </summary>
        public const string DefaultPortName = "COM1";
        public const int DefaultBaudRate = 115200;
        public const Parity DefaultParity = Parity.None;
        public const int DefaultDataBits = 8;
        public const StopBits DefaultStopBits = StopBits.One;

        /// <summary>
        /// Raised by every setter, even when the new value equals the old one, and gives no hint of
        /// which property changed.
        /// </summary>
        public event EventHandler PropertyChanged;
        private string _PortName;
        private int _BaudRate;
        private Parity _Parity;
        private int _DataBits;
        private StopBits _StopBits;

        public string PortName
        {
            get { return _PortName; }

            set
            {
                _PortName = value;
                this.OnPropertyChanged();
            }
        }
        public int BaudRate
        {
            get { return _BaudRate; }

            set
            {
                _BaudRate = value;
                this.OnPropertyChanged();
            }
        }
        public Parity Parity
        {
            get { return _Parity; }

            set
            {
                _Parity = value;
                this.OnPropertyChanged();
            }
        }
        public int DataBits
        {
            get { return _DataBits; }

            set
            {
                _DataBits = value;
                this.OnPropertyChanged();
            }
        }
        public StopBits StopBits
        {
            get { return _StopBits; }

            set
            {
                _StopBits = value;
                this.OnPropertyChanged();
            }
        }

        /// <summary>
        /// Each change triggers this separately, so setting several properties in a row on a
        /// connected Device reopens the port once per assignment.
        /// </summary>
        private void OnPropertyChanged()
        {
            if ((PropertyChanged != null))
            {
                this.PropertyChanged(this, EventArgs.Empty);
            }
        }

        public Settings() : base()
        {
            _PortName = DefaultPortName;
            _BaudRate = DefaultBaudRate;
            _Parity = DefaultParity;
            _DataBits = DefaultDataBits;
            _StopBits = DefaultStopBits;
        }
        /// <summary>
        /// Only the port name is chosen; the line settings take the defaults. Constructors write
        /// the fields directly, so they raise no event.
        /// </summary>
        public Settings(string PortName) : base()
        {
            _PortName = PortName;
            _BaudRate = DefaultBaudRate;
            _Parity = DefaultParity;
            _DataBits = DefaultDataBits;
            _StopBits = DefaultStopBits;
        }
        /// <summary>
        /// Values are stored as given and are checked only later, when Device builds its SerialPort
        /// from them.
        /// </summary>
        public Settings(string PortName, int BaudRate, Parity Parity, int DataBits, StopBits StopBits) : base()
        {
            _PortName = PortName;
            _BaudRate = BaudRate;
            _Parity = Parity;
            _DataBits = DataBits;
            _StopBits = StopBits;
        }
    }
}
