using ModbusTool.Communication;
using ModbusTool.Models;
using Xunit;

namespace ModbusTool.Tests
{
    public class SerialJobTests
    {
        /// <summary>
        /// Serves a linked port pair's one end with the device stand-in, runs one block on the other
        /// end until it has been answered twice, and gives back its manager.
        /// </summary>
        private static (CommManager, DataItemList) Run(string mode, string function, string start, string length)
        {
            var dir = Directory.CreateTempSubdirectory("modbus-serial").FullName;
            try
            {
                // The using declarations end with the try block, so socat and the device are
                // killed before finally deletes the folder.
                using var pair = StandIn.PortPair($"{dir}/device", $"{dir}/tool");
                StandIn.WaitFor(() => File.Exists($"{dir}/device") && File.Exists($"{dir}/tool"));
                using var device = StandIn.Device(mode, $"{dir}/device");
                // Starting the manager only after the device has opened its end keeps the first
                // request from going to a port nobody reads.
                StandIn.WaitFor(() => device.HasOpen($"{dir}/device"));
                var (manager, items) = StandIn.Master($"{dir}/tool:9600,n,8,1", function, start, length,
                    mode: mode == "ascii" ? EModbusMode.Ascii : EModbusMode.Rtu);
                manager.Start();
                // Two answers show the block was polled again, not just once. An error ends the
                // wait early so the assertions can report it.
                StandIn.WaitFor(() => manager.RxCount >= 2 || manager.ErrCount > 0);
                manager.Stop();
                return (manager, items);
            }
            finally
            {
                Directory.Delete(dir, true);
            }
        }

        [Theory]
        [InlineData("rtu")]
        [InlineData("ascii")]
        public void ReadHoldingRegisters(string mode)
        {
            var (manager, items) = Run(mode, "03", "5", "2");
            Assert.Null(manager.LastErrorMessage);
            Assert.Equal(new object[] { (short)1005, (short)1006 }, items.Where(i => i.IsNativeValue).Select(i => i.Value));
        }

        [Fact]
        public void DiagnosticsReturnQueryData()
        {
            var (manager, _) = Run("rtu", "08", "0", "1");
            Assert.Equal((0, null), (manager.ErrCount, manager.LastErrorMessage));
            Assert.True(manager.TxCount >= 2 && manager.RxCount >= 2);
        }

        [Fact]
        public void APortThatDoesNotExistEndsDisconnected()
        {
            var (manager, _) = StandIn.Master("/nonexistent/port:9600,n,8,1", "03", "0", "1");
            manager.Start();
            // Nothing is awaited here. After 300 ms the manager must have given up on the missing
            // port without sending a frame.
            Thread.Sleep(300);
            Assert.Equal((EConnectionState.Disconnected, 0), (manager.ConnectionState, manager.TxCount));
        }
    }
}
