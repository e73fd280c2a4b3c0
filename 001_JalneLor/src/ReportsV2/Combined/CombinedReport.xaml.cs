/*
 * Builds a one-page WPF summary report for one client from a CombinedReportData, filling up to
 * three sections: body composition (BIA), heart rate variability (HRV) and hand-grip dynamometry
 * (DYN). The constructor stores Data first, because every later step reads Data.Subject and the
 * HasBia/HasHrv/HasDyn flags. It calls InitializeComponent before touching any named element, then
 * fills the header and sizes the grid rows, then fills each section that is present, and finally
 * writes the footer. Section fillers either write text and ItemsSource lists into plots already
 * defined in XAML, or build whole OxyPlot models through the shared SmallModel and SmallAxis
 * helpers. All numbers and dates are formatted with the one Czech culture field.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using JalneLor.ReportsV2.Trendy;
using OxyPlot;
using OxyPlot.Annotations;
using OxyPlot.Axes;
using OxyPlot.Series;

namespace JalneLor.ReportsV2.Combined
{
    /// <summary>
    /// Souhrnný report jednoho klienta (BIA / HRV / DYN) — jedna WPF stránka.
    /// Rozvržení (výšky řádků sekcí) se dopočítá podle toho, které sekce jsou přítomné.
    /// </summary>
    public partial class CombinedReport : UserControl
    {
        /// <summary>
        /// Shared by F, DateNote and every date string, so decimals use a comma and month names are
        /// Czech; for example F(2.5, 1) yields "2,5".
        /// </summary>
        static readonly CultureInfo Cs = CultureInfo.GetCultureInfo("cs-CZ");

        /// <summary>
        /// Accent colours handed to the three body-composition figures in FillBia, one per
        /// quantity.
        /// </summary>
        static readonly Color ColFat = Color.FromRgb(250, 156, 6);
        static readonly Color ColMuscle = Color.FromRgb(255, 78, 47);
        static readonly Color ColWater = Color.FromRgb(35, 148, 204);

        /// <summary>
        /// Get-only and set once in the constructor; every Fill and Build method reads subject
        /// details from here rather than from its own argument.
        /// </summary>
        public CombinedReportData Data { get; }

        public CombinedReport(CombinedReportData data, BitmapSource qrImage, BitmapSource practiceLogo, string clientLine)
        {
            // The null check runs before InitializeComponent, so a missing data object fails fast
            // with ArgumentNullException and no element is created.
            Data = data ?? throw new ArgumentNullException(nameof(data));
            InitializeComponent();
            FillHeader(qrImage, practiceLogo, clientLine);
            // Runs before the fillers and depends only on the Has* flags, so absent sections are
            // collapsed even though their Fill method is never called.
            LayoutRows();
            if (data.HasBia) FillBia(data.Bia);
            if (data.HasHrv) FillHrv(data.Hrv);
            if (data.HasDyn) FillDyn(data.Dyn);
            // CreatedAtUtc is converted to local time before formatting, so the footer shows the
            // creation moment in the viewer's own time zone.
            txtFooterLeft.Text = "alsarex BodyTest " + data.Software
                               + " · souhrnný report · vytvořeno "
                               + data.CreatedAtUtc.ToLocalTime().ToString("d. M. yyyy HH:mm", Cs);
        }

        // =========================================================
        // Helpery
        // =========================================================
        static string F(double v, int decimals = 0) => v.ToString("F" + decimals, Cs);

        /// <summary>
        /// Returns an empty string for a null or invalid norm, so the figure shows no range.
        /// Min.Value and Max.Value are read only after IsValid passes; for example, Min 18, Max 25
        /// and unit "%" give "(18 – 25 %)".
        /// </summary>
        static string Range(NormRange r, string unit, int decimals = 0)
            => r == null || !r.IsValid ? "" : $"({F(r.Min.Value, decimals)} – {F(r.Max.Value, decimals)} {unit})";

        /// <summary>
        /// Only the calendar dates are compared. A measurement taken on the session day shows just
        /// its time ("měřeno 08:30"), and one taken on any other day shows its full date instead.
        /// </summary>
        static string DateNote(DateTime measuredAt, DateTime sessionDate)
            => measuredAt.Date == sessionDate.Date
                ? "měřeno " + measuredAt.ToString("HH:mm", Cs)
                : "měřeno " + measuredAt.ToString("d. M. yyyy", Cs);

        static OxyColor Oxy(Color c) => OxyColor.FromArgb(c.A, c.R, c.G, c.B);

        // =========================================================
        // Hlavička
        // =========================================================
        void FillHeader(BitmapSource qr, BitmapSource logo, string clientLine)
        {
            // Session date in long form, with a two-digit day and the full month name.
            var s = Data.Subject;
            txtDate.Text = s.SessionDate.ToString("dd. MMMM yyyy", Cs);
            // A null client line becomes an empty text rather than leaving the XAML default in
            // place.
            txtClient.Text = clientLine ?? "";

            var op = Data.Practice;
            // Name and contact are joined with a line break, and null or blank parts are dropped.
            // With no practice at all, both parts are null and the text ends up empty.
            txtCompanyDetails.Text = string.Join("\n", new[] { op?.Name, op?.Contact }.Where(x => !string.IsNullOrWhiteSpace(x)));
            imgCompany.Source = logo;
            // Collapsing the image, rather than leaving its source null, means it takes no space
            // in the header.
            if (logo == null) imgCompany.Visibility = Visibility.Collapsed;

            // Without a QR image the whole surrounding box is collapsed, not just the image.
            if (qr != null) imgQR.Source = qr;
            else qrBox.Visibility = Visibility.Collapsed;

            // souhrn provedených testů do hlavičky
            var tests = new List<string>();
            // The list order is fixed as BIA, HRV, DYN. With no section present, the tests line is
            // left empty instead of showing the "Provedené testy:" prefix alone.
            if (Data.HasBia) tests.Add("složení těla");
            if (Data.HasHrv) tests.Add("variabilita srdeční frekvence");
            if (Data.HasDyn) tests.Add("síla stisku ruky");
            txtTestsLine.Text = tests.Count > 0 ? "Provedené testy: " + string.Join(" · ", tests) : "";
        }

        // =========================================================
        // Výšky řádků: BIA pevně 340 px, HRV max. 380 (bez BIA 470) px,
        // DYN max. 270 (bez BIA 340) px; zbývající místo se dělí
        // mezi HRV a DYN v poměru 2.8 : 1.9.
        // =========================================================
        void LayoutRows()
        {
            // BIA always gets this fixed height. HRV and DYN are each capped, with larger caps
            // when BIA is absent so they can use the freed space.
            const double biaPx = 340;
            double hrvMax = Data.HasBia ? 380 : 470;
            double dynMax = Data.HasBia ? 270 : 340;
            // Each present section costs a 6 px gap, which is added back to its row height in the
            // assignments at the end.
            int gaps = (Data.HasBia ? 1 : 0) + (Data.HasHrv ? 1 : 0) + (Data.HasDyn ? 1 : 0);
            // What remains of 911 after the gaps and the fixed BIA height. With all three sections
            // this is 911 − 18 − 340 = 553.
            double total = 911 - gaps * 6 - (Data.HasBia ? biaPx : 0);

            double hrvH = 0, dynH = 0;
            // Example with all three sections: hrvH = min(380, 553·2.8/4.7 ≈ 329.4) ≈ 329.4, and
            // dynH = min(270, 553 − 329.4) ≈ 223.6. Neither cap applies, so the rows are 346 +
            // 335.4 + 229.6 = 911.
            if (Data.HasHrv && Data.HasDyn)
            {
                // 2.8 : 1.9, každá sekce ve svých mezích
                hrvH = Math.Min(hrvMax, total * 2.8 / 4.7);
                // DYN takes whatever HRV left, but no more than its own cap.
                dynH = Math.Min(dynMax, total - hrvH);
                // When the DYN cap cuts in, HRV may grow into the space DYN could not use, still
                // limited by its own cap. Without BIA, total 899 gives hrvH 470 and dynH 340,
                // leaving 89 px unassigned.
                if (dynH < total - hrvH) hrvH = Math.Min(hrvMax, total - dynH);
            }
            else if (Data.HasHrv) hrvH = Math.Min(hrvMax, total);
            else if (Data.HasDyn) dynH = Math.Min(dynMax, total);

            // Each present row adds its 6 px gap to the section height, and absent rows get zero
            // height.
            rowBia.Height = new GridLength(Data.HasBia ? biaPx + 6 : 0);
            rowHrv.Height = new GridLength(Data.HasHrv ? hrvH + 6 : 0);
            rowDyn.Height = new GridLength(Data.HasDyn ? dynH + 6 : 0);
            // Absent sections are collapsed as well as given zero-height rows, so their unfilled
            // content cannot render.
            secBia.Visibility = Data.HasBia ? Visibility.Visible : Visibility.Collapsed;
            secHrv.Visibility = Data.HasHrv ? Visibility.Visible : Visibility.Collapsed;
            secDyn.Visibility = Data.HasDyn ? Visibility.Visible : Visibility.Collapsed;
        }

        // =========================================================
        // Sekce BIA
        // =========================================================
        void FillBia(BiaSection b)
        {
            txtBiaNote.Text = DateNote(b.MeasuredAt, Data.Subject.SessionDate);
            txtWeight.Text = F(b.WeightKg) + " kg";
            txtBMI.Text = F(b.Bmi, 1);
            // Optional values show an en dash when missing; the same pattern is used for phase
            // angle, waist and WHR.
            txtMetAge.Text = b.MetabolicAgeYears.HasValue ? F(b.MetabolicAgeYears.Value) + " let" : "–";
            txtBMR.Text = F(b.BmrKj) + " kJ";
            txtBMRkcal.Text = "BMR · " + F(b.BmrKcal) + " kcal";
            txtPhase.Text = b.PhaseAngle50.HasValue ? F(b.PhaseAngle50.Value, 1) + " °" : "–";
            // Waist and WHR come from Data.Subject, not from the BIA section, so they display even
            // though the section's own object lacks them.
            txtWaist.Text = Data.Subject.WaistCm.HasValue ? F(Data.Subject.WaistCm.Value) + " cm" : "–";
            txtWhr.Text = Data.Subject.Whr.HasValue ? F(Data.Subject.Whr.Value, 2) : "–";

            // Figure text shows mass and share together, such as "18 kg ⇒ 23 %", both rounded to
            // whole numbers.
            figFat.Title = "Tuk"; figFat.Value = F(b.FatKg) + " kg ⇒ " + F(b.FatPct) + " %";
            // Range yields an empty string when the norm is null or invalid, so the range label
            // disappears.
            figFat.Range = Range(b.FatPctNorm, "%"); figFat.Color = ColFat;
            // The gauge takes a 0–1 fraction: FatPct 23 gives 0.23. Values below 0 or above 100 %
            // are clamped to the ends.
            gaugeFat.Gradient = "fat"; gaugeFat.Value = Math.Clamp(b.FatPct / 100.0, 0, 1);

            figMuscle.Title = "Kosterní svalstvo"; figMuscle.Value = F(b.MuscleKg) + " kg ⇒ " + F(b.MusclePct) + " %";
            figMuscle.Range = Range(b.MusclePctNorm, "%"); figMuscle.Color = ColMuscle;
            gaugeMuscle.Gradient = "muscle"; gaugeMuscle.Value = Math.Clamp(b.MusclePct / 100.0, 0, 1);

            figWater.Title = "Tělesná voda"; figWater.Value = F(b.TbwL) + " l ⇒ " + F(b.TbwPct) + " %";
            figWater.Range = Range(b.TbwPctNorm, "%"); figWater.Color = ColWater;
            gaugeWater.Gradient = "water"; gaugeWater.Value = Math.Clamp(b.TbwPct / 100.0, 0, 1);

            // Visceral fat is shown as an area in cm², with no gauge or range.
            figVFat.SetVFat = F(b.VisceralFatCm2) + " cm²";

            // Water is repeated here with one decimal, while the figure above rounds to whole
            // litres; TbwL 38.46 shows "38,5 l" here and "38 l" there.
            txtTBW.Text = F(b.TbwL, 1) + " l · " + F(b.TbwPct) + " %";
            txtECW.Text = F(b.EcwL, 1) + " l · " + F(b.EcwPct) + " %";
            txtICW.Text = F(b.IcwL, 1) + " l · " + F(b.IcwPct) + " %";
            txtFFM.Text = F(b.FfmKg, 1) + " kg · " + F(b.FfmPct) + " %";
        }

        // =========================================================
        // Sekce HRV
        // =========================================================
        void FillHrv(HrvSection h)
        {
            // Same date-or-time note as the other sections, measured against the session date.
            txtHrvNote.Text = DateNote(h.MeasuredAt, Data.Subject.SessionDate);
            // Duration is rounded to whole minutes with Math.Round's default round-half-to-even,
            // so 270 s (4.5 min) shows 4 and 450 s (7.5 min) shows 8.
            txtHrvSubtitle.Text = "  ·  klidový test " + F(Math.Round(h.DurationSec / 60.0)) + " min";
            txtHR.Text = F(h.HrBpm);
            txtTP.Text = F(h.TotalPowerMs2);
            txtLF.Text = F(h.LfMs2);
            txtHF.Text = F(h.HfMs2);
            txtLFHF.Text = F(h.LfHfRatio, 1);
            // Boundary values fall into balance: a ratio of exactly 2 or exactly 0.5 is labelled
            // "sympato-vagová rovnováha".
            txtLFHFNote.Text = h.LfHfRatio > 2 ? "převaha sympatiku" : h.LfHfRatio < 0.5 ? "převaha parasympatiku" : "sympato-vagová rovnováha";
            // SDNN and RMSSD share one field, separated by a slash, with a single unit at the end.
            txtSdnn.Text = F(h.SdnnMs) + " / " + F(h.RmssdMs) + " ms";

            // The heart-age panel is collapsed unless a non-empty label exists. A label present
            // with a null sentence leaves the sentence empty.
            if (h.HeartAge != null && !string.IsNullOrEmpty(h.HeartAge.Label))
            {
                txtHeartAge.Text = h.HeartAge.Label;
                // Labels longer than two characters get a smaller font; labels of up to two
                // characters keep the XAML size.
                if (h.HeartAge.Label.Length > 2) txtHeartAge.FontSize = 11;
                txtHeartAgeSentence.Text = h.HeartAge.Sentence;
            }
            else pnlHeartAge.Visibility = Visibility.Collapsed;

            // Poincarého graf + diagonála y = x
            if (h.Poincare != null && h.Poincare.Count > 1)
            {
                // At least two points are required; with fewer, the plot keeps its XAML defaults.
                var pts = h.Poincare.Select(p => new ScatterPoint(p.X, p.Y)).ToList();
                // The minimum and maximum are taken across both coordinates, so both axes share
                // one square range and the y = x diagonal runs corner to corner.
                double lo = Math.Min(h.Poincare.Min(p => p.X), h.Poincare.Min(p => p.Y));
                double hi = Math.Max(h.Poincare.Max(p => p.X), h.Poincare.Max(p => p.Y));
                // 5 % of the span is added on each side; for lo 600 and hi 1000, pad is 20 and
                // both axes run 580–1020.
                double pad = (hi - lo) * 0.05;
                seriesPoincare.ItemsSource = pts;
                seriesPoincareDiag.ItemsSource = new List<DataPoint> { new DataPoint(lo, lo), new DataPoint(hi, hi) };
                pcAxisX.Minimum = pcAxisY.Minimum = lo - pad;
                pcAxisX.Maximum = pcAxisY.Maximum = hi + pad;
            }

            // průběh tepové frekvence
            if (h.HrCurve != null && h.HrCurve.Count > 1)
            {
                // T becomes the x value and V the heart rate, taken in list order.
                seriesHR.ItemsSource = h.HrCurve.Select(p => new DataPoint(p.T, p.V)).ToList();
                double lo = h.HrCurve.Min(p => p.V), hi = h.HrCurve.Max(p => p.V);
                // The left axis is widened to multiples of 5. For a minimum of 62, 62·0.9 = 55.8
                // floors to 55; for a maximum of 88, 88·1.08 = 95.04 ceils to 100.
                hrvAxisL.Minimum = Math.Floor(lo * 0.9 / 5) * 5;
                hrvAxisL.Maximum = Math.Ceiling(hi * 1.08 / 5) * 5;
                // The time span comes from the first and last elements, so the list order defines
                // the visible range.
                hrvAxisX.Minimum = h.HrCurve.First().T;
                hrvAxisX.Maximum = h.HrCurve.Last().T;
            }

            // spektrogram LF/HF (celková síla = stohované area serie LF dole, HF nahoře)
            if (h.Spectrogram != null && h.Spectrogram.Count > 1)
            {
                // LF fills from 0 up to Lf, and HF is stacked from Lf up to Lf + Hf, so the top
                // edge traces total power. X2 equals X, so each area point is vertical.
                seriesLF.ItemsSource = h.Spectrogram.Select(p => new AreaPoint { X = p.T, X2 = p.T, Y = 0, Y2 = p.Lf }).ToList();
                seriesHF.ItemsSource = h.Spectrogram.Select(p => new AreaPoint { X = p.T, X2 = p.T, Y = p.Lf, Y2 = p.Lf + p.Hf }).ToList();
                // The right axis gets 15 % headroom above the highest stacked total; its minimum
                // is left to the XAML definition.
                hrvAxisR.Maximum = h.Spectrogram.Max(p => p.Lf + p.Hf) * 1.15;
            }
            // The redraw with data update runs even when no series was filled, so axis changes set
            // above take effect.
            plotPoincare.InvalidatePlot(true);
            plotHrv.InvalidatePlot(true);
        }

        // =========================================================
        // Sekce DYN
        // =========================================================
        void FillDyn(DynSection d)
        {
            txtDynNote.Text = DateNote(d.MeasuredAt, Data.Subject.SessionDate);
            // Any value other than exactly "Left", including null, is labelled as the right hand.
            string hand = d.Hand == "Left" ? "levá ruka" : "pravá ruka";
            // The endurance layout needs both a matching test type (case-insensitive) and
            // endurance data. An endurance test without endurance data falls through to the
            // strength branch when strength data exists.
            bool endurance = string.Equals(d.TestType, "Endurance", StringComparison.OrdinalIgnoreCase) && d.Endurance != null;

            // If neither strength nor endurance data applies, the DYN texts keep their XAML
            // defaults and plotDyn gets no model.
            if (!endurance && d.Strength != null)
            {
                var st = d.Strength;
                txtDynSubtitle.Text = "  ·  dynamometrie, maximální síla";
                txtDynA.Text = F(st.MaxKg, 1) + " kg"; txtDynALabel.Text = "Max. síla stisku";
                txtDynB.Text = F(st.CvPct) + " %"; txtDynBLabel.Text = "Variační koef.";
                // Time to peak is converted from ms to seconds; 1500 ms shows "1,5 s".
                txtDynC.Text = F(st.TimeToPeakMs / 1000.0, 1) + " s"; txtDynCLabel.Text = "Čas do max.";
                // The count covers all cycles, including any without a usable curve that
                // BuildStrengthModel skips.
                txtDynParams.Text = $"{hand} · nejlepší z {st.Cycles.Count} pokusů · rukojeť {d.HandlePositionMm} mm · {F(d.DurationSec)} s";
                // Thresholds on the coefficient of variation: below 10 is green, from 10 up to but
                // not including 20 is orange, and 20 or more is red. For example, CvPct 10.0 is
                // orange.
                if (st.CvPct < 10) SetInterpret("Výborná reprodukovatelnost měření", Color.FromRgb(0x4C, 0xAF, 0x50));
                else if (st.CvPct < 20) SetInterpret("Dobrá reprodukovatelnost měření", Color.FromRgb(0xFF, 0x98, 0x00));
                else SetInterpret("Snížená reprodukovatelnost — doporučujeme test zopakovat", Color.FromRgb(0xF4, 0x43, 0x36));
                // Reuses the brush SetInterpret just created, so it must run after the
                // interpretation is set.
                txtDynB.Foreground = txtDynInterpret.Foreground;
                txtDynChartTitle.Text = "Průběh síly stisku (kg)";
                plotDyn.Model = BuildStrengthModel(st);
            }
            else if (d.Endurance != null)
            {
                var en = d.Endurance;
                txtDynSubtitle.Text = "  ·  dynamometrie, vytrvalostní test";
                txtDynA.Text = F(en.EnduranceTimeSec, 1) + " s"; txtDynALabel.Text = "Doba výdrže";
                txtDynB.Text = F(en.TimeOnTargetPct) + " %"; txtDynBLabel.Text = "Čas na cíli";
                txtDynC.Text = F(en.MvcKg, 1) + " kg"; txtDynCLabel.Text = "MVC (max. síla)";
                txtDynParams.Text = $"{hand} · rukojeť {d.HandlePositionMm} mm · cíl {F(en.TargetKg, 1)} kg ({F(en.TargetPct)} % MVC)";
                // Thresholds on time on target: 75 or more is green, 50 up to 75 is orange, and
                // below 50 is red.
                if (en.TimeOnTargetPct >= 75) SetInterpret("Dobrá schopnost udržení cílové síly", Color.FromRgb(0x4C, 0xAF, 0x50));
                else if (en.TimeOnTargetPct >= 50) SetInterpret("Průměrná schopnost udržení cílové síly", Color.FromRgb(0xFF, 0x98, 0x00));
                else SetInterpret("Snížená schopnost udržení cílové síly", Color.FromRgb(0xF4, 0x43, 0x36));
                // Colours the value to match the interpretation, as in the strength branch.
                txtDynB.Foreground = txtDynInterpret.Foreground;
                txtDynChartTitle.Text = "Průběh výdrže (kg)";
                plotDyn.Model = BuildEnduranceModel(en);
            }

            // srovnání s věkem — bez referenčních pásem se graf skryje
            var n = d.AgeNorm;
            // At least two age bands are needed; otherwise the comparison falls back to the
            // text-only message.
            if (n != null && n.Bands != null && n.Bands.Count > 1)
            {
                // Subject sex "F" selects women; any other value, including null, is labelled as
                // men.
                txtNormTitle.Text = "Srovnání s věkovými kategoriemi (" + (Data.Subject.Sex == "F" ? "ženy" : "muži") + ") · kg / věk";
                txtNormSentence.Text = n.Sentence ?? "";
                string detail = $"vlastní kategorie {n.OwnBandLabel} let: průměr {F(n.OwnBandP50Kg)} kg · percentil ~{F(n.PercentileInOwnBand)}";
                if (n.BelowWeaknessCutoff)
                    detail += $" · pod hranicí svalové slabosti ({(Data.Subject.Sex == "F" ? 16 : 27)} kg)";
                txtNormDetail.Text = detail;
                // The detail text uses OwnBandLabel, while BuildNormModel places its ring by
                // MatchedBandLabel.
                plotNorm.Model = BuildNormModel(n);
            }
            else
            {
                // bez referenčních dat: žádný model — graf skryj
                txtNormTitle.Text = "Srovnání s věkem";
                txtNormSentence.Text = "Referenční data nejsou k dispozici.";
                txtNormDetail.Text = "";
                // Only the plot is collapsed and its Model stays unset; the title and message
                // remain visible.
                plotNorm.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Each call creates a new brush, and the DYN branches read it back for the value colour.
        /// </summary>
        void SetInterpret(string text, Color c)
        {
            txtDynInterpret.Text = text;
            txtDynInterpret.Foreground = new SolidColorBrush(c);
        }

        // =========================================================
        // OxyPlot modely — šedé drobné osy
        // =========================================================
        static PlotModel SmallModel() => new PlotModel
        {
            Padding = new OxyThickness(0),
            PlotMargins = new OxyThickness(26, 4, 6, 16),
            PlotAreaBorderColor = OxyColor.FromRgb(0xE0, 0xE0, 0xE0),
            PlotAreaBorderThickness = new OxyThickness(1),
            IsLegendVisible = false,
            DefaultFontSize = 8,
            TextColor = OxyColors.DarkGray
        };

        /// <summary>
        /// Only the left axis gets dotted major gridlines, and minor ticks are hidden on every axis
        /// built here.
        /// </summary>
        static LinearAxis SmallAxis(AxisPosition pos)
        {
            return new LinearAxis
            {
                Position = pos,
                FontSize = 7.5,
                TextColor = OxyColors.DarkGray,
                AxislineColor = OxyColors.DarkGray,
                TicklineColor = OxyColors.DarkGray,
                MinorTickSize = 0,
                MajorGridlineStyle = pos == AxisPosition.Left ? LineStyle.Dot : LineStyle.None,
                MajorGridlineColor = OxyColor.FromRgb(0xEE, 0xEE, 0xEE)
            };
        }

        /// <summary>Dynamometrie — křivky pokusů (zelené) + průměr.</summary>
        PlotModel BuildStrengthModel(DynStrength st)
        {
            // Both axes start at 0, and the bottom axis is labelled in seconds.
            var m = SmallModel();
            var x = SmallAxis(AxisPosition.Bottom); x.Title = "s"; x.TitleFontSize = 7; x.Minimum = 0;
            var y = SmallAxis(AxisPosition.Left); y.Minimum = 0;
            m.Axes.Add(x); m.Axes.Add(y);

            // Four shades of green; a fifth plotted curve reuses the first shade through i % 4.
            var colors = new[] { OxyColor.FromRgb(0x81, 0xC7, 0x84), OxyColor.FromRgb(0x4C, 0xAF, 0x50), OxyColor.FromRgb(0x2E, 0x7D, 0x32), OxyColor.FromRgb(0x1B, 0x5E, 0x20) };
            int i = 0;
            // Cycles with a null curve or fewer than two points are skipped and do not advance the
            // colour index.
            foreach (var cy in st.Cycles.Where(c => c.Curve != null && c.Curve.Count > 1))
            {
                var s = new LineSeries { Color = colors[i % colors.Length], StrokeThickness = 1.4 };
                s.Points.AddRange(cy.Curve.Select(p => new DataPoint(p.T, p.V)));
                m.Series.Add(s); i++;
            }
            // A dashed horizontal line at the mean peak force, labelled with its value at the
            // right end.
            m.Annotations.Add(new LineAnnotation
            {
                Type = LineAnnotationType.Horizontal, Y = st.MeanPeakKg, Color = OxyColors.Gray,
                LineStyle = LineStyle.Dash, StrokeThickness = 1, Text = "Ø " + F(st.MeanPeakKg, 1) + " kg",
                TextColor = OxyColors.Gray, FontSize = 7, TextHorizontalAlignment = OxyPlot.HorizontalAlignment.Right,
                TextVerticalAlignment = OxyPlot.VerticalAlignment.Bottom
            });
            return m;
        }

        /// <summary>Vytrvalostní test — modrá křivka + zelené pásmo cílové síly.</summary>
        PlotModel BuildEnduranceModel(DynEndurance en)
        {
            var m = SmallModel();
            var x = SmallAxis(AxisPosition.Bottom); x.Title = "s"; x.TitleFontSize = 7; x.Minimum = 0;
            var y = SmallAxis(AxisPosition.Left); y.Minimum = 0;
            m.Axes.Add(x); m.Axes.Add(y);

            if (en.Profile != null && en.Profile.Count > 1)
            {
                // The target band spans from 0 to the time of the last profile sample.
                double t0 = en.Profile.Last().T;
                // The half-width of the window is a percentage of MVC, and a non-positive
                // TargetWindowPct falls back to 5. With MVC 40 kg and target 20 kg, w = 2, so the
                // band runs 18–22 kg.
                double w = en.MvcKg * (en.TargetWindowPct > 0 ? en.TargetWindowPct : 5) / 100.0;

                // zelené pásmo cílové síly: ± okno (výchozí 5 %) kolem cíle
                var band = new AreaSeries
                {
                    Fill = OxyColor.FromArgb(0x40, 0x4C, 0xAF, 0x50),
                    Color = OxyColors.Transparent, StrokeThickness = 0
                };
                // Points forms the upper edge and Points2 the lower edge of the filled area.
                band.Points.Add(new DataPoint(0, en.TargetKg + w));
                band.Points.Add(new DataPoint(t0, en.TargetKg + w));
                band.Points2.Add(new DataPoint(0, en.TargetKg - w));
                band.Points2.Add(new DataPoint(t0, en.TargetKg - w));
                m.Series.Add(band);

                var line = new LineSeries { Color = OxyColor.FromRgb(0x1E, 0x88, 0xE5), StrokeThickness = 1.4 };
                line.Points.AddRange(en.Profile.Select(p => new DataPoint(p.T, p.V)));
                m.Series.Add(line);
            }
            // The target line is added even when the profile is missing, so the chart always shows
            // the goal.
            m.Annotations.Add(new LineAnnotation
            {
                Type = LineAnnotationType.Horizontal, Y = en.TargetKg, Color = OxyColors.Gray,
                LineStyle = LineStyle.Dash, StrokeThickness = 1, Text = "cíl " + F(en.TargetKg, 1) + " kg",
                TextColor = OxyColors.Gray, FontSize = 7, TextHorizontalAlignment = OxyPlot.HorizontalAlignment.Right,
                TextVerticalAlignment = OxyPlot.VerticalAlignment.Bottom
            });
            return m;
        }

        /// <summary>Síla stisku vs. medián věkových skupin + bod klienta (oranžový / červený pod hranicí slabosti).</summary>
        PlotModel BuildNormModel(GripAgeNorm n)
        {
            var m = SmallModel();
            // A narrower left margin than the other small charts.
            m.PlotMargins = new OxyThickness(22, 4, 6, 16);
            // Bands are sorted by starting age, so the axis limits and line segments follow age
            // order whatever the input order.
            var bands = n.Bands.OrderBy(b => b.AgeFrom).ToList();

            var x = SmallAxis(AxisPosition.Bottom);
            // Each band is plotted 2.5 years after its start, and the axis ends 5 years after the
            // last start; bands starting at 20 and 70 give an axis from 20 to 75.
            x.Minimum = bands.First().AgeFrom; x.Maximum = bands.Last().AgeFrom + 5;
            x.MajorStep = 10; x.MinorStep = 5;
            var y = SmallAxis(AxisPosition.Left);
            // Uses the highest P90, falling back to P50 where P90 is missing, or the client's
            // value if that is larger, plus 10 %, rounded up to a multiple of 10. A P90 maximum of
            // 52 and a client value of 45 give 57.2, which rounds up to 60.
            double maxY = Math.Max(bands.Max(b => b.P90Kg ?? b.P50Kg), n.ValueKg) * 1.1;
            y.Minimum = 0; y.Maximum = Math.Ceiling(maxY / 10) * 10;
            y.MajorStep = 20;
            m.Axes.Add(x); m.Axes.Add(y);

            // pásmo P10–P90
            if (bands.All(b => b.P10Kg.HasValue && b.P90Kg.HasValue))
            {
                // The P10–P90 band is drawn only when every band has both percentiles; otherwise
                // only the median line appears.
                var band = new AreaSeries
                {
                    Fill = OxyColor.FromArgb(0x30, 0x90, 0xA4, 0xAE),
                    Color = OxyColors.Transparent, StrokeThickness = 0
                };
                foreach (var b in bands)
                {
                    band.Points.Add(new DataPoint(b.AgeFrom + 2.5, b.P90Kg.Value));
                    band.Points2.Add(new DataPoint(b.AgeFrom + 2.5, b.P10Kg.Value));
                }
                m.Series.Add(band);
            }
            // medián
            var med = new LineSeries { Color = OxyColor.FromRgb(0x60, 0x7D, 0x8B), StrokeThickness = 1.5,
                                       MarkerType = MarkerType.Circle, MarkerSize = 1.8, MarkerFill = OxyColor.FromRgb(0x60, 0x7D, 0x8B) };
            // The median points sit at the same band midpoints as the shaded band.
            med.Points.AddRange(bands.Select(b => new DataPoint(b.AgeFrom + 2.5, b.P50Kg)));
            m.Series.Add(med);

            // vodorovná čára klienta (oranžová / červená pod hranicí slabosti)
            var clientColor = n.BelowWeaknessCutoff ? OxyColor.FromRgb(0xF4, 0x43, 0x36) : OxyColor.FromRgb(0xFF, 0x98, 0x00);
            // A dashed line at the client's grip value across the whole age range, red below the
            // weakness cutoff and orange otherwise.
            m.Annotations.Add(new LineAnnotation
            {
                Type = LineAnnotationType.Horizontal, Y = n.ValueKg, Color = clientColor,
                LineStyle = LineStyle.Dash, StrokeThickness = 1.2
            });
            // The client's dot sits at their actual age rather than at a band midpoint.
            double age = Data.Subject.AgeYears;
            var dot = new ScatterSeries { MarkerType = MarkerType.Circle, MarkerSize = 4, MarkerFill = clientColor,
                                          MarkerStroke = OxyColors.White, MarkerStrokeThickness = 1 };
            dot.Points.Add(new ScatterPoint(age, n.ValueKg));
            m.Series.Add(dot);

            // klientova věková kategorie — prázdný kroužek na mediánu pásma
            var match = bands.FirstOrDefault(b => b.Label == n.MatchedBandLabel);
            // The ring marks the band whose label equals MatchedBandLabel, placed on that band's
            // median. With no matching label, no ring is drawn.
            if (match != null)
            {
                var ring = new ScatterSeries { MarkerType = MarkerType.Circle, MarkerSize = 4.5,
                    MarkerFill = OxyColors.Transparent, MarkerStroke = clientColor, MarkerStrokeThickness = 1.5 };
                ring.Points.Add(new ScatterPoint(match.AgeFrom + 2.5, match.P50Kg));
                m.Series.Add(ring);
            }
            return m;
        }
    }
}
