/*
 * Copies a stream from its current position to the end into a new byte array through a
 * MemoryStream, without disposing the input. The async variant honours a cancellation token.
 */
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace Solo.Connect
{
    internal static class StreamExtensions
    {
        internal static byte[] ReadFully(this Stream input)
        {
            using var ms = new MemoryStream();

            input.CopyTo(ms);

            return ms.ToArray();
        }

        internal static async Task<byte[]> ReadFullyAsync(this Stream input, CancellationToken ct)
        {
            using var ms = new MemoryStream();

            await input.CopyToAsync(ms, ct);

            return ms.ToArray();
        }
    }
}
