/*
 * A one-number scale trait that keeps its own value and forwards each change to whichever of the
 * linked TraitScale2D and TraitScale3D fields have been assigned from outside.
 */
using System;
using ValdeDor.Common.Assets.Types.Sparks.Elements.Common;
using ValdeDor.Common.Utilities;
using UnityEngine;

namespace ValdeDor.Common.Assets.Types.Sparks.Elements.Libraries.Traits
{
    [Deprecated("Use TraitScale3D instead")]
    public class TraitScale1D : Trait<float>
    {
        public Action OnChanged;
        
        private GameObject Actor;

        public TraitScale2D traitScale2D;
        public TraitScale3D traitScale3D;
        
        public TraitScale1D(Spark spark) : base("Scale", 0)
        {
        }

        public override Guid Guid { get; } = new ("8f564ec7-8dbc-43ff-8dc8-bae6e618c11c");

        protected override float OnGet()
        {
            return _value;
        }

        protected override void OnSet(float value)
        {
            // A stored 0 cannot be used as a divisor, so the linked traits get the new value on
            // every axis. For example, from 0, setting 2 gives (2, 2) and (2, 2, 2).
            if (_value == 0)
            {
                if (traitScale2D != null)
                {
                    traitScale2D.Value = (Vector2.one * value);
                }

                if (traitScale3D != null)
                {
                    traitScale3D.Value = (Vector3.one * value);
                }
            }
            else
            {
                // Otherwise the change is applied as a ratio. Going from 2 to 3 gives 1.5, so a 3D
                // scale of (2, 4, 2) becomes (3, 6, 3) and its proportions are kept.
                float scaleChange = value / _value;

                if (traitScale2D != null)
                {
                    traitScale2D.Value *= scaleChange;
                }
                
                if (traitScale3D != null)
                {
                    traitScale3D.Value *= scaleChange;
                }
            }
            
            _value = value;
            OnChanged?.Invoke();
        }
    }
}
