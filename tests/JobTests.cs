/*
 * Each test runs one scan job on the sample platform and checks the outcome through Devices() and
 * Column(): full, I/O, memory and host scans, target.ini and platform-config XML imports, counting
 * and flushing, class queries, scanner choice by interface type, sub-card scans, board recognition
 * and the VRM FRU EEPROM steps. In these tests a job passed true leaves only its own sections,
 * while one passed false appends to what is there.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using Intel.GALDETRO.Common.Templates;
using Intel.GALDETRO.Services.HostInterface;
using Intel.GALDETRO.Services.Smbus;
using Xunit;

namespace Intel.GALDETRO.Actions.Scan.Tests
{
    /// <summary>
    /// One test for each job the scan actions offer their callers, on the sample platform
    /// </summary>
    public class JobTests : ScanTestBase
    {
        /// <summary>
        /// The five target functions in scan order; 1521 appears twice, as functions 0 and 1 of one
        /// device.
        /// </summary>
        private static readonly string[] TargetIds = { "2F00", "2F02", "953", "1521", "1521" };

        [Fact]
        public void FullScanFlushesThenWritesTargetHostAndSubCardsAndClosesTheInterface()
        {
            // A stale one-device system.ini that must not survive the scan.
            File.WriteAllText("system.ini", "[General]\nDevices=1\n[Device1]\nName=old\n");
            IHostInterface hif = Target();

            ScanPciMain.RunScanPciAll(hif, m, true);

            // Order: the five target functions, the three host functions, then the sub card 0A5001
            // on the target side.
            Assert.Equal(TargetIds.Concat(new[] { "3E30", "A305", "A323", "0A5001" }), Column("DeviceID"));
            Assert.Equal(new[] { "target", "target", "target", "target", "target", "host", "host", "host", "target" }, Column("MemSpace"));
            Assert.Equal("fb002000", Devices()[8]["BaseAddress2"]);
            // The full scan closes the interface it was given, so further reads throw.
            Assert.Throws<InvalidOperationException>(() => hif.ReadPciDword(0, 0, 0, 0));
        }

        [Fact]
        public void IoScanWritesOneSectionForEachFunction()
        {
            ScanPciMain.ScanTargetDevicesIO(m, Target(), true);

            List<Dictionary<string, string>> devices = Devices();
            Assert.Equal(TargetIds.Concat(new[] { "0A5001" }), devices.Select(d => d["DeviceID"]));
            // Key order and value format of one section: hex without prefix, 8-digit BARs and a
            // 4-digit SubbusRange.
            Assert.Equal("Name=Sample host bridge Bus=0 Device=0 Function=0 DeviceID=2F00 VendorID=8086 MemSpace=target HeaderType=0 SubbusRange=0000 " +
                         "BaseAddress0=00000000 BaseAddress1=00000000 BaseAddress2=00000000 BaseAddress3=00000000 BaseAddress4=00000000 BaseAddress5=00000000",
                         string.Join(" ", devices[0].Select(k => k.Key + "=" + k.Value)));
            // SubbusRange is the subordinate bus followed by the secondary bus, as 0201 for 2 and
            // 1 shows later, so 0101 means both are bus 1.
            Assert.Equal("0101", devices[1]["SubbusRange"]);
            // The 4 in the low nibble marks a 64-bit memory BAR in PCI, and this BAR is written
            // with 16 digits.
            Assert.Equal("00000000fc000004", devices[2]["BaseAddress0"]);
            Assert.Equal(new[] { "0", "1" }, devices.Skip(3).Take(2).Select(d => d["Function"]));
            Assert.Contains("Date=", File.ReadAllText("system.ini"));

            // These partial scans append without flushing, adding TargetIds once more after the
            // six earlier sections, with no sub card.
            new ScanPci(Target()).ScanTargetDevicesIO(0, 0);
            new ScanPci().ScanTargetDevicesIO(1, 1);
            Assert.Equal(TargetIds.Concat(new[] { "0A5001" }).Concat(TargetIds), Column("DeviceID"));
        }

        [Fact]
        public void MemoryScanFindsTheFunctionsOfTheIoScan()
        {
            ScanPciMain.ScanTargetDevicesIO(m, Target(), true);
            // Records each function as bus:device.function for comparison with the memory scan.
            List<string> io = Column("Bus").Zip(Column("Device"), (b, d) => b + ":" + d).Zip(Column("Function"), (bd, f) => bd + "." + f).ToList();

            ScanPciMain.ScanTargetDevicesMemory(m, Target(), true);

            // The memory scan yields the same functions in the same order as the I/O scan.
            Assert.Equal(io, Column("Bus").Zip(Column("Device"), (b, d) => b + ":" + d).Zip(Column("Function"), (bd, f) => bd + "." + f));
            Assert.Equal(TargetIds.Concat(new[] { "0A5001" }), Column("DeviceID"));

            Directory.CreateDirectory("db");
            // Moving the modules database into db checks that the names come from the path passed
            // to GetScanPciTarget.
            File.Move(PathNames.ModulsDB, Path.Combine("db", PathNames.ModulsDB));
            ScanPciInterfaceControl.FlushSystemIniFile(PathNames.SystemINI);
            ScanPciInterfaceControl.GetScanPciTarget(PathNames.SystemINI, Path.Combine("db", PathNames.ModulsDB), Target(), m, false).ScanPciMemory(0, 0);
            // A memory scan of bus 0 alone writes three sections.
            Assert.Equal(new[] { "Sample host bridge", "Sample PCI Express root port", "Storage:IDE,etc" }, Column("Name"));
        }

        [Fact]
        public void HostScanAppendsTheHostDevicesWhenTheDependencesExist()
        {
            // A scan.ini whose DEPENDENCE section lists one path, ModulsDB.xml.
            File.WriteAllText("scan.ini", "[DEPENDENCE]\ntotal=1\npath0=ModulsDB.xml\n");
            ScanPciMain.ScanTargetDevicesIO(m, Target(), true);

            // With false, the six target sections stay and the three host functions follow them.
            ScanPciMain.ScanHostDevices(m, false);

            List<Dictionary<string, string>> devices = Devices();
            Assert.Equal(9, devices.Count);
            Assert.Equal("Sample local host bridge,0,0,0,3E30,host", string.Join(",", devices[6]["Name"], devices[6]["Bus"], devices[6]["Device"], devices[6]["Function"], devices[6]["DeviceID"], devices[6]["MemSpace"]));
            // A host function absent from the database is named Unknown, and device 1F is written
            // in hex.
            Assert.Equal("Unknown,0,1F,4,A323,host", string.Join(",", devices[8]["Name"], devices[8]["Bus"], devices[8]["Device"], devices[8]["Function"], devices[8]["DeviceID"], devices[8]["MemSpace"]));

            // 257 functions, all with ID dword 0x12348086: i >> 8 is the bus, (i >> 3) & 0x1F the
            // device and i & 7 the function, so i = 256 lands at 1:0.0, beyond the 256 functions
            // of bus 0.
            WritePlatform(string.Empty, string.Concat(Enumerable.Range(0, 257).Select(i => Pci(i >> 8, (i >> 3) & 0x1F, i & 7, 0x12348086))));
            // The host scan must finish within two minutes and reach bus 1; with true, exactly the
            // 257 new sections remain.
            Assert.True(System.Threading.Tasks.Task.Run(() => ScanPciMain.ScanHostDevices(m, true)).Wait(TimeSpan.FromMinutes(2)));
            Assert.Equal("257,1,0,0", string.Join(",", Devices().Count, Devices()[256]["Bus"], Devices()[256]["Device"], Devices()[256]["Function"]));
        }

        [Fact]
        public void TargetIniIsAppendedWithNamesFromTheModulesDatabase()
        {
            // Device00 has an ID in the database, Device01 has no DeviceID, and Device02 has an ID
            // the database lacks.
            File.WriteAllText("target.ini", "[General]\nDevices=3\n[Device00]\nName=Eth\nDeviceID=0x1521\nVendorID=0x8086\nBus=0x1\nDevice=0x0\nFunction=0x1\nBaseAddress0=0xFB100000\n" +
                                            "[Device01]\nName=Unlisted\n[Device02]\nName=Own name\nDeviceID=0xABCD\nVendorID=0x8086\n");

            ScanPciMain.ScanPciTargetIni(m, "target.ini", true);

            List<Dictionary<string, string>> devices = Devices();
            // Device01 writes no section; Device00 takes the database name and Device02 keeps its
            // own.
            Assert.Equal(new[] { "Sample Ethernet controller", "Own name" }, devices.Select(d => d["Name"]));
            // Values lose their 0x prefix.
            Assert.Equal("1,1,FB100000,target", string.Join(",", devices[0]["Bus"], devices[0]["Function"], devices[0]["BaseAddress0"], devices[0]["MemSpace"]));
            File.WriteAllText("empty.ini", "[Device00]\nDeviceID=1521\n");
            // A file with a device section but no [General] section throws.
            Assert.Throws<Exception>(() => ScanPciMain.ScanPciTargetIni(m, "empty.ini", true));
        }

        [Fact]
        public void PlatformConfigXmlIsAppended()
        {
            XmlDocument config = new XmlDocument();
            // A bridge at 0:1.0 with secondary bus 1 and subordinate bus 2, a function at 1:0.1
            // with three BARs, and a bridge at 1:0.2 with no name or IDs.
            config.LoadXml("<config><pci-devices><Bus ID='0x0'><Device ID='0x1'><Bridge-Function ID='0x0'><name>Root port</name><deviceID>0x2F02</deviceID><vendorID>0x8086</vendorID>" +
                           "<SecondaryBusNumber>0x01</SecondaryBusNumber><SubordinateBusNumber>0x02</SubordinateBusNumber></Bridge-Function></Device></Bus>" +
                           "<Bus ID='0x1'><Device ID='0x0'><Function ID='0x1'><name>Eth</name><deviceID>0x1521</deviceID><vendorID>0x8086</vendorID>" +
                           "<BaseAddress0>0xFB000000</BaseAddress0><BaseAddress1>0x1</BaseAddress1><BaseAddress2>0x0</BaseAddress2></Function>" +
                           "<Bridge-Function ID='0x2'><SecondaryBusNumber>0x02</SecondaryBusNumber><SubordinateBusNumber>0x02</SubordinateBusNumber></Bridge-Function></Device></Bus></pci-devices></config>");

            // Both converters append, so each of the three entries appears twice.
            new ScanPci(m).ConvertPlatformConfigXmlToSystemIni(config);
            ScanPciInterfaceControl.GetScanPciTarget(PathNames.SystemINI, PathNames.ModulsDB, Target(), m, false).ConvertPlatformConfigXmlToSystemIni(config);

            List<Dictionary<string, string>> devices = Devices();
            Assert.Equal(new[] { "Root port", "Eth", "", "Root port", "Eth", "" }, devices.Select(d => d["Name"]));
            // Bridges get subordinate then secondary, two hex digits each, so 0x02 and 0x01 give
            // 0201; the plain function gets 0000.
            Assert.Equal(new[] { "0201", "0000", "0202", "0201", "0000", "0202" }, devices.Select(d => d["SubbusRange"]));
            Assert.Equal(new[] { "1", "0", "1", "1", "0", "1" }, devices.Select(d => d["HeaderType"]));
            // The nameless bridge gets an empty DeviceID and zeroed BARs.
            Assert.Equal(new[] { ",00000000,00000000", ",00000000,00000000" }, devices.Where((d, i) => i % 3 == 2).Select(d => d["DeviceID"] + "," + d["BaseAddress0"] + "," + d["BaseAddress1"]));
            Assert.Equal("1,0,1,fb000000", string.Join(",", devices[1]["Bus"], devices[1]["Device"], devices[1]["Function"], devices[1]["BaseAddress0"]));
            XmlDocument none = new XmlDocument();
            none.LoadXml("<config><cpu /></config>");
            // A configuration without pci-devices makes both converters throw.
            Assert.Throws<Exception>(() => new ScanPci(m).ConvertPlatformConfigXmlToSystemIni(none));
            Assert.Throws<Exception>(() => ScanPciInterfaceControl.GetScanPciTarget(PathNames.SystemINI, PathNames.ModulsDB, Target(), m, false).ConvertPlatformConfigXmlToSystemIni(none));
        }

        [Fact]
        public void CountAndFlush()
        {
            ScanPciMain.ScanTargetDevicesIO(m, Target(), true);
            // Six sections: the five target functions and the sub card.
            Assert.Equal(6, ScanPciMain.GetNumberScannedDevices(m));

            Assert.True(Intel.GALDETRO.DataBase.Mdb.SytemINIoperations.IsDeviceExist("2F02"));
            // Flushing empties system.ini, and the device count drops to 0.
            ScanPciMain.FlushSystemINIFile(m);
            Assert.False(Intel.GALDETRO.DataBase.Mdb.SytemINIoperations.IsDeviceExist("2F02"));
            Assert.Equal(string.Empty, File.ReadAllText("system.ini"));
            Assert.Equal(0, ScanPciMain.GetNumberScannedDevices(m));

            // With false, a scan on the emptied file still writes its sections.
            ScanPciMain.ScanTargetDevicesIO(m, Target(), false);
            Assert.True(Intel.GALDETRO.DataBase.Mdb.SytemINIoperations.IsDeviceExist("2F02"));
            ScanPciInterfaceControl.FlushSystemIniFile(PathNames.SystemINI);
            Assert.False(Intel.GALDETRO.DataBase.Mdb.SytemINIoperations.IsDeviceExist("2F02"));
            File.WriteAllText("other.ini", "[General]\nDevices=3\n");
            // FlushSystemIniFile empties whichever file it is given.
            ScanPciInterfaceControl.FlushSystemIniFile("other.ini");
            Assert.Equal(string.Empty, File.ReadAllText("other.ini"));
        }

        [Fact]
        public void DevicesByClassOfTheInterfaceSide()
        {
            IHostInterface target = Target();
            ScanPciMain.ScanTargetDevicesIO(m, target, true);
            ScanPciMain.ScanHostDevices(m, false);

            // 0x02 with shift 24 and mask 0xFF selects PCI base class 02, network, and 0x0C05 with
            // shift 16 and mask 0xFFFF selects base class 0C with subclass 05, SMBus.
            List<DeviceSectionTemplate> ethernet = new ScanPci(target, m).GetDeviceListByClassID(0x02, 24, 0xFF);
            List<DeviceSectionTemplate> smbus = new ScanPci(Host(), m).GetDeviceListByClassID(0x0C05, 16, 0xFFFF);

            // A target scanner lists only target functions, and Host() gives only the host's A323.
            Assert.Equal(new[] { "1:0.0", "1:0.1" }, ethernet.Select(d => d.Bus + ":" + d.Device + "." + d.Function));
            Assert.Equal("A323", Assert.Single(smbus).DeviceID);

            // Scanning only bus 0 into bus0.ini leaves no Ethernet function but both class 06
            // bridges.
            ScanPci bus0 = new ScanPci(target, m) { PathToIni = "bus0.ini", AddHexaDecimalPrefix = true };
            bus0.ScanTargetDevicesIO(0, 0);
            Assert.Empty(bus0.GetDeviceListByClassID(0x02, 24, 0xFF));
            Assert.Equal(new[] { "2F00", "2F02" }, bus0.GetDeviceListByClassID(0x06, 24, 0xFF).Select(d => d.DeviceID));
        }

        [Fact]
        public void ScannerByInterfaceType()
        {
            // GetScanPciInterface picks the scanner class from the interface type.
            IScanPci host = ScanPciInterfaceControl.GetScanPciInterface(PathNames.SystemINI, PathNames.ModulsDB, Host(), m, true);
            IScanPci target = ScanPciInterfaceControl.GetScanPciInterface(PathNames.SystemINI, PathNames.ModulsDB, Target(), m, true);
            Assert.IsType<ScanPciHost>(host);
            Assert.IsType<ScanPciTarget>(target);

            target.ScanPciIO(0, 20);
            target.ScanSubCards();
            host.ScanPciMemory(0, 0);

            List<Dictionary<string, string>> devices = Devices();
            // Values here carry the 0x prefix; the sub card sits sixth because ScanSubCards ran
            // before the host scan.
            Assert.Equal(new[] { "0x2F00", "0x2F02", "0x953", "0x1521", "0x1521", "0x0A5001", "0x3E30", "0xA305", "0xA323" }, devices.Select(d => d["DeviceID"]));
            Assert.Equal(new[] { "target", "target", "target", "target", "target", "target", "host", "host", "host" }, devices.Select(d => d["MemSpace"]));
            Assert.Equal("0x1F,0x4", devices[8]["Device"] + "," + devices[8]["Function"]);
            Assert.Equal("0xfb002000", devices[5]["BaseAddress2"]);
        }

        [Fact]
        public void SubCardsWhoseValueMatchesAreAppendedWithTheirOwnBar()
        {
            ScanPciMain.ScanTargetDevicesIO(m, Target(), true);
            // Templates of 2F02 and C0B001, plus two hand-built SMBus templates at E0 and 20.
            List<Template1> cards = Intel.GALDETRO.DataBase.Mdb.ModulesDBMaster.GetTemplates1("2F02", "subcard", PathNames.ModulsDB);
            cards.AddRange(Intel.GALDETRO.DataBase.Mdb.ModulesDBMaster.GetTemplates1("C0B001", "subcard", PathNames.ModulsDB));
            cards.Add(new Template1 { access_type = "smbus", spare1 = "E0", function = "10", spare5 = "13", spare6 = "918101", memSpace = "t" });
            cards.Add(new Template1 { access_type = "smbus", spare1 = "20", function = "10", spare5 = "NR", spare6 = "918102", memSpace = "t" });

            ScanPci scanPci = new ScanPci(Target(), m);
            scanPci.AllSubCardsList = cards;
            scanPci.ScanSubCards();
            ScanPciInterfaceControl.GetScanPciTarget(PathNames.SystemINI, PathNames.ModulsDB, Target(), m, false).ScanSubCards(cards);

            List<Dictionary<string, string>> devices = Devices();
            // Each scan appends 0A5001 and 918100, and nothing from the hand-built templates.
            Assert.Equal(new[] { "0A5001", "918100", "0A5001", "918100" }, devices.Skip(6).Select(d => d["DeviceID"]));
            // Only 0A5001 gets a BaseAddress2; 918100 has no such key.
            Assert.Equal(new[] { "fb002000", null, "fb002000", null }, devices.Skip(6).Select(d => d.ContainsKey("BaseAddress2") ? d["BaseAddress2"] : null));
        }

        [Fact]
        public void BoardIsRecognisedByTheFruProductNameAndItsSubCardsAndVrmFixRun()
        {
            IHostInterface target = Target();
            ScanPciMain.ScanTargetDevicesIO(m, target, true);

            // Recognition returns C0B001, appends its VRM card and has the card's EEPROM
            // rewritten, as checked below.
            Assert.Equal("C0B001", new SvCrbDetection(target, m).SvCrbRecognitionStartProcess());

            Assert.Equal("918100,VRM 12.5 card,target", string.Join(",", Devices().Last()["DeviceID"], Devices().Last()["Name"], Devices().Last()["MemSpace"]));
            byte[] fixedImage = FruImage("MANUFACTURER", "PRODUCT NAME", "VRM125SN0001234", "PART NUMBER", "FRU FILE ID");
            Assert.Equal(fixedImage, new VrmFix(target).ReadEEprom(target, fixedImage.Length));
        }

        [Fact]
        public void VrmFruFixProgramsTheFileWithTheCardsSerialNumber()
        {
            IHostInterface target = Target();

            new VrmFix(target).VRM12_5FruFixBB("Fru_mbl.dat");

            // The EEPROM afterwards holds the FruImage with the card's 15-character serial.
            byte[] fixedImage = FruImage("MANUFACTURER", "PRODUCT NAME", "VRM125SN0001234", "PART NUMBER", "FRU FILE ID");
            Assert.Equal(fixedImage, new VrmFix(target).ReadEEprom(target, fixedImage.Length));
        }

        [Fact]
        public void FruEEpromIsMadeVisible()
        {
            IHostInterface target = Target();
            VrmFix vrmFix = new VrmFix(target);

            vrmFix.EnableVRM12_5FruEEprom(target);
            vrmFix.EnableVRM12_5ClientforHswUltFruEEprom(target);

            ISmbusInterface smbus = SmbusInterfaceFactory.OpenInterface(target);
            // A block read answers status 0 and count 0x10, then the block; after the two calls,
            // byte 10 of the block at F0/3A is 03 and at FE/3A is 01.
            Assert.Equal("00-10-00-11-22-33-44-55-66-77-88-99-03-BB-CC-DD-EE-FF", BitConverter.ToString(smbus.BlockRead(0xF0, 0x3A)));
            Assert.Equal("00-10-00-11-22-33-44-55-66-77-88-99-01-BB-CC-DD-EE-FF", BitConverter.ToString(smbus.BlockRead(0xFE, 0x3A)));
        }

        [Fact]
        public void FruEEpromIsReadProgrammedAndSaved()
        {
            IHostInterface target = Target();
            VrmFix vrmFix = new VrmFix(target);

            Assert.Equal("VRM125SN0001234", vrmFix.GetSerialNumber(target).Sstring);
            Assert.Equal(new byte[] { 0x00, 0xFF, 0xFF }, vrmFix.ReadEEprom(target, 0x84).Skip(0x81));
            vrmFix.ProgramEEprom(new byte[] { 1, 2, 3 }, target);
            byte[] read = vrmFix.ReadEEprom(target, 4);
            // ProgramEEprom writes from offset 0, and the fourth byte keeps its earlier 0.
            Assert.Equal(new byte[] { 1, 2, 3, 0 }, read);
            vrmFix.SaveTofile(read, "eeprom.bin");
            // SaveTofile writes the bytes as they are.
            Assert.Equal(read, File.ReadAllBytes("eeprom.bin"));
        }
    }
}
