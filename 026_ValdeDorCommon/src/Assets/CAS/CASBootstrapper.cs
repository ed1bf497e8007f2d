/*
 * Sets up the content-addressed storage resolvers once per app run, before the first scene loads.
 * Init opens or creates the SQLite index under Cas.RootPath, builds the user resolver with
 * MapUriToCdnUri and a signed-URL authorizer, and stores both in static fields. GetPublicResolver
 * later builds a second resolver on demand over that same index, using MapPublicUriToCdnUri. Log
 * output from the index callback and from any background rebuild goes to the Unity synchronization
 * context captured during Init when one exists. Both mapping functions read CasSettings on every
 * call.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Bonfire.CAS.Abstractions;
using Bonfire.CAS.Core;
using Bonfire.CAS.Index;
using Bonfire.CAS.Transport;
using ValdeDor.Common.Utilities;
using TallaVan.Apex;
using UnityEngine;

namespace ValdeDor.Common.Assets.CAS
{
    public sealed class CASBootstrapper : MonoBehaviour
    {
        private const string LOG_TAG = "[CAS]";

        private const string APPLICATION_CAS_ROOT_FOLDER = "Obderex/CAS";
        private const string ORGANIZATIONS_PATH_SEGMENT = "orgs";

        /// <summary>
        /// _resolver also acts as the initialization flag: Init returns early and GetPublicResolver
        /// returns null while it is unset.
        /// </summary>
        private static ICasResolver _resolver;
        /// <summary>
        /// Guards the lazy creation of _publicResolver.
        /// </summary>
        private static readonly object _publicResolverLock = new object();
        private static ICasResolver _publicResolver;
        /// <summary>
        /// The index opened by Init. The public resolver is created over this same instance, so
        /// both resolvers share one local index.
        /// </summary>
        private static ICasIndex _index;

        /// <summary>
        /// Local-first CAS resolver built from settings and authenticated platform content access.
        /// </summary>
        public static ICasResolver Resolver => _resolver;

        /// <summary>
        /// Builds a separate local-first resolver for immutable, content-addressed public
        /// platform catalog objects.
        /// </summary>
        internal static ICasResolver GetPublicResolver()
        {
            // Before a completed Init there is no index to share, so no public resolver is built
            // and callers get null.
            if (_resolver == null)
            {
                return null;
            }

            lock (_publicResolverLock)
            {
                // The check happens inside the lock, so only the first caller builds the resolver
                // and later callers get the cached instance.
                if (_publicResolver == null)
                {
                    var requestAuthorizer = new RequestAuthorizerSignedUrl(
                        new PublicAuthorizationProviderUrl());
                    _publicResolver = Cas.CreateDefault(
                        MapPublicUriToCdnUri,
                        requestAuthorizer,
                        _index);
                }

                return _publicResolver;
            }
        }

        /// <summary>
        /// Turns a public content URI into &lt;CDNBaseUrl&gt;/public/sha256/&lt;hash&gt;. Only the
        /// exact algorithm "sha256" with a hash of exactly 64 lowercase hex characters passes.
        /// Anything else throws NotSupportedException before settings are read.
        /// </summary>
        private static Uri MapPublicUriToCdnUri(CasUri uri)
        {
            if (!string.Equals(uri.Algorithm, "sha256", StringComparison.Ordinal) ||
                uri.HashHex == null || uri.HashHex.Length != 64)
            {
                throw new NotSupportedException("Public CAS requires a SHA-256 content URI.");
            }

            foreach (var character in uri.HashHex)
            {
                // Uppercase hex is rejected along with non-hex characters, so each hash has a
                // single spelling in the URL.
                var isLowercaseHex = character is >= '0' and <= '9' or >= 'a' and <= 'f';
                if (!isLowercaseHex)
                {
                    throw new NotSupportedException("Public CAS requires a lowercase SHA-256 hash.");
                }
            }

            var settings = SingletonScriptableObject<CasSettings>.Instance;
            return new Uri(settings.CDNBaseUrl + "/public" + "/" + uri.Algorithm + "/" + uri.HashHex);
        }

        /// <summary>
        /// Runs automatically before the first scene loads. An exception thrown before _resolver is
        /// assigned is logged and leaves _resolver null, so Resolver stays null and
        /// GetPublicResolver returns null.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        private static void Init()
        {
            if (_resolver != null) return; // Already initialized; guard against scene reloads.
            // Captured here so that callbacks from other threads can post their logging back to
            // this context. It is null when no context is installed, and the callbacks then log on
            // their own thread.
            var unityContext = SynchronizationContext.Current;
            try
            {
                var requestAuthorizer = new RequestAuthorizerSignedUrl(
                    new UserAuthorizationProviderUrl());
                // The casRootPath out value is discarded; only the index open result is kept.
                var resolver = InitializeResolver(
                    requestAuthorizer,
                    out var openResult,
                    out _);

                // _index is set before _resolver, the field GetPublicResolver checks before it
                // uses _index.
                _index = openResult.Index;
                _resolver = resolver;

                // The callback may run off the Unity thread, so it posts to the captured context
                // when one is available. Only failed results produce a log line.
                Cas.RegisterIndexInitializedCallback(result =>
                {
                    if (unityContext != null)
                    {
                        unityContext.Post(_ => LogInitializationOutcome(result), null);
                        return;
                    }

                    LogInitializationOutcome(result);
                });

                // The rebuild runs on a thread-pool task that is not awaited, so Init returns at
                // once. A false result, a success and an exception are each logged, posted to the
                // captured context when there is one.
                if (openResult.RequiresRebuildFromDisk)
                {
                    _ = Task.Run(async () =>
                    {
                        try
                        {
                            if (!await Cas.RebuildIndex().ConfigureAwait(false))
                            {
                                if (unityContext != null)
                                {
                                    unityContext.Post(_ =>
                                    {
                                        LogUtility.LogError(LOG_TAG + " Database index rebuild failed. " +
                                                             "DbPath: " + openResult.DbPath);
                                    }, null);
                                    return;
                                }
                                LogUtility.LogError(LOG_TAG + " Database index rebuild failed. " +
                                                    "DbPath: " + openResult.DbPath);
                                return;
                            }

                            if (unityContext != null)
                            {
                                unityContext.Post(_ =>
                                {
                                    CasLog.LogVerbose(LOG_TAG + " Database index rebuild completed. " +
                                                      "DbPath: " + openResult.DbPath);
                                }, null);
                                return;
                            }
                            CasLog.LogVerbose(LOG_TAG + " Database index rebuild completed. " +
                                              "DbPath: " + openResult.DbPath);
                        }
                        catch (Exception ex)
                        {
                            if (unityContext != null)
                            {
                                unityContext.Post(_ =>
                                {
                                    LogUtility.LogError($"{LOG_TAG} Database index rebuild failed: {ex}");
                                }, null);
                                return;
                            }
                            LogUtility.LogError($"{LOG_TAG} Database index rebuild failed: {ex}");
                        }
                    });
                }
            }
            catch (Exception ex)
            {
                LogUtility.LogError($"{LOG_TAG} Failed to initialize CAS: {ex}");
            }
        }
        /// <summary>
        /// Opens or creates index.db directly under Cas.RootPath and builds the user resolver over
        /// it with MapUriToCdnUri. A blank root path throws InvalidOperationException, which Init
        /// catches and logs.
        /// </summary>
        private static ICasResolver InitializeResolver(
            IRequestAuthorizer requestAuthorizer,
            out UnitySqliteIndexOpenResult openResult,
            out string casRootPath)
        {
            UnitySqliteIndexOpenResult OpenIndex(string rootPath)
            {
                if (string.IsNullOrWhiteSpace(rootPath))
                {
                    throw new InvalidOperationException("CAS storage root path was not provided.");
                }

                var indexDbPath = Path.Combine(rootPath, "index.db");
                return UnitySqliteIndexFactory.OpenOrCreate(indexDbPath);
            }

            casRootPath = Cas.RootPath;
            openResult = OpenIndex(casRootPath);
            return Cas.CreateDefault(MapUriToCdnUri, requestAuthorizer, openResult.Index);
        }

        /// <summary>
        /// A successful initialization is silent; only a failed result logs its exception.
        /// </summary>
        private static void LogInitializationOutcome(IndexInitializationResult result)
        {
            if (result.IsSuccess)
            {
                return;
            }

            LogUtility.LogError($"{LOG_TAG} CAS index initialization failed: {result.Exception}");
        }

        /// <summary>
        /// Maps a content URI to
        /// &lt;CDNBaseUrl&gt;/orgs/&lt;OrgId&gt;/&lt;algorithm&gt;/&lt;hash&gt;. Because the
        /// algorithm comparison ignores case, the settings spelling is used in the URL. For
        /// example, settings "sha256", URI "SHA256" and OrgId 42 give
        /// &lt;base&gt;/orgs/42/sha256/&lt;hash&gt;. It throws when the algorithm differs or when
        /// there is no current user with a positive OrgId.
        /// </summary>
        public static Uri MapUriToCdnUri(CasUri uri)
        {
            var settings = SingletonScriptableObject<CasSettings>.Instance;

            var algorithm = settings.CasAlgorithm;
            if (!string.Equals(uri.Algorithm, algorithm, StringComparison.OrdinalIgnoreCase))
            {
                throw new NotSupportedException(
                    $"Unsupported CAS algorithm '{uri.Algorithm}' for CDN mapping.");
            }

            var orgScopedUrl = settings.CDNBaseUrl;

            var currentOrganization = ApexSystem.CurrentUser;
            if (currentOrganization == null || currentOrganization.OrgId <= 0)
            {
                throw new InvalidOperationException(
                    "A valid Obderex Platform organization is required for CAS cloud access.");
            }

            orgScopedUrl = $"{orgScopedUrl}/{ORGANIZATIONS_PATH_SEGMENT}/{currentOrganization.OrgId}";

            return new Uri($"{orgScopedUrl}/{algorithm}/{uri.HashHex}");
        }

        /// <summary>
        /// Rebuilds the CAS index from disk. Must not be called while the CAS index is in use (e.g., while streaming or storing).
        /// </summary>
        public static Task<bool> RebuildIndexAsync()
        {
            // Returns the same true/false rebuild result that Init's background rebuild checks.
            return Cas.RebuildIndex();
        }
    }
}
