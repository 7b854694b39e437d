/*
 * Test helpers that run child processes and build a CommManager the way the app does. Each
 * instance wraps one started process, either socat linking two pseudo-terminals or python3 running
 * stubs/device.py, and Dispose kills it together with its children. HasOpen reads the process's
 * /proc descriptors, so it works only on Linux, and WaitFor polls such a condition until it holds
 * or times out. LogFile, FreePort and Master are static and need no process.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using ModbusTool.Communication;
using ModbusTool.Models;

namespace ModbusTool.Tests
{
    /// <summary>Starts and stops stubs/device.py (the device stand-in) and socat.</summary>
    public sealed class StandIn : IDisposable
    {
        private readonly Process mProcess;

        private StandIn(string file, string arguments)
        {
            // Both output streams are redirected and read in the background with no handlers. This
            // drains them, so the child cannot stall on a full pipe, and its output stays out of
            // the test log.
            mProcess = Process.Start(new ProcessStartInfo(file, arguments) { RedirectStandardError = true, RedirectStandardOutput = true })!;
            mProcess.BeginErrorReadLine();
            mProcess.BeginOutputReadLine();
        }

        public static StandIn Device(string kind, string where)
        {
            // Walks up from the test binary's folder to the first folder that holds
            // stubs/device.py, so the script is found from any build output path.
            var dir = AppContext.BaseDirectory;
            while (!File.Exists(Path.Combine(dir, "stubs", "device.py"))) dir = Path.GetDirectoryName(dir)!;
            return new StandIn("/usr/bin/python3", $"{Path.Combine(dir, "stubs", "device.py")} {kind} {where}");
        }

        /// <summary>
        /// socat makes two pseudo-terminals joined to each other, with symlinks at a and b. raw and
        /// echo=0 pass the Modbus bytes through unchanged.
        /// </summary>
        public static StandIn PortPair(string a, string b) => new("socat", $"pty,raw,echo=0,link={a} pty,raw,echo=0,link={b}");

        /// <summary>True once the process holds the file behind path open.</summary>
        public bool HasOpen(string path)
        {
            try
            {
                // Both the path and each descriptor are resolved to their targets, so the symlink
                // made by socat matches the pseudo-terminal the process actually opened.
                var target = File.ResolveLinkTarget(path, true)?.FullName;
                return Directory.GetFiles($"/proc/{mProcess.Id}/fd").Any(fd => File.ResolveLinkTarget(fd, false)?.FullName == target);
            }
            catch (IOException)
            {
                // A descriptor closed while it was read.
                return false;
            }
        }

        /// <summary>What the log has written to file.txt beside the executable.</summary>
        public static string LogFile()
        {
            NLog.LogManager.Flush();
            // Sharing ReadWrite and Delete lets the file be opened while NLog still holds it for
            // writing.
            using var stream = new FileStream(Path.Combine(AppContext.BaseDirectory, "file.txt"), FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            return new StreamReader(stream).ReadToEnd();
        }

        public static int FreePort()
        {
            // Port 0 makes the system pick a free port; the listener is stopped so the caller can
            // bind that port.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public static void WaitFor(Func<bool> condition, int milliseconds = 10000)
        {
            var watch = Stopwatch.StartNew();
            while (!condition())
            {
                // Polls every 20 ms and gives up with a TimeoutException once the limit passes, 10
                // s by default.
                if (watch.ElapsedMilliseconds > milliseconds) throw new TimeoutException("Condition not met in time");
                Thread.Sleep(20);
            }
        }

        /// <summary>A CommManager with one block, built as ModbusMasterViewModel builds it.</summary>
        public static (CommManager, DataItemList) Master(string connection, string function, string start, string length,
            byte registerSize = 16, EDataType dataType = EDataType.Short, int byteOrder = 4321, EModbusMode mode = EModbusMode.Rtu, int timeOut = 1000)
        {
            var configuration = new CommunicationConfiguration
            {
                Connection = new Connection(connection) { ByteOrder = byteOrder, Mode = mode }, Protocol = EProtocol.ModbusMaster, TimeOut = timeOut
            };
            // The block length comes from ModbusMasterController.CalculateBlockLength, given the
            // count, the register size and the function number, and the block polls every 100 ms.
            configuration.CommBlocks.Add(new CommBlockConfiguration
            {
                Function = function, StartAddress = start, Length = ModbusMasterController.CalculateBlockLength(short.Parse(length), registerSize, int.Parse(function)).ToString(),
                RegisterSize = registerSize, PollRate = 100
            });
            var items = new DataItemList();
            // The item list gets the same start, count, type, size and order, and is handed to the
            // CommManager, so its answers land in the items the test reads.
            items.Populate(start, length, dataType, registerSize, byteOrder);
            return (new CommManager(configuration, items), items);
        }

        public void Dispose()
        {
            // Kill(true) ends the whole process tree. Waiting for the exit frees the
            // pseudo-terminals and links before the caller deletes their folder.
            mProcess.Kill(true);
            mProcess.WaitForExit();
        }
    }
}
