/*
 * Binds a ChapterPtr parameter to a TextDropdown whose entries are rebuilt on every UpdateUI. The
 * entries are a blank entry, then the chapter selected in AssetCache, then that chapter's outputs,
 * then the current value if it was not already listed. The options list mirrors the dropdown's
 * text entries position for position, so a dropdown index maps straight back to a ChapterPtr. Bind
 * attaches UpdateTarget to the dropdown's PropertyChanged and Unbind detaches it; Poll forces a
 * rebuild.
 */
using ValdeDor.Common.Assets.Types.Chapters;
using ValdeDor.Common.Assets.Types.Utilities;
using ValdeDor.Common.Manager.State;
using ValdeDor.Common.Utilities;
using ValdeDor.Common.Utilities.UI.Binding;
using ValdeDor.Common.Utilities.UI.ParamControls;
using ValdeDor.Common.Utilities.UI.UGUIWrappers;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using UnityEngine;
using UnityEngine.Events;

namespace ValdeDor.Common.Utilities.UI.AssetControls
{
    [RequireComponent(typeof(TextDropdown))]
    public class ChapterPtrControl : ParamControl<ChapterPtr>, IPoll
    {
        /// <summary>
        /// Kept in step with dropdown.TextValues: entry i in both describes the same chapter, which
        /// UpdateTarget relies on when it indexes this list with the dropdown value.
        /// </summary>
        private readonly List<ChapterPtr> options = new List<ChapterPtr>();

        public override UnityEvent<ChapterPtr> UIValueChanged { get; } = new UnityEvent<ChapterPtr>();

        private TextDropdown dropdown;

        protected override void Awake()
        {
            base.Awake();
            
            dropdown = GetComponent<TextDropdown>();
            Check.Dependency(this, dropdown);
        }

        public override void Bind(IBindableParam target)
        {
            base.Bind(target);
            dropdown.PropertyChanged += UpdateTarget;
        }
        
        public override void Unbind()
        {
            // With no target there is nothing to detach, so a repeated Unbind does nothing.
            if (Target == null)
            {
                return;
            }
            
            // Unity's boolean check skips the handler removal when the dropdown component has
            // already been destroyed.
            if (dropdown)
            {
                dropdown.PropertyChanged -= UpdateTarget;
            }

            base.Unbind();
        }

        public void Poll()
        {
            UpdateUI(null, EventArgs.Empty);
        }

        protected override void UpdateUI(object sender, EventArgs args)
        {
            dropdown.TextValues.Clear();
            options.Clear();
            
            // The default pointer goes first, so index 0 is the blank entry that the fallback
            // below selects.
            AddOption(default);
            AddOption(Singleton<AssetCache>.Instance.SelectedChapter);
            foreach (var chapter in Singleton<AssetCache>.Instance.SelectedChapter.Outputs)
            {
                AddOption(chapter);
            }

            // Appending a value that is neither the selection nor one of its outputs keeps a
            // stored pointer visible instead of replacing it.
            if (!options.Contains(CurrentValue))
            {
                AddOption(CurrentValue);
            }

            int selectedIndex = options.IndexOf(CurrentValue);
            if (selectedIndex < 0)
            {
                Target.SetValue<ChapterPtr>(default);
                selectedIndex = 0;
            }

            dropdown.SetValueWithoutNotify(selectedIndex);
        }

        private void AddOption(ChapterPtr value)
        {
            // A default pointer yields a null chapter here, so the blank entry gets a null name.
            Chapter chapter = value;
            dropdown.TextValues.Add(chapter?.Name);
            options.Add(value);
        }

        private void UpdateTarget(object sender, PropertyChangedEventArgs e)
        {
            if(e.PropertyName != nameof(UGUIWrappers.TextDropdown.Value))
            {
                return;
            }

            this.UIValueChanged.Invoke(this.options[this.dropdown.Value]);
        }
    }
}
