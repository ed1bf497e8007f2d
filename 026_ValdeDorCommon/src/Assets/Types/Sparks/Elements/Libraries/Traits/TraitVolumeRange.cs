/*
 * A spatial audio settings trait that pushes rolloff mode and minimum and maximum range into the
 * actor's CompAudio, which is added if missing. It is visible only while that component has at
 * least one audio source, checked at construction and again whenever clips load.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI.Extensions;

namespace ValdeDor.Common.Assets.Types.Sparks.Elements.Libraries.Traits
{
    public class TraitVolumeRange : TraitAnonymous<TraitVolumeRange.SpatialSettings>
    {
        [Serializable]
        public struct SpatialSettings
        {
            public AudioRolloffMode RolloffMode;
            public float MinimumRange;
            public float MaximumRange;
        }

        private readonly CompAudio _compAudio;
    
        public TraitVolumeRange(Spark spark) : base("Spatial Settings", new SpatialSettings())
        {
            _compAudio = spark.Actor.GetOrAddComponent<CompAudio>();
            CheckIfSourceActive();
            _compAudio.OnClipsLoaded += OnClipsLoaded;
            // This is written to the field, not through OnSet, so the default reads as a maximum
            // range of 500 with a minimum of zero. The component is not updated until a value is
            // set.
            _value.MaximumRange = 500;
        }

        /// <summary>
        /// Unsubscribes when the trait is destroyed; the audio component's event would keep it
        /// alive, so a finalizer would never run while the component exists.
        /// </summary>
        public override void Destroy()
        {
            _compAudio.OnClipsLoaded -= OnClipsLoaded;
            base.Destroy();
        }

        private void OnClipsLoaded(IEnumerable<AudioClip> clips) => CheckIfSourceActive();
    
        private void CheckIfSourceActive()
        {
            if (_compAudio == null || _compAudio.AudioSources is null)
            {
                IsVisible = false;
                return;
            }
            IsVisible = _compAudio.AudioSources.Count > 0;
        }
    
        public override Guid Guid { get; } = new ("1f608a60-6e82-4477-8824-8743d38ba9ca");

        protected override void OnSet(SpatialSettings value)
        {
            // The component is updated before the base OnSet runs.
            _compAudio.SetSpatialSettings(value.RolloffMode, value.MinimumRange, value.MaximumRange);
            base.OnSet(value);
        }
    }
}
