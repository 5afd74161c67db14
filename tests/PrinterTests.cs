/*
 * Tests the framing of printer packets and the packing of a bitmap into one bit per pixel,
 * including the enlarged preview made from it.
 */
using System.Drawing;
using Xunit;

namespace NiimbotBt.Tests
{
    public class PrinterTests
    {
        [Fact]
        public void PacketFramesCommandLengthDataAndXorChecksum()
        {
            // The checksum is the XOR of command, length and data: 01 ^ 01 ^ 02 = 02.
            Assert.Equal(new byte[] { 0x55, 0x55, 0x01, 0x01, 0x02, 0x02, 0xAA, 0xAA }, new Packet(0x01, 0x02).ToBytes());
            // 0xC1 gets a leading 0x03 outside the checksum: C1 ^ 02 ^ 01 ^ 02 = C0.
            Assert.Equal(new byte[] { 0x03, 0x55, 0x55, 0xC1, 0x02, 0x01, 0x02, 0xC0, 0xAA, 0xAA }, new Packet(0xC1, 0x01, 0x02).ToBytes());
            // Null data gives length 0, so the checksum is just 40 ^ 00 = 40.
            Assert.Equal(new byte[] { 0x55, 0x55, 0x40, 0x00, 0x40, 0xAA, 0xAA }, new Packet(0x40, null).ToBytes());
            Assert.Equal("C1 [01-02]", new Packet(0xC1, 0x01, 0x02).ToString());
        }

        [Fact]
        public void MonoImagePacksDarkPixelsAndEnlargesThemForThePreview()
        {
            using (var b = new Bitmap(10, 2))
            {
                b.SetPixel(0, 0, Color.Black);
                // The grey at 127 counts as dark and the one at 128 does not. In row 1, black with
                // alpha 128 counts as dark and alpha 127 does not.
                b.SetPixel(9, 0, Color.FromArgb(127, 127, 127));
                b.SetPixel(1, 0, Color.FromArgb(128, 128, 128));
                b.SetPixel(0, 1, Color.FromArgb(128, 0, 0, 0));
                b.SetPixel(1, 1, Color.FromArgb(127, 0, 0, 0));
                b.SetPixel(2, 1, Color.White);
                MonoImage m = MonoImage.FromBitmap(b);
                Assert.Equal(2, m.Stride);
                // Ten pixels need two bytes per row. Pixel 0 is the top bit of byte 0 (0x80), and
                // pixel 9 is the second bit of byte 1 (0x40).
                Assert.Equal(new byte[] { 0x80, 0x40 }, m.Row(0));
                Assert.Equal(new byte[] { 0x80, 0x00 }, m.Row(1));
                m.Row(0)[0] = 0;
                // Changing the array from Row leaves the image unchanged, so Row hands out a copy.
                Assert.True(m[0, 0]);
                using (Bitmap big = m.ToBitmap(3))
                {
                    Assert.Equal(new Size(30, 6), big.Size);
                    // At scale 3, pixel (29, 2) lies in source pixel (9, 0), which is dark, and
                    // (3, 0) lies in source pixel (1, 0), which is not.
                    Assert.Equal(Color.Black.ToArgb(), big.GetPixel(29, 2).ToArgb());
                    Assert.Equal(Color.White.ToArgb(), big.GetPixel(3, 0).ToArgb());
                }
            }
        }
    }
}
