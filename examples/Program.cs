using System;
using System.IO;
using Intel.GALDETRO.Actions.Scan;
using Intel.GALDETRO.Services.HostInterface;

namespace ScanExample
{
    /// <summary>
    /// Scans the target board and the host into system.ini, then recognises the board
    /// </summary>
    public static class Program
    {
        public static void Main()
        {
            stlibs.stlibs m = new stlibs.stlibs();
            ScanPciMain.RunScanPciAll(HInterfaceFactory.OpenInterface(HostInterfaceType.HOST_IF_PCIE), m, true);

            // RunScanPciAll closes the interface it was given: board detection opens the target again
            SvCrbDetection detection = new SvCrbDetection(HInterfaceFactory.OpenInterface(HostInterfaceType.HOST_IF_PCIE), m);
            string board = detection.SvCrbRecognitionStartProcess();

            Console.WriteLine(File.ReadAllText(PathNames.SystemINI));
            Console.WriteLine("Board: " + board);
        }
    }
}
