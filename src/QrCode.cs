/*
 * The QR code that the label layouts draw: Encode hands the text on to the QR code generator package,
 * Size gives the modules per side, and the indexer takes the column first and the row second.
 */
using Qr = Net.Codecrete.QrCodeGenerator.QrCode;

namespace NiimbotBt
{
    public enum QrEcc { M }

    public sealed class QrCode
    {
        readonly Qr _qr;
        QrCode(Qr qr) { _qr = qr; }

        public static QrCode Encode(string text, QrEcc ecc) { return new QrCode(Qr.EncodeText(text, Qr.Ecc.Medium)); }

        public int Size { get { return _qr.Size; } }

        public bool this[int col, int row] { get { return _qr.GetModule(col, row); } }
    }
}
