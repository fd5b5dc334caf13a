using System;
using System.Globalization;
using Intel.GALDETRO.Common.Templates;
using Intel.GALDETRO.Services.HostInterface;
using Intel.GALDETRO.Services.Smbus;
using tutilities;

namespace Intel.GALDETRO.DataBase.Mdb
{
    /// <summary>
    /// Reads the values that templates of the modules database point at
    /// </summary>
    public class MDBReaderWriter
    {
        private IHostInterface hif;

        /// <summary>
        /// Reads through the given host interface, or through the local host interface when none is given
        /// </summary>
        /// <param name="hif">host interface</param>
        /// <param name="m">stlibs log/recording object</param>
        public MDBReaderWriter(IHostInterface hif, stlibs.stlibs m)
        {
            this.hif = hif ?? HInterfaceFactory.OpenInterface(HostInterfaceType.HOST_IF_DIRECT);
        }

        /// <summary>
        /// Reads the value at the template's place: for access_type "smbus" the data of the block
        /// at address spare1 and command function, as upper-case hex
        /// </summary>
        /// <param name="template">the template</param>
        /// <param name="m">stlibs log/recording object</param>
        /// <param name="args">not used</param>
        /// <returns>the value, "NA" for an access type it does not know, "NR" when the read fails</returns>
        public string ReadTemplate1(Template1 template, stlibs.stlibs m, params object[] args)
        {
            if (!string.Equals(template.access_type.Trim(), "smbus", StringComparison.OrdinalIgnoreCase))
            {
                return "NA";
            }

            ISmbusInterface smbus = null;
            try
            {
                smbus = SmbusInterfaceFactory.OpenInterface(hif);
                byte[] block = smbus.BlockRead(byte.Parse(Converter.Remove0x(template.spare1.Trim()), NumberStyles.HexNumber),
                                               byte.Parse(Converter.Remove0x(template.function.Trim()), NumberStyles.HexNumber));
                return BitConverter.ToString(block, 2).Replace("-", string.Empty);
            }
            catch (Exception ex)
            {
                m.wtdebug("Can not read template of {0}: {1}", template.devid, ex.Message);
                return "NR";
            }
            finally
            {
                SmbusInterfaceFactory.CloseInterface(smbus);
            }
        }
    }
}
