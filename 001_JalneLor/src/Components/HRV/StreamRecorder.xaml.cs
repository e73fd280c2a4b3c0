using System.Windows.Controls;

namespace JalneLor.Components.HRV
{
    /// <summary>
    /// Interakční logika pro StreamRecorder.xaml
    /// </summary>
    public partial class StreamRecorder : UserControl
    {
        /// <summary>
        /// Only loads the XAML content; this class adds no behaviour.
        /// </summary>
        public StreamRecorder()
        {
            InitializeComponent();
        }
    }
}
