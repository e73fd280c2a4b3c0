using System;
using System.Net.Sockets;
using System.Reflection.Emit;
using System.Security.Cryptography;
using brabetra;
using brabetra.Data;
using PluginBase;
using PluginBase.Model;

[Flags]
enum FlagSet
{
    /// <summary>
    /// Equals Flag1 | Flag2 | Flag4. Flag3, Flag5 and Flag6 are combinations of these bits.
    /// </summary>
    LowThreeBits = 7,
    None = 0,
    Flag1 = 1,
    Flag2 = 2,
    Flag3 = 3,
    Flag4 = 4,
    Flag5 = 5,
    Flag6 = 6,
    Flag16 = 16,
    Flag32 = 32,
    Flag64 = 64,
    Flag128 = 128
}
