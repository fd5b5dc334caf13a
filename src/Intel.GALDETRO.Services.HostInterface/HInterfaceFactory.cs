using System;

namespace Intel.GALDETRO.Services.HostInterface
{
    /// <summary>
    /// Opens and closes host interfaces
    /// </summary>
    public static class HInterfaceFactory
    {
        /// <summary>
        /// Opens the interface of a type
        /// </summary>
        public static IHostInterface OpenInterface(HostInterfaceType type)
        {
            return new PlatformHostInterface(type);
        }

        /// <summary>
        /// Releases an interface
        /// </summary>
        public static void CloseInterface(IHostInterface hif)
        {
            (hif as IDisposable)?.Dispose();
        }
    }
}
