using ModbusTool.Communication;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace ModbusTool.ViewModels
{
    /// <summary>
    /// Connection builder view model.
    /// </summary>
    public class ConnectionBuilderViewModel : ViewModelBase, ICloneable
    {

        #region members

        // Connection string.
        string mConnectionString;

        // Valid settings flag.
        bool mSettingsValid;
        #endregion members

        #region properties

        /// <summary>
        /// Connection string.
        /// </summary>
        public string ConnectionString
        {
            get { return mConnectionString; }
            set 
            {
                // This guard ends the setter when BuildSettings, called from the other setters,
                // sets the string that is already held.
                if (value == mConnectionString)
                    return;

                mConnectionString = value;
                OnPropertyChanged("ConnectionString");

                // Null is stored and notified but not parsed, so Connection keeps its settings.
                if (value == null)
                    return;

                // update all ui items
                Connection.ApplyConnectionString(value);

                // update ui elements. Connection already holds the parsed values, so the setters
                // would see no change; the changes are raised here.
                OnPropertyChanged("SelectedConnectionType");
                OnPropertyChanged("SelectedParity");
                OnPropertyChanged("SelectedBaudRate");
                OnPropertyChanged("SelectedByteSize");
                OnPropertyChanged("SelectedCommport");
                OnPropertyChanged("SelectedStopBit");
                OnPropertyChanged("TcpHostAddress");
                OnPropertyChanged("TcpPort");
                SettingsValid = Connection.ValidConfig;
            }
        }

        /// <summary>
        /// Available connection types.
        /// </summary>
        public List<EConnectionType> ConnectionTypes
        {
            // A new list is built on each read.
            get
            {
                return new List<EConnectionType> { EConnectionType.Serial, EConnectionType.Tcp };
            }
        }

        /// <summary>
        /// Currently selected connection type.
        /// </summary>
        public EConnectionType SelectedConnectionType
        {
            get { return Connection.ConnectionType; }
            set 
            {
                if (value == Connection.ConnectionType)
                    return;

                Connection.ConnectionType = value;
                OnPropertyChanged("SelectedConnectionType");

                // Changing the type re-runs BuildSettings so that ConnectionString and
                // SettingsValid follow the new type.
                BuildSettings();
            }
        }

        /// <summary>
        /// Valid settings. Actions will be enabled/disabled.
        /// </summary>
        public bool SettingsValid 
        { 
            get
            {
                return mSettingsValid;
            }
            // Only BuildSettings and the ConnectionString setter assign this, both from
            // Connection.ValidConfig.
            private set
            {
                if (value == mSettingsValid)
                    return;

                mSettingsValid = value;
                OnPropertyChanged("SettingsValid");
            }
        }

        /// <summary>
        /// Building connection.
        /// </summary>
        public Connection Connection { get; private set; }

        /// <summary>
        /// Byte orders.
        /// </summary>
        public List<int> ByteOrders { get; set; }

        /// <summary>
        /// Selected byte order.
        /// </summary>
        public int SelectedByteOrder
        {
            get { return Connection.ByteOrder; }
            set 
            {
                // Byte order and mode write to Connection without calling BuildSettings, so
                // ConnectionString and SettingsValid are not refreshed by these setters.
                if (value == Connection.ByteOrder)
                    return;

                Connection.ByteOrder = value;
                OnPropertyChanged("SelectedByteOrder");
            }
        }

        /// <summary>
        /// Tcp Service address or DNS name.
        /// </summary>
        public string TcpHostAddress
        {
            get { return Connection.TcpHostAddress; }
            set 
            {
                if (value == Connection.TcpHostAddress)
                    return;

                Connection.TcpHostAddress = value;
                OnPropertyChanged("TcpHostAddress");
                BuildSettings();
            }
        }

        /// <summary>
        /// Tcp port.
        /// </summary>
        public int TcpPort
        {
            get { return Connection.TcpPort; }
            set 
            {
                if (value == Connection.TcpPort)
                    return;

                Connection.TcpPort = value;
                OnPropertyChanged("TcpPort");
                BuildSettings();
            }
        }

        /// <summary>
        /// List of available com ports.
        /// </summary>
        public List<string> Commports
        {
            get
            {
                // Read from the system on every get, so it lists the ports present when the
                // binding reads it. It is empty when there are none.
                return System.IO.Ports.SerialPort.GetPortNames().ToList();
            }
        }

        /// <summary>
        /// Selected com port.
        /// </summary>
        public string SelectedCommport
        {
            get { return Connection.Commport; }
            set 
            {
                if (value == Connection.Commport)
                    return;

                Connection.Commport = value;
                OnPropertyChanged("SelectedCommport");
                BuildSettings();
            }
        }

        /// <summary>
        /// Available parities.
        /// </summary>
        public List<System.IO.Ports.Parity> Parities
        {
            get { return new List<System.IO.Ports.Parity>
                    { System.IO.Ports.Parity.Even, System.IO.Ports.Parity.Mark, System.IO.Ports.Parity.Odd, 
                    System.IO.Ports.Parity.Space, System.IO.Ports.Parity.None };
                }
        }

        /// <summary>
        /// Currently selected parity.
        /// </summary>
        public System.IO.Ports.Parity? SelectedParity
        {
            get { return Connection.Parity; }
            set 
            {
                if (value == Connection.Parity)
                    return;

                Connection.Parity = value;
                OnPropertyChanged("SelectedParity");
                BuildSettings();
            }
        }

        /// <summary>
        /// Possible stop bit settings.
        /// </summary>
        public List<System.IO.Ports.StopBits> StopBitList
        {
            get { return new List<System.IO.Ports.StopBits>
        { System.IO.Ports.StopBits.None, System.IO.Ports.StopBits.One, System.IO.Ports.StopBits.Two}; }
        }

        /// <summary>
        /// Selected stop bit setting.
        /// </summary>
        public System.IO.Ports.StopBits? SelectedStopBit
        {
            get { return Connection.StopBit; }
            set 
            {
                if (value == Connection.StopBit)
                    return;

                Connection.StopBit = value;
                OnPropertyChanged("SelectedStopBit");
                BuildSettings();
            }
        }

        /// <summary>
        /// Available connection modes.
        /// </summary>
        public List<EModbusMode> Modes
        {
            get
            {
                return new List<EModbusMode> { EModbusMode.Rtu, EModbusMode.Ascii };
            }
        }

        /// <summary>
        /// Currently selected mode.
        /// </summary>
        public EModbusMode SelectedMode
        {
            get { return Connection.Mode; }
            set 
            {
                if (value == Connection.Mode)
                    return;

                Connection.Mode = value;
                OnPropertyChanged("SelectedMode");
            }
        }

        /// <summary>
        /// Available baud rates.
        /// </summary>
        public BaudRates BaudRates
        {
            get
            {
                // A new instance per read.
                return new BaudRates();
            }
        }

        /// <summary>
        /// Selected baud rate.
        /// </summary>
        public int SelectedBaudRate
        {
            get { return Connection.BaudRate; }
            set 
            {
                if (value == Connection.BaudRate)
                    return;

                Connection.BaudRate = value;
                OnPropertyChanged("SelectedBaudRate");
                BuildSettings();
            }
        }

        /// <summary>
        /// Available byte sizes.
        /// </summary>
        public ByteSizes ByteSizes
        {
            get
            {
                return new ByteSizes();
            }
        }

        /// <summary>
        /// Selected byte size.
        /// </summary>
        public int SelectedByteSize
        {
            get { return Connection.ByteSize; }
            set 
            {
                if (value == Connection.ByteSize)
                    return;

                Connection.ByteSize = value;
                OnPropertyChanged("SelectedByteSize");
                BuildSettings();
            }
        }

        #endregion properties

        // Constructor.
        public ConnectionBuilderViewModel(CommunicationConfiguration configuration)
        {
            // The Connection is taken from the configuration, not copied, so every setter here
            // writes straight into the configuration's connection.
            this.Connection = configuration.Connection;
            this.ByteOrders = new List<int> { 1234, 4321, 2143, 3412 };

            // Fills SettingsValid and ConnectionString from the current connection before the view
            // binds.
            BuildSettings();
        }

        // Apply new connection builder.
        public void Apply(ConnectionBuilderViewModel connectionBuilder)
        {            
            // The other builder's ConnectionString, then the mode and byte order, which the string
            // does not hold. Parsing it must come before BuildSettings so that the flag and the
            // string reflect the new settings.
            Connection.ApplyConnectionString(connectionBuilder.ConnectionString);
            SelectedMode = connectionBuilder.SelectedMode;
            SelectedByteOrder = connectionBuilder.SelectedByteOrder;
            BuildSettings();
        }

        // Build settings.
        private void BuildSettings()
        {
            // SettingsValid is set first. The ConnectionString setter sets it again from the same
            // ValidConfig after parsing.
            SettingsValid = Connection.ValidConfig;
            ConnectionString = Connection.ConnectionString;
        }

        // Clone the current object.
        public object Clone()
        {
            // The clone gets a Connection of its own, so edits made through it leave this
            // instance's Connection alone until Apply.
            var clone = (ConnectionBuilderViewModel)this.MemberwiseClone();
            clone.Connection = new Connection
            {
                ConnectionType = Connection.ConnectionType, TcpHostAddress = Connection.TcpHostAddress, TcpPort = Connection.TcpPort,
                Mode = Connection.Mode, Commport = Connection.Commport, Parity = Connection.Parity, StopBit = Connection.StopBit,
                BaudRate = Connection.BaudRate, ByteSize = Connection.ByteSize, ByteOrder = Connection.ByteOrder
            };
            return clone;
        }
    }
}
