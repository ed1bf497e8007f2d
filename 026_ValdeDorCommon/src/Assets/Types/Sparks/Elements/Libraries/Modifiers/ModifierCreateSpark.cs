/*
 * Clones a chosen template spark at a given position and Euler rotation, then registers the clone
 * in the asset cache's loaded sparks. OnEffect hands the async work to the behavior execution
 * session together with a cancellation token. The token is checked after the awaited clone and
 * again after placement, so a cancelled run stops before the clone is added to the list.
 */
using System.Threading;
using System.Threading.Tasks;
using ValdeDor.Common.Architecture.Behaviors;
using ValdeDor.Common.Architecture.Entities;
using ValdeDor.Common.Assets.Types.Sparks.Elements.Common;
using ValdeDor.Common.Assets.Types.Sparks.Elements.Libraries.Traits;
using ValdeDor.Common.Assets.Types.Utilities;
using ValdeDor.Common.Utilities;
using Bonfire.CAS;
using UnityEngine;
using Object = System.Object;

namespace ValdeDor.Common.Assets.Types.Sparks.Elements.Libraries.Modifiers
{
    [DisplayName("Spawn Spark")]
    [Guid("579D59FD-7225-42CB-8287-9F6DBFB168EB")]
    [Deprecated("Please use the Clone Effect instead.")]
    public class ModifierCreateSpark : Modifier
    {
        public ModifierCreateSpark(Spark spark) :
            base(spark, 0, new Param[] 
            { 
                new SparkFilterParam("Template", SparkFilter),
                new Param<Vector3>("Position"),
                new Param<Vector3>("Rotation"),
            })
        {  
            
        }

        protected override void OnEffect(Param[] @params, ISpark invoker)
        {
            BehaviorExecutionSession.RunTracked(cancellationToken => OnEffectAsync(@params, invoker, cancellationToken));
        }
        
        private async Task OnEffectAsync(Param[] @params, ISpark invoker, CancellationToken cancellationToken)
        {
            // If this resolves to null, the effect ends with only a warning and no clone.
            var template = (Spark)@params[0].GetValue<SparkPtr>();
            if (template == null)
            {
                LogUtility.LogWarning($"Empty or invalid spark chosen for {nameof(ModifierCreateSpark)}");
                return;
            }

            var cloneSpark = await template.Clone(cancellationToken);
            cancellationToken.ThrowIfCancellationRequested();
            
            // The clone's visibility trait is set to true, so it shows even if the template was
            // hidden.
            cloneSpark.GetTrait<TraitVisible>().SetValue(true);

            cloneSpark.Actor.transform.position = @params[1].GetValue<Vector3>();
            // Quaternion.Euler takes degrees. For example, (0, 90, 0) turns the clone a quarter
            // turn about the vertical axis.
            cloneSpark.Actor.transform.rotation = Quaternion.Euler(@params[2].GetValue<Vector3>());
            cancellationToken.ThrowIfCancellationRequested();

            Singleton<AssetCache>.Instance.LoadedSparks.Add(cloneSpark);
        }

        /// <summary>
        /// This filter is passed to the Template parameter and accepts only non-null sparks that
        /// are not mutually exclusive and are not Config instances.
        /// </summary>
        private static bool SparkFilter(Spark spark)
        {
            return spark != null && !spark.IsMutuallyExclusive && !(spark is Configs.Config);
        }
    }
}
