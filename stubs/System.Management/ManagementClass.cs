// Stand-in for System.Management (WMI) on a machine without Windows: the instances of a
// WMI class are the elements of that name in the XML file that WMI_REPOSITORY names.
// An attribute is a string property; repeated child elements of one name are one string[] property.
namespace System.Management
{
    using System.Collections.Generic;
    using System.Linq;
    using System.Xml.Linq;

    public class ManagementClass : IDisposable
    {
        private readonly string className;

        public ManagementClass(string className)
        {
            this.className = className;
        }

        public ManagementObjectCollection GetInstances()
        {
            var instances = new ManagementObjectCollection();
            foreach (var element in XDocument.Load(Environment.GetEnvironmentVariable("WMI_REPOSITORY")).Descendants(className))
            {
                var properties = element.Attributes().Select(a => new PropertyData(a.Name.LocalName, a.Value))
                    .Concat(element.Elements().GroupBy(e => e.Name.LocalName)
                        .Select(g => new PropertyData(g.Key, g.Select(e => e.Value).ToArray())));
                instances.Add(new ManagementObject(properties.ToList()));
            }
            return instances;
        }

        public void Dispose()
        {
        }
    }

    public class ManagementObjectCollection : List<ManagementObject>, IDisposable
    {
        public void Dispose()
        {
        }
    }

    public class ManagementObject : IDisposable
    {
        public ManagementObject(List<PropertyData> properties)
        {
            Properties = properties;
        }

        public List<PropertyData> Properties { get; private set; }

        public object this[string propertyName]
        {
            get { return Properties.Where(p => p.Name == propertyName).Select(p => p.Value).FirstOrDefault(); }
        }

        public void Dispose()
        {
        }
    }

    public class PropertyData
    {
        public PropertyData(string name, object value)
        {
            Name = name;
            Value = value;
        }

        public string Name { get; private set; }

        public object Value { get; private set; }
    }
}
