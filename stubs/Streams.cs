// Stand-in helper shared by the Aspose stand-ins: an input stream is read whole from its start, since
// src/ hands in MemoryStreams it has just written without rewinding them.
using System.IO;

namespace Aspose
{
    internal static class Streams
    {
        public static byte[] ReadAll(Stream stream)
        {
            var copy = new MemoryStream();
            if (stream.CanSeek)
                stream.Position = 0;
            stream.CopyTo(copy);
            return copy.ToArray();
        }
    }
}
