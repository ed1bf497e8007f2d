/*
 * Builds a clickable grid of built-in spark templates from TemplateDataSO and turns a pick, from
 * either the grid or a linked DropdownSparkTypeSelection, into a template name plus a spark Type.
 * The grid shows either the top-level templates, or one template followed by its direct subtypes
 * and a back button. Tiles that have subtypes drill down instead of selecting. A pick goes to
 * OnTemplateSelected subscribers when there are any; otherwise a grid pick goes to TemplateManager
 * and a dropdown pick goes to SparkifyDialog. The dropdown handler is attached in Awake and
 * detached in OnDestroy.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using ValdeDor.Common.Assets.Types.Sparks;
using ValdeDor.Common.Utilities;
using ValdeDor.SparkCreationUtility.Data;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace ValdeDor.SparkCreationUtility
{
    public class BaseTypeSelection : MonoBehaviour
    {
        [SerializeField] private BuiltInTemplateButton _buttonTypePrefab;
        [SerializeField] private Transform _parentButtons;
        [SerializeField] private Button _buttonBackGameObject;
        [SerializeField] private DropdownSparkTypeSelection _dropdownSparkTypeSelection;
        /// <summary>
        /// Set after the first build, so later OnEnable calls keep whatever level the grid was
        /// showing instead of resetting it to the top level.
        /// </summary>
        private bool _templatesGridInitialized;

        public event Action<string, Type> OnTemplateSelected;

        private void Awake()
        {
            if (_dropdownSparkTypeSelection == null)
            {
                return;
            }

            _dropdownSparkTypeSelection.OnTypeChosen += OnDropdownTypeChosen;
        }

        private void OnEnable()
        {
            if (_templatesGridInitialized)
            {
                return;
            }

            ShowTemplatesInGrid();
        }

        private void OnDestroy()
        {
            if (_dropdownSparkTypeSelection == null)
            {
                return;
            }

            _dropdownSparkTypeSelection.OnTypeChosen -= OnDropdownTypeChosen;
        }

        public void ShowTemplatesInGrid(string templateParentName = null)
        {
            ClearTemplatesGrid();

            if (templateParentName != null)
            {
                var typeTemplate = TemplateDataSO.Instance.GetTemplate(templateParentName);
                var buttonBack = Instantiate(_buttonBackGameObject, _parentButtons);
                // For a top-level template GetParentTemplateName returns null, so the back button
                // rebuilds the top-level grid; for a subtype it returns the parent's name and
                // shows that level.
                buttonBack.onClick.AddListener(() => ShowTemplatesInGrid(TemplateDataSO.Instance.GetParentTemplateName(typeTemplate.TemplateName)));

                // The opened template itself comes first as a selectable tile, with no subtype
                // marker and OnTypeClick, so it can be chosen as well as its subtypes.
                Instantiate(_buttonTypePrefab, _parentButtons)
                    .Init(typeTemplate.TemplateName, typeTemplate.Description, typeTemplate.SparkBaseType, hasSubtypes: false, OnTypeClick);

                foreach (var subtype in typeTemplate.Subtypes)
                {
                    bool hasSubtypes = HasSubtypes(subtype.Subtypes);

                    Instantiate(_buttonTypePrefab, _parentButtons)
                        .Init(subtype.TemplateName, subtype.Description, subtype.SparkBaseType,
                            hasSubtypes, hasSubtypes ? OnShowSubTypesClick : OnTypeClick);
                }

                _templatesGridInitialized = true;
                return;
            }

            foreach (var template in TemplateDataSO.Instance.GetTemplates())
            {
                bool hasSubtypes = HasSubtypes(template.Subtypes);

                Instantiate(_buttonTypePrefab, _parentButtons)
                    .Init(template.TemplateName, template.Description, template.SparkBaseType, hasSubtypes,
                        hasSubtypes ? OnShowSubTypesClick : OnTypeClick);
            }

            _templatesGridInitialized = true;
        }

        private void OnShowSubTypesClick(string templateName, Type baseTypeName = null)
        {
            ShowTemplatesInGrid(templateName);
        }

        private void OnTypeClick(string templateName, Type baseTypeName)
        {
            // Subscribers take over the pick entirely; the template is opened here only when
            // nobody listens.
            if (OnTemplateSelected != null)
            {
                OnTemplateSelected(templateName, baseTypeName);
                return;
            }

            Singleton<TemplateManager>.Instance.OpenTemplate(templateName, baseTypeName, isBuiltIn: true);
        }

        private void OnDropdownTypeChosen(Type type)
        {
            // Only the subscriber path uses templateName; the SparkifyDialog path receives just
            // the type.
            var templateName = GetTemplateName(type);
            if (OnTemplateSelected != null)
            {
                OnTemplateSelected(templateName, type);
                return;
            }

            // With no dialog instance, or no handler on it, the dropdown choice is dropped
            // silently.
            if (SparkifyDialog.Instance == null || SparkifyDialog.Instance.OnSparkTypeLoaded == null)
            {
                return;
            }

            SparkifyDialog.Instance.OnSparkTypeLoaded(type);
        }

        private static string GetTemplateName(Type selectedType)
        {
            // Walks up from the chosen type through its base classes while they are still Spark
            // types, and returns the first top-level template whose SparkBaseType equals that
            // class's short Name (ordinal, case-sensitive). For example, if C derives from B, B
            // derives from Spark, and only B has a template, choosing C yields B's template name.
            // If nothing matches, including Spark itself, the chosen type's Name is returned.
            for (var fallbackType = selectedType;
                 fallbackType != null && typeof(Spark).IsAssignableFrom(fallbackType);
                 fallbackType = fallbackType.BaseType)
            {
                foreach (var template in TemplateDataSO.Instance.GetTemplates())
                {
                    if (!string.Equals(template.SparkBaseType, fallbackType.Name, StringComparison.Ordinal))
                    {
                        continue;
                    }

                    return template.TemplateName;
                }
            }

            return selectedType.Name;
        }

        private void ClearTemplatesGrid()
        {
            if (_parentButtons == null)
            {
                return;
            }

            // Destroy all child elements
            foreach (Transform child in _parentButtons)
            {
                Destroy(child.gameObject);
            }
        }

        private bool HasSubtypes<T>(List<T> subtypes)
        {
            // Null and empty lists both count as having no subtypes.
            return subtypes != null && subtypes.Count > 0;
        }
    }
}
