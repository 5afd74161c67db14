/*
 * Tests the Bluetooth side against the registry entries that Machine lays out and removes again on
 * Dispose. They cover finding the paired printer's port and the name pattern. They also cover the
 * watch round, which renames the port while a process named NIIMBOT runs and restores it once none
 * does.
 */
using System.Linq;
using Xunit;

namespace NiimbotBt.Tests
{
    public class BluetoothTests
    {
        [Fact]
        public void WatchRenamesThePortWhileTheSoftwareRunsAndRestoresItAfter()
        {
            using (new Machine())
            {
                var app = Machine.StartApp();
                BtBridge.Sync();
                Assert.Equal("USB Serial Device (COM5)", Machine.FriendlyName());
                // The renamed port is still found, and the next round keeps the recorded original.
                Assert.Equal("COM5", B1Printer.FindBluetoothPrinters().Single().Port);
                BtBridge.Sync();
                app.Kill(); app.WaitForExit();
                // With the NIIMBOT process gone and no JCPrinter running, Sync takes the RemoveAll
                // branch.
                BtBridge.Sync();
                Assert.Equal(Machine.PortName, Machine.FriendlyName());
            }
        }

        [Fact]
        public void RemoveAllRestoresAPortLeftRenamed()
        {
            using (new Machine())
            {
                var app = Machine.StartApp();
                BtBridge.Sync();
                app.Kill(); app.WaitForExit();
                BtBridge.RemoveAll();
                Assert.Equal(Machine.PortName, Machine.FriendlyName());
                // The record key is now left with no values, so a second call loops over nothing
                // and must not throw.
                BtBridge.RemoveAll();
            }
        }

        [Fact]
        public void FindBluetoothPrintersGivesOnlyNiimbotPortsWithTheirAddress()
        {
            using (new Machine())
            {
                PrinterPort p = B1Printer.FindBluetoothPrinters().Single();
                Assert.Equal("B1-H631234567", p.Name);
                // The twelve hex digits after DEV_ are split into pairs, so AABBCCDDEEFF becomes
                // AA:BB:CC:DD:EE:FF.
                Assert.Equal("AA:BB:CC:DD:EE:FF", p.Address);
                Assert.Equal(Machine.PortKey.Substring(@"SYSTEM\CurrentControlSet\Enum\".Length), p.DeviceId);
            }
            // Without the DEV_ entry, the port's address matches no device, so no port is
            // returned.
            using (new Machine(paired: false))
                Assert.Empty(B1Printer.FindBluetoothPrinters());
        }

        [Fact]
        public void IsNiimbotNameTakesModelDashSerial()
        {
            Assert.True(B1Printer.IsNiimbotName("B1-H631234567"));
            Assert.True(B1Printer.IsNiimbotName("B21-C2012345"));
            Assert.True(B1Printer.IsNiimbotName("D11-H123456"));
            // The space fails the pattern, which allows only capitals and digits after the dash.
            Assert.False(B1Printer.IsNiimbotName("JBL Flip 5"));
            Assert.False(B1Printer.IsNiimbotName(""));
            Assert.False(B1Printer.IsNiimbotName(null));
        }
    }
}
