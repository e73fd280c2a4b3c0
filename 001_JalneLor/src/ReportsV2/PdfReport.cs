/*
 * Static entry points that hand either a control or a paginated document, with a page orientation
 * and an optional file name, to BaseReportXPS.GeneratePDF.
 */
using System.Printing;
using System.Windows.Documents;
using System.Windows.Controls;

namespace JalneLor.ReportsV2;

internal class PdfReport : BaseReportXPS
{
    #region Public Functions
    public static void ShowReport(Control r, PageOrientation orientation = PageOrientation.Portrait, string? filename = null)
    {
        // Measure, arrange and render are invalidated so the control is laid out again before
        // generation reads it.
        r.InvalidateMeasure();
        r.InvalidateArrange();
        r.InvalidateVisual();

        BaseReportXPS.GeneratePDF(r, orientation, filename);
    }
    public static void ShowReport(IDocumentPaginatorSource r, PageOrientation orientation = PageOrientation.Portrait, string? filename = null)
    {
        BaseReportXPS.GeneratePDF(r, orientation, filename);
    }
    #endregion
}
