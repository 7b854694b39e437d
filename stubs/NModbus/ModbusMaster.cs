// Stands in for the NModbus package, which is not served here: the members ModbusTool calls,
// speaking Modbus on the wire.
using System.IO;
using System.Net.Sockets;

namespace NModbus
{
    /// <summary>
    /// Only Trace is declared in this stub; NModbus's LoggingLevel also has Debug, Information,
    /// Warning, Error and Critical.
    /// </summary>
    public enum LoggingLevel { Trace }

    public interface IModbusLogger
    {
        void Log(LoggingLevel level, string message);
        bool ShouldLog(LoggingLevel level);
    }

    /// <summary>
    /// NModbus's IModbusTransport carries further settings, such as WriteTimeout and
    /// WaitToRetryMilliseconds, that this stub leaves out.
    /// </summary>
    public interface IModbusTransport
    {
        /// <summary>Milliseconds to wait for a whole answer.</summary>
        int ReadTimeout { get; set; }

        /// <summary>How many times a timed-out request is sent again.</summary>
        int Retries { get; set; }
    }

    /// <summary>
    /// Only the calls ModbusTool makes are declared here. NModbus's IModbusMaster also has
    /// ReadWriteMultipleRegisters and Async forms of the reads and writes.
    /// </summary>
    public interface IModbusMaster
    {
        IModbusTransport Transport { get; }
        bool[] ReadCoils(byte slaveAddress, ushort startAddress, ushort numberOfPoints);
        bool[] ReadInputs(byte slaveAddress, ushort startAddress, ushort numberOfPoints);
        ushort[] ReadHoldingRegisters(byte slaveAddress, ushort startAddress, ushort numberOfPoints);
        ushort[] ReadInputRegisters(byte slaveAddress, ushort startAddress, ushort numberOfPoints);
        void WriteSingleCoil(byte slaveAddress, ushort coilAddress, bool value);
        void WriteSingleRegister(byte slaveAddress, ushort registerAddress, ushort value);
        void WriteMultipleCoils(byte slaveAddress, ushort startAddress, bool[] data);
        void WriteMultipleRegisters(byte slaveAddress, ushort startAddress, ushort[] data);
    }

    public interface IModbusSerialMaster : IModbusMaster
    {
        /// <summary>Diagnostics (08), sub-function 0: true when the device echoes the data.</summary>
        bool ReturnQueryData(byte slaveAddress, ushort data);
    }

    /// <summary>The device answered with an exception response.</summary>
    public class SlaveException : Exception
    {
        public SlaveException(byte functionCode, byte slaveExceptionCode)
            : base($"Function {functionCode} answered with exception code {slaveExceptionCode}")
        {
            SlaveExceptionCode = slaveExceptionCode;
        }

        public byte SlaveExceptionCode { get; }
    }

    public class ModbusFactory
    {
        /// <summary>
        /// functionServices is ignored in this stub, whereas NModbus's factory registers the
        /// function services it is given.
        /// </summary>
        public ModbusFactory(object? functionServices = null, bool isLoggingEnabled = false, IModbusLogger? logger = null)
        {
            Logger = isLoggingEnabled ? logger : null;
        }

        internal IModbusLogger? Logger { get; }

        /// <summary>A Modbus TCP master on the stream of a connected client.</summary>
        public IModbusMaster CreateMaster(TcpClient client) => new ModbusTcpMaster(client.GetStream(), Logger);
    }

    /// <summary>
    /// Builds the request PDUs and reads the answers; a subclass frames them for its transport.
    /// </summary>
    public abstract class ModbusMaster : IModbusSerialMaster, IModbusTransport
    {
        private readonly IModbusLogger? mLogger;

        protected ModbusMaster(IModbusLogger? logger)
        {
            mLogger = logger;
        }

        public IModbusTransport Transport => this;
        public int ReadTimeout { get; set; } = 1000;
        public int Retries { get; set; } = 3;

        /// <summary>Sends one request PDU to a slave and gives back the answer's PDU.</summary>
        protected abstract byte[] Exchange(byte slaveAddress, byte[] pdu);

        protected void LogFrame(string direction, byte[] frame, int length)
        {
            if (mLogger != null && mLogger.ShouldLog(LoggingLevel.Trace))
            {
                mLogger.Log(LoggingLevel.Trace, $"{direction}: {BitConverter.ToString(frame, 0, length).Replace('-', ' ')}");
            }
        }

        /// <summary>Length of the answer PDU after its function code, from the bytes read so far.</summary>
        protected static int RemainingLength(byte function, byte nextByte) =>
            (function & 0x80) != 0 ? 1 : function <= 4 ? 1 + nextByte : 4;

        private byte[] Request(byte slaveAddress, params byte[] pdu)
        {
            // This stub resends at once after a timeout, whereas NModbus's transport waits
            // WaitToRetryMilliseconds before a retry.
            for (var attempt = 0; ; attempt++)
            {
                try
                {
                    var answer = Exchange(slaveAddress, pdu);
                    if (answer[0] == (pdu[0] | 0x80))
                    {
                        throw new SlaveException(pdu[0], answer[1]);
                    }
                    if (answer[0] != pdu[0])
                    {
                        throw new IOException($"Answer has function {answer[0]}, request had {pdu[0]}");
                    }
                    return answer;
                }
                catch (TimeoutException) when (attempt < Retries)
                {
                }
            }
        }

        private static byte Hi(int value) => (byte)(value >> 8);
        private static byte Lo(int value) => (byte)value;

        private bool[] ReadBits(byte function, byte slaveAddress, ushort startAddress, ushort numberOfPoints)
        {
            var answer = Request(slaveAddress, function, Hi(startAddress), Lo(startAddress), Hi(numberOfPoints), Lo(numberOfPoints));
            return Enumerable.Range(0, numberOfPoints).Select(i => (answer[2 + i / 8] & (1 << (i % 8))) != 0).ToArray();
        }

        private ushort[] ReadWords(byte function, byte slaveAddress, ushort startAddress, ushort numberOfPoints)
        {
            var answer = Request(slaveAddress, function, Hi(startAddress), Lo(startAddress), Hi(numberOfPoints), Lo(numberOfPoints));
            return Enumerable.Range(0, numberOfPoints).Select(i => (ushort)(answer[2 + 2 * i] << 8 | answer[3 + 2 * i])).ToArray();
        }

        public bool[] ReadCoils(byte slaveAddress, ushort startAddress, ushort numberOfPoints) => ReadBits(1, slaveAddress, startAddress, numberOfPoints);
        public bool[] ReadInputs(byte slaveAddress, ushort startAddress, ushort numberOfPoints) => ReadBits(2, slaveAddress, startAddress, numberOfPoints);
        public ushort[] ReadHoldingRegisters(byte slaveAddress, ushort startAddress, ushort numberOfPoints) => ReadWords(3, slaveAddress, startAddress, numberOfPoints);
        public ushort[] ReadInputRegisters(byte slaveAddress, ushort startAddress, ushort numberOfPoints) => ReadWords(4, slaveAddress, startAddress, numberOfPoints);

        public void WriteSingleCoil(byte slaveAddress, ushort coilAddress, bool value) =>
            Request(slaveAddress, 5, Hi(coilAddress), Lo(coilAddress), (byte)(value ? 0xFF : 0), 0);

        public void WriteSingleRegister(byte slaveAddress, ushort registerAddress, ushort value) =>
            Request(slaveAddress, 6, Hi(registerAddress), Lo(registerAddress), Hi(value), Lo(value));

        public void WriteMultipleCoils(byte slaveAddress, ushort startAddress, bool[] data)
        {
            var packed = new byte[(data.Length + 7) / 8];
            for (var i = 0; i < data.Length; i++)
            {
                if (data[i]) packed[i / 8] |= (byte)(1 << (i % 8));
            }
            Request(slaveAddress, new byte[] { 15, Hi(startAddress), Lo(startAddress), Hi(data.Length), Lo(data.Length), (byte)packed.Length }.Concat(packed).ToArray());
        }

        public void WriteMultipleRegisters(byte slaveAddress, ushort startAddress, ushort[] data) =>
            Request(slaveAddress, new byte[] { 16, Hi(startAddress), Lo(startAddress), Hi(data.Length), Lo(data.Length), (byte)(data.Length * 2) }
                .Concat(data.SelectMany(v => new[] { Hi(v), Lo(v) })).ToArray());

        public bool ReturnQueryData(byte slaveAddress, ushort data)
        {
            var answer = Request(slaveAddress, 8, 0, 0, Hi(data), Lo(data));
            return answer[1] == 0 && answer[2] == 0 && answer[3] == Hi(data) && answer[4] == Lo(data);
        }
    }

    /// <summary>Modbus TCP: each PDU behind an MBAP header.</summary>
    internal class ModbusTcpMaster : ModbusMaster
    {
        private readonly NetworkStream mStream;
        private ushort mTransactionId;

        public ModbusTcpMaster(NetworkStream stream, IModbusLogger? logger) : base(logger)
        {
            mStream = stream;
        }

        protected override byte[] Exchange(byte slaveAddress, byte[] pdu)
        {
            mTransactionId++;
            var frame = new byte[] { (byte)(mTransactionId >> 8), (byte)mTransactionId, 0, 0, (byte)((pdu.Length + 1) >> 8), (byte)(pdu.Length + 1), slaveAddress }
                .Concat(pdu).ToArray();
            mStream.Write(frame, 0, frame.Length);
            LogFrame("TX", frame, frame.Length);

            var header = ReadExactly(7, Environment.TickCount64 + ReadTimeout);
            var length = header[4] << 8 | header[5];
            if (length < 2)
            {
                throw new IOException($"Invalid MBAP length {length}");
            }
            var answer = ReadExactly(length - 1, Environment.TickCount64 + ReadTimeout);
            LogFrame("RX", header.Concat(answer).ToArray(), 6 + length);
            if ((header[0] << 8 | header[1]) != mTransactionId)
            {
                throw new IOException($"Answer has transaction id {header[0] << 8 | header[1]}, request had {mTransactionId}");
            }
            return answer;
        }

        private byte[] ReadExactly(int count, long deadline)
        {
            var buffer = new byte[count];
            for (var read = 0; read < count;)
            {
                var left = deadline - Environment.TickCount64;
                if (left <= 0)
                {
                    throw new TimeoutException("No whole answer within the read timeout");
                }
                mStream.ReadTimeout = (int)left;
                int n;
                try
                {
                    n = mStream.Read(buffer, read, count - read);
                }
                catch (IOException e) when (e.InnerException is SocketException { SocketErrorCode: SocketError.TimedOut })
                {
                    throw new TimeoutException("No whole answer within the read timeout", e);
                }
                if (n == 0)
                {
                    throw new IOException("The connection was closed");
                }
                read += n;
            }
            return buffer;
        }
    }
}
