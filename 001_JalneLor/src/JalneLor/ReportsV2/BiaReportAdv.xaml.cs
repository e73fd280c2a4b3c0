/*
 * Fills a WPF report page for one bioimpedance measurement. The header holds company details and a
 * logo from stored settings, the date and the client. The top sections show averaged whole-body
 * impedances and absolute and relative body-composition values, some with normal ranges for the
 * client's gender and age. A history table then compares three columns: the client's first usable
 * measurement, the current one and the latest earlier one. The table shows the change from the
 * earlier measurement to the current one as an absolute value and as a percentage. All of this is
 * done once, in the constructor that takes data; the parameterless constructor leaves every field
 * at its XAML default.
 */
using Microsoft.EntityFrameworkCore;
using JalneLor.Analysis;
using JalneLor.Device;
using JalneLor.Model;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace JalneLor.ReportsV2
{
    public partial class BiaReportAdv : UserControl
    {
        /// <summary>
        /// Result set for the measurement being reported. Only the data constructor assigns it;
        /// when it is null that constructor stops before filling anything.
        /// </summary>
        BIADataResults Results;
        /// <summary>
        /// Loads only the XAML layout, so every text block keeps its design-time content.
        /// </summary>
        public BiaReportAdv()
        {
            InitializeComponent();

        }
		/// <summary>
		/// ECW divided by TBW, or 0 when TBW is not positive. For example, ECW 16 and TBW 40 give
		/// 0.4, shown as "0.40" with F2. Later code treats 0 as "no ratio".
		/// </summary>
		internal static double EcwTbw(BIADataResults r)
		{
			return r.TBW > 0f ? r.ECW / r.TBW : 0f;
		}
#nullable disable
        /// <summary>
        /// Same pattern for ICW: ICW 24 and TBW 40 give 0.6, and a non-positive TBW gives 0.
        /// </summary>
        internal static double IcwTbw(BIADataResults r)
        {
            return r.TBW > 0f ? r.ICW / r.TBW : 0f;
        }
        /// <summary>
        /// InitializeComponent must run first because every step below writes to the named controls
        /// it creates.
        /// </summary>
        internal BiaReportAdv(BIADataResults results, BIAMeasurement data)
        {
            // Initial Setup
            InitializeComponent();
            this.Results = results;
            if (this.Results == null)
                return;

            // The company header comes from the settings store by key; name and address are
            // separated by a blank line.
            string companyName = DBSettings.GetKey("PNAME");
            string address = DBSettings.GetKey("PADRESA");
            var logo = DBSettings.GetImage("LOGO");
            imgCompany.Source = logo;
            txtCompanyDetails.Text = $"{companyName}\n\n{address}";

            // The month is written out by the "MMMM" format, so its wording follows the current
            // thread culture.
            txtDate.Text = results.Date.ToString("dd. MMMM yyyy");
            txtClient.Text = Sessions.GetClientInfo();

            // Decodes the raw measurement payload into per-segment impedance data; the history
            // section below reuses this as "d".
            var d = data.GetData<BIAData>();
            // impedance
            var leftSegments = d.Segments[BiaSegmentName.WholeBodyL];
            // Each displayed impedance is the mean of the left and right whole-body segments at
            // one frequency, rounded to whole ohms. For example, 520 and 541 give 530.5, shown as
            // "530" or "531" depending on the rounding of F0.
            var rightSegments = d.Segments[BiaSegmentName.WholeBodyR];
            txtImp5.Text = $"{(leftSegments.Get5k().Impedance + rightSegments.Get5k().Impedance) / 2:F0}";
            txtImp50.Text = $"{(leftSegments.Get50k().Impedance + rightSegments.Get50k().Impedance) / 2:F0}";
            txtImp500.Text = $"{(leftSegments.Get500k().Impedance + rightSegments.Get500k().Impedance) / 2:F0}";

            // 1. ABSOLUTNÍ VÝSLEDKY

            // hmotnost
            txtWeightAbs.Text = $"Hmotnost\n{Results.Weight:F1} kg";

			// The normal ranges are returned as percentages of body weight. The relative section
			// shows them as they are; the absolute section scales them by weight.
			var (minVoda, maxVoda) = Analysis.NormyBIA.GetNormal("TBW", Sessions.GetClientGender(), Sessions.GetClientAge());
            var (minFFM, maxFFM) = Analysis.NormyBIA.GetNormal("FFM", Sessions.GetClientGender(), Sessions.GetClientAge());
            var (minFat, maxFat) = Analysis.NormyBIA.GetNormal("FAT", Sessions.GetClientGender(), Sessions.GetClientAge());
            var (minMuscle, maxMuscle) = Analysis.NormyBIA.GetNormal("MUSCLE", Sessions.GetClientGender(), Sessions.GetClientAge());
            var wkg = Results.Weight;
			// Converts a percentage range to kilograms or litres of an 80 kg client: minVoda 50
			// gives 50 * 80 / 100 = 40.
			var dolVodaAbs = minVoda * wkg / 100;
            var horVodaAbs = maxVoda * wkg / 100;
            var dolFFMAbs = minFFM * wkg / 100;
            var horFFMAbs = maxFFM * wkg / 100;
            var dolTukAbs = minFat * wkg / 100;
            var horTukAbs = maxFat * wkg / 100;
            var dolSvalAbs = minMuscle * wkg / 100;
            var horSvalAbs = maxMuscle * wkg / 100;

            txtECTAbs.Text = $"ECT\n{Results.ECW:F1} l";
            txtICTAbs.Text = $"ICT\n{Results.ICW:F1} l";
            // The row with the odd label is FFM minus TBW, that is, fat-free mass without its
            // water.
            txtBezvATHAbs.Text = $"Bezvodá ATH\n{Results.FFM - Results.TBW:F1} kg";
			txtAthAbs.Text = $"ATH\n{Results.FFM:F1} kg\n({dolFFMAbs:F0} - {horFFMAbs:F0} kg)";
            txtCTVAbs.Text = $"CTV\n{Results.TBW:F1} l\n({dolVodaAbs:F0} - {horVodaAbs:F0} l)";
            txtTukAbs.Text = $"Tuk\n{Results.Fat:F1} kg\n({dolTukAbs:F0} - {horTukAbs:F0} kg)";

			// 2. RELATIVNÍ VÝSLEDKY
			txtECTRel.Text = $"ECT\n{Results.ECWPrc:F1} %";
			txtICTRel.Text = $"ICT\n{Results.ICWPrc:F1} %";
			// The same difference as a share of body weight: FFM 60, TBW 44 and weight 80 give 16
			// / 80 * 100 = 20.0 %.
			txtBezvATHRel.Text = $"Bezvodá ATH\n{(Results.FFM - Results.TBW)/Results.Weight*100:F1} %";
            // Both ratios go through the guarded helpers, so a zero TBW prints "0.00 · 0.00".
            txtRatioRel.Text = $"ECT / CTV · ICT / CTV\n{EcwTbw(Results):F2} · {IcwTbw(Results):F2}";
            // Relative rows print the unscaled percentage ranges next to the stored percentage
            // results.
            txtAthRel.Text = $"ATH\n{Results.FFMPrc:F1} %\n({minFFM:F0} - {maxFFM:F0} %)";
            txtCTVRel.Text = $"CTV\n{Results.TBWPrc:F1} %\n({minVoda:F0} - {maxVoda:F0} %)";
            txtTukRel.Text = $"Tuk\n{Results.FatPrc:F1} %\n({minFat:F0} - {maxFat:F0} %)";

            // HISTORIE PRIPRAVA

            using (var db = DB.GetModel())
            {
                // "v" is the reference for column 1. The query takes the client's earliest
                // non-deleted session that has any BIA, and within it the newest measurement that
                // has results and is not deleted. It can be null when every BIA in that session is
                // deleted or has no results.
                var v = db.Sessions
                    .Include(x => x.BIAs)
                    .Where(x => x.Client.Id == Sessions.Client.Id && x.BIAs.Count > 0 && x.Smazano == false)
                    .OrderBy(x => x.Date)
                    .First().BIAs
                    .OrderByDescending(x => x.Time)
                    .FirstOrDefault(x => x.Results != null && !x.Smazano);
                // Finds the latest non-deleted session dated strictly before one day earlier than
                // the current result. A result at noon on a day only matches sessions before noon
                // of the previous day, so sessions from the same day or the day before are never
                // used as "previous".
                var earlierSession = db.Sessions
                    .Include(x => x.BIAs)
                    .Where(x => x.Client.Id == Sessions.Client.Id && x.BIAs.Count > 0 && x.Smazano == false && x.Date < Results.Date.AddDays(-1))
                    .OrderBy(x => x.Date)
                    .LastOrDefault();
                // "pred" drives column 3 and all differences. It falls back to the first
                // measurement when no earlier session exists or that session has no usable
                // measurement, so it is non-null whenever v is.
                var pred = earlierSession == null
                    ? v
                    : earlierSession.BIAs
                        .OrderByDescending(x => x.Time)
                        .FirstOrDefault(x => x.Results != null && !x.Smazano) ?? v;
                // With no first measurement, the history table keeps its XAML content and the
                // constructor ends here.
                if (v == null)
                {
                    return; // nenalezena žádná historická session pro klienta
                }
                else if (data.Id == v.Id)
                {
                    // When the report's own measurement is the first one, column 2 would repeat
                    // column 1, so its cells are hidden. Their text is still set further down.
                    txtDate2.Visibility = Visibility.Hidden;
                    txtHmot2.Visibility = Visibility.Hidden;
                    txtTuk2.Visibility = Visibility.Hidden;
                    txtVoda2.Visibility = Visibility.Hidden;
                    txtImp2.Visibility = Visibility.Hidden;
                    txtPa2.Visibility = Visibility.Hidden;
                    txtVodaECT2.Visibility = Visibility.Hidden;
                    txtVodaICT2.Visibility = Visibility.Hidden;
                    txtBCM2.Visibility = Visibility.Hidden;
                    txtRatio2.Visibility = Visibility.Hidden;
                    txtProtein2.Visibility = Visibility.Hidden;
                    txtMet2.Visibility = Visibility.Hidden;
                    txtMsc2.Visibility = Visibility.Hidden;
                    txtBath2.Visibility = Visibility.Hidden;
                    txtAth2.Visibility = Visibility.Hidden;
                }
                if (v.Id == pred.Id)
                {
                    // When the previous measurement is the first one, column 3 repeats column 1
                    // and every difference would compare the first measurement with itself, so
                    // those cells are hidden. The code below still computes them.
                    txtDate3.Visibility = Visibility.Hidden;
                    txtHmot3.Visibility = Visibility.Hidden;
                    txtTuk3.Visibility = Visibility.Hidden;
                    txtVoda3.Visibility = Visibility.Hidden;
                    txtImp3.Visibility = Visibility.Hidden;
                    txtPa3.Visibility = Visibility.Hidden;
                    txtVodaECT3.Visibility = Visibility.Hidden;
                    txtVodaICT3.Visibility = Visibility.Hidden;
                    txtBCM3.Visibility = Visibility.Hidden;
                    txtRatio3.Visibility = Visibility.Hidden;
                    txtProtein3.Visibility = Visibility.Hidden;
                    txtMet3.Visibility = Visibility.Hidden;
                    txtMsc3.Visibility = Visibility.Hidden;
                    txtBath3.Visibility = Visibility.Hidden;
                    txtAth3.Visibility = Visibility.Hidden;
                    txtDateDiff.Visibility = Visibility.Hidden;
                    txtHmotDiff.Visibility = Visibility.Hidden;
                    txtTukDiff.Visibility = Visibility.Hidden;
                    txtVodaDiff.Visibility = Visibility.Hidden;
                    txtImpDiff.Visibility = Visibility.Hidden;
                    txtPaDiff.Visibility = Visibility.Hidden;
                    txtVodaECTDiff.Visibility = Visibility.Hidden;
                    txtVodaICTDiff.Visibility = Visibility.Hidden;
                    txtBCMDiff.Visibility = Visibility.Hidden;
                    txtRatioDiff.Visibility = Visibility.Hidden;
                    txtProteinDiff.Visibility = Visibility.Hidden;
                    txtMetDiff.Visibility = Visibility.Hidden;
                    txtMscDiff.Visibility = Visibility.Hidden;
                    txtBathDiff.Visibility = Visibility.Hidden;
                    txtAthDiff.Visibility = Visibility.Hidden;
                    txtHmotDiffPrc.Visibility = Visibility.Hidden;
                    txtTukDiffPrc.Visibility = Visibility.Hidden;
                    txtVodaDiffPrc.Visibility = Visibility.Hidden;
                    txtImpDiffPrc.Visibility = Visibility.Hidden;
                    txtPaDiffPrc.Visibility = Visibility.Hidden;
                    txtVodaECTDiffPrc.Visibility = Visibility.Hidden;
                    txtVodaICTDiffPrc.Visibility = Visibility.Hidden;
                    txtBCMDiffPrc.Visibility = Visibility.Hidden;
                    txtRatioDiffPrc.Visibility = Visibility.Hidden;
                    txtProteinDiffPrc.Visibility = Visibility.Hidden;
                    txtMetDiffPrc.Visibility = Visibility.Hidden;
                    txtMscDiffPrc.Visibility = Visibility.Hidden;
                    txtBathDiffPrc.Visibility = Visibility.Hidden;
                    txtAthDiffPrc.Visibility = Visibility.Hidden;

                }

                // Column 1 comes from the first measurement, column 2 from the current one (d and
                // Results) and column 3 from the previous one.
                var dPred = pred.GetData<BIAData>();    // data previous
                var dFirst = v.GetData<BIAData>();        // data first
                var rPred = pred.GetBiaResults();       // results previous
                var rFirst = v.GetBiaResults();           // results first
                txtDate1.Text = $"{dFirst.Time:dd.MM.yyyy}";
                txtDate2.Text = $"{d.Time:dd.MM.yyyy}";
                txtDate3.Text = $"{pred.Time:dd.MM.yyyy}";
                // Whole days between the current and previous measurement times. For example, 30.6
                // days prints as "31 dní".
                txtDateDiff.Text = $"{(d.Time - dPred.Time).TotalDays:F0} dní";

                txtHmot1.Text = $"{dFirst.WeightKg:F1} kg";
                txtHmot2.Text = $"{d.WeightKg:F1} kg";
                txtHmot3.Text = $"{dPred.WeightKg:F1} kg";
                txtHmotDiff.Text = $"{d.WeightKg - dPred.WeightKg:F1} kg";
                // Each "Prc" cell is the change relative to the previous value. A weight change
                // from 80 to 78 gives -2 / 80 * 100 = -2.5 %.
                txtHmotDiffPrc.Text = $"{(d.WeightKg - dPred.WeightKg) / dPred.WeightKg * 100:F1} %";

                txtMet1.Text = $"{rFirst.MetabolicAge:F0} let";
                txtMet2.Text = $"{Results.MetabolicAge:F0} let";
                txtMet3.Text = $"{rPred.MetabolicAge:F0} let";
                // The difference is printed with one decimal although the ages themselves use F0.
                txtMetDiff.Text = $"{Results.MetabolicAge - rPred.MetabolicAge:F1} let";
                txtMetDiffPrc.Text = $"{(Results.MetabolicAge - rPred.MetabolicAge) / rPred.MetabolicAge * 100:F1} %";

                txtTuk1.Text = $"{rFirst.Fat:F1} kg";
                txtTuk2.Text = $"{Results.Fat:F1} kg";
                txtTuk3.Text = $"{rPred.Fat:F1} kg";
                txtTukDiff.Text = $"{Results.Fat - rPred.Fat:F1} kg";
                // The same current-minus-previous pattern repeats for fat, muscle, BATH, FFM and
                // the water fields. Columns 1 to 3 read the stored result sets, not recomputed
                // values.
                txtTukDiffPrc.Text = $"{(Results.Fat - rPred.Fat) / rPred.Fat * 100:F1} %";

                txtMsc1.Text = $"{rFirst.Muscle:F1} kg";
                txtMsc2.Text = $"{Results.Muscle:F1} kg";
                txtMsc3.Text = $"{rPred.Muscle:F1} kg";
                txtMscDiff.Text = $"{Results.Muscle - rPred.Muscle:F1} kg";
                txtMscDiffPrc.Text = $"{(Results.Muscle - rPred.Muscle) / rPred.Muscle * 100:F1} %";

                txtBath1.Text = $"{rFirst.BATH:F1} kg";
                txtBath2.Text = $"{Results.BATH:F1} kg";
                txtBath3.Text = $"{rPred.BATH:F1} kg";
                txtBathDiff.Text = $"{Results.BATH - rPred.BATH:F1} kg";
                txtBathDiffPrc.Text = $"{(Results.BATH - rPred.BATH) / rPred.BATH * 100:F1} %";

                txtAth1.Text = $"{rFirst.FFM:F1} kg";
                txtAth2.Text = $"{Results.FFM:F1} kg";
                txtAth3.Text = $"{rPred.FFM:F1} kg";
                txtAthDiff.Text = $"{Results.FFM - rPred.FFM:F1} kg";
                txtAthDiffPrc.Text = $"{(Results.FFM - rPred.FFM) / rPred.FFM * 100:F1} %";

                txtVoda1.Text = $"{rFirst.TBW:F1} kg";
                txtVoda2.Text = $"{Results.TBW:F1} kg";
                txtVoda3.Text = $"{rPred.TBW:F1} kg";
                txtVodaDiff.Text = $"{Results.TBW - rPred.TBW:F1} kg";
                txtVodaDiffPrc.Text = $"{(Results.TBW - rPred.TBW) / rPred.TBW * 100:F1} %";

                txtVodaICT1.Text = $"{rFirst.ICW:F1} kg";
                txtVodaICT2.Text = $"{Results.ICW:F1} kg";
                txtVodaICT3.Text = $"{rPred.ICW:F1} kg";
                txtVodaICTDiff.Text = $"{Results.ICW - rPred.ICW:F1} kg";
                txtVodaICTDiffPrc.Text = $"{(Results.ICW - rPred.ICW) / rPred.ICW * 100:F1} %";

                txtVodaECT1.Text = $"{rFirst.ECW:F1} kg";
                txtVodaECT2.Text = $"{Results.ECW:F1} kg";
                txtVodaECT3.Text = $"{rPred.ECW:F1} kg";
                txtVodaECTDiff.Text = $"{Results.ECW - rPred.ECW:F1} kg";
                txtVodaECTDiffPrc.Text = $"{(Results.ECW - rPred.ECW) / rPred.ECW * 100:F1} %";

                txtBCM1.Text = $"{rFirst.BCM:F1} kg";
                txtBCM2.Text = $"{Results.BCM:F1} kg";
                txtBCM3.Text = $"{rPred.BCM:F1} kg";
                txtBCMDiff.Text = $"{Results.BCM - rPred.BCM:F1} kg";
                txtBCMDiffPrc.Text = $"{(Results.BCM - rPred.BCM) / rPred.BCM * 100:F1} %";

                // The Protein row of the table displays VisceralFat in cm². The absolute
                // difference is rounded to whole units and the percentage uses one decimal.
                txtProtein1.Text = $"{rFirst.VisceralFat:F0} cm²";
                txtProtein2.Text = $"{Results.VisceralFat:F0} cm²";
                txtProtein3.Text = $"{rPred.VisceralFat:F0} cm²";
                txtProteinDiff.Text = $"{Results.VisceralFat - rPred.VisceralFat:F0} cm²";
                txtProteinDiffPrc.Text = $"{(Results.VisceralFat - rPred.VisceralFat) / rPred.VisceralFat * 100:F1} %";

                // History impedance uses only the 50 kHz left/right mean for each of the three
                // measurements, unlike the header, which also shows 5 kHz and 500 kHz.
                var imp50pred = (dPred.Segments[BiaSegmentName.WholeBodyL].Get50k().Impedance + dPred.Segments[BiaSegmentName.WholeBodyR].Get50k().Impedance) / 2;
                var imp50 = (dFirst.Segments[BiaSegmentName.WholeBodyL].Get50k().Impedance + dFirst.Segments[BiaSegmentName.WholeBodyR].Get50k().Impedance) / 2;
                var imp50d = (d.Segments[BiaSegmentName.WholeBodyL].Get50k().Impedance + d.Segments[BiaSegmentName.WholeBodyR].Get50k().Impedance) / 2;
                txtImp1.Text = $"{imp50:F1} Ω";
                txtImp2.Text = $"{imp50d:F1} Ω";
                txtImp3.Text = $"{imp50pred:F1} Ω";
                txtImpDiff.Text = $"{imp50d - imp50pred:F1} Ω";
                txtImpDiffPrc.Text = $"{(imp50d - imp50pred) / imp50pred * 100:F1} %";

                // Phase angle is averaged the same way, from the 50 kHz readings of both
                // whole-body segments.
                var pa50pred = (dPred.Segments[BiaSegmentName.WholeBodyL].Get50k().PhaseAngle + dPred.Segments[BiaSegmentName.WholeBodyR].Get50k().PhaseAngle) / 2;
                var pa50 = (dFirst.Segments[BiaSegmentName.WholeBodyL].Get50k().PhaseAngle + dFirst.Segments[BiaSegmentName.WholeBodyR].Get50k().PhaseAngle) / 2;
                var pa50d = (d.Segments[BiaSegmentName.WholeBodyL].Get50k().PhaseAngle + d.Segments[BiaSegmentName.WholeBodyR].Get50k().PhaseAngle) / 2;
                txtPa1.Text = $"{pa50:F1} °";
                txtPa2.Text = $"{pa50d:F1} °";
                txtPa3.Text = $"{pa50pred:F1} °";
                txtPaDiff.Text = $"{pa50d - pa50pred:F1} °";
                txtPaDiffPrc.Text = $"{(pa50d - pa50pred) / pa50pred * 100:F1} %";

                // The ratios reuse EcwTbw, so a measurement with non-positive TBW gets 0 in its
                // column.
                var r1 = EcwTbw(rFirst);
                var r2 = EcwTbw(Results);
                var r3 = EcwTbw(rPred);
                txtRatio1.Text = $"{r1:F2}";
                txtRatio2.Text = $"{r2:F2}";
                txtRatio3.Text = $"{r3:F2}";
                // The three-section format forces a sign: 0.40 - 0.38 prints "+0.02", the reverse
                // prints "-0.02". Zero, or a value that rounds to zero such as 0.001, uses the
                // third section and prints "0.00".
                txtRatioDiff.Text = $"{r2 - r3:+0.00;-0.00;0.00}";
                // The percentage is left empty when the previous ratio is not positive, which
                // includes the 0 that EcwTbw returns for non-positive TBW.
                txtRatioDiffPrc.Text = r3 > 0 ? $"{(r2 - r3) / r3 * 100:F1} %" : "";
            }
        }
    }
}
