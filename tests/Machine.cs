namespace Tests
{
    using System;
    using System.Diagnostics;
    using System.IO;
    using System.Linq;
    using System.Xml.Linq;

    /// <summary>A stand-in machine of a test's own: its WMI file and its registry, and the built programs run on it with mono.</summary>
    public class Machine
    {
        /// <summary>
        /// The random name under the temp path keeps each machine's state apart from every other
        /// test's.
        /// </summary>
        private readonly string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());

        public Machine(string wmi)
        {
            Directory.CreateDirectory(folder);
            // The fragment gets a <wmi> root, so an empty string still makes an empty but loadable
            // document.
            File.WriteAllText(WmiFile, "<wmi>" + wmi + "</wmi>");
        }

        private string WmiFile
        {
            get { return Path.Combine(folder, "wmi.xml"); }
        }

        /// <summary>A network adapter with its signed driver.</summary>
        public static string Nic(string name, string deviceId, string location)
        {
            // Both elements carry the same device id, which is the only link between a signed
            // driver's Location and the adapter's connection name.
            return string.Format("<Win32_PnPSignedDriver DeviceClass='NET' DeviceID='{1}' Location='{2}' />" +
                "<Win32_NetworkAdapter NetConnectionID='{0}' PNPDeviceID='{1}' PhysicalAdapter='True' />", name, deviceId, location);
        }

        /// <summary>Makes the HKEY_LOCAL_MACHINE key with string values given as "name=value".</summary>
        public void Key(string path, params string[] values)
        {
            string key = KeyFolder(path);
            Directory.CreateDirectory(key);
            // Each value is split at its first '=', so the value text may itself hold '='. Calling
            // Key again on a path rewrites values.xml but keeps its subkey folders.
            new XElement("values", values.Select(v => new XElement("value", new XAttribute("name", v.Remove(v.IndexOf('='))),
                new XAttribute("type", "string"), v.Substring(v.IndexOf('=') + 1)))).Save(Path.Combine(key, "values.xml"));
        }

        public bool HasKey(string path)
        {
            return Directory.Exists(KeyFolder(path));
        }

        public string[] Names()
        {
            return XDocument.Load(WmiFile).Descendants("Win32_NetworkAdapter").Select(a => (string)a.Attribute("NetConnectionID")).ToArray();
        }

        public string Run(string program, params string[] args)
        {
            var output = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory); // tests/bin/<Configuration>/net48
            // Four parents up from net48 is the repository root, so the program is taken from
            // src/<program>, built in the same configuration as the tests.
            string exe = Path.Combine(output.Parent.Parent.Parent.Parent.FullName, "src", program, "bin", output.Parent.Name, "net48", program + ".exe");
            // Every argument, the exe path included, is wrapped in double quotes so that names
            // with spaces reach the program whole.
            var start = new ProcessStartInfo("mono", string.Join(" ", new[] { exe }.Concat(args).Select(a => "\"" + a + "\"")));
            start.UseShellExecute = false;
            start.RedirectStandardOutput = true;
            start.EnvironmentVariables["WMI_REPOSITORY"] = WmiFile;
            start.EnvironmentVariables["MONO_REGISTRY_PATH"] = folder;
            using (Process process = Process.Start(start))
            {
                // Standard output is read to its end before waiting, so a child that fills the
                // pipe cannot stall against a parent that is not reading.
                string text = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return text;
            }
        }

        private string KeyFolder(string path)
        {
            // The path is lower-cased and uses the platform's separator, so Key and HasKey find
            // the same folder whatever the case of the path given.
            return Path.Combine(folder, "LocalMachine", path.ToLowerInvariant().Replace('\\', Path.DirectorySeparatorChar));
        }
    }
}
