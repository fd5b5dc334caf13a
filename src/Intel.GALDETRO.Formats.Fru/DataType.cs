namespace Intel.GALDETRO.Formats.Fru
{
    /// <summary>
    /// How the data of a FRU field is coded
    /// </summary>
    public enum DataType
    {
        /// <summary>
        /// Text, written after an 8-bit ASCII type/length byte
        /// </summary>
        TypeCode,
    }
}
