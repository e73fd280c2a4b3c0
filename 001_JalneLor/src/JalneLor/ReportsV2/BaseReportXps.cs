using System.IO;
using System.Printing;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Xps.Packaging;

namespace JalneLor.ReportsV2
{
    partial class BaseReportXPS
    {
        // A4 v DIP (96 dpi)
        private const double A4Width = 793.7007874015748;
        private const double A4Height = 1122.51968503937;

        /// <summary>Rozvrhne report na stránku A4 (report se nikdy nezobrazuje) a zapíše ho jako XPS; vrací cestu k souboru.</summary>
        protected static string GetXPS(Control content, PageOrientation orientation = PageOrientation.Portrait)
        {
            Size page = A4(orientation);
            content.Measure(page);
            content.Arrange(new Rect(page));
            content.UpdateLayout();
            return GetXPS_File(content, orientation);
        }

        /// <summary>Rozdělí dokument na stránky A4 a zapíše ho jako XPS; vrací cestu k souboru.</summary>
        protected static string GetXPS(IDocumentPaginatorSource content, PageOrientation orientation = PageOrientation.Portrait)
        {
            Size page = A4(orientation);
            if (content is FlowDocument flow)
            {
                flow.PageWidth = page.Width;
                flow.PageHeight = page.Height;
                flow.ColumnWidth = page.Width;
            }
            DocumentPaginator paginator = content.DocumentPaginator;
            paginator.PageSize = page;
            string file = Path.GetTempFileName() + ".xps";
            using (XpsDocument doc = new XpsDocument(file, FileAccess.ReadWrite))
            {
                XpsDocument.CreateXpsDocumentWriter(doc).Write(paginator, Ticket(orientation));
                doc.Close();
            }
            return file;
        }

        private static Size A4(PageOrientation orientation)
        {
            return orientation == PageOrientation.Landscape || orientation == PageOrientation.ReverseLandscape
                ? new Size(A4Height, A4Width)
                : new Size(A4Width, A4Height);
        }

        private static PrintTicket Ticket(PageOrientation orientation)
        {
            return new PrintTicket
            {
                PageBorderless = PageBorderless.Borderless,
                PageOrientation = orientation,
                PageMediaSize = new PageMediaSize(PageMediaSizeName.ISOA4),
                CopyCount = 1,
                OutputQuality = OutputQuality.High,
                TrueTypeFontMode = TrueTypeFontMode.Automatic
            };
        }
    }
}
