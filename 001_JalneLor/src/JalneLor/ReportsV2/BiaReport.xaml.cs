/*
 * Fills a WPF user control with one body-composition result. It sets the date and client line, and
 * looks up NormyBIA norm ranges for the session client's gender and age. It also fixes colours and
 * gradients on the figure and gauge controls. The measured values, company details and segment
 * figures are filled only when the results object is not null. A norm whose minimum or maximum is
 * zero is treated as absent and shown as empty text.
 */
using JalneLor.Analysis;
using JalneLor.Device;
using JalneLor.Model;
using OxyPlot.Series;
using PluginBase;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace JalneLor.ReportsV2
{
    /// <summary>
    /// Interaction logic for BiaReport.xaml
    /// </summary>
    public partial class BiaReport : UserControl
    {
        internal BIADataResults Results { get; }

        internal BiaReport(BIADataResults results)
        {
            InitializeComponent();
         
            // The "MMMM" token writes the full month name in the current culture.
            txtDate.Text = results.Date.ToString("dd. MMMM yyyy");
            // Client text comes from the current session, not from the results object.
            txtClient.Text = JalneLor.Model.Sessions.GetClientInfo();

            figFat.Title = "Tuk";
            figMuscle.Title = "Kost. svalstvo";
            figWater.Title = "ATH/FFM";

            // Each lookup uses the same gender and age and yields a min and max pair.
            var norm_tbw = NormyBIA.GetNormal("TBW", Sessions.GetClientGender(),Sessions.GetClientAge());
            float min_norm_tbw = norm_tbw.min;
            float max_norm_tbw = norm_tbw.max;

            var norm_ffm = NormyBIA.GetNormal("FFM", Sessions.GetClientGender(), Sessions.GetClientAge());
            float min_norm_ffm = norm_ffm.min;
            float max_norm_ffm = norm_ffm.max;

            var norm_fat = NormyBIA.GetNormal("FAT", Sessions.GetClientGender(), Sessions.GetClientAge());
            float min_norm_fat = norm_fat.min;
            float max_norm_fat = norm_fat.max;

            var norm_muscle = NormyBIA.GetNormal("MUSCLE", Sessions.GetClientGender(), Sessions.GetClientAge());
            float min_norm_muscle = norm_muscle.min;
            float max_norm_muscle = norm_muscle.max;


            // The water figure shows the FFM norm. With min 40 and max 60 the range reads "(40 % -
            // 60 %)". If either bound is 0, the range is blank.
            if (min_norm_ffm != 0 && max_norm_ffm != 0)
                figWater.Range = $"({min_norm_ffm:F0} % - {max_norm_ffm:F0} %)";
            else
                figWater.Range = "";

            if (min_norm_fat != 0 && max_norm_fat != 0)
                figFat.Range = $"({min_norm_fat:F0} % - {max_norm_fat:F0} %)";
            else
                figFat.Range = "";

            if (min_norm_muscle != 0 && max_norm_muscle != 0)
                figMuscle.Range = $"({min_norm_muscle:F0} % - {max_norm_muscle:F0} %)";
            else
                figMuscle.Range = "";

           
            figFat.Color = Color.FromRgb(250, 156, 6);
            figMuscle.Color = Color.FromRgb(255, 78, 47);
            figWater.Color = Color.FromRgb(35, 148, 204);

            gaugeFat.Gradient = "fat";
            gaugeMuscle.Gradient = "muscle";
            gaugeWater.Gradient = "water";

            // Each segment figure takes three colours.
            figSegMuscle.SetColors(Color.FromRgb(231, 106, 100), Color.FromRgb(128, 128, 128), Color.FromRgb(244, 244, 244));
            figSegFat.SetColors(Color.FromRgb(244, 244, 244), Color.FromRgb(255, 151, 0), Color.FromRgb(255, 151, 0));

            this.Results = results;

            
            if (Results != null) {
                // Company name, address and logo come from DBSettings keys. Name and address are
                // joined with a blank line between them.
                string companyName = DBSettings.GetKey("PNAME");
                string companyAddress = DBSettings.GetKey("PADRESA");
                var image = DBSettings.GetImage("LOGO");
                imgCompany.Source = image;
                txtCompanyDetails.Text = companyName + "\n\n" + companyAddress;

                txtWeight.Text = $"{Results.Weight:F0} kg";
                // Metabolic age is shown only when Age is above 30. An age of exactly 30 shows
                // "-".
                txtMetage.Text = (Results.Age > 30) ? $"{Results.MetabolicAge:F0} let" : "-";
                txtBMI.Text = $"{Results.BMI:F0}";
                txtBMR.Text = $"{Results.BMR_KJ:F0} kJ";
                txtBMR_kcal.Text = $"{Results.BMR:F0} kcal";

                figFat.Value = $"{Results.Fat:F0}kg ⇒ {Results.FatPrc:F0} %";
                figMuscle.Value = $"{Results.Muscle:F0}kg ⇒ {Results.MusclePrc:F0} %";
                figWater.Value = $"{Results.FFM:F0}kg ⇒ {Results.FFMPrc:F0} %";

                // Gauges take fractions, so a FatPrc of 25 gives 0.25.
                gaugeFat.Value = Results.FatPrc / 100.0f;
                gaugeMuscle.Value = Results.MusclePrc / 100.0f;
                gaugeWater.Value = Results.FFMPrc / 100.0f;

                // Only LeftArmMuscle decides which data is used, for both the muscle and the fat
                // figures. A positive value selects the per-limb fields.
                if (results.LeftArmMuscle != null && results.LeftArmMuscle > 0)
                {
                    figSegMuscle.SetValues(
                        $"trup {Results.TrunkMuscle:F1} kg",
                        $"{Results.LeftArmMuscle:F1} kg",
                        $"{Results.RightArmMuscle:F1} kg",
                        $"{Results.LeftLegMuscle:F1} kg",
                        $"{Results.RightLegMuscle:F1} kg"
                    );

                    figSegFat.SetValues(
                        $"trup {Results.TrunkFat:F1} kg",
                        $"{Results.LeftArmFat:F1} kg",
                        $"{Results.RightArmFat:F1} kg",
                        $"{Results.LeftLegFat:F1} kg",
                        $"{Results.RightLegFat:F1} kg"
                    );

                }
                else
                {
                    // Without per-limb data, the arm and leg totals are split evenly: an ArmMuscle
                    // of 6.4 shows 3.2 kg on each side.
                    figSegMuscle.SetValues(
                        $"trup {Results.TrunkMuscle:F1} kg",
                        $"{Results.ArmMuscle / 2.0f:F1} kg",
                        $"{Results.ArmMuscle / 2.0f:F1} kg",
                        $"{Results.LegMuscle / 2.0f:F1} kg",
                        $"{Results.LegMuscle / 2.0f:F1} kg"
                    );

                    figSegFat.SetValues(
                        $"trup {Results.TrunkFat:F1} kg",
                        $"{Results.ArmFat / 2.0f:F1} kg",
                        $"{Results.ArmFat / 2.0f:F1} kg",
                        $"{Results.LegFat / 2.0f:F1} kg",
                        $"{Results.LegFat / 2.0f:F1} kg"
                    );

                }

                // Visceral fat is shown as an area in cm².
                figVFat.SetVFat = $"{Results.VisceralFat:F0} cm²";

                figHydro.SetECW = $"{Results.ECWPrc:F0} %";
                figHydro.SetICW = $"{Results.ICWPrc:F0} %";
                figHydro.SetTBW = $"{Results.TBWPrc:F0} %";
                figHydro.SetTBWabs = $"{Results.TBW:F0} litrů";

                // The TBW norm uses the same zero rule but is shown without parentheses.
                if (min_norm_tbw != 0 && max_norm_tbw != 0)
                    figHydro.SetTBWnorm = $"{min_norm_tbw:F0} % - {max_norm_tbw:F0} %";
                else
                    figHydro.SetTBWnorm = "";


            }

        }
    }
}
