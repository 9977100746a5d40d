namespace Tests
{
    using Xunit;

    public class ChangeNetworkNameTests
    {
        /// <summary>
        /// This GUID names the Class and Network subkeys, and it is also the ClassGUID value of
        /// every device made here.
        /// </summary>
        private const string Net = "{4d36e972-e325-11ce-bfc1-08002be10318}";
        private const string Pci = @"SYSTEM\ControlSet001\Enum\PCI\";

        private static readonly string[] ControlSets = { "ControlSet001", "CurrentControlSet", "ControlSet002" };

        private static string ClassKey(string set)
        {
            return @"SYSTEM\" + set + @"\Control\Class\" + Net + @"\";
        }

        private static string NetworkKey(string set)
        {
            return @"SYSTEM\" + set + @"\Control\Network\" + Net + @"\";
        }

        /// <summary>A machine with the keys that ChangeNetworkName opens.</summary>
        private static Machine NetworkMachine(string wmi)
        {
            var machine = new Machine(wmi);
            foreach (string set in ControlSets)
            {
                machine.Key(ClassKey(set));
                machine.Key(NetworkKey(set));
            }
            machine.Key(Pci);
            return machine;
        }

        /// <summary>A device with its driver key and a number of subkeys: 4 or more when it is present.</summary>
        private static void Device(Machine machine, string instance, string driver, int subkeys)
        {
            // Driver is the class GUID, a backslash and the driver name, which is the path of the
            // driver key below Control\Class. For example, Device(m, "VEN_B\1", "0001", 1) points
            // at ClassKey(set) + "0001".
            machine.Key(Pci + instance, "ClassGUID=" + Net, "FriendlyName=NIC " + instance, "Driver=" + Net + @"\" + driver);
            for (int i = 0; i < subkeys; i++)
            {
                machine.Key(Pci + instance + @"\Key" + i);
            }
        }

        private static void DriverKey(Machine machine, string set, string driver, string instance, int subkeys)
        {
            string key = ClassKey(set) + driver;
            // DeviceInstanceID points back at the device's path below Enum, so instance VEN_A\1
            // gives PCI\VEN_A\1, the key Pci + "VEN_A\1".
            machine.Key(key, @"DeviceInstanceID=PCI\" + instance);
            for (int i = 0; i < subkeys; i++)
            {
                machine.Key(key + @"\Key" + i);
            }
        }

        [Fact]
        public void CleanUpDeletesDriverKeysOfHiddenDevicesOnlyAndRemovesBrokenDevices()
        {
            var machine = NetworkMachine("");
            DriverKey(machine, "ControlSet001", "0000", @"VEN_A\1", 2);
            Device(machine, @"VEN_A\1", "0000", 4);
            Device(machine, @"VEN_A\2", "0000", 1); // hidden, but its driver key is a present device's too
            foreach (string set in ControlSets)
            {
                DriverKey(machine, set, "0001", @"VEN_B\1", 2);
            }
            Device(machine, @"VEN_B\1", "0001", 1); // hidden, the only device of driver key 0001
            Device(machine, @"VEN_C\1", "0002", 4); // present, its driver key missing
            DriverKey(machine, "ControlSet001", "0003", @"VEN_D\1", 1);
            Device(machine, @"VEN_D\1", "0003", 4); // present, its driver key with one subkey

            machine.Run("ChangeNetworkName");

            // Key 0000 is expected to stay because present VEN_A\1 uses it, even though hidden
            // VEN_A\2 names it too. VEN_A\2 itself is not checked.
            Assert.True(machine.HasKey(ClassKey("ControlSet001") + "0000"));
            Assert.True(machine.HasKey(Pci + @"VEN_A\1"));
            foreach (string set in ControlSets)
            {
                // A driver key whose only device is hidden is expected gone from all three control
                // sets, not only from ControlSet001.
                Assert.False(machine.HasKey(ClassKey(set) + "0001"));
            }
            Assert.False(machine.HasKey(Pci + @"VEN_B\1"));
            // VEN_C\1 and VEN_D\1 are removed although present: the first has no driver key, and
            // the second's key has a single subkey where VEN_A\1's has two.
            Assert.False(machine.HasKey(Pci + @"VEN_C\1"));
            Assert.False(machine.HasKey(Pci + @"VEN_D\1"));
        }

        [Fact]
        public void ConnectionsOfTheBaseNameAreNamedInPciOrderThroughTheTemporaryName()
        {
            // PCI order is bus, then device, then function: VEN_A\3 (1,0,0), VEN_A\4 (1,0,1),
            // VEN_A\1 (2,0,0), VEN_A\2 (3,0,0). Wi-Fi is on bus 0 but does not carry the base name
            // LAN, and the USB adapter has no PCI location.
            var machine = NetworkMachine(
                Machine.Nic("LAN", @"PCI\VEN_A\1", "PCI bus 2, device 0, function 0") +
                Machine.Nic("LAN 2", @"PCI\VEN_A\2", "PCI bus 3, device 0, function 0") +
                Machine.Nic("LAN 4", @"PCI\VEN_A\4", "PCI bus 1, device 0, function 1") +
                Machine.Nic("LAN 3", @"PCI\VEN_A\3", "PCI bus 1, device 0, function 0") +
                Machine.Nic("LAN 5", @"USB\VID_A\1", "Port_#0001.Hub_#0001") +
                Machine.Nic("Wi-Fi", @"PCI\VEN_W\1", "PCI bus 0, device 0, function 0"));

            // -n gives the base name, and -t gives the temporary name that connections pass
            // through on the way to their final names.
            string output = machine.Run("ChangeNetworkName", "-n", "LAN", "-t", "TMP");

            Assert.Contains("newname=\"TMP 2\"", output);
            // Read in document order, the expected names put LAN, LAN 2, LAN 3 and LAN 4 on
            // VEN_A\3, VEN_A\4, VEN_A\1 and VEN_A\2, while the USB adapter and Wi-Fi keep their
            // names.
            Assert.Equal(new[] { "LAN 3", "LAN 4", "LAN 2", "LAN", "LAN 5", "Wi-Fi" }, machine.Names());
        }

        [Fact]
        public void LeftoverTemporaryNameTakesTheBaseNameAfterItsStaleConnectionEntriesGo()
        {
            // The adapter left under the temporary name ~LANTEMP 3 is on bus 2, after Local Area
            // Connection on bus 1.
            var machine = NetworkMachine(
                Machine.Nic("Local Area Connection", @"PCI\VEN_A\1", "PCI bus 1, device 0, function 0") +
                Machine.Nic("~LANTEMP 3", @"PCI\VEN_A\2", "PCI bus 2, device 0, function 0"));
            // Entry {1} holds the live connection's name and {3} the name the leftover is to take.
            // ControlSet001 gets neither entry.
            foreach (string set in new[] { "CurrentControlSet", "ControlSet002" })
            {
                machine.Key(NetworkKey(set) + @"{1}\Connection", "Name=Local Area Connection");
                machine.Key(NetworkKey(set) + @"{3}\Connection", "Name=Local Area Connection 3");
            }

            machine.Run("ChangeNetworkName");

            // ~LANTEMP 3 is expected to end as Local Area Connection 3, keeping the number 3 from
            // its temporary name.
            Assert.Equal(new[] { "Local Area Connection", "Local Area Connection 3" }, machine.Names());
            foreach (string set in new[] { "CurrentControlSet", "ControlSet002" })
            {
                // Only the stale entry holding the leftover's new name is expected to go, while
                // {1}, whose name a live connection holds, stays.
                Assert.True(machine.HasKey(NetworkKey(set) + @"{1}"));
                Assert.False(machine.HasKey(NetworkKey(set) + @"{3}"));
            }
        }

        [Fact]
        public void HelpAloneRenamesNothing()
        {
            // These two names are out of PCI order, since the second connection is on the lower
            // bus, so a sorting run would change them.
            var machine = NetworkMachine(
                Machine.Nic("Local Area Connection", @"PCI\VEN_A\1", "PCI bus 2, device 0, function 0") +
                Machine.Nic("Local Area Connection 2", @"PCI\VEN_A\2", "PCI bus 1, device 0, function 0"));

            string output = machine.Run("ChangeNetworkName", "-h");

            Assert.Contains("Sort network connection name by PCI bus", output);
            Assert.Equal(new[] { "Local Area Connection", "Local Area Connection 2" }, machine.Names());
        }
    }
}
