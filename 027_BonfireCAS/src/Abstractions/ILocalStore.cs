/*
 * Local file storage keyed by CAS URI. It maps a URI to its path, checks whether an entry exists
 * and opens it, writes a stream's content and deletes entries.
 */
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Bonfire.CAS.Core;

namespace Bonfire.CAS.Abstractions
{
    public interface ILocalStore
    {
        string GetPathFor(CasUri uri);
        Task<bool> ExistsAsync(CasUri uri, CancellationToken ct = default);
        Task<Stream> TryOpenReadAsync(CasUri uri, CancellationToken ct = default);
        Task<MemoryStream> WriteAsync(CasUri uri, Stream content, CancellationToken ct = default);
        Task DeleteAsync(CasUri uri, CancellationToken ct = default);
    }
}
