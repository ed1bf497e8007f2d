using System;
using System.Security.Cryptography;
using Bonfire.CAS.Exceptions;
using static Bonfire.CAS.Exceptions.CasIntegrityException;

namespace Bonfire.CAS.Core
{
    public sealed class Sha256IntegrityVerifier
    {
        private const string ALGORITHM = "sha256";

        /// <summary>
        /// The address of the content, with the hash in lowercase hex.
        /// </summary>
        public CasUri ComputeUri(byte[] content)
            => new CasUri(ALGORITHM, Convert.ToHexStringLower(SHA256.HashData(content)));

        /// <summary>
        /// Throws CasIntegrityException with UnsupportedAlgorithm for any algorithm but sha256, and
        /// with HashMismatch when the content hashes to another value. Case is ignored in both.
        /// </summary>
        public void Verify(CasUri uri, byte[] content)
        {
            if (!string.Equals(uri.Algorithm, ALGORITHM, StringComparison.OrdinalIgnoreCase))
                throw new CasIntegrityException(uri, CasIntegrityErrorCode.UnsupportedAlgorithm);

            var actualHex = Convert.ToHexStringLower(SHA256.HashData(content));
            if (!string.Equals(actualHex, uri.HashHex, StringComparison.OrdinalIgnoreCase))
                throw new CasIntegrityException(uri, CasIntegrityErrorCode.HashMismatch);
        }
    }
}
