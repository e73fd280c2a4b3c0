using System.IO;

class AsyncStreamCopier
{
    // copies the decrypted stream asynchronously, waiting for the end
    internal static void CopyToEnd(Stream source, Stream destination)
    {
        source.CopyToAsync(destination).GetAwaiter().GetResult();
    }
}
