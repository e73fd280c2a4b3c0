/*
 * Sharing role: Receiver is 0 and therefore the default, Sender is 1.
 */
namespace JalneLor.Sharing
{
    public enum ShareMode
    {
        Receiver = 0,
        Sender = 1
    }
}
