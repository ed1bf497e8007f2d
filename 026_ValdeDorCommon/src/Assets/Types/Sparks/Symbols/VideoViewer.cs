/*
 * Plays a bundled video into the render texture inherited from RenderViewer and shows it through
 * the actor's Graphic. Initialize sets up the VideoPlayer, picks the first bundled asset with a
 * video extension, and registers traits for file, play on start, loop, speed and chroma key; their
 * setters drive the player. SetVideoPath resolves the asset and starts a coroutine that prepares,
 * plays, pauses on the first frame when needed, and then reveals the graphic. The graphic stays
 * hidden while loading or while an error is shown. Maximize enlarges the actor to its parent's
 * size over a black backdrop, and un-maximizing restores the saved position and size.
 */
using System;
using System.Collections;
using System.IO;
using System.Linq;
using ValdeDor.Common.Assets.Types.Sparks.Elements.Common;
using ValdeDor.Common.Assets.Types.Sparks.Elements.Libraries.Traits;
using ValdeDor.Common.Utilities;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.UI.Extensions;

namespace ValdeDor.Common.Assets.Types.Sparks.Symbols
{
    public class VideoViewer : RenderViewer
    {
        /// <summary>
        /// Holds the last value passed to SetVideoPath, not the resolved URL. A repeat of the same
        /// value is ignored even if its lookup failed.
        /// </summary>
        private string _currentUrl;
        protected UnityEngine.Video.VideoPlayer _player;

        /// <summary>
        /// This is on by default, so Initialize gives a found graphic a chroma-key material.
        /// </summary>
        private bool _chromaKey = true;
        private Color _chromaColor = Color.black;

        private bool isMaximized;
        private Vector2 _normalPosition;
        private Vector2 _normalSize;

        protected Graphic _graphic;

        /// <summary>
        /// Created on the first maximize, then reused; Destroy removes it.
        /// </summary>
        RawImage blackout;

        private TraitAnonymous<string> _videoFileTrait;

        protected override void Initialize()
        {
            base.Initialize();

            _player = Actor.GetOrAddComponent<UnityEngine.Video.VideoPlayer>();
            _player.targetTexture = RenderTexture;
            _player.renderMode = UnityEngine.Video.VideoRenderMode.RenderTexture;
            _player.aspectRatio = UnityEngine.Video.VideoAspectRatio.FitInside;
            _player.skipOnDrop = false;

            // The viewer starts in the error state until a video resolves. _graphic is not found
            // yet, so the hiding is applied below through IsShowingError.
            DisplayErrorMessage(true);

            if (Actor.TryGetComponent<Graphic>(out var graphic))
            {
                _graphic = graphic;
                if (_chromaKey)
                {
                    Functions.AssignNewChromaKeyMaterial(_graphic);
                }
                SetVideoGraphicVisibility(!IsShowingError);
            }

            string videoToLoad = string.Empty;
            string[] extensions = { "MP4", "M4V", "MPG", "OGV", "VP8", "MOV" };
            // Matching uses the ending of the asset Name, case-insensitively, so "clip.mp4" and
            // "CLIP.MP4" both count; only the first match loads.
            var videoBundles = BundledAssetInfos.Where(x =>
                extensions.Any(y => x.Name.EndsWith(y, StringComparison.OrdinalIgnoreCase))).ToArray();
            if (videoBundles.Length > 0)
            {
                // The extension is stripped, and AssetUtility resolves the name against the
                // bundled paths.
                videoToLoad = Path.GetFileNameWithoutExtension(videoBundles[0].Path);
                SetVideoPath(videoToLoad);
            }

            _videoFileTrait = new TraitAnonymous<string>("Video File", SetVideoPath, videoToLoad);
            AddTrait(typeof(VideoViewer), _videoFileTrait);
            AddTrait(typeof(VideoViewer), new TraitAnonymous<bool>("Play on Start?", () => _player.playOnAwake, SetPlayOnStart, false));
            AddTrait(typeof(VideoViewer), new TraitAnonymous<bool>("Loop?", () => _player.isLooping, SetLoop, false));
            AddTrait(typeof(VideoViewer), new TraitAnonymous<float>("Playback Speed", () => _player.playbackSpeed, SetPlaybackSpeed, 0.0f));
            AddTrait(typeof(VideoViewer), new TraitAnonymous<bool>("Chroma Key?", () => _chromaKey, SetChromaKey, false));
        }

        /// <summary>
        /// Enabling assigns a fresh chroma material and the chroma color (black). Disabling clears
        /// the material and sets the color to white only once the player is prepared.
        /// </summary>
        private void SetChromaKey(bool value)
        {
            if (_chromaKey == value)
            {
                return;
            }

            _chromaKey = value;
            if (_graphic == null)
            {
                Actor.TryGetComponent(out _graphic);
            }
            if (value)
            {
                Functions.AssignNewChromaKeyMaterial(_graphic);
                _graphic.color = _chromaColor;
            }
            else
            {
                _graphic.material = null;
                if (_player.isPrepared)
                {
                    _graphic.color = Color.white;
                }
            }
        }

        public override void Destroy()
        {
            if (blackout != null)
            {
                UnityEngine.Object.Destroy(blackout.gameObject);
            }

            base.Destroy();
        }

        protected void SetVideoPath(string value)
        {
            if (_currentUrl == value)
            {
                return;
            }

            // The graphic is hidden first and shown again only by PlayWhenPrepared or by clearing
            // the error.
            SetVideoGraphicVisibility(false);
            _currentUrl = value;

            var paths = BundledAssetInfos.Select(asset => asset.Path).ToArray();

            if(!AssetUtility.CheckIfAssetExists(value, out string url, paths, true))
            {
                DisplayErrorMessage(true, $"[Video] Could not find asset at path {value}");
                return;
            }

            if (IsShowingError)
            {
                DisplayErrorMessage(false);
            }

            _player.url = url;
            // Each successful path change starts its own preparation coroutine.
            Lifecycle.StartCoroutine(PlayWhenPrepared());
        }

        private IEnumerator PlayWhenPrepared()
        {
            SetVideoGraphicVisibility(false);
            _player.Prepare();

            // Releasing the target texture drops the previous video's last frame while the new one
            // prepares.
            _player.targetTexture.Release();

            while (!_player.isPrepared)
            {
                yield return null;
            }

            _player.Play();

            // This needs to happen 1 frame after VideoPlayer.Play() is called.
            // If you attempt to call Pause() the same frame after Play is called,
            // then only the sound will play, not the video. Trust me, it's wacky.
            while (_player.frame < 0)
            {
                yield return null;
            }

            // Without play on start, the player rewinds to frame 0 and pauses, so the first frame
            // stays visible.
            if (!_player.playOnAwake)
            {
                _player.frame = 0;
                _player.Pause();
            }

            SetVideoGraphicVisibility(true);
        }

        protected void SetPlaybackSpeed(float val) => _player.playbackSpeed = val;

        protected void SetLoop(bool val)
        {
            if (_player.isLooping == val) return;

            _player.isLooping = val;
            // If there is an old loop value and is set to paused, play video
            if ( _player.isPaused & val )
            {
                _player.Stop(); // This prevents stuttering
                _player.Play();
            }
        }

        protected void SetPlayOnStart(bool val)
        {
            if (_player.playOnAwake == val) return;
            _player.playOnAwake = val;
            // Turning play on start on while idle re-runs the whole prepare-and-play sequence.
            if (val == true && _player.isPlaying == false)
            {
                Lifecycle.StartCoroutine(PlayWhenPrepared());
            }
        }

        protected void Maximize(bool maximize)
        {
            var rT = Actor.transform as RectTransform;
            if (maximize)
            {
                if (isMaximized) return;

                // Create a background graphic to make things look a bit nicer
                if (!blackout) blackout = CreateBlackout(rT.parent as RectTransform, rT.GetSiblingIndex());

                blackout.gameObject.SetActive(true);

                // This is the world position, and it is restored as a world position when
                // un-maximizing.
                _normalPosition = rT.position;
                _normalSize = rT.rect.size;

                var parentRect = rT.parent as RectTransform;
                // Only the size changes, to the parent's width and height along the current
                // anchors. The position is not moved here.
                rT.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, parentRect.rect.width);
                rT.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, parentRect.rect.height);

                isMaximized = true;
            }
            else
            {
                // If not maximized, nothing to do here
                if (!isMaximized) return;

                if (blackout)
                {
                    blackout.gameObject.SetActive(false);
                }

                rT.position = _normalPosition;
                rT.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, _normalSize.x);
                rT.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, _normalSize.y);

                isMaximized = false;
            }
        }

        private static RawImage CreateBlackout(RectTransform parent, int siblingIndex)
        {
            var blackoutGO = new GameObject("Blackout");
            blackoutGO.transform.SetParent(parent);
            blackoutGO.transform.SetSiblingIndex(siblingIndex);

            var blackoutRect = blackoutGO.AddComponent<RectTransform>();
            blackoutRect.anchorMin = new Vector2(0, 0);
            blackoutRect.anchorMax = new Vector2(1, 1);
            blackoutRect.anchoredPosition = Vector2.one * 0.5f;
            blackoutRect.sizeDelta = parent.rect.size;

            var blackout = blackoutGO.AddComponent<RawImage>();
            blackout.color = Color.black;
            return blackout;
        }

        protected override void CreateErrorDisplay()
        {
        }

        public override void DisplayErrorMessage(bool isOn, string errorMessage = "")
        {
            base.DisplayErrorMessage(isOn, errorMessage);
            if (_graphic)
            {
                SetVideoGraphicVisibility(!isOn);
            }
        }

        public virtual void SetVideoGraphicVisibility(bool isVisible)
        {
            // Unity's implicit bool conversion treats a destroyed Graphic as missing, so
            // visibility changes before the graphic is found do nothing.
            if (_graphic) _graphic.enabled = isVisible;
        }
    }
}
