/*
 * Plays the audio file whose path is the text of a linked toggleable select text when a button is
 * clicked. The last loaded path is cached, so repeated clicks on the same path replay the current
 * clip without reloading it.
 */
using System.IO;
using ValdeDor.Common.Assets.Loaders;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.UI.Extensions;

namespace ValdeDor.SparkCreationUtility.Controls
{
    public class AudioToggleableSelectText : MonoBehaviour
    {
        [SerializeField]
        private ToggleableSelectText toggle;
        [SerializeField]
        private Button playAudioButton;
        [SerializeField]
        private AudioSource audioSource;

        private string _lastLoadedPath;
        
        protected void Awake()
        {
            playAudioButton.onClick.AddListener(PlayAudio);
            if (audioSource == null)
            {
                // Falls back to an AudioSource on this object when none is assigned in the
                // inspector.
                audioSource = gameObject.GetOrAddComponent<AudioSource>();
            }
        }

        private void PlayAudio()
        {
            string path = toggle.Text.text;
            if (string.IsNullOrEmpty(path) || !File.Exists(toggle.Text.text))
            {
                return;
            }

            // A new or changed path triggers a load, and the cache is updated only inside the load
            // callback, once the clip is assigned.
            if (string.IsNullOrEmpty(_lastLoadedPath) || _lastLoadedPath != path)
            {
                AssetLoader.LoadAudio(toggle.Text.text, clip =>
                {
                    _lastLoadedPath = path;
                    audioSource.clip = clip;
                    audioSource.Play();
                }, true);
            }
            else
            {
                audioSource.Play();
            }
        }
    }
}
