namespace PluginBase.Model
{
    // The plug-in's files import this namespace; the contract keeps it for them.
    public static class PluginInfo
    {
        public const string ContractVersion = "1";
    }
}
