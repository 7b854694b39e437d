/*
 * Tests that need no device: how DataItem decodes and encodes the four byte orders, how a
 * DataItemList places a block's bytes, how ModbusMasterViewModel saves its selections on Dispose
 * and reloads them, how it reacts to the chosen function, how ConnectionBuilderViewModel keeps its
 * string and fields in step, and that the licence refuses bad keys while the log reaches its file.
 * The view-model tests read and write one settings file per machine. They therefore sit in a
 * collection whose fixture erases that file before and after them. Test parallelization is turned
 * off for the whole assembly, so no two tests touch that file or the shared log at once.
 */
using ModbusTool.Communication;
using ModbusTool.Models;
using ModbusTool.ViewModels;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ModbusTool.Tests
{
    public class ByteOrderTests
    {
        [Fact]
        public void DataItemDecodesTheFourOrdersAndEncodesBack()
        {
            // Decoding the bytes 1, 2, 3, 4 pins down what each order means. 1234 takes the first
            // byte as least significant (0x04030201) and 4321 takes it as most significant
            // (0x01020304). 3412 and 2143 give the two mixed values asserted below.
            var item = new DataItem(EDataType.Integer, 1234);
            item.SetData(0, new byte[] { 1, 2, 3, 4 }, 16);
            Assert.Equal(0x04030201, item.Value1234);
            Assert.Equal(0x01020304, item.Value4321);
            Assert.Equal(0x02010403, item.Value3412);
            Assert.Equal(0x03040102, item.Value2143);

            var values = new object[] { (short)-1234, 123456789, 1.5f, -2.25e10 };
            var types = new[] { EDataType.Short, EDataType.Integer, EDataType.Float, EDataType.Double };
            for (var t = 0; t < types.Length; t++)
            {
                foreach (var order in new[] { 1234, 4321, 3412, 2143 })
                {
                    // Each type and order is written through Value, turned into bytes with GetData
                    // and read back into a fresh item with the same order, so every order must
                    // encode as the exact inverse of how it decodes.
                    var written = new DataItem(types[t], order) { Value = values[t] };
                    var bytes = written.GetData();
                    // A second GetData must give the same bytes. This catches an encoding that
                    // reorders a stored array in place and so flips it again on every call.
                    Assert.Equal(bytes, written.GetData());
                    var read = new DataItem(types[t], order);
                    read.SetData(0, bytes, 16);
                    Assert.Equal(values[t], read.Value);
                }
            }

            // A block's bytes start at the byte address of its start register, as Populate counts.
            var list = new DataItemList();
            // With order 4321 each short reads its high byte first, so the bytes 00 07 give 7 and
            // 00 09 give 9.
            list.Populate("10", "2", EDataType.Short, 16, 4321);
            list.SetData(10, new byte[] { 0, 7, 0, 9 }, 16);
            // The list holds more items than decoded values (the view-model tests expect two items
            // per 16-bit register), so only the IsNativeValue items are compared.
            Assert.Equal(new object[] { (short)7, (short)9 }, list.Where(i => i.IsNativeValue).Select(i => i.Value));
        }
    }

    /// <summary>The settings file is one per machine: these tests share it and erase it after.</summary>
    [CollectionDefinition("Settings")]
    public class SettingsCollection : ICollectionFixture<SettingsCollection>, IDisposable
    {
        /// <summary>
        /// The view-model test writes to this path to hand the view model a broken settings file,
        /// so it has to be the file ModbusToolSettings reads.
        /// </summary>
        public static readonly string SettingsFile = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "ModbusTool", "Settings.mts");

        /// <summary>
        /// Erasing on creation gives the collection's first test the defaults instead of whatever
        /// an earlier run left behind.
        /// </summary>
        public SettingsCollection() => new ModbusToolSettings().EraseSettings();

        /// <summary>
        /// Erasing again at the end leaves no settings from these tests on the machine.
        /// </summary>
        public void Dispose() => new ModbusToolSettings().EraseSettings();
    }

    [Collection("Settings")]
    public class ViewModelTests
    {
        [Fact]
        public void DisposeSavesTheSelectionsAndABrokenFileGivesTheDefaults()
        {
            // Every selection that Dispose saves is moved off its default, which is asserted at
            // the end, so the reload can tell saved values from defaults.
            var vm = new ModbusMasterViewModel();
            vm.ConnectionBuilder.ConnectionString = "TCPIP:127.0.0.1:1502";
            vm.DeviceAddress = "7";
            vm.StartAddress = "20";
            vm.SelectedModbusFunction = vm.ModbusFunctions.Single(f => f.Function == 4);
            vm.RegisterLength = "6";
            vm.SelectedRegSize = 32;
            vm.SelectedDataType = EDataType.Float;
            vm.PollRate = 500;
            vm.ViewNativeOnly = false;
            vm.ShowAllOrderValues = true;
            // Dispose is what writes the settings; the second view model reads them in its
            // constructor.
            vm.Dispose();

            var loaded = new ModbusMasterViewModel();
            Assert.Equal("TCPIP:127.0.0.1:1502", loaded.ConnectionBuilder.ConnectionString);
            Assert.Equal(("7", "20", 4, "6", (byte)32, EDataType.Float, 500, false, true),
                (loaded.DeviceAddress, loaded.StartAddress, loaded.SelectedModbusFunction.Function, loaded.RegisterLength,
                    loaded.SelectedRegSize, loaded.SelectedDataType, loaded.PollRate, loaded.ViewNativeOnly, loaded.ShowAllOrderValues));
            // Six 32-bit registers give 6 × 4 = 24 items, four per register, so the loaded length
            // and size also rebuilt the item list.
            Assert.Equal(6 * 4, loaded.DataItems.Count);

            // A saved function that the saved connection does not offer falls back to 03.
            loaded.ConnectionBuilder.ConnectionString = "COM1:9600,n,8,1";
            // Function 08 is offered only on a serial connection, as the next test checks. It is
            // therefore picked while COM1 is set and then left selected when the string goes back
            // to TCP.
            loaded.SelectedModbusFunction = loaded.ModbusFunctions.Single(f => f.Function == 8);
            loaded.ConnectionBuilder.ConnectionString = "TCPIP:127.0.0.1:1502";
            loaded.Dispose();
            Assert.Equal(3, new ModbusMasterViewModel().SelectedModbusFunction.Function);

            // An XML file cut off mid-tag cannot be read, and the next view model must start from
            // the defaults rather than fail.
            File.WriteAllText(SettingsCollection.SettingsFile, "<ModbusToolSettings><broken");
            var defaults = new ModbusMasterViewModel();
            Assert.Equal("TCPIP:127.0.0.1:502", defaults.ConnectionBuilder.ConnectionString);
            Assert.Equal(("1", "0", 3, "10", (byte)16, EDataType.Short, 200, 1234),
                (defaults.DeviceAddress, defaults.StartAddress, defaults.SelectedModbusFunction.Function, defaults.RegisterLength,
                    defaults.SelectedRegSize, defaults.SelectedDataType, defaults.PollRate, defaults.ConnectionBuilder.SelectedByteOrder));
        }

        [Fact]
        public void TitleCarriesTheVersionAndTheFunctionSetsTheView()
        {
            var main = new MainViewModel();
            // The title carries the assembly version, so this holds for whatever version the build
            // stamps.
            Assert.Equal($"ModbusTool (V{typeof(MainViewModel).Assembly.GetName().Version})", main.Title);
            var vm = main.ModbusMasterViewModel;

            // Function 06 writes a single register. The length is pinned at 1 and locked, read
            // mode is off, and only native values are shown, with no option to change that or to
            // show all orders.
            vm.SelectedModbusFunction = vm.ModbusFunctions.Single(f => f.Function == 6);
            Assert.Equal(("1", false, false, false, true, false),
                (vm.RegisterLength, vm.CanChangeRegisterLength, vm.InReadMode, vm.CanViewNative, vm.ViewNativeOnly, vm.CanShowAllOrderValues));

            // Function 01 reads coils, so the view switches to an 8-bit size and the Bit type, and
            // leaves register mode.
            vm.SelectedModbusFunction = vm.ModbusFunctions.Single(f => f.Function == 1);
            Assert.Equal(((byte)8, EDataType.Bit, false, true, true, false),
                (vm.SelectedRegSize, vm.SelectedDataType, vm.RegisterMode, vm.InReadMode, vm.CanChangeRegisterLength, vm.CanViewNative));

            // Going back to 03 restores 16-bit Short values and the view options that only
            // registers have.
            vm.SelectedModbusFunction = vm.ModbusFunctions.Single(f => f.Function == 3);
            Assert.Equal(((byte)16, EDataType.Short, true, true, true),
                (vm.SelectedRegSize, vm.SelectedDataType, vm.RegisterMode, vm.CanViewNative, vm.CanShowAllOrderValues));

            // A count that the coils allow is cut to what the registers allow.
            vm.SelectedModbusFunction = vm.ModbusFunctions.Single(f => f.Function == 1);
            // 200 is accepted while coils are selected. On 03 it is cut to 125, giving 125 × 2 =
            // 250 items.
            vm.RegisterLength = "200";
            vm.SelectedModbusFunction = vm.ModbusFunctions.Single(f => f.Function == 3);
            Assert.Equal(("125", 125 * 2), (vm.RegisterLength, vm.DataItems.Count));
            // Doubling the register size halves what fits: 125 16-bit registers become 125 / 2 =
            // 62 32-bit ones, rounded down.
            vm.SelectedRegSize = 32;
            Assert.Equal("62", vm.RegisterLength);

            // 247 is the highest address accepted; 248 is refused and the previous value stays.
            vm.DeviceAddress = "247";
            Assert.Equal("247", vm.DeviceAddress);
            vm.DeviceAddress = "248";
            Assert.Equal("247", vm.DeviceAddress);

            Assert.DoesNotContain(vm.ModbusFunctions, f => f.Function == 8);
            // Function 08 joins the list only once the connection string names a serial port.
            vm.ConnectionBuilder.ConnectionString = "COM1:9600,n,8,1";
            Assert.Contains(vm.ModbusFunctions, f => f.Function == 8);
        }
    }

    public class ConnectionBuilderTests
    {
        /// <summary>
        /// Each builder gets its own configuration built from the string, so the tests share no
        /// state.
        /// </summary>
        private static ConnectionBuilderViewModel Builder(string connectionString) =>
            new(new CommunicationConfiguration { Connection = new Connection(connectionString) });

        [Fact]
        public void ConnectionStringAndFieldsFollowEachOther()
        {
            var tcp = Builder("TCPIP:127.0.0.1:502");
            // Changing a field rewrites the connection string, and setting the string updates the
            // fields.
            tcp.TcpPort = 1502;
            Assert.Equal("TCPIP:127.0.0.1:1502", tcp.ConnectionString);
            tcp.ConnectionString = "TCPIP:127.0.0.2:503";
            Assert.Equal(("127.0.0.2", 503, true), (tcp.TcpHostAddress, tcp.TcpPort, tcp.SettingsValid));
            // A host that does not parse as an address makes the settings not valid.
            tcp.TcpHostAddress = "not-an-address";
            Assert.False(tcp.SettingsValid);

            var serial = Builder("TCPIP:127.0.0.1:502");
            var changed = new List<string?>();
            // Every property name raised while the string changes is recorded. Superset only
            // requires the six field names to be among them.
            serial.PropertyChanged += (_, e) => changed.Add(e.PropertyName);
            // This string reads as port COM3, 19200 baud, even parity, 7 data bits and two stop
            // bits.
            serial.ConnectionString = "COM3:19200,e,7,2";
            Assert.Superset(new HashSet<string?> { "SelectedConnectionType", "SelectedCommport", "SelectedBaudRate", "SelectedParity", "SelectedByteSize", "SelectedStopBit" },
                changed.ToHashSet());
            Assert.Equal((EConnectionType.Serial, "COM3", 19200, (System.IO.Ports.Parity?)System.IO.Ports.Parity.Even, 7, (System.IO.Ports.StopBits?)System.IO.Ports.StopBits.Two, true),
                (serial.SelectedConnectionType, serial.SelectedCommport, serial.SelectedBaudRate, serial.SelectedParity, serial.SelectedByteSize, serial.SelectedStopBit, serial.SettingsValid));
            serial.SelectedBaudRate = 9600;
            serial.SelectedParity = System.IO.Ports.Parity.None;
            // The string is written back with the parity as a lower-case letter, n for None.
            Assert.Equal("COM3:9600,n,7,2", serial.ConnectionString);

            // A serial string without a usable baud rate is taken as not valid.
            serial.ConnectionString = "COM4,n,8,1";
            // Without the colon there is no baud rate field, so it reads as 0 while the port name
            // still comes through.
            Assert.Equal(("COM4", 0, false), (serial.SelectedCommport, serial.SelectedBaudRate, serial.SettingsValid));
            serial.ConnectionString = "COM4:fast,n,8,1";
            // A baud rate that is not a number also reads as 0.
            Assert.Equal((0, false), (serial.SelectedBaudRate, serial.SettingsValid));
        }

        [Fact]
        public void CancelLeavesTheOriginalAndApplyCarriesTheEditsOver()
        {
            var original = Builder("TCPIP:127.0.0.1:502");
            original.SelectedByteOrder = 1234;
            // Edits go to the clone only; the assertion after them shows the original keeps its
            // port, mode and byte order.
            var clone = (ConnectionBuilderViewModel)original.Clone();
            clone.TcpPort = 1234;
            clone.SelectedMode = EModbusMode.Ascii;
            clone.SelectedByteOrder = 4321;
            Assert.Equal(("TCPIP:127.0.0.1:502", EModbusMode.Rtu, 1234), (original.Connection.ConnectionString, original.SelectedMode, original.SelectedByteOrder));

            // Apply copies the clone's values back, and the original's Connection must change too,
            // not only its ConnectionString property.
            original.Apply(clone);
            Assert.Equal(("TCPIP:127.0.0.1:1234", "TCPIP:127.0.0.1:1234", EModbusMode.Ascii, 4321),
                (original.ConnectionString, original.Connection.ConnectionString, original.SelectedMode, original.SelectedByteOrder));
        }
    }

    public class LicenceAndLogTests
    {
        [Fact]
        public void AKeyThatIsNotValidIsRefused()
        {
            var file = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "ModbusTool", "License.lic");
            var license = new License.License();
            // Text that is not Base64 and Base64 that is not a valid key are both refused, the key
            // stays invalid, and no licence file appears under the common application data folder.
            Assert.False(license.ApplyLicenseKey("not a key"));
            Assert.False(license.ApplyLicenseKey(Convert.ToBase64String(new byte[64])));
            Assert.False(license.IsKeyValid());
            Assert.False(File.Exists(file));
        }

        [Fact]
        public void DebugLinesAndRawTxDataReachTheLogFile()
        {
            // A fresh GUID makes the line unique to this run, since the log file outlives the
            // test.
            var marker = Guid.NewGuid().ToString();
            Log.WriteDebug(marker);
            // The seventeen bytes 01 to 11 hex show the layout. Each line holds two groups of
            // eight, with a space after each byte and one more after each group. The seventeenth
            // byte goes on a new line led by eight tabs.
            Log.WriteRawTxData(Enumerable.Range(1, 17).Select(b => (byte)b).ToArray());
            // LogFile flushes NLog first, so the lines just written are on disk.
            var text = StandIn.LogFile();
            Assert.Contains(" " + marker + Environment.NewLine, text);
            Assert.Contains(" Tx 01 02 03 04 05 06 07 08  09 0A 0B 0C 0D 0E 0F 10  " + Environment.NewLine + "\t\t\t\t\t\t\t\t11 " + Environment.NewLine, text);
        }
    }
}
