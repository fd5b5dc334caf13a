// Stand-in for the AT24C256 EEPROM (32 KiB) reached over SMBus: the image that the platform description gives
// for the chip on the host interface's side (see PlatformHostInterface). Writes last as long as that interface.
using System;
using Intel.GALDETRO.Services.HostInterface;

namespace Intel.GALDETRO.Hardware.EEproms
{
    /// <summary>
    /// An AT24C256 EEPROM
    /// </summary>
    public class EEprom_AT24C256
    {
        private PlatformHostInterface platform;
        private byte[] image;

        /// <summary>
        /// The EEPROM on the host interface's side
        /// </summary>
        public EEprom_AT24C256(AT24C256_AcessType accessType, byte address, IHostInterface hif)
        {
            platform = (PlatformHostInterface)hif;
        }

        /// <summary>
        /// Sets the access parameters; the third byte is the chip's SMBus address
        /// </summary>
        public void SetParameters(byte[] parameters)
        {
            if (!platform.EEproms.TryGetValue(parameters[2], out image))
            {
                throw new Exception(string.Format("No EEPROM answers at address {0:X2}", parameters[2]));
            }
        }

        /// <summary>
        /// Reads one byte
        /// </summary>
        public byte ReadByte(uint offset)
        {
            return image[offset];
        }

        /// <summary>
        /// Reads bytes
        /// </summary>
        public byte[] ReadBuffer(uint offset, int length)
        {
            byte[] buffer = new byte[length];
            Array.Copy(image, offset, buffer, 0, length);
            return buffer;
        }

        /// <summary>
        /// Writes count bytes of data from start on
        /// </summary>
        public void WriteBuffer(uint offset, byte[] data, int start, int count)
        {
            Array.Copy(data, start, image, offset, count);
        }
    }
}
