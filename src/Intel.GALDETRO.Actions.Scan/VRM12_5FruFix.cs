/*
 * Rewrites a VRM12.5 card's FRU EEPROM from a template file, keeping the card's own serial number.
 * VRM12_5FruFixBB enables the EEPROM over SMBus and checks that the template file exists. It then
 * checks two marker bytes and reads the serial number, builds an image from the file with that
 * serial patched into the board info area, writes it, and reads it back to verify. The two Enable
 * methods differ only in the SMBus block they edit. GetSerialNumber, IsFixRequires, ReadEEprom and
 * ProgramEEprom share one EEprom_AT24C256 setup, but ProgramEEprom's last SetParameters byte
 * differs.
 */
using System;
using System.IO;
using System.Reflection;
using Intel.GALDETRO.Services.HostInterface;
using Intel.GALDETRO.Services.Smbus;
using Intel.GALDETRO.Hardware.EEproms;
using Intel.GALDETRO.Formats.Fru ;

namespace Intel.GALDETRO.Actions.Scan
{
    public class VrmFix
    {
        /// <summary>
        /// Used only by the constructor; each method below takes its own host interface argument.
        /// </summary>
        IHostInterface hif;

          public VrmFix(IHostInterface hif)
        {
            this.hif = hif;
           
           
        }
          /// <summary>
          /// fileName is resolved under a "files" folder next to the executing assembly. The method
          /// returns without writing when IsFixRequires is false, and throws when the file, the
          /// serial number or the read-back check fails.
          /// </summary>
          public void VRM12_5FruFixBB(string fileName )
          {
              //Check if fix is required

              string currentPath = string.Empty;
              byte[] retBuf;
              byte[] readBuffer;
              string fullPath = string.Empty;
              FruRetType fret = null ; 


              currentPath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);


              try
              {

                  // Runs before the file check, so the enable bit is cleared even when the method
                  // later throws for a missing file.
                  EnableVRM12_5FruEEprom(hif);
                

                  fullPath = Path.Combine(Path.Combine(currentPath, "files"), fileName);       

                   if (!File.Exists(fullPath))
                   {
                      throw new Exception(string.Format("Can not find file:{0}", fullPath));
                   }
                
                   // Cards whose bytes 0x81 and 0x82 are not 0x00 and 0xFF are left unchanged.
                   if (!IsFixRequires(hif))
                   {
                       return;
                   }

                   // Read before the EEPROM is overwritten, because the image written below takes
                   // its serial from here.
                   fret = GetSerialNumber(hif );



                   Intel.GALDETRO.Formats.Fru.FruFile fru = new Intel.GALDETRO.Formats.Fru.FruFile();


                   fru.Load(fullPath);
                   retBuf = fru.GetCommonHeader();
                   fru.ReadBoarInfoArea();
                   // Indexes 1 to 5 of the header read from the file are passed back in, so the
                   // image keeps the file's header values.
                   fru.SetCommonHeader(retBuf[1], retBuf[2], retBuf[3], retBuf[4], retBuf[5]);

                   // Every board info field comes from the file except the serial number, which is
                   // the card's own.
                   fru.SetBoardInfoArea(fru.GetBoardInfoAreaMfgDateTime(), fru.GetBoardInfoAreaBoardManufacturer(), fru.GetBoardInfoAreaBoardProductName(), fret , fru.GetBoardInfoAreaBoardPartNumber(), fru.GetBoardInfoAreaFruFileId(), fru.GetBoardInfoAreaCustomFields());
                   

                    ProgramEEprom(fru.BytesStream, hif);

                   // The read-back covers exactly the bytes written, starting at offset 0.
                   readBuffer =  ReadEEprom(hif, fru.BytesStream.Length);

                   for (int i = 0; i < readBuffer.Length; i++)
                   {
                       if (readBuffer[i] != fru.BytesStream[i])
                       {
                           // The first differing byte stops the check; its offset and both values
                           // are reported in hex.
                           throw new Exception(string.Format("FRU EEprom verify failed! Offset:{0:x2} , Expected {1:x2} , Got: {2:x2}", i, fru.BytesStream[i], readBuffer[i]));
                       }

                   }
                


              }
              catch (Exception ex)
              {

                  throw ex;
              }


          }
           
       

       /// <summary>
       /// Changes EEprom type 
       /// In order to make FRU EEprom visble over PCIE and SMbus for 3RD vendors utilities
       /// </summary>
       /// <param name="hif"></param>
        public void EnableVRM12_5FruEEprom(IHostInterface hif)
        {
            
            //Enable EEPROM on PCIe

           ISmbusInterface smbus = null;
           // Reads the configuration block, clears bit 0x80 of its byte 10 and writes it back. For
           // example, 0xC5 becomes 0x45.
           byte[] reqBytes;
            byte[] buffer;
            byte storageOrg;
            try
            {
            smbus = SmbusInterfaceFactory.OpenInterface(hif);
             //Read FRU Configuration EEprom
             reqBytes = smbus.BlockRead(0xF0, 0x3A);
             // The first two bytes of the BlockRead reply are dropped, and only the rest is
             // written back. A reply shorter than 13 bytes makes the index 10 access throw.
             buffer = new byte[reqBytes.Length - 2];
             System.Buffer.BlockCopy(reqBytes,2,buffer,0,reqBytes.Length -2); 
             //Turn on EEprom
             storageOrg = buffer[10];
             buffer[10] = (byte)(storageOrg & ~0x80);
             //Write to FRU Configuration EEprom
             smbus.BlockWrite(0xF0,0x3A, buffer);
 
            }
            catch (Exception)
            {
 
            }
            finally
            {


                // Every exception in the try is swallowed, so a failed enable is silent. The
                // interface is closed on every path.
                SmbusInterfaceFactory.CloseInterface(smbus);


            }

        }


        /// <summary>
        /// Same read, clear and write sequence as EnableVRM12_5FruEEprom, but on the block at 0xFE
        /// instead of 0xF0. Errors are swallowed in the same way.
        /// </summary>
        public void EnableVRM12_5ClientforHswUltFruEEprom(IHostInterface hif)
        {

            //Enable EEPROM on PCIe

            ISmbusInterface smbus = null;
            byte[] reqBytes;
            byte[] buffer;
            byte storageOrg;
            try
            {
                smbus = SmbusInterfaceFactory.OpenInterface(hif);
                //Read FRU Configuration EEprom
                reqBytes = smbus.BlockRead(0xFE, 0x3A);
                buffer = new byte[reqBytes.Length - 2];
                System.Buffer.BlockCopy(reqBytes, 2, buffer, 0, reqBytes.Length - 2);
                //Turn on EEprom
                storageOrg = buffer[10];
                buffer[10] = (byte)(storageOrg & ~0x80);
                //Write to FRU Configuration EEprom
                smbus.BlockWrite(0xFE, 0x3A, buffer);

            }
            catch (Exception)
            {

            }
            finally
            {


                SmbusInterfaceFactory.CloseInterface(smbus);


            }

        }





        /// <summary>
        /// Two layouts are tried. If byte 57 is exactly 0x0F, the 15 bytes at 58 to 72 are used.
        /// Otherwise, if the low six bits of byte 66 equal 0x14, the 20 bytes at 67 to 86 are used;
        /// for example, 0xD4 &amp; 0x3F gives 0x14 and is accepted. It throws when neither layout
        /// is found or the serial text is blank.
        /// </summary>
        public FruRetType GetSerialNumber(IHostInterface hif)
        {
           
            byte val;
            byte[] bufferout = null;
            FruRetType fret = null;
            
            
            EEprom_AT24C256 eeprom;
            
            int i;
            int j;

            try
            {
                eeprom = new EEprom_AT24C256(AT24C256_AcessType.SMbus, 0x72, hif);
                eeprom.SetParameters(new byte[] {0x0c, 0xF0, 168, 0x03  });
                #region "Found SN of platform in EEprom th Device select reg (R57): data is size =0xf SERIAL NUMBER_TYPE_CODE, SN follows"
                val  = eeprom.ReadByte(57);
                    if (val == 0x0f)
                {
                    bufferout = new byte[15];
                    for (i = 0; i < 15; i++)
                    {
                        bufferout[i] = eeprom.ReadByte((uint )(58 + i));
                    }
                    fret = new FruRetType("Serial Number", DataType.TypeCode, bufferout);
                   
                }
                #endregion

                #region "Otherwise found SN of platform in EEprom th Device select reg (R42): data is size =0x14 SERIAL NUMBER_TYPE_CODE (20 hex characters), SN follows"

                else
                {
                val = eeprom.ReadByte(66);
                if ((val & 0x3F) == 0x14)
                {
                  bufferout = new byte[20];
                 for (j = 0; j < 20; j++)
                 {
                    bufferout[j] = eeprom.ReadByte((uint )(0x43 + j));
                   }
                   
                   fret = new FruRetType("Serial Number", DataType.TypeCode, bufferout);
                }
                }
                #endregion
                if (fret == null || fret.Sstring.Trim() == string.Empty)
                {
                    throw new Exception("Can not detect valid SN in FRU EEprom on VRM12.5 card!");
                }

                return fret;
            }
            catch (Exception ex)
            {

                throw ex;
            }




        }



        /// <summary>
        /// True only when byte 0x81 is 0x00 and byte 0x82 is 0xFF. Read errors propagate to the
        /// caller.
        /// </summary>
        private bool IsFixRequires(IHostInterface hif)
        {

            byte val1;
            byte val2;
         
             EEprom_AT24C256 eeprom;
            //0x81=0x00 && 0x82=0xff
            try
            {
                eeprom = new EEprom_AT24C256(AT24C256_AcessType.SMbus, 0x72, hif);
                eeprom.SetParameters(new byte[] { 0x0c, 0xF0, 168, 0x03 });
                val1 = eeprom.ReadByte( 0x0081);
                val2 = eeprom.ReadByte( 0x0082);
                return (val1 == 0x00 && val2 == 0xFF);


            }
            catch (Exception ex)
            {
                throw ex;


            }



        }

        /// <summary>
        /// Reads len bytes from offset 0 using the same EEPROM setup as the serial number reads.
        /// </summary>
        public byte[] ReadEEprom(IHostInterface hif, int len)
        {

            EEprom_AT24C256 eeprom;
            eeprom = new EEprom_AT24C256(AT24C256_AcessType.SMbus, 0x72, hif);
            eeprom.SetParameters(new byte[] { 0x0c, 0xF0, 168, 0x03 });
            return  eeprom.ReadBuffer( 0x0000, len);



        }


        /// <summary>
        /// FileMode.Create overwrites any existing file; the stream is closed even when the write
        /// throws.
        /// </summary>
        public void SaveTofile(byte[] buffer, string pathToFile)
        {
            FileStream fs = null;
            try
            {
               fs =  new FileStream(pathToFile, FileMode.Create);
               fs.Write(buffer, 0, buffer.Length);

            }
            catch (Exception ex)
            {

                throw ex;
            }
            finally
            {
                if(fs != null)
                    fs.Close();
            }


        }


        /// <summary>
        /// Writes all of data starting at offset 0. The last SetParameters byte here is 0x04, where
        /// the read methods use 0x03.
        /// </summary>
        public void ProgramEEprom(byte[] data , IHostInterface hif)
        {

            try
            {
                EEprom_AT24C256 eeprom;
                eeprom = new EEprom_AT24C256(AT24C256_AcessType.SMbus, 0x72, hif);
                eeprom.SetParameters(new byte[] { 0x0c, 0xF0, 168, 0x04 });
                eeprom.WriteBuffer(0x0000, data ,0, data .Length);

            }
            catch (Exception ex)
            {
                throw ex;
            }

        }


    }
}
