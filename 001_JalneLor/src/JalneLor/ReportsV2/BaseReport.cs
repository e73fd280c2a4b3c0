/*
 * Prints WPF content to an XPS file and converts it to a PDF that the shell then opens.
 * GeneratePDF runs this pipeline: GetXPS produces the XPS path, XPS2PDF writes the PDF, then the
 * PDF is started with its associated viewer without waiting for it. The PDF is built by a
 * Syncfusion converter shared by all calls. XPS2PDF_GS converts the same input through an external
 * Ghostscript XPS executable instead. The resource helpers read embedded templates and images
 * under the "JalneLor.Reports." prefix.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Printing;
using System.Text;
using System.Threading;
using System.Windows.Documents;
using System.Windows.Documents.Serialization;
using System.Windows.Xps;
using System.Windows.Xps.Packaging;
using Syncfusion.Pdf;
using Syncfusion.XPS;

namespace JalneLor.ReportsV2
{
    partial class BaseReportXPS
    {

        /// <summary>
        /// Relative folder, resolved against the current directory, that holds the gxpswin
        /// executables started by XPS2PDF_GS.
        /// </summary>
        private static string utilitiesPath = "tools";
        /// <summary>
        /// One static converter instance is reused by every XPS2PDF call.
        /// </summary>
        static readonly XPSToPdfConverter converter = new XPSToPdfConverter();



        /// <summary>
        /// Passes no filename, so the PDF is named after the temporary XPS file.
        /// </summary>
        public static void Show(System.Windows.Controls.Control c, PageOrientation orientation = PageOrientation.Portrait)
        {
            GeneratePDF(c, orientation);
        }

         
        protected static void GeneratePDF(IDocumentPaginatorSource content, PageOrientation orientation = PageOrientation.Portrait, string filename = null)
        {
            // A null filename makes XPS2PDF derive the PDF path from the XPS path; any other name
            // is placed in the temp folder.
            string xpsFile = GetXPS(content, orientation);
            string file = XPS2PDF(xpsFile, filename);

            Thread.Sleep(100);
            Process proc = new Process()
            {
                StartInfo = new ProcessStartInfo(file)
                {
                    UseShellExecute = true
                }
            };
            // The viewer process is started and left running; this method does not wait for it.
            proc.Start();
        }

        protected static void GeneratePDF(System.Windows.Controls.Control content, PageOrientation orientation = PageOrientation.Portrait, string filename = null)
        {
            string xpsFile = GetXPS(content, orientation);
            string file = XPS2PDF(xpsFile, filename);
            Thread.Sleep(100);

            Process proc = new Process()
            {
                StartInfo = new ProcessStartInfo(file)
                {
                    UseShellExecute = true
                }
            };

            proc.Start();
        }


        protected static string GetXPS_File(System.Windows.Controls.Control content, PageOrientation orientation = PageOrientation.Portrait)
        {
            // The path ends in ".tmp.xps", for example tmpA1B2.tmp.xps in the temp folder.
            string file = Path.GetTempFileName() + ".xps";

            using (XpsDocument doc = new XpsDocument(file, System.IO.FileAccess.ReadWrite))
            {
                XpsDocumentWriter writer = XpsDocument.CreateXpsDocumentWriter(doc);

                // The ticket asks for one borderless A4 copy at high quality in the chosen
                // orientation.
                PrintTicket ticket = new PrintTicket();
                ticket.PageBorderless = PageBorderless.Borderless;
                ticket.PageOrientation = orientation;
                ticket.PageMediaSize = new PageMediaSize(PageMediaSizeName.ISOA4);
                ticket.CopyCount = 1;
                ticket.OutputQuality = OutputQuality.High;
                ticket.TrueTypeFontMode = TrueTypeFontMode.Automatic;
                writer.Write(content, ticket);
                doc.Close();
            }

            return file;
        }




        protected static string XPS2PDF(byte[] xps, string filename = null)
        {
            // The ?? binds before nothing else, so a given filename is used exactly as passed,
            // with no ".pdf" added. Only the random fallback name gets the extension.
            string pdf_file = Path.Combine(Path.GetTempPath(), filename ?? Path.GetRandomFileName() + ".pdf");

            // Any existing file at the target path is removed before writing.
            if (File.Exists(pdf_file))
                File.Delete(pdf_file);


            PdfDocument doc = converter.Convert(xps);
            using (MemoryStream stream = new MemoryStream())
            {
                // The document is saved to memory and closed. Only afterwards are the buffered
                // bytes written to disk.
                doc.Save(stream);
                doc.Close(true);

                File.WriteAllBytes(pdf_file, stream.ToArray());
                return pdf_file;

            }
        }

        protected static string XPS2PDF(string xpsFile, string filename = null)
        {

            // Every ".xps" in the path is replaced, so tmpA1B2.tmp.xps becomes tmpA1B2.tmp.pdf.
            string pdf_file = filename != null ? Path.Combine(Path.GetTempPath(), filename) : xpsFile.Replace(".xps", ".pdf");

            if (File.Exists(pdf_file))
                File.Delete(pdf_file);

           
            PdfDocument doc = converter.Convert(File.ReadAllBytes(xpsFile));
            using (MemoryStream stream = new MemoryStream())
            {
                doc.Save(stream);
                doc.Close(true);

                File.WriteAllBytes(pdf_file, stream.ToArray());
                // The source XPS is deleted only after the PDF bytes are written. If a step above
                // throws, the XPS file remains.
                File.Delete(xpsFile);

                return pdf_file;

            }
            
        
        }


        /// <summary>
        /// Converts through an external Ghostscript process, choosing the 64-bit or 32-bit gxpswin
        /// executable to match the OS. It returns the same path rule as XPS2PDF(string).
        /// </summary>
        protected static string XPS2PDF_GS(string xpsFile, string filename = null)
        {

            string pdf_file = filename != null ? Path.Combine(Path.GetTempPath(), filename) : xpsFile.Replace(".xps", ".pdf");

            ProcessStartInfo startInfo = new ProcessStartInfo()
            {
                WorkingDirectory = Environment.CurrentDirectory,
                FileName = Environment.Is64BitOperatingSystem ? utilitiesPath + "\\gxpswin64.exe" : utilitiesPath + "\\gxpswin32.exe",
                CreateNoWindow = true,
                UseShellExecute = false,
                RedirectStandardError = true
            };
            // NOPAUSE and BATCH make Ghostscript run without prompts and exit when done. SAFER
            // restricts its file access, and pdfwrite selects PDF output. ArgumentList quotes each
            // entry separately, so paths with spaces stay intact.
            startInfo.ArgumentList.Add("-dNOPAUSE");
            startInfo.ArgumentList.Add("-dBATCH");
            startInfo.ArgumentList.Add("-dSAFER");
            startInfo.ArgumentList.Add($"-sOutputFile={pdf_file}");
            startInfo.ArgumentList.Add("-sDEVICE=pdfwrite");
            startInfo.ArgumentList.Add(xpsFile);

            Process result = Process.Start(startInfo);

            try
            {
                result.WaitForExit();
                // A nonzero exit code becomes an exception carrying Ghostscript's standard error
                // text. The process is disposed either way.
                if (result.ExitCode != 0)
                {
                    throw new Exception(result.StandardError.ReadToEnd());
                }                
            }
            finally
            {
                if (result != null)
                {
                    result.Dispose();
                }
            }
            return pdf_file;
        }

        /// <summary>
        /// Puts name.pdf in the app-data "reports" folder, creating the folder if it is absent.
        /// </summary>
        protected static string GetPDFLocation(string name)
        {
            string temp = Path.Combine(BTModel.AppDataFolder(), "reports");
            Directory.CreateDirectory(temp);
            return Path.Combine(temp, name + ".pdf");
        }

        protected static string GetResourceString(string name)
        {
            string retval;
            using (System.IO.StreamReader reader = new System.IO.StreamReader(typeof(MainWindow).Assembly.GetManifestResourceStream("JalneLor.Reports." + name)))
            {
                retval = reader.ReadToEnd();
            }
            return retval;
        }

        protected static string GetResourceImageBase64(string name)
        {
            string retval;
            using (System.IO.BinaryReader binary = new System.IO.BinaryReader(typeof(MainWindow).Assembly.GetManifestResourceStream("JalneLor.Reports." + name)))
            {
                retval = Convert.ToBase64String(binary.ReadBytes((int)binary.BaseStream.Length));
            }
            return retval;
        }
    }
}
