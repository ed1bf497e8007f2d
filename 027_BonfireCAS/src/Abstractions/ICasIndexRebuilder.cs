/*
 * Rebuilds the index asynchronously; the returned bool reports the outcome.
 */
using System.Threading;
using System.Threading.Tasks;

namespace Bonfire.CAS.Abstractions
{
    public interface ICasIndexRebuilder
    {
        Task<bool> RebuildAsync(CancellationToken ct = default);
    }
}
