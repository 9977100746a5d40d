// Plain stand-in for devcon.exe, the Windows device console (the device manager itself is not
// rebuilt): `/r remove @ID` deletes the device's key SYSTEM\ControlSet001\Enum\ID from the
// registry, the stand-in machine's device tree; `/r rescan` changes nothing.
namespace devcon
{
    using System;
    using Microsoft.Win32;

    public class Program
    {
        private static void Main(string[] args)
        {
            if (args.Length == 3 && args[1] == "remove" && args[2].StartsWith("@"))
            {
                string device = args[2].Substring(1);
                using (RegistryKey enumKey = Registry.LocalMachine.OpenSubKey(@"SYSTEM\ControlSet001\Enum", true))
                {
                    if (enumKey != null && enumKey.OpenSubKey(device) != null)
                    {
                        enumKey.DeleteSubKeyTree(device);
                        Console.WriteLine("{0}: Removed", device);
                        Console.WriteLine("1 device(s) were removed.");
                    }
                    else
                    {
                        Console.WriteLine("No devices were removed.");
                    }
                }
            }
            else if (args.Length == 2 && args[1] == "rescan")
            {
                Console.WriteLine("Scanning for new hardware.");
                Console.WriteLine("Scanning completed.");
            }
        }
    }
}
