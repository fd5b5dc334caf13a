using System;
using Intel.GALDETRO.Services.HostInterface;

namespace Intel.GALDETRO.Services.Smbus
{
    /// <summary>
    /// Opens and closes SMBus interfaces
    /// </summary>
    public static class SmbusInterfaceFactory
    {
        /// <summary>
        /// Opens the SMBus reached through a host interface
        /// </summary>
        public static ISmbusInterface OpenInterface(IHostInterface hif)
        {
            return new PlatformSmbus(hif);
        }

        /// <summary>
        /// Releases an SMBus interface; null is allowed
        /// </summary>
        public static void CloseInterface(ISmbusInterface smbus)
        {
            (smbus as IDisposable)?.Dispose();
        }
    }
}
