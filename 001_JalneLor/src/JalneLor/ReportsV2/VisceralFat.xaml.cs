/*
 * Shows a visceral fat reading by copying a write-only string straight into a text box.
 */
using System.Windows.Controls;


namespace JalneLor.ReportsV2
{
    /// <summary>
    /// Interaction logic for VisceralFat.xaml
    /// </summary>
    public partial class VisceralFat : UserControl
    {
        public VisceralFat()
        {
            InitializeComponent();
        }

        public string SetVFat
        {
            set { txtVfat.Text = value; }
        }
    }
}
