/*
 * Plays, pauses or stops one clip on the spark actor's CompAudio, chosen by name from a list
 * filled once the spark's bundled clips finish loading. A play captures the behavior session's
 * cancellation token and context. With Solo set, it first stops competing audio: on the spark's
 * audio channel if it has the channel trait, otherwise in all loaded sparks of the same type. It
 * then starts a coroutine that fires output 0 once no source is playing. Cancelling the token
 * stops the coroutine and the source through a per-source registration. FullStop fires output 1 if
 * anything was playing, and Destroy disposes all registrations.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using ValdeDor.Common.Architecture.Behaviors;
using ValdeDor.Common.Assets.Loaders.Common;
using ValdeDor.Common.Assets.Loaders.FileTypes;
using ValdeDor.Common.Assets.Types.Sparks.Elements.Common;
using ValdeDor.Common.Assets.Types.Sparks.Elements.Libraries.Traits;
using ValdeDor.Common.Assets.Types.Sparks.Utilities;
using ValdeDor.Common.Architecture.Entities;
using ValdeDor.Common.Assets.Types.Utilities;
using ValdeDor.Common.Utilities;
using UnityEngine;
using UnityEngine.UI.Extensions;

namespace ValdeDor.Common.Assets.Types.Sparks.Elements.Libraries.Effects
{
    [GuidAttribute("7b3997e2-294d-429f-bf4a-f3e230caa856")]
    public class EffectAudio : Effect
    {
        /// <summary>
        /// Index into the audio sources of the chosen clip. The clip names are listed sorted while
        /// the sources keep load order, so the chosen name is looked up among the sources; -1 when
        /// none matches.
        /// </summary>
        private int ParamClip
        {
            get
            {
                var clip = ((IValueWrapperRO)GetParams()[0]).GetValue<DynamicEnum>();
                // Any index outside the names list, including -1 or an empty list, yields a null
                // name.
                var name = clip.CurrentIndex >= 0 && clip.CurrentIndex < (clip.DisplayNames?.Count ?? 0) ? clip.DisplayNames[clip.CurrentIndex] : null;
                // Maps each source to its index when its clip has the chosen name and to -1
                // otherwise, then takes the first non-negative one. With sorted names [a, b],
                // sources loaded as b, a and a chosen, the result is 1.
                return _audioSources.Select((source, index) => source != null && source.clip != null && source.clip.name == name ? index : -1).FirstOrDefault(index => index >= 0, -1);
            }
        }
        private AudioState ParamState => ((IValueWrapperRO)GetParams()[1]).GetValue<AudioState>();
        private float ParamVolume => ((IValueWrapperRO)GetParams()[2]).GetValue<float>();
        private bool ParamSolo => ((IValueWrapperRO)GetParams()[3]).GetValue<bool>();
        /// <summary>
        /// True while any source is playing, not just the chosen one; WaitUntilAudioFinished and
        /// FullStop both depend on this.
        /// </summary>
        private bool IsPlaying => _audioSources.Any(x => x != null && x.isPlaying);
        
        /// <summary>
        /// Taken from CompAudio in the constructor; the load callback adds the clips to that
        /// component.
        /// </summary>
        internal readonly IReadOnlyList<AudioSource> _audioSources;
        private readonly Spark _spark;
        private readonly TraitAudioChannel _audioChannelTrait;
        private Coroutine _playCoroutine;
        /// <summary>
        /// The token and context of the latest play, kept so FullStop can fire output 1 in that
        /// same session.
        /// </summary>
        private CancellationToken _executionToken;
        private BehaviorExecutionContext _executionContext;
        private bool _isDestroyed;
        /// <summary>
        /// Holds one cancellation hook per source. A hook is disposed when replaced, when it fires,
        /// or on Destroy.
        /// </summary>
        private readonly System.Collections.Generic.Dictionary<AudioSource, CancellationTokenRegistration> _playbackRegistrations = new();

        internal enum AudioState
        {
            Play,
            Pause,
            Stop
        }
        
        private class Volume : Param<float>
        {
            public override float Value
            {
                get => _value;
                // Clamped to 0..1, so 1.5 is stored as 1 and -0.2 as 0.
                set => _value = Mathf.Clamp01(value);
            }

            public Volume(string displayName = "Volume", float initialValue = 1f, string tooltip = "")
                : base(displayName, initialValue, tooltip)
            {
            }
        }
        
        public EffectAudio(Spark spark)
            : base(spark, 2, new Param<DynamicEnum>("Clip", new DynamicEnum()), new Param<AudioState>("State", AudioState.Play), new Volume(), new Param<bool>("Solo", false))
        {
            SetTooltip(0, "Audio completed playing normally");
            SetTooltip(1, "Audio was interrupted (e.g. via solo)");
            
            // Stays false until the clip load callback runs.
            IsInitialized = false;

            _spark = spark;
            
            _audioChannelTrait = _spark.GetTrait<TraitAudioChannel>();

            var audioComp = spark.Actor.GetOrAddComponent<CompAudio>();
            _audioSources = audioComp.AudioSources;

            FileLoader<AudioFileLoader, AudioClip>.Instance.Load(_spark.BundledAssetInfos, audioClips =>
            {
                // The callback may arrive after Destroy or after CompAudio is gone; either way it
                // returns without touching any state.
                if (_isDestroyed || audioComp == null) return;
                
                var clipParam = GetParams()[0].GetValue<DynamicEnum>();
                // Cleared before refilling so the name list is rebuilt from this batch only.
                clipParam?.DisplayNames?.Clear();
                
                audioComp.AddAudioClips(audioClips);
                
                if (clipParam?.DisplayNames != null)
                {
                    // Names are sorted alphabetically; ParamClip finds the chosen one among the
                    // sources by name.
                    var orderedClipNames = audioClips.Select(x => x.name).OrderBy(x => x);
                    clipParam.DisplayNames.AddRange(orderedClipNames);
                }
                
                IsInitialized = true;
            });
        }

        protected override void OnEffect(Param[] @params, ISpark invoker)
        {
            var executionToken = BehaviorExecutionSession.CaptureToken();
            var executionContext = BehaviorExecutionSession.CaptureContext();
            // A session that is already cancelled does nothing and fires no output.
            if (executionToken.IsCancellationRequested) return;

            // Solo only has an effect together with Play.
            if (ParamState == AudioState.Play && ParamSolo)
            {
                if (_audioChannelTrait != null)
                {
                    CompleteOtherAudioEffectOnChannel();
                }
                else
                {
                    CompleteOtherAudioEffectsForSparkType(_spark.GetType());
                }
            }

            // Checked again after stopping other audio, before this effect changes any source.
            if (executionToken.IsCancellationRequested) return;

            // Applies the state and volume to the chosen source. When no source matches the clip,
            // nothing changes, but Play still goes on to start the wait.
            SetAudioState(ParamState);

            if (ParamState == AudioState.Play)
            {
                _executionToken = executionToken;
                _executionContext = executionContext;

                // Ends any earlier wait, so only the latest play can fire output 0.
                StopCoroutine();

                var clipIndex = ParamClip;
                var source = clipIndex >= 0 && clipIndex < _audioSources.Count
                    ? _audioSources[clipIndex]
                    : null;

                // One registration per source; a second play on the same source replaces the
                // earlier hook.
                if (source != null && _playbackRegistrations.TryGetValue(source, out var previous))
                {
                    _playbackRegistrations.Remove(source);
                    previous.Dispose();
                }

                // A token that can never be cancelled gets no hook.
                if (source != null && executionToken.CanBeCanceled)
                {
                    // On cancel, the callback ends the wait, removes and disposes its own entry,
                    // and stops the source. It runs on whatever thread cancels the token.
                    _playbackRegistrations[source] = executionToken.Register(() =>
                    {
                        StopCoroutine();
                        if (_playbackRegistrations.TryGetValue(source, out var registration))
                        {
                            _playbackRegistrations.Remove(source);
                            registration.Dispose();
                        }

                        if (source != null)
                        {
                            source.Stop();
                        }
                    });
                }

                // Started even when no source was found. In that case it ends at once if nothing
                // is playing, and it fires output 0 unless the source list is empty or holds only
                // nulls.
                _playCoroutine = Lifecycle.StartCoroutine(WaitUntilAudioFinished(invoker, executionToken, executionContext));
            }
            else
            {
                StopCoroutine();
                // Pause and Stop fire output 0 straight away.
                InvokeOutput(invoker, executionToken, executionContext, 0);
            }
        }

        public void FullStop()
        {
            // Read before stopping, so output 1 fires only when some source was playing.
            var wasPlaying = IsPlaying;
            var executionToken = _executionToken;
            var executionContext = _executionContext;
            StopCoroutine();
            SetAudioState(AudioState.Stop);

            if (wasPlaying)
            {
                // Output 1 uses this spark as invoker, together with the token and context of the
                // last play.
                InvokeOutput(_spark, executionToken, executionContext, 1);
            }
        }

        public override void Destroy()
        {
            // Set first, so a load callback that arrives later does nothing.
            _isDestroyed = true;
            StopCoroutine();
            foreach (var registration in _playbackRegistrations.Values)
            {
                registration.Dispose();
            }
            _playbackRegistrations.Clear();
            base.Destroy();
        }

        private void SetAudioState(AudioState state)
        {
            // Does nothing when the chosen name has no source. The volume is set after the state
            // change and only on that source.
            var clipIndex = ParamClip;

            if (clipIndex >= 0 && clipIndex < _audioSources.Count)
            {
                var source = _audioSources[clipIndex];

                switch (state)
                {
                    case AudioState.Play:
                        if (source) source.Play();
                        break;
                    case AudioState.Pause:
                        if (source) source.Pause();
                        break;
                    case AudioState.Stop:
                        if (source) source.Stop();
                        break;
                    default:
                        // Reached only for an AudioState value outside its three members.
                        throw new ArgumentOutOfRangeException();
                }

                if (source != null)
                {
                    source.volume = ParamVolume;
                }
            }
        }
        
        private void CompleteOtherAudioEffectOnChannel()
        {
            // Passes the channel's current trait value, as a string, together with this spark.
            AudioChannelManager.StopAudioChannel(_audioChannelTrait.Value.ToString(), _spark);
        }

        private void CompleteOtherAudioEffectsForSparkType(Type sparkType)
        {
            // Covers every loaded spark of the same type, including other effects on this one.
            // Only their chosen source is stopped; their wait coroutines and outputs are left to
            // themselves.
            var sparks = Singleton<AssetCache>.Instance.LoadedSparks;
            foreach (var spark in sparks)
            {
                if (spark.GetType() != sparkType) continue;

                foreach (var effect in spark.EffectInstances)
                {
                    if (effect == this)
                        continue;

                    if (effect is EffectAudio eff)
                        eff.SetAudioState(AudioState.Stop);
                }
            }
        }

        private void StopCoroutine()
        {
            // Stops a running coroutine and clears the handle in every case.
            if (_playCoroutine != null)
                Lifecycle.StopCoroutine(_playCoroutine);

            _playCoroutine = null;
        }

        private IEnumerator WaitUntilAudioFinished(ISpark invoker, CancellationToken executionToken, BehaviorExecutionContext executionContext)
        {
            // Polls once per frame until no source is playing.
            while (IsPlaying)
            {
                if (executionToken.IsCancellationRequested)
                {
                    _playCoroutine = null;
                    yield break;
                }

                yield return null;
            }

            // After playback ends, a cancelled session, an empty list or a list of only null
            // sources ends without output.
            if (executionToken.IsCancellationRequested || _audioSources.All(x => x == null))
            {
                _playCoroutine = null;
                yield break;
            }

            _playCoroutine = null;
            InvokeOutput(invoker, executionToken, executionContext, 0);
        }
    }
}
