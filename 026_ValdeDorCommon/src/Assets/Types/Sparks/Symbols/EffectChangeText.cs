/*
 * Provides three effects for a text-showing spark: set its text, add a number to the number it
 * shows, and animate the shown number toward a target over time. Each effect first checks that the
 * spark and its text component exist, then writes the text and fires output 0. The animated effect
 * keeps one shared set of cancel callbacks for all its runs. While any run is active it listens to
 * the spark's direct-set event, so a text set by EffectChangeText stops every running animation.
 * Destroy marks the effect destroyed and cancels all runs.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using ValdeDor.Common.Architecture.Behaviors;
using ValdeDor.Common.Architecture.Entities;
using ValdeDor.Common.Assets.Types.Sparks.Elements.Common;
using ValdeDor.Common.Utilities;
using UnityEngine;
namespace ValdeDor.Common.Assets.Types.Sparks.Symbols
{
    [Guid("3e4f091b-9d07-4a05-9fc2-986bd22a8358")]
    public class EffectChangeText: Effect
    {
        private readonly TextViewer _textSpark;

        public EffectChangeText(TextViewer spark) : base(spark, 1, new Param[]
                {
                    new Param<string>("New Text", "")
                })
        {
            _textSpark = spark;
        }

        protected override void OnEffect(Param[] @params, ISpark invoker)
        {
            // Returning here also skips InvokeOutput, so nothing downstream runs when there is no
            // text component.
            if (_textSpark == null || _textSpark.textComp == null) return;

            string textValue = @params[0].GetValue<string>();
            // The text is stored through the trait, then the direct-set event is raised so that
            // any EffectChangeNumberOverTime animation on this spark stops instead of overwriting
            // the new text.
            _textSpark._textTrait.SetValue(textValue);
            _textSpark.OnTextValueSetDirectly?.Invoke(textValue);

            InvokeOutput(invoker, 0);
        }
    }

    [Guid("da898a1d-db7a-4ec8-80d7-63494f33a3b2")]
    public class EffectAddValueToTextNumber: Effect
    {
        private readonly TextViewer _textSpark;
        /// <summary>
        /// Rebuilt on every call from the "Decimal Places" parameter, so it only holds the format
        /// of the last run.
        /// </summary>
        private string _formatString;

        public EffectAddValueToTextNumber(TextViewer spark) : base(spark, 1, new Param[]
            {
                new Param<float>("Value Added", 1f),
                new Param<int>("Decimal Places", 2),
            })
        {
            _textSpark = spark;
        }

        protected override void OnEffect(Param[] @params, ISpark invoker)
        {
            if (_textSpark == null || _textSpark.textComp == null) return;

            string currentValue = _textSpark.textComp.Text;
            // float.TryParse with no provider allows thousands separators, so text this effect
            // wrote earlier, such as "1,234.50", still parses back to 1234.5.
            if (!float.TryParse(currentValue, out float fVal))
            {
                Debug.LogError($"Spark {_textSpark.NameInstance}'s current value \"{currentValue}\" is not a number. Cannot add numeric values to it.");
                return;
            }

            // With 2 decimal places the format is "N2", so current text "3" plus 1.5 gives 4.5,
            // written as "4.50".
            _formatString = string.Format("N{0}", @params[1].GetValue<int>());

            float finalValue = fVal + @params[0].GetValue<float>();
            // This writes through the trait only and does not raise the direct-set event.
            _textSpark._textTrait.SetValue(finalValue.ToString(_formatString));

            InvokeOutput(invoker, 0);
        }
    }

    [Guid("60802c6f-4d3c-4b3a-9e6d-4a2e5a34da10")]
    public class EffectChangeNumberOverTime: Effect
    {
        private readonly TextViewer _textSpark;
        /// <summary>
        /// Set by Destroy; the coroutines check it on every frame so they stop writing after
        /// destruction.
        /// </summary>
        private bool _isDestroyed;
        /// <summary>
        /// Holds the Cancel callback of every run that has not yet released. While the set is
        /// non-empty, StopChangingValue is subscribed to the spark's direct-set event, and the
        /// subscription is added and removed only when the count crosses zero.
        /// </summary>
        private readonly HashSet<Action> _timerCleanups = new();

        public EffectChangeNumberOverTime(TextViewer spark) : base(spark, 1, new Param[]
            {
                new Param<float>("Final Number", 10f),
                new Param<int>("Time (s)", 2),
                new Param<int>("Decimal Places", 2),
            })
        {
            _textSpark = spark;
        }

        // This plays a countdown that stops when the text is set to any value.
        protected override void OnEffect(Param[] @params, ISpark invoker)
        {
            // The token is captured when the effect fires, so cancelling that behavior session
            // stops this run, both here and on later frames.
            var executionToken = BehaviorExecutionSession.CaptureToken();
            if (_isDestroyed || executionToken.IsCancellationRequested)
            {
                return;
            }
            if (_textSpark == null || _textSpark.textComp == null)
            {
                return;
            }

            string currentValue = _textSpark.textComp.Text;
            if (!float.TryParse(currentValue, out float fVal))
            {
                Debug.LogError($"Spark {_textSpark.NameInstance}'s current value \"{currentValue}\" is not a number. Cannot add numeric values to it.");
                return;
            }

            string formatString = string.Format("N{0}", @params[2].GetValue<int>());
            float finalValue = @params[0].GetValue<float>();
            int seconds = @params[1].GetValue<int>();
            // These locals are captured by the local functions below, so each run has its own
            // coroutine handle, token registration and flags.
            Coroutine routine = null;
            CancellationTokenRegistration registration = default;
            var canceled = false;
            var released = false;

            // Cleanup is idempotent: the released flag lets Cancel, normal completion, the finally
            // block and the catch block all call it safely. It removes this run's Cancel and
            // unsubscribes from the event once no runs remain.
            void Release()
            {
                if (released)
                {
                    return;
                }

                released = true;
                routine = null;
                registration.Dispose();
                registration = default;
                _timerCleanups.Remove(Cancel);
                if (_timerCleanups.Count == 0)
                {
                    _textSpark.OnTextValueSetDirectly -= StopChangingValue;
                }
            }

            void Cancel()
            {
                if (released)
                {
                    return;
                }

                canceled = true;
                // The handle is copied first because Release clears routine.
                Coroutine routineToStop = routine;
                Release();
                if (routineToStop is not null)
                {
                    Lifecycle.StopCoroutine(routineToStop);
                }
            }

            // If start and target differ by less than 0.01, the loop is skipped and the final
            // value is written at once. Otherwise each frame lerps by t / seconds. For example,
            // from 0 to 10 over 2 s, t = 0.5 shows "2.50" with N2. A duration of zero or less also
            // skips the loop, so the division never runs.
            System.Collections.IEnumerator ChangeNumber()
            {
                try
                {
                    if (Mathf.Abs(fVal - finalValue) >= 0.01f)
                    {
                        float t = 0;
                        while (t < seconds)
                        {
                            // This is re-checked after every yield, because cancellation,
                            // destruction or loss of the spark can happen between frames.
                            bool isSpeakerPlaying = !canceled
                                                    && !_isDestroyed
                                                    && !executionToken.IsCancellationRequested
                                                    && _textSpark != null
                                                    && _textSpark.textComp != null;
                            if (!isSpeakerPlaying)
                            {
                                yield break;
                            }

                            float value = Mathf.Lerp(fVal, finalValue, t / seconds);
                            _textSpark.textComp.Text = value.ToString(formatString);

                            yield return null;
                            // Time is added after the yield, so the first frame shows the start
                            // value exactly (t = 0).
                            t += Time.deltaTime;
                        }
                    }

                    bool isSpeakerStillPlaying = !canceled
                                                 && !_isDestroyed
                                                 && !executionToken.IsCancellationRequested
                                                 && _textSpark != null
                                                 && _textSpark.textComp != null;
                    if (!isSpeakerStillPlaying)
                    {
                        yield break;
                    }
                    _textSpark.textComp.Text = finalValue.ToString(formatString);
                    // Releasing before the output means a downstream effect that sets the text
                    // directly can no longer cancel this finished run.
                    Release();
                    if (!canceled
                        && !_isDestroyed
                        && executionToken.IsCancellationRequested is false
                        && _textSpark != null
                        && _textSpark.textComp != null)
                    {
                        InvokeOutput(invoker, executionToken, 0);
                    }
                }
                finally
                {
                    // Covers the early yield break exits, so the run always leaves the shared set
                    // and drops its token registration.
                    Release();
                }
            }

            if (_timerCleanups.Count == 0)
            {
                _textSpark.OnTextValueSetDirectly += StopChangingValue;
            }

            // Cancel is added before Register, because Register calls the callback immediately
            // when the token is already cancelled. That releases the run, which the check below
            // detects.
            _timerCleanups.Add(Cancel);
            try
            {
                registration = executionToken.Register(Cancel);
                if (released)
                {
                    registration.Dispose();
                    return;
                }
                // StartCoroutine runs the iterator up to its first yield at once. A run with no
                // animation can therefore finish and release before this returns, so the handle is
                // kept only if the run is still active.
                Coroutine startedRoutine = Lifecycle.StartCoroutine(ChangeNumber());
                if (!released)
                {
                    routine = startedRoutine;
                }
                else if (canceled && startedRoutine is not null)
                {
                    Lifecycle.StopCoroutine(startedRoutine);
                }
            }
            catch
            {
                // Releasing here keeps the shared set and the event subscription consistent before
                // the exception propagates.
                Release();
                throw;
            }
        }

        private void StopChangingValue( string newValue )
        {
            // Iterates over a copy because each Cancel removes itself from _timerCleanups through
            // Release. The new text value is not used.
            foreach (Action cleanup in new List<Action>(_timerCleanups))
            {
                cleanup();
            }
        }

        public override void Destroy()
        {
            // The flag is set before cancelling so that any coroutine still running sees it on its
            // next check.
            _isDestroyed = true;
            StopChangingValue( null );

            _textSpark.OnTextValueSetDirectly -= StopChangingValue;
            base.Destroy();
        }
    }
}
