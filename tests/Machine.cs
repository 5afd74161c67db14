using System;
using System.Diagnostics;
using System.IO;
using Microsoft.Win32;
using Xunit;

// The tests share the registry, the current folder and the process list.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace NiimbotBt.Tests
{
    /// <summary>
    /// Registry entries as Windows keeps them for a paired printer, its outgoing Bluetooth COM port
    /// and the installed NIIMBOT PC software; removed again on Dispose.
    /// </summary>
    sealed class Machine : IDisposable
    {
        const string Bthenum = @"SYSTEM\CurrentControlSet\Enum\BTHENUM";
        const string Software = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\{6F1C2D3E}";
        public const string PortKey = Bthenum + @"\{00001101-0000-1000-8000-00805F9B34FB}_LOCALMFG&0002\7&2A1B3C4D&0&AABBCCDDEEFF_C00000000";
        public const string PortName = "Standard Serial over Bluetooth link (COM5)";

        public Machine(bool paired = true, bool port = true, bool software = true)
        {
            if (paired) Set(Bthenum + @"\DEV_AABBCCDDEEFF\7&1234ABCD&0&BLUETOOTHDEVICE_AABBCCDDEEFF", "FriendlyName", "B1-H631234567");
            if (port) Set(PortKey, "FriendlyName", PortName);
            if (software) Set(Software, "DisplayName", "NIIMBOT");
        }

        static void Set(string key, string name, string value)
        {
            using (RegistryKey k = Registry.LocalMachine.CreateSubKey(key)) k.SetValue(name, value);
        }

        public static string FriendlyName()
        {
            using (RegistryKey k = Registry.LocalMachine.OpenSubKey(PortKey)) return k.GetValue("FriendlyName") as string;
        }

        /// <summary>A stand-in for the NIIMBOT PC software: any program under its process name.</summary>
        public static Process StartApp()
        {
            string exe = Path.Combine(Path.GetTempPath(), "NIIMBOT");
            File.Copy("/bin/sleep", exe, true);
            return Process.Start(exe, "60");
        }

        public void Dispose()
        {
            Registry.LocalMachine.DeleteSubKeyTree(Bthenum, false);
            Registry.LocalMachine.DeleteSubKeyTree(Software, false);
            Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\NiimbotBT", false);
        }
    }
}
