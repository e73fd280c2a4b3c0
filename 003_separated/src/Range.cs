using System;
using System.Net.Sockets;
using brabetra;
using brabetra.Data;

/// <summary>
/// Fields are public and unchecked. A default Range has Start and End both 0.
/// </summary>
struct Range
{
    public int Start;
    public int End;
}
