/*
 * Shows the icw and ecw values as whole-number percentages. F0 rounds, so 61.6 displays as "62 %",
 * and callers must pass percents, since 0.62 would show "1 %".
 */
using System.Windows;
using System.Windows.Controls;

namespace JalneLor.Components.BIA
{
    /// <summary>
    /// Interaction logic for EcwIcw.xaml
    /// </summary>
    public partial class EcwIcw : UserControl
    {
        public EcwIcw()
        {
            InitializeComponent();
        }
        public void SetValues(double icw, double ecw)
        {
            txtICW.Text = $"{icw:F0} %";
            txtECW.Text = $"{ecw:F0} %";
        }
    }
}
