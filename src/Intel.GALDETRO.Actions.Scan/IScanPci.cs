/*
 * Declares the contract for PCI I/O and memory scans over a bus range, subcard scans (all
 * subcards, or only those in a template list), and turning a platform config XML into system.ini.
 */
using System.Collections.Generic;
using System.Xml;
using System .Collections ;
using Intel.GALDETRO.Common.Templates;

namespace Intel.GALDETRO.Actions.Scan
{
    public interface IScanPci
    {
        
        void ScanPciIO(byte lowBus, byte highBus);
        void ScanPciMemory(byte lowBus, byte highBus);
        void ScanSubCards();
        void ScanSubCards(List<Template1>   templatesList);
        void ConvertPlatformConfigXmlToSystemIni(XmlDocument pltConfigDocument);



    }
}
