/*
 * Discovers PCI devices and records each one as a numbered "DeviceN" section in an INI file, along
 * with a "General" section that holds the running device count and a timestamp. Target devices are
 * found in one of two ways: configuration dword reads through the host interface, or reads of a
 * memory-mapped configuration window. Host devices come from the PLX wrapper's enumeration, and
 * further entries can be imported from a platform config XML or a target INI. Every scan or import
 * first reads General/Devices and numbers its new sections after that count, so calls append, and
 * only FlushSystemIniFile starts a fresh file. Sub-card templates looked up for each found device
 * ID collect in allSubCards, which ScanSubCards probes afterwards, so it must run after the scans
 * or imports that fill that list.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;
using System.Linq;

using Intel.GALDETRO.DataBase.Mdb; //for reading Data from mdb files
using Intel.GALDETRO.Services.HostInterface;
using Intel.GALDETRO.Formats.Ini;
using Intel.GALDETRO.Formats.Fru;
using Intel.GALDETRO.Wrappers.PLXSdkWrapper;
using tutilities;//using the Utilities library
using System.Xml;
using Intel.GALDETRO.Common.Templates;

namespace Intel.GALDETRO.Actions.Scan
{
    /// <summary>
    /// Main Class to scan devices
    /// main function : for scani on target run scanTargetDeviecs(lowBus,highBus) (and the files are saves by defualt in PathNames.SystemINI)
    /// main function : for scani on host run scanHostDeviecs() (and the files are saves by defualt in PathNames.SystemINI)
    /// </summary>
    public class ScanPci
    {
        /// <summary>
        /// Default path to the System.Ini file
        /// </summary>
        private string pathToIni;

        /// <summary>
        /// Add Hexa Decimal prefix to Bus device and function etc.
        /// </summary>
        private bool addHexaDecimalPrefix;

        /// <summary>
        /// Host interface 
        /// </summary>
        private IHostInterface hif;

        /// <summary>
        /// STlibs interface
        /// </summary>
        private stlibs.stlibs m;

        /// <summary>
        /// temporary holds the subcards
        /// </summary>
        private List<Template1> tempSubCards;

        /// <summary>
        /// saves all the subcards
        /// </summary>
        private List<Template1> allSubCards;

       
        /// <summary>
        /// add 0x 
        /// </summary>
        private string hexaDecimalPrefix;

        /// <summary>
        /// List to insure that every device will be scanned only one time
        /// </summary>
        private bool[, ,] pcieDuplicationArray = new bool[MAX_BUS_NUMBER, MAX_DEVICE_NUMBER, MAX_FUNCTION_NUMBER];

        /// <summary>
        /// Static fields are initialized before any instance exists, so the instance initializer of
        /// pcieDuplicationArray above still sees these sizes: 256 buses, 32 devices and 8
        /// functions, the full ranges of PCI bus, device and function numbers.
        /// </summary>
        private static ushort MAX_BUS_NUMBER = 0x100;
        private static ushort MAX_DEVICE_NUMBER = 0x20;
        private static ushort MAX_FUNCTION_NUMBER = 0x8;

        #region Submethods

        /// <summary>
        /// Defualt Cosntructor
        /// </summary>
        public ScanPci() : this(new stlibs.stlibs()) { }

        /// <summary>
        /// Constructor with STlibs
        /// </summary>
        /// <param name="m"></param>
        public ScanPci(stlibs.stlibs m)
        {
            // The stlibs object passed here receives every progress call (pbenable, pbupdate) and
            // message call (wtinfo, wtwarning) the scans make.
            this.m = m;
            // Both lists start empty. allSubCards grows across every scan and import on this
            // instance and is only replaced through AllSubCardsList.
            allSubCards = new List<Template1>();
            tempSubCards = new List<Template1>();

            // Output goes to PathNames.SystemINI unless PathToIni is set later. The device-count
            // reads, every EditSection write and FlushSystemIniFile all use this path.
            pathToIni = PathNames.SystemINI;
            // Values are written without a "0x" prefix until AddHexaDecimalPrefix is set to true.
            addHexaDecimalPrefix = false;
            hexaDecimalPrefix = string.Empty;
            // All three scan kinds are enabled by default. Each scan method returns at once when
            // its flag is false, but the two conversion methods do not check these flags.
            AllowScanTargetDevices = true;
            AllowScanHostDevices = true;
            AllowScanSubCards = true;

        }


        /// <summary>
        /// Constructor with stlibs and host-interface
        /// </summary>
        /// <param name="hif"></param>
        /// <param name="m"></param>
        public ScanPci(IHostInterface hif, stlibs.stlibs m)
            :
            this(m)
        {
            // With an interface supplied here, OpenHostInterface keeps hif as it is instead of
            // opening a PCIe interface.
            this.hif = hif;
        }

        /// <summary>
        /// Constructor with host-interface
        /// </summary>
        /// <param name="hif"></param>
        public ScanPci(IHostInterface hif)
            :
            this(new stlibs.stlibs())
        {
            // GetDeviceListByClassID never opens an interface itself, so it needs hif set by one
            // of these constructors or by an earlier target scan.
            this.hif = hif;
        }
        #endregion Submethods

        #region Preoperties
        /// <summary>
        /// This propery allows the user to override the default System.Ini path
        /// </summary>
        public string PathToIni
        {
            // Affects only later calls; sections already written stay in the old file.
            // GetDeviceListByClassID and ScanSubCards hand the current path to SytemINIoperations
            // each time they run.
            set { pathToIni = value; }
        }

        public bool AddHexaDecimalPrefix
        {
            set
            {
                // The flag only chooses hexaDecimalPrefix, which the scan writers prepend to Bus,
                // Device, Function, the IDs, HeaderType and base addresses but not to SubbusRange.
                // ConvertTargetIniToSystemIni strips prefixes and never adds this one.
                addHexaDecimalPrefix = value;
                if (addHexaDecimalPrefix == true) hexaDecimalPrefix = "0x";
                else
                    hexaDecimalPrefix = string.Empty;
            }
        }


        /// <summary>
        /// When false, both target scan methods return before touching hardware, and
        /// OpenHostInterface will not open an interface.
        /// </summary>
        public bool AllowScanTargetDevices
        {
            set;get;
        }


        /// <summary>
        /// Checked only by ScanHostDevices.
        /// </summary>
        public bool AllowScanHostDevices
        {
            set; get;
        }


        /// <summary>
        /// Checked only by ScanSubCards. The other scans still collect sub-card templates while it
        /// is false.
        /// </summary>
        public bool AllowScanSubCards
        {
            set; get;
        }


        /// <summary>
        /// Propert to set the subCardsList
        /// </summary>
        public List<Template1> AllSubCardsList
        {
            // Replaces the accumulated list rather than appending to it, so templates gathered by
            // earlier scans on this instance are dropped and ScanSubCards probes exactly the list
            // given here.
            set { allSubCards = value; }
        }

        #endregion Preoperties

        /// <summary>
        /// Open the host interface
        /// </summary>
        private void OpenHostInterface()
        {
            try
            {
                // Opens an interface lazily, and only when none was supplied and target scanning
                // is allowed. With target scanning off and no interface given, hif stays null for
                // the caller, which includes ScanSubCards.
                if (hif == null && AllowScanTargetDevices == true)
                {
                    // Once opened, the interface stays in hif and is reused by every later scan on
                    // this instance.
                    hif = HInterfaceFactory.OpenInterface(HostInterfaceType.HOST_IF_PCIE);
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Get the low and high busses for scanning
        /// </summary>
        /// <returns></returns>
        public List<byte> GetLowHighBusSegments()
        {
            List<byte> addedList = new List<byte>();
            // Reads the pairs low0/high0, low1/high1, ... from the BUS section of PathNames.Scan
            // and stops at the first index where either key is empty, so a gap in the numbering
            // ends the list.
            for (int i = 0;; i++)
            {
                string[] res = IniControl.IniReadValues(PathNames.Scan, "BUS", new string[] { "low" + i, "high" + i });
                if (string.IsNullOrEmpty(res[0]) || string.IsNullOrEmpty(res[1])) break;

                // Values are parsed as decimal bytes. For example, low0=0, high0=5, low1=128,
                // high1=130 gives [0, 5, 128, 130], meaning segments 0..5 and 128..130. A value
                // above 255, or a non-numeric one, makes byte.Parse throw out of this method.
                addedList.Add(byte.Parse(res[0]));
                addedList.Add(byte.Parse(res[1]));                
            }

            return addedList;
        }

        /// <summary>
        /// Schedule IO information
        /// </summary>
        public void ScanTargetDevicesIO()
        {
            // The list holds flat low/high pairs, which are taken two at a time below.
            List<byte> addedList = GetLowHighBusSegments();

            if (addedList.Count == 0)
            {
                try
                {
                    // With no configured segments, buses 0 through 20 (0x14) are scanned.
                    ScanTargetDevicesIO(0, 20);
                }
                catch (Exception ex)
                {
                    m.wtwarning(ex.Message);
                }
            }
            else
            {
                for (int i = 0; i < addedList.Count; i += 2)
                {
                    try
                    {
                        // Each segment has its own try, so a failing segment only passes its
                        // message to wtwarning and the next segment is still scanned.
                        ScanTargetDevicesIO(addedList[i], addedList[i + 1]);
                    }
                    catch (Exception ex)
                    {
                        m.wtwarning(ex.Message);
                    }
                }
            }
        }

        /// <summary>
        /// Schedule memory PCI
        /// </summary>
        public void ScanTargetDevicesMemory()
        {
            // Segment handling is the same as in ScanTargetDevicesIO(). Errors from reading the
            // segments propagate to the caller, while a failure inside one segment only produces a
            // warning.
            try
            {
                List<byte> addedList = GetLowHighBusSegments();

                if (addedList.Count == 0)
                {
                    try
                    {
                        ScanTargetDevicesMemory(0, 20);
                    }
                    catch (Exception ex)
                    {
                        m.wtwarning(ex.Message);
                    }
                }
                else
                {
                    for (int i = 0; i < addedList.Count; i += 2)
                    {
                        try
                        {
                            ScanTargetDevicesMemory(addedList[i], addedList[i + 1]);
                        }
                        catch (Exception ex)
                        {
                            m.wtwarning(ex.Message);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }
                

        /// <summary>
        /// getting a list of all devices with the same class low
        /// this is being used for example to get a list of all the sensors in the platform
        /// </summary>
        /// <param name="classID"></param>
        /// <param name="shift"></param>
        /// <param name="mask"></param>
        /// <returns></returns>
        public List<DeviceSectionTemplate> GetDeviceListByClassID(uint classID, int shift, uint mask)
        {
            // The probed records must match the interface kind: a direct interface selects entries
            // whose MemSpace is "host", and any other interface selects "target". hif must already
            // be set at this point.
            string memSpace;
            if (HostInterfaceType.HOST_IF_DIRECT == this.hif.GetInterfaceType()) memSpace = "host";
            else
                memSpace = "target";

            List<DeviceSectionTemplate> resultSensorList = new List<DeviceSectionTemplate>();
            byte[] bdfBuffer = { 0x00, 0x00, 0x00 };
            uint tempClassId;

            // Points SytemINIoperations at this instance's output file before reading it back as
            // device records.
            SytemINIoperations.PathToIni = pathToIni;

            List<DeviceSectionTemplate> systemIniDevicesList = SytemINIoperations.GetDevices();
          
            for (int i = 0; i < systemIniDevicesList.Count; i++)
            {
                // Only entries whose DeviceID string has at most four characters are probed. Their
                // Bus, Device and Function strings are parsed as hex bytes.
                if (systemIniDevicesList[i].MemSpace == memSpace && systemIniDevicesList[i].DeviceID.Length <= 4)
                {
                    bdfBuffer[0] = byte.Parse(systemIniDevicesList[i].Bus, System.Globalization.NumberStyles.HexNumber);
                    bdfBuffer[1] = byte.Parse(systemIniDevicesList[i].Device, System.Globalization.NumberStyles.HexNumber);
                    bdfBuffer[2] = byte.Parse(systemIniDevicesList[i].Function, System.Globalization.NumberStyles.HexNumber);

                    // Offset 0x08 holds the revision ID in bits 7..0 and the class code in bits
                    // 31..8, and shift and mask pick the field to compare. For example, a register
                    // of 0x0C033000 with shift 16 and mask 0xFFFF gives 0x0C03, which matches
                    // classID 0x0C03; shift 24 with mask 0xFF compares the base class 0x0C alone.
                    tempClassId = (hif.ReadPciDword(bdfBuffer[0], bdfBuffer[1], bdfBuffer[2], 0x008) >> shift) & mask;

                    if (tempClassId == classID)
                    {
                        resultSensorList.Add(systemIniDevicesList[i]);
                    }
                }
            }
            // Matches come back in system-INI order. An empty list means no probed device matched.
            return resultSensorList;
        }

        /// <summary>
        /// This function is a new function for thos whose system fails onthe old scanning
        /// it works at least like the other system and maybe faster
        /// </summary>
        /// <param name="lowBus"></param>
        /// <param name="highBus"></param>
        public void ScanTargetDevicesIO(byte lowBus, byte highBus)
        {
         
            #region Declaration
            //Loop Param
            byte multiFunction = 0;

            // Device numbers run from 0 to 31, the full PCI device range on a bus.
            byte maximumDevice = 0x1F;
            // Progress counter with one step per bus, matching the count given to pbenable below.
            int counter = 0;
            uint bdf_config;
            uint vendv;
            uint devdv;
            uint headerTypeReg;
            uint deviceClassReg;
            uint classID;
            uint commandReg;

            string devName, devMemSpace;
            XmlDocument xmlFile = null;
            int  subCardCounter;
            // Six BAR slots: standard headers fill all six, while bridges fill only the first two.
            uint[] base_address_reg = new uint[6];
            #endregion Declaration
            try
            {
                // Returns before loading anything, so with target scanning disabled the INI is
                // left untouched.
                if (AllowScanTargetDevices == false) return;
                m.wtinfo("Scanning target devices: [Low bus:0x{0:x2} , High bus:0x{1:x2}]", lowBus, highBus);

                xmlFile = new XmlDocument();

                // The modules database is an XML document that is loaded once per call and then
                // queried for each found device ID, for its name and its sub-card templates.
                xmlFile.Load(PathNames.ModulsDB);
                // For example, lowBus 0 and highBus 20 give 21 progress steps.
                m.pbenable(highBus - lowBus + 1);
                m.pbupdate(0);
                // hif must exist before the loop. OpenHostInterface opens a PCIe interface here
                // when none was supplied.
                OpenHostInterface();
                m.ActiveInterfaceName(hif.GetInterfaceName());

                //retreiving this information to be able to append the scan output once this function is called the other functions are
                //able to add information without doing such a mess
                int num_of_dev = GetNumberOfScannedDevices();
                
                // num_of_dev starts from the count already stored in the INI, so with Devices=3
                // the first device found here becomes Device4. The bus counter is a uint so that a
                // highBus of 255 still ends the loop; a byte counter would wrap back to 0.
                for (uint bus = lowBus; bus <= highBus; bus++)
                {
                    m.pbupdate(counter++);                 
                    for (uint dev = 0; dev <= maximumDevice; dev++)
                    {
                        //Here we read the vandor id
                        bdf_config = hif.ReadPciDword((byte)bus, (byte)dev, 0, 0x00);
                        // The dword at offset 0x00 holds the vendor ID in its low 16 bits and the
                        // device ID in its high 16 bits.
                        vendv = bdf_config & 0xFFFF;
                        devdv = (bdf_config >> 16) & 0xFFFF;

                        // All ones is what is read when nothing answers at an address. An all-zero
                        // ID pair is also treated as an empty slot, and in either case functions
                        // 1..7 are not tried.
                        if (vendv == 0xFFFF || devdv == 0xFFFF) continue;//there is not device
                        if (vendv == 0 && devdv == 0) continue;//there is not device
                        
                       // The header-type byte is bits 23..16 of the dword at offset 0x0C.
                       headerTypeReg = hif.ReadPciDword((byte)bus, (byte)dev, 0, 0x0C);

                        //Here we check the header type to determine if there is a multi function.
                        //bit 7 inidcate multiFunciton            
                        if (((headerTypeReg & 0xFF0000) >> 16) <= 0x7F)
                            multiFunction = 0;
                        else
                            multiFunction = 7;

                        // Bit 7 of the header type marks a multi-function device, which widens the
                        // loop to functions 0..7. The low seven bits give the layout: 0 is a
                        // standard header, and any other value is handled as a bridge below. For
                        // example, 0x81 means multi-function with layout 1.
                        byte headerType = (byte)(((headerTypeReg & 0xFF0000) >> 16) & (0x7F));
                        // Every device found by this scan is recorded with MemSpace "target".
                        devMemSpace = "target";

                        for (uint func = 0; func <= multiFunction; func++)
                        {
                            //If this is multifunction device,we need to read the cardID and the header type again for the new function 
                            if (func != 0)
                            {
                                // Functions other than 0 get their own IDs and header type read.
                                // The check below skips them only when an ID is all ones; unlike
                                // function 0, an all-zero pair is not skipped.
                                bdf_config = hif.ReadPciDword((byte)bus, (byte)dev, (byte)func, 0x00);
                                vendv = bdf_config & 0xFFFF;
                                devdv = (bdf_config >> 16) & 0xFFFF;
                                headerTypeReg = hif.ReadPciDword((byte)bus, (byte)dev, (byte)func, 0x0C);
                                headerType = (byte)(((headerTypeReg & 0xFF0000) >> 16) & (0x7F));
                            }
                            if (vendv == 0xFFFF || devdv == 0xFFFF) continue;//there is not device
                            
                            //enable bus master read/write to the device we read from bdf space
                            commandReg = hif.ReadPciDword((byte)bus, (byte)dev, (byte)func, 0x04);
                            // Setting bits 0..2 of the command register turns on I/O space, memory
                            // space and bus mastering for each recorded function, so the scan
                            // changes device state as it goes.
                            hif.WritePciDword((byte)bus, (byte)dev, (byte)func, 0x04, commandReg | 7);

                            // The lookup key is the device ID in uppercase hex without leading
                            // zeros, so 0x0A12 becomes "A12". A null header means there is no
                            // database entry, and the name then comes from the class code.
                            DevClass devHeader = ModulesDBMaster.GetDeviceHeader(devdv.ToString("X"), xmlFile);
                            //getting the templates inside the object
                            tempSubCards = ModulesDBMaster.GetTemplates1(devdv.ToString("X"), "subcard", xmlFile);
                            // Templates for this ID are appended to allSubCards. A device ID found
                            // at several locations adds its templates once for each location.
                            for (subCardCounter = 0; subCardCounter < tempSubCards.Count; subCardCounter++)
                            {
                                allSubCards.Add(tempSubCards[subCardCounter]);
                            }

                            //Get the device name either from XML file or from class name, if the name not in the XML file.
                            if (devHeader == null)
                            {
                                // Bits 31..16 of offset 0x08 give the base class and subclass, for
                                // example 0x0C03. Bits 15..8 of that value give the base class
                                // 0x0C, and GetClassName turns the pair into a name.
                                deviceClassReg = hif.ReadPciDword((byte)bus, (byte)dev, (byte)func, 0x008);
                                deviceClassReg = (deviceClassReg >> 16) & 0xFFFF;
                                classID = (deviceClassReg >> 8) & 0xFF;

                                devName = GetClassName(classID, deviceClassReg);
                            }
                            else
                            {
                                devName = devHeader.Dev_name;
                            }
                            // The count is increased before writing, so new section numbers start
                            // one above the existing count.
                            num_of_dev++;

                            for (int add = 0; add < 2; add++)
                            {
                                // BAR0 and BAR1, at offsets 0x10 and 0x14, exist in every header
                                // layout. BAR2..5 are read only for standard headers.
                                base_address_reg[add] = hif.ReadPciDword((byte)bus, (byte)dev, (byte)func, (uint)(0x10 + add * 4));
                            }

                            switch (headerType)

                            {
                                case 0://Standard devices
                                    for (int add = 2; add < 6; add++)
                                    {
                                        base_address_reg[add] = hif.ReadPciDword((byte)bus, (byte)dev, (byte)func, (uint)(0x10 + add * 4));
                                    }

                                    // Standard devices get SubbusRange "0000" because they have no
                                    // secondary bus. HeaderType is written with its multi-function
                                    // bit intact.
                                    EditSection(("Device" + num_of_dev), "Name", devName , "Bus", hexaDecimalPrefix + bus.ToString("X"), "Device", hexaDecimalPrefix + dev.ToString("X"),
                                        "Function", hexaDecimalPrefix + func.ToString("X"), "DeviceID", hexaDecimalPrefix + devdv.ToString("X"), "VendorID", hexaDecimalPrefix + vendv.ToString("X"),
                                        "MemSpace", devMemSpace, "HeaderType", hexaDecimalPrefix + ((headerTypeReg & 0xFF0000) >> 16).ToString("X"),
                                        "SubbusRange", "0000");

                                    for (int baseAddr = 0; baseAddr < base_address_reg.Length; baseAddr++)
                                    {
                                            // Bit 0 clear marks a memory BAR, and bits 2..1 equal
                                            // to 10b mark a 64-bit one whose upper half is the
                                            // next BAR. For example, BAR0=0xF000000C and
                                            // BAR1=0x00000001 write BaseAddress0=00000001f000000c
                                            // and skip index 1, so that device gets no
                                            // BaseAddress1 key.
                                            if ((base_address_reg[baseAddr] & 0x1) == 0 && (base_address_reg[baseAddr] & 0x6) == 4) //64bit
                                            {
                                                EditSection(("Device" + num_of_dev), "BaseAddress" + baseAddr, hexaDecimalPrefix + string.Format("{0:x8}{1:x8}", base_address_reg[baseAddr + 1], base_address_reg[baseAddr]));
                                                baseAddr++;
                                            }
                                            else
                                            {
                                                EditSection(("Device" + num_of_dev), "BaseAddress" + baseAddr, hexaDecimalPrefix + string.Format("{0:x8}", base_address_reg[baseAddr]));
                                            }
                                    }
                                    break;
                                default://Bridge section
                                    // For a bridge, dword 0x18 holds the primary (bits 7..0),
                                    // secondary (15..8) and subordinate (23..16) bus numbers.
                                    // Taking (reg >> 8) & 0xFFFF as four hex digits gives
                                    // subordinate then secondary, so secondary 0x02 and
                                    // subordinate 0x05 give "0502".
                                    uint busNumbersReg = hif.ReadPciDword((byte)bus, (byte)dev, (byte)func, 0x18);
                                   // A 64-bit BAR0 is written as one 16-digit BaseAddress0 and
                                   // BaseAddress1 is left out. Otherwise both are written in
                                   // uppercase hex without padding.
                                   if ((base_address_reg[0] & 0x1) == 0 && (base_address_reg[0] & 0x6) == 4) //64bit
                                    {
                                        EditSection(("Device" + num_of_dev), "Name", devName, "Bus", hexaDecimalPrefix + bus.ToString("X"), "Device", hexaDecimalPrefix + dev.ToString("X"),
                                       "Function", hexaDecimalPrefix + func.ToString("X"), "DeviceID", hexaDecimalPrefix + devdv.ToString("X"), "VendorID", hexaDecimalPrefix + vendv.ToString("X"),
                                       "MemSpace", devMemSpace, "BaseAddress0", hexaDecimalPrefix + string.Format("{0:x8}{1:x8}", base_address_reg[1], base_address_reg[0]), "HeaderType", hexaDecimalPrefix + ((headerTypeReg & 0xFF0000) >> 16).ToString("X"), "SubbusRange", string.Format("{0:x4}", (busNumbersReg >> 8) & 0xFFFF));
                                    }
                                    else
                                    {
                                        EditSection(("Device" + num_of_dev), "Name", devName, "Bus", hexaDecimalPrefix + bus.ToString("X"), "Device", hexaDecimalPrefix + dev.ToString("X"),
                                            "Function", hexaDecimalPrefix + func.ToString("X"), "DeviceID", hexaDecimalPrefix + devdv.ToString("X"), "VendorID", hexaDecimalPrefix + vendv.ToString("X"),
                                            "MemSpace", devMemSpace, "BaseAddress0", hexaDecimalPrefix + base_address_reg[0].ToString("X"), "BaseAddress1", hexaDecimalPrefix + base_address_reg[1].ToString("X"),
                                            "HeaderType", hexaDecimalPrefix + ((headerTypeReg & 0xFF0000) >> 16).ToString("X"), "SubbusRange", string.Format("{0:x4}", (busNumbersReg >> 8) & 0xFFFF));
                                    }
                                    break;
                            }

                        }
                    }
                }

                // Devices is written with the new total only after the loop. If an exception
                // interrupts the scan, the sections already written stay and the stored count is
                // the old one, so the next append numbers its sections from that old count.
                EditSection("General", "Devices", num_of_dev.ToString(), "Date", System.DateTime.Now.ToString());
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// This function is the old way of scanning after several bugs were fixed this function works the same as the new function
        /// </summary>
        /// <param name="lowBus"></param>
        /// <param name="highBus"></param>
        public void ScanTargetDevicesMemory(byte lowBus, byte highBus)
        {
          
            #region Declaration
            //Source buffer variables
            uint tempBDF = 0;
            uint vendv = 0;
            uint devdv = 0;

            //Loop Param
            uint multiFunction = 7;
            // Devices 0..31 on each bus, as in the I/O variant. The initial multiFunction value is
            // overwritten for each device before it is used.
            uint maximumDevice = 0x1F;
            uint buffCounter = 0;
            int subCardCounter;

            //final variables
            uint headerTypeReg;
            uint headerType;
            string devMemSpace = string.Empty;
            string devName = string.Empty;

            uint deviceClassReg;

            //Temp for BAR registers
            uint[] base_address_reg = new uint[6];

            //decode new algo
            uint classID;
            XmlDocument xmlFile = null;
            ulong base_addr = (0xF8000000);
            #endregion Declaration

            try
            {
                if (AllowScanTargetDevices == false) return;
                m.wtinfo("Scanning target devices: [Low bus:0x{0:x2} , High bus:0x{1:x2}]", lowBus, highBus);
                // Path to modulesDB.mdb
                xmlFile = new XmlDocument();

                xmlFile.Load(PathNames.ModulsDB);
                m.pbenable(highBus - lowBus + 1);
                m.pbupdate(0);
                OpenHostInterface();

                // The "enablestickymode" command is sent to the interface before any buffer reads.
                if (hif != null)
                    hif.SetCommand("enablestickymode");
                m.ActiveInterfaceName(hif.GetInterfaceName());

                // Sections are appended after the count already stored in the INI, as in
                // ScanTargetDevicesIO.
                int num_of_dev = GetNumberOfScannedDevices();
               
                // The base of the memory-mapped configuration window is the dword at offset 0x60
                // of bus 0, device 0, function 0, with its low four bits cleared. The next line
                // keeps the value within 32 bits.
                base_addr = hif.ReadPciDword(0, 0, 0, 0x60) & 0xfffffffffffffff0;
                base_addr = base_addr & 0xFFFFFFFF;


                // The uint counter lets a highBus of 255 end the loop.
                for (uint tbus = lowBus; tbus <= highBus; tbus++)
                {
                    m.pbupdate(buffCounter++); 

                    for (uint dev = 0; dev <= maximumDevice; dev++)
                    {
                        byte[] LocalReadedBuffer;
                        // Each function's configuration space is at base + bus*0x100000 +
                        // device*0x8000 + function*0x1000. This is the PCI Express memory-mapped
                        // layout of 1 MiB per bus, 32 KiB per device and 4 KiB per function, so
                        // bus 2, device 3, function 1 is at base + 0x219000. Reading 0x2C bytes
                        // covers the IDs, class code, header type and all six BAR slots.
                        LocalReadedBuffer = hif.HTreadBuffer(base_addr + tbus * 0x100000 + dev * 0x8000, 0x2c);

                        // Function 0 is checked first. An all-ones or all-zero ID pair means the
                        // slot is empty, and functions 1..7 are then not read.
                        tempBDF = BitConverter.ToUInt32(LocalReadedBuffer, 0);
                        vendv = tempBDF & 0xFFFF;
                        devdv = (tempBDF >> 16) & 0xFFFF;
                        if (vendv != 0xFFFF && devdv != 0xFFFF)
                        {
                            if (vendv != 0 || devdv != 0)
                            {
                                // The header type is the byte at 0x0E. Bit 7 set widens the
                                // function loop to 0..7, and the low seven bits choose the layout.
                                headerTypeReg = BitConverter.ToUInt32(LocalReadedBuffer, 0x0C);
                                if (((headerTypeReg & 0xFF0000) >> 16) <= 0x7F)
                                    multiFunction = 0;
                                else
                                    multiFunction = 7;
                                headerType = (byte)(((headerTypeReg & 0xFF0000) >> 16) & (0x7F));
                                devMemSpace = "target";
                                for (uint func = 0; func <= multiFunction; func++)
                                {
                                    if (func != 0)
                                    {
                                        // Functions 1..7 are read afresh. The IDs are taken from
                                        // the buffer again below for every function, including 0.
                                        LocalReadedBuffer = hif.HTreadBuffer(base_addr + tbus * 0x100000 + dev * 0x8000 + func * 0x1000, 0x2c);
                                        headerTypeReg = BitConverter.ToUInt32(LocalReadedBuffer, 0x0C);
                                        headerType = (byte)(((headerTypeReg & 0xFF0000) >> 16) & (0x7F));
                                    }
                                    tempBDF = BitConverter.ToUInt32(LocalReadedBuffer, 0);
                                    vendv = tempBDF & 0xFFFF;
                                    devdv = (tempBDF >> 16) & 0xFFFF;

                                    // Only all-ones IDs skip a function at this point.
                                    if (vendv != 0xFFFF && devdv != 0xFFFF)
                                    {
                                        //send the call to the Module db that contains the name fo the device and number of subcards
                                        DevClass devHeader = ModulesDBMaster.GetDeviceHeader(devdv.ToString("X"), xmlFile);
                                        //getting the templates inside the object
                                        tempSubCards = ModulesDBMaster.GetTemplates1(devdv.ToString("X"), "subcard", xmlFile);
                                        for (subCardCounter = 0; subCardCounter < tempSubCards.Count; subCardCounter++)
                                        {
                                            allSubCards.Add(tempSubCards[subCardCounter]);
                                        }
                                        //Get the device name either from XML file or from class name, if the name not in the XML file.
                                        if (devHeader == null)
                                        {
                                            // Four bytes from offset 0x0A, masked to 16 bits, are
                                            // the subclass byte (0x0A) and base class byte (0x0B),
                                            // for example 0x0C03. The base class is the upper
                                            // byte.
                                            deviceClassReg = BitConverter.ToUInt32(LocalReadedBuffer, 0x0A) & 0xFFFF;
                                            classID = (deviceClassReg >> 8) & 0xFF;
                                            devName = GetClassName(classID, deviceClassReg);
                                        }
                                        else
                                        {
                                            devName = devHeader.Dev_name;
                                        }
                                        num_of_dev++;

                                        // Unlike the I/O scan, this variant writes BAR values
                                        // without padding or 64-bit pairing, writes no
                                        // SubbusRange, and leaves the command register as it is.
                                        base_address_reg[0] = BitConverter.ToUInt32(LocalReadedBuffer, 0x10);
                                        base_address_reg[1] = BitConverter.ToUInt32(LocalReadedBuffer, 0x14);

                                        switch (headerType)
                                        {
                                            case 0://Standard devices
                                                base_address_reg[2] = BitConverter.ToUInt32(LocalReadedBuffer, 0x18);
                                                base_address_reg[3] = BitConverter.ToUInt32(LocalReadedBuffer, 0x1c);
                                                base_address_reg[4] = BitConverter.ToUInt32(LocalReadedBuffer, 0x20);
                                                base_address_reg[5] = BitConverter.ToUInt32(LocalReadedBuffer, 0x24);
                                                EditSection(("Device" + num_of_dev), "Name", devName,
                                                    "Bus", hexaDecimalPrefix + tbus.ToString("X"),
                                                    "Device", hexaDecimalPrefix + dev.ToString("X"),
                                                    "Function", hexaDecimalPrefix + func.ToString("X"),
                                                    "DeviceID", hexaDecimalPrefix + devdv.ToString("X"),
                                                    "VendorID", hexaDecimalPrefix + vendv.ToString("X"),
                                                    "MemSpace", devMemSpace,
                                                    "BaseAddress0", hexaDecimalPrefix + base_address_reg[0].ToString("X"),
                                                    "BaseAddress1", hexaDecimalPrefix + base_address_reg[1].ToString("X"),
                                                    "BaseAddress2", hexaDecimalPrefix + base_address_reg[2].ToString("X"),
                                                    "BaseAddress3", hexaDecimalPrefix + base_address_reg[3].ToString("X"),
                                                    "BaseAddress4", hexaDecimalPrefix + base_address_reg[4].ToString("X"),
                                                    "BaseAddress5", hexaDecimalPrefix + base_address_reg[5].ToString("X"),
                                                    "HeaderType", hexaDecimalPrefix + ((headerTypeReg & 0xFF0000) >> 16).ToString("X"));
                                                break;
                                            default://Bridge section
                                                // Bridges get only BaseAddress0 and BaseAddress1.
                                                EditSection(("Device" + num_of_dev), "Name", devName,
                                                     "Bus", hexaDecimalPrefix + tbus.ToString("X"),
                                                     "Device", hexaDecimalPrefix + dev.ToString("X"),
                                                     "Function", hexaDecimalPrefix + func.ToString("X"),
                                                     "DeviceID", hexaDecimalPrefix + devdv.ToString("X"),
                                                     "VendorID", hexaDecimalPrefix + vendv.ToString("X"),
                                                     "MemSpace", devMemSpace,
                                                     "BaseAddress0", hexaDecimalPrefix + base_address_reg[0].ToString("X"),
                                                     "BaseAddress1", hexaDecimalPrefix + base_address_reg[1].ToString("X"),
                                                     "HeaderType", hexaDecimalPrefix + ((headerTypeReg & 0xFF0000) >> 16).ToString("X"));
                                                break;
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
                // The new total is stored once the loop completes.
                EditSection("General", "Devices", num_of_dev.ToString(), "Date", System.DateTime.Now.ToString());
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// scape the host devices
        /// </summary>
        public void ScanHostDevices()
        {
            int numOfDevices;
            string devLocation = "host";
            XmlDocument xmlFile = null;
            DevClass devHeader;
            string devName = string.Empty;
            int subcardcounter;

            try
            {
                // Host scanning enumerates through the PLX wrapper rather than hif, so no
                // interface is opened here.
                if (AllowScanHostDevices == false) return;
                m.wtinfo("Scanning host devices...");
                // If installations listed in the scan INI are missing and the user answers No, the
                // scan ends without writing anything.
                if (CheckForDependences() == false) return;

                xmlFile = new XmlDocument();

                xmlFile.Load(PathNames.ModulsDB);
                // The scan starts from the existing count, so host devices are appended after any
                // earlier target scans.
                numOfDevices = GetNumberOfScannedDevices();
                PLXWrapper plx = new PLXWrapper(m);
                PLXWrapper.PLX_DEVICE_KEY deviceKey = new PLXWrapper.PLX_DEVICE_KEY();
                bool status = true;
                ushort deviceNumber = 0x0;
                int tempcounter = 0;
                while (status)
                {
                    // PlxPciDeviceFind is called with indices 0, 1, 2, ... and fills deviceKey
                    // each time, passing the same key object on every call. The first false return
                    // ends enumeration.
                    status = plx.PlxPciDeviceFind(ref deviceKey, deviceNumber++);
                    if (status == false) break;
                    // IsDeviceExist marks each bus/slot/function as seen, so running
                    // ScanHostDevices twice on one instance records each location only once.
                    if (IsDeviceExist(deviceKey.bus, deviceKey.slot, deviceKey.function) == false)
                    {
                        // tempcounter counts only newly recorded devices and numbers their
                        // sections. For example, Devices=10 with two new devices writes Device11
                        // and Device12.
                        tempcounter++;
                        //send the call to the Module db that contains the name fo the device and number of subcards
                        devHeader = ModulesDBMaster.GetDeviceHeader(deviceKey.DeviceId.ToString("X"), xmlFile);
                        // Sub-card templates are collected only for IDs with a database entry. IDs
                        // without one are named "Unknown".
                        if (devHeader != null)
                        {
                            devName = devHeader.Dev_name;
                            //getting the templates inside the object
                            tempSubCards = ModulesDBMaster.GetTemplates1(deviceKey.DeviceId.ToString("X"), "subcard", xmlFile);
                            for (subcardcounter = 0; subcardcounter < tempSubCards.Count; subcardcounter++)
                            {
                                allSubCards.Add(tempSubCards[subcardcounter]);
                            }
                        }
                        else devName = "Unknown";

                        //Save Info to system.ini
                        EditSection("Device" + (numOfDevices + tempcounter),
                              "Name", devName,
                            "Bus", hexaDecimalPrefix + deviceKey.bus.ToString("X"),
                            "Device", hexaDecimalPrefix + deviceKey.slot.ToString("X"),
                            "Function", hexaDecimalPrefix + deviceKey.function.ToString("X"),
                            "DeviceID", hexaDecimalPrefix + deviceKey.DeviceId.ToString("X"),
                            "VendorID", hexaDecimalPrefix + deviceKey.VendorId.ToString("X"),
                            "MemSpace", devLocation);
                    }
                }
               
                // The total is the existing count plus the host devices newly recorded in this
                // call.
                EditSection("General", "Devices", (numOfDevices + tempcounter).ToString(), "Date", System.DateTime.Now.ToString());
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Check if the device was already scanned, and mark it as scanned
        /// </summary>
        /// <param name="bus"></param>
        /// <param name="device"></param>
        /// <param name="function"></param>
        /// <returns></returns>
        private bool IsDeviceExist(byte bus, byte device, byte function)
        {
            // Only in-range locations are tracked. bus is a byte and always below 256, while a
            // device of 32 or more or a function of 8 or more returns false and is not recorded.
            if (bus < MAX_BUS_NUMBER && device < MAX_DEVICE_NUMBER && function < MAX_FUNCTION_NUMBER)
            {
                // The first call for a location returns false and marks it; later calls return
                // true. The table lives as long as the instance and is used only by
                // ScanHostDevices.
                if (pcieDuplicationArray[bus, device, function]) return true;
                pcieDuplicationArray[bus, device, function] = true;
            }
            return false;
        }
      
        /// <summary>
        /// use scanSubCardIniFiles to get the information about the subcards
        /// </summary>
        public void ScanSubCards()
        {
            #region Declaration
            int numOfDevices;
            MDBReaderWriter mdbreader;
            ulong memBarbase;
            string subDevBAR2 = "0";

            #endregion Declaration
            try
            {
                // Nothing happens unless earlier scans, imports or AllSubCardsList have supplied
                // templates.
                if (AllowScanSubCards == false) return;
                if (allSubCards.Count == 0)
                    return;
                m.wtinfo("Scanning sub cards...");
                // SytemINIoperations is pointed at this instance's file before GetBarAsUlong is
                // called below.
                SytemINIoperations.PathToIni = pathToIni;
                numOfDevices = GetNumberOfScannedDevices();
                //Open host interface
                OpenHostInterface();
                //Open the Access
                mdbreader = new MDBReaderWriter(hif, m);

                string val;  //String that is being used for checking the readed value
                // Each template is probed through MDBReaderWriter.ReadTemplate1 over hif. A
                // sub-card counts as present when the value read is not NA/NR and equals spare5
                // after any 0x prefix is removed from both. The comparison is plain string
                // equality, so "1A" and "1a" do not match.
                for (int subIndex = 0; subIndex < allSubCards.Count; subIndex++)
                {
                    val = mdbreader.ReadTemplate1(allSubCards[subIndex], m);

                    if ((ValidationMaster.IsNAorNR(val) == false) && (Converter.Remove0x(val) == Converter.Remove0x(allSubCards[subIndex].spare5)))                    
                    {
                        // Present sub-cards are numbered after the existing count, and their
                        // sections get no Bus, Device or Function keys.
                        numOfDevices++;
                        subDevBAR2 = "0";
                        // A base address is worked out only when the access device ID, vendor ID,
                        // BAR and offset are all non-empty. The vendor ID itself is not used in
                        // the calculation.
                        if (!string.IsNullOrEmpty(allSubCards[subIndex].sub_access_device_id) &&
                            !string.IsNullOrEmpty(allSubCards[subIndex].sub_access_vendor_id) &&
                            !string.IsNullOrEmpty(allSubCards[subIndex].sub_bar) &&
                            !string.IsNullOrEmpty(allSubCards[subIndex].sub_offset))
                        {
                            try
                            {
                                // The result is the chosen BAR of the device with the given ID
                                // plus the hex offset. For example, a BAR of 0xD0000000 and an
                                // offset of "0x4000" give "d0004000". Values wider than 32 bits
                                // print more than eight digits.
                                memBarbase = SytemINIoperations.GetBarAsUlong(Converter.Remove0x(allSubCards[subIndex].sub_access_device_id), allSubCards[subIndex].sub_bar);
                                memBarbase += ulong.Parse(Converter.Remove0x(allSubCards[subIndex].sub_offset), System.Globalization.NumberStyles.HexNumber);
                               

                                subDevBAR2 = string.Format("{0:x8}", memBarbase);
                            }
                            catch (Exception)
                            {
                                // Any failure in the lookup or parsing falls back to "0", which is
                                // the marker checked below.
                                subDevBAR2 = "0";
                            }
                        }
                        // With "0", the section is written without BaseAddress2. memSpace "t" maps
                        // to "target", and any other value maps to "host".
                        if (subDevBAR2 == "0")
                        {
                            EditSection(("Device" + numOfDevices), "Name", allSubCards[subIndex].spare8, "DeviceID",
                                hexaDecimalPrefix + allSubCards[subIndex].spare6, "VendorID", hexaDecimalPrefix + allSubCards[subIndex].spare7,
                                 "MemSpace", allSubCards[subIndex].memSpace == "t" ? "target" : "host");
                        }
                        else
                        {
                            EditSection(("Device" + numOfDevices), "Name", allSubCards[subIndex].spare8, "DeviceID",
                                hexaDecimalPrefix + allSubCards[subIndex].spare6, "VendorID", hexaDecimalPrefix + allSubCards[subIndex].spare7,
                                 "MemSpace", allSubCards[subIndex].memSpace == "t" ? "target" : "host", "BaseAddress2", hexaDecimalPrefix + subDevBAR2);
                        }
                    }
                }
                // Devices is rewritten even when no sub-card was present; it then keeps the old
                // total and only the date changes.
                EditSection("General", "Devices", numOfDevices.ToString(), "Date", System.DateTime.Now.ToString());
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }
        /// <summary>
        /// Convert the pci devices of the given platform config xml and append the information to system.ini
        /// </summary>
        public void ConvertPlatformConfigXmlToSystemIni(XmlDocument pltConfigDocument)
        {
                        int numOfDevices;
            string devDid=string.Empty;
            string devVid=string.Empty;
            string devBus;
            string devDev;
            string devFunc;
            string devName=string.Empty;
            string devMemSpace = "target";
            uint[] devBase = new uint[6];
            XmlNode pciNode;
            XmlNode node;
            XmlNodeList busList,devList,funcList;
            XmlDocument xmlFile = null;
            

            try
            {
                m.wtinfo("Converting platfrom config xml");

                //first we will retreive the pci node and check if it is not null and it has a child
                pciNode = pltConfigDocument.SelectSingleNode("//pci-devices");
                // The first pci-devices element anywhere in the document is used. A missing or
                // childless one stops the import before anything is written.
                if (pciNode == null || pciNode.ChildNodes.Count == 0)
                    throw new Exception("Cannot find 'pci-devices' node in platfrom config xml");

                xmlFile = new XmlDocument();

                xmlFile.Load(PathNames.ModulsDB);    
                m.pbupdate(0);
                // The progress range is the number of child nodes under pci-devices.
                m.pbenable(pciNode.ChildNodes.Count);
                //then we will get all the buses
                busList = pciNode.SelectNodes("Bus");

                // Imported devices are appended after the count already stored in the INI.
                numOfDevices = GetNumberOfScannedDevices();
                uint busNum;
                uint devNum;
                uint funcNum;

                for (int i = 0; i < busList.Count; i++)
                {
                    // IDs are parsed as hex with an optional 0x prefix and written back as
                    // uppercase hex without leading zeros, so ID="0x0a" becomes "A". A missing ID
                    // attribute throws.
                    busNum = uint.Parse(Converter.Remove0x(busList[i].Attributes["ID"].Value), System.Globalization.NumberStyles.HexNumber);
                    devBus = busNum.ToString("X");
                    //then select all the devices in that bus
                    devList = busList[i].SelectNodes("Device");
                    if (devList != null)
                    {
                        for (int j = 0; j < devList.Count; j++)
                        {
                            devNum = uint.Parse(Converter.Remove0x(devList[j].Attributes["ID"].Value), System.Globalization.NumberStyles.HexNumber);

                            devDev = devNum.ToString("X");
                            // Both plain and bridge function elements are taken in document order,
                            // and each one produces one DeviceN section.
                            funcList = devList[j].SelectNodes("Function|Bridge-Function");
                            if (funcList != null)
                            {
                                for (int k = 0; k < funcList.Count; k++)
                                {
                                    ++numOfDevices;
                                    // The per-function values are reset here so that a missing
                                    // element never carries a value over from the previous
                                    // function.
                                    devName = devDid = devVid = string.Empty;
                                    devBase = new uint[6];

                                    funcNum = uint.Parse(Converter.Remove0x(funcList[k].Attributes["ID"].Value), System.Globalization.NumberStyles.HexNumber);

                                    devFunc = funcNum.ToString("X");
                                    //here we get the device information from the XML file
                                    //get the name
                                    node = funcList[k].SelectSingleNode("name");
                                    if(node!=null)
                                        devName = node.InnerText;
                                      //get DID
                                    node = funcList[k].SelectSingleNode("deviceID");
                                    // deviceID and vendorID are optional. When one is absent it
                                    // stays empty, and an empty DID is still passed to the
                                    // database lookups below.
                                    if (node != null)
                                    {
                                        var did = uint.Parse(Converter.Remove0x(node.InnerText), System.Globalization.NumberStyles.HexNumber);
                                        devDid = did.ToString("X");
                                    }
                                    //get VID
                                    node = funcList[k].SelectSingleNode("vendorID");
                                    if (node != null)
                                    {
                                        var vid = uint.Parse(Converter.Remove0x(node.InnerText), System.Globalization.NumberStyles.HexNumber);
                                        devVid = vid.ToString("X");
                                    }

                                    // Only BAR0 and BAR1 are read before the layout is decided;
                                    // absent elements leave zero.
                                    node = funcList[k].SelectSingleNode("BaseAddress0");
                                    if (node != null)
                                    {
                                        devBase[0] = uint.Parse(Converter.Remove0x(node.InnerText), System.Globalization.NumberStyles.HexNumber);
                                    }

                                    node = funcList[k].SelectSingleNode("BaseAddress1");
                                    if (node != null)
                                    {
                                        devBase[1] = uint.Parse(Converter.Remove0x(node.InnerText), System.Globalization.NumberStyles.HexNumber);
                                    }

                                    // devHeader is fetched here, but the name written comes only
                                    // from the name element.
                                    DevClass devHeader = ModulesDBMaster.GetDeviceHeader(devDid, xmlFile);
                                    //getting the templates inside the object
                                    tempSubCards = ModulesDBMaster.GetTemplates1(devDid, "subcard", xmlFile);
                                    for (int subCardCounter = 0; subCardCounter < tempSubCards.Count; subCardCounter++)
                                    {
                                        allSubCards.Add(tempSubCards[subCardCounter]);
                                    }
                                    
                                    //get the bars if they exists
                                    node = funcList[k].SelectSingleNode("BaseAddress2");
                                    // Whether BaseAddress2 is present decides the layout. Without
                                    // it, the function is written as a bridge with HeaderType 1
                                    // and must then have SecondaryBusNumber and
                                    // SubordinateBusNumber elements, because reading InnerText
                                    // from a missing node throws.
                                    if (node == null)
                                    {
                                        // SubbusRange is the subordinate number followed by the
                                        // secondary one, joined as written in the XML, in the same
                                        // order the I/O scan uses.
                                        string sBusHex = Converter.Remove0x(funcList[k].SelectSingleNode("SecondaryBusNumber").InnerText);
                                        string subordBusHex = Converter.Remove0x(funcList[k].SelectSingleNode("SubordinateBusNumber").InnerText);

                                        // A 64-bit BAR0 is combined with BAR1 into one
                                        // BaseAddress0 value, as in ScanTargetDevicesIO.
                                        if ((devBase[0] & 0x1) == 0 && (devBase[0] & 0x6) == 4)//64bit
                                        {
                                            EditSection(("Device" + numOfDevices),
                                            "Name", devName,
                                            "Bus", hexaDecimalPrefix + devBus,
                                            "Device", hexaDecimalPrefix + devDev,
                                            "Function", hexaDecimalPrefix + devFunc,
                                            "DeviceID", hexaDecimalPrefix + devDid,
                                            "VendorID", hexaDecimalPrefix + devVid,
                                            "MemSpace", devMemSpace,
                                              "BaseAddress0", hexaDecimalPrefix + string.Format("{0:x8}{1:x8}", devBase[1], devBase[0]),
                                            "HeaderType", hexaDecimalPrefix + "1",
                                        "SubbusRange", string.Format("{0}{1}", subordBusHex, sBusHex));
                                        }
                                        else
                                        {
                                            EditSection(("Device" + numOfDevices),
                                                "Name", devName,
                                                "Bus", hexaDecimalPrefix + devBus,
                                                "Device", hexaDecimalPrefix + devDev,
                                                "Function", hexaDecimalPrefix + devFunc,
                                                "DeviceID", hexaDecimalPrefix + devDid,
                                                "VendorID", hexaDecimalPrefix + devVid,
                                                "MemSpace", devMemSpace,
                                                  "BaseAddress0", hexaDecimalPrefix + string.Format("{0:x8}", devBase[0]),
                                                  "BaseAddress1", hexaDecimalPrefix + string.Format("{0:x8}", devBase[1]),
                                                "HeaderType", hexaDecimalPrefix + "1",
                                    "SubbusRange", string.Format("{0}{1}", subordBusHex, sBusHex));
                                        }
                                    }
                                    else
                                    {                                        
                                        // With BaseAddress2 present, the function is written as a
                                        // standard device with HeaderType 0. BAR3..5 are optional
                                        // and default to zero.
                                        devBase[2] = uint.Parse(Converter.Remove0x(node.InnerText), System.Globalization.NumberStyles.HexNumber);

                                        node = funcList[k].SelectSingleNode("BaseAddress3");
                                        if (node != null)
                                        {
                                            devBase[3] = uint.Parse(Converter.Remove0x(node.InnerText), System.Globalization.NumberStyles.HexNumber);
                                        }

                                        node = funcList[k].SelectSingleNode("BaseAddress4");
                                        if (node != null)
                                        {
                                            devBase[4] = uint.Parse(Converter.Remove0x(node.InnerText), System.Globalization.NumberStyles.HexNumber);
                                        }

                                        node = funcList[k].SelectSingleNode("BaseAddress5");
                                        if (node != null)
                                        {
                                            devBase[5] = uint.Parse(Converter.Remove0x(node.InnerText), System.Globalization.NumberStyles.HexNumber);
                                        }

                                        EditSection(("Device" + numOfDevices),
                                        "Name", devName,
                                        "Bus", hexaDecimalPrefix + devBus,
                                        "Device", hexaDecimalPrefix + devDev,
                                        "Function", hexaDecimalPrefix + devFunc,
                                        "DeviceID", hexaDecimalPrefix + devDid,
                                        "VendorID", hexaDecimalPrefix + devVid,
                                        "MemSpace", devMemSpace,
                                        "HeaderType", hexaDecimalPrefix + "0",
                                        "SubbusRange", "0000");

                                        // The same 64-bit pairing as in ScanTargetDevicesIO
                                        // applies here: a 64-bit BAR uses up the next slot, and no
                                        // key is written for that slot.
                                        for (int baseAddr = 0; baseAddr < devBase.Length; baseAddr++)
                                        {
                                            if ((devBase[baseAddr] & 0x1) == 0 && (devBase[baseAddr] & 0x6) == 4) //64bit
                                            {
                                                EditSection(("Device" + numOfDevices), "BaseAddress" + baseAddr, hexaDecimalPrefix + string.Format("{0:x8}{1:x8}", devBase[baseAddr + 1], devBase[baseAddr]));
                                                baseAddr++;
                                            }
                                            else
                                            {
                                                EditSection(("Device" + numOfDevices), "BaseAddress" + baseAddr, hexaDecimalPrefix + string.Format("{0:x8}", devBase[baseAddr]));
                                            }
                                        }
                                    }

                                }
                            }
                        }
                    }
                }

                //add the general section at the end
                EditSection("General", "Devices", numOfDevices.ToString(), "Date", System.DateTime.Now.ToString());
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Convert target.ini file in the given path and append the information to system.ini
        /// the target.ini should be generated by PlatformBuildUpTool
        /// </summary>
        public void ConvertTargetIniToSystemIni(string targetIniPath)
        {
            string readedValue;
            int devicesCounter;
            int numOfDevices;
            string devDID;
            string devVID;
            string devBus;
            string devDev;
            string devFunc;
            string devName;
            string devMemSpace = "target";
            string devBase0;
            string devBase1;
            string devBase2;
            string devBase3;
            string devBase4;
            string devBase5;
            int subCardCounter;

            try
            {
                m.wtinfo("Converting Target.ini file...");

                // The source's General/Devices value says how many DeviceNN sections to read. An
                // empty value stops the import, and a non-numeric one makes int.Parse throw.
                readedValue = Intel.GALDETRO.Formats.Ini.IniControl.IniReadValue(targetIniPath, "General", "Devices");

                if (readedValue == string.Empty) throw new Exception("Can not find devices in Target.INI file");
                else
                    devicesCounter = int.Parse(readedValue);

                m.pbupdate(0);
                m.pbenable(devicesCounter);
                // Imported devices are appended after the existing count.
                numOfDevices = GetNumberOfScannedDevices();

                for (int device = 0; device < devicesCounter; device++)
                {
                    // Source sections are named with at least two digits: Device00 through
                    // Device99, then Device100. A section without a DeviceID is skipped but still
                    // uses up an index, while output numbers stay consecutive. For example, with 5
                    // existing devices and a source of 3 in which Device01 has no DeviceID,
                    // Device6 and Device7 are written.
                    devDID = Intel.GALDETRO.Formats.Ini.IniControl.IniReadValue(targetIniPath, "Device" + device.ToString("00"), "DeviceID");
                    if (devDID == string.Empty) continue;
                    numOfDevices++;
                    devVID = Intel.GALDETRO.Formats.Ini.IniControl.IniReadValue(targetIniPath, "Device" + device.ToString("00"), "VendorID");
                    devBus = Intel.GALDETRO.Formats.Ini.IniControl.IniReadValue(targetIniPath, "Device" + device.ToString("00"), "Bus");
                    devDev = Intel.GALDETRO.Formats.Ini.IniControl.IniReadValue(targetIniPath, "Device" + device.ToString("00"), "Device");
                    devFunc = Intel.GALDETRO.Formats.Ini.IniControl.IniReadValue(targetIniPath, "Device" + device.ToString("00"), "Function");
                    devBase0 = Intel.GALDETRO.Formats.Ini.IniControl.IniReadValue(targetIniPath, "Device" + device.ToString("00"), "BaseAddress0");
                    devBase1 = Intel.GALDETRO.Formats.Ini.IniControl.IniReadValue(targetIniPath, "Device" + device.ToString("00"), "BaseAddress1");
                    devBase2 = Intel.GALDETRO.Formats.Ini.IniControl.IniReadValue(targetIniPath, "Device" + device.ToString("00"), "BaseAddress2");
                    devBase3 = Intel.GALDETRO.Formats.Ini.IniControl.IniReadValue(targetIniPath, "Device" + device.ToString("00"), "BaseAddress3");
                    devBase4 = Intel.GALDETRO.Formats.Ini.IniControl.IniReadValue(targetIniPath, "Device" + device.ToString("00"), "BaseAddress4");
                    devBase5 = Intel.GALDETRO.Formats.Ini.IniControl.IniReadValue(targetIniPath, "Device" + device.ToString("00"), "BaseAddress5");

                    //send the call to the Module db that contains the name fo the device and number of subcards
                    devName = ModulesDBMaster.GetModuleName(Converter.Remove0x(devDID), Converter.Remove0x(devVID), PathNames.ModulsDB);
                    if (devName == string.Empty)
                    {
                        devName = IniControl.IniReadValue(targetIniPath, "Device" + device.ToString("00"), "Name");
                    }
                    //getting the templates inside the object
                    tempSubCards = ModulesDBMaster.GetTemplates1(Converter.Remove0x(devDID), "subcard", PathNames.ModulsDB);
                    for (subCardCounter = 0; subCardCounter < tempSubCards.Count; subCardCounter++)
                    {
                        allSubCards.Add(tempSubCards[subCardCounter]);
                    }

                    // Values are copied as strings with any 0x removed, and hexaDecimalPrefix is
                    // not applied.
                    EditSection(("Device" + numOfDevices),
                        "Name", devName,
                        "Bus", Converter.Remove0x(devBus),
                        "Device", Converter.Remove0x(devDev),
                        "Function", Converter.Remove0x(devFunc),
                        "DeviceID", Converter.Remove0x(devDID),
                        "VendorID", Converter.Remove0x(devVID),
                        "MemSpace", devMemSpace,
                        "BaseAddress0", Converter.Remove0x(devBase0),
                        "BaseAddress1", Converter.Remove0x(devBase1),
                        "BaseAddress2", Converter.Remove0x(devBase2),
                        "BaseAddress3", Converter.Remove0x(devBase3),
                        "BaseAddress4", Converter.Remove0x(devBase4),
                        "BaseAddress5", Converter.Remove0x(devBase5));


                }

                //add the general section at the end
                EditSection("General", "Devices", numOfDevices.ToString(), "Date", System.DateTime.Now.ToString());

            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Return the number of scanned devices
        /// </summary>
        public int GetNumberOfScannedDevices()
        {
            try
            {
                string numOfDevices;
                int devCounter;

                // A missing or empty General/Devices value means a fresh file and gives 0; a
                // non-numeric value makes int.Parse throw. Every scan and import starts its
                // numbering from the value returned here.
                numOfDevices = Intel.GALDETRO.Formats.Ini.IniControl.IniReadValue(pathToIni, "General", "Devices");
                if (numOfDevices == string.Empty)
                    return 0;
                devCounter = int.Parse(numOfDevices);

                return devCounter;

            }
            catch (Exception ex)
            {
                throw ex;
            }

        }

        /// <summary>
        /// Recreate the File to make a clean Work
        /// </summary>
        public void FlushSystemIniFile()
        {
            StreamWriter sw = null;
            try
            {
                // The device list held by SytemINIoperations is reset before the file is replaced.
                SytemINIoperations.DevicesList = null;
                if (File.Exists(pathToIni))
                {
                    File.Delete(pathToIni);
                }
                // An empty file takes the place of the old one. The writer is closed in the
                // finally block so the file handle is released.
                sw = File.CreateText(pathToIni);


            }
            catch (Exception ex)
            {
                throw ex;
            }
            finally
            {
                if (sw != null)
                    sw.Close();
            }
        }
        #region Helpers

        /// <summary>
        /// Edit a specific section
        /// </summary>
        /// <param name="sectionName">section to edit or add</param>
        /// <param name="sectionContent"> Key and Value array</param>
        public void EditSection(string sectionName, params string[] sectionContent)
        {
            // SytemINIoperations.DevicesList is reset to null before every write, the same way
            // FlushSystemIniFile resets it.
            try
            {
                //refreshing the connection
                SytemINIoperations.DevicesList = null;
                

                // sectionContent is read as key/value pairs, so ("Name", "x", "Bus", "2") writes
                // Name=x and Bus=2. Callers must pass an even number of strings, because each
                // value is read at cnt + 1. Pairs are written one call at a time, so if one write
                // fails, the earlier pairs stay written.
                for (int cnt = 0; cnt < sectionContent.Length; cnt += 2)
                {

                    Intel.GALDETRO.Formats.Ini.IniControl.IniWriteValue(pathToIni, sectionName, sectionContent[cnt], sectionContent[cnt + 1]);
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }

        }

        /// <summary>
        /// CheckForDependences for all the installation that should be exist before running this scan.
        /// </summary>
        /// <returns></returns>
        private bool CheckForDependences()
        {
            Intel.GALDETRO.Formats.Ini.ini ini = null;
            string total = string.Empty;
            string path;
            string missingPaths = string.Empty;
            List<string> notExistDependences = new List<string>();

            try
            {
                // Dependencies come from the DEPENDENCE section of PathNames.Scan: a total key,
                // then path0 up to path{total-1}.
                ini = new Intel.GALDETRO.Formats.Ini.ini(PathNames.Scan);
                total = ini.IniReadValue("DEPENDENCE", "total");

                // With no total, there is nothing to check and the scan may proceed.
                if (total == string.Empty) return true;

                // total is parsed again on every iteration, and a non-numeric value throws. Empty
                // path entries are skipped.
                for (int loop = 0; loop < int.Parse(total); loop++)
                {
                    path = ini.IniReadValue("DEPENDENCE", "path" + loop);
                    if (path != string.Empty)
                    {
                        // A path with an extension is checked as a file and one without as a
                        // directory, so a directory whose name contains a dot is checked as a
                        // file.
                        if (Path.HasExtension(path))
                        {
                            if (!File.Exists(path))
                            {
                                notExistDependences.Add(path);
                            }
                        }
                        else
                        {
                            if (!Directory.Exists(path))
                            {
                                notExistDependences.Add(path);
                            }
                        }
                    }                   
                }

                if (notExistDependences.Count > 0)
                {
                    for (int loop = 0; loop < notExistDependences.Count; loop++)
                    {
                        missingPaths = missingPaths + notExistDependences[loop] + "\n";
                    }
                    // The missing paths are listed in a Yes/No dialog that blocks the calling
                    // thread. Yes lets the host scan continue, and No stops it.
                    DialogResult res = MessageBox.Show("The system can not detect one or more required installations \n\n" + missingPaths + "\n\nDo you want to continue anyway ??", "Question", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
                    if (res == DialogResult.Yes) return true;
                    else
                        return false;
                }

                return true;
            }
            catch (Exception ex)
            {

                throw ex;
            }
        }

        /// <summary>
        /// Return the class name 
        /// </summary>
        /// <param name="base_class_reg"></param>
        /// <param name="full_class_reg"></param>
        /// <returns></returns>
        public string GetClassName(uint base_class_reg, uint full_class_reg)
        {
            string result = "?????";
            // Names are chosen in two passes. The base class gives a broad name, then the full
            // 16-bit class/subclass value overrides it for the listed pairs. For example, (0x0C,
            // 0x0C03) first gives "Serial BusCtl" and ends as "USB Controller", while (0x0C,
            // 0x0C01) stays "Serial BusCtl". A base class above 0x0C stays "?????" unless its pair
            // is listed.
            switch (base_class_reg)
            {
                case 0: result = "Built Before PCI 2.0 Spec";
                    break;
                case 1: result = "Storage:IDE,etc";
                    break;
                case 2: result = "NetworkContrler";
                    break;
                case 3: result = "Graphics controller";
                    break;
                case 4: result = "Multi-Media device";
                    break;
                case 5: result = "MemoryControler";
                    break;
                case 6: result = "Bridge device";
                    break;
                case 7: result = "Communications";
                    break;
                case 8: result = "Generic IO CTL";
                    break;
                case 9: result = "I/O:KB,Mouse,..";
                    break;
                case 0xA: result = "Docking Station";
                    break;
                case 0xB: result = "Processor";
                    break;
                case 0xC: result = "Serial BusCtl";
                    break;
                default:
                    break;
            }

            // Values here have the base class in the high byte and the subclass in the low byte,
            // as both target scans build them. 0xFF00 has its own entry even though base class
            // 0xFF has none in the first switch.
            switch (full_class_reg)
            {
                case 0xC03://USB
                    result = "USB Controller";
                    break;
                case 0x400:
                    result = "MMedia:VideoCtl";
                    break;
                case 0x401:
                    result = "MMedia:AudioCtl";
                    break;
                case 0x600:
                    result = "Host bridge";
                    break;
                case 0x601:
                    result = "ISA or LPC bridge";
                    break;
                case 0x604:
                    result = "PCI-PCI bridge";
                    break;
                case 0x703:
                    result = "CommunCtl:Modem";
                    break;
                case 0xC00:
                    result = "1394 Controller";
                    break;
                case 0xC05:
                    result = "SMbus Controller";
                    break;
                case 0xFF00:
                    result = "TestCard?svaha?";
                    break;
                default:
                    break;
            }

            return result;
        }

        #endregion Helpers
    }
}
