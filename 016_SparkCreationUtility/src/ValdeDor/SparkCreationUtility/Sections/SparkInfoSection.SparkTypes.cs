using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace ValdeDor.SparkCreationUtility.Sections {
    public partial class SparkInfoSection {
        /// <summary>
        /// Lists the shortened names of every concrete type derived from the given type, in every
        /// loaded assembly, and fills the maps from shortened name to full type name and from full
        /// type name to its assembly.
        /// </summary>
        private string[] GetTypes(Type baseType) {
            var types = AppDomain.CurrentDomain
                .GetAssemblies()
                .SelectMany(GetLoadableTypes)
                // Abstract and open generic types cannot be made into a spark.
                .Where(type => baseType.IsAssignableFrom(type) && !type.IsAbstract && !type.ContainsGenericParameters);

            _shortenedNamesToTypeNames.Clear();
            _typeNameToAssembly.Clear();
            foreach (var type in types) {
                // Two types with the same shortened name keep the last one found.
                _shortenedNamesToTypeNames[ShortenSparkTypeName(type.FullName)] = type.FullName;
                _typeNameToAssembly[type.FullName] = type.Assembly;
            }

            return _shortenedNamesToTypeNames.Keys.OrderBy(name => name, StringComparer.Ordinal).ToArray();
        }

        private static IEnumerable<Type> GetLoadableTypes(Assembly assembly) {
            try {
                return assembly.GetTypes();
            }
            catch (ReflectionTypeLoadException exception) {
                // A partly loadable assembly still gives the types that did load.
                return exception.Types.Where(type => type != null);
            }
        }
    }
}
