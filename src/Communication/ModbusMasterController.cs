using ModbusTool.Communication;
using ModbusTool.Models;
using NModbus;
using NModbus.Extensions.Enron;
using NModbus.Serial;
using System.IO;
using System.IO.Ports;
using System.Net;

namespace ModbusTool.Communication
{
    /// <summary>
    /// Class for controlling a Modbus Master instance
    /// </summary>
    public class ModbusMasterController
    {
        #region Private members
        /// <summary>
        /// Configuration for this master instance
        /// </summary>
        private readonly CommunicationConfiguration mConfiguration;

        /// <summary>
        /// Address of modbus master instance
        /// </summary>
        private readonly IPAddress mIPAddress;

        /// <summary>
        /// Port of modbus master instance
        /// </summary>
        private readonly int mPort;

        /// <summary>
        /// TCP Connection
        /// </summary>
        private readonly TcpConnection mTcpConnection;

        /// <summary>
        /// Serial port
        /// </summary>
        private readonly System.IO.Ports.SerialPort mCommPort;

        /// <summary>
        /// Cancellation token source for stopping the master connection
        /// </summary>
        private CancellationTokenSource mCancellationTokenSource;

        /// <summary>
        /// Modbus master instance
        /// </summary>
        private IModbusMaster mMaster;

        /// <summary>
        /// List of all datablock for transmitting and receiving
        /// </summary>
        private readonly DataItemList mDataItems;

        /// <summary>
        /// List of all supported modbus functions
        /// </summary>
        private static List<ModbusFunction> mModbusFunctions;

        /// <summary>
        /// Event for polling the datablocks
        /// </summary>
        private readonly AutoResetEvent mEvent = new(false);

        /// <summary>
        /// Buffer for holdingsregisters.
        /// Used for receiving data.
        /// </summary>
        private byte[] mRegisters = new byte[0];

        /// <summary>
        /// Buffer for coils.
        /// Used for receiving data.
        /// </summary>
        private bool[] mCoils = new bool[0];
        #endregion
        #region Events
        /// <summary>
        /// Event when a modbus block is send
        /// </summary>
        public event EventHandler TxSend;

        /// <summary>
        /// Event when a modbus block is received or confirmed
        /// </summary>
        public event EventHandler RxReceived;

        /// <summary>
        /// Event when a modbus block gives an error
        /// </summary>
        public event EventHandler ErrorOccurred;

        /// <summary>
        /// Event when a connection is successfully set up
        /// </summary>
        public event EventHandler Connected;

        /// <summary>
        /// Event when a connection is lost
        /// </summary>
        public event EventHandler Disconnected;
        #endregion

        #region Public Properties
        /// <summary>
        /// Total number of transmitted data blocks
        /// </summary>
        public int TxCount { get; private set; }

        /// <summary>
        /// Total number of received data blocks
        /// </summary>
        public int RxCount { get; private set; }

        /// <summary>
        /// Total number of data blocks which give an error
        /// </summary>
        public int ErrCount { get; private set; }

        /// <summary>
        /// Latest error message occured.
        /// Is null when no error has occured or is dismissed.
        /// </summary>
        public string LastErrorMessage { get; private set; }
        #endregion

        /// <summary>
        /// List of all modbus functions 
        /// </summary>
        public static List<ModbusFunction> ModbusFunctions
        {
            get
            {
                // Built on first access and then shared by all instances. The labels use decimal
                // codes, so 0x0F shows as 15 and 0x10 as 16. These match the Function strings
                // handled in HandleBlockCommunication.
                if (mModbusFunctions == null)
                {
                    mModbusFunctions = new List<ModbusFunction>
                    {
                        new ModbusFunction(0x01, "01 Read Coils"),
                        new ModbusFunction(0x02, "02 Read Discrete Inputs"),
                        new ModbusFunction(0x03, "03 Read Holding Registers"),
                        new ModbusFunction(0x04, "04 Read Input Registers"),
                        new ModbusFunction(0x05, "05 Write Single Coil"),
                        new ModbusFunction(0x06, "06 Write Single Register"),
                        new ModbusFunction(0x08, "08 Diagnostics"),
                        new ModbusFunction(0x0F, "15 Write Multiple Coils"),
                        new ModbusFunction(0x10, "16 Write Holding Registers"),
                    };
                }
                return mModbusFunctions;
            }
        }

        /// <summary>
        /// Constructor to initialize the master instance
        /// </summary>
        /// <param name="configuration">Configuration of the master instance</param>
        /// <param name="dataItems">List of all data items for the instance</param>
        /// <exception cref="ArgumentException">Invalid ip address is configured</exception>
        public ModbusMasterController(CommunicationConfiguration configuration, DataItemList dataItems)
        {
            // All three checks throw ArgumentException rather than ArgumentNullException, so
            // callers catching by type must expect that.
            if (configuration == null)
            {
                throw new ArgumentException("CommunicationConfiguration is empty");
            }

            if (configuration.Connection == null)
            {
                throw new ArgumentException("Connection CommunicationConfiguration is empty");
            }

            if (dataItems == null)
            {
                throw new ArgumentException("DataItemList is empty");
            }

            // Store instance specific variables
            mConfiguration = configuration;
            mDataItems = dataItems;

            // Setup cancellationtoken source
            mCancellationTokenSource = new CancellationTokenSource();

            // Only Tcp and Serial are handled. Any other connection type leaves both the TCP
            // connection and the master unset.
            if (mConfiguration.Connection.ConnectionType == EConnectionType.Tcp)
            {
                // Convert IPAddress
                if (!IPAddress.TryParse(mConfiguration.Connection.TcpHostAddress, out mIPAddress))
                {
                    // Only literal IP addresses are accepted; a host name fails TryParse and ends
                    // up here.
                    throw new ArgumentException("DeviceConnectionAddress is configured invalid");
                }

                // Convert port
                mPort = mConfiguration.Connection.TcpPort;

                // Create connection
                mTcpConnection = new TcpConnection();

                // Set up events
                mTcpConnection.Connected += (sender, args) =>
                {
                    // Handlers of Connected run before the master below is built. During those
                    // handlers mMaster is null on the first connect, or still the master from the
                    // previous connection.
                    if (Connected != null)
                    {
                        Connected(this, EventArgs.Empty);
                    }

                    // Create master instance
                    var logger = new NModbusLogger();
                    // A new factory and master are built on every successful connect, because each
                    // attempt in TcpConnection creates a new TcpClient.
                    var factory = new ModbusFactory(null, true, logger);
                    mMaster = factory.CreateMaster(mTcpConnection.TcpClient);
                    mMaster.Transport.ReadTimeout = mConfiguration.TimeOut;
                    // No retries, so each failed request surfaces once as an exception in
                    // HandleBlockCommunication and is counted once in ErrCount.
                    mMaster.Transport.Retries = 0;
                    // Started on every connect with a new token source, as a lost connection
                    // cancelled the last one; the runner loops until its own source is cancelled.
                    mCancellationTokenSource = new CancellationTokenSource();
                    var token = mCancellationTokenSource.Token;
                    Task.Factory.StartNew(() => ModbusRunner(token), token);
                };
                mTcpConnection.Disconnected += (sender, args) =>
                {
                    // Stop ModbusRunner
                    if (mCancellationTokenSource != null)
                    {
                        // Cancellation stops the runner only between poll cycles. A block already
                        // in progress runs until its response or its timeout.
                        mCancellationTokenSource.Cancel();
                    }

                    if (Disconnected != null)
                    {
                        Disconnected(this, EventArgs.Empty);
                    }
                };
            }
            if (mConfiguration.Connection.ConnectionType == EConnectionType.Serial)
            {
                // Get Port
                mCommPort = GetCommPort(mConfiguration.Connection);

                // GetCommPort returns null for any setting the port rejects. Then no master is
                // created, and Start reports the failure as Disconnected.
                if (mCommPort != null)
                {
                    // Create master instance
                    var factory = new ModbusFactory();
                    // Any mode other than Ascii uses RTU framing.
                    if (mConfiguration.Connection.Mode == EModbusMode.Ascii)
                    {
                        mMaster = factory.CreateAsciiMaster(mCommPort);
                    }
                    else
                    {
                        mMaster = factory.CreateRtuMaster(mCommPort);
                    }
                    // Same timeout and no-retry settings as the TCP master.
                    mMaster.Transport.ReadTimeout = mConfiguration.TimeOut;
                    mMaster.Transport.Retries = 0;
                }
            }
        }

        private SerialPort GetCommPort(Connection connection)
        {
            try
            {
                // Parity and StopBit are nullable. A missing value throws here and becomes a null
                // return, like an invalid port name or baud rate.
                return new SerialPort(connection.Commport, connection.BaudRate, connection.Parity.Value, connection.ByteSize, connection.StopBit.Value);
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Make a tcp connection and run all blocks in loop
        /// </summary>
        public void Start()
        {
            // Start connecting
            if (mConfiguration.Connection.ConnectionType == EConnectionType.Tcp)
            {
                // Returns at once. Connecting, the Connected event and the runner start all happen
                // later on background threads.
                mTcpConnection.Start(mIPAddress, mPort);
            }

            if (mConfiguration.Connection.ConnectionType == EConnectionType.Serial)
            {
                try
                {
                    // An already open port is left as it is, and no second runner is started.
                    if (!mCommPort.IsOpen)
                    {
                        mCommPort.Open();
                        // The runner starts before Connected is raised, so the first blocks can be
                        // sent while Connected handlers are still running. A new token source
                        // replaces the one a Stop cancelled.
                        mCancellationTokenSource = new CancellationTokenSource();
                        var token = mCancellationTokenSource.Token;
                        Task.Factory.StartNew(() => ModbusRunner(token), token);
                        if (Connected != null)
                        {
                            Connected.Invoke(this, EventArgs.Empty);
                        }
                    }
                }
                catch (Exception)
                {
                    // A failed Open and a null mCommPort from GetCommPort both end here as a
                    // Disconnected event. ErrCount is not changed.
                    if (Disconnected != null)
                    {
                        Disconnected(this, EventArgs.Empty);
                    }
                }
            }
        }

        /// <summary>
        /// Stop TCP connection and stop executing all blocks
        /// </summary>
        public void Stop()
        {
            // TcpConnection.Stop raises Disconnected only when a client is connected, and that
            // handler also cancels the runner. The Cancel at the end covers the other cases.
            if (mConfiguration.Connection.ConnectionType == EConnectionType.Tcp)
            {
                if (mTcpConnection != null)
                {
                    mTcpConnection.Stop();
                }
            }
            if (mConfiguration.Connection.ConnectionType == EConnectionType.Serial)
            {
                if (mCommPort != null)
                {
                    mCommPort.Close();
                }

                // For serial, Disconnected is raised on every Stop, even when the port was never
                // opened.
                if (Disconnected != null)
                {
                    Disconnected(this, EventArgs.Empty);
                }
            }
            // Stop ModbusRunner
            if (mCancellationTokenSource != null)
            {
                // Cancel is permanent for this source; the next start makes a new one.
                mCancellationTokenSource.Cancel();
            }
        }

        /// <summary>
        /// Wakes the runner so the next cycle starts without waiting for the poll rate. The event
        /// resets itself, so several calls during one cycle give only one early wake-up.
        /// </summary>
        public void Poll()
        {
            mEvent.Set();
            Log.WriteDebug("ModbusRunner Poll");
        }

        /// <summary>
        /// Run all blocks in loop
        /// </summary>
        /// <param name="token">Token of the source that stops this runner</param>
        private void ModbusRunner(CancellationToken token)
        {
            Log.WriteDebug("ModbusRunner started");
            // Blocks run one after another in configuration order, so one slow or timed-out block
            // delays all the blocks after it.
            while (!token.IsCancellationRequested)
            {
                // Execute all modbus command blocks
                foreach (var block in mConfiguration.CommBlocks)
                {
                    HandleBlockCommunication(block);
                }

                // Wait
                if (!token.IsCancellationRequested)
                {
                    // The pause between cycles uses the PollRate of the first block for the whole
                    // cycle. CommBlocks must not be empty, or First() throws and the runner ends.
                    mEvent.WaitOne(mConfiguration.CommBlocks.First().PollRate);
                }
            }
            Log.WriteDebug("ModbusRunner ended");
        }

        /// <summary>
        /// Send block data and receive data
        /// </summary>
        /// <param name="block">Configuration of this block</param>
        private void HandleBlockCommunication(CommBlockConfiguration block)
        {
            // Every case raises TxSend and increments TxCount before the request, and increments
            // RxCount only after it succeeds. So a failed block counts in TxCount and ErrCount but
            // not in RxCount. DeviceAddress must parse as a byte, and StartAddress and Length as
            // ushort. Parse exceptions are not among the caught types and leave this method.
            try
            {
                // Function codes are matched as decimal strings, with or without a leading zero
                // for single digits; 15 and 16 have no padded form. Any other string is skipped,
                // with no counting and no events.
                switch (block.Function)
                {
                    case "1":
                    case "01":
                        Log.WriteDebug($"Tx DeviceAddr: {block.DeviceAddress} FC: {block.Function} Start: {block.StartAddress} Length: {block.Length}");

                        if (TxSend != null)
                        {
                            TxSend(this, EventArgs.Empty);
                        }
                        TxCount++;
                        var coils = mMaster.ReadCoils(byte.Parse(block.DeviceAddress), ushort.Parse(block.StartAddress), ushort.Parse(block.Length));
                        RxCount++;
                        Log.WriteDebug($"Rx DeviceAddr: {block.DeviceAddress} FC: {block.Function} Start: {block.StartAddress} Coil count {coils.Length}");
                        if (RxReceived != null)
                        {
                            RxReceived(this, EventArgs.Empty);
                        }
                        // Update buffer
                        UpdateCoils(ref mCoils, coils, ushort.Parse(block.StartAddress));

                        // Set to datablock. mCoils holds each coil at its own address, so it starts
                        // at address 0.
                        mDataItems.SetCoilData(0, mCoils);

                        break;
                    case "2":
                    case "02":
                        Log.WriteDebug($"Tx DeviceAddr: {block.DeviceAddress} FC: {block.Function} Start: {block.StartAddress} Length: {block.Length}");

                        if (TxSend != null)
                        {
                            TxSend(this, EventArgs.Empty);
                        }
                        TxCount++;
                        // Discrete inputs share mCoils with coils (function 01), so overlapping
                        // addresses from the two functions overwrite each other.
                        var inputs = mMaster.ReadInputs(byte.Parse(block.DeviceAddress), ushort.Parse(block.StartAddress), ushort.Parse(block.Length));
                        RxCount++;
                        Log.WriteDebug($"Rx DeviceAddr: {block.DeviceAddress} FC: {block.Function} Start: {block.StartAddress} Register length: {inputs.Length}");
                        if (RxReceived != null)
                        {
                            RxReceived(this, EventArgs.Empty);
                        }
                        // Update buffer
                        UpdateCoils(ref mCoils, inputs, ushort.Parse(block.StartAddress));

                        // Set to datablock. mCoils holds each coil at its own address, so it starts
                        // at address 0.
                        mDataItems.SetCoilData(0, mCoils);
                        break;
                    case "3":
                    case "03":
                        Log.WriteDebug($"Tx DeviceAddr: {block.DeviceAddress} FC: {block.Function} Start: {block.StartAddress} Length: {block.Length}");

                        byte[] readData;
                        int length;
                        if (TxSend != null)
                        {
                            TxSend(this, EventArgs.Empty);
                        }
                        TxCount++;
                        // Any RegisterSize other than 16 takes the 32-bit path. Its values are
                        // converted with the word-swapped layout of ConvertToByteArray(uint[]).
                        if (block.RegisterSize == 16)
                        {
                            var holdingRegisters16 = mMaster.ReadHoldingRegisters(byte.Parse(block.DeviceAddress), ushort.Parse(block.StartAddress), ushort.Parse(block.Length));
                            readData = ConvertToByteArray(holdingRegisters16);
                            length = holdingRegisters16.Length;
                        }
                        else
                        {
                            // Here length is the number of 32-bit values returned.
                            var holdingRegisters32 = mMaster.ReadHoldingRegisters32(byte.Parse(block.DeviceAddress), ushort.Parse(block.StartAddress), ushort.Parse(block.Length));
                            readData = ConvertToByteArray(holdingRegisters32);
                            length = holdingRegisters32.Length;
                        }
                        RxCount++;
                        Log.WriteDebug($"Rx DeviceAddr: {block.DeviceAddress} FC: {block.Function} Start: {block.StartAddress} Register length: {length}");
                        if (RxReceived != null)
                        {
                            RxReceived(this, EventArgs.Empty);
                        }
                        // Update buffer
                        UpdateRegisters(ref mRegisters, readData, ushort.Parse(block.StartAddress), block.RegisterSize);

                        // Set to datablock. mRegisters holds each byte at its own byte address, so it
                        // starts at address 0.
                        mDataItems.SetData(0, mRegisters, block.RegisterSize);
                        break;
                    case "4":
                    case "04":
                        Log.WriteDebug($"Tx DeviceAddr: {block.DeviceAddress} FC: {block.Function} Start: {block.StartAddress} Length: {block.Length}");

                        if (TxSend != null)
                        {
                            TxSend(this, EventArgs.Empty);
                        }
                        TxCount++;
                        if (block.RegisterSize == 16)
                        {
                            // Input registers share mRegisters with holding registers (function
                            // 03), so overlapping start addresses from the two functions overwrite
                            // each other.
                            var inputRegisters16 = mMaster.ReadInputRegisters(byte.Parse(block.DeviceAddress), ushort.Parse(block.StartAddress), ushort.Parse(block.Length));
                            readData = ConvertToByteArray(inputRegisters16);
                            length = inputRegisters16.Length;
                        }
                        else
                        {
                            var inputRegisters32 = mMaster.ReadInputRegisters32(byte.Parse(block.DeviceAddress), ushort.Parse(block.StartAddress), ushort.Parse(block.Length));
                            readData = ConvertToByteArray(inputRegisters32);
                            length = inputRegisters32.Length;
                        }
                        RxCount++;
                        Log.WriteDebug($"Rx DeviceAddr: {block.DeviceAddress} FC: {block.Function} Start: {block.StartAddress} Register length: {length}");
                        if (RxReceived != null)
                        {
                            RxReceived(this, EventArgs.Empty);
                        }
                        // Update buffer
                        UpdateRegisters(ref mRegisters, readData, ushort.Parse(block.StartAddress), block.RegisterSize);

                        // Set to datablock. mRegisters holds each byte at its own byte address, so it
                        // starts at address 0.
                        mDataItems.SetData(0, mRegisters, block.RegisterSize);
                        break;
                    case "6":
                    case "06":
                        Log.WriteDebug($"Tx DeviceAddr: {block.DeviceAddress} FC: {block.Function} Start: {block.StartAddress} Length: {block.Length}");

                        if (TxSend != null)
                        {
                            TxSend(this, EventArgs.Empty);
                        }
                        TxCount++;
                        // Length is passed through, but a single-register write accepts exactly
                        // one value. Any other count throws IOException, which the catch below
                        // counts as an error after TxCount has already been raised.
                        var writeData = mDataItems.GetNativeData(ushort.Parse(block.StartAddress), ushort.Parse(block.Length), block.RegisterSize);
                        if (block.RegisterSize == 16)
                        {
                            var writtenData = ConvertToShortArray(writeData);
                            if (writtenData.Length != 1)
                            {
                                throw new IOException("Invalid data length for single register write");
                            }

                            mMaster.WriteSingleRegister(byte.Parse(block.DeviceAddress), ushort.Parse(block.StartAddress), writtenData[0]);
                        }
                        else
                        {
                            var writtenData = ConvertToUintArray(writeData);
                            if (writtenData.Length != 1)
                            {
                                throw new IOException("Invalid data length for single register write");
                            }
                            mMaster.WriteSingleRegister32(byte.Parse(block.DeviceAddress), ushort.Parse(block.StartAddress), writtenData[0]);
                        }
                        RxCount++;
                        Log.WriteDebug($"Rx DeviceAddr: {block.DeviceAddress} FC: {block.Function} Start: {block.StartAddress}");
                        if (RxReceived != null)
                        {
                            RxReceived(this, EventArgs.Empty);
                        }
                        break;
                    case "5":
                    case "05":
                        Log.WriteDebug($"Tx DeviceAddr: {block.DeviceAddress} FC: {block.Function} Start: {block.StartAddress} Length: {block.Length}");

                        if (TxSend != null)
                        {
                            TxSend(this, EventArgs.Empty);
                        }
                        TxCount++;
                        // As with function 06, exactly one coil is accepted. Other counts throw
                        // IOException and are counted as an error.
                        var writeCoilData = mDataItems.GetCoilData(ushort.Parse(block.StartAddress), ushort.Parse(block.Length));
                        if (writeCoilData.Length != 1)
                        {
                            throw new IOException("Invalid data length for single register write");
                        }
                        mMaster.WriteSingleCoil(byte.Parse(block.DeviceAddress), ushort.Parse(block.StartAddress), writeCoilData[0]);
                        RxCount++;
                        Log.WriteDebug($"Rx DeviceAddr: {block.DeviceAddress} FC: {block.Function} Start: {block.StartAddress}");
                        if (RxReceived != null)
                        {
                            RxReceived(this, EventArgs.Empty);
                        }
                        break;
                    case "8":
                    case "08":
                        Log.WriteDebug($"Tx DeviceAddr: {block.DeviceAddress} FC: {block.Function} Start: {block.StartAddress} Length: {block.Length}");

                        if (TxSend != null)
                        {
                            TxSend(this, EventArgs.Empty);
                        }
                        TxCount++;
                        // Only the first 16-bit value of the data is sent. Fewer than two bytes
                        // make First() throw InvalidOperationException, which lands in the
                        // connection catch below.
                        var queryData = mDataItems.GetNativeData(ushort.Parse(block.StartAddress), ushort.Parse(block.Length), block.RegisterSize);
                        // Diagnostics are only sent through a serial master. On TCP nothing goes
                        // out, yet the counters and events below still report a sent and a
                        // received block.
                        if (mMaster is IModbusSerialMaster serialMaster)
                        {
                            serialMaster.ReturnQueryData(byte.Parse(block.DeviceAddress), ConvertToShortArray(queryData).First());
                        }

                        RxCount++;
                        Log.WriteDebug($"Rx DeviceAddr: {block.DeviceAddress} FC: {block.Function} Start: {block.StartAddress}");
                        if (RxReceived != null)
                        {
                            RxReceived(this, EventArgs.Empty);
                        }
                        break;
                    case "15":
                        Log.WriteDebug($"Tx DeviceAddr: {block.DeviceAddress} FC: {block.Function} Start: {block.StartAddress} Length: {block.Length}");

                        if (TxSend != null)
                        {
                            TxSend(this, EventArgs.Empty);
                        }
                        TxCount++;
                        var writeCoilsData = mDataItems.GetCoilData(ushort.Parse(block.StartAddress), ushort.Parse(block.Length));
                        mMaster.WriteMultipleCoils(byte.Parse(block.DeviceAddress), ushort.Parse(block.StartAddress), writeCoilsData);
                        RxCount++;
                        Log.WriteDebug($"Rx DeviceAddr: {block.DeviceAddress} FC: {block.Function} Start: {block.StartAddress} Coil count: {writeCoilsData.Length}");
                        if (RxReceived != null)
                        {
                            RxReceived(this, EventArgs.Empty);
                        }
                        break;
                    case "16":
                        Log.WriteDebug($"Tx DeviceAddr: {block.DeviceAddress} FC: {block.Function} Start: {block.StartAddress} Length: {block.Length}");
                        if (TxSend != null)
                        {
                            TxSend(this, EventArgs.Empty);
                        }
                        TxCount++;
                        var writeMultRegData = mDataItems.GetNativeData(ushort.Parse(block.StartAddress), ushort.Parse(block.Length), block.RegisterSize);
                        // With RegisterSize 16 the data goes out as big-endian 16-bit words; with
                        // any other size it goes out as 32-bit values from ConvertToUintArray.
                        if (block.RegisterSize == 16)
                        {
                            mMaster.WriteMultipleRegisters(byte.Parse(block.DeviceAddress), ushort.Parse(block.StartAddress), ConvertToShortArray(writeMultRegData));
                        }
                        else
                        {
                            mMaster.WriteMultipleRegisters32(byte.Parse(block.DeviceAddress), ushort.Parse(block.StartAddress), ConvertToUintArray(writeMultRegData));
                        }
                        RxCount++;
                        Log.WriteDebug($"Rx DeviceAddr: {block.DeviceAddress} FC: {block.Function} Start: {block.StartAddress}");
                        if (RxReceived != null)
                        {
                            RxReceived(this, EventArgs.Empty);
                        }
                        break;
                }
            }
            catch (TimeoutException)
            {
                // Each catch records the message, logs it, counts one error and raises
                // ErrorOccurred. LastErrorMessage is overwritten by each failure and is not
                // cleared on success here.
                LastErrorMessage = "Block with function " + block.Function + " is timed out";
                Log.WriteDebug(LastErrorMessage);
                ErrCount++;
                if (ErrorOccurred != null)
                {
                    ErrorOccurred(this, EventArgs.Empty);
                }
            }
            catch (IOException iox)
            {
                LastErrorMessage = "Block with function " + block.Function + " gives an IOException: " + iox.Message;
                Log.WriteDebug(LastErrorMessage);
                ErrCount++;
                if (ErrorOccurred != null)
                {
                    ErrorOccurred(this, EventArgs.Empty);
                }
            }
            catch (SlaveException sx)
            {
                // The slave exception code is printed in hex; code 2 appears as 0x2.
                LastErrorMessage = $"Block with function {block.Function} gives an SlaveException: 0x{sx.SlaveExceptionCode:X}";
                Log.WriteDebug(LastErrorMessage);
                ErrCount++;
                if (ErrorOccurred != null)
                {
                    ErrorOccurred(this, EventArgs.Empty);
                }
            }
            catch (InvalidOperationException)
            {
                // Reported as a missing connection, although this catch takes any
                // InvalidOperationException raised inside the block.
                LastErrorMessage = "Block with function " + block.Function + " does not have a connection";
                Log.WriteDebug(LastErrorMessage);
                ErrCount++;
                if (ErrorOccurred != null)
                {
                    ErrorOccurred(this, EventArgs.Empty);
                }
            }
        }

        /// <summary>
        /// Update local holding registers buffer with received data
        /// </summary>
        /// <param name="registers">array of registers</param>
        /// <param name="data">The received data</param>
        /// <param name="dataOffset">The starting address of the block</param>
        /// <param name="registerSize">The size of the registers which are received</param>
        private static void UpdateRegisters(ref byte[] registers, byte[] data, ushort dataOffset, byte registerSize)
        {
            // Check if array must be extended
            if (data.Length + (dataOffset * registerSize / 8) >= registers.Length)
            {
                // The start position is dataOffset * registerSize / 8, the byte address of the
                // first register. Offset 4 gives 8 for 16-bit blocks and 16 for 32-bit blocks. With
                // offset 8, 32-bit registers and 8 received bytes, the buffer grows to 40. The >=
                // test also resizes when the length already fits exactly, which keeps the size. The
                // buffer only grows, and earlier bytes are kept.
                Array.Resize<byte>(ref registers, data.Length + (dataOffset * registerSize / 8));
            }

            // Copy data
            for (var index = dataOffset * registerSize / 8; index < (data.Length + (dataOffset * registerSize / 8)); index++)
            {
                // Only the received range is overwritten; bytes written by other blocks stay as
                // they were.
                registers[index] = data[index - (dataOffset * registerSize / 8)];
            }
        }

        /// <summary>
        /// Update the coils buffer with receive data
        /// </summary>
        /// <param name="coils">array of coils</param>
        /// <param name="data">The received data</param>
        /// <param name="dataOffset">The starting address of the block</param>
        private void UpdateCoils(ref bool[] coils, bool[] data, ushort dataOffset)
        {
            // Check if array must be extended
            if (data.Length + dataOffset > coils.Length)
            {
                // Grows to fit and never shrinks. Start 10 with 8 coils gives a length of at least
                // 18, and entries 0 to 9 keep their earlier values.
                Array.Resize(ref coils, data.Length + dataOffset);
            }

            // Copy data
            for (var index = dataOffset; index < (data.Length + dataOffset); index++)
            {
                coils[index] = data[index - dataOffset];
            }
        }

        /// <summary>
        /// Calculate the data size of a modbus block
        /// </summary>
        /// <param name="length">The configured length</param>
        /// <param name="registerSize">The size of the registers</param>
        /// <param name="modbusFunction">The modbus function</param>
        /// <returns>The block length</returns>
        public static int CalculateBlockLength(short length, byte registerSize, int modbusFunction)
        {
            // Both branches return the configured length unchanged, so 10 stays 10 for coils and
            // registers alike; registerSize does not affect the result.
            if (ModbusFunction.IsFunctionCoil(modbusFunction))
            {
                return length;
            }
            else
            {
                return length;
            }
        }

        /// <summary>
        /// Convert <see cref="ushort"/> array to a byte array
        /// </summary>
        /// <param name="data">array of <see cref="ushort"/></param>
        /// <returns>Byte array</returns>
        public static byte[] ConvertToByteArray(ushort[] data)
        {
            // Each value is stored high byte first, so 0x1234 becomes 0x12, 0x34, and n values
            // give 2n bytes.
            var array = new byte[data.Length * 2];
            for (var index = 0; index < data.Length; index++)
            {
                array[index * 2] = (byte)(data[index] >> 8);
                array[index * 2 + 1] = (byte)(data[index]);
            }
            return array;
        }

        /// <summary>
        /// Convert <see cref="uint"/> array to a byte array
        /// </summary>
        /// <param name="data">array of <see cref="uint"/></param>
        /// <returns>Byte array</returns>
        private byte[] ConvertToByteArray(uint[] data)
        {
            // Each value is stored low word first, each word high byte first: 0x11223344 becomes
            // 0x33, 0x44, 0x11, 0x22.
            var array = new byte[data.Length * 4];
            for (var index = 0; index < data.Length; index++)
            {
                array[index * 4] = (byte)(data[index] >> 8);
                array[index * 4 + 1] = (byte)(data[index]);
                array[index * 4 + 2] = (byte)(data[index] >> 24);
                array[index * 4 + 3] = (byte)(data[index] >> 16);
            }
            return array;
        }
        /// <summary>
        /// Convert byte array into a <see cref="ushort"/> array
        /// </summary>
        /// <param name="data">Byte array</param>
        /// <returns><see cref="ushort"/> array</returns>
        public static ushort[] ConvertToShortArray(byte[] data)
        {
            // Reverses ConvertToByteArray(ushort[]): 0x12, 0x34 gives 0x1234. Expects an even byte
            // count; with an odd count the last read goes past the end and throws
            // IndexOutOfRangeException.
            var array = new ushort[data.Length / 2];
            for (var index = 0; index < data.Length; index += 2)
            {
                array[index / 2] = (ushort)((data[index] << 8) | data[index + 1]);
            }
            return array;
        }

        /// <summary>
        /// Convert byte array into a <see cref="uint"/> array
        /// </summary>
        /// <param name="data">Byte array</param>
        /// <returns><see cref="uint"/> array</returns>
        private static uint[] ConvertToUintArray(byte[] data)
        {
            // Works on groups of four bytes. BitConverter reads each group, in machine byte order,
            // from the array ByteOrder2143 returns for that index. The byte count must be a
            // multiple of four.
            var array = new uint[data.Length / 4];
            for (var index = 0; index < data.Length; index += 4)
            {
                array[index / 4] = BitConverter.ToUInt32(data.ByteOrder2143(index), index);
            }

            return array;
        }
    }
}
