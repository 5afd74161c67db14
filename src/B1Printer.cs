/*
 * Finds the label printers that Windows has paired over Bluetooth. Both the paired device and its
 * outgoing serial port are Plug and Play entries below BTHENUM: the device as BTHENUM\DEV_<address>
 * with the printer's name, the port with the same address in its instance ID and "(COMn)" at the
 * end of its name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using System.Text.RegularExpressions;

namespace NiimbotBt
{
    public static class B1Printer
    {
        /// <summary>
        /// NIIMBOT printers show the model code, a dash and the serial, for example "B1-H631234567".
        /// </summary>
        public static bool IsNiimbotName(string name)
        {
            return name != null && Regex.IsMatch(name, @"^[A-Z]\d{1,3}[A-Z]?-[A-Z0-9]+$");
        }

        /// <summary>
        /// The Bluetooth COM ports of paired NIIMBOT printers. Address is written as Setup.PairedNiimbot
        /// writes it, so the two can be compared with ==.
        /// </summary>
        public static List<PrinterPort> FindBluetoothPrinters()
        {
            var devices = new List<KeyValuePair<string, string>>();
            using (var s = new ManagementObjectSearcher("SELECT Name, DeviceID FROM Win32_PnPEntity WHERE DeviceID LIKE 'BTHENUM%'"))
                foreach (ManagementObject d in s.Get())
                    devices.Add(new KeyValuePair<string, string>(d["DeviceID"] as string ?? "", d["Name"] as string ?? ""));
            var result = new List<PrinterPort>();
            foreach (var port in devices)
            {
                Match com = Regex.Match(port.Value, @"\((COM\d+)\)$");
                Match adr = Regex.Match(port.Key, @"&([0-9A-F]{12})_", RegexOptions.IgnoreCase);
                if (!com.Success || !adr.Success) continue;
                foreach (var dev in devices)
                {
                    Match m = Regex.Match(dev.Key, @"^BTHENUM\\DEV_([0-9A-F]{12})", RegexOptions.IgnoreCase);
                    if (m.Success && string.Equals(m.Groups[1].Value, adr.Groups[1].Value, StringComparison.OrdinalIgnoreCase) && IsNiimbotName(dev.Value))
                        result.Add(new PrinterPort { Port = com.Groups[1].Value, Name = dev.Value, DeviceId = port.Key,
                            Address = string.Join(":", Enumerable.Range(0, 6).Select(i => m.Groups[1].Value.Substring(i * 2, 2))) });
                }
            }
            return result;
        }
    }
}
