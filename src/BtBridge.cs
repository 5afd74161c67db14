/*
 * Lends the NIIMBOT PC software the Bluetooth printer. The software only offers printers that sit on
 * a USB serial port, so while it runs, the watch loop gives each Bluetooth COM port of a paired
 * printer the name of such a port ("USB Serial Device (COMn)"). The original name is recorded under
 * HKLM\SOFTWARE\NiimbotBT\Ports first and goes back as soon as the software is closed, so the phone
 * can use the printer again. Every change is logged to niimbot-bt.log in Config.Dir.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Microsoft.Win32;

namespace NiimbotBt
{
    public static class BtBridge
    {
        const string EnumKey = @"SYSTEM\CurrentControlSet\Enum\";
        const string RecordKey = @"SOFTWARE\NiimbotBT\Ports";
        static readonly string[] UninstallKeys = {
            @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall",
            @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall" };
        /// <summary>Process names of the current NIIMBOT PC software and of the older JC printer software.</summary>
        static readonly string[] AppProcesses = { "NIIMBOT", "JCPrinter" };

        public static bool NewAppInstalled() { return Installed("NIIMBOT"); }
        public static bool JcPrinterInstalled() { return Installed("JCPrinter"); }

        /// <summary>True when an uninstall entry's DisplayName contains the given name, ignoring case.</summary>
        static bool Installed(string name)
        {
            foreach (string path in UninstallKeys)
                using (RegistryKey list = Registry.LocalMachine.OpenSubKey(path))
                    if (list != null)
                        foreach (string sub in list.GetSubKeyNames())
                            using (RegistryKey entry = list.OpenSubKey(sub))
                                if ((entry?.GetValue("DisplayName") as string ?? "").IndexOf(name, StringComparison.OrdinalIgnoreCase) >= 0) return true;
            return false;
        }

        /// <summary>The loop of "niimbot-bt.exe watch"; an error in one round is logged and the next round tries again.</summary>
        public static void Watch()
        {
            Log("watch started");
            while (true)
            {
                try { Sync(); } catch (Exception e) { Log("error: " + e.Message); }
                Thread.Sleep(3000);
            }
        }

        /// <summary>One round of the watch loop: ports renamed while the software runs, restored when it is closed.</summary>
        public static void Sync()
        {
            if (AppProcesses.Any(n => Process.GetProcessesByName(n).Length > 0))
                foreach (PrinterPort p in B1Printer.FindBluetoothPrinters()) Apply(p);
            else RemoveAll();
        }

        /// <summary>Records the port's FriendlyName ("" when it has none) and replaces it; a port already recorded is left alone.</summary>
        static void Apply(PrinterPort p)
        {
            string usb = "USB Serial Device (" + p.Port + ")";
            using (RegistryKey rec = Registry.LocalMachine.CreateSubKey(RecordKey))
            using (RegistryKey dev = Registry.LocalMachine.OpenSubKey(EnumKey + p.DeviceId, true))
            {
                if (dev == null || rec.GetValue(p.DeviceId) != null) return;
                rec.SetValue(p.DeviceId, dev.GetValue("FriendlyName") as string ?? "");
                dev.SetValue("FriendlyName", usb);
            }
            Log(p.Name + " " + p.Port + ": renamed to \"" + usb + "\"");
        }

        /// <summary>Puts every recorded original back and clears the records; a registry failure throws.</summary>
        public static void RemoveAll()
        {
            using (RegistryKey rec = Registry.LocalMachine.OpenSubKey(RecordKey, true))
            {
                if (rec == null) return;
                foreach (string id in rec.GetValueNames())
                {
                    string original = rec.GetValue(id) as string ?? "";
                    using (RegistryKey dev = Registry.LocalMachine.OpenSubKey(EnumKey + id, true))
                        if (dev != null)
                        {
                            if (original == "") dev.DeleteValue("FriendlyName", false);
                            else dev.SetValue("FriendlyName", original);
                        }
                    rec.DeleteValue(id);
                    Log(id + ": restored \"" + original + "\"");
                }
            }
        }

        static void Log(string s)
        {
            Directory.CreateDirectory(Config.Dir);
            File.AppendAllText(Path.Combine(Config.Dir, "niimbot-bt.log"), DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "  " + s + Environment.NewLine);
        }
    }
}
