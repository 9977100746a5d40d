// Stand-in for Windows' netsh.exe, only for `interface set interface name="X" newname="Y"`:
// renames the Win32_NetworkAdapter whose NetConnectionID is X, in the XML file that
// WMI_REPOSITORY names (the stand-in machine's WMI), to Y.
namespace netsh
{
    using System;
    using System.Linq;
    using System.Xml.Linq;

    public class Program
    {
        private static int Main(string[] args)
        {
            string name = args.Where(a => a.StartsWith("name=")).Select(a => a.Substring(5)).FirstOrDefault();
            string newname = args.Where(a => a.StartsWith("newname=")).Select(a => a.Substring(8)).FirstOrDefault();
            string repository = Environment.GetEnvironmentVariable("WMI_REPOSITORY");
            XDocument wmi = XDocument.Load(repository);
            var adapters = wmi.Descendants("Win32_NetworkAdapter").ToList();
            XElement adapter = adapters.FirstOrDefault(a => (string)a.Attribute("NetConnectionID") == name);
            if (adapter == null)
            {
                Console.WriteLine("No interface is named \"{0}\".", name);
                return 1;
            }
            if (adapters.Any(a => a != adapter && (string)a.Attribute("NetConnectionID") == newname))
            {
                Console.WriteLine("The name \"{0}\" is already in use.", newname);
                return 1;
            }
            adapter.SetAttributeValue("NetConnectionID", newname);
            wmi.Save(repository);
            return 0;
        }
    }
}
