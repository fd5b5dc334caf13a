/*
 * Chooses which IScanPci implementation to build: a direct host interface gets ScanPciHost, and
 * any other interface type gets ScanPciTarget. Both are built from the same five arguments. The
 * class also exposes the shared system ini flush, so callers do not need a scanner instance for
 * it.
 */
using Intel.GALDETRO.Services.HostInterface;
using stlibs;
using Intel.GALDETRO.Common.Templates;

namespace Intel.GALDETRO.Actions.Scan
{
    public static class ScanPciInterfaceControl
    {
        #region factories
        public static IScanPci GetScanPciTarget(string pathToSystemIni, string pathToMdbXml, IHostInterface hif, stlibs.stlibs m, bool hexPrefix)
        {
            return new ScanPciTarget(pathToSystemIni, pathToMdbXml, hif, m, hexPrefix);
        }

        public static IScanPci GetScanPciHost(string pathToSystemIni, string pathToMdbXml, IHostInterface hif, stlibs.stlibs m, bool hexPrefix)
        {
            return new ScanPciHost(pathToSystemIni, pathToMdbXml, hif, m, hexPrefix);
        }

        public static IScanPci GetScanPciInterface(string pathToSystemIni, string pathToMdbXml, IHostInterface hif, stlibs.stlibs m, bool hexPrefix)
        {
            // Only HOST_IF_DIRECT selects the host scanner; every other value returned by
            // GetInterfaceType falls through to the target scanner.
            if (hif.GetInterfaceType() == HostInterfaceType.HOST_IF_DIRECT)
            {
                return GetScanPciHost(pathToSystemIni, pathToMdbXml, hif, m, hexPrefix);
            }
            return GetScanPciTarget(pathToSystemIni, pathToMdbXml, hif, m, hexPrefix);
        }
        #endregion
        /// <summary>
        /// This static pass-through lets callers flush the file before any scanner exists.
        /// </summary>
        public static void FlushSystemIniFile(string pathToSystemIni)
        {
            ScanPciCommon.FlushSystemIniFile(pathToSystemIni);
        }
    }
}
