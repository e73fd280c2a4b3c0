using System.Net.Sockets;
using brabetra;
using brabetra.Data;

/// <summary>
/// Copying this struct copies the Payload reference, not the object it points to.
/// </summary>
struct PhasedItem
{
    public Phase Phase;
    public object Payload;
}

/// <summary>
/// Values follow declaration order, starting at Idle = 0, so reordering changes stored numbers.
/// </summary>
enum Phase
{
    Idle,
    Running,
    Paused,
    Done
}
