/*
 * Fixed lists of the serial baud rates and data-bit sizes the tool accepts. Each static check
 * builds a fresh list and tests membership, so ValidRate(9600) is true and ValidRate(9601) is
 * false.
 */
using System.Collections.Generic;
using System.IO.Ports;

namespace ModbusTool.Communication
{
    public class BaudRates : List<int>
    {
        public BaudRates()
        {
            AddRange(new List<int>
                {110, 300, 600, 1200, 2400, 4800, 9600, 14400, 19200, 38400, 56000, 57600, 115200, 128000, 256000});
        }

        public static bool ValidRate(int baudRate)
        {
            return new BaudRates().Contains(baudRate);
        }
    }

    public class ByteSizes : List<int>
    {
        public ByteSizes()
        {
            AddRange(new List<int> {5, 6, 7, 8});
        }

        public static bool ValidSize(int byteSize)
        {
            return new ByteSizes().Contains(byteSize);
        }
    }
}
