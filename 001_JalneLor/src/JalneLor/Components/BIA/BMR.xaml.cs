/*
 * Shows a basal metabolic rate in a user control: one overload writes rounded kcal and kJ figures
 * with a fixed kcal unit, the other writes one rounded value with a unit chosen by the caller.
 */
using System.Windows;
using System.Windows.Controls;

namespace JalneLor.Components.BIA
{
    /// <summary>
    /// Interaction logic for BMR.xaml
    /// </summary>
    public partial class BMR : UserControl
    {
        public BMR()
        {
            InitializeComponent();
        }
        internal void SetValues(float bmr, float bmr_KJ)
        {
            txtValue.Text = $"{bmr:F0}";
            txtUnit.Text = "kcal";
            txtValueKJ.Text = $"{bmr_KJ:F0} kJ";
        }
        /// <summary>
        /// Leaves txtValueKJ as it is, so a kJ line written earlier by the float overload stays on
        /// screen.
        /// </summary>
        public void SetValues(double bmr, string units= "kcal")
        {
            txtValue.Text = $"{bmr:F0}";
            txtUnit.Text = units;
        }
    }
}
