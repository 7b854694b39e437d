using System;

namespace ModbusTool.Models
{
    /// <summary>
    /// Type of the data
    /// </summary>
    public enum EDataType
    {
        /// <summary>
        /// Bit is 0, so a default EDataType value reads as Bit.
        /// </summary>
        Bit = 0,

        Short = 1,

        Integer = 2,

        Float = 3,

        Double = 4,
    }
}
