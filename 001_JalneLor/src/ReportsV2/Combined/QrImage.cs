using System.Windows.Media.Imaging;
using QRCoder;

namespace JalneLor.ReportsV2.Combined
{
    /// <summary>QR kód textu (odkazu) jako obrázek pro report.</summary>
    internal static class QrImage
    {
        internal static BitmapSource Create(string text, int pixelsPerModule, QRCodeGenerator.ECCLevel level)
        {
            using var generator = new QRCodeGenerator();
            using var data = generator.CreateQrCode(text, level);
            using var png = new PngByteQRCode(data);
            return Helpers.Images.BytesToImage(png.GetGraphic(pixelsPerModule));
        }
    }
}
