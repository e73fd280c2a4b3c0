/*
 * Fills a gauge with a title, two percentage texts, a gradient colour, a fill level and either the
 * man or the woman image.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace JalneLor.Components.BIA
{
    /// <summary>
    /// Interaction logic for HumanGauge.xaml
    /// </summary>
    public partial class HumanGauge : UserControl
    {
        public HumanGauge()
        {
            InitializeComponent();
        }

        public void SetValues(string title, string percentage, string percentage2, System.Windows.Media.Color color, double value, bool isMan = true)
        {
            txtTitle.Text = title;
            txtPercentage.Text = percentage;
            txtPercentage2.Text = percentage2;
            gradA.Color = color;
            gradB.Color = color;
            // gradB and gradC share one offset, which makes a hard edge. A value of 0.3 places
            // that edge at offset 0.7, and values outside 0 to 1 push it off the gradient.
            gradC.Offset = 1 - value;
            gradB.Offset = 1 - value;
            // Hidden rather than Collapsed keeps the layout space of both images, so switching
            // between them does not move the gauge.
            if (isMan)
            {
                imgMan.Visibility = Visibility.Visible;
                imgWoman.Visibility = Visibility.Hidden;
            }
            else
            {
                imgMan.Visibility = Visibility.Hidden;
                imgWoman.Visibility = Visibility.Visible;
            }
        }
    }
}
