/*
 * Gives each test a fresh temporary working directory holding a copy of ModulsDB.xml and points
 * GALDETRO_PLATFORM at the sample platform. Dispose restores the earlier directory and deletes the
 * temporary one. Helpers build platform XML from PCI config dwords and EEPROM images, which tests
 * write before opening interfaces. Other helpers parse the system.ini that scans write into one
 * dictionary per device. Parallel runs are disabled for the assembly because the current directory
 * and environment variables are process-wide.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Intel.GALDETRO.DataBase.Mdb;
using Intel.GALDETRO.Services.HostInterface;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Intel.GALDETRO.Actions.Scan.Tests
{
    /// <summary>
    /// Runs each test in a new working directory holding ModulsDB.xml, on the sample platform of stubs/ unless the test writes its own
    /// </summary>
    public abstract class ScanTestBase : IDisposable
    {
        protected static readonly string Bin = AppDomain.CurrentDomain.BaseDirectory;
        protected readonly stlibs.stlibs m = new stlibs.stlibs();
        /// <summary>
        /// Captured at field initialisation, before the constructor changes directory, so Dispose
        /// can go back to it.
        /// </summary>
        private readonly string previousDirectory = Environment.CurrentDirectory;

        protected ScanTestBase()
        {
            // The N format gives 32 hex digits with no hyphens, so no two tests share a directory.
            string directory = Path.Combine(Path.GetTempPath(), "scan-test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(directory);
            Environment.CurrentDirectory = directory;
            // The destination is relative, so the copy lands in the new current directory.
            File.Copy(Path.Combine(Bin, "ModulsDB.xml"), "ModulsDB.xml");
            Environment.SetEnvironmentVariable("GALDETRO_PLATFORM", Path.Combine(Bin, "sample", "platform.xml"));
            SytemINIoperations.PathToIni = PathNames.SystemINI;
        }

        public void Dispose()
        {
            // Read before restoring, so this relies on the test leaving the current directory
            // where the constructor put it.
            string directory = Environment.CurrentDirectory;
            Environment.CurrentDirectory = previousDirectory;
            // The recursive delete also removes the system.ini, scan.ini and platform.xml that
            // tests wrote.
            Directory.Delete(directory, true);
        }

        protected static IHostInterface Target()
        {
            return HInterfaceFactory.OpenInterface(HostInterfaceType.HOST_IF_PCIE);
        }

        protected static IHostInterface Host()
        {
            return HInterfaceFactory.OpenInterface(HostInterfaceType.HOST_IF_DIRECT);
        }

        /// <summary>
        /// Writes a platform description with these target and host elements and names it
        /// </summary>
        protected static void WritePlatform(string target, string host = "", string usb = "")
        {
            // target and host are inserted as raw inner XML under fixed interface names, while usb
            // goes after both interfaces at platform level.
            File.WriteAllText("platform.xml", "<platform><interface type='HOST_IF_PCIE' name='target'>" + target +
                "</interface><interface type='HOST_IF_DIRECT' name='host'>" + host + "</interface>" + usb + "</platform>");
            // A full path keeps the variable valid whatever the current directory is later.
            Environment.SetEnvironmentVariable("GALDETRO_PLATFORM", Path.GetFullPath("platform.xml"));
        }

        protected static string Pci(int bus, int device, int function, params uint[] dwords)
        {
            // Numbers are written in uppercase hex with no prefix, so Pci(3, 0, 2, 0x30028086)
            // gives bus='3' device='0' function='2' config='30028086'.
            return string.Format("<pci bus='{0:X}' device='{1:X}' function='{2:X}' config='{3}' />", bus, device, function,
                string.Join(" ", dwords.Select(d => d.ToString("X8"))));
        }

        protected static string EEprom(byte[] image)
        {
            // BitConverter gives hyphen-separated pairs such as 01-00-FE, which become
            // space-separated; the address is always A8.
            return "<eeprom address='A8' data='" + BitConverter.ToString(image).Replace("-", " ") + "' />";
        }

        /// <summary>
        /// The [DeviceN] sections of system.ini, N from 1 to [General] Devices
        /// </summary>
        protected static List<Dictionary<string, string>> Devices()
        {
            Dictionary<string, Dictionary<string, string>> sections = new Dictionary<string, Dictionary<string, string>>();
            Dictionary<string, string> section = null;
            foreach (string line in File.ReadAllLines("system.ini"))
            {
                if (line.StartsWith("["))
                {
                    // The brackets are stripped to form the key, and a repeated section name
                    // replaces the earlier one.
                    sections[line.Trim('[', ']')] = section = new Dictionary<string, string>();
                }
                else if (line.Contains("="))
                {
                    // Splits at the first '=', so values may themselves contain '='; keys and
                    // values are not trimmed.
                    section[line.Substring(0, line.IndexOf('='))] = line.Substring(line.IndexOf('=') + 1);
                }
            }
            // Throws KeyNotFoundException if [General] or any [DeviceN] up to the count is
            // missing.
            int count = int.Parse(sections["General"]["Devices"]);
            return Enumerable.Range(1, count).Select(i => sections["Device" + i]).ToList();
        }

        protected static IEnumerable<string> Column(string key)
        {
            // Yields null for devices lacking the key, keeping one entry per device in scan order.
            return Devices().Select(d => d.ContainsKey(key) ? d[key] : null);
        }

        /// <summary>
        /// A FRU image of a common header and a board info area with these fields, encoded here on its own
        /// </summary>
        protected static byte[] FruImage(params string[] fields)
        {
            List<byte> area = new List<byte> { 1, 0, 0, 0, 0, 0 };
            foreach (string field in fields)
            {
                // The type/length byte 0xC0 marks 8-bit ASCII and its low six bits hold the
                // length, so "ABC" gives 0xC3; fields must stay under 64 characters.
                area.Add((byte)(0xC0 | field.Length));
                area.AddRange(Encoding.ASCII.GetBytes(field));
            }
            // 0xC1 ends the field list.
            area.Add(0xC1);
            // Pads to one byte short of a multiple of 8, leaving room for the checksum.
            while ((area.Count + 1) % 8 != 0)
            {
                area.Add(0);
            }
            // The length is in 8-byte units; one field "AB" gives 10 bytes, padded to 15, so the
            // length is 2.
            area[1] = (byte)((area.Count + 1) / 8);
            // Computed after the length is set, so that byte is included; the checksum makes the
            // area's byte sum zero modulo 256.
            area.Add((byte)(-area.Sum(b => b) & 0xFF));
            // Common header with the board area at offset 1×8, right after the header; 0xFE makes
            // 1+1+0xFE sum to zero modulo 256.
            return new byte[] { 1, 0, 0, 1, 0, 0, 0, 0xFE }.Concat(area).ToArray();
        }
    }
}
