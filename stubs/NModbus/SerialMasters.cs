// Stands in for the NModbus.Serial package, which is not served here: RTU and ASCII masters on a
// System.IO.Ports serial port.
using System.IO;
using System.IO.Ports;
using System.Text;

namespace NModbus.Serial
{
    public static class ModbusFactoryExtensions
    {
        /// <summary>
        /// In this stub these methods extend the concrete ModbusFactory and take the SerialPort
        /// directly, whereas NModbus.Serial's CreateRtuMaster and CreateAsciiMaster extend
        /// IModbusFactory.
        /// </summary>
        public static IModbusSerialMaster CreateRtuMaster(this ModbusFactory factory, SerialPort port) => new ModbusRtuMaster(port, factory.Logger);

        public static IModbusSerialMaster CreateAsciiMaster(this ModbusFactory factory, SerialPort port) => new ModbusAsciiMaster(port, factory.Logger);
    }

    /// <summary>RTU: address, PDU and CRC-16 as binary bytes.</summary>
    internal class ModbusRtuMaster : ModbusMaster
    {
        private readonly SerialPort mPort;

        public ModbusRtuMaster(SerialPort port, IModbusLogger? logger) : base(logger)
        {
            mPort = port;
        }

        internal static ushort Crc16(byte[] data, int length)
        {
            ushort crc = 0xFFFF;
            for (var i = 0; i < length; i++)
            {
                crc ^= data[i];
                for (var bit = 0; bit < 8; bit++)
                {
                    crc = (crc & 1) != 0 ? (ushort)((crc >> 1) ^ 0xA001) : (ushort)(crc >> 1);
                }
            }
            return crc;
        }

        protected override byte[] Exchange(byte slaveAddress, byte[] pdu)
        {
            var frame = new byte[pdu.Length + 3];
            frame[0] = slaveAddress;
            pdu.CopyTo(frame, 1);
            var crc = Crc16(frame, pdu.Length + 1);
            frame[^2] = (byte)crc;
            frame[^1] = (byte)(crc >> 8);
            mPort.DiscardInBuffer();
            mPort.Write(frame, 0, frame.Length);
            LogFrame("TX", frame, frame.Length);

            mPort.ReadTimeout = ReadTimeout;
            var answer = new byte[256];
            Read(answer, 0, 3);
            var length = 2 + RemainingLength(answer[1], answer[2]) + 2;
            Read(answer, 3, length - 3);
            LogFrame("RX", answer, length);
            crc = Crc16(answer, length - 2);
            if (answer[length - 2] != (byte)crc || answer[length - 1] != (byte)(crc >> 8))
            {
                throw new IOException("Answer has a wrong CRC");
            }
            return answer[1..(length - 2)];
        }

        private void Read(byte[] buffer, int offset, int count)
        {
            while (count > 0)
            {
                var n = mPort.Read(buffer, offset, count);
                offset += n;
                count -= n;
            }
        }
    }

    /// <summary>ASCII: ':' then address, PDU and LRC in hex, then CR LF.</summary>
    internal class ModbusAsciiMaster : ModbusMaster
    {
        private readonly SerialPort mPort;

        public ModbusAsciiMaster(SerialPort port, IModbusLogger? logger) : base(logger)
        {
            mPort = port;
        }

        private static byte Lrc(byte[] data, int length) => (byte)-data.Take(length).Sum(b => b);

        protected override byte[] Exchange(byte slaveAddress, byte[] pdu)
        {
            var message = new[] { slaveAddress }.Concat(pdu).ToArray();
            var frame = Encoding.ASCII.GetBytes($":{Convert.ToHexString(message)}{Lrc(message, message.Length):X2}\r\n");
            mPort.DiscardInBuffer();
            mPort.Write(frame, 0, frame.Length);
            LogFrame("TX", frame, frame.Length);

            mPort.ReadTimeout = ReadTimeout;
            mPort.Encoding = Encoding.ASCII;
            var line = mPort.ReadTo("\n").TrimEnd('\r');
            LogFrame("RX", Encoding.ASCII.GetBytes(line), line.Length);
            byte[] answer;
            try
            {
                answer = Convert.FromHexString(line.TrimStart(':'));
            }
            catch (FormatException e)
            {
                throw new IOException("Answer is not an ASCII frame", e);
            }
            if (!line.StartsWith(':') || answer.Length < 3 || Lrc(answer, answer.Length - 1) != answer[^1])
            {
                throw new IOException("Answer has a wrong LRC");
            }
            return answer[1..^1];
        }
    }
}
