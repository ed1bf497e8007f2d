/*
 * Lists Symbols grouped by the name of the container holding each one, falling back to an
 * "Unassigned" group. Group state is kept under its own key. Browser drops are always refused with
 * a toast, never accepted.
 */
using ValdeDor.Common.Assets.Types.Common;
using ValdeDor.Common.Assets.Types.Sparks;
using ValdeDor.Common.Assets.Types.Sparks.Symbols;
using ValdeDor.Common.Framework.Browsers;
using ValdeDor.Common.Utilities.UI.ModalDialogs;

namespace ValdeDor.Builder.Modalities.ConfigPanel
{
    public class SymbolsPanel : SparkTypeListPanel<Symbol>
    {
        private const string UNASSIGNED_GROUP_LABEL = "Unassigned";

        protected override string KEY_GROUP_STATE => "UISymbolGroupState.json";

        protected override string GroupFilterIdentifier => "UI Container: ";

        protected override string GroupReorderRejectedMessage =>
            "Items can only be reordered within the same UI container group.";

        protected override string GetItemGroupLabel(Spark spark)
        {
            if (spark is not Symbol)
            {
                // Non-Symbol sparks keep the base grouping.
                return base.GetItemGroupLabel(spark);
            }

            var ownerLabel = spark.ContainedIn?.Name;
            // A null ContainedIn or a blank or whitespace name both land in "Unassigned".
            return string.IsNullOrWhiteSpace(ownerLabel)
                ? UNASSIGNED_GROUP_LABEL
                : ownerLabel;
        }

        public override void OnBrowserDrop(DropArgs dropArgs)
        {
            // Symbol previews are matched by substring on Metadata.Type and get a hint pointing to
            // the UI Editor tab; anything else gets the generic message.
            if (dropArgs.droppedObject is Preview preview && preview.Metadata.Type.Contains("Symbol"))
            {
                ModalDialogManager.Instance.ShowDialog(
                    "Can't Drop There",
                    "Drop Symbols into the UI Editor tab to assign them to a UI.",
                    null,
                    "Toast",
                    false,
                    null,
                    ModalDialogManager.DefaultTimeToAutoCloseIfEnabled);
                return;
            }

            ModalDialogManager.Instance.ShowDialog(
                "Can't Drop There",
                "You can't drop that object here.",
                null,
                "Toast",
                false,
                null,
                ModalDialogManager.DefaultTimeToAutoCloseIfEnabled);
        }
    }
}
