/*
 * Holds the Syncfusion license key string as a compile-time constant.
 */
namespace JalneLor.ReportsV2.Combined
{
    /// <summary>Syncfusion license key.</summary>
    public static class SyncfusionKey
    {
        public const string Value = "YOUR_SYNCFUSION_LICENSE_KEY";
    }
}
