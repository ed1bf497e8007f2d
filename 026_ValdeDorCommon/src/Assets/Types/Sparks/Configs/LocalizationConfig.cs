/*
 * Base for configs that publish localized text: it wires a Publish action trait to a guarded
 * confirm step and leaves language lookup, content fetching and the publish itself to derived
 * classes. Publishing is allowed only for the language code "en", in any letter case, and other
 * codes get an error dialog. The confirm step asks for confirmation through a modal dialog when a
 * dialog manager exists and publishes directly when none does.
 */
using System;
using ValdeDor.Common.Assets.Types.Sparks.Elements.Libraries.Traits;
using ValdeDor.Common.Utilities.UI.ModalDialogs;

namespace ValdeDor.Common.Assets.Types.Sparks.Configs
{
    public abstract class LocalizationConfig : Config
    {
        protected override void Initialize()
        {
            base.Initialize();
            _publishActionTrait = new TraitAnonymous<Action>("Publish", OnPublishConfirm);
            AddTrait(typeof(LocalizationConfig), _publishActionTrait);
            AddEffectDefinition<EffectLocalizeSparks>();
        }

        private void OnPublishConfirm()
        {
            // _traitLanguageCode is never assigned in this class, so a derived class must set it
            // before Publish is pressed.
            if (!_traitLanguageCode.Value.Equals("en", StringComparison.OrdinalIgnoreCase))
            {
                // When there is no dialog manager, a request for a non-English language returns
                // without any message.
                if (ModalDialogManager.Instance == null)
                    return;

                ModalDialogManager.Instance.ShowDialog("Invalid Operation", "Only the base language \"En\"\n is available for publishing");
                return;
            }

            if (ModalDialogManager.Instance == null)
            {
                OnPublish();
            }
            else
            {
                // The message always names the release target from the enum constant, not the
                // current PublishTarget value.
                ModalDialogManager.Instance.ShowDialog("Are you sure?",
                    $"This may overwrite data for \n" +
                    $"language \"{_traitLanguageCode?.Value}\" on target \"{PublishTargetType.release}\"",
                    new System.Collections.Generic.List<ModalDialogButton>
                    {
                        new ModalDialogButton
                        {
                            Text = "Publish",
                            OnButtonPressed = OnPublish
                        },
                    });
            }
        }

        public enum PublishTargetType
        {
            stage = 0,
            release = 1,
        }
        public static PublishTargetType PublishTarget;

        protected abstract void OnPublish();

        public abstract void LocalizeSparks();
        public abstract void GetAvailableLanguages(Action<bool, (string code, string name)[]> languages);
        public abstract void SetSelectedLanguage(string language);
        public abstract void GetContent(string assetName, Action<bool, string> callback);
        protected TraitAnonymous<Action> _publishActionTrait;
        protected TraitAnonymous<string> _traitLanguageCode;
    }
}
