using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;

namespace JalneLor
{
    // An overlay in MainWindow's dialog grid: one dialog at a time.
    internal static class Dialogs
    {
        private static Grid grid;

        internal static void RegisterGrid(Grid dialogGrid) => grid = dialogGrid;

        internal static void Show(UIElement dialog)
        {
            grid?.Dispatcher.Invoke(() =>
            {
                grid.Children.Clear();
                grid.Children.Add(dialog);
            });
        }

        internal static void Clear() => grid?.Dispatcher.Invoke(() => grid.Children.Clear());

        internal static void OpenBrowser(string url)
        {
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
        }
    }
}
