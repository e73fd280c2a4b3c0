using System.Security.Cryptography;
using System.Reflection.Emit;
using System.Net.Sockets;
using PluginBase;
using PluginBase.Model;
using brabetra;
using brabetra.Data;

sealed class Builder
{
    internal static Builder BuilderInstance = new Builder();

    internal static Phase Current;

    internal static void Run(Phase phase) => Current = phase;
}
