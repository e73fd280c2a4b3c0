using System.IO;
using System.Windows.Media.Imaging;

namespace JalneLor.Helpers
{
    internal static class Images
    {
        internal static BitmapImage BytesToImage(byte[] data)
        {
            var image = new BitmapImage();
            using (var stream = new MemoryStream(data))
            {
                image.BeginInit();
                image.CacheOption = BitmapCacheOption.OnLoad;
                image.StreamSource = stream;
                image.EndInit();
            }
            image.Freeze();
            return image;
        }
    }
}
