/*
 * Lets the user pick a Spark subtype through a chain of cascading dropdowns, one per inheritance
 * level. When the confirm button is pressed, it reports the deepest concrete pick through
 * OnTypeChosen. Start loads a map from each base type to its listed types, then fills the first
 * dropdown with the types under Spark. Picking a type that has listed types of its own fills the
 * next dropdown, after hiding and clearing every deeper one. For each dropdown, _dropdownTypes
 * stays index-aligned with its options. Dropdown objects are reused across levels and instantiated
 * only when a level is reached for the first time.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ValdeDor.Common.Assets;
using ValdeDor.Common.Assets.Types.Sparks;
using ValdeDor.Common.Utilities;
using ValdeDor.SparkCreationUtility.Utilities;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace ValdeDor.SparkCreationUtility
{
    public class DropdownSparkTypeSelection : MonoBehaviour
    {
        [SerializeField] private TMP_Dropdown dropdownPrefab;
        [SerializeField] private RectTransform dropdownContainerTransform;
        [SerializeField] private TMP_Text typeDescriptionLabel;
        [SerializeField] private Button selectChosenTypeButton;
        [SerializeField] private SparkTypeInfoList sparkTypeInfoList;
        
        /// <summary>
        /// Plain delegate field, so any code can assign or invoke it; it stays null until a
        /// listener attaches.
        /// </summary>
        public Action<Type> OnTypeChosen;
        private const string DEFAULT_SPARK_TYPE_STRING = "Default";

        private readonly List<TMP_Dropdown> _dropdowns = new List<TMP_Dropdown>();
        /// <summary>
        /// For each dropdown, the Type behind each option index; a null entry stands for the
        /// Default option.
        /// </summary>
        private readonly Dictionary<TMP_Dropdown, List<Type>> _dropdownTypes = new Dictionary<TMP_Dropdown, List<Type>>();
        private Dictionary<Type, List<Type>> _typesOrganized;

        private void Start()
        {
            if (!HasRequiredReferences())
            {
                enabled = false;
                return;
            }
            _typesOrganized = SparkTypesFetchUtility.GetTypesOrganizedByBaseType<Spark>(out _);
            ClearDropdowns();
            SetupDropdown(typeof(Spark), 0);

            SetTypeDescriptionLabel(GetSelectedType());

            selectChosenTypeButton.onClick.AddListener(SetAsSelectedType);
        }

        private void SetAsSelectedType()
        {
            // Nothing is reported when no dropdown holds a concrete type, or when no handler is
            // attached.
            var selectedType = GetSelectedType();

            if (selectedType == null)
            {
                return;
            }

            if (OnTypeChosen == null)
            {
                return;
            }

            OnTypeChosen(selectedType);
        }

        private Type GetSelectedType()
        {
            // Picks the deepest visible dropdown whose current option is a real type, skipping
            // ones left on Default. For example, if level 0 shows [A, B] set to A and level 1
            // shows [Default, A1] left on Default, the result is A.
            var lastActiveDropdown = _dropdowns.FindLast(dropdown => dropdown.gameObject.activeSelf && _dropdownTypes[dropdown][dropdown.value] != null);

            if (lastActiveDropdown == null)
            {
                return null;
            }

            return _dropdownTypes[lastActiveDropdown][lastActiveDropdown.value];
        }

        private void SetupDropdown(Type baseType, int level)
        {
            // A level's dropdown is created only the first time that depth is reached; later
            // setups reuse the stored instance.
            if (_dropdowns.Count < level + 1)
            {
                CreateNewDropdown();
            }

            var currentLevelDropdown = _dropdowns[level];

            if (!_typesOrganized.TryGetValue(baseType, out var availableTypes))
            {
                return;
            }

            // Options are sorted by display name, and this same sorted list is stored, so option
            // indices keep matching their types.
            availableTypes = availableTypes.OrderBy(type => type.GetDisplayName()).ToList();


            currentLevelDropdown.gameObject.SetActive(true);
            // Rebuilds the layout right away, so the newly shown dropdown takes its place in this
            // frame.
            LayoutRebuilder.ForceRebuildLayoutImmediate(transform as RectTransform);

            // Deeper levels get a leading Default option mapped to null, meaning the parent type
            // itself. The top level has no Default, so its options map one to one onto the sorted
            // types.
            if (level != 0)
            {
                currentLevelDropdown.AddOptions(new List<string>() { DEFAULT_SPARK_TYPE_STRING });
            }

            currentLevelDropdown.AddOptions(availableTypes.Select(type => type.GetDisplayName()).ToList());
            _dropdownTypes[currentLevelDropdown] = level == 0 ? availableTypes : new List<Type> { null }.Concat(availableTypes).ToList();

            // Drops handlers from an earlier use of this reused dropdown, whose level and base
            // type may have differed.
            currentLevelDropdown.onValueChanged.RemoveAllListeners();
            currentLevelDropdown.onValueChanged.RemoveListener(idx => SetupTypeSelectionDropdown(currentLevelDropdown, idx, level, baseType));
            currentLevelDropdown.onValueChanged.AddListener(idx => SetupTypeSelectionDropdown(currentLevelDropdown, idx, level, baseType));
        }

        private void SetupTypeSelectionDropdown(TMP_Dropdown currentLevelDropdown, int idx, int level, Type baseType)
        {
            var selectedType = _dropdownTypes[currentLevelDropdown][idx];

            // Every deeper dropdown is cleared first, so a changed choice never leaves stale lower
            // levels visible.
            ClearDropdowns(level + 1);

            if (selectedType == null)
            {
                SetTypeDescriptionLabel(baseType);
                return;
            }

            SetTypeDescriptionLabel(selectedType);

            // A type with no listed subtypes ends the chain, so no further dropdown appears.
            if (_typesOrganized.TryGetValue(selectedType, out var subTypes) && subTypes.Count != 0)
            {
                SetupDropdown(selectedType, level + 1);
            }
        }

        private void SetTypeDescriptionLabel(Type selectedType)
        {
            // Falls back step by step. With no label it does nothing, and a null type shows
            // Unknown. A missing info list, or no entry for the type's FullName, shows the display
            // name with a warning.
            if (typeDescriptionLabel ==  null)
            {
                return;
            }

            if (selectedType == null)
            {
                typeDescriptionLabel.text = "Unknown";
                Debug.LogWarning("Selected type is null.");
                return;
            }

            if (sparkTypeInfoList == null)
            {
                typeDescriptionLabel.text = selectedType.GetDisplayName();
                Debug.LogWarning("sparkTypeInfoList is not assigned.");
                return;
            }

            if (!sparkTypeInfoList.AllSparkTypeInfo.TryGetValue(selectedType.FullName, out var typeInfo))
            {
                typeDescriptionLabel.text = selectedType.GetDisplayName();
                Debug.LogWarning($"Could not find description for type {selectedType.FullName}");
                return;
            }

            typeDescriptionLabel.text = typeInfo.Description;
        }

        private void CreateNewDropdown()
        {
            var dropdownInstance = Instantiate(dropdownPrefab, dropdownContainerTransform);
            dropdownInstance.ClearOptions();
            dropdownInstance.gameObject.SetActive(true);
            _dropdowns.Add(dropdownInstance);
        }

        private void ClearDropdowns(int level = 0)
        {
            // With the default level 0, every dropdown is hidden; passing level + 1 keeps that
            // level and the ones above it.
            for (var i = level; i < _dropdowns.Count; i++)
            {
                _dropdowns[i].ClearOptions();
                _dropdowns[i].gameObject.SetActive(false);
            }

            LayoutRebuilder.ForceRebuildLayoutImmediate(transform as RectTransform);
        }

        private bool HasRequiredReferences()
        {
            // typeDescriptionLabel and sparkTypeInfoList are not required here, because
            // SetTypeDescriptionLabel handles their absence.
            return dropdownPrefab != null && dropdownContainerTransform != null && selectChosenTypeButton != null;
        }
    }
}
