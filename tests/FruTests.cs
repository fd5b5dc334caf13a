/*
 * VRM12_5FruFixBB is checked against VRM EEPROM images written into the platform description, and
 * FruFile's rewriting of a board info area is checked on a hand-built FRU file. Afterwards the
 * EEPROM must hold the FruImage with the card's serial number or be left as it was, or else the
 * call must throw.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using Intel.GALDETRO.Formats.Fru;
using Intel.GALDETRO.Services.HostInterface;
using Xunit;

namespace Intel.GALDETRO.Actions.Scan.Tests
{
    /// <summary>
    /// The VRM 12.5 FRU fix and the board info area of FruFile
    /// </summary>
    public class FruTests : ScanTestBase
    {
        /// <summary>
        /// Builds a zero-filled 0x83-byte image so that index 0x82 exists; VrmEEprom(66, 0xD4,
        /// 0x43, serial, 0xFF) puts 0xD4 at 0x42 and the 20 ASCII characters at 0x43 to 0x56.
        /// </summary>
        private static byte[] VrmEEprom(int serialLengthAt, byte serialLength, int serialAt, string serial, byte at0x82)
        {
            byte[] image = new byte[0x83];
            image[serialLengthAt] = serialLength;
            Encoding.ASCII.GetBytes(serial).CopyTo(image, serialAt);
            image[0x82] = at0x82;
            return image;
        }

        [Fact]
        public void FixKeepsTheTwentyByteSerialNumberAt0x43()
        {
            // 0xD4 is a FRU type/length byte: type bits 11 for 8-bit ASCII, and the low six bits
            // give 0x14, which is 20.
            WritePlatform(EEprom(VrmEEprom(66, 0xD4, 0x43, "VRM125SN000000000020", 0xFF)));
            IHostInterface target = Target();

            new VrmFix(target).VRM12_5FruFixBB("Fru_mbl.dat");

            byte[] expected = FruImage("MANUFACTURER", "PRODUCT NAME", "VRM125SN000000000020", "PART NUMBER", "FRU FILE ID");
            Assert.Equal(expected, new VrmFix(target).ReadEEprom(target, expected.Length));
        }

        [Fact]
        public void FixNotRequiredLeavesTheEEpromAndNoSerialNumberOrNoFileAreErrors()
        {
            // With 0x00 at 0x82 the image reads back unchanged, so nothing was written.
            byte[] image = VrmEEprom(57, 0x0F, 58, "VRM125SN0001234", 0x00);
            WritePlatform(EEprom(image));
            IHostInterface target = Target();
            new VrmFix(target).VRM12_5FruFixBB("Fru_mbl.dat");
            Assert.Equal(image, new VrmFix(target).ReadEEprom(target, image.Length));

            WritePlatform(EEprom(VrmEEprom(57, 0x0E, 58, "VRM125SN0001234", 0xFF)));
            target = Target();
            // This EEPROM, with length byte 0x0E and 0xFF at 0x82, is refused for its serial
            // number, yet with missing.dat the file error is what comes back.
            Assert.Contains("valid SN", Assert.Throws<Exception>(() => new VrmFix(target).VRM12_5FruFixBB("Fru_mbl.dat")).Message);
            Assert.Contains("Can not find file", Assert.Throws<Exception>(() => new VrmFix(target).VRM12_5FruFixBB("missing.dat")).Message);
        }

        [Fact]
        public void LongerSerialNumberGivesABoardAreaThatParsesBackAndMovesTheAreaBehindIt()
        {
            // One 8-byte product area: format 1, length 1 and checksum 0xFE, since 1 + 1 + 0xFE =
            // 0x100 sums to 0.
            byte[] productArea = { 1, 1, 0, 0, 0, 0, 0, 0xFE };
            byte[] image = FruImage("MANUFACTURER", "PRODUCT NAME", "000000000000000", "PART NUMBER", "FRU FILE ID", "CUSTOM").Concat(productArea).ToArray();
            // The product area is the last 8 bytes, so its offset in 8-byte units is (length - 8)
            // / 8.
            image[4] = (byte)((image.Length - 8) / 8);
            // The negated sum of the first seven bytes makes all eight header bytes sum to 0
            // modulo 256.
            image[7] = (byte)(-image.Take(7).Sum(b => b) & 0xFF);
            File.WriteAllBytes("fru.dat", image);
            FruFile fru = new FruFile();
            fru.Load("fru.dat");
            byte[] header = fru.GetCommonHeader();
            fru.ReadBoarInfoArea();
            fru.SetCommonHeader(header[1], header[2], header[3], header[4], header[5]);

            // The serial grows from 15 to 20 characters, so the board area must grow and push the
            // product area back.
            fru.SetBoardInfoArea(fru.GetBoardInfoAreaMfgDateTime(), fru.GetBoardInfoAreaBoardManufacturer(), fru.GetBoardInfoAreaBoardProductName(),
                                 new FruRetType("Serial Number", DataType.TypeCode, Encoding.ASCII.GetBytes("VRM125SN000000000020")),
                                 fru.GetBoardInfoAreaBoardPartNumber(), fru.GetBoardInfoAreaFruFileId(), fru.GetBoardInfoAreaCustomFields());

            byte[] bytes = fru.BytesStream;
            // Header byte 3 gives the board offset and the board's byte 1 its length, both in
            // 8-byte units.
            int board = bytes[3] * 8;
            int length = bytes[board + 1] * 8;
            Assert.Equal(0, bytes.Take(8).Sum(b => b) & 0xFF);
            Assert.Equal(0, bytes.Skip(board).Take(length).Sum(b => b) & 0xFF);
            Assert.Equal(board + length, bytes[4] * 8);
            Assert.Equal(productArea, bytes.Skip(board + length));
            File.WriteAllBytes("fru.dat", bytes);
            fru = new FruFile();
            fru.Load("fru.dat");
            Assert.Equal(new[] { "Board Manufacturer=MANUFACTURER", "Board Product Name=PRODUCT NAME", "Board Serial Number=VRM125SN000000000020",
                                 "Board Part Number=PART NUMBER", "FRU File ID=FRU FILE ID", "Custom Field=CUSTOM" },
                         fru.ReadBoarInfoArea().Select(f => f.FieldName + "=" + f.Sstring));
        }
    }
}
