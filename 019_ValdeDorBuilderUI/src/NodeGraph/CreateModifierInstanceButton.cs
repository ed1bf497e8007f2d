/*
 * Adds a new modifier to the loaded Modifiers spark when the button is clicked, using the type and
 * name chosen in the dropdown; the current spark selection plays no part. Nothing happens when
 * neither a type nor a name is chosen, or when creation returns null, and an error is logged when
 * no Modifiers spark is loaded. A created modifier is stored in that spark's effect list and
 * recorded for undo, and the spark's bindable UI pulls its behaviors so the new one appears.
 */
using System.Collections.Generic;
using ValdeDor.Common.Architecture.Entities;
using ValdeDor.Common.Assets.Types.Sparks.Elements.Common;
using ValdeDor.Common.Assets.Types.Sparks.Configs;
using ValdeDor.Common.Assets.Types.Sparks;
using ValdeDor.Common.Assets.Types.Utilities;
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
    public class CreateModifierInstanceButton : UIBehaviour
    {
        [SerializeField] private SelectModifierDropdown dropdown;
        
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
            (System.Type definition, string name) = dropdown.ModifierDefinition;
            // Returns only when both the type and the name are missing, so a name without a type
            // still reaches CreateInstance.
            if (definition == null && name == null)
            {
                return;
            }

            // Takes the first loaded spark that is a Modifiers.
            Modifiers modifiers = Singleton<AssetCache>.Instance.LoadedSparks.Find(x => x is Modifiers) as Modifiers;
            if (modifiers == null)
            {
                LogUtility.LogError("Could not find Modifiers spark instance.");
                return;
            }
            
            IModifier instance = Modifier.CreateInstance(definition, modifiers, name);

            if (instance == null)
            {
                return;
            }
            
            // Modifiers are stored in the Modifiers spark's EffectInstances list.
            modifiers.EffectInstances.Add(instance);

            BehaviorCreateCommand command = new(instance);
            // The instance is already added, so the command is recorded without being run.
            UndoManager.RecordChange("Create " + dropdown.ModifierTypeName, command);
            
            // Prompt the UI to pull its newly defined behaviors.
            UILists.GetBindableSpark(modifiers).PullBehaviors();
        }
    }
}
