/*
 * Runs the built SortNetName program on WMI files that list onboard LAN ports, signed-driver
 * locations and adapters, then checks the output and the names netsh leaves. Each
 * Win32_OnBoardDevice description pairs a LAN number with a location in hex. The port whose driver
 * sits at that location is expected to get the base name with that number. The base name and
 * location format follow the MUI languages in Win32_OperatingSystem.
 */
namespace Tests
{
    using Xunit;

    public class SortNetNameTests
    {
        /// <summary>
        /// Only en-US is listed, so the English base name Ethernet and the English "PCI bus"
        /// location text apply.
        /// </summary>
        private const string English = "<Win32_OperatingSystem><MUILanguages>en-US</MUILanguages></Win32_OperatingSystem>";

        [Fact]
        public void OnboardPortsTakeTheirBiosLanNumberAndUsbAdaptersFollow()
        {
            // LAN1 is bus 0x1A, LAN2 bus 0, device 0x1C, function 1; each is named for the other. LAN3 gives no whole location.
            var machine = new Machine(English +
                "<Win32_OnBoardDevice Description='LAN1 1A0000' /><Win32_OnBoardDevice Description='LAN2 001C01' /><Win32_OnBoardDevice Description='LAN3 02' />" +
                Machine.Nic("Ethernet 2", @"PCI\VEN_1\1", "PCI bus 26, device 0, function 0") +
                Machine.Nic("Ethernet", @"PCI\VEN_1\2", "PCI bus 0, device 28, function 1") +
                Machine.Nic("Ethernet 7", @"USB\VID_1\1", "Port_#0001.Hub_#0001"));

            machine.Run("SortNetName");

            // The USB adapter, named Ethernet 7 before the run, is expected to follow the onboard
            // ports as Ethernet 3.
            Assert.Equal(new[] { "Ethernet", "Ethernet 2", "Ethernet 3" }, machine.Names());
        }

        [Fact]
        public void ZhTwWindowsNamesPortsInChinese()
        {
            // With zh-TW listed after en-US, the Chinese base name and the Chinese location text,
            // full-width commas included, are expected to be used.
            var machine = new Machine("<Win32_OperatingSystem><MUILanguages>en-US</MUILanguages><MUILanguages>zh-TW</MUILanguages></Win32_OperatingSystem>" +
                "<Win32_OnBoardDevice Description='LAN1 030000' /><Win32_OnBoardDevice Description='LAN2 020000' />" +
                Machine.Nic("乙太網路 2", @"PCI\VEN_1\1", "PCI 匯流排 3，裝置 0，函數 0") +
                Machine.Nic("乙太網路", @"PCI\VEN_1\2", "PCI 匯流排 2，裝置 0，函數 0"));

            machine.Run("SortNetName");

            // LAN1 at bus 3 turns the former 乙太網路 2 into 乙太網路, and LAN2 at bus 2 takes 乙太網路 2.
            Assert.Equal(new[] { "乙太網路", "乙太網路 2" }, machine.Names());
        }

        [Fact]
        public void PortsAlreadyInBiosOrderAreLeftAlone()
        {
            var machine = new Machine(English +
                "<Win32_OnBoardDevice Description='LAN1 030000' /><Win32_OnBoardDevice Description='LAN2 020000' />" +
                Machine.Nic("Ethernet", @"PCI\VEN_1\1", "PCI bus 3, device 0, function 0") +
                Machine.Nic("Ethernet 2", @"PCI\VEN_1\2", "PCI bus 2, device 0, function 0"));

            // Both ports already hold the names their LAN numbers give, so only the no-rename
            // message is expected.
            string output = machine.Run("SortNetName");

            Assert.Contains("No network interface need to rename", output);
            Assert.Equal(new[] { "Ethernet", "Ethernet 2" }, machine.Names());
        }

        [Fact]
        public void ARenameThatNetshRefusesIsReportedAsFailed()
        {
            // LAN2 has no number, so it goes through tempNet 2; an add-in card holds "Ethernet 2".
            var machine = new Machine(English +
                "<Win32_OnBoardDevice Description='LAN2 020000' />" +
                Machine.Nic("Local Area Connection", @"PCI\VEN_1\1", "PCI bus 2, device 0, function 0") +
                Machine.Nic("Ethernet 2", @"PCI\VEN_1\2", "PCI bus 5, device 0, function 0"));

            string output = machine.Run("SortNetName");

            Assert.Contains("Set network interface \"tempNet 2\" to \"Ethernet 2\"\nThe name \"Ethernet 2\" is already in use.\nFAIL!", output);
        }
    }
}
