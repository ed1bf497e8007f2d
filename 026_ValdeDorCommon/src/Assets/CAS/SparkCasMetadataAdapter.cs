using System;
using System.Collections.Generic;
using System.IO;
using Bonfire.CAS.Abstractions;
using Bonfire.CAS.Core;
using Bonfire.CAS.Storage;
using ValdeDor.Common.Assets.CAS.Abstractions;
using ValdeDor.Common.Assets.CAS.Internal;
using ValdeDor.Common.Assets.Types.Sparks;
using ValdeDor.Common.Utilities;

namespace ValdeDor.Common.Assets.CAS
{
    /// <summary>
    /// Reads the CAS keys of a spark's metadata (names from CasSettings.CasUriKeys) and picks the
    /// resolver its content lives in: the organization's, or the public catalog's when the
    /// metadata says "CasRepository": "public".
    /// </summary>
    public sealed class SparkCasMetadataAdapter : ISparkMetadataAdapter
    {
        private const string LOG_TAG = "[CAS]";
        public const string REPOSITORY_KEY = "CasRepository";
        public const string PUBLIC_REPOSITORY = "public";
        public const string ORGANIZATION_REPOSITORY = "org";

        private readonly SparkMetadata _metadata;
        private readonly CasSettings.CASUriKeys _keys;

        public SparkCasMetadataAdapter(SparkMetadata metadata)
        {
            _metadata = metadata ?? throw new ArgumentNullException(nameof(metadata));
            _keys = SingletonScriptableObject<CasSettings>.Instance.CasUriKeys;
        }

        public string SparkType => _metadata.Type;

        public string SparkName => _metadata.Name;

        public bool IsPublicRepository =>
            string.Equals(GetValue(REPOSITORY_KEY), PUBLIC_REPOSITORY, StringComparison.OrdinalIgnoreCase);

        public bool HasPrimaryAssetCasUri => GetValue(_keys.PrimaryAssetUriKey) != null;

        /// <summary>
        /// Spark metadata names no packaged actor; the package's own .glb/.gltf/.kindling/bundle is
        /// found by SparkFileLoader, so this is never set.
        /// </summary>
        public bool HasLegacyPrimaryAsset => GetLegacyPrimaryAssetName() != null;

        public CasUri GetPrimaryAssetCasUri()
        {
            var value = GetValue(_keys.PrimaryAssetUriKey);
            return value != null && CasUri.TryParse(value, out var uri) ? uri : default;
        }

        public string GetLegacyPrimaryAssetName()
        {
            return null;
        }

        /// <summary>
        /// CasOnly for one parsable primary URI, LegacyOnly when there is none, ConfigurationError
        /// when the URI does not parse or a legacy asset is named as well.
        /// </summary>
        public PrimaryAssetLoadMode GetPrimaryAssetLoadMode(out CasUri casUri)
        {
            casUri = default;
            if (!HasPrimaryAssetCasUri)
            {
                return PrimaryAssetLoadMode.LegacyOnly;
            }

            if (HasLegacyPrimaryAsset || !CasUri.TryParse(GetValue(_keys.PrimaryAssetUriKey), out casUri))
            {
                return PrimaryAssetLoadMode.ConfigurationError;
            }

            return PrimaryAssetLoadMode.CasOnly;
        }

        public IReadOnlyList<CasAssetRef> GetAudioCasRefs() => GetCasRefs(_keys.AudioAssetUriKey);

        public IReadOnlyList<CasAssetRef> GetImageCasRefs() => GetCasRefs(_keys.ImageAssetUriKey);

        public IReadOnlyList<CasAssetRef> GetTextCasRefs() => GetCasRefs(_keys.TextAssetUriKey);

        /// <summary>
        /// The organization resolver unless the metadata names the public repository. A resolver
        /// that is not initialized comes back null; the loader reports that when it needs one.
        /// </summary>
        public bool TrySelectResolver(out ICasResolver resolver, out string error)
        {
            resolver = null;
            error = null;
            var repository = GetValue(REPOSITORY_KEY);
            if (repository == null || string.Equals(repository, ORGANIZATION_REPOSITORY, StringComparison.OrdinalIgnoreCase))
            {
                resolver = CASBootstrapper.Resolver;
                return true;
            }

            if (IsPublicRepository)
            {
                resolver = CASBootstrapper.GetPublicResolver();
                return true;
            }

            error = $"Unknown CAS repository '{repository}' in Spark metadata key '{REPOSITORY_KEY}'.";
            return false;
        }

        /// <summary>
        /// Reads a ';'-joined list of "name|kas://alg/hex" entries (a bare URI is accepted too);
        /// an entry that does not parse is skipped with a warning.
        /// </summary>
        private IReadOnlyList<CasAssetRef> GetCasRefs(string key)
        {
            var refs = new List<CasAssetRef>();
            var value = GetValue(key);
            if (value == null)
            {
                return refs;
            }

            foreach (var part in value.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                var entry = part.Trim();
                if (entry.Length == 0)
                {
                    continue;
                }

                var name = string.Empty;
                var uriText = entry;
                var pipeIndex = entry.IndexOf('|');
                if (pipeIndex >= 0)
                {
                    name = entry.Substring(0, pipeIndex).Trim();
                    uriText = entry.Substring(pipeIndex + 1).Trim();
                }

                if (!CasUri.TryParse(uriText, out var uri))
                {
                    LogUtility.LogWarning($"{LOG_TAG} Invalid CAS URI in Spark '{SparkName}' metadata key '{key}': {entry}");
                    continue;
                }

                refs.Add(new CasAssetRef(uri, null, Path.GetExtension(name), 0, name));
            }

            return refs;
        }

        private string GetValue(string key)
        {
            if (string.IsNullOrEmpty(key) || _metadata.KeyVals == null ||
                !_metadata.KeyVals.TryGetValue(key, out var value) || string.IsNullOrWhiteSpace(value))
            {
                return null;
            }

            return value.Trim();
        }
    }
}
