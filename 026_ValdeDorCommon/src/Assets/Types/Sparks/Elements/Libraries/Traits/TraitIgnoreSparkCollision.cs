/*
 * A boolean trait that, while on, makes the actor's colliders exclude the Default and Map layers
 * for as long as the spark is held. It follows TraitGrabbable: this trait is visible only when the
 * spark is grabbable. Grab and drop events apply and remove the exclusion, and OnSet applies a
 * change made mid-hold straight away.
 */
using ValdeDor.Common.Assets.Types.Sparks.Elements.Libraries.Traits;
using ValdeDor.Common.Assets.Types.Sparks.Elements.Common;
using ValdeDor.Common.Utilities;
using UnityEngine;
using System;

namespace ValdeDor.Common.Assets.Types.Sparks.Elements.Libraries.Traits
{
		
    public class TraitIgnoreSparkCollision : Trait<bool>
    {
	    private readonly Spark _spark;
        private readonly TraitGrabbable _grabbable;
        private bool _wasGrabbed = false;
        private readonly int _layerMaskOn;
        private readonly int _layerMaskOff;

        public TraitIgnoreSparkCollision(Spark spark) : base("Ignore Collision while Held", false)
        {
	        _spark = spark;
	        var defaultLayerID = LayerMask.NameToLayer("Default");
	        var mapLayerID = LayerMask.NameToLayer("Map");
	        // Each layer index becomes one bit; for example, if Default were layer 0 and Map layer
	        // 8, the mask would be 257.
	        _layerMaskOn = 1 << defaultLayerID | 1 << mapLayerID;
	        _layerMaskOff = 1 << defaultLayerID & 1 << mapLayerID;
	        _grabbable = _spark.GetTrait<TraitGrabbable>();
	        if(_grabbable != null)
	        {
		        // Visibility is set from the current grabbable value before subscribing, so it
		        // starts in sync.
		        ControlGrabbability(_grabbable.Value);
		        _grabbable.OnChange += ControlGrabbability;
		        _grabbable.OnGrabbed += OnGrabbed;
		        _grabbable.OnDropped += OnDropped;
	        }
        }
        
        ~TraitIgnoreSparkCollision()
        {
	        if (_grabbable != null)
	        {
		        _grabbable.OnChange -= ControlGrabbability;
	        }
        }

        private void ControlGrabbability(bool isGrabbable)
        {
	        if (IsVisible == isGrabbable)
		        return;
	        IsVisible = isGrabbable;
        }

        public override Guid Guid => new("970829ad-2f12-4133-89e5-bf3ddc943763");

        protected override bool OnGet()
        {
	        // Returns the base trait's backing field directly.
	        return _value;
        }

        protected override void OnSet(bool value)
        {
	        // Outside a hold a change touches no colliders; it applies at the next grab.
	        if (_wasGrabbed)
	        {
		        SetCollidersMask(value);
	        }
        }

        private void OnGrabbed()
        {
	        // The held flag is recorded even when the trait is off, so turning it on mid-hold
	        // still applies the mask and the drop still clears it.
	        _wasGrabbed = true;
	        if (!Value)
		        return;
	        SetCollidersMask(true);
        }

        private void OnDropped()
        {
	        // A drop without a recorded grab is ignored.
	        if (!_wasGrabbed)
		        return;
	        _wasGrabbed = false;
	        SetCollidersMask(false);
        }

        private void SetCollidersMask(bool isMaskOn)
        {
	        foreach (var collider in _spark.Actor.GetCandidateComponentsInChildren<Collider>())
	        {
		        if (isMaskOn)
		        {
			        // OR adds only the two bits and leaves other excluded layers in place; the
			        // branch below clears just those two bits.
			        collider.excludeLayers |= _layerMaskOn;
		        }
		        else
		        {
			        collider.excludeLayers &= ~_layerMaskOn;
		        }
	        }
        }
    }
}  
