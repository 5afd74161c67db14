/*
 * Provides the byte-level building blocks for the label printer. Packet frames a command byte and
 * its payload with start marker, length, XOR checksum and end marker. MonoImage packs a picture
 * into rows of bits, with the leftmost pixel in the high bit. FromBitmap converts a rendered label
 * by thresholding its luminance, Row hands out one packed line at a time, and ToBitmap enlarges
 * the bits back for a preview. PrinterPort describes a found port, and the two exception types
 * carry printer and port errors.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO.Ports;
using System.Management;
using System.Security.Principal;

namespace NiimbotBt
{
    // ──────────────────────────────────────────────────────────────────────────────
    // Paketrahmen: 55 55 | Befehl | Länge | Daten | XOR‑Prüfsumme | AA AA
    // ──────────────────────────────────────────────────────────────────────────────

    public sealed class Packet
    {
        public readonly byte Cmd;
        public readonly byte[] Data;

        public Packet(byte cmd, params byte[] data)
        {
            Cmd = cmd;
            // A null payload becomes an empty array, so ToBytes can always read Data.Length.
            Data = data ?? new byte[0];
        }

        /// <summary>
        /// For command 0x01 with data {0x02}, the frame is 55 55 01 01 02 02 AA AA. The checksum is
        /// 0x01 ^ 0x01 ^ 0x02 = 0x02.
        /// </summary>
        public byte[] ToBytes()
        {
            List<byte> frame = new List<byte>(Data.Length + 8);
            // The extra 0x03 sits in front of the start marker and is not part of the checksum.
            if (Cmd == 0xC1) frame.Add(0x03);            // Befehl 0xC1 erhält ein vorangestelltes 0x03
            frame.Add(0x55); frame.Add(0x55);
            frame.Add(Cmd);
            // The length field holds only the low 8 bits of the payload length.
            frame.Add((byte)Data.Length);
            frame.AddRange(Data);
            // The checksum XORs the command, the length as an int cast to byte, and every data
            // byte.
            byte chk = (byte)(Cmd ^ Data.Length);
            foreach (byte b in Data) chk ^= b;
            frame.Add(chk);
            frame.Add(0xAA); frame.Add(0xAA);
            return frame.ToArray();
        }

        public override string ToString()
        {
            // Gives a readable log form, for example "C1 [01-02]".
            return string.Format("{0:X2} [{1}]", Cmd, BitConverter.ToString(Data));
        }
    }

    public class PrinterException : Exception
    {
        public PrinterException(string m) : base(m) { }
        public PrinterException(string m, Exception inner) : base(m, inner) { }
    }

    /// <summary>Der Port ist bereits von einem anderen Programm belegt.</summary>
    public class PortBusyException : PrinterException
    {
        /// <summary>
        /// Because it derives from PrinterException, a catch for PrinterException also catches a
        /// busy port.
        /// </summary>
        public PortBusyException(string m, Exception inner) : base(m, inner) { }
    }

    // ──────────────────────────────────────────────────────────────────────────────
    // Monochrom‑Bitmap, zeilenweise gepackt (Bit 7 = linkes Pixel; 1 = Schwarz)
    // ──────────────────────────────────────────────────────────────────────────────

    public sealed class MonoImage
    {
        public readonly int Width, Height, Stride;
        public readonly byte[] Bits;

        public MonoImage(int w, int h)
        {
            Width = w; Height = h;
            // Each row is rounded up to whole bytes. A width of 384 gives 48 bytes, and a width of
            // 10 gives 2 bytes with 6 unused padding bits.
            Stride = (w + 7) / 8;
            Bits = new byte[Stride * h];
        }

        public bool this[int x, int y]
        {
            // For x = 10, the pixel sits in byte 1 of the row with mask 0x80 >> 2 = 0x20. The
            // coordinates are not range-checked here.
            get { return (Bits[y * Stride + x / 8] & (0x80 >> (x % 8))) != 0; }
            set { if (value) Bits[y * Stride + x / 8] |= (byte)(0x80 >> (x % 8));
                  else Bits[y * Stride + x / 8] &= (byte)~(0x80 >> (x % 8)); }
        }

        /// <summary>
        /// Returns a copy of one packed row, so changes to it do not affect Bits.
        /// </summary>
        public byte[] Row(int y)
        {
            byte[] r = new byte[Stride];
            Array.Copy(Bits, y * Stride, r, 0, Stride);
            return r;
        }

        public static MonoImage FromBitmap(Bitmap bmp, int threshold = 128)
        {
            MonoImage m = new MonoImage(bmp.Width, bmp.Height);
            for (int y = 0; y < bmp.Height; y++)
                for (int x = 0; x < bmp.Width; x++)
                {
                    Color c = bmp.GetPixel(x, y);
                    // Integer luma uses the weights 299, 587 and 114 per mille for red, green and
                    // blue.
                    int lum = (c.R * 299 + c.G * 587 + c.B * 114) / 1000;
                    // Alpha blends the pixel toward white. Black at alpha 128 gives 127, which is
                    // below 128 and prints; at alpha 127 it gives 128, which stays white.
                    lum = 255 - (255 - lum) * c.A / 255;   // über Weiß zusammensetzen (Transparenz gilt als weiß)
                    if (lum < threshold) m[x, y] = true;
                }
            return m;
        }

        /// <summary>
        /// Each set bit becomes a black scale × scale square on a white background. The caller
        /// disposes of the result.
        /// </summary>
        public Bitmap ToBitmap(int scale = 1)   // für Vorschau: 1 Pixel = 'scale' Pixel
        {
            Bitmap bmp = new Bitmap(Width * scale, Height * scale);
            using (Graphics g = Graphics.FromImage(bmp))
            {
                g.Clear(Color.White);
                for (int y = 0; y < Height; y++)
                    for (int x = 0; x < Width; x++)
                        if (this[x, y]) g.FillRectangle(Brushes.Black, x * scale, y * scale, scale, scale);
            }
            return bmp;
        }
    }

    // ──────────────────────────────────────────────────────────────────────────────
    // Gefundener Drucker‑Port: COM‑Port, Gerätename, Adresse, Geräte‑ID
    // ──────────────────────────────────────────────────────────────────────────────

    public sealed class PrinterPort
    {
        /// <summary>
        /// The fields are filled by the code that finds the printer. ToString joins them for
        /// display in a list.
        /// </summary>
        public string Port, Name, Address, DeviceId;
        public override string ToString() { return Port + "  " + Name + "  (" + Address + ")"; }
    }
}
