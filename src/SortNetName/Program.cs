/*
 * Renames Windows network connections so that each onboard port's name carries the LAN number the
 * BIOS gives it. First a PowerShell script removes Net-class PnP devices whose status is Unknown.
 * The BIOS onboard-device list is read into location entries. A first pass over signed NET drivers
 * matches each adapter's Windows location text to those entries and moves mismatched adapters, and
 * USB adapters, to "tempNet N" names. A second pass turns every "tempNet N" into "Ethernet" or
 * "Ethernet N", or their zh-TW forms when zh-TW is among the OS MUI languages.
 */
namespace SortNetName
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Management;
    using System.Management.Automation;
    using System.Net.Sockets;
    using System.Net.NetworkInformation;
    using System.Text.RegularExpressions;
    using System.Threading.Tasks;

    /// <summary>
    /// One onboard LAN port as parsed from a BIOS description: the LAN number plus the bus, device
    /// and function as two-character hex text, converted to numbers only in CheckLocation.
    /// </summary>
    public struct location
    {
        public int LAN;
        public string PCI;
        public string device;
        public string function;
    }

    public class Program
    {
        /// <summary>
        /// Starts the process and waits up to wait milliseconds, killing it on timeout; a nonzero
        /// exit code is turned into an exception naming the executable.
        /// </summary>
        private static void CreateProcess(ProcessStartInfo startInfo, int wait)
        {
            using (Process process = new Process())
            {
                process.StartInfo = startInfo;
                process.Start();
                if (!process.WaitForExit(wait))
                {
                    Console.WriteLine("Timeout! Process will be killed");
                    process.Kill();
                }
                if (process.ExitCode != 0)
                {
                    throw new Exception(startInfo.FileName + " exit code " + process.ExitCode);
                }
                process.Close();
            }
        }

        /// <summary>
        /// Renames a connection through netsh; any exception, including a nonzero netsh exit, is
        /// caught and printed as FAIL, so callers never learn of a failure and simply carry on.
        /// </summary>
        private static void RenameNet(string name, string newname)
        {
            Console.WriteLine(string.Format("Set network interface \"{0}\" to \"{1}\"", name, newname));
            try
            {
                string netshPath = Environment.GetFolderPath(Environment.SpecialFolder.System) + @"\netsh.exe";

                // netsh gets 30 seconds before CreateProcess kills it.
                int timewait = 30000;
                ProcessStartInfo procStartInfo = new ProcessStartInfo();
                procStartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                procStartInfo.FileName = netshPath;
                procStartInfo.Arguments = string.Format("interface set interface name=\"{0}\" newname=\"{1}\"", name, newname);
                CreateProcess(procStartInfo, timewait);
                Console.WriteLine("Success!\n");
            }
            catch (Exception)
            {
                Console.WriteLine("FAIL!\n");
            }
        }

        /// <summary>
        /// Collects one location for each onboard device whose description matches
        /// "LAN&lt;digits&gt; &lt;six hex digits&gt;"; other devices are skipped, and the list
        /// keeps WMI enumeration order.
        /// </summary>
        private static List<location> GetBIOSNetLocation()
        {
            List<location> locations = new List<location>();
            using (var mc = new ManagementClass("Win32_OnBoardDevice"))
            {
                var instances = mc.GetInstances();
                foreach (var o in instances)
                {
                    if (o["Description"] != null)
                    {
                        location loc = new location();
                        // For example "LAN2 0A0100" gives LAN 2, PCI "0A", device "01", function
                        // "00".
                        Match match = Regex.Match(o["Description"].ToString(), @"LAN([0-9]+) ([0-9A-F]{6})");
                        if (match.Success)
                        {
                            loc.LAN = int.Parse(match.Groups[1].Value);
                            loc.PCI = match.Groups[2].Value.Substring(0, 2);
                            loc.device = match.Groups[2].Value.Substring(2, 2);
                            loc.function = match.Groups[2].Value.Substring(4, 2);
                            locations.Add(loc);
                        }
                    }
                    o.Dispose();
                    mc.Dispose();
                }
            }
            return locations;
        }

        /// <summary>
        /// Returns true as soon as any Win32_OperatingSystem instance lists "zh-TW" in
        /// MUILanguages, otherwise false.
        /// </summary>
        private static bool CheckChineseLanguage()
        {
            using (var mc = new ManagementClass("Win32_OperatingSystem"))
            {
                var instances = mc.GetInstances();
                foreach (var o in instances)
                {
                    foreach (PropertyData PC_Properties in o.Properties)
                    {
                        if (PC_Properties.Name == "MUILanguages")
                        {
                            string[] arrMUILanguages = (string[])PC_Properties.Value;
                            foreach (string tmpLanguage in arrMUILanguages)
                            {
                                if (tmpLanguage == "zh-TW") return true;
                            }
                        }
                    }
                    o.Dispose();
                }
                mc.Dispose();
            }
            return false;
        }

        /// <summary>
        /// Windows reports bus, device and function in decimal, while the BIOS entry holds them as
        /// hex, so each hex pair goes through Convert.ToByte(…, 16); "PCI bus 10, device 0,
        /// function 0" matches PCI "0A", device "00", function "00".
        /// </summary>
        private static bool CheckLocation(string winLocation, location biosLocation)
        {
            // PCI bus 10, device 0, function 0
            // PCI 匯流排 10，裝置 0，函數 0
            Match match = Regex.Match(winLocation, "PCI bus ([0-9]+), device ([0-9]+), function ([0-9]+)");
            if (match.Success)
            {
                if (int.Parse(match.Groups[1].Value) == Convert.ToByte(biosLocation.PCI,16) &&
                    int.Parse(match.Groups[2].Value) == Convert.ToByte(biosLocation.device,16) &&
                    int.Parse(match.Groups[3].Value) == Convert.ToByte(biosLocation.function,16))
                {
                    return true;
                }
            }
            else
            {
                // The zh-TW wording of the location text is tried only when the English pattern
                // fails.
                match = Regex.Match(winLocation, "PCI 匯流排 ([0-9]+)，裝置 ([0-9]+)，函數 ([0-9]+)");
                if (match.Success)
                {
                    if (int.Parse(match.Groups[1].Value) == Convert.ToByte(biosLocation.PCI, 16) &&
                    int.Parse(match.Groups[2].Value) == Convert.ToByte(biosLocation.device, 16) &&
                    int.Parse(match.Groups[3].Value) == Convert.ToByte(biosLocation.function, 16))
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Returns the connection name of the physical adapter whose PNPDeviceID equals deviceID
        /// exactly, or an empty string when none matches.
        /// </summary>
        private static string GetOldNetName(string deviceID)
        {
            using (var mc = new ManagementClass("Win32_NetworkAdapter"))
            {
                var instances = mc.GetInstances();
                foreach (var o in instances)
                {
                    if (o["PNPDeviceID"] != null)
                    {
                        // PhysicalAdapter is compared as its string form, so only adapters
                        // reporting "True" count.
                        if (o["PNPDeviceID"].ToString() == deviceID && o["PhysicalAdapter"].ToString() == "True")
                        {
                            return o["NetConnectionID"].ToString();
                        }
                    }
                    o.Dispose();
                    mc.Dispose();
                }
            }

            return string.Empty;
        }

        private static void Main(string[] args)
        {
            // Removes Net-class PnP devices with status Unknown through pnputil and prints
            // whatever the script outputs.
            using (PowerShell powerShell = PowerShell.Create())
            {
                powerShell.AddScript("foreach($dev in ($Hidden_Devices = Get-PnpDevice -Class 'Net' | Where-Object{$_.Status -eq 'UnKnown'})){&'pnputil' /remove-device $dev.InstanceId }");
                foreach (PSObject result in powerShell.Invoke())
                {
                    Console.WriteLine(result);
                }
            }

            List<location> locations = GetBIOSNetLocation();
            // nicCount starts at the onboard count, so USB adapters are numbered after the onboard
            // ports: with two BIOS LAN entries the first USB adapter becomes "tempNet 3".
            int LANCount = locations.Count;

            NetworkInterface[] networkInterfaces = NetworkInterface.GetAllNetworkInterfaces();

            int USBCount = networkInterfaces.Length - 1 - LANCount;
            int nicCount = LANCount;

            Console.WriteLine("Network interface sorting ...");

            bool needRename = false;
            // Decided once, before any renaming, and used only to choose the final names in the
            // second pass.
            bool isChinese = CheckChineseLanguage();

            using (var mc = new ManagementClass("Win32_PnPSignedDriver"))
            {
                var instances = mc.GetInstances();
                foreach (var o in instances)
                {
                    if (o["DeviceClass"] != null && o["Location"] != null)
                    {
                        if (o["DeviceClass"].ToString() == "NET")
                        {
                            string DeviceID = o["DeviceID"].ToString();
                            // Keeps only the text before the first backslash of the device ID, so
                            // the USB test looks at the enumerator prefix rather than the whole
                            // ID.
                            DeviceID = DeviceID.Remove(DeviceID.IndexOf('\\'));
                            if (DeviceID.Contains("USB"))
                            {
                                string oldname = GetOldNetName(o["DeviceID"].ToString());
                                nicCount++;
                                RenameNet(oldname, "tempNet " + nicCount.ToString());
                            }

                            foreach (var loc in locations)
                            {
                                if (CheckLocation(o["Location"].ToString(), loc))
                                {
                                    string oldname = GetOldNetName(o["DeviceID"].ToString());
                                    // Takes the first run of digits in the current name: "Ethernet
                                    // 2" yields "2", while a bare "Ethernet" has no digits.
                                    Match matchName = Regex.Match(oldname, "([0-9]+)");
                                    if (matchName.Success)
                                    {
                                        // Only a numbered name that disagrees with the BIOS LAN
                                        // number is staged; "Ethernet 3" on LAN2 becomes "tempNet
                                        // 2", while "Ethernet 2" on LAN2 is left alone.
                                        if (matchName.Groups[1].Value != loc.LAN.ToString())
                                        {
                                            RenameNet(oldname, "tempNet " + loc.LAN.ToString());
                                            // Issue#27 Sleep 100 to prevent new name conflict
                                            Task.Delay(100).Wait();
                                        }
                                    }
                                    // A name without digits is left unchanged for LAN1, since its
                                    // final name carries no number either; any other LAN number is
                                    // staged.
                                    if (!matchName.Success && loc.LAN.ToString() != "1")
                                    {
                                        RenameNet(oldname, "tempNet " + loc.LAN.ToString());
                                        Task.Delay(100).Wait();
                                    }
                                }
                            }
                        }
                    }
                    o.Dispose();
                }
                mc.Dispose();
            }

            // Second pass: every connection now named "tempNet N" gets its final name, and finding
            // any of them marks that renaming happened.
            using (var mc = new ManagementClass("Win32_NetworkAdapter"))
            {
                var instances = mc.GetInstances();
                foreach (var o in instances)
                {
                    if (o["NetConnectionID"] != null)
                    {
                        Match match = Regex.Match(o["NetConnectionID"].ToString(), @"tempNet ([0-9]+)");
                        if (match.Success)
                        {
                            needRename = true;
                            if (isChinese)
                            {
                                // N of 1 gets the bare name; otherwise the number after the space
                                // is kept, so "tempNet 1" becomes "Ethernet" and "tempNet 3"
                                // becomes "Ethernet 3" (or the zh-TW equivalents).
                                if (match.Groups[1].Value == "1") RenameNet(o["NetConnectionID"].ToString(), "乙太網路");
                                else RenameNet(o["NetConnectionID"].ToString(), "乙太網路 " + o["NetConnectionID"].ToString().Split(' ')[1]);
                            }
                            else
                            {
                                if (match.Groups[1].Value == "1") RenameNet(o["NetConnectionID"].ToString(), "Ethernet");
                                else RenameNet(o["NetConnectionID"].ToString(), "Ethernet " + o["NetConnectionID"].ToString().Split(' ')[1]);
                            }
                        }
                    }
                    o.Dispose();
                }
                mc.Dispose();
            }

            // Printed when the second pass found no "tempNet" connection at all.
            if (!needRename) Console.WriteLine("No network interface need to rename");

            Console.WriteLine("Done");
        }
    }
}
