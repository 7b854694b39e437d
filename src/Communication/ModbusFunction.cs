/*
 * Pairs a Modbus function code with a display name and classifies that code, so callers can tell
 * coil access from register access, and reads from single or multiple writes.
 */
namespace ModbusTool.Communication
{
    public class ModbusFunction
    {
        public bool IsCoilFunction { get { return IsFunctionCoil(this.Function); } }

        public bool IsWriteFunction
        {
            get
            {
                return (Function == 5) || (Function == 6) ||
                    (Function == 15) || (Function == 16);
            }
        }

        public bool IsSingleWriteFunction
        {
            get
            {
                // Codes 5 and 6 each write one coil or register; 15 and 16 write a range, so they
                // fail this check.
                return Function == 5 || Function == 6;
            }
        }

        public static bool IsFunctionCoil(int function)
        {
            return function == 1 || function == 2 || function == 5 || function == 15;
        }

        public ModbusFunction(byte function, string name)
        {
            this.Function = function;
            this.Name = name;
        }

        public byte Function { get; set; }
        public string Name { get; set; }
    }
}
