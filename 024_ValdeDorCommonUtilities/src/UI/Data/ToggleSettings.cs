/*
 * Stores a Toggle's interactable flag, on state, transition mode and the path to its graphic, and
 * restores them on Load.
 */
using System;
using UnityEngine.UI;

namespace ValdeDor.Common.Utilities.UI.Data
{
    /// <summary>
    /// Serializable object storing settings of a <see cref="Toggle"/> component.
    /// </summary>
    [System.Serializable]
    public class ToggleSettings : IComponentSettings
    {
        public Type Type => typeof(Toggle);

        public void Save(UnityEngine.Component component)
        {
            var toggle = component as Toggle;

            this.interactable = toggle.interactable;
            this.isOn = toggle.isOn;
            this.toggleTransition = toggle.toggleTransition;

            // pathToGraphic is written only when the graphic exists and lies beneath the toggle;
            // otherwise it keeps its previous value, which is null for a new instance.
            if(toggle.graphic != null && UnityUtilities.EnsureObjectIsChild(toggle.graphic.transform, toggle.transform, out var path, includeSelf: false))
            {
                this.pathToGraphic = path;
            }
        }

        public void Load(UnityEngine.Component component)
        {
            var toggle = component as Toggle;

            toggle.interactable = this.interactable;
            toggle.toggleTransition = this.toggleTransition;

            // Assigning isOn through the property notifies the toggle's onValueChanged listeners
            // when the state changes.
            toggle.isOn = this.isOn;

            // null reference checked in destination scene if this setting is applied
            var graphicInScene = this.pathToGraphic != null ? toggle.transform.Find(this.pathToGraphic) : null;
            // When no path is stored or nothing matches it, the toggle's current graphic is left
            // in place.
            if (graphicInScene != null)
            {
                toggle.graphic = graphicInScene.GetComponent<Graphic>();
            }
        }

        public bool interactable;
        public bool isOn;
        public Toggle.ToggleTransition toggleTransition;
        public string pathToGraphic;
    }
}
