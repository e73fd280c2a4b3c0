using System.Net.Sockets;
using brabetra;
using brabetra.Data;

enum OpenMode
{
    None,
    Read,
    Write,
    /// <summary>
    /// Append is 4, so Read (1), Write (2) and Append use distinct bits.
    /// </summary>
    Append = 4
}
