/*
 * Plays a spark's bundled audio clips through a CompAudio on its actor and exposes the volume as a
 * float trait. The constructor starts an async clip load, and its callback, Initialize, creates
 * the component, hooks activation to Play, configures the first source and reveals the trait. A
 * per-frame Update calls Play on entering play mode and Stop on leaving it.
 */
using System;
using System.Linq;
using ValdeDor.Common.Assets.Loaders.Common;
using ValdeDor.Common.Assets.Loaders.FileTypes;
using ValdeDor.Common.Assets.Types.Sparks.Elements.Common;
using ValdeDor.Common.Assets.Types.Utilities;
using ValdeDor.Common.Utilities;
using UnityEngine;
using UnityEngine.UI.Extensions;

namespace ValdeDor.Common.Assets.Types.Sparks.Elements.Libraries.Traits
{
    public class TraitVolume : Trait<float>
    {
        private CompAudio _compAudio;
        private const float _defaultVolume = 0.5f;
        private readonly Spark _spark;
        private bool _isSpatial;
        private bool _lastPlayModeActive;
    
        public TraitVolume(Spark spark) : base("Volume", _defaultVolume)
        {
            // The trait stays hidden until Initialize gets at least one clip, so a spark with no
            // bundled assets never gets a component.
            IsVisible = false;
            _spark = spark;

            if (spark.BundledAssetInfos.Length != 0)
            {
                FileLoader<AudioFileLoader, AudioClip>.Instance.Load(spark.BundledAssetInfos, Initialize);
            }

            Lifecycle.OnUpdate(Update);
        }
    
        public TraitVolume(Spark spark, bool spatial) : this(spark)
        {
            // Only Initialize reads this: true gives the first source a spatialBlend of 1 (fully
            // 3D) and false gives 0 (2D).
            _isSpatial = spatial;
        }
    
        ~TraitVolume()
        {
            Lifecycle.OnUpdateRemove(Update);
        }
    
        public override void Destroy()
        {
            //Events should be unregistered before destruction to prevent invocation on a destroyed instance
            if (_compAudio != null)
            {
                _compAudio.OnActivated -= Play;   
            }
            Lifecycle.OnUpdateRemove(Update);
            base.Destroy();
        }

        public void Play()
        {
            // While preparation is unfinished, Play registers itself to run on completion and
            // exits, so every check below is redone at that point.
            var activation = _spark.PreparationActivation;
            if (activation != null && !activation.IsCompleted)
            {
                activation.OnCompleted(Play);
                return;
            }
        
            if (!Singleton<StateData>.Instance.PlayModeActive || _spark.IsBehaviorExecutionSuspended)
            {
                return;
            }
        
            if (_compAudio == null || !_compAudio.isActiveAndEnabled) 
            {
                return;
            }

            if (_compAudio.AudioSources == null)
            {
                return;
            }
            
            if (_compAudio.AudioSources.Count < 1)
            {   
                return;
            }
            
            // Only the first source is started. During a chapter load, the call waits on the
            // chapter-change event instead.
            if (!Singleton<AssetCache>.Instance.IsLoadingChapter)
            {
                _compAudio.AudioSources[0].Play();
            }
            else
            {
                Singleton<AssetCache>.Instance.OnSelectedChapterChangeDone += PlayFirstSource;
            }
            
            return;

            // It unsubscribes itself before retrying, so each waiting call retries once, and Play
            // then re-runs all of its checks.
            void PlayFirstSource(object sender, Chapters.Chapter chapter)
            {
                Singleton<AssetCache>.Instance.OnSelectedChapterChangeDone -= PlayFirstSource;
                Play();
            }
        }

        public void Stop()
        {
            if (_compAudio == null)
            {
                return;
            }
        
            if (_compAudio.AudioSources == null) 
            {
                return;
            }
        
            // Stops every source, not only the first one, whatever the play mode.
            foreach (AudioSource audioSource in _compAudio.AudioSources)
            {
                audioSource.Stop();
            }
        }

        public override Guid Guid { get; } = new("33fdf5e1-7b54-4617-a2bf-b917cea67e3c");

        protected override float OnGet()
        {
            // Before clips load there is no component, so reads give the 0.5 default and writes
            // are dropped. Initialize later copies _value into the component.
            return _compAudio == null ? _defaultVolume : _compAudio.Volume;
        }

        protected override void OnSet(float value)
        {
            if (_compAudio == null)
            {
                return;
            }
            _compAudio.Volume = value;
        }

        private void Initialize(AudioClip[] audioClips)
        {
            // An empty clip array or a destroyed actor leaves the trait hidden with no component.
            if (!audioClips.Any())
            {
                return;
            }

            if (!_spark.Actor)
            {
                return;
            }
        
            _compAudio = _spark.Actor.GetOrAddComponent<CompAudio>();
            
            //Remove prev event if initialize is called again after it has already been called once perhaps from another source
            _compAudio.OnActivated -= Play;
            _compAudio.OnActivated += Play;
            
            _compAudio.AddAudioClips(audioClips);
            
            _compAudio.AudioSources[0].loop = true;
            _compAudio.AudioSources[0].spatialBlend = _isSpatial ? 1 : 0;
            
            _compAudio.Volume = _value;

            // Covers clips that finish loading after play mode has started, when Update's earlier
            // Play call found no component.
            if (Singleton<StateData>.Instance.PlayModeActive)
            {
                Play();
            }
            IsVisible = true;
        }

        private void Update()
        {
            // _lastPlayModeActive starts false, so if play mode is already on at the first frame,
            // Play runs once then. After that, only changes of the flag trigger anything.
            var playModeIsActive = Singleton<StateData>.Instance.PlayModeActive;

            if (playModeIsActive)
            {
                if (!_lastPlayModeActive)
                {
                    Play();
                }
            }
            else
            {
                if (_lastPlayModeActive)
                {
                    Stop();
                }
            }

            _lastPlayModeActive = playModeIsActive;
        }
    }
}
