/*
 * A WPF dialog for creating a new client or editing or deleting an existing one. The parameterless
 * constructor opens it in add mode with the delete button hidden. The other constructor keeps the
 * given client and fills the fields from its PrivateData. OK checks the identifier and year, then
 * calls Model.Clients.AddAsync or Update depending on whether a client was supplied.
 */
using System;
using System.Globalization;
using System.Windows;

namespace JalneLor.Components.Client
{
    /// <summary>
    /// Interaction logic for Detail.xaml
    /// </summary>
    public partial class Detail : Window
    {
        /// <summary>
        /// Null when the parameterless constructor was used; btnOk_Click relies on this to choose
        /// between adding and updating.
        /// </summary>
        JalneLor.Client client;

        public Detail()
        {
            InitializeComponent();
            // In add mode there is no stored record to delete, so the button is hidden.
            btnDelete.Visibility = Visibility.Hidden;
        }

        internal Detail(JalneLor.Client c)
        {
            client = c;
            InitializeComponent();
            // set params
            txtId.Text = c.PrivateData.Identifier;
            txtKategie.Text = c.PrivateData.Category;
            txtPoznamka.Text = c.PrivateData.Notes;
            // Only the year of the stored date is shown; a null date leaves the box empty.
            txtRokNarozeni.Text = c.PrivateData.Narozen?.Year.ToString();
            // A Pohlavi value matching neither case leaves both radio buttons unchecked.
            switch (c.PrivateData.Pohlavi)
            {
                case Pohlavi.Muz:
                    rbMuz.IsChecked = true;
                    break;
                case Pohlavi.Zena:
                    rbZena.IsChecked = true;
                    break;
            }
        }

        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        private async void btnOk_Click(object sender, RoutedEventArgs e)
        {
            // An empty identifier makes the click do nothing, and the dialog stays open.
            if (txtId.Text == "") { return; }
            Pohlavi? pohlavi = null;
            if (rbMuz.IsChecked.Value)
                pohlavi = Pohlavi.Muz;
            else if (rbZena.IsChecked.Value)
                pohlavi = Pohlavi.Zena;

            DateTime? narozen = null;
            if (!string.IsNullOrEmpty(txtRokNarozeni.Text))
            {
                // Only exactly four digits parse, e.g. "1985" becomes 1 January 1985 at midnight;
                // "85" shows the error and keeps the dialog open.
                if (DateTime.TryParseExact(txtRokNarozeni.Text, "yyyy", CultureInfo.InvariantCulture, DateTimeStyles.None, out var datum))
                    narozen = datum;
                else
                {
                    System.Windows.MessageBox.Show("Chybý formát roku", "Chyba", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }
            }


            if (client == null)
            {
                await Model.Clients.AddAsync(txtId.Text, txtKategie.Text, txtPoznamka.Text, pohlavi, narozen);
                DialogResult = true;
                Close();
            }
            else
            {
                await Model.Clients.Update(client, txtId.Text, txtKategie.Text, txtPoznamka.Text, pohlavi, narozen);
                DialogResult = true;
                Close();
            }
        }

        private async void btnDelete_Click(object sender, RoutedEventArgs e)
        {
            if (System.Windows.MessageBox.Show("Opravdu smazat klienta?", "Smazat", MessageBoxButton.YesNo, MessageBoxImage.Question) == System.Windows.MessageBoxResult.Yes)
            {
                await Model.Clients.Delete(client.Id);
                // The caller gets false here just as on cancel, so DialogResult alone cannot tell
                // a deletion from a cancellation.
                DialogResult = false;
                Close();
            }
        }
    }
}
