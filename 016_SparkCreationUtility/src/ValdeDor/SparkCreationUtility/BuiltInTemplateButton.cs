/*
 * A template tile: Init shows the name and description, resolves the type string to a spark Type,
 * and shows a marker when the template has subtypes. When the tile's Button is clicked, it calls
 * the given callback with the label and the resolved Type.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using ValdeDor.SparkCreationUtility.Data;

namespace ValdeDor.SparkCreationUtility
{
    public class BuiltInTemplateButton : MonoBehaviour
    {
        [SerializeField] private TMP_Text _labelButton;
        [SerializeField] private TMP_Text _labelDescription;
        [SerializeField] private Image _imageIncludesSubtypes;

        private Type _sparkType;

        public void Init(string label, string description, string type, bool hasSubtypes, UnityAction<string, Type> OnClick)
        {
            // Includes components on inactive children, so every Behaviour under the tile is
            // switched on.
            EnableInstantiatedComponents();

            _labelButton.text = label;
            _labelDescription.text = description;

            _sparkType = TemplateManager.GetSparkType(type);

            _imageIncludesSubtypes.gameObject.SetActive(hasSubtypes);

            if (TryGetComponent(out Button button))
            {
                // The label doubles as the template name passed to the callback; the Type was
                // resolved once above.
                button.onClick.AddListener(delegate { OnClick(label, _sparkType); });
            }
        }

        private void EnableInstantiatedComponents()
        {
            var instantiatedBehaviors = GetComponentsInChildren<Behaviour>(true);
            foreach (var behavior in instantiatedBehaviors)
            {
                behavior.enabled = true;
            }
        }
    }
}
