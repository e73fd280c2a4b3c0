namespace PluginBase
{
    public interface ICommand
    {
        string Name { get; }
        string Description { get; }

        byte[] Execute(string cmd, byte[] data);
    }
}
