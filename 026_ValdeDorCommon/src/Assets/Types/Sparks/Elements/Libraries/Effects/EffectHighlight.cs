/*
 * Pulses the colors of a spark's renderers toward a fixed blue while the Enabled input is true,
 * using its UI graphics instead when the spark is a Symbol. The colors are restored when Enabled
 * is false, when the run's token is cancelled, or on destroy. Highlight state lives in a static
 * dictionary keyed by spark, so every instance of this effect on the same spark drives one shared
 * SparkHighlight. That object saves the original colors and runs a coroutine of repeated cubic
 * fade-ins and fade-outs. It registers Stop on the token, so cancellation puts the colors back.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading;
using ValdeDor.Common.Architecture.Behaviors;
using ValdeDor.Common.Architecture.Entities;
using ValdeDor.Common.Assets.Types.Sparks.Elements.Common;
using ValdeDor.Common.Utilities;
using UnityEngine;
using UnityEngine.UI;

namespace ValdeDor.Common.Assets.Types.Sparks.Elements.Libraries.Effects {
    [Guid("63f2b119-f1f4-4b7b-8ba4-f6a7a02cd080")]
    public class EffectHighlight : Effect, IDisposable {
        private const float _duration = 1f;

        private readonly Spark _spark;
        private readonly Color _highlightColor = new(0f, 0.6f, 1f);
        /// <summary>
        /// Shared by all instances, so two highlight effects on one spark start and stop the same
        /// pulse.
        /// </summary>
        private static readonly Dictionary<Spark, SparkHighlight> highlights = new();

        public EffectHighlight(Spark spark) : base(spark, 1, new Param<bool>("Enabled")) {
            _spark = spark;
        }

        protected override void OnEffect(Param[] @params, ISpark invoker) {
            var executionToken = BehaviorExecutionSession.CaptureToken();
            if (executionToken.IsCancellationRequested) {
                return;
            }
            // Disabling a spark that was never highlighted does nothing, and the output fires
            // either way.
            if (@params[0].GetValue<bool>()) {
                if (!highlights.TryGetValue(_spark, out var highlight)) {
                    highlight = new SparkHighlight(_spark, _highlightColor);
                    highlights[_spark] = highlight;
                }
                highlight.Start(executionToken);
            } else {
                if (highlights.TryGetValue(_spark, out var highlight)) {
                    highlight.Stop();
                }
            }
            InvokeOutput(invoker, executionToken);
        }

        public override void Destroy() {
            Dispose();
            base.Destroy();
        }

        /// <summary>
        /// Disposes and removes the spark's shared entry, which also ends a pulse started by any
        /// other instance on the same spark.
        /// </summary>
        public void Dispose() {
            if (highlights.TryGetValue(_spark, out var highlight)) {
                highlight.Dispose();
                highlights.Remove(_spark);
            }
        }

        private class SparkHighlight : IDisposable {
            private readonly List<IColorStruct> materialColors = new List<IColorStruct>();
            private Coroutine _coroutine;
            private CancellationTokenRegistration _cancellationRegistration;
            private readonly Color _highlightColor;
            private readonly Spark _highlightedSpark;
            private CancellationToken _executionToken;
            
            public SparkHighlight(Spark spark, Color highlightColor) {
                _highlightedSpark = spark;
                _highlightColor = highlightColor;
            }

            /// <summary>
            /// Calling Start again while the current pulse's token is still live does nothing; a
            /// pulse whose token was cancelled is replaced.
            /// </summary>
            public void Start(CancellationToken executionToken) {
                if (executionToken.IsCancellationRequested) {
                    Stop();
                    return;
                }
                if (_coroutine != null) {
                    if (!_executionToken.IsCancellationRequested) {
                        return;
                    }
                    // Stop() resets materials back to their original colors before the new pulse starts.
                    Stop();
                }
                _executionToken = executionToken;
                // Colors are saved as they are now. After Stop has reset them, these are the
                // originals rather than a blended color.
                GetMaterialColors(_highlightedSpark);
                _coroutine = Lifecycle.StartCoroutine(Pulse(executionToken));
                // Cancelling the token runs Stop, which ends the coroutine and restores the
                // colors.
                _cancellationRegistration = executionToken.Register(Stop);
            }

            /// <summary>
            /// Can run more than once: the registration and coroutine are reset to empty, and
            /// writing the original colors again changes nothing.
            /// </summary>
            public void Stop() {
                _cancellationRegistration.Dispose();
                _cancellationRegistration = default;
                if (_coroutine != null) {
                    Lifecycle.StopCoroutine(_coroutine);
                    _coroutine = null;
                }
                ResetMaterials();
            }

            /// <summary>
            /// Cleared first so a restart does not pile up duplicate entries for the same graphic
            /// or material.
            /// </summary>
            private void GetMaterialColors(Spark spark) {
                materialColors.Clear();
                if (spark is Symbols.Symbol symbol) {
                    var graphics = symbol.Actor.GetComponentsInChildren<Graphic>();
                    foreach (var graphic in graphics) {
                        materialColors.Add(new GraphicColor(graphic));
                    }
                    return;
                }
                var renderers = spark.Actor.GetComponentsInChildren<Renderer>();
                foreach (var renderer in renderers) {
                    // Renderer.materials returns per-renderer material instances, which Dispose
                    // later destroys.
                    foreach (var material in renderer.materials) {
                        materialColors.Add(new MaterialColor(material));
                    }
                }
            }

            /// <summary>
            /// Loops until the token is cancelled; Unity runs each nested fade enumerator to its
            /// end before starting the next.
            /// </summary>
            private IEnumerator Pulse(CancellationToken executionToken) {
                while (!executionToken.IsCancellationRequested) {
                    yield return FadeIn(executionToken);
                    yield return FadeOut(executionToken);
                }
            }

            private IEnumerator FadeIn(CancellationToken executionToken) {
                float t = 0;
                while (t < _duration && !executionToken.IsCancellationRequested) {
                    // t is a 0 to 1 progress value; at 60 fps each frame adds about 0.0167, so one
                    // fade takes about one second.
                    t += Time.deltaTime / _duration;
                    // The cube eases in: halfway through, t = 0.5 gives a blend factor of 0.125.
                    LerpMaterials(SmoothStart(t));
                    yield return null;
                }
            }

            private IEnumerator FadeOut(CancellationToken executionToken) {
                // Runs the same curve backwards, from full highlight back to the original color.
                float t = _duration;
                while (t > 0 && !executionToken.IsCancellationRequested) {
                    t -= Time.deltaTime / _duration;
                    LerpMaterials(SmoothStart(t));
                    yield return null;
                }
            }

            private static float SmoothStart(float t) {
                return t * t * t;
            }

            private void LerpMaterials(float t) {
                foreach (var materialColor in materialColors) {
                    // Always blends from the saved original rather than the current color, so no
                    // drift builds up across frames.
                    var lerpedColor = Color.Lerp(materialColor.Color, _highlightColor, t);
                    materialColor.SetColor(lerpedColor);
                }
            }

            /// <summary>
            /// Restores the colors before destroying the material instances, then forgets all
            /// entries.
            /// </summary>
            public void Dispose() {
                Stop();
                foreach (var materialColor in materialColors) {
                    materialColor.Dispose();
                }
                materialColors.Clear();
            }

            private void ResetMaterials() {
                foreach (var materialColor in materialColors) {
                    materialColor.ResetColor();
                }
            }
        }

        private readonly struct MaterialColor : IColorStruct {
            private readonly Color _originalColor;
            public readonly Material material;
            public Color Color => _originalColor;

            public MaterialColor(Material material) {
                this.material = material;
                // The original color is read once here, and ResetColor writes this value back.
                _originalColor = MaterialUtils.GetColor(material);
            }

            public void SetColor(Color value) {
                MaterialUtils.SetColor(material, value, null);
            }

            public void ResetColor() {
                SetColor(Color);
            }

            public void Dispose() {
                UnityEngine.Object.Destroy(material);
            }
        }

        private readonly struct GraphicColor : IColorStruct {
            private readonly Color _originalColor;
            public readonly Graphic graphic;
            public Color Color => _originalColor;

            public GraphicColor(Graphic graphic) {
                this.graphic = graphic;
                _originalColor = graphic.color;
            }

            public void SetColor(Color value) {
                graphic.color = value;
            }

            public void ResetColor() {
                SetColor(Color);
            }

            public void Dispose() {
                // Nothing to dispose, this is just a reference
            }
        }

        /// <summary>
        /// Lets renderer materials and UI graphics be saved, blended, reset and released through
        /// one list.
        /// </summary>
        private interface IColorStruct {
            public Color Color { get; }
            public void SetColor(Color value);
            public void ResetColor();
            public void Dispose();
        }
    }
}
