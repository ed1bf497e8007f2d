/*
 * Broadcasts blackout start (true) and end (false) through a static event, chosen by an enum
 * param. FadeOut and FadeIn send one signal and fire the output at once. FadeOutThenIn starts a
 * coroutine that sends true, waits, sends false and only then fires the output. _isBlackoutActive
 * records whether a true is still unmatched, so that cancelling the run's token or destroying the
 * element sends the closing false. A per-update poll shows the length param only when
 * FadeOutThenIn is selected.
 */
using System;
using System.Collections;
using System.Threading;
using ValdeDor.Common.Architecture.Behaviors;
using ValdeDor.Common.Utilities;
using UnityEngine;

namespace ValdeDor.Common.Assets.Types.Sparks.Elements.Libraries.Modifiers
{
    [Guid("914f4bf6-fa0f-4e01-bd70-cb2d6595515e")]
    public class ModifierBlackout : Common.Modifier
    {
        /// <summary>
        /// Static, so every subscriber hears every instance; the argument is true when a blackout
        /// starts and false when it ends.
        /// </summary>
        public static Action<bool> OnBlackoutTriggered;

        /// <summary>
        /// Added to the Time In Between value in the fade-out-then-in wait; with a length of 2 the
        /// coroutine waits 2.5 seconds.
        /// </summary>
        private const float FadeOutDuration = 0.5f;
        private readonly Param _blackoutType;
        private readonly Param _blackoutLength;
        /// <summary>
        /// Nullable, so the first update always counts as a change and sets the length param's
        /// visibility.
        /// </summary>
        private BlackoutTypes? _previousBlackoutValue;
        private Coroutine _fadeOutThenInRoutine;
        /// <summary>
        /// Holds the token callback from the latest OnEffect. It is disposed before each new
        /// registration and in Destroy, so only one cancel callback stays attached.
        /// </summary>
        private CancellationTokenRegistration _cancellationRegistration;
        /// <summary>
        /// True between a true broadcast and its matching false; CancelBlackout and Destroy send
        /// false only while this is set.
        /// </summary>
        private bool _isBlackoutActive;

        public ModifierBlackout(Spark spark) : base(spark, 1,
            new Param<BlackoutTypes>("Type"),
            new Param<float>("Time In Between"))
        {
            _blackoutType = GetParams()[0];
            _blackoutLength = GetParams()[1];

            // Registered here and removed in Destroy; runs every update for the element's
            // lifetime.
            Lifecycle.OnUpdate(CheckForBlackoutChange);
        }

        private void CheckForBlackoutChange()
        {
            var currentValue = _blackoutType.GetValue<BlackoutTypes>();

            if (currentValue == _previousBlackoutValue)
            {
                return;
            }

            _previousBlackoutValue = currentValue;
            _blackoutLength.IsVisible = currentValue == BlackoutTypes.FadeOutThenIn;
        }

        private enum BlackoutTypes
        {
            FadeOut,
            FadeIn,
            FadeOutThenIn
        }

        protected override void OnEffect(Param[] @params, Architecture.Entities.ISpark invoker)
        {
            var executionContext = BehaviorExecutionSession.CaptureContext();
            var token = BehaviorExecutionSession.CaptureToken();

            // A run that is already cancelled does nothing: it sends no event and fires no output.
            if (token.IsCancellationRequested)
            {
                return;
            }

            // Replaces the previous registration, so cancelling this run's token calls
            // CancelBlackout, which stops a pending coroutine and ends a showing blackout.
            _cancellationRegistration.Dispose();
            _cancellationRegistration = token.Register(CancelBlackout);

            // Each case first stops a running fade-out-then-in, so an older coroutine cannot send
            // a late false or fire the output after this call.
            switch (_blackoutType.GetValue<BlackoutTypes>())
            {
                case BlackoutTypes.FadeOut:
                    StopFadeOutThenInRoutine();
                    _isBlackoutActive = true;
                    OnBlackoutTriggered?.Invoke(true);
                    InvokeOutput(invoker, token, executionContext);
                    break;
                case BlackoutTypes.FadeIn:
                    StopFadeOutThenInRoutine();
                    _isBlackoutActive = false;
                    OnBlackoutTriggered?.Invoke(false);
                    InvokeOutput(invoker, token, executionContext);
                    break;
                case BlackoutTypes.FadeOutThenIn:
                    StopFadeOutThenInRoutine();
                    // The output is not fired here; the coroutine fires it after fading back in.
                    _fadeOutThenInRoutine = Lifecycle.StartCoroutine(FadeOutThenBackIn(invoker, token, executionContext));
                    break;
                default:
                    throw new ArgumentOutOfRangeException();
            }
        }

        private IEnumerator FadeOutThenBackIn(Architecture.Entities.ISpark invoker, CancellationToken executionToken, BehaviorExecutionContext executionContext)
        {
            _isBlackoutActive = true;
            OnBlackoutTriggered?.Invoke(true);

            // The length is read after the true event, and negative lengths are clamped to 0, so
            // the wait is never shorter than FadeOutDuration; a length of -1 gives 0.5 seconds.
            yield return new WaitForSeconds(FadeOutDuration + Mathf.Max(0f, _blackoutLength.GetValue<float>()));

            // A cancelled run exits without the false event or the output; the CancelBlackout
            // callback on the same token handles ending the blackout.
            if (executionToken.IsCancellationRequested)
            {
                _fadeOutThenInRoutine = null;
                yield break;
            }

            _isBlackoutActive = false;
            OnBlackoutTriggered?.Invoke(false);
            _fadeOutThenInRoutine = null;

            InvokeOutput(invoker, executionToken, executionContext);
        }

        public override void Destroy()
        {
            // Teardown drops the token callback, stops the coroutine and stops polling. It then
            // sends a final false if a blackout is still showing, so listeners are not left in the
            // dark state.
            _cancellationRegistration.Dispose();
            _cancellationRegistration = default;
            StopFadeOutThenInRoutine();
            Lifecycle.OnUpdateRemove(CheckForBlackoutChange);

            if (_isBlackoutActive)
            {
                _isBlackoutActive = false;
                OnBlackoutTriggered?.Invoke(false);
            }

            base.Destroy();
        }

        private void CancelBlackout()
        {
            StopFadeOutThenInRoutine();

            if (!_isBlackoutActive)
            {
                return;
            }

            _isBlackoutActive = false;
            OnBlackoutTriggered?.Invoke(false);
        }

        private void StopFadeOutThenInRoutine()
        {
            if (_fadeOutThenInRoutine == null)
            {
                return;
            }

            // Clearing the field lets later calls return early and lets OnEffect start a fresh
            // coroutine.
            Lifecycle.StopCoroutine(_fadeOutThenInRoutine);
            _fadeOutThenInRoutine = null;
        }
    }
}
