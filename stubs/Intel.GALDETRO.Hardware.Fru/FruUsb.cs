// Stand-in for the FRU reader on a USB disk-on-key: reads the FRU image file that the platform description
// (see PlatformHostInterface) names in its fru-usb element, relative to the description.
using System;
using System.Collections.Generic;
using System.Xml;
using Intel.GALDETRO.Formats.Fru;
using Intel.GALDETRO.Services.HostInterface;

namespace Intel.GALDETRO.Hardware.Fru
{
    /// <summary>
    /// The FRU EEPROM of a USB disk-on-key
    /// </summary>
    public class FruUsb : IFruEEprom
    {
        /// <inheritdoc/>
        public List<FruRetType> ReadBoarInfoArea()
        {
            XmlDocument description = PlatformHostInterface.LoadDescription();
            XmlElement usb = (XmlElement)description.SelectSingleNode("/platform/fru-usb");
            if (usb == null)
            {
                throw new Exception("No USB disk-on-key with a FRU image");
            }
            FruFile fru = new FruFile();
            fru.Load(new Uri(new Uri(description.BaseURI), usb.GetAttribute("file")).LocalPath);
            return fru.ReadBoarInfoArea();
        }
    }
}
