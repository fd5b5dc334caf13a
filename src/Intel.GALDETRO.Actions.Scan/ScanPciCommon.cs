/*
 * Builds a system ini file that lists PCI devices, giving each one a "DeviceN" section and keeping
 * the device count and a timestamp in a "General" section. Devices come from three sources: a
 * platform config XML document, a memory-mapped config space scan, or a config scan through dword
 * reads and writes on the host interface. Each path continues numbering from the count already
 * stored under General/Devices, so successive scans append instead of overwriting, and
 * FlushSystemIniFile resets the file. During scanning, each device ID is looked up in the modules
 * database XML, and any sub card templates found are collected into allSubCards, which
 * ScanSubCards later probes and appends as further devices.
 */
namespace Intel.GALDETRO.Actions.Scan
{
	using System;
	using System.Collections.Generic;
	using System.Globalization;
	using System.IO;
	using System.Xml;

	using tutilities;
	using Intel.GALDETRO.Common.Templates;
	using Intel.GALDETRO.DataBase.Mdb;
	using Intel.GALDETRO.Formats.Ini;
	using Intel.GALDETRO.Services.HostInterface;
	using stlibs;

	/// <summary>
	/// Scans PCI devices and sub cards and writes them to a system ini file.
	/// </summary>
	public class ScanPciCommon
	{
		#region "Fields"
		
		/// <summary>
		/// Ini file that every EditSection call writes to and that GetNumberOfScannedDevices reads
		/// the running device count from.
		/// </summary>
		protected string pathToSystemIni;
		/// <summary>
		/// Modules database XML that each scan method loads afresh to look up device names and sub
		/// card templates by device ID.
		/// </summary>
		protected string pathToMdbXml;
		/// <summary>
		/// Holds only the sub card templates returned for the most recently looked-up device; each
		/// lookup replaces it.
		/// </summary>
		protected List<Template1> tempSubCards;
		/// <summary>
		/// Accumulates sub card templates from every device found by any scan on this instance;
		/// nothing in this class clears it, and ScanSubCards probes each entry.
		/// </summary>
		protected List<Template1> allSubCards;

		/// <summary>
		/// st lib for messaging
		/// </summary>
		protected stlibs m;
		/// <summary>
		/// Source of the live config reads and writes used by ScanPciMemory, ScanPciIO and the sub
		/// card probe.
		/// </summary>
		protected IHostInterface hif;
		
		/// <summary>
		/// Prepended to most hex values written to the ini and holds either "0x" or empty; the
		/// parameterless constructor leaves it null, which C# string concatenation treats as empty.
		/// </summary>
		private string hexaDecimalPrefix;
		#endregion

		#region "ctor"

		/// <summary>
		/// Creates only the two sub card lists; paths, messaging object and host interface stay
		/// unset, so the scan methods need the other constructor or a subclass that fills them.
		/// </summary>
		public ScanPciCommon()
		{
			this.tempSubCards = new List<Template1>();
			this.allSubCards = new List<Template1>();
		}

		/// <summary>
		/// Initializes a new instance of the Scan class.
		/// </summary>
		/// <param name="pathToSystemIni">path to system.ini</param>
		/// <param name="pathToMdbXml">path to ModulsDB.xml</param>
		/// <param name="hif">host interface</param>
		/// <param name="m">stlib</param>
		/// <param name="hexPrefix">whether hex values are written with a 0x prefix</param>
		public ScanPciCommon(string pathToSystemIni, string pathToMdbXml, IHostInterface hif, stlibs m, bool hexPrefix)
			: this()
		{
			this.pathToSystemIni = pathToSystemIni;
			this.pathToMdbXml = pathToMdbXml;
			// A null messaging object is replaced with a fresh one, so objects built here can call
			// wtinfo and the progress methods without a null check.
			if (m == null)
			{
				this.m = new stlibs();
			}
			else
			{
				this.m = m;
			}

			// For example, bus 0x1A is then written as "0x1A" or as "1A".
			this.hexaDecimalPrefix = hexPrefix ? "0x" : string.Empty;
			this.hif = hif;
		}

		#endregion

		#region "ConvertPlatformConfigXmlToSystemIni"

		/// <summary>
		/// converts platform config xml to a system.ini file 
		/// </summary>
		/// <param name="pltConfigDocument">platform config xml document</param>
		protected virtual void ConvertPlatformConfigXmlToSystemIni(XmlDocument pltConfigDocument)
		{
			//The device counter
			int numberOfDevicesCounter;
			// Walks pci-devices/Bus/Device/Function in the platform config XML, normalises the hex
			// IDs, writes one ini section per function, and then updates General with the new
			// total.
			string deviceID = string.Empty;
			string vendorID = string.Empty;
			string bus;
			string name = string.Empty;
			string deviceNumber;
			string functionNumber;
			// Every converted device is marked with the memory space "target".
			string memorySpace = "target";
			XmlNode pciNode, node;
			XmlNodeList listOfBuses, listOfDevice, listOfFunctions;
			UInt32[] baseAddresses = new UInt32[6];
			XmlDocument modulesDB = null;

			try
			{
				m.wtinfo("Converting platfrom config xml");

				//devices counter
				pciNode = pltConfigDocument.SelectSingleNode("//pci-devices");
				// An absent or empty pci-devices element aborts the conversion before anything is
				// written to the ini.
				if (pciNode == null || pciNode.ChildNodes.Count == 0)
				{
					throw new Exception("Cannot find 'pci-devices' node in platfrom config xml");
				}
				
				// The modules database is loaded only after the input passes the pci-devices
				// check.
				modulesDB = new XmlDocument();
				modulesDB.Load(this.pathToMdbXml);

				m.pbupdate(0);
				// The progress bar range is the number of direct children of pci-devices.
				m.pbenable(pciNode.ChildNodes.Count);

				listOfBuses = pciNode.SelectNodes("Bus");
				// Numbering continues after the devices already recorded, so converted entries
				// follow earlier scan results instead of replacing them.
				numberOfDevicesCounter = GetNumberOfScannedDevices(this.pathToSystemIni);

				//searching devices
				for (int busCounter = 0; busCounter < listOfBuses.Count; busCounter++)
				{
					// IDs are hex with an optional 0x; parsing and reformatting normalises them,
					// e.g. "0x0a" becomes "A". A missing ID attribute or non-hex text throws out
					// of the method.
					UInt32 busIdentifier = UInt32.Parse(listOfBuses[busCounter].Attributes["ID"].Value.Remove0x(), NumberStyles.HexNumber);
					bus = busIdentifier.ToString("X");
					listOfDevice = listOfBuses[busCounter].SelectNodes("Device");
					if (listOfDevice != null)
					{
						for (int deviceCounter = 0; deviceCounter < listOfDevice.Count; deviceCounter++)
						{
							UInt32 deviceIdentifier = UInt32.Parse(listOfDevice[deviceCounter].Attributes["ID"].Value.Remove0x(), NumberStyles.HexNumber);
							deviceNumber = deviceIdentifier.ToString("X");
							// Both ordinary functions and bridge functions are taken, in document
							// order.
							listOfFunctions = listOfDevice[deviceCounter].SelectNodes("Function | Bridge-Function");
							if (listOfFunctions != null)
							{
								for (int functionCounter = 0; functionCounter < listOfFunctions.Count; functionCounter++)
								{
									//adding the element to the system ini file
									numberOfDevicesCounter++;
									// These values are reset per function so that a missing name,
									// deviceID or vendorID element does not carry over the
									// previous function's value; the BAR array is renewed for the
									// same reason.
									name = deviceID = vendorID = string.Empty;
									baseAddresses = new UInt32[6];

									UInt32 functionIdentifier = UInt32.Parse(listOfFunctions[functionCounter].Attributes["ID"].Value.Remove0x(), NumberStyles.HexNumber);
									functionNumber = functionIdentifier.ToString("X");

									node = listOfFunctions[functionCounter].SelectSingleNode("name");
									if (node != null)
									{
										name = node.InnerText;
									}

									node = listOfFunctions[functionCounter].SelectSingleNode("deviceID");
									if (node != null)
									{
										// deviceID and vendorID are normalised to uppercase hex
										// without leading zeros, e.g. "0x00a0" becomes "A0"; these
										// forms are used both for the database lookup and in the
										// ini.
										deviceID = UInt32.Parse(node.InnerText.Remove0x(), NumberStyles.HexNumber).ToString("X");
									}

									node = listOfFunctions[functionCounter].SelectSingleNode("vendorID");
									if (node != null)
									{
										vendorID = UInt32.Parse(node.InnerText.Remove0x(), NumberStyles.HexNumber).ToString("X");
									}

									node = listOfFunctions[functionCounter].SelectSingleNode("BaseAddress0");
									if (node != null)
									{
										baseAddresses[0] = UInt32.Parse(node.InnerText.Remove0x(), NumberStyles.HexNumber);
									}

									node = listOfFunctions[functionCounter].SelectSingleNode("BaseAddress1");
									if (node != null)
									{
										baseAddresses[1] = UInt32.Parse(node.InnerText.Remove0x(), NumberStyles.HexNumber);
									}

									ModulesDBMaster.GetDeviceHeader(deviceID, modulesDB);

									// Sub card templates are looked up by the normalised device ID
									// and added to allSubCards for ScanSubCards; when the deviceID
									// element is missing, the empty string is passed as is.
									this.tempSubCards = ModulesDBMaster.GetTemplates1(deviceID, "subcard", modulesDB);
									for (int i = 0; i < this.tempSubCards.Count; i++)
									{
										this.allSubCards.Add(this.tempSubCards[i]);
									}

									// The presence of BaseAddress2 decides the layout: with it,
									// the function is written as header type 0 with six BARs;
									// without it, as a bridge (header type 1) with two BARs and a
									// bus range.
									node = listOfFunctions[functionCounter].SelectSingleNode("BaseAddress2");
									if (node != null)
									{
										baseAddresses[2] = UInt32.Parse(node.InnerText.Remove0x(), NumberStyles.HexNumber);
										node = listOfFunctions[functionCounter].SelectSingleNode("BaseAddress3");
										if (node != null)
										{
											baseAddresses[3] = UInt32.Parse(node.InnerText.Remove0x(), NumberStyles.HexNumber);
										}

										node = listOfFunctions[functionCounter].SelectSingleNode("BaseAddress4");
										if (node != null)
										{
											baseAddresses[4] = UInt32.Parse(node.InnerText.Remove0x(), NumberStyles.HexNumber);
										}

										node = listOfFunctions[functionCounter].SelectSingleNode("BaseAddress5");
										if (node != null)
										{
											baseAddresses[5] = UInt32.Parse(node.InnerText.Remove0x(), NumberStyles.HexNumber);
										}

										// The base fields are written first with a fixed
										// SubbusRange of 0000; the BARs follow in their own loop
										// because a 64-bit pair collapses into a single key.
										this.EditSection(
														 "Device" + numberOfDevicesCounter,
														 "Name",
														 name,
														 "Bus",
														 this.hexaDecimalPrefix + bus,
														 "Device",
														 this.hexaDecimalPrefix + deviceNumber,
														 "Function",
														 this.hexaDecimalPrefix + functionNumber,
														 "DeviceID",
														 this.hexaDecimalPrefix + deviceID,
														 "VendorID",
														 this.hexaDecimalPrefix + vendorID,
														 "MemSpace",
														 memorySpace,
														 "HeaderType",
														 this.hexaDecimalPrefix + "0",
														 "SubbusRange",
														 "0000");
										// BAR decoding follows the PCI rule: bit 0 clear means
										// memory, and bits 2:1 equal to 10b mean 64-bit, in which
										// case the next BAR holds the upper half. Example:
										// BaseAddress0 0x0000000C with BaseAddress1 0x00000001
										// writes BaseAddress0 = "000000010000000c" and no
										// BaseAddress1 key.
										for (int barIndex = 0; barIndex < baseAddresses.Length; barIndex++)
										{
											if (((baseAddresses[barIndex] & 0x1) == 0) && ((baseAddresses[barIndex] & 0x00000006) == 0x00000004))
											{
												//the current bar is 64bit where the lower half of it is saved in the current bar, and the higher half in the next one.
												this.EditSection(
																 "Device" + numberOfDevicesCounter,
																 "BaseAddress" + barIndex,
																 this.hexaDecimalPrefix + string.Format("{0:x8}{1:x8}", baseAddresses[barIndex + 1], baseAddresses[barIndex]));
												// Skips the upper half so it is not written again as
												// a separate BAR.
												barIndex++;
											}
											else
											{
												this.EditSection(
																 "Device" + numberOfDevicesCounter,
																 "BaseAddress" + barIndex,
																 this.hexaDecimalPrefix + string.Format("{0:x8}", baseAddresses[barIndex]));
											}
										}
									}
									else
									{
										string subordinateBus;
										string secondaryBus;
										// Bridge functions must carry both bus number elements,
										// because a missing one throws here; the values keep their
										// original text minus any 0x.
										secondaryBus = listOfFunctions[functionCounter].SelectSingleNode("SecondaryBusNumber").InnerText.Remove0x();
										subordinateBus = listOfFunctions[functionCounter].SelectSingleNode("SubordinateBusNumber").InnerText.Remove0x();
										// This is the same 64-bit test as above, written as bits
										// 2:1 shifted down and compared with 2.
										if ((baseAddresses[0] & 1) == 0 && ((baseAddresses[0] & 0x06) >> 1) == 2)
										{
											// SubbusRange is the subordinate bus followed by the
											// secondary bus, e.g. 05 and 03 give "0503", which is
											// the same order ScanPciIO derives from the bus number
											// register.
											this.EditSection("Device" + numberOfDevicesCounter,
															 "Name",
															 name,
															 "Bus",
															 this.hexaDecimalPrefix + bus,
															 "Device",
															 this.hexaDecimalPrefix + deviceNumber,
															 "Function",
															 this.hexaDecimalPrefix + functionNumber,
															 "DeviceID",
															 this.hexaDecimalPrefix + deviceID,
															 "VendorID",
															 this.hexaDecimalPrefix + vendorID,
															 "MemSpace",
															 memorySpace,
															 "BaseAddress0",
															 this.hexaDecimalPrefix + string.Format("{0:x8}{1:x8}", baseAddresses[1], baseAddresses[0]),
															 "HeaderType",
															 this.hexaDecimalPrefix + "1",
															 "SubbusRange",
															 string.Format("{0}{1}", subordinateBus, secondaryBus));
										}
										else
										{
											// For a 32-bit or I/O BAR0, both BARs are written
											// separately, each zero when its element is absent.
											this.EditSection("Device" + numberOfDevicesCounter,
															 "Name",
															 name,
															 "Bus",
															 this.hexaDecimalPrefix + bus,
															 "Device",
															 this.hexaDecimalPrefix + deviceNumber,
															 "Function",
															 this.hexaDecimalPrefix + functionNumber,
															 "DeviceID",
															 this.hexaDecimalPrefix + deviceID,
															 "VendorID",
															 this.hexaDecimalPrefix + vendorID,
															 "MemSpace",
															 memorySpace,
															 "BaseAddress0",
															 this.hexaDecimalPrefix + string.Format("{0:x8}", baseAddresses[0]),
															 "BaseAddress1",
															 this.hexaDecimalPrefix + string.Format("{0:x8}", baseAddresses[1]),
															 "HeaderType",
															 this.hexaDecimalPrefix + "1",
															 "SubbusRange",
															 string.Format("{0}{1}", subordinateBus, secondaryBus));
										}
									}
								}
							}
						}
					}
				}

				//arranging general
				this.EditSection("General", "Devices", numberOfDevicesCounter.ToString(), "Date", DateTime.Now.ToString());
			}
			catch (Exception ex)
			{
				throw ex;
			}
		}

		/// <summary>
		/// get the class name of the device using the device ID obtained from pci
		/// </summary>
		/// <param name="baseClassReg">base class register of the device</param>
		/// <param name="fullClassReg">full class register of the device</param>
		/// <returns>string containing the name of the device</returns>
		private string GetClassName(UInt32 baseClassReg, UInt32 fullClassReg)
		{
			// Returns a readable class label from the class code. The checks run in sequence with
			// no early return, so a matching full code (base class in the high byte, subclass in
			// the low) overrides the base class label: base 0x06 with full 0x0604 first sets
			// "Bridge device", then "PCI-PCI bridge". A code that matches nothing keeps
			// "unknown_class_name".
			string fullClassName = "unknown_class_name";
			if (baseClassReg == 0x0)
			{
				fullClassName = "Built Before PCI 2.0 Spec";
			}

			if (baseClassReg == 0x1)
			{
				fullClassName = "Storage:IDE,etc";
			}

			if (baseClassReg == 0x2)
			{
				fullClassName = "NetworkContrler";
			}

			if (baseClassReg == 0x3)
			{
				fullClassName = "Graphics controller";
			}

			if (baseClassReg == 0x4)
			{
				fullClassName = "Multi-Media device";
			}

			if (fullClassReg == 0x0400)
			{
				fullClassName = "MMedia:VideoCtl";
			}

			if (fullClassReg == 0x0401)
			{
				fullClassName = "MMedia:AudioCtl";
			}

			if (baseClassReg == 0x5)
			{
				fullClassName = "MemoryControler";
			}
			
			if (baseClassReg == 0x6)
			{
				fullClassName = "Bridge device";
			}

			if (fullClassReg == 0x0600)
			{
				fullClassName = "Host bridge";
			}

			if (fullClassReg == 0x0601)
			{
				fullClassName = "ISA or LPC bridge";
			}

			if (fullClassReg == 0x0604)
			{
				fullClassName = "PCI-PCI bridge";
			}

			if (baseClassReg == 0x7)
			{
				fullClassName = "Communications";
			}

			if (fullClassReg == 0x0703)
			{
				fullClassName = "CommunCtl:Modem";
			}

			if (baseClassReg == 0x8)
			{
				fullClassName = "Generic IO CTL";
			}

			if (baseClassReg == 0x9)
			{
				fullClassName = "I/O:KB,Mouse,..";
			}
			
			if (baseClassReg == 0xA)
			{
				fullClassName = "Docking Station";
			}
			
			if (baseClassReg == 0xB)
			{
				fullClassName = "Processor";
			}
			
			if (baseClassReg == 0xC)
			{
				fullClassName = "Serial BusCtl";
			}

			if (fullClassReg == 0x0c03)
			{
				fullClassName = "USB Controller";
			}
			
			if (fullClassReg == 0x0c00)
			{
				fullClassName = "1394 Controller";
			}
			
			if (fullClassReg == 0x0c05)
			{
				fullClassName = "SMbus Controller";
			}
			
			if (fullClassReg == 0xff00)
			{
				fullClassName = "TestCard?svaha?";
			}

			return fullClassName;
		}

		#endregion

		#region "GetNumberOfScannedDevices - Auxiliary Method"

		/// <summary>
		/// gets the scanned devices number
		/// </summary>
		/// <param name="pathToSystemIni">system ini file path</param>
		/// <returns>number of scanned devices</returns>
		public static int GetNumberOfScannedDevices(string pathToSystemIni)
		{
			string numberOfScanResult;

			// Reads General/Devices; an empty value means nothing is recorded and gives 0, while
			// any other non-numeric text makes int.Parse throw.
			numberOfScanResult = IniControl.IniReadValue(pathToSystemIni, "General", "Devices");
			if (numberOfScanResult == string.Empty)
			{
				return 0;
			}

			return int.Parse(numberOfScanResult);
		}
		#endregion

		#region "EditSection - Auxiliary Method"

		/// <summary>
		/// assigns a set of keys to a section
		/// </summary>
		/// <param name="sectionName">the section name</param>
		/// <param name="sectionContent">the section content</param>
		private void EditSection(string sectionName, params string[] sectionContent)
		{
			// Cleared every time the ini is edited; FlushSystemIniFile does the same when it
			// recreates the file.
			SytemINIoperations.DevicesList = null;
			// Arguments alternate key and value, so their count must be even, and each pair
			// becomes one IniWriteValue call on the same section: ("Device4", "Bus", "0x1",
			// "Device", "0x3") writes Bus and Device under [Device4].
			for (int i = 0; i < sectionContent.Length; i = i + 2)
			{
				IniControl.IniWriteValue(this.pathToSystemIni, sectionName, sectionContent[i], sectionContent[i + 1]);
			}
		}
		#endregion

		#region "ScanPciMemory"

		/// <summary>
		/// scan PCI devices by memory access
		/// </summary>
		/// <param name="lowBus">low bus number scan offset</param>
		/// <param name="highBus">high bus number scan offset</param>
		/// <param name="memSpace">memory type that read config</param>
		protected virtual void ScanPciMemory(byte lowBus, byte highBus, string memSpace)
		{
			// Walks buses lowBus..highBus, every device slot and, for multi-function devices,
			// every function, reading each header from memory-mapped config space and writing one
			// section per function found.
			UInt32 deviceId = 0;
			UInt32 vendorId = 0;

			/* holds the higher limit of functions inside a device.*/
			UInt32 maxFunction = 7;
			// Device numbers run from 0 to 31 and functions from 0 to 7, the PCI limits;
			// maxFunction is set again for each device from its multi-function bit.
			UInt32 maxDevice = 31;

			/*counters*/
			UInt32 busesScanned = 0;
			UInt32 idReg = 0;
			UInt32 baseAddress0 = 0;
			UInt32 baseAddress1 = 0;
			UInt32 baseAddress2 = 0;
			UInt32 baseAddress3 = 0;
			UInt32 baseAddress4 = 0;
			UInt32 baseAddress5 = 0;
			UInt32 classType = 0;
			UInt32 baseClass = 0;
			string deviceName = string.Empty;
			XmlDocument modulesDB = null;
			int numOfScannedDevices;
			UInt64 configBase = 0xf8000000;
			byte headerType;

			m.wtinfo("Scanning {0} devices: [Low bus:0x{1:x2} , High bus:0x{2:x2}]", memSpace, lowBus, highBus);

			modulesDB = new XmlDocument();
			modulesDB.Load(this.pathToMdbXml);

			// One progress step per bus in the inclusive range lowBus..highBus.
			m.pbenable(highBus - lowBus + 1);
			m.pbupdate(0);
			this.m.ActiveInterfaceName(this.hif.GetInterfaceName());

			numOfScannedDevices = GetNumberOfScannedDevices(pathToSystemIni);

			// The config space base is read from dword 0x60 of bus 0, device 0, function 0; the
			// masks clear its low four bits and keep only its low 32 bits.
			configBase = hif.ReadPciDword(0, 0, 0, 0x60);
			configBase &= 0xFFFFFFFFFFFFFFF0ul;
			configBase &= 0xFFFFFFFFu;

			//searching devices
			for (uint busCounter = lowBus; busCounter <= highBus; busCounter++)
			{
				m.pbupdate(busesScanned++);

				for (uint deviceCounter = 0; deviceCounter <= maxDevice; deviceCounter++)
				{
					// Config space uses the memory-mapped layout of 1 MB per bus, 32 KB per device
					// and 4 KB per function, so bus 2, device 3 is at base + 0x200000 + 0x18000.
					// Only the first 44 bytes are read, which covers the IDs, class code, header
					// type and the six BARs ending at 0x27.
					byte[] configHeader = hif.HTreadBuffer(configBase + (busCounter * 0x100000) + (deviceCounter * 0x8000), 44);
					idReg = BitConverter.ToUInt32(configHeader, 0);

					vendorId = idReg & 0xffff;
					deviceId = (idReg >> 16) & 0xffff;
					// A value of 0xFFFF in either ID means that no device sits in the slot; an
					// all-zero ID is also skipped.
					if (deviceId != 0xffff && vendorId != 0xffff)
					{
						if (deviceId != 0 || vendorId != 0)
						{
							UInt32 headerTypeReg = BitConverter.ToUInt32(configHeader, 12);
							// Bit 7 of the header type byte (offset 0x0E, the third byte of the
							// dword at 0x0C) marks a multi-function device, and only then are
							// functions 1 to 7 probed.
							if ((((headerTypeReg & 0x00ff0000) >> 16) & 0x80) != 0)
							{
								maxFunction = 7;
							}
							else
							{
								maxFunction = 0;
							}

							// The low seven bits give the layout: 0 is an ordinary device, and any
							// other value goes to the default branch below.
							headerType = (byte)((((headerTypeReg & 0x00ff0000) >> 16) & 0x7f));
							for (uint functionCounter = 0; functionCounter <= maxFunction; functionCounter++)
							{
								// Function 0 reuses the header already read, while each other
								// function needs its own read at base + function * 0x1000; for
								// example, function 1 of bus 2, device 3 is at base + 0x219000.
								if (functionCounter != 0)
								{
									configHeader = hif.HTreadBuffer(
										configBase + (busCounter * 0x100000) + (deviceCounter * 0x8000) + (functionCounter * 0x1000),
										44);
									headerTypeReg = BitConverter.ToUInt32(configHeader, 12);
									headerType = (byte)((((headerTypeReg & 0x00ff0000) >> 16) & 0x7f));
								}

								idReg = BitConverter.ToUInt32(configHeader, 0);

								vendorId = idReg & 0xffff;
								deviceId = (idReg >> 16) & 0xffff;
								// Absent functions read as 0xFFFF and are skipped individually.
								if (deviceId != 0xffff && vendorId != 0xffff)
								{
									// A device known to the modules database takes its name from
									// there; otherwise the name comes from the class code through
									// GetClassName.
									DevClass devHeader = ModulesDBMaster.GetDeviceHeader(deviceId.ToString("X"), modulesDB);
									this.tempSubCards = ModulesDBMaster.GetTemplates1(deviceId.ToString("X"), "subcard", modulesDB);
									for (int i = 0; i < this.tempSubCards.Count; i++)
									{
										this.allSubCards.Add(this.tempSubCards[i]);
									}
									if (devHeader == null)
									{
										// Reading four bytes at 0x0A and keeping the low 16 bits
										// puts the subclass (0x0A) in the low byte and the base
										// class (0x0B) in the high byte, so a USB controller
										// yields 0x0C03 and base class 0x0C.
										classType = BitConverter.ToUInt32(configHeader, 0xa) & 0xffff;
										baseClass = (classType >> 8) & 0xff;
										deviceName = this.GetClassName(baseClass, classType);
									}
									else
									{
										deviceName = devHeader.Dev_name;
									}

									// The count is incremented before the section is written, so
									// the section name matches the new total.
									numOfScannedDevices++;
									baseAddress0 = BitConverter.ToUInt32(configHeader, 0x10);
									baseAddress1 = BitConverter.ToUInt32(configHeader, 0x14);

									// Header type 0 writes six BARs, and any other type writes
									// only BAR0 and BAR1. Here every BAR is written as unpadded
									// uppercase hex, one key per register, without merging 64-bit
									// pairs.
									switch (headerType)
									{
										case 0:	//header type 0
											baseAddress2 = BitConverter.ToUInt32(configHeader, 0x18);
											baseAddress3 = BitConverter.ToUInt32(configHeader, 0x1c);
											baseAddress4 = BitConverter.ToUInt32(configHeader, 0x20);
											baseAddress5 = BitConverter.ToUInt32(configHeader, 0x24);
											// HeaderType is written from the full byte, so a
											// multi-function device shows 80 or 81 rather than 0
											// or 1.
											this.EditSection("Device" + numOfScannedDevices,
															 "Name",
															 deviceName,
															 "Bus",
															 this.hexaDecimalPrefix + busCounter.ToString("X"),
															 "Device",
															 this.hexaDecimalPrefix + deviceCounter.ToString("X"),
															 "Function",
															 this.hexaDecimalPrefix + functionCounter.ToString("X"),
															 "DeviceID",
															 this.hexaDecimalPrefix + deviceId.ToString("X"),
															 "VendorID",
															 this.hexaDecimalPrefix + vendorId.ToString("X"),
															 "MemSpace",
															 memSpace,
															 "BaseAddress0",
															 this.hexaDecimalPrefix + baseAddress0.ToString("X"),
															 "BaseAddress1",
															 this.hexaDecimalPrefix + baseAddress1.ToString("X"),
															 "BaseAddress2",
															 this.hexaDecimalPrefix + baseAddress2.ToString("X"),
															 "BaseAddress3",
															 this.hexaDecimalPrefix + baseAddress3.ToString("X"),
															 "BaseAddress4",
															 this.hexaDecimalPrefix + baseAddress4.ToString("X"),
															 "BaseAddress5",
															 this.hexaDecimalPrefix + baseAddress5.ToString("X"),
															 "HeaderType",
															 this.hexaDecimalPrefix + ((headerTypeReg & 0x00ff0000) >> 16).ToString("X"));
											break;
										default://other header types
											this.EditSection("Device" + numOfScannedDevices,
															 "Name",
															 deviceName,
															 "Bus",
															 this.hexaDecimalPrefix + busCounter.ToString("X"),
															 "Device",
															 this.hexaDecimalPrefix + deviceCounter.ToString("X"),
															 "Function",
															 this.hexaDecimalPrefix + functionCounter.ToString("X"),
															 "DeviceID",
															 this.hexaDecimalPrefix + deviceId.ToString("X"),
															 "VendorID",
															 this.hexaDecimalPrefix + vendorId.ToString("X"),
															 "MemSpace",
															 memSpace,
															 "BaseAddress0",
															 this.hexaDecimalPrefix + baseAddress0.ToString("X"),
															 "BaseAddress1",
															 this.hexaDecimalPrefix + baseAddress1.ToString("X"),
															 "HeaderType",
															 this.hexaDecimalPrefix + ((headerTypeReg & 0x00ff0000) >> 16).ToString("X"));
											break;
									}
								}
							}
						}
					}
				}
			}

			//arranging general
			this.EditSection(
				"General",
				"Devices",
				numOfScannedDevices.ToString(),
				"Date",
				DateTime.Now.ToString());
		}

		#endregion

		#region "ScanPciIO"

		/// <summary>
		/// scan PCI devices by old IO access
		/// </summary>
		/// <param name="lowBus">low bus number scan offset</param>
		/// <param name="highBus">high bus number scan offset</param>
		/// <param name="memSpace">memory type that read config</param>
		protected virtual void ScanPciIO(byte lowBus, byte highBus, string memSpace)
		{
			/* holds the higher limit of functions inside a device.*/
			byte maxFunction = 0;
			// Uses the same device and function limits as the memory scan, with maxFunction
			// decided for each device.
			byte maxDevice = 31;
			int busesScanned = 0;
			
			UInt32 deviceId = 0, headerTypeReg = 0;
			UInt32 vendorId = 0;
			UInt32[] baseAddresses = new UInt32[6];
			UInt32 classType, headerType, baseClass, busNumbersReg;
			string deviceName = string.Empty;
			XmlDocument modulesDB = null;
			int numOfScannedDevices;
			uint idReg = 0;

			m.wtinfo("Scanning {0} devices: [Low bus:0x{1:x2} , High bus:0x{2:x2}]", memSpace, lowBus, highBus);

			modulesDB = new XmlDocument();
			modulesDB.Load(this.pathToMdbXml);
			m.pbenable(highBus - lowBus + 1);
			m.pbupdate(0);
			this.m.ActiveInterfaceName(this.hif.GetInterfaceName());

			numOfScannedDevices = GetNumberOfScannedDevices(this.pathToSystemIni);

			//searching devices
			for (uint busCounter = lowBus; busCounter <= highBus; busCounter++)
			{
				m.pbupdate(busesScanned++);

				for (uint deviceCounter = 0; deviceCounter <= maxDevice; deviceCounter++)
				{
					// This path reads config space one dword at a time through the host interface;
					// offset 0 holds the vendor ID in the low 16 bits and the device ID in the
					// high 16.
					idReg = hif.ReadPciDword((byte)busCounter, (byte)deviceCounter, 0x0 /*0x0 function*/, 0x0);
					vendorId = idReg & 0xffff;
					deviceId = (idReg >> 0x10) & 0xffff;
					if (deviceId != 0xffff && vendorId != 0xffff)
					{
						if (deviceId != 0 || vendorId != 0)
						{
							// Dword 0x0C carries the header type in bits 23:16, and bit 7 of that
							// byte decides whether functions 1 to 7 are probed.
							headerTypeReg = hif.ReadPciDword((byte)busCounter, (byte)deviceCounter, 0, 0x0C);

							//detect the max function
							if ((((headerTypeReg & 0x00ff0000) >> 16) & 0x80) == 0)
							{
								maxFunction = 0;
							}
							else
							{
								maxFunction = 7;
							}

							headerType = ((headerTypeReg & 0x00ff0000) >> 16) & 0x7f;
							for (uint functionCounter = 0; functionCounter <= maxFunction; functionCounter++)
							{
								if (functionCounter != 0)
								{
									// For functions above 0, the IDs and header type are read
									// again, while function 0 keeps the values read for the
									// device.
									idReg = hif.ReadPciDword((byte)busCounter, (byte)deviceCounter, (byte)functionCounter, 0x0);
									vendorId = idReg & 0xffff;
									deviceId = (idReg >> 0x10) & 0xffff;
									headerTypeReg = hif.ReadPciDword((byte)busCounter, (byte)deviceCounter, (byte)functionCounter, 0x0C);
									headerType = ((headerTypeReg & 0x00ff0000) >> 16) & 0x7f;
								}

								if (deviceId != 0xffff && vendorId != 0xffff)
								{
									// Sets bits 0 to 2 of the command register, which under PCI
									// enable I/O decoding, memory decoding and bus mastering. This
									// write changes the hardware state of each function found and
									// happens before its BARs are read.
									UInt32 commandReg = hif.ReadPciDword((byte)busCounter, (byte)deviceCounter, (byte)functionCounter, 4);
									hif.WritePciDword((byte)busCounter, (byte)deviceCounter, (byte)functionCounter, 4, commandReg | 7);
									DevClass devHeader = ModulesDBMaster.GetDeviceHeader(deviceId.ToString("X"), modulesDB);
									this.tempSubCards = ModulesDBMaster.GetTemplates1(deviceId.ToString("X"), "subcard", modulesDB);
									for (int i = 0; i < this.tempSubCards.Count; i++)
									{
										this.allSubCards.Add(this.tempSubCards[i]);
									}

									if (devHeader == null)
									{
										// Dword 0x08 holds the class code in its top 16 bits, with
										// base class above subclass, so these shifts give the same
										// 16-bit value as the memory scan.
										classType = hif.ReadPciDword((byte)busCounter, (byte)deviceCounter, (byte)functionCounter, 8);
										classType = (classType >> 0x10) & 0xffff;
										baseClass = (classType >> 8) & 0xff;
										deviceName = this.GetClassName(baseClass, classType);
									}
									else
									{
										deviceName = devHeader.Dev_name;
									}

									numOfScannedDevices++;
									// BAR0 and BAR1 are read for every header type, and BAR2 to
									// BAR5 only for type 0.
									baseAddresses[0] = hif.ReadPciDword((byte)busCounter, (byte)deviceCounter, (byte)functionCounter, 0x10);
									baseAddresses[1] = hif.ReadPciDword((byte)busCounter, (byte)deviceCounter, (byte)functionCounter, 0x14);

									switch (headerType)
									{
										//header type 0
										case 0:
											baseAddresses[2] = hif.ReadPciDword((byte)busCounter, (byte)deviceCounter, (byte)functionCounter, 0x18);
											baseAddresses[3] = hif.ReadPciDword((byte)busCounter, (byte)deviceCounter, (byte)functionCounter, 0x1c);
											baseAddresses[4] = hif.ReadPciDword((byte)busCounter, (byte)deviceCounter, (byte)functionCounter, 0x20);
											baseAddresses[5] = hif.ReadPciDword((byte)busCounter, (byte)deviceCounter, (byte)functionCounter, 0x24);
											// As in the XML conversion, the base fields go first
											// with a fixed SubbusRange of 0000, and the BARs
											// follow with 64-bit pairs merged.
											this.EditSection("Device" + numOfScannedDevices,
															 "Name",
															 deviceName,
															 "Bus",
															 this.hexaDecimalPrefix + busCounter.ToString("X"),
															 "Device",
															 this.hexaDecimalPrefix + deviceCounter.ToString("X"),
															 "Function",
															 this.hexaDecimalPrefix + functionCounter.ToString("X"),
															 "DeviceID",
															 this.hexaDecimalPrefix + deviceId.ToString("X"),
															 "VendorID",
															 this.hexaDecimalPrefix + vendorId.ToString("X"),
															 "MemSpace",
															 memSpace,
															 "HeaderType",
															 this.hexaDecimalPrefix + ((headerTypeReg & 0x00ff0000) >> 16).ToString("X"),
															 "SubbusRange",
															 "0000");
											for (int barIndex = 0; barIndex < baseAddresses.Length; barIndex++)
											{
												// A memory BAR (bit 0 clear) with type bits 2:1
												// equal to 10b is 64-bit, and the next BAR supplies
												// its upper half, which barIndex++ then skips. For
												// instance, 0xF000000C followed by 0x00000002 writes
												// "00000002f000000c".
												if (((baseAddresses[barIndex] & 0x1) == 0) && ((baseAddresses[barIndex] & 0x00000006) == 0x00000004))
												{
													//the current bar is 64bit where the lower half of it is saved in the current bar, and the higher half in the next one.
													this.EditSection(
																	 "Device" + numOfScannedDevices,
																	 "BaseAddress" + barIndex,
																	 this.hexaDecimalPrefix + string.Format("{0:x8}{1:x8}", baseAddresses[barIndex + 1], baseAddresses[barIndex]));
													barIndex++;
												}
												else
												{
													this.EditSection(
																	 "Device" + numOfScannedDevices,
																	 "BaseAddress" + barIndex,
																	 this.hexaDecimalPrefix + string.Format("{0:x8}", baseAddresses[barIndex]));
												}
											}

											break;
										default://other header types
											// For headers other than type 0, a 64-bit BAR0 is
											// written merged with BAR1; otherwise both are written
											// separately as unpadded hex.
											if (((baseAddresses[0] & 1) == 0) && ((baseAddresses[0] & 0x00000006) == 0x00000004))
											{
												this.EditSection("Device" + numOfScannedDevices,
																 "Name",
																 deviceName,
																 "Bus",
																 this.hexaDecimalPrefix + busCounter.ToString("X"),
																 "Device",
																 this.hexaDecimalPrefix + deviceCounter.ToString("X"),
																 "Function",
																 this.hexaDecimalPrefix + functionCounter.ToString("X"),
																 "DeviceID",
																 this.hexaDecimalPrefix + deviceId.ToString("X"),
																 "VendorID",
																 this.hexaDecimalPrefix + vendorId.ToString("X"),
																 "MemSpace",
																 memSpace,
																 "BaseAddress0",
																 this.hexaDecimalPrefix + string.Format("{0:x8}{1:x8}", baseAddresses[1], baseAddresses[0]),
																 "HeaderType",
																 this.hexaDecimalPrefix + ((headerTypeReg & 0x00ff0000) >> 16).ToString("X"));
												// Dword 0x18 of a bridge header holds the primary,
												// secondary and subordinate bus numbers in bytes 0
												// to 2. Shifting by 8 keeps the secondary bus in the
												// low byte and the subordinate above it, printed as
												// four hex digits, so 0x00050300 gives "0503".
												busNumbersReg = hif.ReadPciDword((byte)busCounter, (byte)deviceCounter, (byte)functionCounter, 0x18);
												this.EditSection("Device" + numOfScannedDevices, "SubbusRange", string.Format("{0:x4}", (busNumbersReg >> 0x8) & 0xffff));
											}
											else
											{
												this.EditSection("Device" + numOfScannedDevices,
																 "Name",
																 deviceName,
																 "Bus",
																 this.hexaDecimalPrefix + busCounter.ToString("X"),
																 "Device",
																 this.hexaDecimalPrefix + deviceCounter.ToString("X"),
																 "Function",
																 this.hexaDecimalPrefix + functionCounter.ToString("X"),
																 "DeviceID",
																 this.hexaDecimalPrefix + deviceId.ToString("X"),
																 "VendorID",
																 this.hexaDecimalPrefix + vendorId.ToString("X"),
																 "MemSpace",
																 memSpace,
																 "BaseAddress0",
																 this.hexaDecimalPrefix + baseAddresses[0].ToString("X"),
																 "BaseAddress1",
																 this.hexaDecimalPrefix + baseAddresses[1].ToString("X"),
																 "HeaderType",
																 this.hexaDecimalPrefix + ((headerTypeReg & 0x00ff0000) >> 16).ToString("X"));
												// The bus range is derived as in the 64-bit branch.
												busNumbersReg = hif.ReadPciDword((byte)busCounter, (byte)deviceCounter, (byte)functionCounter, 0x18);
												this.EditSection("Device" + numOfScannedDevices, "SubbusRange", string.Format("{0:x4}", (busNumbersReg >> 0x8) & 0xffff));
											}

											break;
									}
								}
							}
						}
					}
				}
			}

			//arranging general
			this.EditSection(
				"General",
				"Devices",
				numOfScannedDevices.ToString(),
				"Date",
				DateTime.Now.ToString());
		}
		#endregion

		#region "FlushSystemIniFile"

		/// <summary>
		/// flush system ini file 
		/// </summary>
		/// <param name="pathToSystemIni">path to system ini file</param>
		public static void FlushSystemIniFile(string pathToSystemIni)
		{
			// Deletes any existing file and creates an empty one, so GetNumberOfScannedDevices has
			// no stored count to continue from.
			StreamWriter myWriter = null;
			try
			{
				// Cleared here as in EditSection, because the file is about to be replaced.
				SytemINIoperations.DevicesList = null;
				if (File.Exists(pathToSystemIni))
				{
					File.Delete(pathToSystemIni);
				}

				myWriter = File.CreateText(pathToSystemIni);
			}
			catch (Exception ex)
			{
				throw ex;
			}
			finally
			{
				if (myWriter != null)
				{
					// The writer exists only to create the file, and closing it in finally
					// releases the handle whether or not an exception follows.
					myWriter.Close();
				}
			}
		}
		#endregion

		#region "ScanSubCards"

		/// <summary>
		/// scan sub cards
		/// </summary>
		/// <param name="memSpace">memory type that read config</param>
		protected virtual void ScanSubCards(string memSpace)
		{
			// Probes each collected sub card template through the host interface and records every
			// template that answers as an extra device after the existing count.
			int numOfScannedDevices;
			MDBReaderWriter myReader;

			string barRegister;
			barRegister = "0";

			// With nothing to probe, the ini and its General section are left untouched.
			if (this.allSubCards.Count == 0)
			{
				return;
			}
			
			m.wtinfo("Scanning sub cards...");

			// Points SytemINIoperations at this ini before GetBarAsUlong is called below for a
			// parent device's BAR.
			SytemINIoperations.PathToIni = this.pathToSystemIni;

			numOfScannedDevices = GetNumberOfScannedDevices(this.pathToSystemIni);
			myReader = new MDBReaderWriter(this.hif, this.m);

			for (int i = 0; i < this.allSubCards.Count; i++)
			{
				// A template counts as present when its read result is neither NA nor NR and
				// equals spare5 once any 0x is removed from both, e.g. "0x1234" matches "1234".
				string result = myReader.ReadTemplate1(this.allSubCards[i], this.m, null);
				if (!ValidationMaster.IsNAorNR(result))
				{
					if (result.Remove0x() == this.allSubCards[i].spare5.Remove0x())
					{
						numOfScannedDevices++;
						barRegister = "0";
						// A base address is computed only when the access device ID, vendor ID,
						// BAR and offset are all filled in: the parent BAR value plus the hex
						// offset, so BAR 0xF0000000 plus offset 0x100 gives "f0000100".
						if (!string.IsNullOrEmpty(this.allSubCards[i].sub_access_device_id) &&
						    !string.IsNullOrEmpty(this.allSubCards[i].sub_access_vendor_id) &&
						    !string.IsNullOrEmpty(this.allSubCards[i].sub_bar) &&
						    !string.IsNullOrEmpty(this.allSubCards[i].sub_offset))
						{
							// In case all the entry is filled we want to perform this action
							try
							{
								ulong deviceAddress = SytemINIoperations.GetBarAsUlong(this.allSubCards[i].sub_access_device_id.Remove0x(),
							                                                   this.allSubCards[i].sub_bar);
								deviceAddress += ulong.Parse(this.allSubCards[i].sub_offset.Remove0x(), NumberStyles.HexNumber);
								barRegister = string.Format("{0:x8}", deviceAddress);
							}
							catch (Exception)
							{
								// Any failure in the lookup or the parsing falls back to "0",
								// which leaves BaseAddress2 out of the section.
								barRegister = "0";
							}
						}

						// Without a computed address, the section carries only the name, IDs and
						// memory space, with spare8, spare6 and spare7 supplying the name, device
						// ID and vendor ID.
						if (barRegister == "0")
						{
							this.EditSection("Device" + numOfScannedDevices,
							                 "Name",
							                 this.allSubCards[i].spare8,
							                 "DeviceID",
							                 this.hexaDecimalPrefix + this.allSubCards[i].spare6,
							                 "VendorID",
							                 this.hexaDecimalPrefix + this.allSubCards[i].spare7,
							                 "MemSpace",
							                 memSpace);
						}
						else
						{
							this.EditSection("Device" + numOfScannedDevices,
							                 "Name",
							                 this.allSubCards[i].spare8,
							                 "DeviceID",
							                 this.hexaDecimalPrefix + this.allSubCards[i].spare6,
							                 "VendorID",
							                 this.hexaDecimalPrefix + this.allSubCards[i].spare7,
							                 "MemSpace",
							                 memSpace,
							                 "BaseAddress2",
							                 this.hexaDecimalPrefix + barRegister);
						}
					}
				}
			}
			
			//arranging general
			this.EditSection("General", "Devices", numOfScannedDevices.ToString(), "Date", DateTime.Now.ToString());
		}

		/// <summary>
		/// scan sub cards
		/// </summary>
		/// <param name="memSpace">memory type that read config</param>
		/// <param name="allSubCards">list of all sub cards</param>
		protected virtual void ScanSubCards(string memSpace, List<Template1> allSubCards)
		{
			// A null or empty list leaves allSubCards unchanged and skips the scan; otherwise the
			// given list replaces the accumulated one before probing, as the same list object
			// rather than a copy.
			if (allSubCards != null && allSubCards.Count > 0)
			{
				this.allSubCards = allSubCards;
				this.ScanSubCards(memSpace);
			}
		}
		#endregion
	}
}
