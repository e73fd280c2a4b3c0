/*
 * Edits a rich-text note attached to a measurement. The constructor loads the note from its saved
 * XAML. When no note exists, it builds a starting text from the worst artifact warning among the
 * HRV segments and a default file. Save and the closing prompt serialize the document back to XAML
 * and store it through Sessions.UpdateAsync. The toolbar mirrors the selection's formatting and
 * applies chosen fonts to it. Print copies the text under a report template with the measurement
 * date and client identifier and shows it as a PDF.
 */
using JalneLor.Analysis;
using JalneLor.Helpers;
using JalneLor.Model;
using JalneLor.ReportsV2;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Xps.Packaging;

namespace JalneLor.Windows
{
    /// <summary>
    /// Interaction logic for TextReport.xaml
    /// </summary>
    public partial class TextReport : Window
    {
        /// <summary>
        /// Set by Save so that Window_Closing does not ask again whether to save.
        /// </summary>
        private bool closing;

        /// <summary>
        /// Null when the parameterless constructor is used; Save, Print and closing all read it.
        /// </summary>
        internal HRPMeasurement M { get; }

        public TextReport()
        {
            InitializeComponent();
        }

        internal TextReport(HRPMeasurement m)
        {
            InitializeComponent();
            M = m;

            string? artifactMessage = null;
            try
            {
                var hrv = m.GetResults<JalneLor.Analysis.HRVResults>();
                // Picks the segment whose quality verdict has the highest numeric value and skips
                // segments without quality; for verdicts 0, 2 and 1 it picks the 2.
                var worstQuality = hrv?.Segments?
                    .Where(x => x.Quality != null)
                    .OrderByDescending(x => (int)x.Quality!.Verdict)
                    .FirstOrDefault()?.Quality;
                artifactMessage = worstQuality?.EvaluatorNote;
            }
            catch
            {
                // Non-critical: if we can't read quality info, just don't show the artifact hint
            }

            // The help button is shown only when that worst segment has an evaluator note.
            btnHelpArtifacts.Visibility = artifactMessage != null ? Visibility.Visible : Visibility.Collapsed;

            if (!string.IsNullOrEmpty(m.Note))
            {
                // Note holds a FlowDocument serialized by XamlWriter in Save or on closing, so it
                // is parsed back as one.
                txtText.Document = (FlowDocument)XamlReader.Parse(m.Note);
            }
            else
            {
                string text = "";
                // Only this analysis type gets default text, read from a path relative to the
                // working directory; other types start with an empty paragraph.
                if (m.Analysis == HRPDefaultAnalysis.HRV_L_S_L)
                {
                    text = System.IO.File.ReadAllText("Texty\\Hrv_Orto.txt");
                }
                if (artifactMessage != null)
                {
                    // Added before the default text, and only when no note has been saved; a saved
                    // note already contains whatever text was kept.
                    txtText.Document.Blocks.Add(new Paragraph(new Run(artifactMessage) { FontStyle = FontStyles.Italic }));
                }
                txtText.Document.Blocks.Add(new Paragraph(new Run(text)));
            }

            cmbFontFamily.ItemsSource = Fonts.SystemFontFamilies.OrderBy(f => f.Source);
            // Preset sizes; cmbFontSize_TextChanged also accepts any other positive number typed
            // in.
            cmbFontSize.ItemsSource = new List<double>() { 8, 9, 10, 11, 12, 14, 16, 18, 20, 22, 24, 26, 28, 36, 48, 72 };
        }

        private void btnHelpArtifacts_Click(object sender, RoutedEventArgs e)
        {
            BTFiles.Open("doc", "BodyTest - editace artefaktu HRV.pdf");
        }

        private void txtText_TextChanged(object sender, TextChangedEventArgs e)
        {

        }

        private async void btnSave_Click(object sender, RoutedEventArgs e)
        {
            M.Note = XamlWriter.Save(txtText.Document);
            await Model.Sessions.UpdateAsync(M);
            closing = true;
            Close(); 
        }


        private void rtbEditor_SelectionChanged(object sender, RoutedEventArgs e)
        {

            // GetPropertyValue returns UnsetValue when the selection mixes values, which leaves
            // the toggle unchecked.
            object temp = txtText.Selection.GetPropertyValue(Inline.FontWeightProperty);
            btnBold.IsChecked = (temp != DependencyProperty.UnsetValue) && (temp.Equals(FontWeights.Bold));

            temp = txtText.Selection.GetPropertyValue(Inline.FontStyleProperty);
            btnItalic.IsChecked = (temp != DependencyProperty.UnsetValue) && (temp.Equals(FontStyles.Italic));

            temp = txtText.Selection.GetPropertyValue(Inline.TextDecorationsProperty);
            btnUnderline.IsChecked = (temp != DependencyProperty.UnsetValue) && (temp.Equals(TextDecorations.Underline));

            // Setting these controls raises their change handlers, which apply the same value back
            // to the selection. For a mixed size the text becomes the name of UnsetValue, which
            // does not parse as a number, so nothing is applied.
            temp = txtText.Selection.GetPropertyValue(Inline.FontFamilyProperty);
            cmbFontFamily.SelectedItem = temp;

            temp = txtText.Selection.GetPropertyValue(Inline.FontSizeProperty);
            cmbFontSize.Text = temp.ToString();

        }

        private void cmbFontFamily_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (cmbFontFamily.SelectedItem != null)
                txtText.Selection.ApplyPropertyValue(Inline.FontFamilyProperty, cmbFontFamily.SelectedItem);
        }

        private void cmbFontSize_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Zero, negative and non-numeric entries are ignored.
            if (double.TryParse(cmbFontSize.Text, out double size) && size > 0)
                txtText.Selection.ApplyPropertyValue(Inline.FontSizeProperty, size);
        }

        private void btnPrint_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The round trip through XAML makes a separate copy, so the blocks moved into the
                // template are not taken out of the editor.
                string xamlString = XamlWriter.Save(txtText.Document);

                // Parse it back into a FlowDocument
                FlowDocument editedDoc = (FlowDocument)XamlReader.Parse(xamlString);

                FlowDocument templateDoc = (FlowDocument)Application.LoadComponent(new Uri("/JalneLor;component/ReportsV2/Text/SolvaRia.xaml", UriKind.Relative));
                // Formatted with the current culture as a two-digit day, full month name and
                // four-digit year.
                string date = M.Time.ToString("dd. MMMM yyyy");
                // When there is no client identifier, the line ends with the comma after the date.
                string id = Sessions.Client?.PrivateData?.Identifier ?? null!;
                templateDoc.Blocks.Add(new Paragraph(new Run($"{date}, {id}")));

                // ToList takes a snapshot of the blocks before they are added to the template.
                templateDoc.Blocks.AddRange(editedDoc.Blocks.ToList());

                PdfReport.ShowReport(templateDoc, System.Printing.PageOrientation.Portrait, M.GetPdfName("TXT"));
            }
            catch (Exception ex)
            {
                // Failures are only logged; the user sees no message.
                Errors.Log("Print report", ex);
            }

        }

        private async void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // Closing is never cancelled here: No discards the edits, and Yes stores them while
            // the window goes on closing.
            if (!closing)
            {
                if (MessageBox.Show("Uložit text?", "Uložit", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
                {
                    M.Note = XamlWriter.Save(txtText.Document);
                    await Model.Sessions.UpdateAsync(M);
                }
            }
        }
    }
}
