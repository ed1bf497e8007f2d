/*
 * Finds the files of the loaded assemblies a Spark type needs: the assembly that defines the type,
 * plus every assembly it references directly or transitively that is loaded in the current
 * AppDomain and not ignored. Results are cached per type name on the instance, and that includes
 * empty results for types that were not found.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;

namespace ValdeDor.SparkCreationUtility.Building
{
    public sealed class SparkAssemblyDependencyResolver
    {
        /// <summary>
        /// Each entry is used as an unanchored regular expression against an assembly's full name,
        /// so it can match anywhere in the name; for example, Unity.* ignores any name containing
        /// Unity.
        /// </summary>
        private static readonly string[] IGNORED_ASSEMBLY_PATTERNS =
        {
            "netstandard",
            "ValdeDor.Common.*",
            "Unity.*",
            "UnityEngine.*",
            "UnityEditor.*",
            "Unity.TextMeshPro.*"
        };

        readonly Dictionary<string, IReadOnlyList<string>> _cachedLocations =
            new Dictionary<string, IReadOnlyList<string>>();

        public IReadOnlyList<string> Resolve(string sparkType)
        {
            // Types under ValdeDor.Common. need no files and never touch the cache.
            if (string.IsNullOrWhiteSpace(sparkType) || sparkType.StartsWith("ValdeDor.Common.", StringComparison.Ordinal))
                return Array.Empty<string>();

            if (_cachedLocations.TryGetValue(sparkType, out var cached))
                return cached;

            var availableAssemblies = AppDomain.CurrentDomain.GetAssemblies()
                                               .Where(assembly => !IsIgnoredAssembly(assembly))
                                               .ToArray();
            // The first non-ignored loaded assembly that defines the full name wins; ignored
            // assemblies are never searched.
            var assembly = availableAssemblies.FirstOrDefault(candidate => ContainsType(candidate, sparkType));
            if (assembly == null)
            {
                _cachedLocations[sparkType] = Array.Empty<string>();
                return _cachedLocations[sparkType];
            }

            var resolvedAssemblies = new HashSet<Assembly>();
            CollectAssemblyAndReferences(assembly, availableAssemblies, resolvedAssemblies);

            // Dynamic or in-memory assemblies have no usable location and are dropped, as are
            // paths that no longer exist on disk.
            var locations = resolvedAssemblies.Select(item => item.Location)
                                              .Where(location => !string.IsNullOrWhiteSpace(location) &&
                                                                 File.Exists(location))
                                              .Distinct(StringComparer.OrdinalIgnoreCase)
                                              .ToArray();
            _cachedLocations[sparkType] = locations;
            return locations;
        }

        private static bool ContainsType(Assembly assembly, string typeName)
        {
            try
            {
                return assembly.GetTypes().Any(type => type.FullName == typeName);
            }
            catch (ReflectionTypeLoadException exception)
            {
                // When some types fail to load, the ones that did load are still searched.
                return exception.Types.Any(type => type != null && type.FullName == typeName);
            }
        }

        private static void CollectAssemblyAndReferences(
            Assembly assembly,
            IReadOnlyCollection<Assembly> availableAssemblies,
            ISet<Assembly> resolvedAssemblies)
        {
            // Add returns false for an assembly already visited, which stops cycles and repeated
            // work.
            if (!resolvedAssemblies.Add(assembly))
                return;

            foreach (var referenceName in assembly.GetReferencedAssemblies())
            {
                if (IsIgnoredAssemblyName(referenceName.FullName))
                    continue;

                // A reference is followed only when a loaded assembly has exactly the same full
                // name, version included; otherwise that reference and its own references are
                // skipped.
                var reference = availableAssemblies.FirstOrDefault(
                    candidate => candidate.FullName == referenceName.FullName);
                if (reference != null)
                    CollectAssemblyAndReferences(reference, availableAssemblies, resolvedAssemblies);
            }
        }

        private static bool IsIgnoredAssembly(Assembly assembly) => IsIgnoredAssemblyName(assembly.FullName);

        private static bool IsIgnoredAssemblyName(string assemblyName) =>
            IGNORED_ASSEMBLY_PATTERNS.Any(pattern => Regex.IsMatch(assemblyName ?? string.Empty, pattern));
    }
}
