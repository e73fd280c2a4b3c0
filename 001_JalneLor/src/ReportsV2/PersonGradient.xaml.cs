/*
 * A labelled card whose write-only properties set a top title and the bottom colour, and fill
 * placeholders inside one data text.
 */
using System.Windows.Controls;
using System.Windows.Media;

namespace JalneLor.ReportsV2;

public partial class PersonGradient : UserControl
{
    public string Title { set => this.txtTitleTop.Text = value; }
    /// <summary>
    /// Value and Range both edit txtData, and each Replace finds its placeholder only once, so
    /// setting either property again leaves the text unchanged.
    /// </summary>
    public string Value { set => this.txtData.Text = this.txtData.Text.Replace("title", value); }
    public string Range { set => this.txtData.Text = this.txtData.Text.Replace("range", value); }
    public Color Color { set => this.colorBottom.Color = value; }
    public PersonGradient()
    {
        InitializeComponent();
    }
}
