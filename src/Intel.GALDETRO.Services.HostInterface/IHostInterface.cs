namespace Intel.GALDETRO.Services.HostInterface
{
    /// <summary>
    /// Access to the PCI configuration and memory of one side: the local host or the target board
    /// </summary>
    public interface IHostInterface
    {
        /// <summary>
        /// Returns the type of the interface
        /// </summary>
        HostInterfaceType GetInterfaceType();

        /// <summary>
        /// Returns the name of the interface
        /// </summary>
        string GetInterfaceName();

        /// <summary>
        /// Reads a configuration dword of a PCI function, 0xFFFFFFFF where no function is
        /// </summary>
        uint ReadPciDword(byte bus, byte device, byte function, uint offset);

        /// <summary>
        /// Writes a configuration dword of a PCI function
        /// </summary>
        void WritePciDword(byte bus, byte device, byte function, uint offset, uint value);

        /// <summary>
        /// Reads a buffer of memory
        /// </summary>
        byte[] HTreadBuffer(ulong address, int length);

        /// <summary>
        /// Sends a command to the interface, such as "enablestickymode"
        /// </summary>
        void SetCommand(string command);
    }
}
