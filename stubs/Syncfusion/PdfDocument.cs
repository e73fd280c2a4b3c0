// Stands in for Syncfusion.Pdf.PdfDocument (paid, not to be used): the PDF that XPSToPdfConverter made, written by
// PDFsharp.
using System.IO;

namespace Syncfusion.Pdf
{
    public class PdfDocument
    {
        private readonly PdfSharp.Pdf.PdfDocument document;

        internal PdfDocument(PdfSharp.Pdf.PdfDocument document)
        {
            this.document = document;
        }

        public void Save(Stream stream)
        {
            document.Save(stream, false);
        }

        public void Close(bool completely)
        {
            document.Dispose();
        }
    }
}
