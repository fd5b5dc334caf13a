/*
 * The constructor writes a target platform of seven PCI functions on buses 0 and 3. Each test runs
 * scans, then reads the device sections back from system.ini through the base helpers. Device
 * order is compared as bus:device.function strings, and fields such as BARs, header type and bus
 * range are checked.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

namespace Intel.GALDETRO.Actions.Scan.Tests
{
    /// <summary>
    /// The configuration scans of ScanPci and ScanPciCommon on a platform that holds each kind of function
    /// </summary>
    public class ScanTests : ScanTestBase
    {
        /// <summary>
        /// Only six entries: 3:1.1 is never reached because 3:1.0 has header type 0 without the
        /// multifunction bit, while 0x80 on 3:0.0 lets 3:0.2 be found.
        /// </summary>
        private static readonly string[] Functions = { "0:0.0", "0:2.0", "0:4.0", "3:0.0", "3:0.2", "3:1.0" };

        public ScanTests()
        {
            // Twenty-five dwords reach dword 24, config offset 0x60, which is set here for the
            // window the memory-scan test reads.
            uint[] hostBridge = new uint[25];
            hostBridge[0] = 0x11118086;
            hostBridge[2] = 0x06000000;
            hostBridge[24] = 0xC0000007;
            // In 0:4.0 and 3:0.2, dword 6 holds bus numbers; secondary 03 and subordinate 05 give
            // SubbusRange 0503, and 06 and 07 give 0706.
            WritePlatform(Pci(0, 0, 0, hostBridge) +
                          Pci(0, 2, 0, 0x22228086, 0, 0x03000000, 0, 0xF0000000, 0x0000E001, 0xF8000004, 0x00000001, 0, 0) +
                          Pci(0, 4, 0, 0x44448086, 0, 0x06040000, 0x00010000, 0, 0, 0x00050300) +
                          Pci(3, 0, 0, 0x30008086, 0, 0x02000000, 0x00800000, 0xF1000000) +
                          Pci(3, 0, 2, 0x30028086, 0, 0x06040000, 0x00810000, 0, 0, 0x00070600) +
                          Pci(3, 1, 0, 0x31008086, 0, 0x0C050000, 0) +
                          Pci(3, 1, 1, 0x31018086, 0, 0x0C050000, 0));
        }

        private static IEnumerable<string> Locations()
        {
            return Devices().Select(d => d["Bus"] + ":" + d["Device"] + "." + d["Function"]);
        }

        [Fact]
        public void IoScansWrite64BitBarsBridgesAndOnlyTheFunctionsOfMultiFunctionDevices()
        {
            // Both entry points scan buses 0 to 3 into the same system.ini, so every function
            // appears twice.
            new ScanPci(Target(), m).ScanTargetDevicesIO(0, 3);
            ScanPciInterfaceControl.GetScanPciTarget(PathNames.SystemINI, PathNames.ModulsDB, Target(), m, false).ScanPciIO(0, 3);

            Assert.Equal(Functions.Concat(Functions), Locations());
            List<Dictionary<string, string>> devices = Devices();
            // Indices 1 and 7 are 0:2.0 in each pass; i+1 is bridge 0:4.0 and i+3 is bridge 3:0.2.
            foreach (int i in new[] { 1, 7 })
            {
                string value;
                // BAR2 0xF8000004 has memory type bits 10b (64-bit), so the next dword forms its
                // high half, 00000001f8000004, and BaseAddress3 is absent.
                Assert.Equal("f0000000,0000e001,00000001f8000004,,00000000,00000000",
                             string.Join(",", Enumerable.Range(0, 6).Select(b => devices[i].TryGetValue("BaseAddress" + b, out value) ? value : string.Empty)));
                Assert.Equal("1,0503", devices[i + 1]["HeaderType"] + "," + devices[i + 1]["SubbusRange"]);
                Assert.Equal("81,0706", devices[i + 3]["HeaderType"] + "," + devices[i + 3]["SubbusRange"]);
            }
        }

        [Fact]
        public void MemoryScansFindTheFunctionsOfTheIoScansInTheWindowAt0x60()
        {
            new ScanPci(Target(), m).ScanTargetDevicesMemory();
            ScanPciInterfaceControl.GetScanPciTarget(PathNames.SystemINI, PathNames.ModulsDB, Target(), m, false).ScanPciMemory(0, 3);

            Assert.Equal(Functions.Concat(Functions), Locations());
            List<Dictionary<string, string>> devices = Devices();
            // devices[3] is 3:0.0, written in uppercase here, unlike the lowercase of the IO
            // scans.
            Assert.Equal("F1000000", devices[3]["BaseAddress0"]);
            // 4 and 10 are 3:0.2 in each pass, with header type 0x81: a multifunction bridge.
            Assert.Equal(new[] { "81", "81" }, new[] { 4, 10 }.Select(i => devices[i]["HeaderType"]));
            Assert.False(devices[4].ContainsKey("BaseAddress2"));
        }

        [Fact]
        public void BusSegmentsOfScanIniLimitTheTargetScans()
        {
            // Two segments, bus 3 and then bus 0, and the results follow segment order, not bus
            // order.
            File.WriteAllText("scan.ini", "[BUS]\nlow0=3\nhigh0=3\nlow1=0\nhigh1=0\n");
            ScanPciMain.RunScanPciAll(Target(), m, false);
            Assert.Equal(Functions.Skip(3).Concat(Functions.Take(3)), Locations());

            File.WriteAllText("scan.ini", "[BUS]\nlow0=3\nhigh0=3\n");
            ScanPci scanPci = new ScanPci(Target(), m);
            // Clears the earlier results, so Locations shows only the scan below.
            scanPci.FlushSystemIniFile();
            // With no arguments, the range comes from the single bus-3 segment of scan.ini.
            scanPci.ScanTargetDevicesIO();
            Assert.Equal(Functions.Skip(3), Locations());
        }
    }
}
