using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using Intel.GALDETRO.Actions.Scan;
using Intel.GALDETRO.Common.Templates;
using Intel.GALDETRO.Formats.Ini;
using tutilities;

namespace Intel.GALDETRO.DataBase.Mdb
{
    /// <summary>
    /// Queries of the devices of system.ini
    /// </summary>
    public static class SytemINIoperations
    {
        private static string pathToIni = PathNames.SystemINI;

        /// <summary>
        /// Path to system.ini
        /// </summary>
        public static string PathToIni
        {
            get { return pathToIni; }
            set
            {
                // Changing the path drops the cached list, so the next GetDevices call reads the
                // new file.
                pathToIni = value;
                DevicesList = null;
            }
        }

        /// <summary>
        /// The devices of system.ini, null until they are read again
        /// </summary>
        public static List<DeviceSectionTemplate> DevicesList { get; set; }

        /// <summary>
        /// Returns the devices of system.ini: sections Device1..DeviceN, N from [General] Devices, values without 0x
        /// </summary>
        public static List<DeviceSectionTemplate> GetDevices()
        {
            // The list is read once and cached. Later changes to the file are not seen until
            // DevicesList is set to null or PathToIni is set.
            if (DevicesList == null)
            {
                List<DeviceSectionTemplate> devices = new List<DeviceSectionTemplate>();
                // Sections are numbered from 1, so with 3 devices they are Device1, Device2 and
                // Device3.
                int numberOfDevices = ScanPciCommon.GetNumberOfScannedDevices(PathToIni);
                for (int i = 1; i <= numberOfDevices; i++)
                {
                    string[] values = IniControl.IniReadValues(PathToIni, "Device" + i, "MemSpace", "DeviceID", "Bus", "Device", "Function",
                        "BaseAddress0", "BaseAddress1", "BaseAddress2", "BaseAddress3", "BaseAddress4", "BaseAddress5");
                    values = Array.ConvertAll(values, Converter.Remove0x);
                    DeviceSectionTemplate device = new DeviceSectionTemplate();
                    device.MemSpace = values[0];
                    device.DeviceID = values[1];
                    device.Bus = values[2];
                    device.Device = values[3];
                    device.Function = values[4];
                    device.BaseAddress = new string[6];
                    // Values 5 to 10 become BaseAddress[0] to BaseAddress[5].
                    Array.Copy(values, 5, device.BaseAddress, 0, 6);
                    devices.Add(device);
                }
                DevicesList = devices;
            }
            return DevicesList;
        }

        /// <summary>
        /// Returns a base address of a device
        /// </summary>
        /// <param name="deviceId">device ID</param>
        /// <param name="bar">number of the base address register</param>
        /// <returns>BaseAddress&lt;bar&gt; of the device, parsed as hex</returns>
        public static ulong GetBarAsUlong(string deviceId, string bar)
        {
            // The first device with a matching ID is used.
            DeviceSectionTemplate device = GetDevices().Find(d => ModulesDBMaster.IsSameDeviceId(d.DeviceID, deviceId));
            if (device == null)
            {
                throw new Exception(string.Format("Can not find device {0} in {1}", deviceId, PathToIni));
            }
            // bar is a decimal index from 0 to 5. For example, bar "2" with BaseAddress2
            // "FED00000" gives 0xFED00000. A non-numeric bar, an index outside 0 to 5, or an empty
            // address throws.
            return ulong.Parse(Converter.Remove0x(device.BaseAddress[int.Parse(bar)]), NumberStyles.HexNumber);
        }

        /// <summary>
        /// True when system.ini exists
        /// </summary>
        public static bool IsSystemIniFileExist()
        {
            return File.Exists(PathToIni);
        }

        /// <summary>
        /// True when a device with that device ID is in system.ini
        /// </summary>
        public static bool IsDeviceExist(string deviceId)
        {
            return GetDevices().Exists(d => ModulesDBMaster.IsSameDeviceId(d.DeviceID, deviceId));
        }
    }
}
