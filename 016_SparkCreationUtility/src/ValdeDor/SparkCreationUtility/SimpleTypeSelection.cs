/*
 * Wires a fixed set of inspector-assigned buttons, each paired with a template name. A click
 * resolves that name to a spark Type through TemplateManager.GetSparkType, then either raises
 * OnTemplateSelected for subscribers or, with none, opens the template as built-in.
 */
using System;
using ValdeDor.Common.Assets;
using ValdeDor.Common.Assets.Types.Sparks;
using ValdeDor.Common.Utilities;
using ValdeDor.SparkCreationUtility.Data;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace ValdeDor.SparkCreationUtility
{
    public class SimpleTypeSelection : MonoBehaviour
    {
        [Serializable]
        private class ButtonTypeData
        {
            public Button ButtonReference;
            public string TemplateName;
        }
        
        [SerializeField] private ButtonTypeData[] _buttonTypes;
        
        public event Action<string, Type> OnTemplateSelected;
        
        private void Start()
        {
            foreach (var buttonType in _buttonTypes)
            {
                // Each foreach iteration has its own buttonType variable, so every lambda passes
                // its own button's TemplateName.
                buttonType.ButtonReference.onClick.AddListener(() => OnTypeClick(buttonType.TemplateName));
            }
        }

        private void OnDestroy()
        {
            foreach (var buttonType in _buttonTypes)
            {
                buttonType.ButtonReference.onClick.RemoveListener(() => OnTypeClick(buttonType.TemplateName));
            }
        }

        private void OnTypeClick(string templateName)
        {
            // The template name itself is used as the type string here.
            var sparkType = TemplateManager.GetSparkType(templateName);
            if (OnTemplateSelected != null)
            {
                OnTemplateSelected(templateName, sparkType);
                return;
            }

            Singleton<TemplateManager>.Instance.OpenTemplate(templateName, sparkType, isBuiltIn: true);
        }
    }
}
