/*
 * A user control that shows one area value, set from outside through SetValues after construction.
 */
using System.Windows;
using System.Windows.Controls;

namespace JalneLor.Components.BIA
{
    /// <summary>
    /// Lógica de interacción para VFat.xaml
    /// </summary>
    public partial class VFat : UserControl
    {
        public VFat()
        {
            InitializeComponent();
        }

        public void SetValues(double vfat)
        {
            // Rounds to a whole number, so 87.6 shows as "88 cm²".
            txtVfat.Text = $"{vfat:F0} cm²";
        }
    }
}
