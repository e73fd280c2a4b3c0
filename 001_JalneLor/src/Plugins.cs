using System.IO;
using System.Reflection;
using PluginBase;

namespace JalneLor
{
    internal static class Plugins
    {
        internal const string PluginFile = "brabetra.dll";

        // The BIA calculation and licence plug-in's command, once loaded.
        internal static ICommand GC { get; private set; }

        internal static void LoadCommands()
        {
            string path = Path.Combine(AppContext.BaseDirectory, PluginFile);
            Assembly assembly = Assembly.LoadFrom(path);
            Type type = assembly.GetTypes().FirstOrDefault(t => typeof(ICommand).IsAssignableFrom(t) && !t.IsAbstract)
                ?? throw new InvalidOperationException($"{PluginFile} neobsahuje příkaz ICommand.");
            GC = (ICommand)Activator.CreateInstance(type);
        }
    }
}
