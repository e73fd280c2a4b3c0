using System.Net.Sockets;
using brabetra;
using brabetra.Data;

interface IDynamicInvoker
{
    /// <summary>
    /// The result comes back as object, so value-type results arrive boxed.
    /// </summary>
    object Invoke(object target, object[] arguments);
}
