namespace Intel.GALDETRO.Services.Smbus
{
    /// <summary>
    /// SMBus block access
    /// </summary>
    public interface ISmbusInterface
    {
        /// <summary>
        /// Reads a block: status and count bytes, then the data
        /// </summary>
        byte[] BlockRead(byte address, byte command);

        /// <summary>
        /// Writes a block
        /// </summary>
        void BlockWrite(byte address, byte command, byte[] data);
    }
}
