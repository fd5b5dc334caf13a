using System.Collections.Generic;
using Intel.GALDETRO.Formats.Fru;

namespace Intel.GALDETRO.Hardware.Fru
{
    /// <summary>
    /// A FRU EEPROM
    /// </summary>
    public interface IFruEEprom
    {
        /// <summary>
        /// Reads the fields of the board info area, "Board Product Name" among them
        /// </summary>
        List<FruRetType> ReadBoarInfoArea();
    }
}
