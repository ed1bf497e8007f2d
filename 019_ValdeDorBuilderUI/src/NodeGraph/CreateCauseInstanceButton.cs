/*
 * Adds a new cause to the first selected spark when the button is clicked, using the cause type
 * and name chosen in the dropdown. Nothing happens when no spark is selected, when the first
 * selection is a Modifiers spark, when no type is chosen, or when creation returns null. A created
 * cause is added to the spark's cause list and recorded for undo, and the spark's bindable UI is
 * then told to pull its behaviors so the new cause appears.
 */
using System.Collections.Generic;
using ValdeDor.Common.Architecture.Entities;
using ValdeDor.Common.Assets.Types.Sparks;
using ValdeDor.Common.Assets.Types.Sparks.Configs;
using ValdeDor.Common.Assets.Types.Sparks.Elements.Common;
using ValdeDor.Common.Manager.State;
using ValdeDor.Common.Manager.Utilities;
using ValdeDor.Common.Utilities;
using ValdeDor.Common.Utilities.UI.AssetControls;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace ValdeDor.Builder.UI.NodeGraph
{
    [RequireComponent(typeof(Button))]
    public class CreateCauseInstanceButton : UIBehaviour
    {
        // This has to be the spark (Agent) because we don't have spark causes.
        [SerializeField] private SelectCauseDropdown dropdown;

        /// <summary>
        /// Cached in Awake; the listener added there is removed in OnDestroy.
        /// </summary>
        private Button button;

        private static IReadOnlyList<Spark> SelectedSparks => Singleton<StateManager>.Instance.Assets.SelectedSparks;

        protected override void Awake()
        {
            base.Awake();
            button = GetComponent<Button>();
            Check.Dependency(this, dropdown);
            button.onClick.AddListener(InstantiateBehavior);
        }

        protected override void OnDestroy()
        {
            if (button)
            {
                button.onClick.RemoveListener(InstantiateBehavior);
            }
            base.OnDestroy();
        }
        
        private void InstantiateBehavior()
        {
            if (SelectedSparks.Count == 0)
            {
                return;
            }

            if (SelectedSparks[0] is Modifiers)
            {
                // There aren't causes on modifiers.
                return;
            }

            // Only the first selected spark gets the cause, even when several sparks are selected.
            Spark spark = SelectedSparks[0];
            (System.Type definition, string name) = dropdown.CauseDefinition;
            if (definition == null)
            {
                return;
            }
            
            ICause instance = Cause.CreateInstance(definition, spark, name);

            if (instance == null)
            {
                return;
            }

            // The instance is added here before the command is recorded, so the command is stored
            // without being run.
            spark.CauseInstances.Add(instance);

            BehaviorCreateCommand command = new(instance);
            UndoManager.RecordChange("Create " + dropdown.CauseTypeName, command);

            // Prompt the UI to pull its newly defined behaviors.
            UILists.GetBindableSpark(spark).PullBehaviors();
        }
    }
}
