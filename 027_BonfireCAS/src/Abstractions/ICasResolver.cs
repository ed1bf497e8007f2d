/*
 * Content-addressed reading and writing: WriteAsync stores bytes and returns their URI, and a URI
 * resolves back to bytes, a stream or a local file path.
 */
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Bonfire.CAS.Core;

namespace Bonfire.CAS.Abstractions
{
    public interface ICasResolver
    {
        Task<CasUri> WriteAsync(byte[] bytes, CancellationToken ct = default);
        Task<byte[]> ResolveBytesAsync(CasUri uri, CancellationToken ct = default);
        Task<Stream> ResolveStreamAsync(CasUri uri, CancellationToken ct = default);
        Task<string> EnsureLocalPathAsync(CasUri uri, CancellationToken ct = default);
    }
}
