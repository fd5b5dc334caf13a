namespace Intel.GALDETRO.Services.HostInterface
{
    /// <summary>
    /// Types of host interfaces
    /// </summary>
    public enum HostInterfaceType
    {
        /// <summary>
        /// The local host PCI
        /// </summary>
        HOST_IF_DIRECT,

        /// <summary>
        /// The target board behind the PCIe host adapter
        /// </summary>
        HOST_IF_PCIE,
    }
}
