/*
 * Tests the label picture and the clean-up of the texts that go on it. The picture test reads the
 * QR code back pixel by pixel in both layouts. The clean-up tests pin down which manufacturer,
 * model and serial strings are blanked, shortened or kept. A last test checks that each named icon
 * draws and that unknown names draw nothing.
 */
using System.Drawing;
using Net.Codecrete.QrCodeGenerator;
using Xunit;

namespace NiimbotBt.Tests
{
    public class LabelTests
    {
        [Fact]
        public void RenderDrawsTheQrCodeOfTheWebAddressInBothLayouts()
        {
            var d = new LabelData { Hersteller = "Dell", Modell = "Latitude 5420", Hostname = "PC-042", Seriennummer = "ABC123" };
            var k = new Kontakt();
            QrCode qr = QrCode.EncodeText(k.Web, QrCode.Ecc.Medium);
            // The code is expected at scale max(2, 100 / size) with its bottom-right corner at
            // (379, 218). For a 25-module code this gives a scale of 4, so its top-left corner is
            // at (279, 118).
            int scale = System.Math.Max(2, 100 / qr.Size), qrX = 379 - qr.Size * scale, qrY = 218 - qr.Size * scale;
            using (Bitmap klassisch = LabelRenderer.Render(d, k, ""))
            using (Bitmap neu = LabelRenderer.Render(d, k, "NEU"))
            {
                foreach (Bitmap b in new[] { klassisch, neu })
                {
                    Assert.Equal(new Size(LabelRenderer.W, LabelRenderer.H), b.Size);
                    for (int row = 0; row < qr.Size; row++)
                        for (int col = 0; col < qr.Size; col++)
                            Assert.Equal(qr.GetModule(col, row), b.GetPixel(qrX + col * scale + scale / 2, qrY + row * scale + scale / 2).R == 0);
                }
                // The hostname line of the new layout stands where the classic one has the manufacturer.
                Assert.NotEqual(Dark(klassisch, 270, 60), Dark(neu, 270, 60));
            }
        }

        /// <summary>
        /// Counts the pixels in the top-left w by h area whose red channel is below 128; green and
        /// blue are not looked at.
        /// </summary>
        static int Dark(Bitmap b, int w, int h)
        {
            int n = 0;
            for (int y = 0; y < h; y++) for (int x = 0; x < w; x++) if (b.GetPixel(x, y).R < 128) n++;
            return n;
        }

        [Fact]
        public void CleanHerstellerDropsPlaceholdersMapsVendorsAndCutsOneSuffix()
        {
            // Surrounding spaces do not keep a placeholder from being blanked.
            Assert.Equal("", LabelRenderer.CleanHersteller(" To be filled by O.E.M. "));
            Assert.Equal("", LabelRenderer.CleanHersteller(null));
            Assert.Equal("HP", LabelRenderer.CleanHersteller("Hewlett-Packard"));
            Assert.Equal("MSI", LabelRenderer.CleanHersteller("Micro-Star International Co., Ltd."));
            // Only one suffix is taken off: "Co., Ltd." goes, and "Electronics" stays as part of
            // the name.
            Assert.Equal("Samsung Electronics", LabelRenderer.CleanHersteller("Samsung Electronics Co., Ltd."));
            Assert.Equal("Foo Computer", LabelRenderer.CleanHersteller("Foo Computer Inc."));
        }

        [Fact]
        public void CleanModellDropsTheManufacturerAndOneFormFactorWord()
        {
            Assert.Equal("EliteBook 840", LabelRenderer.CleanModell("HP EliteBook 840 Notebook PC", "HP"));
            // The manufacturer is not removed when it is only the start of a longer word.
            Assert.Equal("HPX 12", LabelRenderer.CleanModell("HPX 12", "HP"));
            // The doubled space is reduced to one, and an empty manufacturer removes nothing.
            Assert.Equal("Mini Box", LabelRenderer.CleanModell("Mini  Box", ""));
        }

        [Fact]
        public void CleanSerialDropsShortAndPlaceholderSerials()
        {
            // Two characters are too short to count as a serial.
            Assert.Equal("", LabelRenderer.CleanSerial("AB"));
            Assert.Equal("", LabelRenderer.CleanSerial("0000000"));
            Assert.Equal("", LabelRenderer.CleanSerial("System Serial Number"));
            Assert.Equal("5CG1234XYZ", LabelRenderer.CleanSerial(" 5CG1234XYZ "));
            // Unlike the all-zero serial above, zeros mixed with letters are kept.
            Assert.Equal("0A1B2C3", LabelRenderer.CleanSerial("0A1B2C3"));
        }

        [Fact]
        public void IconsDrawKnownNamesOnlyAndLeaveTheTransformAsItWas()
        {
            using (var b = new Bitmap(100, 100))
            using (Graphics g = Graphics.FromImage(b))
            {
                g.Clear(Color.White);
                // An unknown name must leave the white bitmap without a single dark pixel.
                Icons.Draw(g, "unbekannt", new Rectangle(0, 0, 100, 100));
                Assert.Equal(0, Dark(b, 100, 100));
                foreach (string name in new[] { "spule", "box", "schraube", "werkzeug", "elektronik", "kabel", "dokument", "warnung", "haus" })
                {
                    g.Clear(Color.White);
                    Icons.Draw(g, name, new Rectangle(0, 0, 100, 100));
                    // Each icon must darken more than 300 of the 10000 pixels.
                    Assert.True(Dark(b, 100, 100) > 300, name);
                    // Draw must undo any transform it sets before returning, or the next drawing
                    // would be shifted or scaled.
                    Assert.True(g.Transform.IsIdentity, name);
                }
            }
        }
    }
}
