/*
 * A single row showing a caption and an already formatted value, both set once in the constructor
 * after InitializeComponent creates the text blocks.
 */
using System.Windows.Controls;

namespace JalneLor.Components.Ewing
{
    /// <summary>
    /// Interakční logika pro EwResultLine.xaml
    /// </summary>
    public partial class EwResultLine : UserControl
    {
        public EwResultLine(string label, string value)
        {
            InitializeComponent();
            this.txtLabel.Text = label;
            this.txtValue.Text = value;
        }
    }
}
