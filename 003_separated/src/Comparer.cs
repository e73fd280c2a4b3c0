using System.Collections.Generic;
using System.Collections;
using System.Security.Cryptography;
using System.Reflection.Emit;
using System.Net.Sockets;
using PluginBase;
using PluginBase.Model;
using brabetra;
using brabetra.Data;

sealed class Comparer
{
    /// <summary>
    /// Single shared instance, created once when the Comparer type initializes.
    /// </summary>
    internal static Comparer ComparerInstance = new Comparer();
}
