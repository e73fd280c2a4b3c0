/*
 * A body figure in two calls. SetColors recolours every Path in layer1, giving two named paths the
 * outline and fill colours and the rest the muscle colour. SetValues writes five region labels:
 * trunk, both arms and both legs.
 */
using System.Windows.Media;
using System.Windows.Controls;
using System.Windows.Shapes;

namespace JalneLor.ReportsV2;

public partial class PersonMuscula : UserControl
{
    #region Constructors
    public PersonMuscula()
    {
        InitializeComponent();

    }
    #endregion

    #region Public Functions
    public void SetColors(Color muscles, Color outline, Color fill)
    {
        // One muscle brush is shared by every Path that is not one of the two named ones.
        SolidColorBrush mb = new SolidColorBrush(muscles);

        // Every child of layer1 must be a Path, because the foreach cast throws
        // InvalidCastException on any other element.
        foreach (Path path in this.layer1.Children)
        {
            if (path.Name == "path494")
                path.Fill = new SolidColorBrush(outline);
            else if (path.Name == "path1655")
                path.Fill = new SolidColorBrush(fill);
            else
                path.Fill = mb;
        }
    }
    public void SetValues(string T, string LA, string RA, string LL, string RL)
    {
        this.txtTrunk.Text = T;

        this.txtLA.Text = LA;
        this.txtRA.Text = RA;

        this.txtLL.Text = LL;
        this.txtRL.Text = RL;
    }
    #endregion
}
