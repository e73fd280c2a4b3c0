/*
 * Merges several XPS files into one new file by writing every fixed page of each source, in list
 * order, through one batched visuals collator; AddXPSDocument needs a collator between
 * BeginBatchWrite and EndBatchWrite.
 */
using System.Collections.Generic;
using System.IO.Packaging;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Documents.Serialization;
using System.Windows.Media;
using System.Windows.Xps.Packaging;

namespace JalneLor.ReportsV2
{
    class XpsTools
    {
        public static void CreateXPSStreamPages(string targetDocument, List<string> list)
        {
            // FileMode.Create overwrites any existing target.
            Package package = Package.Open(targetDocument, System.IO.FileMode.Create);

            XpsDocument xpsdoc = new XpsDocument(package);

            SerializerWriterCollator collator = XpsDocument.CreateXpsDocumentWriter(xpsdoc).CreateVisualsCollator();
            // Batch mode makes each Write add a page to the same output document.
            collator.BeginBatchWrite();
            foreach (var file in list)
            {
                AddXPSDocument(file, collator);
            }
            collator.EndBatchWrite();
            package.Close();
        }

        public static void AddXPSDocument(string sourceDocument, SerializerWriterCollator collator)
        {
            XpsDocument sourcexpsd = new XpsDocument(sourceDocument, System.IO.FileAccess.Read);

            FixedDocumentSequence sourcefds = sourcexpsd.GetFixedDocumentSequence();

            foreach (DocumentReference docref in sourcefds.References)
            {
                // False loads the document without forcing a reload.
                FixedDocument fd = docref.GetDocument(false);
                foreach (PageContent pc in fd.Pages)
                {
                    FixedPage fp = pc.GetPageRoot(false);
                    double w = fp.Width;
                    double h = fp.Height;
                    Size canvssize = new Size(w, h);
                    fp.Width = w;
                    fp.Height = h;
                    // Measuring and arranging at the page's own size lays out the page before it
                    // is written.
                    fp.Measure(canvssize);
                    fp.Arrange(new Rect(new Point(), canvssize));
                    // One wrapped visual per source page gives one output page for each.
                    ContainerVisual page = new ContainerVisual();
                    page.Children.Add(fp);
                    collator.Write(page);
                }
            }
            sourcexpsd.Close();
        }
    }
}
