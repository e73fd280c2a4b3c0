/*
 * Displays one body-composition (BIA) measurement in three percentage gauges plus gauges for the
 * ICW/ECW split, BMR and visceral fat. SetData stores the measurement and the results derived from
 * it, then fills the gauges or hides the result grid when there are no results. Delete, ShowRaw
 * and ShowRawCurve act on the stored measurement and do nothing while it is null. Print only opens
 * an overlay. Its three buttons build a report from the stored results and measurement, log any
 * exception, and close the overlay again in a finally block.
 */
using JalneLor.Device;
using JalneLor.ReportsV2;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace JalneLor.Components
{
    /// <summary>
    /// Interakční logika pro BiaPanel1.xaml
    /// </summary>
    public partial class BiaPanel1 : UserControl
    {
        /// <summary>
        /// Gauge colours: fat for the first gauge, muscle for the second, aqua for the third
        /// (ATH/FFM).
        /// </summary>
        private static Color aqua = Color.FromRgb(49, 159, 211);
        private static Color muscle = Color.FromRgb(254, 53, 83);
        private static Color fat = Color.FromRgb(254, 161, 2);

        /// <summary>
        /// Last measurement given to SetData; it is null before the first call or after
        /// SetData(null). Delete, ShowRaw, ShowRawCurve and the print buttons read it.
        /// </summary>
        private BIAMeasurement data;
        /// <summary>
        /// Results are computed once in SetData, so the gauges and every report built afterwards
        /// use the same values.
        /// </summary>
        private Device.BIADataResults results;
        public BiaPanel1()
        {
            InitializeComponent();

            // Placeholder values shown until SetData supplies a measurement; the fraction argument
            // matches the percent text, so 12 % is passed as 0.12.
            gauge1.SetValues("Tuk", $"12 %", $"69 kg", BiaPanel1.fat, 0.12, true);
            gauge2.SetValues("Kost. svalstvo", $"31 %", $"69 kg", BiaPanel1.muscle, 0.31, true);
            gauge3.SetValues("ATH/FFM", $"69 %", $"69 kg", BiaPanel1.aqua, 0.69, true);


        }
        internal void SetData(BIAMeasurement m)
        {
            data = m;
            // A null measurement gives null results through the null-conditional call, which leads
            // to the grid being hidden.
            results = m?.GetBiaResults();
            if (results != null)
            {
                gridResults.Visibility = Visibility.Visible;
                gridResults.Background = Brushes.White;

                if (results != null)
                {
                    // The gauge fraction is the percentage divided by 100; for example, FatPrc
                    // 18.4 shows "18 %" (F0 rounds) and fills 0.184. The last argument passes
                    // whether the gender is male.
                    gauge1.SetValues("Tuk", $"{results.FatPrc:F0} %", $"{results.Fat:F1} kg", fat, results.FatPrc / 100f, results.Gender == Pohlavi.Muz);
                    gauge2.SetValues("Kost. svalstvo", $"{results.MusclePrc:F0} %", $"{results.Muscle:F1} kg", muscle, results.MusclePrc / 100f, results.Gender == Pohlavi.Muz);
                    gauge3.SetValues("ATH/FFM", $"{results.FFMPrc:F0} %", $"{results.FFM:F1} kg", aqua, results.FFMPrc / 100f, results.Gender == Pohlavi.Muz);


                    gauge_EcwIcw.SetValues(results.ICWPrc, results.ECWPrc);
                    gaugeBMR.SetValues(results.BMR, results.BMR_KJ);
                    gaugeVfat.SetValues(results.VisceralFat);
                }
                else
                {
                    gridResults.Visibility = Visibility.Hidden;
                    gridResults.Background = Brushes.Transparent;
                }
            }
            else
            {
                gridResults.Visibility = Visibility.Hidden;
                gridResults.Background = Brushes.Transparent;
            }
        }

        public void Clear()
        {

        }

        private async void UserControl_MouseDown(object sender, MouseButtonEventArgs e)
        {

        }

        internal void Print()
        {
            gridPrint.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Nothing happens without a stored measurement or when the user answers No; the panel's
        /// fields are left as they are after deletion.
        /// </summary>
        internal async void Delete()
        {
            if (data != null)
            {

                if (MessageBox.Show("Smazat měření BIA?", "Smazat", MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes)
                {
                    await Model.Sessions.DeleteBia(data.Id);
                }
            }
        }

        internal void ShowRaw()
        {

            if (data != null)
            {
                var rd = new Components.BIA.RawData(data);
                rd.Show();
            }
        }

        internal void ShowRawCurve()
        {
            if (data != null)
            {
                // Passes the decoded BIAData, the history spectra looked up by this measurement's
                // Id, and its time to the impedance view.
                var gw = new JalneLor.Components.BIA.BiaImpedances(data.GetData<BIAData>(), Model.Sessions.GetBiaHistorySpectra(data.Id), data.Time);

                JalneLor.Dialogs.Show(gw);
            }

        }
        #region Print

        private void btnClosePrint_Click(object sender, RoutedEventArgs e)
        {
            gridPrint.Visibility = Visibility.Hidden;
        }

        private void btnPrintBasic_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The basic report takes only the results; the detail and QR variants also take
                // the measurement and add a suffix to the PDF name.
                PdfReport.ShowReport(new ReportsV2.BiaReport(results), System.Printing.PageOrientation.Portrait, data.GetPdfName());
            }
            catch (Exception ex)
            {
                // The exception is logged instead of rethrown; the finally block then closes the
                // overlay whether or not the report was shown.
                Errors.Log("BIA Report", ex, true);
            }
            finally
            {
                gridPrint.Visibility = Visibility.Hidden;
            }
        }

        private void btnPrintAdv_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                PdfReport.ShowReport(new ReportsV2.BiaReportAdv(results, data), System.Printing.PageOrientation.Portrait, data.GetPdfName("DETAIL"));
            }
            catch (Exception ex)
            {
                Errors.Log("BIA2 Report", ex, true);
            }
            finally
            {
                gridPrint.Visibility = Visibility.Hidden;
            }
        }

        private void btnPrintQr_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                PdfReport.ShowReport(new ReportsV2.BiaReportQr(results, data), System.Printing.PageOrientation.Portrait, data.GetPdfName("QR"));
            }
            catch (Exception ex)
            {
                Errors.Log("BIA3 Report", ex, true);
            }
            finally
            {
                gridPrint.Visibility = Visibility.Hidden;
            }
        }


        #endregion
    }
}
