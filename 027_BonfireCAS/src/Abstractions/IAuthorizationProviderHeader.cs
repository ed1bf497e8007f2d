using System.Threading;
using System.Threading.Tasks;

namespace Bonfire.CAS.Abstractions
{
    public interface IAuthorizationProviderHeader
    {
        /// <summary>
        /// The value of the Authorization header, or null for an anonymous request.
        /// </summary>
        Task<string> GetAuthorizationHeaderAsync(RequestAuthorizationContext context, CancellationToken ct);
    }
}
