using System.Net.Sockets;
using brabetra;
using brabetra.Data;

/// <summary>
/// Stage0 through Stage4 are 0 through 4, and default(Stage) is Stage0.
/// </summary>
enum Stage
{
    Stage0,
    Stage1,
    Stage2,
    Stage3,
    Stage4
}
