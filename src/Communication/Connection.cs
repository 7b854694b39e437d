/*
 * Describes one link, either TCP or serial, and converts it to and from a text connection string.
 * TCP strings take the form TCPIP:host:port and serial strings take
 * Commport:BaudRate,Parity,ByteSize,StopBit. ApplyConnectionString parses a string into the
 * properties. ConnectionString rebuilds the string from the current properties on every read, and
 * ValidConfig checks those properties against the allowed values.
 */
using System;
using System.IO.Ports;
using System.Net;

namespace ModbusTool.Communication
{
    public class Connection
    {
        /// <summary>
        /// Receives the string passed to ApplyConnectionString or the setter, but the getter
        /// overwrites it from the properties on every read, so an assigned string is not returned
        /// as given.
        /// </summary>
        private string mConnectionString;

        #region Properties

        public string TcpHostAddress { get; set; }

        public int TcpPort { get; set; }

        public EConnectionType ConnectionType { get; set; }

        public EModbusMode Mode { get; set; }

        public string Commport { get; set; }

        /// <summary>
        /// Null means no parity letter was parsed; the rebuilt string then has an empty parity
        /// field and CheckSettings fails.
        /// </summary>
        public Parity? Parity { get; set; }
 
        public StopBits? StopBit { get; set; }

        public int BaudRate { get; set; }

        public int ByteSize { get; set; }

        public int ByteOrder { get; set; }

        public bool ValidConfig => CheckSettings();

        public string ConnectionString
        {
            get
            {
                if (ConnectionType == EConnectionType.Tcp)
                {
                    mConnectionString = string.Format("TCPIP:{0}:{1}", TcpHostAddress, TcpPort);
                }
                else
                {
                    string stopBit = string.Empty;
                    // A null stop bit, or one not listed here, leaves the field empty.
                    switch (StopBit)
                    {
                        case StopBits.None:
                            stopBit = "0";
                            break;
                        case StopBits.One:
                            stopBit = "1";
                            break;
                        case StopBits.Two:
                            stopBit = "2";
                            break;
                    }

                    var parity = string.Empty;
                    switch (Parity)
                    {
                        case System.IO.Ports.Parity.None:
                            parity = "n";
                            break;
                        case System.IO.Ports.Parity.Mark:
                            parity = "m";
                            break;
                        case System.IO.Ports.Parity.Even:
                            parity = "e";
                            break;
                        case System.IO.Ports.Parity.Odd:
                            parity = "o";
                            break;
                        case System.IO.Ports.Parity.Space:
                            parity = "s";
                            break;
                    }
                
                    // Example: Commport COM1, BaudRate 9600, Parity None, ByteSize 8 and StopBit
                    // One give "COM1:9600,n,8,1".
                    mConnectionString = string.Format("{0}:{1},{2},{3},{4}",
                        Commport, BaudRate, parity, ByteSize, stopBit);
                }
                return mConnectionString;
            }
            set => mConnectionString = value;
        }

        #endregion

        public Connection()
        {
            Mode = EModbusMode.Rtu;
        }

        public Connection(string connectionString)
        {
            Mode = EModbusMode.Rtu;
            ApplyConnectionString(connectionString);
        }

        /// <summary>
        /// A null or empty string changes nothing except the stored string. A string starting with
        /// "tcpip" in any letter case selects TCP, and anything else selects serial.
        /// </summary>
        public void ApplyConnectionString(string connectionString)
        {
            mConnectionString = connectionString;

            // Modbus communication string will be TCPIP:HostAddress:Port
            if (string.IsNullOrEmpty(connectionString))
            {
            }
            else if (connectionString.StartsWith("tcpip", StringComparison.CurrentCultureIgnoreCase))
            {
                ConnectionType = EConnectionType.Tcp;
                string[] parts = connectionString.Split(':');
                // Only an exact three-part split is applied, so a host containing colons leaves
                // host and port unchanged. The port must parse as a ushort (0 to 65535); otherwise
                // TcpPort keeps its old value.
                if (parts.Length == 3)
                {
                    TcpHostAddress = parts[1];
                    if (ushort.TryParse(parts[2], out var tcpPort)) TcpPort = tcpPort;
                }
            }
            else
            {
                // Rs232 communication string will be Commport:BaudRate,Parity,ByteSize,StopBit
                // Example:  "COM1:9600,n,8,1"
                ConnectionType = EConnectionType.Serial;
                string[] parts = connectionString.Split(',');

                // On a wrong field count the method returns with ConnectionType already set to
                // Serial and the serial properties unchanged.
                if (parts.Length != 4)
                    return;

                Commport = parts[0].Split(':')[0];
                // These fields are reset so that anything missing from the string ends as 0 or
                // null and then fails CheckSettings.
                BaudRate = 0;
                if (int.TryParse(parts[0].Split(':').ElementAtOrDefault(1), out var baudRate)) BaudRate = baudRate;
                Parity = null;
                StopBit = null;
                ByteSize = 0;

                // Fields 1 to 3 are matched by value rather than position, so "COM1:9600,1,8,n"
                // gives the same result as "COM1:9600,n,8,1". If a kind repeats, the last one
                // wins, and unknown tokens are ignored.
                for (int i = 1; i <= 3; i++)
                {
                    switch (parts[i].ToLower())
                    {
                        case "n":
                            Parity = System.IO.Ports.Parity.None;
                            break;
                        case "o":
                            Parity = System.IO.Ports.Parity.Odd;
                            break;
                        case "e":
                            Parity = System.IO.Ports.Parity.Even;
                            break;
                        case "m":
                            Parity = System.IO.Ports.Parity.Mark;
                            break;
                        case "s":
                            Parity = System.IO.Ports.Parity.Space;
                            break;
                        case "0":
                            StopBit = StopBits.None;
                            break;
                        case "1":
                            StopBit = StopBits.One;
                            break;
                        case "2":
                            StopBit = StopBits.Two;
                            break;
                        // Only 5 to 8 are recognised, the same set that ByteSizes accepts.
                        case "5":
                        case "6":
                        case "7":
                        case "8":
                            ByteSize = Convert.ToInt32(parts[i]);
                            break;
                    }
                }
            }
        }

        private bool CheckSettings()
        {
            var result = true;

            // TCP needs a positive port and a host that parses as an IP address literal, so a host
            // name fails.
            if (ConnectionType == EConnectionType.Tcp)
            {
                result &= TcpPort > 0;
                result &= IPAddress.TryParse(TcpHostAddress, out _);
            }
            else
            {
                // The rebuilt string has four comma fields unless Commport itself contains a
                // comma, so in practice this check catches that case.
                var parts = ConnectionString.Split(',');
                result &= (parts.Length == 4);
                result &= !string.IsNullOrEmpty(Commport);
                result &= BaudRates.ValidRate(BaudRate);
                result &= ByteSizes.ValidSize(ByteSize);
                result &= StopBit != null;
                result &= Parity != null;
            }

            return result;
        }
    }
}
