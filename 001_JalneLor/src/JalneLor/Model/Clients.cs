using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using Microsoft.EntityFrameworkCore;
using JalneLor.Crypto;

namespace JalneLor.Model
{
    // The client records: the data side, and the client list with its group filter in MainWindow.
    // Private data is encrypted, so the search runs in memory.
    internal static class Clients
    {
        private static List<Client> clients = new List<Client>();
        private static ListBox? listBox;
        private static volatile bool IsLocked = false;

        internal static void Lock() => IsLocked = true;

        internal static void Unlock() => IsLocked = false;

        // the clients this workplace can read: a private client only with the password's key
        internal static async Task<List<Client>> LoadAsync()
        {
            using (BTModelBase db = DB.GetModel())
            {
                var all = await db.Clients.AsNoTracking().ToListAsync();
                clients = all.Where(x => !x.IsPP || SecureData.DataSK != null).OrderBy(x => x.ToString()).ToList();
            }
            return clients;
        }

        internal static List<Client> Search(string? group, string? text)
        {
            text = text?.Trim().ToLower();
            return clients.Where(x => (string.IsNullOrEmpty(group) || x.PrivateData.Category == group)
                && (string.IsNullOrEmpty(text) || x.ToString().ToLower().Contains(text) || (x.PrivateData.Notes?.ToLower().Contains(text) ?? false))).ToList();
        }

        internal static async Task RefreshAsync(ListBox listBoxClients, ComboBox cmbClientGroup, bool selectNew = false, DateTime? selectByZalozen = null)
        {
            listBox = listBoxClients;
            try
            {
                await LoadAsync();
                listBoxClients.Dispatcher.Invoke(() =>
                {
                    cmbClientGroup.ItemsSource = clients.Select(x => x.PrivateData.Category).Where(x => !string.IsNullOrEmpty(x)).Distinct().OrderBy(x => x).ToList();
                    listBoxClients.ItemsSource = new ObservableCollection<Client>(Search(cmbClientGroup.SelectedItem as string, null));
                    if (selectNew)
                        listBoxClients.SelectedItem = clients.OrderByDescending(x => x.Zalozen).FirstOrDefault();
                    else if (selectByZalozen != null)
                        listBoxClients.SelectedItem = clients.FirstOrDefault(x => x.Zalozen == selectByZalozen);
                });
            }
            catch (Exception ex)
            {
                await Errors.LogAsync(null, ex, false);
            }
        }

        internal static void SearchChanged(string? group, string? text)
        {
            if (listBox == null || IsLocked)
                return;
            listBox.ItemsSource = new ObservableCollection<Client>(Search(group, text));
        }

        internal static bool New() => new Components.Client.Detail { Owner = Application.Current.MainWindow }.ShowDialog() == true;

        internal static bool Edit(Client? client)
        {
            if (client == null)
                return false;
            return new Components.Client.Detail(client) { Owner = Application.Current.MainWindow }.ShowDialog() == true;
        }

        internal static async Task AddAsync(string identifier, string category, string notes, Pohlavi? pohlavi, DateTime? narozen)
        {
            using (BTModelBase db = DB.GetModel())
            {
                var client = new Client { Zalozen = DateTime.Now.RoundToMilliseconds() };
                client.PrivateData = new ClientPrivate { Identifier = identifier, Category = category, Notes = notes, Pohlavi = pohlavi, Narozen = narozen };
                db.Clients.Add(client);
                await db.SaveChangesAsync();
            }
        }

        // changes the client in place (the list shows the same object) and in the database
        internal static async Task Update(Client client, string identifier, string category, string notes, Pohlavi? pohlavi, DateTime? narozen)
        {
            var data = client.PrivateData;
            data.Identifier = identifier;
            data.Category = category;
            data.Notes = notes;
            data.Pohlavi = pohlavi;
            data.Narozen = narozen;
            client.PrivateData = data;
            using (BTModelBase db = DB.GetModel())
            {
                var fromDB = await db.Clients.FindAsync(client.Id);
                if (fromDB != null)
                {
                    fromDB.Private = client.Private;
                    fromDB.IsPP = client.IsPP;
                    await db.SaveChangesAsync();
                }
            }
        }

        internal static async Task Delete(int id)
        {
            using (BTModelBase db = DB.GetModel())
            {
                var fromDB = await db.Clients.FindAsync(id);
                if (fromDB != null)
                {
                    fromDB.Smazano = true;
                    await db.SaveChangesAsync();
                }
            }
        }
    }
}
