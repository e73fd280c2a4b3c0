/*
 * Drives a vertical gauge control: a write-only fraction moves an arrow pointer along a vertical
 * track, and a write-only name picks which one of three gradient paths is shown.
 */
using System.Windows;
using System.Windows.Controls;

namespace JalneLor.ReportsV2
{
    /// <summary>
    /// Interaction logic for VerticalGauge.xaml
    /// </summary>
    public partial class VerticalGauge : UserControl
    {
        const double bottom = 4;
        const double top = -342;
        /// <summary>
        /// Equals bottom minus top, so a Value of 1 moves the pointer from 4 up to -342.
        /// </summary>
        const double range = 346;
        public VerticalGauge()
        {
            InitializeComponent();
        }

        public double Value
        {
            set 
            {             
                // Y falls as the pointer rises, so 0 gives Y 4 and 0.5 gives 4 - 173 = -169;
                // values outside 0 to 1 are not clamped.
                double v = value * range;
                arrowPointer.Y = bottom - v;
            }
        }
        public string Gradient
        { 
            set 
            {
                // Matching is exact and case-sensitive; any other string leaves the paths as they
                // were.
                switch (value)
                {
                    case "water":
                        pathWater.Visibility = Visibility.Visible;
                        pathMuscle.Visibility = Visibility.Hidden;
                        pathFat.Visibility = Visibility.Hidden;
                        break;
                    case "fat":
                        pathWater.Visibility = Visibility.Hidden;
                        pathMuscle.Visibility = Visibility.Hidden;
                        pathFat.Visibility = Visibility.Visible;
                        break;
                    case "muscle":
                        pathWater.Visibility = Visibility.Hidden;
                        pathMuscle.Visibility = Visibility.Visible;
                        pathFat.Visibility = Visibility.Hidden;
                        break;
                }
            } 
        }
    }
}
