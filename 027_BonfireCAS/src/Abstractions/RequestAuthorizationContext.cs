using System;

namespace Bonfire.CAS.Abstractions
{
    /// <summary>
    /// What is being requested; BaseUri is the object URI before any signature is added.
    /// </summary>
    public readonly struct RequestAuthorizationContext
    {
        public RequestAuthorizationContext(Uri baseUri)
        {
            BaseUri = baseUri;
        }

        public Uri BaseUri { get; }
    }
}
