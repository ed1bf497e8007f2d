/*
 * Turns an actor into an audio configuration: it attaches a CompAudio component, adds a channel
 * trait and a loop trait, registers the two audio effects, and passes clip assignments on to the
 * component. Trait GUIDs in a fixed legacy set are not handled by traits here;
 * TryPreserveLegacyTrait copies any such trait into PreservedLegacyTraits so its label and JSON
 * are kept. Initialize has to run before the clip setters, because they use the component that
 * Initialize stores.
 */
using System.Collections.Generic;
using ValdeDor.Common.Assets.Types.Sparks.Elements.Common;
using UnityEngine.UI.Extensions;
using Guid = System.Guid;
using Traits = ValdeDor.Common.Assets.Types.Sparks.Elements.Libraries.Traits;
using Effects = ValdeDor.Common.Assets.Types.Sparks.Elements.Libraries.Effects;

namespace ValdeDor.Common.Assets.Types.Sparks.Configs
{
    public class Audio : Config
    {
        /// <summary>
        /// Set in Initialize. It is null before then, so SetAudioClips, SetAudioClip and
        /// DeInitialize depend on Initialize having run.
        /// </summary>
        CompAudio _compAudio;
        /// <summary>
        /// Static and shared by every Audio instance. A trait whose Guid is in this set is treated
        /// as legacy by TryPreserveLegacyTrait.
        /// </summary>
        private static readonly HashSet<Guid> LEGACY_ENTITY_TRAIT_GUIDS = new HashSet<Guid>
        {
            //clip1 - clip5
            new Guid("888f4f01-8cd1-421f-b173-c8d58fc2f980"),
            new Guid("904b4cba-2f67-4e62-9285-918fc44b8419"),
            new Guid("63e71704-4d62-49a3-aa5c-e7c8412ac8fe"),
            new Guid("64d20ea9-85bd-4a92-8db1-98b600c57d55"),
            new Guid("42e4e7c2-3e70-4fa0-930c-3ef260f4a4ab"),
            //Add Clip
            new Guid("970829ad-2f12-4133-89e5-bf3ddc943763"), //AddClipTrait
            //Clip Index
            new Guid("53304848-9d8a-489d-82a9-c7714a688994"), //SelectedClipIndexTrait
            //Loop (in favor of dedicated loop state, see TraitLoopAudio)
            new Guid("47dc9ec2-37a0-4524-9118-b2e66adfc13b"), //TraitAudio
            //Audio in Background
            new Guid("c0c4a4de-7e95-4b9a-bcdc-21fc020f24cb"), //TraitPlayInBackground
            //Has to do with 3D audio specifically
            new Guid("308d6256-e78a-49d7-a493-572be1bcda15"),
            //Channel (as above, except for music and sfx channels)
            new Guid("ef7b34d6-3743-460b-b730-6f872f4738d4"),
            new Guid("8f564ec7-8dbc-43ff-8dc8-bae6e618c11c"),
            new Guid("6e8d7cd9-e88a-47d3-9cab-fccbc954dac4"),
            new Guid("ce2f6868-ce1f-480c-925e-ab51decd0920"),
            new Guid("33fdf5e1-7b54-4617-a2bf-b917cea67e3c"),
            new Guid("1f608a60-6e82-4477-8824-8743d38ba9ca"),
            new Guid("a3ba4c3f-0a97-45e4-83f6-5c0e37812612"),
        };

        /// <summary>
        /// Collects copies of legacy traits in the order they were offered. Nothing is removed, so
        /// offering the same trait twice stores it twice.
        /// </summary>
        internal List<TraitJson> PreservedLegacyTraits { get; } = new();

        /// <summary>
        /// Returns false and stores nothing for a Guid outside the legacy set. Otherwise it stores
        /// a new TraitJson holding the same Guid, Label and Json, so later changes to the passed
        /// object do not touch the stored entry.
        /// </summary>
        internal bool TryPreserveLegacyTrait(TraitJson trait)
        {
            if (!LEGACY_ENTITY_TRAIT_GUIDS.Contains(trait.Guid)) return false;
            PreservedLegacyTraits.Add(new TraitJson { Guid = trait.Guid, Label = trait.Label, Json = trait.Json });
            return true;
        }

        protected override void Initialize()
        {
            // The base call runs first so the actor's colliders and renderers are disabled before
            // any audio setup.
            base.Initialize();
            // The component must exist before the loop trait is built, because TraitLoopAudio is
            // constructed with it.
            _compAudio = Actor.GetOrAddComponent<CompAudio>();

            AddTrait(typeof(Audio), new Traits.TraitAudioChannel(this));
            AddTrait(typeof(Audio), new Traits.TraitLoopAudio(_compAudio));

            AddEffectDefinition<Effects.EffectAudio>();
            AddEffectDefinition<Effects.EffectChangeAudioChannelTrait>();
        }

        protected override void DeInitialize()
        {
            // Passes an empty array, not null, so the component is left with zero clips.
            _compAudio.SetAudioClips(System.Array.Empty<UnityEngine.AudioClip>());
        }

        public void SetAudioClips(UnityEngine.AudioClip[] clips)
        {
            _compAudio.SetAudioClips(clips);
        }

        public void SetAudioClip(int index, UnityEngine.AudioClip clip)
        {
            // Replaces one clip by position; index handling is left to CompAudio.SetClipAtIndex.
            _compAudio.SetClipAtIndex(index, clip);
        }
    }
}
