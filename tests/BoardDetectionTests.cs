/*
 * SvCrbDetection is checked along three routes to a board ID: a system.ini filled from a
 * target.ini, an SMBus block read when no FRU names the board, and DetectBoard limited to
 * candidate IDs. An empty string means no board was found.
 */
using System;
using System.IO;
using Xunit;

namespace Intel.GALDETRO.Actions.Scan.Tests
{
    /// <summary>
    /// The ways SvCrbDetection finds a board, or none
    /// </summary>
    public class BoardDetectionTests : ScanTestBase
    {
        [Fact]
        public void DetectionNeedsSystemIniAndTakesABoardFoundThere()
        {
            // Before any target.ini has been scanned, recognition throws instead of returning an
            // empty ID.
            Assert.Throws<Exception>(() => new SvCrbDetection(Target(), m).SvCrbRecognitionStartProcess());

            File.WriteAllText("target.ini", "[General]\nDevices=1\n[Device00]\nName=Board\nDeviceID=0xc0b002\nVendorID=0x8086\n");
            ScanPciMain.ScanPciTargetIni(m, "target.ini", true);

            Assert.Equal("c0b002", new SvCrbDetection(Target(), m).SvCrbRecognitionStartProcess(), ignoreCase: true);
        }

        [Fact]
        public void WithoutAFruTheBoardIsRecognisedByTheValuesRead()
        {
            ScanPciMain.FlushSystemINIFile(m);
            WritePlatform("<smbus address='E0' command='20' data='0B02' />");
            // Block E0/20 with data 0B02 yields C0B002, while 0B09 below yields no board.
            Assert.Equal("C0B002", new SvCrbDetection(Target(), m).SvCrbRecognitionStartProcess());

            WritePlatform("<smbus address='E0' command='20' data='0B09' />");
            Assert.Equal(string.Empty, new SvCrbDetection(Target(), m).SvCrbRecognitionStartProcess());
        }

        [Fact]
        public void DetectBoardLooksOnlyAtTheGivenPlatforms()
        {
            ScanPciMain.ScanTargetDevicesIO(m, Target(), true);

            // C0B002 alone gives no board; C0B001 is found once it is a candidate, and the params
            // form returns the same as the array form.
            Assert.Equal(string.Empty, new SvCrbDetection(Target(), m).DetectBoard(new string[] { "C0B002" }));
            Assert.Equal("C0B001", new SvCrbDetection(Target(), m).DetectBoard(new string[] { "C0B002", "C0B001" }));
            Assert.Equal("C0B001", new SvCrbDetection(Target(), m).DetectBoard("C0B002", "C0B001"));
        }
    }
}
