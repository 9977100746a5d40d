/*
 * Renumbers network connection names so that their order follows each adapter's PCI location,
 * after first clearing registry entries for network adapters the scan treats as hidden. Main
 * collects driver package keys under the network class registry key. It walks the PCI enumeration
 * tree to split adapters into present ones that need reinstalling and hidden ones to delete, then
 * removes and rescans devices through devcon.exe. It then pairs WMI Win32_NetworkAdapter entries
 * with Win32_PnPSignedDriver locations, sorts them with GetOrder, and renames them through netsh
 * in two passes via temporary names. The static lists carry state between these steps, so the call
 * order in Main matters.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using System.Diagnostics;
using System.Threading;
using Microsoft.Win32;
using System.IO;
using System.Reflection;
using System.Security.Permissions;
using ChangeCOMPortName;

namespace ChangeNetworkName
{
    class Program
    {
        /// <summary>
        /// Holds one adapter's connection name (NetConnectionID), PnP device ID and location text.
        /// Main builds an entry only when all three are non-empty.
        /// </summary>
        private struct NetworkDeviceMap
        {
            public string connectionId;
            public string deviceId;
            public string deviceLocation;
        }

        /// <summary>
        /// Names of network class subkeys under ControlSet001, other than Configuration, that have
        /// more than one subkey. RescanRegistry fills it and FindFriendNameRegistry checks against
        /// it.
        /// </summary>
        static List<string> folderList = new List<string>();
        /// <summary>
        /// PCI instance paths (PCI\vendor\instance) of present adapters whose driver package key is
        /// not in folderList. Main removes these with devcon and then rescans.
        /// </summary>
        static List<string> reinstallDeviceList = new List<string>();
        static List<string> netWorkList = new List<string>();
        /// <summary>
        /// DeviceInstanceID values read from class subkeys just before DeleteClassRegistry deletes
        /// them. Main passes them to RemoveDevice.
        /// </summary>
        static List<string> ComponentIdList = new List<string>();
        /// <summary>
        /// Driver package key names of adapters the PCI scan treats as hidden. DeleteClassRegistry
        /// deletes the class subkeys that carry these names.
        /// </summary>
        static List<string> friendIdList = new List<string>();
        /// <summary>
        /// Driver package names of adapters seen as present, so that a hidden entry with the same
        /// package is not queued later in the scan.
        /// </summary>
        static List<string> existDeviceList = new List<string>();

        /// <summary>
        /// Set by FunctionGetOSName at the start of Main. Only the exact value "Windows 10" changes
        /// behavior elsewhere.
        /// </summary>
        static string OSVersion = "";

        /// <summary>
        /// Runs an external program, echoing its stdout and stderr lines to the console
        /// asynchronously, and kills it if it has not exited within wait milliseconds. Any
        /// exception from starting or waiting is swallowed, so callers get no failure signal.
        /// </summary>
        static void CreateProcess(ProcessStartInfo startInfo, int wait)
        {
            Console.WriteLine("Start Process: " + startInfo.FileName + " " + startInfo.Arguments);
            // Stream redirection only works with UseShellExecute turned off.
            startInfo.UseShellExecute = false;
            startInfo.RedirectStandardError = true;
            startInfo.RedirectStandardOutput = true;
            using (Process proc = new Process())
            {
                try
                {
                    proc.ErrorDataReceived += new DataReceivedEventHandler(proc_ErrorDataReceived);
                    proc.OutputDataReceived += new DataReceivedEventHandler(proc_OutputDataReceived);
                    proc.StartInfo = startInfo;
                    proc.Start();
                    // The asynchronous reads begin after Start and before the wait, so the output
                    // pipes are drained while the process runs.
                    proc.BeginErrorReadLine();
                    proc.BeginOutputReadLine();
                    // WaitForExit(int) returns false on timeout. RenameNet passes 30000, so a
                    // netsh call still running after 30 seconds is killed.
                    if (!proc.WaitForExit(wait))
                    {
                        Console.WriteLine("Timeout! Process will be killed");
                        proc.Kill();
                    }
                    proc.Close();
                }
                catch
                {

                }
            }

            Console.WriteLine("End Process: " + startInfo.FileName + " " + startInfo.Arguments);

        }

        static void proc_OutputDataReceived(object sender, DataReceivedEventArgs e)
        {
            Console.WriteLine(e.Data);
        }

        static void proc_ErrorDataReceived(object sender, DataReceivedEventArgs e)
        {
            Console.WriteLine(e.Data);
        }

        /// <summary>
        /// Deletes the connection keys under the network class in the Network control key whose
        /// Connection\Name value equals name. Keys without a Connection subkey or a Name value
        /// throw inside the try and are skipped. The method returns true whenever it completes.
        /// </summary>
        static bool DeleteNetRegistry(string name)
        {
            //ControlSet00[0-9]
            //[-~]HKEY_LOCAL_MACHINE\System\ControlSet001\Control\Network\{4D36E972-E325-11CE-BFC1-08002BE10318}
            //[-~]HKEY_LOCAL_MACHINE\System\CurrentControlSet\Control\Network\{4D36E972-E325-11CE-BFC1-08002BE10318}

            string[] paths = {
                                "SYSTEM\\ControlSet001\\Control\\Network\\{4D36E972-E325-11CE-BFC1-08002BE10318}",
                                "SYSTEM\\CurrentControlSet\\Control\\Network\\{4D36E972-E325-11CE-BFC1-08002BE10318}",
                                "SYSTEM\\ControlSet002\\Control\\Network\\{4D36E972-E325-11CE-BFC1-08002BE10318}"
                             };


            // The loop starts at 1, so the ControlSet001 path is not processed. On Windows 10 the
            // ControlSet002 path is also skipped, which leaves only CurrentControlSet.
            for (int i = 1; i < paths.Length; i++)
            {
                if (OSVersion.Equals("Windows 10") && i == (paths.Length - 1))
                {
                    break;
                }

                string NetworkKeyLocationControlNetwork = paths[i];
                RegistryKey classGuidLocationNetwork = Registry.LocalMachine.OpenSubKey(NetworkKeyLocationControlNetwork, true);

                foreach (string instanceNetwork in classGuidLocationNetwork.GetSubKeyNames())
                {
                    try
                    {
                        // The comparison is exact and case-sensitive, and a match deletes the
                        // whole instance subtree.
                        if (name == classGuidLocationNetwork.OpenSubKey(instanceNetwork + "\\Connection").GetValue("Name").ToString())
                        {
                            classGuidLocationNetwork.DeleteSubKeyTree(instanceNetwork);
                        }
                    }
                    catch
                    {

                    }

                }
                // Flush writes the deletions out before the key is closed.
                classGuidLocationNetwork.Flush();
                classGuidLocationNetwork.Close();
            }
            return true;
        }

        /// <summary>
        /// Renames a connection with netsh "interface set interface". It returns false without
        /// running anything when the names match, and true otherwise. netsh's own result is visible
        /// only in the echoed output.
        /// </summary>
        static bool RenameNet(string name,string newname)
        {
            if (name == newname)
            {
                return false;
            }
            // netsh is taken by full path from the system folder rather than looked up on PATH.
            string netshLocation = Environment.GetFolderPath(Environment.SpecialFolder.System) + @"\netsh.exe";

            int wait = 30000;
            ProcessStartInfo startInfo = new ProcessStartInfo();
            startInfo.WindowStyle = ProcessWindowStyle.Hidden;
            startInfo.FileName = netshLocation;
            // Both names are wrapped in double quotes, so names with spaces such as "Local Area
            // Connection 2" reach netsh as single arguments.
            startInfo.Arguments = string.Format("interface set interface name=\"{0}\" newname=\"{1}\"", name, newname);
            CreateProcess(startInfo, wait);

            return true;
        }

        /// <summary>
        /// Turns a location string into a sort key built from its first three runs of digits:
        /// first*65536 + second*256 + third. For "bus 3, device 0, function 1" the runs are 3, 0
        /// and 1, giving 196608 + 0 + 1 = 196609. With only two runs the key is 16777216 +
        /// first*65536 + second*256. With fewer than two runs, converting the empty second slot
        /// throws and Int32.MaxValue is returned.
        /// </summary>
        static int GetOrder(string location)
        {
            int res = Int32.MaxValue;
            int index = 0;
            bool IsNumber = false;
            string[] arr = { "", "", "" };
            foreach (char c in location + " ") // a space ends the last number too
            {
                // A digit that follows non-digit text starts a new run in arr[index]. A non-digit
                // that follows digits closes the run and moves on to the next slot.
                if (!IsNumber && char.IsNumber(c))
                {
                    arr[index] += c.ToString();
                    IsNumber = true;
                }
                else if (IsNumber && char.IsNumber(c))
                {
                    arr[index] += c.ToString();
                }
                else if (IsNumber && !char.IsNumber(c))
                {
                    IsNumber = false;
                    index++;
                    // Stops after the third run, so any later digits in the string are ignored.
                    if (!(index < 3))
                    {
                        break;
                    }
                }
            }
            // index reaches 3 only when three runs were closed; the appended space ensures a
            // number at the very end of the string still gets closed.
            if (!(index < 3))
            {
                res = Convert.ToInt32(arr[0]) * 65536 + Convert.ToInt32(arr[1]) * 256 + Convert.ToInt32(arr[2]);
            }
            else
            {
                try
                {
                    // arr[2] is empty here and is left out. Adding 16777216 (256*65536) puts these
                    // keys above any three-run key whose parts are each under 256. Example: "slot
                    // 2, 5" gives 16777216 + 131072 + 1280 = 16909568.
                    res = 16777216 + Convert.ToInt32(arr[0]) * 65536 + Convert.ToInt32(arr[1]) * 256;
                }
                catch
                {

                }
            }
            return res;
        }

        /// <summary>
        /// Fills folderList with the names of network class subkeys under ControlSet001 that have
        /// more than one subkey, skipping Configuration. Subkeys that fail to open or read are
        /// skipped by the catch, and the method returns true whenever it completes.
        /// </summary>
        static bool RescanRegistry()
        {
            string NetworkKeyLocationControlClass = @"SYSTEM\ControlSet001\Control\Class\{4d36e972-e325-11ce-bfc1-08002be10318}";

            RegistryKey classGuidLocationNetwork = Registry.LocalMachine.OpenSubKey(NetworkKeyLocationControlClass, true);

            foreach (string instanceNetwork in classGuidLocationNetwork.GetSubKeyNames())
            {
                try
                {
                    RegistryKey _instanceNetwork = classGuidLocationNetwork.OpenSubKey(instanceNetwork, false);

                    // Name holds the full registry path, so its last backslash segment equals the
                    // subkey name; a path ending in \0003 yields 0003.
                    string _lp = _instanceNetwork.Name;
                    string[] laArr = _lp.Split('\\');
                    _lp = laArr[laArr.Length - 1];
                    if (!_lp.Equals("Configuration"))
                        if (_instanceNetwork.SubKeyCount > 1)
                            folderList.Add(_lp);
                }
                catch
                {

                }
            }

            return true;
        }

        /// <summary>
        /// Walks ControlSet001\Enum\PCI, vendor key then instance key. For each network class
        /// instance it takes the driver package name from the last segment of the Driver value, so
        /// "{guid}\0007" gives "0007". Instances with four or more subkeys count as present: they
        /// are recorded in existDeviceList, withdrawn from friendIdList, and queued for reinstall
        /// if their package is not in folderList. Instances with fewer subkeys are logged as hidden
        /// and added to friendIdList. RescanRegistry must run first.
        /// </summary>
        static void FindFriendNameRegistry()
        {
            // Administrators access is granted on the PCI enumeration key before the key is opened
            // for reading.
            Security.GrantAdministratorsAccess(@"SYSTEM\ControlSet001\Enum\PCI", Security.SE_OBJECT_TYPE.SE_REGISTRY_KEY);
            RegistryKey classGuidLocation = Registry.LocalMachine.OpenSubKey(@"SYSTEM\ControlSet001\Enum\PCI", false);
            foreach (string ven in classGuidLocation.GetSubKeyNames())
            {
                RegistryKey classGuidVendor = classGuidLocation.OpenSubKey(ven, false);
                foreach (string instance in classGuidVendor.GetSubKeyNames())
                {
                    try
                    {
                        RegistryKey classGuidInstance = classGuidVendor.OpenSubKey(instance, false);

                        string _classGUID = classGuidInstance.GetValue("ClassGUID").ToString();
                        // A ClassGUID other than the network class breaks out of this vendor's
                        // instance loop, so the remaining instances under the same vendor key are
                        // not examined. A missing value instead throws into the catch, and only
                        // that one instance is skipped.
                        if (!(_classGUID.Equals("{4d36e972-e325-11ce-bfc1-08002be10318}")))
                        {
                            break;
                        }
                        string _friendlyName = classGuidInstance.GetValue("FriendlyName").ToString();
                        string _driver = classGuidInstance.GetValue("Driver").ToString();

                        // Four or more subkeys marks the instance as present. Each such package is
                        // recorded so that later hidden entries with the same package are ignored.
                        if (classGuidInstance.SubKeyCount >= 4)
                        {
                            string[] arr = _driver.Split('\\');
                            string driverpackage = arr[(arr.Length - 1)];
                            existDeviceList.Add(driverpackage);

                            // Present wins over hidden whatever the scan order: a package queued
                            // as hidden earlier is taken back off friendIdList here.
                            if (friendIdList.Contains(driverpackage))
                            {
                                friendIdList.Remove(driverpackage);
                                Console.WriteLine("\nCancel delete FriendlyNameID=" + _friendlyName +
                                                   "\nDriverPackage = " + driverpackage);
                            }

                            // A present adapter whose package has no multi-subkey class entry in
                            // folderList is queued for devcon removal and a rescan in Main.
                            if (!(folderList.Contains(driverpackage)))
                            {
                                string deviceinstance = "PCI\\" + ven + "\\" + instance;
                                reinstallDeviceList.Add(deviceinstance);
                                Console.WriteLine("\nreinstall Device=" + deviceinstance);
                            }
                        }

                        // Fewer than four subkeys is treated as a hidden device, and the console
                        // log labels it that way.
                        if (classGuidInstance.SubKeyCount < 4)
                        {
                            string[] arr = _driver.Split('\\');
                            string driverpackage = arr[(arr.Length - 1)];
                            // These two checks keep friendIdList free of duplicates and of
                            // packages already seen on a present device.
                            if (!(existDeviceList.Contains(driverpackage)))
                            {
                                if (!friendIdList.Contains(driverpackage))
                                {
                                    friendIdList.Add(driverpackage);
                                    Console.WriteLine("\nHidden Device FriendlyNameID=" + _friendlyName +
                                                        "\nDriverPackage = " + driverpackage);
                                }
                            }
                        }

                    }
                    catch
                    {

                    }
                }
            }
        }

        /// <summary>
        /// Deletes network class subkeys whose names are in friendIdList from ControlSet001,
        /// CurrentControlSet and, except on Windows 10, ControlSet002. Each deleted key's
        /// DeviceInstanceID is recorded in ComponentIdList. A subkey without a DeviceInstanceID
        /// value throws on the read and is skipped, so keys lacking that value are never deleted.
        /// The method returns true whenever it completes.
        /// </summary>
        static bool DeleteClassRegistry()
        {
            //ControlSet00[0-9]
            //[-~]HKEY_LOCAL_MACHINE\System\ControlSet001\Control\Class\{4d36e972-e325-11ce-bfc1-08002be10318}
            //[-~]HKEY_LOCAL_MACHINE\System\CurrentControlSet\Control\Class\{4d36e972-e325-11ce-bfc1-08002be10318}

            string[] paths = {
                                "SYSTEM\\ControlSet001\\Control\\Class\\{4d36e972-e325-11ce-bfc1-08002be10318}",
                                "SYSTEM\\CurrentControlSet\\Control\\Class\\{4d36e972-e325-11ce-bfc1-08002be10318}",
                                "SYSTEM\\ControlSet002\\Control\\Class\\{4d36e972-e325-11ce-bfc1-08002be10318}"
                             };

            // Unlike DeleteNetRegistry, this loop starts at 0, and the Windows 10 check drops only
            // the last path.
            for (int i = 0; i < paths.Length; i++)
            {
                if (OSVersion.Equals("Windows 10") && i == (paths.Length - 1))
                {
                    break;
                }
                string NetworkKeyLocationControlClass = paths[i];
                RegistryKey classGuidLocationNetwork = Registry.LocalMachine.OpenSubKey(NetworkKeyLocationControlClass, true);

                foreach (string instanceNetwork in classGuidLocationNetwork.GetSubKeyNames())
                {
                    try
                    {
                        string _instance = classGuidLocationNetwork.OpenSubKey(instanceNetwork).GetValue("DeviceInstanceID").ToString();
                        bool deletelist = false;

                        // Exact, case-sensitive match of the subkey name against the hidden
                        // package list.
                        for (int i2 = 0; i2 < friendIdList.Count; i2++)
                        {
                            if (instanceNetwork == friendIdList[i2])
                            {
                                deletelist = true;
                                break;
                            }
                        }
                        if (deletelist)
                        {
                            Console.WriteLine("\nDelete :" + paths[i] + "\\" + instanceNetwork + "\nDeviceInstanceID=" + _instance);
                            // The ID is read before DeleteSubKeyTree because the value is gone
                            // afterwards. If a matching key is found under more than one path, its
                            // ID is added once for each path.
                            ComponentIdList.Add(classGuidLocationNetwork.OpenSubKey(instanceNetwork).GetValue("DeviceInstanceID").ToString());
                            classGuidLocationNetwork.DeleteSubKeyTree(instanceNetwork);
                        }
                    }
                    catch
                    {

                    }

                }
                classGuidLocationNetwork.Flush();
                classGuidLocationNetwork.Close();
            }
            return true;
        }

        static void RemoveDevice(List<string> DeleteList)
        {

            string appdir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);


            // devcon.exe is named without a path, so the current directory is switched to the
            // executable's folder first. That switch stays in effect for the rest of the run.
            Directory.SetCurrentDirectory(appdir);

            Console.WriteLine(Directory.GetCurrentDirectory());

            //@PCI\VEN_1FC1&DEV_0016&SUBSYS_809819BA&REV_00\2&35DB7C3&1&18

            Process runCmd = new System.Diagnostics.Process();
            runCmd.StartInfo.FileName = "devcon.exe";
            runCmd.StartInfo.UseShellExecute = false;
            runCmd.StartInfo.WorkingDirectory = Directory.GetCurrentDirectory();
            runCmd.StartInfo.CreateNoWindow = false;


            for (int i = 0; i < DeleteList.Count; i++)
            {
                // The same Process object is restarted with new arguments for each ID. The quotes
                // keep IDs containing & or spaces together as one argument.
                runCmd.StartInfo.Arguments = "/r remove " + "\"@" + DeleteList[i]+ "\"";
                runCmd.Start();
                runCmd.WaitForExit();
            }

        }
        /// <summary>
        /// Asks devcon, run from the program's folder, to rescan for hardware. Main calls it only
        /// after RemoveDevice on reinstallDeviceList, so removed devices can be detected again.
        /// </summary>
        static void RescanDevice()
        {
            string appdir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            Directory.SetCurrentDirectory(appdir);
            Console.WriteLine(Directory.GetCurrentDirectory());

            Process runCmd = new System.Diagnostics.Process();
            runCmd.StartInfo.FileName = "devcon.exe";
            runCmd.StartInfo.UseShellExecute = false;
            runCmd.StartInfo.WorkingDirectory = Directory.GetCurrentDirectory();
            runCmd.StartInfo.CreateNoWindow = false;
            runCmd.StartInfo.Arguments = "/r rescan";
            runCmd.Start();
            runCmd.WaitForExit();
        }

        /// <summary>
        /// Replaces whatever follows the first # in a device's FriendlyName under
        /// CurrentControlSet\Enum\instancePath. Example: "Adapter #2" with newFriendlyName "LAN1"
        /// splits to "Adapter " and becomes "Adapter #LAN1"; a name with no # simply gets "#LAN1"
        /// appended. Any failure, including a missing key or value, is reported on the console and
        /// not rethrown.
        /// </summary>
        public static void ChangeFriendlyName(string instancePath, string newFriendlyName)
        {
            try
            {
                string _lp = string.Format("{0}{1}", @"MACHINE\SYSTEM\CurrentControlSet\Enum\", instancePath);
                Console.WriteLine(_lp);

                // The security call takes the MACHINE\-prefixed object path, while OpenSubKey
                // below takes a path relative to HKEY_LOCAL_MACHINE, so the same key appears in
                // two formats.
                Security.GrantAdministratorsAccess(_lp, Security.SE_OBJECT_TYPE.SE_REGISTRY_KEY);
                Console.WriteLine("Administrators Access {0} success", newFriendlyName);

                _lp = string.Format("{0}{1}", @"SYSTEM\CurrentControlSet\Enum\", instancePath);
                Console.WriteLine(_lp);
                RegistryKey rk = Registry.LocalMachine.OpenSubKey(_lp, true);
                Console.WriteLine("FriendlyName = {0} ", rk.GetValue("FriendlyName").ToString());
                string _plainName = rk.GetValue("FriendlyName").ToString().Split('#')[0];
                string _name = _plainName + "#" + newFriendlyName;
                rk.SetValue("FriendlyName", _name);
                rk.Close();
                Console.WriteLine("Set FriendlyName {0} success",_name);
            }
            catch (Exception ex)
            {
                Console.WriteLine("Set Network Friendly Name {0} fail", newFriendlyName);
                Console.WriteLine("An error occurred while querying for Registry data: " + ex.Message);
            }
        }

        /// <summary>
        /// 获取操作系统的名称
        /// </summary>
        /// <returns>操作系统的名称</returns>
        public static string FunctionGetOSName()
        {
            // Any version not listed below leaves this empty, and callers treat an empty name like
            // any other system that is not Windows 10.
            string Rst = "";
            System.OperatingSystem osInfo = System.Environment.OSVersion;
            switch (osInfo.Platform)
            {
                case System.PlatformID.Win32Windows:
                    {
                        switch (osInfo.Version.Minor)
                        {
                            case 0:
                                Rst = "Windows 95";
                                break;
                            case 10:
                                if (osInfo.Version.Revision.ToString() == "2222A ")
                                    Rst = "Windows 98 第二版 ";
                                else
                                    Rst = "Windows 98 ";
                                break;
                            case 90:
                                Rst = "Windows Me ";
                                break;
                        }
                        break;
                    }
                case System.PlatformID.Win32NT:
                    {
                        switch (osInfo.Version.Major)
                        {
                            case 3:
                                Rst = "Windows NT 3.51 ";
                                break;
                            case 4:
                                Rst = "Windows NT 4.0 ";
                                break;
                            case 5:
                                switch (osInfo.Version.Minor)
                                {
                                    case 0:
                                        Rst = "Windows 2000";
                                        break;
                                    case 1:
                                        Rst = "Windows XP";
                                        break;
                                    case 2:
                                        Rst = "Windows 2003";
                                        break;
                                }
                                break;
                            case 6:
                                switch (osInfo.Version.Minor)
                                {
                                    case 0:
                                        Rst = "Windows Vista";
                                        break;
                                    case 1:
                                        Rst = "Windows 7";
                                        break;
                                    case 2:
                                        // Version 6.2 is labeled "Windows 10", and that exact
                                        // string is what Main, DeleteNetRegistry and
                                        // DeleteClassRegistry test for. Environment.OSVersion also
                                        // reports 6.2 on later Windows releases when the
                                        // application has no compatibility manifest.
                                        Rst = "Windows 10";
                                        break;
                                }
                                break;
                        }
                        break;
                    }
            }
            return Rst; //返回操作系统的名称
        }

        /// <summary>
        /// The registry cleanup and devcon steps run before the arguments are parsed, so even -h
        /// performs them before printing help. The later steps rename matching connections to
        /// net_org, net_org 2, net_org 3 and so on, in location order.
        /// </summary>
        static void Main(string[] args)
        {
            OSVersion = FunctionGetOSName();
            Console.WriteLine("OS Verson  :" + OSVersion);

            // RescanRegistry must fill folderList before FindFriendNameRegistry compares driver
            // packages against it.
            RescanRegistry();

            FindFriendNameRegistry();

            if (reinstallDeviceList.Count > 0)
            {
                RemoveDevice(reinstallDeviceList);
                RescanDevice();
            }

            // ComponentIdList is filled only by this call, so the RemoveDevice call that follows
            // must come after it.
            DeleteClassRegistry();

            RemoveDevice(ComponentIdList);


            // The default base name depends on the OS label, and -n overrides it below.
            string net_org = "";
            if (OSVersion.Equals("Windows 10"))
                net_org = "Ethernet";
            else
                net_org = "Local Area Connection";
            // Temporary base name used to park connections during the two-pass rename; -t
            // overrides it.
            string net_temp = "~LANTEMP";

            if (reinstallDeviceList.Count > 0)
            {
                Console.WriteLine("Wait for Install Device");
                // A fixed 10-second pause lets reinstalled adapters reappear before WMI is
                // queried.
                Thread.Sleep(10000);
            }

            if (args.Length != 0)
            {
                for (int j = 0; j < args.Length; j++)
                {
                    // Each option takes the next argument only if one exists. A trailing -n or -t
                    // with no value is ignored, and unknown arguments are skipped.
                    if ((args[j] == "-n" || args[j] == "-N") && j + 1 < args.Length)
                    {
                        net_org = args[++j];
                        //Remove ["]
                        net_org = net_org.TrimStart('\"');
                        net_org = net_org.TrimEnd('\"');
                    }
                    else if ((args[j] == "-t" || args[j] == "-T") && j + 1 < args.Length)
                    {
                        net_temp = args[++j];
                        //Remove ["]
                        net_temp = net_temp.TrimStart('\"');
                        net_temp = net_temp.TrimEnd('\"');
                    }
                    else if (args[j] == "-h" || args[j] == "-H" || args[j] == "-?")
                    {
                        Console.WriteLine("");
                        Console.WriteLine("Sort network connection name by PCI bus");
                        Console.WriteLine("Ex: SortNetName -n \"Local Area Connection\"");
                        Console.WriteLine("");
                        return;
                    }
                }
            }

            // Parallel lists: the nth DeviceID pairs with the nth Location and is matched later by
            // index.
            LinkedList<string> _lpPnPDeviceIDList = new LinkedList<string>();
            LinkedList<string> _lpDeviceLocationList = new LinkedList<string>();
            //first, find Win32_PnPSignedDriver

            using (ManagementClass pnpSignedDriverClass = new ManagementClass("Win32_PnPSignedDriver"))
            {
                ManagementObjectCollection pnpSignedDriverClassCollection = pnpSignedDriverClass.GetInstances();
                foreach (ManagementObject pnpSignedDriverClassObject in pnpSignedDriverClassCollection)
                {
                    string _lpDeviceId = "";
                    string _lpLocation = "";

                    string _lpPropertyName = "DeviceID";
                    if (pnpSignedDriverClassObject[_lpPropertyName] != null)
                    {
                        _lpDeviceId = pnpSignedDriverClassObject[_lpPropertyName].ToString();
                    }
                    _lpPropertyName = "Location";
                    if (pnpSignedDriverClassObject[_lpPropertyName] != null)
                    {
                        _lpLocation = pnpSignedDriverClassObject[_lpPropertyName].ToString();
                    }
                    // Drivers lacking either property are left out, so their adapters find no
                    // location below and are dropped.
                    if (_lpLocation != "" && _lpDeviceId != "")
                    {
                        _lpPnPDeviceIDList.AddLast(_lpDeviceId);
                        _lpDeviceLocationList.AddLast(_lpLocation);
                    }
                    pnpSignedDriverClassObject.Dispose();
                }
                pnpSignedDriverClassCollection.Dispose();
                pnpSignedDriverClass.Dispose();
            }

            LinkedList<NetworkDeviceMap> _lpList = new LinkedList<NetworkDeviceMap>();
            //second, find Win32_NetworkAdapter

            using (ManagementClass networkAdapterClass = new ManagementClass("Win32_NetworkAdapter"))
            {
                ManagementObjectCollection networkAdapterClassCollection = networkAdapterClass.GetInstances();
                foreach (ManagementObject networkAdapterClassObject in networkAdapterClassCollection)
                {
                    string _lpDeviceLocation = "";
                    string _lpDeviceId = "";
                    string _lpConnectionId = "";

                    string _lpPropertyName = "NetConnectionID";
                    if (networkAdapterClassObject[_lpPropertyName] != null)
                    {
                        _lpConnectionId = networkAdapterClassObject[_lpPropertyName].ToString();
                        // This is a substring match: with net_org "Ethernet", both "Ethernet" and
                        // "Ethernet 3" pass. Any other connection name is cleared, which keeps
                        // that adapter out of sorting and renaming.
                        if (_lpConnectionId.IndexOf(net_org) < 0)
                        {
                            _lpConnectionId = "";
                        }
                    }
                    _lpPropertyName = "PNPDeviceID";
                    if (networkAdapterClassObject[_lpPropertyName] != null)
                    {
                        _lpDeviceId = networkAdapterClassObject[_lpPropertyName].ToString();
                        // Scans the whole driver list, so if a device ID appears more than once
                        // the last matching location wins. ElementAt walks the linked list, so
                        // each lookup takes linear time.
                        foreach (var val in _lpPnPDeviceIDList.Select((val, idx) => new { Index = idx, Value = val }))
                        {
                            if (_lpDeviceId == val.Value)
                            {
                                _lpDeviceLocation = _lpDeviceLocationList.ElementAt(val.Index);
                            }
                        }


                    }
                    // Only adapters with a matching name, a device ID and a known location take
                    // part in the rename.
                    if (_lpConnectionId != "" && _lpDeviceId != "" && _lpDeviceLocation != "")
                    {
                        NetworkDeviceMap temp;
                        temp.connectionId = _lpConnectionId;
                        temp.deviceId = _lpDeviceId;
                        temp.deviceLocation = _lpDeviceLocation;
                        _lpList.AddLast(temp);
                    }
                    networkAdapterClassObject.Dispose();
                }
                networkAdapterClassCollection.Dispose();
                networkAdapterClass.Dispose();
            }
            Console.WriteLine("Current Network List:");
            foreach (var val in _lpList.Select((val, idx) => new { Index = idx, Value = val }))
            {
                Console.WriteLine(val.Value.connectionId + "=" + val.Value.deviceLocation);
            }

            Console.WriteLine("Rename Network interfaceing ...");
            int i = 0;
            // Sorts by GetOrder. Whenever an element's key exceeds its successor's, the successor
            // moves to the front and the scan restarts from 0. Example: keys [5,3,4] become
            // [3,5,4], then [4,3,5], then [3,4,5], where a full pass finds no inversion and the
            // loop ends. Equal keys are never swapped, and an empty or single-entry list skips the
            // loop.
            while (i < (_lpList.Count - 1))
            {
                if (GetOrder(_lpList.ElementAt(i).deviceLocation) > GetOrder(_lpList.ElementAt(i + 1).deviceLocation))
                {
                    NetworkDeviceMap temp = _lpList.ElementAt(i + 1);
                    _lpList.Remove(_lpList.ElementAt(i + 1));
                    _lpList.AddFirst(temp);
                    i = 0;
                }
                else
                {
                    i++;
                }
            }

            Console.WriteLine("Ideal Network List:");
            foreach (var val in _lpList.Select((val, idx) => new { Index = idx, Value = val }))
            {
                Console.WriteLine(val.Value.connectionId + "=" + val.Value.deviceLocation);
            }

            string _lpOrg = "";
            string _lpNew = "";


            // First pass: each misnamed entry is moved to a temporary name (net_temp for the
            // first, "net_temp N" for the Nth). This frees every target name before any final name
            // is assigned, so no rename targets a name another listed adapter still holds.
            foreach (var val in _lpList.Select((val, idx) => new { Index = idx, Value = val }))
            {
                if (val.Index != 0)
                {
                    // Position N (index + 1) should end up named "net_org N", while the first
                    // entry gets plain net_org, e.g. Ethernet, Ethernet 2, Ethernet 3.
                    if (val.Value.connectionId != string.Format("{0} {1}", net_org, val.Index + 1))
                    {
                        _lpOrg = val.Value.connectionId;
                        _lpNew = string.Format("{0} {1}", net_temp, val.Index + 1);
                        Console.WriteLine(string.Format("Rename \"{0}\" to \"{1}\"", _lpOrg, _lpNew));
                        RenameNet(_lpOrg, _lpNew);
                    }
                }
                else
                {
                    if (val.Value.connectionId != net_org)
                    {
                        _lpOrg = val.Value.connectionId;
                        _lpNew = net_temp;
                        Console.WriteLine(string.Format("Rename \"{0}\" to \"{1}\"", _lpOrg, _lpNew));
                        RenameNet(_lpOrg, _lpNew);
                    }
                }
            }


            // Second pass: the same test, applied to the names recorded before the first pass,
            // selects exactly the entries that were parked and renames each temporary name to its
            // final one. Example: sorted ["Ethernet 2", "Ethernet"] first go to "~LANTEMP" and
            // "~LANTEMP 2", then to "Ethernet" and "Ethernet 2".
            foreach (var val in _lpList.Select((val, idx) => new { Index = idx, Value = val }))
            {
                if (val.Index != 0)
                {
                    if (val.Value.connectionId != string.Format("{0} {1}", net_org, val.Index + 1))
                    {
                        _lpOrg = string.Format("{0} {1}", net_temp, val.Index + 1);
                        _lpNew = string.Format("{0} {1}", net_org, val.Index + 1);
                        Console.WriteLine(string.Format("Rename \"{0}\" to \"{1}\"", _lpOrg, _lpNew));
                        RenameNet(_lpOrg, _lpNew);
                    }
                }
                else
                {
                    if (val.Value.connectionId != net_org)
                    {
                        _lpOrg = net_temp;
                        _lpNew = net_org;
                        Console.WriteLine(string.Format("Rename \"{0}\" to \"{1}\"", _lpOrg, _lpNew));
                        RenameNet(_lpOrg, _lpNew);
                    }
                }
            }
            // Make sure the temp name to ideal name
            Console.WriteLine("Make sure the temp name to ideal name");
            // Re-queries WMI, and any connection whose name still contains net_temp after the two
            // passes is renamed to the net_org form.
            using (ManagementClass networkAdapterClass = new ManagementClass("Win32_NetworkAdapter"))
            {
                ManagementObjectCollection networkAdapterClassCollection = networkAdapterClass.GetInstances();
                foreach (ManagementObject networkAdapterClassObject in networkAdapterClassCollection)
                {
                    string _lpConnectionId = "";
                    string _lpPropertyName = "NetConnectionID";
                    if (networkAdapterClassObject[_lpPropertyName] != null)
                    {
                        _lpConnectionId = networkAdapterClassObject[_lpPropertyName].ToString();
                        if (_lpConnectionId.IndexOf(net_temp) >= 0)
                        {
                            _lpOrg = _lpConnectionId;
                            // The first occurrence of net_temp is cut out and net_org is put at
                            // the front: "~LANTEMP 3" becomes " 3" and then "Ethernet 3".
                            _lpNew = _lpConnectionId.Remove(_lpConnectionId.IndexOf(net_temp), net_temp.Count());
                            _lpNew = _lpNew.Insert(0, net_org);
                            // Connection keys already holding the target name are deleted from the
                            // Network registry key before netsh is asked to rename.
                            DeleteNetRegistry(_lpNew);
                            Console.WriteLine(string.Format("Rename \"{0}\" to \"{1}\"", _lpOrg, _lpNew));
                            RenameNet(_lpOrg, _lpNew);
                        }
                    }
                    networkAdapterClassObject.Dispose();
                }
                networkAdapterClassCollection.Dispose();
                networkAdapterClass.Dispose();
            }
        }
    }
}
