// Stands in for Syncfusion.Licensing (paid, not to be used): nothing here needs a licence, so registering one does
// nothing.
namespace Syncfusion.Licensing
{
    public static class SyncfusionLicenseProvider
    {
        public static void RegisterLicense(string licenseKey)
        {
        }
    }
}
