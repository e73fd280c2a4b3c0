using System.IO;

class bh
{
    // copies the decrypted stream asynchronously, waiting for the end
    internal static void oc(Stream source, Stream destination)
    {
        source.CopyToAsync(destination).GetAwaiter().GetResult();
    }
}
