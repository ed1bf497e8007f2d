/*
 * Plays clips through one AudioSource per clip, each added as a component on this GameObject and
 * tracked both in insertion order and by clip name. SetAudioClips destroys the current sources and
 * rebuilds them from an array, while AddAudioClips appends only clips whose names are not yet
 * present. The loop setting is remembered and applied to sources created later, but volume and
 * spatial settings reach only the sources that exist when they are set.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace ValdeDor.Common
{
    public class CompAudio : MonoBehaviour
    {
        /// <summary>
        /// Insertion order is the order clips were added; SetClipAtIndex and the Volume getter
        /// index into it.
        /// </summary>
        private readonly List<AudioSource> _audioSources = new List<AudioSource>();
        /// <summary>
        /// Keyed by the clip's name at the time it was added, so every key must be unique.
        /// </summary>
        private readonly Dictionary<string, AudioSource> _audioSourcesByName = new Dictionary<string, AudioSource>();
        
        private IReadOnlyList<AudioSource> _audioSourcesReadOnly;
        private bool _isLooping;
        
        public  event Action                                 OnActivated;
        public  Action<IEnumerable<AudioClip>>               OnClipsLoaded;
        
        /// <summary>
        /// Created once as a wrapper over _audioSources, so it reflects later additions and clears
        /// without being rebuilt.
        /// </summary>
        public IReadOnlyList<AudioSource> AudioSources => _audioSourcesReadOnly??= _audioSources.AsReadOnly();



        private void OnEnable()
        {
            OnActivated?.Invoke();
        }
        
        public void SetAudioClips(AudioClip[] clips)
        {
            foreach (AudioSource source in _audioSources)
            {
                // Destroy removes the component only at the end of the frame, which is why both
                // collections are cleared explicitly next.
                Destroy(source);
            }
            
            _audioSources.Clear();
            _audioSourcesByName.Clear();
            foreach (AudioClip clip in clips)
            {
                AddAudioClip(clip);
            }
        }
        
        public void AddAudioClips(IEnumerable<AudioClip> clips)
        {
            foreach (AudioClip clip in clips)
            {
                // Skips null clips and names already mapped, which keeps the name keys unique.
                if (clip && !_audioSourcesByName.ContainsKey(clip.name))
                {
                    AddAudioClip(clip);
                }
            }

            // Receives the whole input sequence, including clips skipped as null or already
            // present.
            OnClipsLoaded?.Invoke(clips);
        }
        private void AddAudioClip(AudioClip clip)
        {
            if (clip == null)
            {
                return;
            }
            AudioSource newSource = gameObject.AddComponent<AudioSource>();
            newSource.playOnAwake = false;
            newSource.clip = clip;
            // New sources take the last SetLoop value, so looping carries over when SetAudioClips
            // rebuilds the sources.
            newSource.loop = _isLooping;
            _audioSources.Add(newSource);
            // Dictionary.Add throws on a repeated name; AddAudioClips filters repeats before
            // calling here, while SetAudioClips passes every clip through.
            _audioSourcesByName.Add(clip.name, newSource);
        }

        public void SetClipAtIndex(int index, AudioClip clip)
        {
            // Only the clip changes; the source stays registered under the previous clip's name.
            _audioSources[index].clip = clip;
        }
        
        public AudioSource GetAudioSource(string clipName)
        {
            _audioSourcesByName.TryGetValue(clipName, out AudioSource source);
            return source;
        }
        
        public float Volume
        {
            // Reads the first source as the representative value, and reports 0.5 when there are
            // no sources.
            get => AudioSources.Count > 0 ? AudioSources[0].volume : 0.5f;
            set
            {
                foreach (AudioSource source in AudioSources)
                {
                    source.volume = value;
                }
            }
        }

        public void SetLoop(bool value)
        {
            _isLooping = value;
            foreach (AudioSource source in _audioSources)
            {
                source.loop = value;
            }
        }

        public void SetSpatialSettings(AudioRolloffMode mode, float minDistance, float maxDistance)
        {
            foreach (AudioSource source in _audioSources)
            {
                source.rolloffMode = mode;
                source.minDistance = minDistance;
                source.maxDistance = maxDistance;
            }
        }
    }
}
