/*
 * Immutable outcome of resolving a spark's external assets. The private constructor is reached
 * only through three factories, each setting a consistent combination: only Resolved carries an
 * actor, identifier and supplemental paths, and only ConfigurationError carries an error message.
 * The other fields are left empty or null.
 */
using System;
using UnityEngine;

namespace ValdeDor.Common.Framework.Assets.Gameplay
{
    public readonly struct SparkExternalAssetResolution
    {
        private SparkExternalAssetResolution(
            SparkExternalAssetResolutionStatus status,
            GameObject actor,
            string actorSourceIdentifier,
            string[] supplementalAssetPaths,
            string errorMessage)
        {
            Status = status;
            Actor = actor;
            ActorSourceIdentifier = actorSourceIdentifier;
            // A null array becomes empty so callers can iterate without a null check, while a
            // non-null array is kept by reference, not copied.
            SupplementalAssetPaths = supplementalAssetPaths ?? Array.Empty<string>();
            ErrorMessage = errorMessage;
        }

        public SparkExternalAssetResolutionStatus Status { get; }

        public GameObject Actor { get; }

        public string ActorSourceIdentifier { get; }

        public string[] SupplementalAssetPaths { get; }

        public string ErrorMessage { get; }

        /// <summary>
        /// This represents absence of any configuration, distinct from a configuration that failed.
        /// </summary>
        public static SparkExternalAssetResolution NotConfigured()
        {
            return new SparkExternalAssetResolution(
                SparkExternalAssetResolutionStatus.NotConfigured,
                null,
                string.Empty,
                Array.Empty<string>(),
                string.Empty);
        }

        /// <summary>
        /// A null supplementalAssetPaths is stored as an empty array, and the error message stays
        /// empty.
        /// </summary>
        public static SparkExternalAssetResolution Resolved(GameObject actor, string actorSourceIdentifier, string[] supplementalAssetPaths)
        {
            return new SparkExternalAssetResolution(
                SparkExternalAssetResolutionStatus.Resolved,
                actor,
                actorSourceIdentifier,
                supplementalAssetPaths,
                string.Empty);
        }

        /// <summary>
        /// The actor is null and the paths are empty, so callers must check Status before using
        /// them.
        /// </summary>
        public static SparkExternalAssetResolution ConfigurationError(string errorMessage)
        {
            return new SparkExternalAssetResolution(
                SparkExternalAssetResolutionStatus.ConfigurationError,
                null,
                string.Empty,
                Array.Empty<string>(),
                errorMessage);
        }
    }
}
