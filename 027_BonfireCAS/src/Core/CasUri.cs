using System;

namespace Bonfire.CAS.Core
{
    /// <summary>
    /// A content address, "kas://&lt;algorithm&gt;/&lt;hashhex&gt;". default(CasUri) is the empty address:
    /// it has no parts and prints as an empty string.
    /// </summary>
    public readonly struct CasUri : IEquatable<CasUri>
    {
        private const string SCHEME = "kas://";

        public CasUri(string algorithm, string hashHex)
        {
            if (string.IsNullOrEmpty(algorithm)) throw new ArgumentException("Algorithm is required.", nameof(algorithm));
            if (string.IsNullOrEmpty(hashHex)) throw new ArgumentException("Hash is required.", nameof(hashHex));

            Algorithm = algorithm;
            HashHex = hashHex;
        }

        public string Algorithm { get; }
        public string HashHex { get; }

        /// <summary>
        /// Accepts only the scheme, an algorithm of ASCII letters and digits, one slash and a hash
        /// of hex digits, so both parts are safe to use as folder and file names. Case is kept.
        /// </summary>
        public static bool TryParse(string value, out CasUri uri)
        {
            uri = default;

            if (value == null || !value.StartsWith(SCHEME, StringComparison.OrdinalIgnoreCase))
                return false;

            var slash = value.IndexOf('/', SCHEME.Length);
            if (slash < 0)
                return false;

            var algorithm = value.Substring(SCHEME.Length, slash - SCHEME.Length);
            var hashHex = value.Substring(slash + 1);
            if (algorithm.Length == 0 || hashHex.Length == 0)
                return false;

            foreach (var c in algorithm)
            {
                if (!char.IsAsciiLetterOrDigit(c))
                    return false;
            }

            foreach (var c in hashHex)
            {
                if (!char.IsAsciiHexDigit(c))
                    return false;
            }

            uri = new CasUri(algorithm, hashHex);
            return true;
        }

        public bool Equals(CasUri other)
            => string.Equals(Algorithm, other.Algorithm, StringComparison.Ordinal)
               && string.Equals(HashHex, other.HashHex, StringComparison.Ordinal);

        public override bool Equals(object obj) => obj is CasUri other && Equals(other);

        public override int GetHashCode() => HashCode.Combine(Algorithm, HashHex);

        public override string ToString() => Algorithm == null ? string.Empty : SCHEME + Algorithm + "/" + HashHex;
    }
}
