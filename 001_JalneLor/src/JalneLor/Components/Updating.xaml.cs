/*
 * Loads its XAML layout and holds no logic of its own.
 */
using System.Windows;
using System.Windows.Controls;

namespace JalneLor.Components
{
    public partial class Updating : UserControl
    {
        public Updating()
        {
            InitializeComponent();
        }
    }
}
