using System.Linq;
using ValdeDor.Common.Assets.Types.Sparks;
using ValdeDor.Common.Manager.Utilities;
using ValdeDor.Common.Utilities.UI.ModalDialogs;

namespace ValdeDor.Builder.Modalities.Content
{
    public static partial class SelectionUtility
    {
        /// <summary>
        /// Deletes the selected sparks of the specified type as one undo step. Sparks that are not
        /// deletable stay, each with a toast saying so.
        /// </summary>
        public static void DeleteSelectedSparks<T>() where T : Spark
        {
            // The selection is copied first, because destroying a spark removes it from the live
            // selection.
            var sparks = GetSelectedSparks<T>().ToList();
            foreach (var spark in sparks.Where(spark => !spark.IsDeletable))
            {
                ModalDialogManager.Instance.ShowDialog(
                    $"Can't Delete {spark.NameInstance}",
                    $"The spark {spark.NameInstance} of type {spark.Type} cannot be deleted.",
                    type: ModalDialogManager.DialogButtonType.Toast);
            }

            var deletable = sparks.Where(spark => spark.IsDeletable).Cast<Spark>().ToList();
            if (deletable.Count > 0)
                deletable.QueueDestroy();
        }
    }
}
