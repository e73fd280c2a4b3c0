/*
 * Shows cell hydration figures. The constructor tints the embedded figure blue and blanks its
 * title, value and range texts. Write-only string properties put caller-formatted text straight
 * into the water percentage and volume fields.
 */
using JalneLor.Model;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace JalneLor.ReportsV2
{
    public partial class CellHydration : UserControl
    {
        public CellHydration()
        {
            InitializeComponent();
            man.Color = System.Windows.Media.Color.FromRgb(0x23, 0x94, 0xCC);
            man.Title = "";
            man.Value = "";
            man.Range = "";
        }

        /// <summary>
        /// Each setter copies the string as given, so the caller supplies any formatting and units.
        /// </summary>
        public string SetICW
        {
            set
            {
                txtICWprc.Text = value;
            }
        }

        public string SetECW
        {
            set
            {
                txtECWprc.Text = value;
            }
        }

        public string SetTBW
        {
            set
            {
                txtCTVprc.Text = value;
            }
        }

        public string SetTBWabs
        {
            set
            {
                txtCTVliter.Text = value;
            }
        }

        public string SetTBWnorm
        {
            set
            {
                txtCTVnorm.Text = value;
            }
        }
    }
}
