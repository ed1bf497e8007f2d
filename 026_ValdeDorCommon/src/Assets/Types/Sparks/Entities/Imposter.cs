/*
 * Imposter extends Entity with a selectable model. After the Entity setup it clears the actor's
 * children, creates one container for loaded models, and hands that container, together with the
 * bundled asset paths, to a TraitModelSelected. The private EffectModelSelected exposes the choice
 * as an effect parameter: it refreshes the options when the trait reports loaded model paths, and
 * writes the chosen index back to the trait when the effect fires.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ValdeDor.Common.Architecture.Entities;
using ValdeDor.Common.Assets.Types.Sparks.Elements.Common;
using ValdeDor.Common.Assets.Types.Sparks.Elements.Libraries.Traits;
using ValdeDor.Common.Utilities;
using UnityEngine;
using Object = UnityEngine.Object;

namespace ValdeDor.Common.Assets.Types.Sparks.Entities
{
    public class Imposter : Entity
    {
        private TraitModelSelected _traitModelSelected;
        private Transform _actorContent;

        protected override void Initialize()
        {
            base.Initialize();

            // Unity defers Object.Destroy to the end of the frame, so removing children while
            // iterating the transform does not disturb the loop.
            foreach (Transform transform in Actor.transform)
            {
                Object.Destroy(transform.gameObject);
            }

            _actorContent = new GameObject("Models Loaded").transform;
            // With worldPositionStays set to false, the container keeps its identity local
            // transform, so anything placed in it follows the actor.
            _actorContent.transform.SetParent(Actor.transform, false);
            
            string[] bundledAssetPaths = BundledAssetInfos.Select(x => x.Path).ToArray();
            this._traitModelSelected = new TraitModelSelected("Model Selected", bundledAssetPaths, null, _actorContent);

            AddTrait(typeof(Imposter), _traitModelSelected);
            AddEffectDefinition(typeof(EffectModelSelected));
        }

        [Guid("26c7a825-2d5d-40b6-add2-373f74d2cd39")]
        private class EffectModelSelected : Effect
        {
            private readonly TraitModelSelected _traitModelSelected;

            public EffectModelSelected(ISpark spark) : base(spark, new Param<DynamicEnum>("Model Selected"))
            {
                // The cast requires the owning spark to be an Imposter. The initial options copy
                // the trait's current display names with the first one selected, or are empty when
                // the trait has no value yet.
                this._traitModelSelected = ((Imposter)spark)._traitModelSelected;

                var previousEnum = _traitModelSelected.GetValue<DynamicEnum>();
                GetParams()[0].SetValue(previousEnum != null
                    ? new DynamicEnum(previousEnum.DisplayNames.ToList(), 0)
                    : new DynamicEnum());

                this._traitModelSelected.OnModelPathsLoaded += OnModelPathsLoaded;
            }

            ~EffectModelSelected()
            {
                if (_traitModelSelected == null)
                {
                    return;
                }
                _traitModelSelected.OnModelPathsLoaded -= OnModelPathsLoaded;
            }

            protected override void OnEffect(Param[] @params, ISpark invoker)
            {
                var newEnum = _traitModelSelected.Value;
                // Only the index comes from the parameter; the options come from the trait's
                // current value, which is then assigned back through Value.
                newEnum.CurrentIndex = GetParams()[0].GetValue<DynamicEnum>().CurrentIndex;
                _traitModelSelected.Value = newEnum;
                InvokeOutput(invoker, 0);
            }

            private void OnModelPathsLoaded(List<string> modelPaths)
            {
                this.GetParams()[0].SetValue(new DynamicEnum(modelPaths, 0));
            }
        }
    }
}
