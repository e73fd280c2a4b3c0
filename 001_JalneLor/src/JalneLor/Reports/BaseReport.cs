/*
 * Builds HTML report text from templates embedded in the assembly and chooses where finished PDFs
 * go. PrepareBaseReport reads a named template with GetResourceString, passes it through FixHtml,
 * then fills the placeholders with session, client and logo data. The logo is inlined as a base64
 * PNG through ToHTMLImage. Resources are read from the assembly that contains MainWindow, under
 * the "JalneLor.Reports." prefix.
 */
using System;
using System.Drawing.Imaging;
using System.IO;
using System.Windows;

namespace JalneLor.Reports
{
    class BaseReport
    {

        internal static string GetPDFLocation(string name)
        {
            string temp = Path.Combine(BTModel.AppDataFolder(), "reports");
            // CreateDirectory does nothing if the folder exists, so every call can safely ensure
            // the reports folder before a path into it is returned.
            Directory.CreateDirectory(temp);
            return Path.Combine(temp, name + ".pdf");
        }

        internal static string GetResourceString(string name)
        {
            string retval;
            using (System.IO.StreamReader reader = new System.IO.StreamReader(typeof(MainWindow).Assembly.GetManifestResourceStream("JalneLor.Reports." + name)))
            {
                retval = reader.ReadToEnd();
            }
            return retval;
        }

        internal static string GetResourceImageBase64(string name)
        {
            string retval;
            using (System.IO.BinaryReader binary = new System.IO.BinaryReader(typeof(MainWindow).Assembly.GetManifestResourceStream("JalneLor.Reports." + name)))
            {
                // The whole resource stream is read at once, with its length cast to int.
                retval = Convert.ToBase64String(binary.ReadBytes((int)binary.BaseStream.Length));
            }
            return retval;
        }

        internal static string FixHtml(string html)
        {
            // Returns the input unchanged.
            return html;
        }

        internal static string ToHTMLImage(string imageB64, double Width = 6)
        {
            // Width is formatted with F0, so 6.4 becomes "6" and the style reads max-width:6cm.
            return $@"<img style='max-width:{Width:F0}cm;height:auto;' src=""data:image/png;base64, {imageB64}"" />";
        }

        internal static string ToHTMLImage(byte[] image, double Width = 6)
        {
            return $@"<img style='max-width:{Width:F0}cm;height:auto;' src=""data:image/png;base64, {Convert.ToBase64String(image)}"" />";
        }

        internal static string PrepareBaseReport(string name, Client c,Session s)
        {
            string html = GetResourceString(name);
            html = FixHtml(html);

            // The replacements run in order. A null client gives an empty name, and a null
            // identifier or note gives empty text. Line breaks in the notes become <br/>.
            return html.Replace("{date}", $"{s.Date:dd.MM.yyyy HH:mm}")
                       .Replace("{name}", (c?.PrivateData?.Identifier ?? ""))
                       .Replace("{id}", (s.Identifier??""))
                       .Replace("{notes}", (s.Note??"").Replace(Environment.NewLine, "<br/>"))
                       .Replace("{nplogo}", ToHTMLImage(GetResourceImageBase64("logoNP.png")));
        }

    }
}
