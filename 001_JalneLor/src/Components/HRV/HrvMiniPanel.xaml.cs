/*
 * Draws one HRV segment as two bars, LF and HF, scaled against the larger of the result-wide LF
 * and HF maxima. It also prints HF, LF, their sum as total power, and the LF/HF ratio.
 */
using MathNet.Numerics.Statistics;
using JalneLor.Analysis;
using System;
using System.Windows.Controls;
using System.Windows.Media;

namespace JalneLor.Components.HRV
{
    /// <summary>
    /// Interakční logika pro HrvMiniPanel.xaml
    /// </summary>
    public partial class HrvMiniPanel : UserControl
    {
        /// <summary>
        /// Bar height at full scale: the segment whose LF or HF equals the larger maximum gets a
        /// bar 164 high.
        /// </summary>
        private const double H = 164;

        public HrvMiniPanel()
        {
            InitializeComponent();
        }

        internal void Update(HRVResults results, HrvSegment s, string label, SolidColorBrush lcolor)
        {
            // Výšky sloupců proporcionální k maximu
            double maxLF = results.MaxLF;
            double maxHF = results.MaxHF;
            double maxValue = Math.Max(maxLF, maxHF);

            // A null segment counts as zero power and gets zero-height bars. For example, LF 500
            // against a maximum of 1000 gives 0.5 × 164 = 82.
            double pLF = (s?.LF ?? 0.0) / maxValue;
            double pHF = (s?.HF ?? 0.0) / maxValue;

            rectLF.Height = pLF * H;
            rectHF.Height = pHF * H;

            txtTitle.Foreground = lcolor;
            txtTitle.Text = label;
            txtTP.Text = $"{(s?.HF ?? 0.0) + (s?.LF ?? 0.0):F0} ms²";
            // A null segment leaves these interpolations empty, so only the unit or nothing shows,
            // unlike the total above, which falls back to 0.
            txtHF.Text = $"{s?.HF:F0} ms²";
            txtLF.Text = $"{s?.LF:F0} ms²";
            txtLFHF.Text = $"{s?.Ratio_LF_HF:F1}";
        }
    }
}
