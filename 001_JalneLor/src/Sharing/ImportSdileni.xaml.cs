using System.Windows;
using System.Windows.Input;

namespace JalneLor.Sharing
{
    // Lists what was shared under this workplace's share code and imports the chosen items.
    public partial class ImportSdileni : Window
    {
        private class SharedItem
        {
            internal string Id;
            internal BTSharedMessage Data;
            internal string Text;

            public override string ToString() => Text;
        }

        public ImportSdileni()
        {
            InitializeComponent();
        }

        private async void Window_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                Mouse.OverrideCursor = Cursors.Wait;
                var items = new List<SharedItem>();
                foreach (var (name, date) in (await DataBlobs.ListBlobs(BTShareAzure.hmac + "/")).OrderByDescending(x => x.date))
                {
                    if (!name.EndsWith(".btsm"))
                        continue;
                    var data = await DataBlobs.DownloadBlob<BTSharedMessage>(name, BTShareAzure.encriptionKeyTxt);
                    var client = data.ClientData.First();
                    string visits = string.Join(", ", client.Sessions.Select(x => x.Date.ToString("d")));
                    items.Add(new SharedItem
                    {
                        Id = name[(name.IndexOf('/') + 1)..^".btsm".Length],
                        Data = data,
                        Text = $"{date?.LocalDateTime:g}  {client.PrivateData.Identifier}, návštěvy: {visits}"
                    });
                }
                listShared.ItemsSource = items;
            }
            catch (Exception ex)
            {
                Errors.Log(null, ex);
                MessageBox.Show("Sdílená data nelze načíst: " + ex.Message, "Chyba", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                Mouse.OverrideCursor = null;
            }
        }

        private async void btnImport_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Mouse.OverrideCursor = Cursors.Wait;
                foreach (SharedItem item in listShared.SelectedItems)
                {
                    await BTShareAzure.Import(item.Data, item.Id);
                }
                MessageBox.Show("Vybraná data byla importována", "Import ze sdílení", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                Close();
            }
            catch (Exception ex)
            {
                Errors.Log(null, ex, true);
            }
            finally
            {
                Mouse.OverrideCursor = null;
            }
        }

        private void btnClose_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
