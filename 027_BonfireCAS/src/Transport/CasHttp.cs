using System.Net.Http;

namespace Bonfire.CAS.Transport
{
    public static class CasHttp
    {
        /// <summary>
        /// One client shared by every resolver, so connections are reused.
        /// </summary>
        public static HttpClient Client { get; } = new HttpClient();
    }
}
