/*
 * Tests the Modbus master over TCP against a device on a free local port, checking read values,
 * written values read back, logged frames, connection state, polling, reconnection and error
 * messages. TcpDevice starts that device once for the whole class, so every test shares it, and
 * data written by one test stays on the device for the others. The Run helper builds a master with
 * one block, starts it, waits for two answers or an error, stops it and returns the items. Tests
 * that need several blocks, a different device or their own counters build the master themselves.
 */
using System.Net;
using System.Net.Sockets;
using ModbusTool.Communication;
using ModbusTool.Models;
using Xunit;

namespace ModbusTool.Tests
{
    public sealed class TcpDevice : IDisposable
    {
        /// <summary>
        /// Connection string in the "TCPIP:host:port" form that StandIn.Master takes.
        /// </summary>
        public readonly string Connection;
        private readonly StandIn mDevice;

        public TcpDevice()
        {
            var port = StandIn.FreePort();
            Connection = $"TCPIP:127.0.0.1:{port}";
            mDevice = StandIn.Device("tcp", port.ToString());
            // The probe connection ensures the device accepts connections before any test starts,
            // and the using closes it at once; without the probe, the first test could start
            // before the device listens.
            StandIn.WaitFor(() =>
            {
                try { using var client = new TcpClient("127.0.0.1", port); return true; }
                catch (SocketException) { return false; }
            });
        }

        public void Dispose() => mDevice.Dispose();
    }

    public class TcpJobTests : IClassFixture<TcpDevice>
    {
        private readonly TcpDevice mDevice;

        public TcpJobTests(TcpDevice device) => mDevice = device;

        /// <summary>
        /// Runs one block until it has been answered twice, then stops: the values of the first
        /// answer are set before the second, and a write block sends its values twice.
        /// </summary>
        private DataItemList Run(string function, string start, string length, byte registerSize = 16, EDataType dataType = EDataType.Short,
            Action<DataItemList>? edit = null)
        {
            var (manager, items) = StandIn.Master(mDevice.Connection, function, start, length, registerSize, dataType);
            edit?.Invoke(items);
            manager.Start();
            // An ErrCount above zero ends the wait early, so the assert below reports the error
            // message.
            StandIn.WaitFor(() => manager.RxCount >= 2 || manager.ErrCount > 0);
            manager.Stop();
            Assert.Null(manager.LastErrorMessage);
            return items;
        }

        /// <summary>
        /// Only items with IsNativeValue are kept, in item order.
        /// </summary>
        private static object?[] Values(DataItemList items) => items.Where(i => i.IsNativeValue).Select(i => i.Value).ToArray();

        [Fact]
        public void ConnectReadAndDisconnectWithFramesLogged()
        {
            var (manager, _) = StandIn.Master(mDevice.Connection, "03", "0", "1");
            var states = new System.Collections.Concurrent.ConcurrentBag<EConnectionState>();
            // The handler reads ConnectionState when the event fires; the ConcurrentBag lets it
            // add from whatever thread raises the event.
            manager.ConnectionStateChanged += (_, _) => states.Add(manager.ConnectionState);
            manager.Start();
            StandIn.WaitFor(() => manager.RxCount >= 1);
            manager.Stop();
            Assert.Equal(EConnectionState.Disconnected, manager.ConnectionState);
            Assert.Contains(EConnectionState.Connected, states);

            // Each frame is logged through NModbusLogger: the first request and its answer.
            var log = StandIn.LogFile();
            // Modbus TCP request: transaction 00 01, protocol 00 00, length 6, unit 01, function
            // 03, start 0, count 1; the answer has length 5, byte count 2 and value 0x03E8 = 1000,
            // which is holding register 0.
            Assert.Contains(" TX: 00 01 00 00 00 06 01 03 00 00 00 01" + Environment.NewLine, log);
            Assert.Contains(" RX: 00 01 00 00 00 05 01 03 02 03 E8" + Environment.NewLine, log);
        }

        [Fact]
        public void ReadCoilsAndDiscreteInputs()
        {
            // The device holds coil i as i % 3 == 0 and input i as i % 2 == 1.
            Assert.Equal(new object[] { true, false, false, true }, Values(Run("01", "9", "4", 8, EDataType.Bit)));
            // Coils 9..12 give 9%3=0 true, then false, false, and 12%3=0 true; inputs 4..6 give
            // false, 5%2=1 true, false.
            Assert.Equal(new object[] { false, true, false }, Values(Run("02", "4", "3", 8, EDataType.Bit)));
        }

        [Theory]
        // The device holds holding register i as 1000 + i and input register i as 2000 + i.
        [InlineData("03", 16, EDataType.Short, 2, 1002)]
        [InlineData("04", 16, EDataType.Integer, 4, 2004)]
        [InlineData("03", 16, EDataType.Double, 0, 1000)]
        // A 32-bit value shows the same as the 16-bit read of the same two registers.
        [InlineData("03", 32, EDataType.Integer, 6, 1006)]
        [InlineData("04", 32, EDataType.Float, 0, 2000)]
        public void ReadRegisters(string function, byte registerSize, EDataType dataType, int start, int firstRegister)
        {
            // Four consecutive register values as long, so the shifts below cannot overflow.
            var words = Enumerable.Range(firstRegister, 4).Select(w => (long)w).ToArray();
            // The first register is the high word; for example, function 04 from address 4 as
            // Integer gives 2004 << 16 | 2005 = 131336149.
            object expected = dataType switch
            {
                EDataType.Short => (object)(short)words[0],
                EDataType.Integer => (int)(words[0] << 16 | words[1]),
                EDataType.Float => BitConverter.Int32BitsToSingle((int)(words[0] << 16 | words[1])),
                _ => BitConverter.Int64BitsToDouble(words[0] << 48 | words[1] << 32 | words[2] << 16 | words[3]),
            };
            // Four 16-bit registers or two 32-bit registers both cover the eight bytes a Double
            // needs.
            var items = Run(function, start.ToString(), registerSize == 16 ? "4" : "2", registerSize, dataType);
            Assert.Equal(expected, Values(items)[0]);
        }

        [Fact]
        public void TwoAdjacentBlocksKeepTheirOwnRegisters()
        {
            // The block is shortened to 2..5 and a second block covers 6..9; the items from the
            // original length 8 must then show 1002..1009, each block filling only its own part.
            var (manager, items) = StandIn.Master(mDevice.Connection, "03", "2", "8");
            manager.Configuration.CommBlocks[0].Length = "4";
            manager.Configuration.CommBlocks.Add(new CommBlockConfiguration { Function = "03", StartAddress = "6", Length = "4", PollRate = 100 });
            manager.Start();
            // Four answers in total, counted across both blocks.
            StandIn.WaitFor(() => manager.RxCount >= 4 || manager.ErrCount > 0);
            manager.Stop();
            Assert.Equal(Enumerable.Range(1002, 8).Select(v => (object)(short)v), Values(items));
        }

        [Fact]
        public void WriteCoils()
        {
            // Values may be strings or bools; "True", "0" and "1" are all converted.
            Run("05", "1", "1", 8, EDataType.Bit, edit: items => items[0].Value = "True");
            Run("15", "20", "3", 8, EDataType.Bit, edit: items => { items[0].Value = true; items[1].Value = "0"; items[2].Value = "1"; });
            // Coil 0 keeps the device's 0%3=0 true, coil 1 was written true, and coil 2 is false.
            Assert.Equal(new object[] { true, true, false }, Values(Run("01", "0", "3", 8, EDataType.Bit)));
            Assert.Equal(new object[] { true, false, true }, Values(Run("01", "20", "3", 8, EDataType.Bit)));
        }

        [Fact]
        public void WriteRegisters()
        {
            Run("06", "30", "1", edit: items => items[0].Value = "-1234");
            Run("16", "40", "2", dataType: EDataType.Integer, edit: items => items[0].Value = 123456789);
            Run("06", "50", "1", 32, EDataType.Float, items => items[0].Value = 2.5f);
            Run("16", "60", "2", 32, EDataType.Double, items => items[0].Value = 1.5);

            Assert.Equal(new object[] { (short)-1234 }, Values(Run("03", "30", "1")));
            // 123456789 is 0x075BCD15: high word 0x075B = 1883 and low word 0xCD15 = 52501, which
            // as a short is -13035; unchecked allows that cast.
            Assert.Equal(new object[] { (short)(123456789 >> 16), unchecked((short)(123456789 & 0xFFFF)) }, Values(Run("03", "40", "2")));
            // A 32-bit write lands in the order that a 16-bit read shows.
            Assert.Equal(new object[] { 2.5f }, Values(Run("03", "50", "2", 16, EDataType.Float)));
            Assert.Equal(new object[] { 1.5 }, Values(Run("03", "60", "4", 16, EDataType.Double)));

            // A value that does not convert is an error, and nothing is written.
            var (manager, items) = StandIn.Master(mDevice.Connection, "16", "70", "2");
            items[0].Value = "7";
            items[2].Value = "abc";
            manager.Start();
            // No answer comes, so the wait is on sent requests.
            StandIn.WaitFor(() => manager.TxCount >= 2);
            manager.Stop();
            Assert.StartsWith("Block with function 16 gives an IOException: ", manager.LastErrorMessage);
            Assert.Equal(0, manager.RxCount);
            // The device defaults 1000+70 and 1000+71 show that the valid "7" was not sent either.
            Assert.Equal(new object[] { (short)1070, (short)1071 }, Values(Run("03", "70", "2")));
        }

        [Fact]
        public void PollWakesTheRunnerBeforePollRate()
        {
            var (manager, _) = StandIn.Master(mDevice.Connection, "03", "0", "1");
            // With a poll rate of 60000, a second answer within the 2000 passed to WaitFor can
            // only come from Poll().
            manager.Configuration.CommBlocks[0].PollRate = 60000;
            manager.Start();
            StandIn.WaitFor(() => manager.RxCount == 1);
            manager.Poll();
            StandIn.WaitFor(() => manager.RxCount == 2, 2000);
            manager.Stop();
        }

        [Fact]
        public void PollingResumesWhenTheDeviceComesBack()
        {
            // This test uses its own port and device instead of the fixture, so it can stop the
            // device and start it again.
            var port = StandIn.FreePort();
            var (manager, _) = StandIn.Master($"TCPIP:127.0.0.1:{port}", "03", "0", "1");
            using (StandIn.Device("tcp", port.ToString()))
            {
                manager.Start();
                StandIn.WaitFor(() => manager.RxCount >= 1);
            }
            // Disposing the first device drops the link; RxCount is recorded before a new device
            // opens on the same port, and the manager must reconnect without a restart.
            StandIn.WaitFor(() => manager.ConnectionState == EConnectionState.Disconnected);
            var received = manager.RxCount;
            using (StandIn.Device("tcp", port.ToString()))
            {
                StandIn.WaitFor(() => manager.RxCount > received);
                manager.Stop();
            }
        }

        [Fact]
        public void StartRightAfterStopRunsOneConnectLoop()
        {
            // Port 0 lets the OS choose a port; the listener accepts nothing until the end, so
            // every connection waits in its backlog, where Pending counts it.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var connection = new TcpConnection();
            var connected = 0;
            connection.Connected += (_, _) => Interlocked.Increment(ref connected);
            connection.Start(IPAddress.Loopback, ((IPEndPoint)listener.LocalEndpoint).Port);
            StandIn.WaitFor(() => connected == 1);
            connection.Stop();
            connection.Start(IPAddress.Loopback, ((IPEndPoint)listener.LocalEndpoint).Port);
            StandIn.WaitFor(() => connected == 2);
            // The pause gives any extra connect loop left over from the first Start time to make a
            // further connection before they are counted.
            Thread.Sleep(1000);
            var accepted = 0;
            while (listener.Pending()) { listener.AcceptTcpClient(); accepted++; }
            connection.Stop();
            listener.Stop();
            // The first connection and one more after the restart.
            Assert.Equal((2, 2), (connected, accepted));
        }

        [Fact]
        public void ErrorsAreCountedWithTheirMessage()
        {
            // Registers 95..104; the device answers with Modbus exception code 2, illegal data
            // address.
            var (manager, _) = StandIn.Master(mDevice.Connection, "03", "95", "10");
            manager.Start();
            StandIn.WaitFor(() => manager.ErrCount >= 1);
            manager.Stop();
            Assert.Equal("Block with function 03 gives an SlaveException: 0x2", manager.LastErrorMessage);
            Assert.Equal(0, manager.RxCount);

            // This listener accepts connections into its backlog but never answers, so with
            // timeOut 300 the request times out, which gives a different message from an exception
            // answer.
            var silent = new TcpListener(IPAddress.Loopback, 0);
            silent.Start();
            var (timedOut, _) = StandIn.Master($"TCPIP:127.0.0.1:{((IPEndPoint)silent.LocalEndpoint).Port}", "03", "0", "1", timeOut: 300);
            timedOut.Start();
            StandIn.WaitFor(() => timedOut.ErrCount >= 1);
            timedOut.Stop();
            silent.Stop();
            Assert.Equal("Block with function 03 is timed out", timedOut.LastErrorMessage);
        }
    }
}
