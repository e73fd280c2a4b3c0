using System.Windows;

namespace JalneLor.Updater
{
    /// <summary>
    /// Interaction logic for UpdatePrompt.xaml
    /// </summary>
    public partial class UpdatePrompt : Window
    {
        /// <summary>
        /// Only loads the XAML-defined window; no behaviour is added here.
        /// </summary>
        public UpdatePrompt()
        {
            InitializeComponent();
        }
    }
}
