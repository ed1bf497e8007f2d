/*
 * Finds every loadable class in the loaded assemblies that derives from or implements TBase,
 * abstract ones included, leaving out TBase itself and open generic definitions. It then groups
 * these classes by their direct base class.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace ValdeDor.SparkCreationUtility.Utilities
{
    public static class SparkTypesFetchUtility
    {
        public static Dictionary<Type, List<Type>> GetTypesOrganizedByBaseType<TBase>(out IEnumerable<Type> ungroupedTypes)
        {
            var assemblies = AppDomain.CurrentDomain.GetAssemblies();
            var allTypes = assemblies.SelectMany(GetLoadableTypes);

            // This query is lazy, so ungroupedTypes scans every assembly again each time the
            // caller enumerates it, while the returned dictionary is built once.
            ungroupedTypes = allTypes.Where(
                type => type != typeof(TBase) &&
                        type.IsClass &&
                        !type.IsGenericTypeDefinition &&
                        typeof(TBase).IsAssignableFrom(type));

            // Grouping uses only the immediate base: for C : B : TBase, C is listed under B and B
            // is listed under TBase.
            return ungroupedTypes.GroupBy(x => x.BaseType, x => x)
                                 .ToDictionary(
                                     x => x.Key,
                                     grouping => grouping.ToList());
        }

        private static IEnumerable<Type> GetLoadableTypes(Assembly assembly)
        {
            try
            {
                return assembly.GetTypes();
            }
            catch (ReflectionTypeLoadException e)
            {
                return e.Types.Where(type => type != null);
            }
        }
    }
}
