using System.Security.Cryptography;
using System.Reflection.Emit;
using System.Net.Sockets;
using PluginBase;
using PluginBase.Model;
using brabetra;
using brabetra.Data;

sealed class Batcher
{
    /// <summary>
    /// Single shared instance, created once when the Batcher type initializes.
    /// </summary>
    public static Batcher BatcherInstance = new Batcher();
}
