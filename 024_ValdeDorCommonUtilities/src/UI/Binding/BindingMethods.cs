/*
 * Builds ParamSync instances for value wrappers whose type is only known at run time, and polls
 * the elements of any collection. The generic ParamSync type is closed over each wrapper's
 * WrappedType and created through TypeUtility with the wrapper as its argument.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace ValdeDor.Common.Utilities.UI.Binding
{
    public static class BindingMethods
    {
        /// <summary>
        /// Creates a <see cref="ParamSync{T}"/> to get and set the value of the given target
        /// </summary>
        public static IBindableParam CreateParamSync(this IValueWrapper target)
        {
            // The type argument comes from the target at run time; a wrapper whose WrappedType is
            // float yields a ParamSync of float.
            var paramSyncType = typeof(ParamSync<>);
            var targetType = target.WrappedType;
            return TypeUtility.Create<IBindableParam>(paramSyncType, targetType, target);
        }

        /// <summary>
        /// Creates a corresponding ParamSync for each settable in the collection of settables
        /// </summary>
        public static void CopyToParamSyncs<T>(this IEnumerable<T> source, BindableList<IBindableParam> paramSyncs, Action<T, IBuilderAxisMappingOptions> configure = null)
            where T : IValueWrapper
        {
            // Each wrapper gets its own sync, and syncs are appended to paramSyncs in source
            // order, so indexes match the source enumeration.
            foreach (var setting in source)
            {
                var paramSyncType = typeof(ParamSync<>);
                var targetType = setting.WrappedType;
                var sync = TypeUtility.Create<IBindableParam>(paramSyncType, targetType, setting);
                // configure runs before Add, so any handler on paramSyncs.Added already sees the
                // configured options.
                configure?.Invoke(setting, (IBuilderAxisMappingOptions)sync);
                paramSyncs.Add(sync);
            }
        }

        /// <summary>
        /// A null collection is ignored; elements that are not IPoll are skipped.
        /// </summary>
        public static void PullElements(this IEnumerable collection)
        {
            if (collection == null)
            {
                return;
            }
            foreach (var item in collection)
            {
                (item as IPoll)?.Poll();
            }
        }
    }
}
