/*
 * Holds one app-wide UI scale by rewriting the CanvasScaler's reference resolution and saving it
 * in PlayerPrefs. Awake switches the scaler to ScaleWithScreenSize, stores the serialized
 * reference resolution as the baseline, then reapplies any saved scale. ScaleFactor is the current
 * width divided by the baseline width. Under ScaleWithScreenSize a larger reference resolution
 * draws the UI smaller, so a factor of 2 halves its on-screen size.
 */
using UnityEngine;
using UnityEngine.UI;

namespace ValdeDor.Common.Utilities.UI
{
    [RequireComponent(typeof(CanvasScaler))]
    public class AutoScaleFactor : MonoBehaviour
    {
        private CanvasScaler _scaler;
        public const float MinScaleFactor = 1f;
        public const float MaxScaleFactor = 2f;
        private const string UIScalePlayerPreferenceName = "UI Scale";

        public static AutoScaleFactor Instance { get; private set; }

        public Vector2 ResolutionCurrent {
            get
            {
                if (_scaler != null)
                {
                    return _scaler.referenceResolution;
                }

                // Fallback used before Awake has fetched the scaler.
                return new Vector2(1920, 1080);
            }
            set => _scaler.referenceResolution = value;
        }

        public Vector2 ResolutionReference => _resolutionReference;

        public float ScaleFactor
        {
            get => ResolutionCurrent.x / ResolutionReference.x;
            set
            {
                // Clamped to 1..2 before saving, so the stored preference stays in range; with a
                // 1920x1080 baseline, 1.5 gives 2880x1620.
                value = Mathf.Clamp(value, MinScaleFactor, MaxScaleFactor);
                PlayerPrefs.SetFloat(UIScalePlayerPreferenceName, value);
                ResolutionCurrent = ResolutionReference * value;
            }
        }

        private Vector2 _resolutionReference;

        private void Awake()
        {
            if (Instance != null)
            {
                Debug.LogError("Encountered multiple instances of AutoScaleFactor");
            }
            Instance = this;
            _scaler = GetComponent<CanvasScaler>();
            _scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            // Captured before the saved scale is applied; otherwise the baseline would already
            // include that scale.
            _resolutionReference = ResolutionCurrent;

            if (PlayerPrefs.HasKey(UIScalePlayerPreferenceName))
            {
                ScaleFactor = PlayerPrefs.GetFloat(UIScalePlayerPreferenceName);
            }
        }
    }
}
