using System.Windows;

namespace JalneLor.Windows
{
    /// <summary>
    /// Interaction logic for Export.xaml
    /// </summary>
    public partial class Export : Window
    {
        public Export()
        {
            // Loads Export.xaml; any code touching its controls must come after this.
            InitializeComponent();
        }
    }
}
