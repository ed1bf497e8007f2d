/*
 * Holds the CAS configuration as a Unity ScriptableObject singleton that can be created from the
 * asset menu and edited in the Inspector. A mode field chooses between a production group and a
 * development group of CDN, signed-prefix and upload addresses. Each public getter normalizes the
 * chosen raw value before returning it. The class also keeps the hash algorithm name, the metadata
 * key names for CAS URIs, multi-tenant values, and static helpers that normalize strings and check
 * path segments.
 */
using UnityEngine;
using ValdeDor.Common.Utilities;


namespace ValdeDor.Common.Assets.CAS
{
    [CreateAssetMenu(fileName = "New CAS Settings", menuName = "TallaVan/CAS Settings", order = 0)]
    public class CasSettings : SingletonScriptableObject<CasSettings>
    {
        public const string SCHEME = "kas";
        public const string LOGGING_TAG = "CAS";
        public enum CasMode
        {
            Production = 0,
            Development = 1
        }

        [Tooltip("Enable routine CAS diagnostics in the Editor and development builds. Warnings and failure diagnostics remain visible when disabled.")]
        [SerializeField] private bool _enableVerboseLogging = false;

        public CasMode CurrentMode => _currentMode;

        public bool EnableVerboseLogging => _enableVerboseLogging;

        /// <summary>
        /// Trimmed and lowercased, so " SHA256 " reads as sha256; a blank field reads as an empty
        /// string.
        /// </summary>
        public string CasAlgorithm => NormalizeCasAlgorithm(_casAlgorithm);

        public CASUriKeys CasUriKeys => _casUriKeys;
        /// <summary>
        /// Production selects the production group; any other mode value, Development included,
        /// uses the development group. A base address ending in a slash loses it.
        /// </summary>
        public string CDNBaseUrl => _currentMode switch
        {
            CasMode.Production => NormalizeCdnBaseUrl(_productionSettings.CDNBaseUrl),
            _ => NormalizeCdnBaseUrl(_developmentSettings.CDNBaseUrl),
        };
        /// <summary>
        /// Endpoint addresses are only trimmed of whitespace, so unlike the CDN base they keep any
        /// trailing slash.
        /// </summary>
        public string SignedPrefixUrl => _currentMode switch
        {
            CasMode.Production => NormalizeEndpointUrl(_productionSettings.SignedPrefixUrl),
            _ => NormalizeEndpointUrl(_developmentSettings.SignedPrefixUrl),
        };

        /// <summary>
        /// CasRemoteAssetPublisher refuses to upload when this resolves to an empty string.
        /// </summary>
        public string ArtifactUploadUrl => _currentMode switch
        {
            CasMode.Production => NormalizeEndpointUrl(_productionSettings.ArtifactUploadUrl),
            _ => NormalizeEndpointUrl(_developmentSettings.ArtifactUploadUrl),
        };
        public MultiTenantValues MultiTenantSettings => _multiTenantSettings;

        public static string NormalizeCdnBaseUrl(string url)
        {
            // Null or whitespace input returns an empty string, never null; TrimEnd removes all
            // trailing slashes, not just one.
            return string.IsNullOrWhiteSpace(url) ? string.Empty : url.Trim().TrimEnd('/');
        }

        public static string NormalizeEndpointUrl(string url)
        {
            return string.IsNullOrWhiteSpace(url) ? string.Empty : url.Trim();
        }

        public static string NormalizeCasAlgorithm(string algorithm)
        {
            return string.IsNullOrWhiteSpace(algorithm) ? string.Empty : algorithm.Trim().ToLowerInvariant();
        }

        /// <summary>
        /// The names are lowercase, the form NormalizeCasAlgorithm produces, so a normalized value
        /// can be compared with them directly.
        /// </summary>
        public static readonly string[] CasAlgorithmList = new string[]
        {
            "blake3",
            "md5",
            "sha1",
            "sha256",
            "sha512",
            "ripemd160",
            "whirlpool"
        };

        /// <summary>
        /// Defaults to Development, so a new asset uses the development addresses until it is
        /// switched.
        /// </summary>
        [Tooltip("The current mode of operation for the Content Addressable Storage (CAS) system.")]
        [SerializeField] private CasMode _currentMode = CasMode.Development;
        [Tooltip("The CAS algorithm used for generating content hashes. The default is \"sha256\" for SHA-256.")]
        [SerializeField] private string _casAlgorithm = "sha256";
        [System.Serializable]
        public struct CASUriKeys
        {
            public string PrimaryAssetUriKey;
            public string AudioAssetUriKey;
            public string ImageAssetUriKey;
            public string TextAssetUriKey;
        }

        [Tooltip("The collection of CAS URI keys used in the Spark metadata for the primary and supplemental assets.")]
        [SerializeField] private CASUriKeys _casUriKeys = new CASUriKeys
        {
            PrimaryAssetUriKey = "PrimaryAssetCasUri",
            AudioAssetUriKey = "AudioAssetCasUris",
            ImageAssetUriKey = "ImageAssetCasUris",
            TextAssetUriKey = "TextAssetCasUris",
        };

        /// <summary>
        /// Two structs with identical fields keep separately serialized defaults for each mode; the
        /// getters above choose between them by _currentMode.
        /// </summary>
        [System.Serializable]
        private struct ProductionSettings
        {
            public string CDNBaseUrl;
            public string SignedPrefixUrl;
            public string ArtifactUploadUrl;
        }

        [System.Serializable]
        private struct DevelopmentSettings
        {
            public string CDNBaseUrl;
            public string SignedPrefixUrl;
            public string ArtifactUploadUrl;
        }

        [Tooltip("The base URL of the Content Delivery Network (CDN) used for serving static assets.")]
        [SerializeField] private ProductionSettings _productionSettings = new ProductionSettings
        {
            CDNBaseUrl = "https://cas.vendor.example",
            SignedPrefixUrl = "https://api.vendor.example/v2/bonfire/cas/signed-prefix",
            ArtifactUploadUrl = "https://api.vendor.example/v2/bonfire/cas/upload",
        };

        [Tooltip("The base URL of the Content Delivery Network (CDN) used for serving static assets.")]
        [SerializeField] private DevelopmentSettings _developmentSettings = new DevelopmentSettings
        {
            CDNBaseUrl = "http://localhost:8888",
            SignedPrefixUrl = "http://localhost:8000/v2/bonfire/cas/signed-prefix",
            ArtifactUploadUrl = "http://localhost:8000/v2/bonfire/cas/upload",
        };

        [System.Serializable]
        public struct MultiTenantValues
        {
            public bool Enabled;
            public string DefaultTenant;
        }

        [Tooltip("The multi-tenant settings for CAS system to silo client assets by the user's orgId.")]
        [SerializeField]
        private MultiTenantValues _multiTenantSettings = new MultiTenantValues
        {
            Enabled = false,
            DefaultTenant = "client_acme",
        };

        /// <summary>
        /// Accepts a trimmed value made only of letters, digits, dot, underscore and hyphen that is
        /// not dots alone. Null or "  " fails. ".." fails because trimming the dots leaves nothing.
        /// "a b" fails on the space. " v1.2_x-y " passes because the check ignores surrounding
        /// whitespace, which the caller's own value still contains.
        /// </summary>
        public static bool IsSafePathSegment(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return false;
            }

            string trimmed = value.Trim();
            if (trimmed.Trim('.').Length == 0)
            {
                return false;
            }

            foreach (char c in trimmed)
            {
                // char.IsLetterOrDigit also accepts Unicode letters and digits outside ASCII.
                if (!char.IsLetterOrDigit(c) && c is not '.' and not '_' and not '-')
                {
                    return false;
                }
            }

            return true;
        }
    }
}
