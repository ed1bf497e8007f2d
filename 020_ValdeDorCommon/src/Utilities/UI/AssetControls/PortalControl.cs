#pragma warning disable 0067

using System;
using System.Collections.Generic;
using System.ComponentModel;

using ValdeDor.Common.Assets.Types.Sparks;
using ValdeDor.Common.Assets.Types.Sparks.Entities.Environments;
using ValdeDor.Common.Manager.State;
using ValdeDor.Common.Utilities.UI.Binding;
using ValdeDor.Common.Utilities.UI.UGUIWrappers;

using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace ValdeDor.Common.Utilities.UI.AssetControls
{
    /// <summary>
    /// Control for a target option. Shows all available targets as options in a dropdown.
    /// </summary>
    [RequireComponent(typeof(TextDropdown))]
    public class PortalControl : ParamControls.ParamControl<PortalPtr>, IPoll
    {
        /// <summary>
        /// The dropdown that we are wrapping.
        /// </summary>
        private TextDropdown dropdown;

        /// <summary>
        /// Backing event emitter for <see cref="UIValueChanged"/>.
        /// </summary>
        private readonly UnityEvent<PortalPtr> uiValueChanged
            = new UnityEvent<PortalPtr>();

        /// <inheritdoc />
        public override UnityEvent<PortalPtr> UIValueChanged
        {
            get { return this.uiValueChanged; }
        }

        /// <summary>
        /// Gets the loaded sparks from a source.
        /// </summary>
        /// <value>The loaded sparks from a source</value>
        private IReadOnlyList<Spark> LoadedSparks { get { return StateManager.Instance.Assets.LoadedSparks; } }

        /// <inheritdoc />
        protected override void Awake()
        {
            base.Awake();

            this.dropdown = this.GetComponent<TextDropdown>();
            // Listens to every dropdown property change; UpdateTarget filters down to Value
            // changes only.
            this.dropdown.PropertyChanged += this.UpdateTarget;
        }

        /// <inheritdoc />
        public override void Bind(IBindableParam target)
        {
            // The names list is rebuilt before base.Bind, so the entries exist when the bound
            // value is first shown.
            this.RebuildNamesList();

            base.Bind(target);

            this.SubscribeToNameChanges();
        }

        /// <inheritdoc />
        public override void Unbind()
        {
            // Unsubscribes from the portals loaded now; a portal that left the loaded list since
            // Bind keeps its handler.
            this.UnsubscribeFromNameChanges();

            base.Unbind();
        }

        /// <inheritdoc />
        protected override void UpdateUI(object sender, EventArgs args)
        {
            // Retrieve the object which serves as our source of data.
            var targetSpark = (Portal)this.Target.GetValue<PortalPtr>();

            // Find the index of the portal we are representing to display it in the UI.
            int index = this.FindIndex(targetSpark);
            // Dropdown slot 0 is the empty "no choice" entry, so portal list index i shows at slot
            // i + 1; a missing portal gives -1 and lands on the empty slot.
            this.dropdown.SetValueWithoutNotify(index + 1);
        }

        /// <summary>
        /// Updates the source of the control's data when the value of the UI is changed by the user.
        /// </summary>
        /// <param name="sender">
        /// Object which triggers the event, being the dropdown with a new value which we are converting to a target.
        /// </param>
        /// <param name="e">The event argumentss to respond to.</param>
        private void UpdateTarget(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName != nameof(this.dropdown.Value))
            {
                return;
            }

            // Undo the +1 offset of the empty entry; slot 0 becomes -1 and is sent as a pointer
            // with an empty Guid.
            int index = this.dropdown.Value - 1;
            if (index < 0)
            {
                this.uiValueChanged.Invoke(new PortalPtr { Guid = Guid.Empty });
                return;
            }

            // GetPortal returns null when the index is past the portals loaded now, for example if
            // the list shrank since the last rebuild.
            Portal newPortal = this.GetPortal(index);
            this.uiValueChanged.Invoke(newPortal);
        }

        /// <summary>
        /// Updates the entries of the dropdown. Used to regularly update the control's UI.
        /// </summary>
        public void Poll()
        {
            // Rebuilds on every poll, so portals added or removed after Bind still show up; while
            // bound, the shown portal and the name subscriptions follow the new list.
            this.UnsubscribeFromNameChanges();
            this.RebuildNamesList();
            if (this.Target != null)
            {
                this.UpdateUI(this, EventArgs.Empty);
                this.SubscribeToNameChanges();
            }
        }

        /// <summary>
        /// Updates the names of the Sparks in the dropdown list.
        /// </summary>
        /// <param name="sender">Object which triggers the event.</param>
        /// <param name="e">The event arguments.</param>
        private void RebuildNamesList(object sender, PropertyChangedEventArgs e)
        {
            // Only a name change alters the visible entries; other property changes are ignored.
            if (e.PropertyName != nameof(Spark.NameInstance))
            {
                return;
            }

            this.RebuildNamesList();
        }

        /// <summary>
        /// Rebuilds the dropdown list of target names.
        /// </summary>
        private void RebuildNamesList()
        {
            this.dropdown.TextValues.Clear();

            // Add an entry for null/no choice.
            this.dropdown.TextValues.Add(string.Empty);

            // Add an entry for each Portal Spark.
            foreach (Portal portal in this.LoadedPortals())
            {
                this.dropdown.TextValues.Add(portal.NameInstance);
            }
        }

        /// <summary>
        /// Subscribes the control to notifications when the name of a loaded Target is changed
        /// </summary>
        private void SubscribeToNameChanges()
        {
            foreach (Portal portal in this.LoadedPortals())
            {
                portal.PropertyChanged += this.RebuildNamesList;
            }
        }

        /// <summary>
        /// Unsubscribes the control from notifications when the name of a loaded Target is changed
        /// </summary>
        private void UnsubscribeFromNameChanges()
        {
            foreach (Portal portal in this.LoadedPortals())
            {
                portal.PropertyChanged -= this.RebuildNamesList;
            }
        }

        /// <summary>
        /// Iterate through all portals currently known.
        /// </summary>
        /// <returns>An iterator through all loaded portals.</returns>
        private IEnumerable<Portal> LoadedPortals()
        {
            foreach (Spark spark in this.LoadedSparks)
            {
                if (spark is Portal portal)
                {
                    yield return portal;
                }
            }
        }

        /// <summary>
        /// Finds the index of a certain target Spark.
        /// </summary>
        /// <param name="value">The target </param>
        /// <returns>found index</returns>
        private int FindIndex(Portal value)
        {
            // Counts only portals, in loaded order, so the index matches the order
            // RebuildNamesList writes names in.
            int index = 0;
            foreach (Portal portal in this.LoadedPortals())
            {
                if (portal == value)
                {
                    return index;
                }

                index++;
            }

            return -1;
        }

        /// <summary>
        /// Finds the target at a given index, to convert a UI selection into an target object.
        /// </summary>
        /// <param name="index">index to search</param>
        /// <returns>found portal</returns>
        private Portal GetPortal(int index)
        {
            // Walks the same order as FindIndex and RebuildNamesList; all three must stay in step
            // for the slots to line up.
            int callIndex = 0;
            foreach (Portal portal in this.LoadedPortals())
            {
                if (callIndex == index)
                {
                    return portal;
                }

                callIndex++;
            }

            return null;
        }
    }
}
