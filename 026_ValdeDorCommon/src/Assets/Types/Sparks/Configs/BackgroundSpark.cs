/*
 * Sets up a UI background element. Its colour, canvas sorting and an "Allow Overlay" switch are
 * exposed as traits. Configure hides the element when a JSON config asks for overlay and that
 * switch is on.
 */
using ValdeDor.Common.Assets.Types.Sparks.Elements.Common;
using ValdeDor.Common.Assets.Types.Sparks.Elements.Libraries.Traits;
using ValdeDor.Common.Assets.Types.Sparks.Symbols;
using ValdeDor.Common.Assets.Types.Utilities;
using ValdeDor.Common.Utilities;
using Newtonsoft.Json.Linq;
using System.Linq;

namespace ValdeDor.Common.Assets.Types.Sparks.Configs
{
    public class BackgroundSpark : ConfigUi, IReceiveConfig
    {
        protected Trait<bool> allowOverlay;
        protected TraitImageColor _color;
        protected TraitCanvasSorting _sorting;

        protected override void Initialize()
        {
            base.Initialize();
            ToSprite.ConvertInPlace(Actor);

            // FirstOrDefault gives null when no Graphic is found, and that null goes to the colour
            // trait as is.
            var image = Actor.GetCandidateComponentsInChildren<UnityEngine.UI.Graphic>().FirstOrDefault();
            _color = new TraitImageColor(this, image);
            AddTrait(typeof(BackgroundSpark), _color);

            _sorting = new TraitCanvasSorting(this, -1);
            AddTrait(typeof(BackgroundSpark), _sorting);

            allowOverlay = new TraitAnonymous<bool>("Allow Overlay", false);
            AddTrait(typeof(BackgroundSpark), allowOverlay);

            this.EnforceMutualExclusivity<BackgroundSpark>();
        }

        protected override void DeInitialize()
        {
        }

        public void Configure(JObject config)
        {
            // E.g. {"overlay": true} formats to "True", parses as true and deactivates the actor;
            // a non-boolean value, or Allow Overlay being off, changes nothing.
            if (config.TryGetValue("overlay", out var overlay) && allowOverlay.Value && bool.TryParse($"{overlay}", out var overlayValue))
            {
                Actor.SetActive(!overlayValue);
            }
        }
    }
}
