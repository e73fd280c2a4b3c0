using System.Security.Cryptography;
using System.Reflection.Emit;
using System.Net.Sockets;
using PluginBase;
using PluginBase.Model;
using brabetra;
using brabetra.Data;

sealed class Mapper
{
    public static Mapper MapperInstance = new Mapper();

    internal static Phase Map(int i) => (Phase)(i & 3);
}
