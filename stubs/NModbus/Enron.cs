// Stands in for the Enron extensions of the NModbus package, which is not served here: each 32-bit
// value spans two consecutive 16-bit registers, the first of them
// holding the low word.
namespace NModbus.Extensions.Enron
{
    public static class EnronModbus
    {
        public static uint[] ReadHoldingRegisters32(this IModbusMaster master, byte slaveAddress, ushort startAddress, ushort numberOfPoints) =>
            Join(master.ReadHoldingRegisters(slaveAddress, startAddress, (ushort)(numberOfPoints * 2)));

        public static uint[] ReadInputRegisters32(this IModbusMaster master, byte slaveAddress, ushort startAddress, ushort numberOfPoints) =>
            Join(master.ReadInputRegisters(slaveAddress, startAddress, (ushort)(numberOfPoints * 2)));

        public static void WriteSingleRegister32(this IModbusMaster master, byte slaveAddress, ushort registerAddress, uint value) =>
            master.WriteMultipleRegisters32(slaveAddress, registerAddress, new[] { value });

        public static void WriteMultipleRegisters32(this IModbusMaster master, byte slaveAddress, ushort startAddress, uint[] data) =>
            master.WriteMultipleRegisters(slaveAddress, startAddress, data.SelectMany(v => new[] { (ushort)v, (ushort)(v >> 16) }).ToArray());

        private static uint[] Join(ushort[] registers) =>
            Enumerable.Range(0, registers.Length / 2).Select(i => (uint)registers[2 * i + 1] << 16 | registers[2 * i]).ToArray();
    }
}
