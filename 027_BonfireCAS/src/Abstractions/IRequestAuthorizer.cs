using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace Bonfire.CAS.Abstractions
{
    /// <summary>
    /// Adds authorization to an object store request before it is sent.
    /// </summary>
    public interface IRequestAuthorizer
    {
        Task AuthorizeAsync(HttpRequestMessage request, RequestAuthorizationContext context, CancellationToken ct);
    }
}
