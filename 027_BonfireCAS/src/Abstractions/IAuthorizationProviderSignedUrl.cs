using System.Threading;
using System.Threading.Tasks;

namespace Bonfire.CAS.Abstractions
{
    public interface IAuthorizationProviderSignedUrl
    {
        /// <summary>
        /// The signed query string, with its leading '?', to append to the object URI; null or
        /// empty when there is none.
        /// </summary>
        Task<string> GetSignedUriAsync(RequestAuthorizationContext context, CancellationToken ct);
    }
}
