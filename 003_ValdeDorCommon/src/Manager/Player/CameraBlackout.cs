/*
 * Drives a full-screen overlay whose CanvasGroup alpha moves between 0 (clear) and 1 (black) in
 * response to chapter, book and layout events from EventManager and to static events on
 * ModifierBlackout and ModifierChangeBook. Most sources go through OnBlackoutTrigger, which runs a
 * timed fade coroutine or, when the component is inactive, sets the alpha at once. The
 * chapter-start and layout-reload responders instead cut straight to black or clear.
 * _eventSourceMode filters which sources are obeyed, and AutoBlackoutChapterChange mutes the
 * automatic chapter and book responses. One fade at a time is tracked in _routine.
 */
using System.Collections;

using TMPro;

using UnityEngine;
using UnityEngine.UI;

using ValdeDor.Common.Assets.Types.Sparks.Elements.Libraries.Modifiers;
using ValdeDor.Common.Manager.Event;

namespace ValdeDor.Common.Manager.Player
{
    public class CameraBlackout : MonoBehaviour
    {
        /// <summary>
        /// Chooses which sources drive the overlay: ModifierOnly ignores the book-loaded,
        /// chapter-change-start and book-change-start triggers, LoadingOnly ignores
        /// ModifierBlackout triggers, and Combined obeys both.
        /// </summary>
        private enum EventSourceMode
        {
            Combined,
            ModifierOnly,
            LoadingOnly
        }

        [field: SerializeField] public bool AutoBlackoutChapterChange { get; set; } = true;
        [SerializeField] EventSourceMode _eventSourceMode = EventSourceMode.Combined;

        [SerializeField] CanvasGroup _canvasGroup;
        [SerializeField] RawImage _background;
        [SerializeField] TMP_Text _foreground;

        public string Text { get => _foreground.text; set => _foreground.text = value; }
        public bool IsTextVisible { get => _foreground.gameObject.activeSelf; set => _foreground.gameObject.SetActive(value); }

        EventListenerResponder _respondIn;
        EventListenerResponder _respondOut;
        EventListenerResponder _respondCut;
        EventListenerResponder _respondCutIn;

        /// <summary>
        /// Each fade coroutine sets this flag when it starts, and the other fade tests it in its
        /// loop condition, so a fade stops stepping once the opposite fade has begun.
        /// </summary>
        bool _isFadingIn;
        /// <summary>
        /// Seconds for a full fade. FadeIn removes deltaTime/1 per frame, so going from 1 to 0
        /// takes about 1s. FadeOut adds deltaTime/0.5, so going from 0 to 1 takes about 0.5s,
        /// roughly 30 frames at 60 fps.
        /// </summary>
        const float _timeIn = 1f;
        const float _timeOut = 0.5f;
        float Alpha { get => _canvasGroup.alpha; set => _canvasGroup.alpha = value; }

        Coroutine _routine;

        void Awake()
        {
            // Falls back to the first matching child, inactive ones included, when no reference
            // was assigned in the inspector.
            if (!_background)
            {
                _background = GetComponentInChildren<RawImage>(true);
            }

            if (!_foreground)
            {
                _foreground = GetComponentInChildren<TMP_Text>(true);
            }

            IsTextVisible = false;
            // Sets the image and text colours to full opacity so that the CanvasGroup alpha alone
            // decides how dark the overlay is.
            EnsureBgFgAlphaIsFull();
            // In Combined mode the overlay keeps whatever alpha the CanvasGroup was authored with;
            // the other modes start clear and let clicks pass through.
            if (_eventSourceMode != EventSourceMode.Combined)
            {
                Alpha = 0;
                _background.raycastTarget = false;
            }

            _respondIn = new EventListenerResponder
            {
                ActionOnSuccess = (object _) =>
                {
                    // When a chapter change finishes, the overlay fades back to clear in every
                    // mode.
                    if (AutoBlackoutChapterChange)
                    {
                        OnBlackoutTrigger(false, false);
                    }
                }
            };
            _respondOut = new EventListenerResponder
            {
                ActionOnSuccess = (object _) =>
                {
                    if (AutoBlackoutChapterChange && _eventSourceMode != EventSourceMode.ModifierOnly)
                    {
                        OnBlackoutTrigger(true, true);
                    }
                }
            };
            // When a chapter change starts, any fade is stopped and the overlay jumps to black at
            // once, with the text shown and input blocked, instead of fading.
            _respondCut = new EventListenerResponder
            {
                ActionOnSuccess = (object _) =>
                {
                    if (AutoBlackoutChapterChange && _eventSourceMode != EventSourceMode.ModifierOnly)
                    {
                        if (_routine != null)
                        {
                            StopCoroutine(_routine);
                        }
                        IsTextVisible = true;
                        _background.raycastTarget = true;
                        Alpha = 1;
                    }
                }
            };
            // When a layout reload completes, the overlay jumps to clear at once, ignoring both
            // AutoBlackoutChapterChange and the mode.
            _respondCutIn = new EventListenerResponder
            {
                ActionOnSuccess = (object _) =>
                {
                    if (_routine != null)
                    {
                        StopCoroutine(_routine);
                    }
                    IsTextVisible = false;
                    _background.raycastTarget = false;
                    Alpha = 0;
                }
            };

            // These two responders are removed only in OnDestroy, so they still act while the
            // component is disabled; the other two follow OnEnable and OnDisable.
            EventManager.AddListener(CommonEventCatalog.OnChapterSelectedChangeDone, _respondIn);
            EventManager.AddListener(CommonEventCatalog.OnReloadLayoutComplete, _respondCutIn);

        }

        void EnsureBgFgAlphaIsFull()
        {
            Color bgColor = _background.color;
            Color fgColor = _foreground.color;

            bgColor.a = 1;
            fgColor.a = 1;

            _background.color = bgColor;
            _foreground.color = fgColor;
        }

        void OnEnable()
        {
            EventManager.AddListener(CommonEventCatalog.OnBookLoadedChange, _respondOut);
            EventManager.AddListener(CommonEventCatalog.OnChapterSelectedChangeStart, _respondCut);
            ModifierBlackout.OnBlackoutTriggered += OnModifierBlackoutTrigger;
            ModifierChangeBook.OnChangeBookStart += OnBlackoutTriggerOn;
        }
        
        void OnDisable()
        {
            EventManager.RemoveListener(CommonEventCatalog.OnBookLoadedChange, _respondOut);
            EventManager.RemoveListener(CommonEventCatalog.OnChapterSelectedChangeStart, _respondCut);
            ModifierBlackout.OnBlackoutTriggered -= OnModifierBlackoutTrigger;
            ModifierChangeBook.OnChangeBookStart -= OnBlackoutTriggerOn;
        }
        
        void OnDestroy()
        {
            EventManager.RemoveListener(CommonEventCatalog.OnChapterSelectedChangeDone, _respondIn);
            EventManager.RemoveListener(CommonEventCatalog.OnReloadLayoutComplete, _respondCutIn);
        }

        /// <summary>
        /// A book change started by ModifierChangeBook blacks out with text, like a book load,
        /// unless only modifiers are obeyed.
        /// </summary>
        void OnBlackoutTriggerOn()
        {
            if (_eventSourceMode == EventSourceMode.ModifierOnly)
            {
                return;
            }
            OnBlackoutTrigger(true, true);
        }

        void OnBlackoutTriggerOff()
        {
            OnBlackoutTrigger(false, false);
        }

        /// <summary>
        /// Blackouts driven by modifiers never show the text.
        /// </summary>
        void OnModifierBlackoutTrigger(bool isOn)
        {
            if (_eventSourceMode == EventSourceMode.LoadingOnly)
            {
                return;
            }
            OnBlackoutTrigger(isOn, false);
        }

        /// <summary>
        /// The text is visible only when blacking out with showText. The background catches
        /// raycasts only while black, which blocks clicks behind it. Coroutines cannot be started
        /// on an inactive or disabled behaviour, so in that case the target alpha is set directly.
        /// Any running fade is stopped first so that two coroutines never change alpha at once.
        /// </summary>
        void OnBlackoutTrigger(bool isOn, bool showText)
        {
            IsTextVisible = isOn && showText;
            _background.raycastTarget = isOn;
            if (isOn)
            {
                if (isActiveAndEnabled)
                {
                    if (_routine != null)
                    {
                        StopCoroutine(_routine);
                    }
                    _routine = StartCoroutine(FadeOut());
                }
                else
                {
                    Alpha = 1;
                }
            }
            else
            {
                if (isActiveAndEnabled)
                {
                    if (_routine != null)
                    {
                        StopCoroutine(_routine);
                    }
                    _routine = StartCoroutine(FadeIn());
                }
                else
                {
                    Alpha = 0;
                }
            }
        }

        /// <summary>
        /// Lowers alpha toward 0, clearing the screen, from wherever it currently stands, so a fade
        /// that begins at 0.4 takes about 0.4s. The final assignment leaves alpha at exactly 0.
        /// </summary>
        IEnumerator FadeIn()
        {
            _isFadingIn = true;
            while (Alpha > 0 && _isFadingIn)
            {
                Alpha -= Time.deltaTime / _timeIn;
                yield return null;
            }
            Alpha = 0;
        }

        /// <summary>
        /// Raises alpha toward 1, blacking out the screen. Starting at 0 with 0.0167s frames it
        /// adds about 0.033 per frame, and after the loop alpha is set to exactly 1.
        /// </summary>
        IEnumerator FadeOut()
        {
            _isFadingIn = false;
            while (Alpha < 1 && !_isFadingIn)
            {
                Alpha += Time.deltaTime / _timeOut;
                yield return null;
            }
            Alpha = 1;
        }
    }
}
