/*
 * Drives PCI device scans through ScanPci, choosing which bus ranges to scan from the BUS section
 * of scan.ini and falling back to buses 0 to 20 when none are listed. Each public entry point
 * builds its own ScanPci, either over a host interface or over the stlibs object alone, and may
 * first flush the system INI file. It then scans target devices by IO or memory access, host
 * devices, or a converted target INI, and ends with ScanSubCards. A failure within one bus range
 * is sent to the stlibs warning call and the next range is still scanned; any other exception
 * reaches the caller.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;


using Intel.GALDETRO.Common.Templates;
using Intel.GALDETRO.Formats.Fru;
using Intel.GALDETRO.Formats.Ini;
using Intel.GALDETRO.Hardware.Fru;
using Intel.GALDETRO.Services.Smbus;
using Intel.GALDETRO.DataBase.Mdb;

using Intel.GALDETRO.Services.HostInterface;


namespace Intel.GALDETRO.Actions.Scan
{
    public class ScanPciMain
    {                
        /// <summary>
        /// Reads pairs low0/high0, low1/high1 and so on from the BUS section until either value of
        /// a pair is empty, so a gap ends the list. For example, low0=0, high0=5, low1=10, high1=12
        /// with no low2 gives (0,5) and (10,12). If low0 is absent the list is empty.
        /// </summary>
        public static List<KeyValuePair<byte, byte>> GetLowHighBusSegments()
        {
            List<KeyValuePair<byte, byte>> lh = new List<KeyValuePair<byte, byte>>();
            
            string[] val;
            for (int i = 0; ; i++)
            {
                val = IniControl.IniReadValues(PathNames.Scan, "BUS", "low" + i, "high" + i);
                if (String.IsNullOrEmpty(val[0]) || String.IsNullOrEmpty(val[1]))
                {
                    break;
                }
                // byte.Parse throws on a non-numeric value or one above 255, and that exception
                // goes to the caller of this method.
                KeyValuePair<byte,byte> kv = new KeyValuePair<byte,byte> (byte.Parse(val[0]), byte.Parse(val[1]));                
                lh.Add(kv);
            }
            return lh;
        }

        /// <summary>
        /// Runs the full scan: flush, bus ranges, optional host devices, then sub cards. This is
        /// the only entry point that closes the host interface, and it does so in the finally block
        /// even when a step throws.
        /// </summary>
        public static void RunScanPciAll(IHostInterface hif, stlibs.stlibs m, bool detectHostDevices)
        {
            ScanPci scanPci = null;
            try
            {
                scanPci = new ScanPci(hif, m);
                // The same flag both permits and triggers the host device scan further down.
                scanPci.AllowScanHostDevices = detectHostDevices;
                scanPci.FlushSystemIniFile();

                //now we have support for scan limited areas of busses in config files
                List<KeyValuePair<byte, byte>> lhPairs = GetLowHighBusSegments();                
                // With no configured ranges the scan uses the fixed span 0 to 20.
                if (lhPairs.Count == 0)
                {
                    try
                    {
                        scanPci.ScanTargetDevicesIO(0, 20);
                    }
                    catch (Exception ex)
                    {
                        m.wtwarning(ex.Message);
                    }
                }
                else
                {
                    for (int i = 0; i < lhPairs.Count; i++)
                    {
                        // Each range has its own try, so a failure on one range is only a warning
                        // and the remaining ranges still run.
                        try
                        {
                            scanPci.ScanTargetDevicesIO(lhPairs[i].Key, lhPairs[i].Value);
                        }
                        catch (Exception ex)
                        {
                            m.wtwarning(ex.Message);
                        }
                    }
                }
                                
                if (detectHostDevices)
                {
                    scanPci.ScanHostDevices();
                }

                scanPci.ScanSubCards();
            }
            catch (Exception e)
            {                
                throw (e);
            }
            finally
            {
                // After this call, hif should not be used again by the caller.
                HInterfaceFactory.CloseInterface(hif);
            }
        }

        /// <summary>
        /// Clears the system INI file without scanning anything, using a ScanPci built without a
        /// host interface.
        /// </summary>
        public static void FlushSystemINIFile(stlibs.stlibs m)
        {
            ScanPci scanPci = new ScanPci(m);
            scanPci.FlushSystemIniFile();
        }

        /// <summary>
        /// Scans targets through IO access with the same range rules as RunScanPciAll. It leaves
        /// hif open and never scans host devices.
        /// </summary>
        public static void ScanTargetDevicesIO(stlibs.stlibs m, IHostInterface hif, bool flushPrevScan)
        {
            ScanPci scanPci = null;
            try
            {
                scanPci = new ScanPci( hif, m);
                // Passing false keeps the previous results in the system INI, so this scan adds to
                // them.
                if (flushPrevScan)
                {
                    scanPci.FlushSystemIniFile();
                }

                List<KeyValuePair<byte, byte>> lhPairs = GetLowHighBusSegments();
                if (lhPairs.Count == 0)
                {
                    try
                    {
                        scanPci.ScanTargetDevicesIO(0, 20);
                    }
                    catch (Exception ex)
                    {
                        m.wtwarning(ex.Message);
                    }
                }
                else
                {
                    for (int i = 0; i < lhPairs.Count; i++)
                    {
                        try
                        {
                            scanPci.ScanTargetDevicesIO(lhPairs[i].Key, lhPairs[i].Value);
                        }
                        catch (Exception ex)
                        {
                            m.wtwarning(ex.Message);
                        }
                    }
                }

                scanPci.ScanSubCards();
            }
            catch (Exception e)
            {                
                throw (e);
            }
        }

        /// <summary>
        /// Same flow as ScanTargetDevicesIO, but it calls the memory-access scan on each bus range.
        /// </summary>
        public static void ScanTargetDevicesMemory(stlibs.stlibs m, IHostInterface hif, bool flushPrevScan)
        {
            ScanPci scanPci = null;
            try
            {
                scanPci = new ScanPci(hif, m);
                if (flushPrevScan)
                {
                    scanPci.FlushSystemIniFile();
                }

                //now we have support for scan limited areas of busses in config files
                List<KeyValuePair<byte, byte>> lhPairs = GetLowHighBusSegments();
                if (lhPairs.Count == 0)
                {
                    try
                    {
                        scanPci.ScanTargetDevicesMemory(0, 20);
                    }
                    catch (Exception ex)
                    {
                        m.wtwarning(ex.Message);
                    }
                }
                else
                {
                    for (int i = 0; i < lhPairs.Count; i++)
                    {
                        try
                        {
                            scanPci.ScanTargetDevicesMemory(lhPairs[i].Key, lhPairs[i].Value);
                        }
                        catch (Exception ex)
                        {
                            m.wtwarning(ex.Message);
                        }
                    }
                }

                scanPci.ScanSubCards();
            }
            catch (Exception e)
            {                
                throw (e);
            }
        }

        /// <summary>
        /// Scans only host devices and their sub cards, needing no host interface.
        /// </summary>
        public static void ScanHostDevices(stlibs.stlibs m, bool flushPrevScan)
        {
            ScanPci scanPci = null;
            try
            {
                scanPci = new ScanPci(m);
                // Disables target scanning so that only host devices are scanned.
                scanPci.AllowScanTargetDevices = false;
                if (flushPrevScan)
                {
                    scanPci.FlushSystemIniFile();
                }
                scanPci.ScanHostDevices();
                scanPci.ScanSubCards();
            }
            catch (Exception e)
            {                
                throw (e);
            }
        }

        /// <summary>
        /// Fills the system INI from an existing target INI file instead of probing hardware, then
        /// scans sub cards from that result.
        /// </summary>
        public static void ScanPciTargetIni(stlibs.stlibs m, string targetIniFullPath, bool flushPrevScan)
        {
            ScanPci scanPci = null;
            try
            {
                scanPci = new ScanPci(m);
                if (flushPrevScan)
                {
                    scanPci.FlushSystemIniFile();
                }
                scanPci.ConvertTargetIniToSystemIni(targetIniFullPath);
                scanPci.ScanSubCards();
            }
            catch (Exception e)
            {                
                throw (e);
            }
        }

        //number of the scanned device
        public static int GetNumberScannedDevices(stlibs.stlibs m)
        {
            // Returns the count ScanPci reports for the current scan results. No scan runs here.
            ScanPci scanPci = new ScanPci(m);
            return scanPci.GetNumberOfScannedDevices();
        }
    }
    
    /// <summary>
    /// Holds a shared key string, dev_name.
    /// </summary>
    public sealed class Names
    {
        public static readonly string DevName = "dev_name";        
    }

    /// <summary>
    /// File names shared by the scan code. Scan is the INI file read by GetLowHighBusSegments.
    /// </summary>
    public sealed class PathNames
    {
        public static readonly string ModulsDB  = "ModulsDB.xml";
        public static readonly string ScanPci   = "ScanPci.obj";
        public static readonly string SystemINI = "system.ini";
        public static readonly string Scan      = "scan.ini";
    }
}
