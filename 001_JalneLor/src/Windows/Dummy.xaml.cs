using System.Windows;

namespace JalneLor.Windows
{
    /// <summary>
    /// Interaction logic for Dummy.xaml
    /// </summary>
    public partial class Dummy : Window
    {
        public Dummy()
        {
            // Loads Dummy.xaml; named controls stay null until this call completes.
            InitializeComponent();
        }
    }
}
