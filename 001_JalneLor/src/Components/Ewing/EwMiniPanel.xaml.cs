/*
 * Fills a small panel for one of three autonomic tests. Each Update method clears the result rows,
 * sets the title text and colour, and shows only that test's icon. It then looks up the segment
 * labelled EW1, EW2 or EW3 in the results and adds one EwResultLine for each extra value. Each
 * call replaces what the previous one showed.
 */
using JalneLor.Analysis;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace JalneLor.Components.Ewing
{
    /// <summary>
    /// Interakční logika pro EwMiniPanel.xaml
    /// </summary>
    public partial class EwMiniPanel : UserControl
    {
        public EwMiniPanel()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Shows the deep-breathing values taken from the first segment labelled EW1, not from s.
        /// Each value is formatted to one decimal place, so 1.26 shows as 1.3.
        /// </summary>
        internal void UpdateDeepBreath(HRVResults results, HrvSegment s, SolidColorBrush b)
        {
            // Clearing first stops rows from an earlier call piling up when the same panel is
            // reused for another test.
            dataPanel.Children.Clear();
            txtTitle.Text = "Hluboké dýchání";
            txtTitle.Foreground = b;
            iconDeep.Visibility = Visibility.Visible;
            iconOrto.Visibility = Visibility.Collapsed;
            iconValsava.Visibility = Visibility.Collapsed;

            // FirstOrDefault gives null when no segment has this label, and the null-conditional
            // then leaves ewExtras null, so no rows are added.
            var ei = results.Segments.FirstOrDefault(x => x.Label == "EW1");
            var ewExtras = ei?.OtherResults;
            // Rows are added only for a non-empty set of extras, which is then read by key and
            // must hold both I-E and I/E.
            if (ewExtras != null && ewExtras.Count > 0)
            {
                this.dataPanel.Children.Add(new EwResultLine("Koeficient I-E", $"{ewExtras["I-E"]:F1}"));
                this.dataPanel.Children.Add(new EwResultLine("Koeficient I/E", $"{ewExtras["I/E"]:F1}"));
            }
        }

        internal void UpdateOrtostatic(HRVResults results, HrvSegment s, SolidColorBrush b)
        {
            dataPanel.Children.Clear();
            txtTitle.Text = "Ortostatický test";
            txtTitle.Foreground = b;
            iconDeep.Visibility = Visibility.Collapsed;
            iconOrto.Visibility = Visibility.Visible;
            iconValsava.Visibility = Visibility.Collapsed;
            var ei = results.Segments.FirstOrDefault(x => x.Label == "EW3");
            var ewExtras = ei?.OtherResults;
            if (ewExtras != null && ewExtras.Count > 0)
            {
                // Prefers the RR-interval ratio and falls back to the heart-rate ratio, labelled
                // TF, when that key is absent, so exactly one row is added.
                if (ewExtras.ContainsKey("RRmax/RRmin"))
                    this.dataPanel.Children.Add(new EwResultLine("RR max / RR min", $"{ewExtras["RRmax/RRmin"]:F1}"));
                else
                    this.dataPanel.Children.Add(new EwResultLine("TF max / TF min", $"{ewExtras["HRmax/HRmin"]:F1}"));
            }
        }

        internal void UpdateValsava(HRVResults results, HrvSegment s, SolidColorBrush b)
        {
            dataPanel.Children.Clear();
            txtTitle.Text = "Valsalvův manévr";
            txtTitle.Foreground = b;
            iconDeep.Visibility = Visibility.Collapsed;
            iconOrto.Visibility = Visibility.Collapsed;
            iconValsava.Visibility = Visibility.Visible;
            // The Valsalva result comes from the EW2 segment and produces a single VR row.
            var ei = results.Segments.FirstOrDefault(x => x.Label == "EW2");
            var ewExtras = ei?.OtherResults;
            if (ewExtras != null && ewExtras.Count > 0)
            {
                this.dataPanel.Children.Add(new EwResultLine("VR", $"{ewExtras["VR"]:F1}"));
            }
        }
    }
}
