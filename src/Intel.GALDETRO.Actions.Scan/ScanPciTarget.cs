/*
 * Mirrors the host scanner, but tags each forwarded scan call with the mode string "target".
 * GetScanPciInterface picks this class for any interface that is not direct.
 */
using System.Collections.Generic;
using Intel.GALDETRO.Services.HostInterface;
using stlibs;
using Intel.GALDETRO.Common.Templates;
using System.Xml;

namespace Intel.GALDETRO.Actions.Scan
{
    public class ScanPciTarget : ScanPciCommon, IScanPci
    {
        public ScanPciTarget(string pathToSystemIni, string pathToMdbXml, IHostInterface hif, stlibs.stlibs m, bool hexPrefix)
            : base(pathToSystemIni, pathToMdbXml, hif, m, hexPrefix)
        {
        }

        #region IScanPci Members

        /// <summary>
        /// The bus bounds go to the base overload as given; no range check happens here.
        /// </summary>
        public void ScanPciIO(byte lowBus, byte highBus)
        {
            ScanPciIO(lowBus, highBus, "target");
        }

        public void ScanPciMemory(byte lowBus, byte highBus)
        {
            ScanPciMemory(lowBus, highBus, "target");
        }

        public void ScanSubCards()
        {
            base.ScanSubCards("target");
        }

        #endregion

        /// <summary>
        /// Lets the caller supply the sub-card list, which is passed with "target" to the base
        /// overload.
        /// </summary>
        public void ScanSubCards(List<Template1> allSubCards)
        {
            base.ScanSubCards("target", allSubCards);
        }

        public void ConvertPlatformConfigXmlToSystemIni(XmlDocument pltConfigDocument)
        {
            base.ConvertPlatformConfigXmlToSystemIni(pltConfigDocument);
        }
    }
}
