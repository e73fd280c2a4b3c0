// Stands in for Syncfusion.XPS.XPSToPdfConverter (paid, not to be used): WPF opens the XPS and renders each page to a
// bitmap, PDFsharp writes each bitmap as a PDF page of the page's size. Runs on the WPF (STA) thread, as the callers do.
using System;
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Xps.Packaging;
using PdfSharp.Drawing;
using PdfSharp.Pdf;

namespace Syncfusion.XPS
{
    public class XPSToPdfConverter
    {
        private const double Dpi = 200;

        public Syncfusion.Pdf.PdfDocument Convert(byte[] xps)
        {
            string file = Path.GetTempFileName();
            File.WriteAllBytes(file, xps);
            try
            {
                var pdf = new PdfDocument();
                using (var xpsDocument = new XpsDocument(file, FileAccess.Read))
                {
                    var paginator = xpsDocument.GetFixedDocumentSequence().DocumentPaginator;
                    for (int i = 0; i < paginator.PageCount; i++)
                    {
                        using (var page = paginator.GetPage(i))
                        {
                            AddPage(pdf, page.Visual, page.Size);
                        }
                    }
                }
                return new Syncfusion.Pdf.PdfDocument(pdf);
            }
            finally
            {
                File.Delete(file);
            }
        }

        private static void AddPage(PdfDocument pdf, Visual visual, Size size)
        {
            // WPF sizes are in 1/96 inch, PDF sizes in points (1/72 inch).
            var bitmap = new RenderTargetBitmap((int)Math.Ceiling(size.Width * Dpi / 96), (int)Math.Ceiling(size.Height * Dpi / 96),
                Dpi, Dpi, PixelFormats.Pbgra32);
            var background = new DrawingVisual();
            using (var dc = background.RenderOpen())
            {
                dc.DrawRectangle(Brushes.White, null, new Rect(size));
            }
            bitmap.Render(background);
            bitmap.Render(visual);

            var encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(new FormatConvertedBitmap(bitmap, PixelFormats.Bgr24, null, 0)));
            using (var png = new MemoryStream())
            {
                encoder.Save(png);
                png.Position = 0;
                var pdfPage = pdf.AddPage();
                pdfPage.Width = XUnit.FromPoint(size.Width * 72 / 96);
                pdfPage.Height = XUnit.FromPoint(size.Height * 72 / 96);
                using (var gfx = XGraphics.FromPdfPage(pdfPage))
                using (var image = XImage.FromStream(png))
                {
                    gfx.DrawImage(image, 0, 0, pdfPage.Width.Point, pdfPage.Height.Point);
                }
            }
        }
    }
}
