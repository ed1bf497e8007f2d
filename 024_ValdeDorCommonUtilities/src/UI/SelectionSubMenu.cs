using System.Collections;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using UnityEngine.UI.Extensions;

namespace ValdeDor.Common.Utilities.UI
{
    /// <summary>
    /// This component allows navigation to a Selectable ensuring the navigation path through the other selectables.
    /// If a Selectable it is not part of the navigation path this component will replace its Navigation for a SelectOnUP/Down if a GameObject is marked as this component.
    /// This is for a quick integration, it will destroy the existing Navigation and replace with a new one.
    /// </summary>
    public class SelectionSubMenu : Selectable
    {
        [SerializeField]
        private Selectable[] NavigationPath = default;

        /// <summary>
        /// Make sure the custom navigation is build.
        /// </summary>
        protected override void Start()
        {
            // Null or empty path leaves every navigation untouched. The wiring runs only once, so
            // later edits to the array are not picked up.
            if (NavigationPath != null && NavigationPath.Length > 0)
            {
                BuildNavPath();
            }
        }

        /// <summary>
        /// Move the Selectables to the custom navigation path.
        /// </summary>
        private void BuildNavPath()
        {
            for (int i = 0; i < NavigationPath.Length; i++)
            {
                Selectable current = NavigationPath[i];

                if (current != null)
                {
                    //If the Navigation.mode of the others Selectables is not prioritized for this custom path, the current selectable is change to Explicit.
                    Navigation currentNavigation = current.navigation;
                    currentNavigation.mode = Navigation.Mode.Explicit;

                    //The Explicit navigation is configured.
                    if (i == 0)
                    {
                        // The first entry leads back out to whatever this component itself would
                        // select going up or left.
                        currentNavigation.selectOnLeft = currentNavigation.selectOnUp = FindSelectableOnUp();
                    }
                    else
                    {
                        currentNavigation.selectOnLeft = currentNavigation.selectOnUp = NavigationPath[i - 1];
                    }

                    if (i == NavigationPath.Length - 1)
                    {
                        // The last entry leads out to whatever this component would select going
                        // down or right, which closes the chain.
                        currentNavigation.selectOnRight = currentNavigation.selectOnDown = FindSelectableOnDown();
                    }
                    else
                    {
                        currentNavigation.selectOnRight = currentNavigation.selectOnDown = NavigationPath[i + 1];
                    }

                    // Navigation is a struct, so the edited copy has to be written back to take
                    // effect.
                    current.navigation = currentNavigation;
                }
            }
        }

        /// <summary>
        /// Handle the selection.
        /// </summary>
        /// <param name="eventData">Current event data.</param>
        public override void OnSelect(BaseEventData eventData)
        {
            if (NavigationPath.Length > 0)
            {
                int selectableIndex = 0;

                // Selecting this component passes focus on: backward tabbing lands on the last
                // entry, anything else on the first.
                TabEventData tabData = eventData as TabEventData;
                if (tabData != null && tabData.NavigateBackwards)
                {
                    selectableIndex = NavigationPath.Length - 1;
                }

                StartCoroutine(SelectNextFrame(NavigationPath[selectableIndex]));
            }
            else
            {
                base.OnSelect(eventData);
            }
        }

        /// <summary>
        /// Moves the event system selection to the given Selectable once the current selection change has finished.
        /// </summary>
        private IEnumerator SelectNextFrame(Selectable target)
        {
            yield return null;
            if (target != null)
            {
                target.Select();
            }
        }
    }
}
