/*
 * Holds the settings of one polled block, defaulting to device 1, start address 0, ten items,
 * function code 03 and 16-bit registers.
 */
namespace ModbusTool.Communication
{
    public class CommBlockConfiguration
    {
        public CommBlockConfiguration()
        {
            this.DeviceAddress = "1";
            this.StartAddress = "0";
            this.Length = "10";
            // The function code is kept as text with a leading zero.
            this.Function = "03";
            this.RegisterSize = 16;
            this.PollRate = 200;
        }

        public string DeviceAddress { get; set; }
        public string StartAddress { get; set; }
        public string Length { get; set; }
        public string Function { get; set; }
        public byte RegisterSize { get; set; }
        public int PollRate { get; set; }
    }
}
