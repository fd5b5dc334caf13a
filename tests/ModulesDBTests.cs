/*
 * Checks that the modules database finds devices by hex id with or without a 0x prefix and in
 * either case, and gives null or an empty name for unknown ids or vendors. It also checks that
 * templates are filtered by type, and that ReadTemplate1 answers smbus reads from the platform
 * description. Each test reads the ModulsDB.xml that ScanTestBase copies into a fresh working
 * directory.
 */
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using Intel.GALDETRO.Common.Templates;
using Intel.GALDETRO.DataBase.Mdb;
using Xunit;

namespace Intel.GALDETRO.Actions.Scan.Tests
{
    /// <summary>
    /// Queries of the modules database and reads of its templates
    /// </summary>
    public class ModulesDBTests : ScanTestBase
    {
        [Fact]
        public void ModulesAreFoundByDeviceIdAsHexAndTemplatesByType()
        {
            XmlDocument modulesDB = new XmlDocument();
            modulesDB.Load(PathNames.ModulsDB);

            Assert.Equal("Sample Ethernet controller", ModulesDBMaster.GetDeviceHeader("0x1521", modulesDB).Dev_name);
            Assert.Equal("Sample PCI Express root port", ModulesDBMaster.GetDeviceHeader("2f02", modulesDB).Dev_name);
            // An id absent from the database yields null, not an empty header.
            Assert.Null(ModulesDBMaster.GetDeviceHeader("ABCD", modulesDB));
            Assert.Equal("Sample Ethernet controller", ModulesDBMaster.GetModuleName("0X1521", "8086", PathNames.ModulsDB));
            // The device id is known but vendor 1234 does not match, so the name comes back empty;
            // the vendor is part of the match.
            Assert.Equal(string.Empty, ModulesDBMaster.GetModuleName("1521", "1234", PathNames.ModulsDB));

            Template1 riser = Assert.Single(ModulesDBMaster.GetTemplates1("2F02", "subcard", modulesDB));
            // The seven fields are joined to check them in one assert; the trailing comma shows
            // that comments is empty.
            Assert.Equal("2F02,0xE2,0x10,0xA5,0A5001,0x2000,", string.Join(",", riser.devid, riser.spare1, riser.function, riser.spare5, riser.spare6, riser.sub_offset, riser.comments));
            // The same device has no boardid templates, and these overloads take the path instead
            // of a loaded document.
            Assert.Empty(ModulesDBMaster.GetTemplates1("2F02", "boardid", PathNames.ModulsDB));
            Assert.Empty(ModulesDBMaster.GetTemplates1("ABCD", "subcard", PathNames.ModulsDB));

            Assert.Equal(new[] { "C0B001", "C0B002" }, ModulesDBMaster.GetDevicesIDofBoards(PathNames.ModulsDB));
            List<object> boards = ModulesDBMaster.GetAllModulesTemplates1("boardid", PathNames.ModulsDB);
            // Each entry is a List<Template1> boxed as object, and Single requires each board to
            // hold exactly one template.
            Assert.Equal(new[] { "SV CRB SAMPLE", "0B02" }, boards.Select(b => ((List<Template1>)b).Single().comments));
        }

        [Fact]
        public void ReadTemplate1AnswersTheSmbusDataOrNAOrNR()
        {
            MDBReaderWriter reader = new MDBReaderWriter(Target(), m);

            Assert.Equal("A5", reader.ReadTemplate1(new Template1 { access_type = "smbus", spare1 = "0xE2", function = "0x10" }, m));
            // access_type matches regardless of case, and the 0x prefix on spare1 and function is
            // optional.
            Assert.Equal("0011223344556677889983BBCCDDEEFF", reader.ReadTemplate1(new Template1 { access_type = "SMBus", spare1 = "F0", function = "3A" }, m, null));
            // A non-smbus access type gives NA.
            Assert.Equal("NA", reader.ReadTemplate1(new Template1 { access_type = "io", spare1 = "0xE2", function = "0x10" }, m, null));
            // An address with no data on the platform gives NR.
            Assert.Equal("NR", reader.ReadTemplate1(new Template1 { access_type = "smbus", spare1 = "0x20", function = "0x10" }, m, null));

            WritePlatform(string.Empty, "<smbus address='E2' command='10' data='5A' />");
            // With a null interface, the read is answered from the host element of the platform
            // written just above.
            Assert.Equal("5A", new MDBReaderWriter(null, m).ReadTemplate1(new Template1 { access_type = "smbus", spare1 = "E2", function = "10" }, m));
        }
    }
}
