/*
 * A dialog that sends its typed text through BTShareAzure.SendMessage and puts focus in the text
 * box on load.
 */
using System;
using System.Windows;

namespace JalneLor.Sharing
{
    /// <summary>
    /// Interaction logic for SharedMessage.xaml
    /// </summary>
    public partial class SharedMessage : Window
    {
        public SharedMessage()
        {
            InitializeComponent();
        }

        private async void btnSend_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                await BTShareAzure.SendMessage(txtMessage.Text);
                // The window closes only after the send completes without throwing.
                this.Close();
            }
            catch (Exception ex)
            {
                // On failure the window stays open with the text kept, so the user can retry.
                MessageBox.Show(ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }

        }

        private void btnClose_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            txtMessage.Focus();
        }
    }
}
