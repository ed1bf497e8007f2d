using System.Linq;
using System.Threading.Tasks;
using ValdeDor.Common.Assets.Types.Sparks;
using ValdeDor.Common.Assets.Types.Utilities;
using ValdeDor.Common.Utilities;

namespace ValdeDor.Common.Assets.Packages
{
    /// <summary>
    /// The steps of a chapter switch that bring a prepared chapter into the scene, run by
    /// AssetCache between the preparation and the commit point.
    /// </summary>
    internal static class ChapterSessionRuntime
    {
        /// <summary>
        /// The shell: the prepared root is activated under the Actors root. An error logged
        /// during activation fails the switch, and disposing the preparation undoes it.
        /// </summary>
        internal static Task ApplyShellAsync(ChapterPreparation preparation)
        {
            preparation.Commit();
            return Task.CompletedTask;
        }

        /// <summary>
        /// The content: the map and the sparks that sit directly under the prepared root move to
        /// the scene's Maps and Sparks roots, where the sparks added later also go. Sparks held by
        /// a container stay with it. World poses are kept.
        /// </summary>
        internal static Task MaterializeContentAsync(ChapterPreparation preparation)
        {
            var hierarchy = Singleton<ActorHierarchy>.Instance;
            var map = preparation.Runtime.Map;
            if (map?.Actor != null && map.Actor.transform.parent == preparation.Root)
                map.Actor.transform.SetParent(hierarchy.Maps, true);

            foreach (Spark spark in preparation.Runtime.Sparks.ToArray())
            {
                if (spark.Actor != null && spark.Actor.transform.parent == preparation.Root)
                    spark.Actor.transform.SetParent(hierarchy.Sparks, true);
            }

            return Task.CompletedTask;
        }
    }
}
