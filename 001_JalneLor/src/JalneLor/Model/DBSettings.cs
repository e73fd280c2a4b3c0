using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Media.Imaging;
using Microsoft.EntityFrameworkCore;

namespace JalneLor.Model
{
    /// <summary>
    /// Static key-value store over two tables, looked up by Key: Settings holds strings and Blobs
    /// holds byte arrays. Every method opens its own context from DB.GetLocalModel and disposes it
    /// before returning, so no entity outlives the call.
    /// </summary>
    class DBSettings
    {
        /// <summary>
        /// Returns the Value of the first Settings row with this key, or null when no row matches.
        /// </summary>
        public static string GetKey(string key)
        {
            using (var db = DB.GetLocalModel())
            {
                return db.Settings.FirstOrDefault(x => x.Key == key)?.Value;
            }
        }

        /// <summary>
        /// Same lookup as GetKey but against Blobs; null when the key is absent.
        /// </summary>
        public static byte[] GetBlob(string key)
        {
            using (var db = DB.GetLocalModel())
            {
                return db.Blobs.FirstOrDefault(x => x.Key == key)?.Value;
            }
        }

        public static async Task<string> GetKeyAsync(string key)
        {
            using (var db = DB.GetLocalModel())
            {
                return (await db.Settings.FirstOrDefaultAsync(x => x.Key == key))?.Value;
            }
        }

        /// <summary>
        /// Treats the Settings value as a file path first, then falls back to the Blobs row with
        /// the same key; null if neither gives an image.
        /// </summary>
        public static BitmapImage GetImage(string key)
        {
            using (var db = DB.GetLocalModel())
            {
                var val = db.Settings.FirstOrDefault(x => x.Key == key)?.Value;
                // File.Exists returns false for null, so a missing setting drops straight to the
                // blob lookup.
                if (System.IO.File.Exists(val))
                    return new BitmapImage(new Uri(val, UriKind.Absolute));
                var blob = db.Blobs.FirstOrDefault(x => x.Key == key);
                if (blob != null)
                    return Helpers.Images.BytesToImage(blob.Value);
                return null;
            }
        }

        /// <summary>
        /// Upsert: adds a new row when the key is missing, otherwise overwrites the existing row's
        /// value.
        /// </summary>
        public static void SetKey(string key, string value)
        {
            using (var db = DB.GetLocalModel())
            {
                var oldValue = db.Settings.FirstOrDefault(x => x.Key == key);
                if (oldValue == null)
                {
                    db.Settings.Add(new Settings(){Key = key, Value = value});
                }
                else
                {
                    // The row came from this same context, so it is tracked and SaveChanges writes
                    // the change without an explicit Update.
                    oldValue.Value = value;
                }
                db.SaveChanges();
            }
        }

        /// <summary>
        /// Same upsert as SetKey, for byte arrays.
        /// </summary>
        public static void SetBlob(string key, byte[] value)
        {
            using (var db = DB.GetLocalModel())
            {
                var oldValue = db.Blobs.FirstOrDefault(x => x.Key == key);
                if (oldValue == null)
                {
                    db.Blobs.Add(new Blob(){Key = key, Value = value});
                }
                else
                {
                    oldValue.Value = value;
                }
                db.SaveChanges();
            }
        }

        /// <summary>
        /// Async form of SetKey; both the lookup and the save are awaited before the context is
        /// disposed.
        /// </summary>
        public static async Task SetKeyAsync(string key, string value)
        {
            using (var db = DB.GetLocalModel())
            {
                var oldValue = await db.Settings.FirstOrDefaultAsync(x => x.Key == key);
                if (oldValue == null)
                {
                    db.Settings.Add(new Settings(){Key = key, Value = value});
                }
                else
                {
                    oldValue.Value = value;
                }
                await db.SaveChangesAsync();
            }
        }
    }
}
