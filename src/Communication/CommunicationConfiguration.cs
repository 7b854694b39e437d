/*
 * Holds the settings handed to CommManager: connection details, protocol, device address, timeout
 * and the list of communication blocks.
 */
using System.Collections.Generic;

namespace ModbusTool.Communication
{
    public class CommunicationConfiguration
    {
        private Connection mConnection;

        /// <summary>
        /// Never returns null: the first read, or a read after null was assigned, creates a default
        /// Connection in RTU mode.
        /// </summary>
        public Connection Connection
        {
            get
            {
                if (mConnection == null)
                    mConnection = new Connection();

                return mConnection;
            }
            set { mConnection = value; }
        }

        public EProtocol Protocol { get; set; }

        public string DeviceAddress { get; set; }

        /// <summary>
        /// Starts as an empty list, but the public setter can replace it with null.
        /// </summary>
        public List<CommBlockConfiguration> CommBlocks { get; set; }

        public int TimeOut { get; set; }

        public CommunicationConfiguration()
        {
            // Defaults
            CommBlocks = new List<CommBlockConfiguration>();
        }
    }
}
