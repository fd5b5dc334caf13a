// Stand-in for the AT24C256 EEPROM driver's access types.
namespace Intel.GALDETRO.Hardware.EEproms
{
    /// <summary>
    /// How the AT24C256 is reached
    /// </summary>
    public enum AT24C256_AcessType
    {
        /// <summary>
        /// Over SMBus
        /// </summary>
        SMbus,
    }
}
