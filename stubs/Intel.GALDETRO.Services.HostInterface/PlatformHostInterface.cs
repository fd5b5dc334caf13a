// Stand-in for the hardware behind the host interfaces: the PCIe host adapter with the target board behind it
// (HOST_IF_PCIE) and the local host PCI bus (HOST_IF_DIRECT). It serves one side of the platform description file
// that the environment variable GALDETRO_PLATFORM names: the PCI functions with their configuration space,
// the SMBus blocks and the EEPROM images of that side. Writes last as long as the interface.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Xml;

namespace Intel.GALDETRO.Services.HostInterface
{
    /// <summary>
    /// One side of the platform description
    /// </summary>
    public class PlatformHostInterface : IHostInterface, IDisposable
    {
        /// <summary>
        /// The environment variable that names the platform description file
        /// </summary>
        public const string PlatformVariable = "GALDETRO_PLATFORM";

        private HostInterfaceType type;
        private string name;
        private bool closed;
        private SortedDictionary<int, byte[]> functions = new SortedDictionary<int, byte[]>();
        private Dictionary<int, byte[]> smbusBlocks = new Dictionary<int, byte[]>();
        private Dictionary<int, byte[]> eeproms = new Dictionary<int, byte[]>();

        /// <summary>
        /// Opens the side of that type; fails as with no hardware when there is no description of it
        /// </summary>
        public PlatformHostInterface(HostInterfaceType type)
        {
            this.type = type;
            XmlElement side = (XmlElement)LoadDescription().SelectSingleNode("/platform/interface[@type='" + type + "']");
            if (side == null)
            {
                throw new Exception(string.Format("Can not open {0}: the platform has no such interface", type));
            }
            name = side.GetAttribute("name");
            foreach (XmlElement pci in side.SelectNodes("pci"))
            {
                byte[] space = new byte[0x1000];
                string[] dwords = pci.GetAttribute("config").Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
                for (int i = 0; i < dwords.Length; i++)
                {
                    BitConverter.GetBytes(uint.Parse(dwords[i], NumberStyles.HexNumber)).CopyTo(space, i * 4);
                }
                functions[Key(Hex(pci, "bus"), Hex(pci, "device"), Hex(pci, "function"))] = space;
            }
            foreach (XmlElement smbus in side.SelectNodes("smbus"))
            {
                smbusBlocks[Hex(smbus, "address") << 8 | Hex(smbus, "command")] = HexBytes(smbus.GetAttribute("data"));
            }
            foreach (XmlElement eeprom in side.SelectNodes("eeprom"))
            {
                byte[] image = new byte[0x8000];
                for (int i = 0; i < image.Length; i++)
                {
                    image[i] = 0xFF;
                }
                HexBytes(eeprom.GetAttribute("data")).CopyTo(image, 0);
                eeproms[Hex(eeprom, "address")] = image;
            }
        }

        /// <summary>
        /// The PCI functions by bus, device and function, in that order
        /// </summary>
        internal SortedDictionary<int, byte[]> Functions
        {
            get { CheckOpen(); return functions; }
        }

        /// <summary>
        /// The SMBus blocks by address and command
        /// </summary>
        internal Dictionary<int, byte[]> SmbusBlocks
        {
            get { CheckOpen(); return smbusBlocks; }
        }

        /// <summary>
        /// The 32 KiB EEPROM images by SMBus address
        /// </summary>
        internal Dictionary<int, byte[]> EEproms
        {
            get { CheckOpen(); return eeproms; }
        }

        /// <summary>
        /// Loads the platform description file that GALDETRO_PLATFORM names
        /// </summary>
        internal static XmlDocument LoadDescription()
        {
            string path = Environment.GetEnvironmentVariable(PlatformVariable);
            if (string.IsNullOrEmpty(path) || !System.IO.File.Exists(path))
            {
                throw new Exception(string.Format("No hardware: {0} names no platform description file", PlatformVariable));
            }
            XmlDocument description = new XmlDocument();
            description.Load(path);
            return description;
        }

        /// <inheritdoc/>
        public HostInterfaceType GetInterfaceType()
        {
            return type;
        }

        /// <inheritdoc/>
        public string GetInterfaceName()
        {
            return name;
        }

        /// <inheritdoc/>
        public uint ReadPciDword(byte bus, byte device, byte function, uint offset)
        {
            byte[] space;
            return Functions.TryGetValue(Key(bus, device, function), out space) ? BitConverter.ToUInt32(space, (int)(offset & 0xFFC)) : 0xFFFFFFFF;
        }

        /// <inheritdoc/>
        public void WritePciDword(byte bus, byte device, byte function, uint offset, uint value)
        {
            byte[] space;
            if (Functions.TryGetValue(Key(bus, device, function), out space))
            {
                BitConverter.GetBytes(value).CopyTo(space, (int)(offset & 0xFFC));
            }
        }

        /// <summary>
        /// Reads the memory-mapped configuration window: its base is the configuration dword 0x60 of 00:00.0,
        /// and base + (bus &lt;&lt; 20) + (device &lt;&lt; 15) + (function &lt;&lt; 12) + offset is that function's configuration byte
        /// </summary>
        public byte[] HTreadBuffer(ulong address, int length)
        {
            ulong window = ReadPciDword(0, 0, 0, 0x60) & 0xFFFFFFF0;
            byte[] buffer = new byte[length];
            for (int i = 0; i < length; i++)
            {
                ulong offset = address + (ulong)i - window;
                byte[] space = null;
                if (offset < 0x10000000)
                {
                    Functions.TryGetValue(Key((int)(offset >> 20), (int)(offset >> 15) & 0x1F, (int)(offset >> 12) & 0x7), out space);
                }
                buffer[i] = space == null ? (byte)0xFF : space[offset & 0xFFF];
            }
            return buffer;
        }

        /// <summary>
        /// Takes an adapter command; the stand-in has no modes to switch
        /// </summary>
        public void SetCommand(string command)
        {
            CheckOpen();
        }

        /// <summary>
        /// Closes the interface
        /// </summary>
        public void Dispose()
        {
            closed = true;
        }

        /// <summary>
        /// Parses hex text, whitespace allowed, into bytes
        /// </summary>
        internal static byte[] HexBytes(string text)
        {
            text = string.Concat(text.Split((char[])null, StringSplitOptions.RemoveEmptyEntries));
            byte[] bytes = new byte[text.Length / 2];
            for (int i = 0; i < bytes.Length; i++)
            {
                bytes[i] = byte.Parse(text.Substring(i * 2, 2), NumberStyles.HexNumber);
            }
            return bytes;
        }

        private static int Hex(XmlElement element, string attribute)
        {
            return int.Parse(element.GetAttribute(attribute), NumberStyles.HexNumber);
        }

        private static int Key(int bus, int device, int function)
        {
            return bus << 16 | device << 8 | function;
        }

        private void CheckOpen()
        {
            if (closed)
            {
                throw new InvalidOperationException(string.Format("{0} is closed", name));
            }
        }
    }
}
