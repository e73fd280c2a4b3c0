/*
 * Exports a report control at a fixed A4 size without showing a window. Both public methods call
 * LayoutA4 first, so Measure and Arrange have run at A4 size before output. The PDF path asks
 * BaseReportXPS for an XPS file of the control, converts it with Syncfusion and writes the bytes
 * to disk. The PNG path paints the control over a white background into a bitmap whose pixel size
 * follows the requested dpi, then encodes it.
 */
using System;
using System.IO;
using System.Printing;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Syncfusion.Pdf;

namespace JalneLor.ReportsV2;

/// <summary>
/// Export a report control to PDF or PNG at a fixed A4 size.
/// </summary>
public static class ReportExport
{
    // A4 expressed in DIPs (96 dpi).
    private const double A4WidthDip = 793.7007874015748;
    /// <summary>
    /// 210 × 297 mm at 96 dpi gives 210/25.4×96 = 793.70 and 297/25.4×96 = 1122.52 DIPs.
    /// </summary>
    private const double A4HeightDip = 1122.51968503937;

    /// <summary>Measure/arrange the report at the fixed A4 dip size without showing a window.</summary>
    public static void LayoutA4(Control report)
    {
        // UpdateLayout makes the measure and arrange pass finish at once, so the rendering or XPS
        // step that follows sees final positions.
        var s = new Size(A4WidthDip, A4HeightDip);
        report.Measure(s);
        report.Arrange(new Rect(s));
        report.UpdateLayout();
    }

    public static void SavePdf(Control report, string path, PageOrientation orientation = PageOrientation.Portrait)
    {
        LayoutA4(report);
        Impl.SavePdf(report, path, orientation);
    }

    public static void SavePng(Control report, string path, double dpi = 150)
    {
        LayoutA4(report);
        // DIPs scale by dpi/96, so at 150 dpi the size is round(1240.16) = 1240 by round(1753.94)
        // = 1754 pixels.
        int pw = (int)Math.Round(A4WidthDip * dpi / 96.0);
        int ph = (int)Math.Round(A4HeightDip * dpi / 96.0);

        var rtb = new RenderTargetBitmap(pw, ph, dpi, dpi, PixelFormats.Pbgra32);

        var dv = new DrawingVisual();
        using (DrawingContext dc = dv.RenderOpen())
        {
            // Opaque white background.
            dc.DrawRectangle(Brushes.White, null, new Rect(0, 0, A4WidthDip, A4HeightDip));
            // The VisualBrush paints the report onto the A4 rectangle over the white one, so
            // transparent areas come out white in the PNG.
            dc.DrawRectangle(
                new VisualBrush(report),
                null, new Rect(0, 0, A4WidthDip, A4HeightDip));
        }
        rtb.Render(dv);

        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(rtb));
        // File.Create overwrites any existing file at the path.
        using (FileStream fs = File.Create(path))
            encoder.Save(fs);
    }

    private class Impl : BaseReportXPS
    {
        /// <summary>
        /// Reads the XPS file whose path GetXPS returns for the control and orientation.
        /// </summary>
        internal static void SavePdf(Control report, string path, PageOrientation orientation)
        {
            // Convert the report's XPS to PDF and write it directly to disk.
            byte[] content = File.ReadAllBytes(BaseReportXPS.GetXPS(report, orientation));

            var dir = Path.GetDirectoryName(Path.GetFullPath(path));
            // GetDirectoryName gives null for a root path, and the check skips directory creation
            // in that case.
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);

            Syncfusion.XPS.XPSToPdfConverter converter = new Syncfusion.XPS.XPSToPdfConverter();
            PdfDocument doc = converter.Convert(content);
            using var ms = new MemoryStream();
            // The PDF is saved to memory and closed before File.WriteAllBytes writes it,
            // overwriting any existing file.
            doc.Save(ms);
            doc.Close(true);
            File.WriteAllBytes(path, ms.ToArray());
        }
    }
}
