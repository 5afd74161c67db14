/*
 * Turns device data and a support contact into a 384×240 px label bitmap, and cleans raw
 * manufacturer, model and serial strings. Render sets crisp, non-antialiased drawing and hands
 * over to one of two layout methods. Both layouts place single-line texts on millimetre baselines
 * converted by X and Y, put a phone badge in front of the contact block, and draw a QR code of the
 * contact's web address in the lower right. Text fits each line by first shrinking the font and
 * then cutting it short with an ellipsis. The lines beside the QR code get a width that ends left
 * of its left edge.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.Globalization;
using System.Text.RegularExpressions;
using Net.Codecrete.QrCodeGenerator;

namespace NiimbotBt
{
    /// <summary>
    /// Device values for one label. Render prints them as given, so an empty string simply leaves
    /// its line out.
    /// </summary>
    public sealed class LabelData
    {
        public string Hersteller = "";
        public string Modell = "";
        public string Hostname = "";
        public string Seriennummer = "";
        /// <summary>
        /// An empty string hides the date line in both layouts, because each compares it with ""
        /// before drawing.
        /// </summary>
        public string Datum = "";     // TT.MM.JJJJ – leer, wenn Datum nicht einblenden
        public int    Anzahl = 1;
        public string Layout = "";    // "" = Einstellung; "klassisch" oder "neu" erzwingen
    }
    /// <summary>
    /// Name, Telefon and Mail are printed in the contact block. Web only goes into the QR code.
    /// </summary>
    public sealed class Kontakt
    {
        public string Name = "Jana Muster";
        public string Telefon = "+49 30 1234567";
        public string Mail = "it@support.example";
        public string Web = "https://support.example";
        public string Titel = "IT-Support";
    }

    /// <summary>
    /// Etikett 48 x 30 mm (384 x 240 px bei 203 dpi)
    ///
    /// LAYOUT — klassisch:
    ///  ┌────────────────────────────────────────────────┐
    ///  │ HERSTELLER (fett)                              │
    ///  │ Modell (fett)                                  │
    ///  │ SN: HOSTNAME | SERIENNUMMER           ┌──────┐ │
    ///  │ Datum: TT.MM.JJJJ                     │      │ │
    ///  │ ☎  Name                               │  QR  │ │
    ///  │    Telefon                            │      │ │
    ///  │    Mail                               └──────┘ │
    ///  └────────────────────────────────────────────────┘
    /// Der Web‑Link liegt ausschließlich im QR‑Code.
    ///
    /// LAYOUT — neu: Hostname groß zuerst, danach Hersteller und Modell, S/N und
    /// optional "Seit:" mit Datum; Kontaktblock und QR‑Code wie klassisch.
    ///
    /// 1 mm ≡ 8 px.  Schrift: Segoe UI bzw. Segoe UI Semibold; zu breite Zeilen
    ///   schrumpfen bis zur Mindestgröße und werden danach mit … gekürzt.
    /// </summary>
    public static class LabelRenderer
    {
        public const int W = 384, H = 240;
        const string Font = "Segoe UI";
        /// <summary>
        /// 256 is no standard GDI style flag. Text checks for exactly this value, switches to the
        /// Semibold font family and draws that family in regular style.
        /// </summary>
        const FontStyle Semibold = (FontStyle)256;   // Marker, kein GDI‑Stil

        /// <summary>
        /// X shifts content 1 mm to the left before converting at 8 px per mm: X(2.5) = 12 and
        /// X(48.4) = round(379.2) = 379. Y only scales: Y(27.2) = round(217.6) = 218.
        /// </summary>
        static int X(double mm) { return (int)Math.Round((mm - 1.0) * 8.0); }
        static int Y(double mm) { return (int)Math.Round(mm * 8.0); }

        /// <param name="layout">"neu" wählt das neue Layout, sonst klassisch</param>
        public static Bitmap Render(LabelData d, Kontakt k, string layout)
        {
            // The caller receives the bitmap and must dispose of it. Only the Graphics object is
            // disposed here.
            Bitmap bmp = new Bitmap(W, H);
            using (Graphics g = Graphics.FromImage(bmp))
            {
                g.Clear(Color.White);
                // Single-bit, grid-fitted text and no smoothing give pure black and white pixels,
                // so the later threshold step loses no grey edges.
                g.TextRenderingHint = TextRenderingHint.SingleBitPerPixelGridFit; // s/w‑Druck: keine Kantenglättung
                g.SmoothingMode = SmoothingMode.None;
                g.PixelOffsetMode = PixelOffsetMode.Half;
                // The layout match ignores case. Any other string, including null or empty, falls
                // back to the classic layout.
                if (string.Equals(layout, "neu", StringComparison.OrdinalIgnoreCase)) RenderNeu(g, d, k);
                else RenderKlassisch(g, d, k);
            }
            return bmp;
        }

        static void RenderKlassisch(Graphics g, LabelData d, Kontakt k)
        {
            int left = X(2.5), right = X(48.4);                 // Inhaltsbreite 45,9 mm
            QrCode qr = QrCode.EncodeText(k.Web, QrCode.Ecc.Medium);
            // The scale aims at about 100 px and uses at least 2 px per module. A 25-module code
            // gives scale 4 and 100 px, 29 modules give 3 and 87 px, and 53 modules give 1, which
            // is raised to 2 for 106 px.
            int scale = Math.Max(2, 100 / qr.Size);
            int qrSize = qr.Size * scale;
            // The QR code's right edge sits at the right margin and its bottom at 27.2 mm. With
            // 100 px it starts at x = 279, y = 118.
            int qrX = right - qrSize, qrY = Y(27.2) - qrSize;

            // Without minSize the manufacturer line may shrink to 60 % of 34 px. The 0.5 px steps
            // end at 20 px, the first size at or below 20.4.
            Text(g, Up(d.Hersteller), FontStyle.Bold, 34, left, Y(6.3),  right - left);
            Text(g, d.Modell,         FontStyle.Bold, 34, left, Y(10.7), right - left, minSize: 18);
            // Join drops empty parts, so a missing hostname or serial leaves no stray " | ".
            string meta = Join(" | ", d.Hostname, d.Seriennummer);
            // These lines sit beside the QR code, so their width ends 8 px before it. With a 100
            // px code that is 279 − 12 − 8 = 259 px.
            Text(g, meta == "" ? "" : "SN: " + meta, FontStyle.Regular, 21, left, Y(15.5), qrX - left - 8, minSize: 15);
            if (d.Datum != "") Text(g, "Datum: " + d.Datum, FontStyle.Regular, 21, left, Y(18.5), qrX - left - 8);
            PhoneIcon(g, left, Y(21.6), 36);
            // X(8.5) = 60. This leaves 12 px between the 36 px phone badge starting at x = 12 and
            // the contact text.
            int cf = X(8.5);                                    // Kontaktblock rechts neben dem Telefon‑Symbol
            Text(g, k.Name,     Semibold, 18, cf, Y(23.6), qrX - cf - 6, minSize: 13);
            Text(g, k.Telefon,  Semibold, 18, cf, Y(25.9), qrX - cf - 6, minSize: 13);
            Text(g, k.Mail,     Semibold, 18, cf, Y(28.1), qrX - cf - 6, minSize: 13);

            DrawQr(g, qr, qrX, qrY, scale);
        }

        static void RenderNeu(Graphics g, LabelData d, Kontakt k)
        {
            int left = X(2.5), right = X(48.4);
            QrCode qr = QrCode.EncodeText(k.Web, QrCode.Ecc.Medium);
            int scale = Math.Max(2, 100 / qr.Size);
            int qrSize = qr.Size * scale;
            int qrX = right - qrSize, qrY = Y(27.2) - qrSize;
            // tw is the width available to lines beside the QR code, computed once and reused for
            // the serial and date.
            int tw = qrX - left - 8;

            Text(g, d.Hostname, FontStyle.Bold, 48, left, Y(6.9), right - left, minSize: 30);
            Text(g, Join(" ", Up(d.Hersteller), d.Modell), FontStyle.Bold, 22, left, Y(10.6), right - left, minSize: 15);
            // An empty serial becomes an empty string, which Text skips, so no bare "S/N:"
            // appears.
            Text(g, d.Seriennummer == "" ? "" : "S/N: " + d.Seriennummer, FontStyle.Regular, 21, left, Y(15.0), tw, minSize: 15);
            if (d.Datum != "") Text(g, "Seit: " + d.Datum, FontStyle.Regular, 21, left, Y(18), tw);
            PhoneIcon(g, left, Y(21.6), 36);
            int cf = X(8.5);
            Text(g, k.Name, Semibold, 18, cf, Y(23.6), qrX - cf - 6, minSize: 13);
            Text(g, k.Telefon, Semibold, 18, cf, Y(25.9), qrX - cf - 6, minSize: 13);
            Text(g, k.Mail, Semibold, 18, cf, Y(28.1), qrX - cf - 6, minSize: 13);

            DrawQr(g, qr, qrX, qrY, scale);
        }

        /// <summary>
        /// Blank and whitespace-only parts, including null, are skipped, and the rest are trimmed
        /// before joining. ("A ", "", " B") with " | " gives "A | B".
        /// </summary>
        static string Join(string sep, params string[] parts)
        {
            List<string> ok = new List<string>();
            foreach (string p in parts) if (!string.IsNullOrWhiteSpace(p)) ok.Add(p.Trim());
            return string.Join(sep, ok);
        }
        /// <summary>
        /// Upper-cases with German culture rules. Null becomes an empty string.
        /// </summary>
        static string Up(string s) { return (s ?? "").ToUpper(CultureInfo.GetCultureInfo("de-DE")); }

        /// <summary>Reine Großschreibung ab fünf Zeichen wird zu Großbuchstabe plus Kleinschreibung.</summary>
        static string Pretty(string s)
        {
            if (string.IsNullOrEmpty(s) || s.Length <= 4 || s != s.ToUpperInvariant()) return s ?? "";
            return s.Substring(0, 1) + s.Substring(1).ToLowerInvariant();
        }

        /// <summary>
        /// Einzeiliger Text ohne Umbruch, an der Grundlinie ausgerichtet; schrumpft in 0,5‑px‑Schritten
        /// bis minSize (Vorgabe 60 % der Startgröße) und wird danach mit abschließendem … gekürzt.
        /// style 256 wählt Segoe UI Semibold, sonst Segoe UI.
        /// </summary>
        static void Text(Graphics g, string text, FontStyle style, float sizePx, int x, int baseline, int maxWidth,
                         Brush brush = null, float minSize = 0)
        {
            // Null or empty text draws nothing and takes up no space. Callers pass empty strings
            // to hide lines.
            if (string.IsNullOrEmpty(text)) return;
            // The Semibold marker selects a separate font family, and the style is then reset to
            // Regular because 256 cannot be passed to the Font constructor.
            FontFamily family = new FontFamily(style == Semibold ? "Segoe UI Semibold" : Font);
            if (style == Semibold) style = FontStyle.Regular;
            float size = sizePx;
            // A minSize of zero or less means 60 % of the start size. For 48 px that is 28.8, so
            // shrinking stops at 28.5 px.
            if (minSize <= 0) minSize = sizePx * 0.6f;
            StringFormat fmt = StringFormat.GenericTypographic;
            // NoWrap keeps the measurement on one line. MeasureTrailingSpaces counts trailing
            // blanks, so the width matches what is drawn.
            fmt.FormatFlags |= StringFormatFlags.MeasureTrailingSpaces | StringFormatFlags.NoWrap;
            Font font = null;
            while (true)
            {
                font?.Dispose();
                font = new Font(family, size, style, GraphicsUnit.Pixel);
                // The loop ends when the text fits or the size has reached minSize. The size then
                // stays at or just below minSize, because it drops in 0.5 px steps.
                if (g.MeasureString(text, font, int.MaxValue, fmt).Width <= maxWidth || size <= minSize) break;
                size -= 0.5f;
            }
            // The text still does not fit even at the smallest size, so it is shortened.
            if (g.MeasureString(text, font, int.MaxValue, fmt).Width > maxWidth)
            {
                string cut = text;
                // One character at a time is removed from the end until the text plus "…" fits. At
                // least one character always remains, so very narrow widths may still overflow.
                while (cut.Length > 1 && g.MeasureString(cut + "…", font, int.MaxValue, fmt).Width > maxWidth)
                    cut = cut.Substring(0, cut.Length - 1);
                // TrimEnd drops a blank left before the ellipsis, so "Foo …" becomes "Foo…".
                text = cut.TrimEnd() + "…";
            }
            // The ascent in pixels is the font's em-relative cell ascent scaled to the final size.
            // Subtracting it from the baseline turns DrawString's top coordinate into a
            // baseline-aligned one.
            float ascent = size * family.GetCellAscent(style) / family.GetEmHeight(style);
            g.DrawString(text, font, brush ?? Brushes.Black, x, baseline - ascent, fmt);
            font.Dispose();
            fmt.Dispose();
            family.Dispose();
        }

        /// <summary>
        /// Each dark module becomes a filled square of scale × scale pixels. GetModule takes the
        /// column first and the row second.
        /// </summary>
        static void DrawQr(Graphics g, QrCode qr, int x, int y, int scale)
        {
            for (int row = 0; row < qr.Size; row++)
                for (int col = 0; col < qr.Size; col++)
                    if (qr.GetModule(col, row)) g.FillRectangle(Brushes.Black, x + col * scale, y + row * scale, scale, scale);
        }
        /// <summary>
        /// The checks run in order and the first match wins. Known placeholder texts give "", and
        /// known vendor prefixes map to fixed short names, so "Hewlett-Packard" becomes "HP".
        /// </summary>
        public static string CleanHersteller(string s)
        {
            s = (s ?? "").Trim();
            if (Regex.IsMatch(s, @"^(To be filled|System manufacturer|Default string|O\.E\.M)", RegexOptions.IgnoreCase)) return "";
            if (Regex.IsMatch(s, @"^Dell", RegexOptions.IgnoreCase)) return "DELL";
            if (Regex.IsMatch(s, @"^(HP|Hewlett)", RegexOptions.IgnoreCase)) return "HP";
            if (Regex.IsMatch(s, @"^ASUS", RegexOptions.IgnoreCase)) return "ASUS";
            if (Regex.IsMatch(s, @"^Micro-Star", RegexOptions.IgnoreCase)) return "MSI";
            if (Regex.IsMatch(s, @"^Gigabyte", RegexOptions.IgnoreCase)) return "GIGABYTE";
            if (Regex.IsMatch(s, @"^Microsoft", RegexOptions.IgnoreCase)) return "Microsoft";
            if (Regex.IsMatch(s, @"^Fujitsu", RegexOptions.IgnoreCase)) return "FUJITSU";
            if (Regex.IsMatch(s, @"^Acer", RegexOptions.IgnoreCase)) return "ACER";
            if (Regex.IsMatch(s, @"^Intel", RegexOptions.IgnoreCase)) return "INTEL";
            if (Regex.IsMatch(s, @"^Supermicro", RegexOptions.IgnoreCase)) return "SUPERMICRO";
            if (Regex.IsMatch(s, @"^Wortmann|^TERRA", RegexOptions.IgnoreCase)) return "TERRA";
            // Other names lose one trailing company suffix. "Samsung Electronics Co., Ltd."
            // becomes "Samsung Electronics", and "Foo Computer Inc." only loses "Inc.", giving
            // "Foo Computer".
            return Regex.Replace(s, @"\s*(Inc\.?|Corporation|Corp\.?|GmbH|Co\.,? ?Ltd\.?|Ltd\.?|Computer)\s*$", "",
                                 RegexOptions.IgnoreCase).Trim();
        }
        public static string CleanModell(string model, string hersteller)
        {
            model = (model ?? "").Trim();
            // The prefix is removed only when it is followed by a space, ignoring case. ("HP
            // EliteBook 840 Notebook PC", "HP") becomes "EliteBook 840 Notebook PC" here.
            if (hersteller != "" && model.StartsWith(hersteller + " ", StringComparison.OrdinalIgnoreCase))
                model = model.Substring(hersteller.Length).Trim();
            // One trailing form-factor word is cut off, with the longer alternatives listed first.
            // The example above becomes "EliteBook 840".
            model = Regex.Replace(model,
                        @"\s+(Notebook PC|Desktop PC|Mini PC|PC|Notebook|Laptop|Computer)$", "", RegexOptions.IgnoreCase);
            return Regex.Replace(model, @"\s{2,}", " ");    // nach einem Hersteller-Entfernen entstandene Doppelungen
        }
        public static string CleanSerial(string s)
        {
            s = (s ?? "").Trim();
            // Anything shorter than three characters, made of zeros only, or starting with one of
            // the other listed placeholder patterns, counts as having no serial.
            if (s.Length < 3 || Regex.IsMatch(s, @"^(To be filled|Default string|System Serial|None|0+$|N/A|Not Specified|O\.E\.M)",
                                              RegexOptions.IgnoreCase))
                return "";
            return s;
        }

        internal static GraphicsPath RoundRect(int x, int y, int w, int h, int r)
        {
            GraphicsPath path = new GraphicsPath();
            // Each corner arc fills a square of twice the radius. The four arcs go clockwise from
            // the top-left and are joined by straight edges when the figure closes.
            int dia = r * 2;
            path.AddArc(x, y, dia, dia, 180f, 90f);
            path.AddArc(x + w - dia, y, dia, dia, 270f, 90f);
            path.AddArc(x + w - dia, y + h - dia, dia, dia, 0f, 90f);
            path.AddArc(x, y + h - dia, dia, dia, 90f, 90f);
            path.CloseFigure();
            return path;
        }

        // Telefon‑Symbol: gefülltes Quadrat mit runden Ecken, Glyphe aus der Symbolschrift
        static void PhoneIcon(Graphics g, int x, int y, int size, bool inverted = false)
        {
            // The inverted flag swaps the colours: normally a black badge with a white glyph,
            // inverted a white badge with a black glyph.
            Brush back = inverted ? Brushes.White : Brushes.Black;
            Brush fore = inverted ? Brushes.Black : Brushes.White;
            // The corner radius is an eighth of the size and at least 2 px. For 36 px that gives 4
            // px.
            using (GraphicsPath box = RoundRect(x, y, size, size, Math.Max(2, size / 8)))
                g.FillPath(back, box);
            // The first symbol font found on the system is used, and the glyph fills 66 % of the
            // badge.
            using (Font font = new Font(HasFont("Segoe Fluent Icons") ? "Segoe Fluent Icons" : "Segoe MDL2 Assets",
                                        size * 0.66f, FontStyle.Regular, GraphicsUnit.Pixel))
            using (StringFormat fmt = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center })
            {
                TextRenderingHint old = g.TextRenderingHint;
                // The glyph alone is drawn with anti-aliasing. The previous hint is restored right
                // after, so the other text stays single-bit.
                g.TextRenderingHint = TextRenderingHint.AntiAliasGridFit;
                // The centred glyph is drawn 1 px lower inside the badge.
                g.DrawString("\uE717", font, fore, new RectangleF(x, y + 1, size, size), fmt);
                g.TextRenderingHint = old;
            }
        }

        /// <summary>
        /// Every call enumerates the installed font families and compares the names exactly, with
        /// case counting.
        /// </summary>
        static bool HasFont(string name)
        {
            using (InstalledFontCollection c = new InstalledFontCollection())
                foreach (FontFamily f in c.Families)
                    if (f.Name == name) return true;
            return false;
        }
    }
}
