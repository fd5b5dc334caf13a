/*
 * Checks IniControl's profile-file rules, and SytemINIoperations' queries on the system.ini that
 * an I/O scan of Target() writes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Intel.GALDETRO.Common.Templates;
using Intel.GALDETRO.DataBase.Mdb;
using Intel.GALDETRO.Formats.Ini;
using Xunit;

namespace Intel.GALDETRO.Actions.Scan.Tests
{
    /// <summary>
    /// The profile-file rules of IniControl and the system.ini queries of SytemINIoperations
    /// </summary>
    public class IniTests : ScanTestBase
    {
        [Fact]
        public void MissingReadsEmptyWritesCreateOrReplaceInPlaceAndNamesMatchRegardlessOfCase()
        {
            // A missing file reads as an empty string, not an error.
            Assert.Equal(string.Empty, IniControl.IniReadValue("missing.ini", "General", "Devices"));

            IniControl.IniWriteValue("a.ini", "General", "Devices", "1");
            IniControl.IniWriteValue("a.ini", "Device1", "Name", "x");
            IniControl.IniWriteValue("a.ini", "general", "Date", "today");
            // Section and key names match regardless of case: Date joins the existing [General],
            // and devices replaces Devices=1 in place under its first spelling, as the file lines
            // below show.
            IniControl.IniWriteValue("a.ini", "GENERAL", "devices", "2");

            Assert.Equal(new[] { "[General]", "Devices=2", "Date=today", "[Device1]", "Name=x" }, File.ReadAllLines("a.ini"));
            // One value per key; a key absent from the section gives an empty string.
            Assert.Equal(new[] { "2", "today", string.Empty }, IniControl.IniReadValues("a.ini", "General", "DEVICES", "date", "Name"));
            Assert.Equal(string.Empty, IniControl.IniReadValue("a.ini", "Device2", "Name"));
            Assert.Equal("x", new ini("a.ini").IniReadValue("device1", "NAME"));
        }

        [Fact]
        public void SystemIniQueriesReadWhatAScanWrote()
        {
            ScanPciMain.ScanTargetDevicesIO(m, Target(), true);

            List<DeviceSectionTemplate> devices = SytemINIoperations.GetDevices();
            Assert.Equal(6, devices.Count);
            // devices[4] is function 1:0.1 on the target side.
            Assert.Equal("target,1,0,1", string.Join(",", devices[4].MemSpace, devices[4].Bus, devices[4].Device, devices[4].Function));
            Assert.Equal(0xfb000000UL, SytemINIoperations.GetBarAsUlong("0x1521", "0"));
            // IDs are accepted with or without 0x; the BAR of 953 keeps its low flag bits,
            // 0xfc000004, and an unknown ID throws.
            Assert.Equal(0xfc000004UL, SytemINIoperations.GetBarAsUlong("953", "0"));
            Assert.ThrowsAny<Exception>(() => SytemINIoperations.GetBarAsUlong("ABCD", "0"));
            Assert.True(SytemINIoperations.IsDeviceExist("0x2f02"));
            // The sub card's six-digit ID is found too.
            Assert.True(SytemINIoperations.IsDeviceExist("0A5001"));
            Assert.False(SytemINIoperations.IsDeviceExist("ABCD"));
            Assert.True(SytemINIoperations.IsSystemIniFileExist());
        }
    }
}
