namespace ModbusTool.Communication
{
    /// <summary>
    /// The protocol
    /// </summary>
    public enum EProtocol
    {
        ModbusMaster = 0,
    }

    /// <summary>
    /// The connection types
    /// </summary>
    public enum EConnectionType
    {
        Serial = 0,

        /// <summary>
        /// ModbusMasterController checks Tcp and Serial separately, and no other value sets up a
        /// connection.
        /// </summary>
        Tcp = 1,

    }

    /// <summary>
    /// The modbus mode
    /// </summary>
    public enum EModbusMode
    {
        /// <summary>
        /// Rtu is also used for any mode that is not Ascii.
        /// </summary>
        Rtu = 0,

        Ascii = 1,
    }

    /// <summary>
    /// The connection state
    /// </summary>
    public enum EConnectionState
    {
        /// <summary>
        /// Unknown state
        /// </summary>
        Idle = 0,

        /// <summary>
        /// In the process going to a connection
        /// </summary>
        Connecting = 1,

        /// <summary>
        /// Connection established
        /// </summary>
        Connected = 2,

        /// <summary>
        /// In the process of shutting down the connection
        /// </summary>
        Disconnecting = 3,

        /// <summary>
        /// Not connected
        /// </summary>
        Disconnected = 4,
    }
}
