// Stand-in for the PLX SDK wrapper: finds the PCI functions of the local host side (HOST_IF_DIRECT)
// of the platform description (see PlatformHostInterface), in bus, device, function order.
using System.Collections.Generic;
using System.Linq;
using Intel.GALDETRO.Services.HostInterface;

namespace Intel.GALDETRO.Wrappers.PLXSdkWrapper
{
    /// <summary>
    /// The PLX SDK's device search
    /// </summary>
    public class PLXWrapper
    {
        /// <summary>
        /// Location and IDs of a PCI function
        /// </summary>
        public struct PLX_DEVICE_KEY
        {
            public byte bus;
            public byte slot;
            public byte function;
            public ushort DeviceId;
            public ushort VendorId;
        }

        private PlatformHostInterface host;

        /// <summary>
        /// Opens the local host PCI
        /// </summary>
        public PLXWrapper(stlibs.stlibs m)
        {
            host = new PlatformHostInterface(HostInterfaceType.HOST_IF_DIRECT);
        }

        /// <summary>
        /// Fills the key with the PCI function of that number
        /// </summary>
        /// <returns>false past the last function</returns>
        public bool PlxPciDeviceFind(ref PLX_DEVICE_KEY key, ushort deviceNumber)
        {
            if (deviceNumber >= host.Functions.Count)
            {
                return false;
            }
            KeyValuePair<int, byte[]> function = host.Functions.ElementAt(deviceNumber);
            key.bus = (byte)(function.Key >> 16);
            key.slot = (byte)(function.Key >> 8);
            key.function = (byte)function.Key;
            uint ids = host.ReadPciDword(key.bus, key.slot, key.function, 0);
            key.VendorId = (ushort)(ids & 0xFFFF);
            key.DeviceId = (ushort)(ids >> 16);
            return true;
        }
    }
}
