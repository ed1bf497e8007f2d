/*
 * Shows a speech bubble above a spark's actor for a set number of seconds, then fires output 0
 * once that time has passed. Each call captures the current behavior session's cancellation token
 * and context. A timeout timestamp blocks new bubbles while one is still within its time. A
 * per-frame update keeps a child anchor object at the top of the actor's rendered bounds so the
 * bubble follows the actor. Each bubble puts a cleanup delegate in a shared set, which token
 * cancellation, the bubble's finished event or Destroy can run.
 */
using System.Collections;
using System.Collections.Generic;
using System.Threading;
using ValdeDor.Common.Architecture.Behaviors;
using ValdeDor.Common.Architecture.Entities;
using ValdeDor.Common.Assets.Types.Sparks.Elements.Common;
using ValdeDor.Common.Utilities;
using UnityEngine;
using VikingCrew.Tools.UI;

// ReSharper disable once CheckNamespace
namespace ValdeDor.Common.Assets.Types.Sparks.Elements.Libraries.Effects {
    [Guid("9ac3049e-17d0-4214-8632-a0ad092da879")]
    public class EffectConverse : Effect {
        /// <summary>
        /// Holds one ForceCleanup delegate per pending or visible bubble; each entry removes itself
        /// when it runs.
        /// </summary>
        private readonly HashSet<System.Action> _bubbleCleanups = new();
        private readonly Spark _spark;
        private readonly Transform _anchor;
        private bool _isDestroyed;
        /// <summary>
        /// Token of the latest call that reached the timeout check; UpdatePosition and the next
        /// OnEffect watch it so a cancelled run's timeout can be dropped.
        /// </summary>
        private CancellationToken _executionToken;
        private float _timeout;

        public EffectConverse(Spark spark) : base(spark, 1, new Param<float>("Time", 3.0f),
            new Param<string>("Message", "Hello World")) {
            _spark = spark;
            var anchorObject = new GameObject("EffectConverse");
            anchorObject.transform.SetParent(spark.Actor.transform);
            _anchor = anchorObject.transform;

            // UpdatePosition stays registered until Destroy, or until it finds the spark, actor or
            // anchor gone.
            Lifecycle.OnUpdate(UpdatePosition);
        }

        protected override void OnEffect(Param[] @params, ISpark invoker) {
            if (_isDestroyed) {
                return;
            }
            var priorToken = _executionToken;
            var executionToken = BehaviorExecutionSession.CaptureToken();
            var executionContext = BehaviorExecutionSession.CaptureContext();
            if (executionToken.IsCancellationRequested) {
                return;
            }
            // A cancelled earlier run clears the timeout, so its unfinished time does not block
            // this call.
            if (priorToken.IsCancellationRequested) {
                _timeout = 0;
            }
            // Stored before the timeout check, so even a call that is then ignored replaces the
            // token UpdatePosition watches.
            _executionToken = executionToken;
            // Example: with Time 3 and a call at 10 s, _timeout becomes 13. A call at 12 s returns
            // here with no bubble and no output, while a call at 13.5 s goes through.
            if (Time.time < _timeout) {
                return;
            }
            var time = @params[0].GetValue<float>();
            _timeout = Time.time + time;
            // A missing manager only skips the bubble; the output below is still scheduled.
            if (SpeechBubbleManager.Instance == null) {
                Debug.LogError("Failed to locate SpeechBubbleManager in scenes");
            } else {
                var text = @params[1].GetValue<string>();
                ShowBubble(text, time, executionToken);
            }
            // Output 0 fires after the same delay as the bubble's lifetime, unless the effect was
            // destroyed or the run cancelled in between.
            Lifecycle.Invoke(time, () => {
                if (_isDestroyed || executionToken.IsCancellationRequested) {
                    return;
                }
                InvokeOutput(invoker, executionToken, executionContext, 0);
            });
        }

        /// <summary>
        /// The local functions share bubble, pending and registration through the closure, so
        /// whichever teardown path runs first sees the current state.
        /// </summary>
        private void ShowBubble(string text, float time, CancellationToken executionToken) {
            SpeechBubbleBase bubble = null;
            Coroutine pending = null;
            CancellationTokenRegistration registration = default;

            // Detaches from the token and the bubble's event without clearing the bubble; used
            // when the bubble ended on its own or was never made.
            void Cleanup() {
                registration.Dispose();
                registration = default;
                if (bubble != null) {
                    bubble.SpeechBubbleFinishedEvent -= BubbleFinished;
                }
                bubble = null;
                // Delegates for the same local function and closure compare equal, so this removes
                // the entry added for this bubble.
                _bubbleCleanups.Remove(ForceCleanup);
            }
            void ForceCleanup() {
                if (pending != null) {
                    Lifecycle.StopCoroutine(pending);
                    pending = null;
                }
                // Kept before Cleanup nulls bubble, so the shown bubble can still be cleared
                // afterwards.
                var existingBubble = bubble;
                Cleanup();
                if (existingBubble != null) {
                    existingBubble.Clear();
                }
            }
            void BubbleFinished(SpeechBubbleBase sender, Transform followedObject) {
                Cleanup();
            }

            // Added before the coroutine and the token registration, so Destroy and cancellation
            // can reach this bubble from the start.
            _bubbleCleanups.Add(ForceCleanup);
            pending = Lifecycle.StartCoroutine(BeginBubble());
            registration = executionToken.Register(ForceCleanup);
            return;

            // Creation waits on a coroutine yield, so every condition is rechecked after the wait.
            IEnumerator BeginBubble() {
                yield return new WaitForSeconds(0f);
                pending = null;
                if (_isDestroyed || executionToken.IsCancellationRequested || _anchor == null || SpeechBubbleManager.Instance == null) {
                    Cleanup();
                    yield break;
                }
                bubble = SpeechBubbleManager.Instance.AddSpeechBubble(_anchor, text, SpeechBubbleManager.SpeechbubbleType.sb_plus, time);
                bubble.SpeechBubbleFinishedEvent += BubbleFinished;
            }
        }

        public override void Destroy() {
            _isDestroyed = true;
            // Iterates over a copy because each cleanup removes itself from the set during the
            // loop.
            foreach (var cleanup in new List<System.Action>(_bubbleCleanups)) {
                cleanup();
            }
            Lifecycle.OnUpdateRemove(UpdatePosition);
            if (_anchor != null) {
                Object.Destroy(_anchor.gameObject);
            }
            base.Destroy();
        }

        /// <summary>
        /// Runs every frame, but only moves the anchor while Time.time is within the current
        /// bubble's timeout.
        /// </summary>
        private void UpdatePosition() {
            if (_isDestroyed) {
                Lifecycle.OnUpdateRemove(UpdatePosition);
                return;
            }
            if (_executionToken.IsCancellationRequested) {
                _timeout = 0;
                return;
            }
            if (Time.time > _timeout) {
                return;
            }
            if (_spark == null || _spark.Actor == null || _anchor == null) {
                Lifecycle.OnUpdateRemove(UpdatePosition);
                return;
            }
            var actor = _spark.Actor;
            // Bounds start as a zero-size box at the actor's position and grow over every child
            // renderer, so an actor with no renderers keeps the anchor at its own position.
            var bounds = new Bounds(actor.transform.position, Vector3.zero);
            foreach (var child in actor.GetComponentsInChildren<Renderer>()) {
                bounds.Encapsulate(child.bounds);
            }
            // Top-centre of the bounds: with center (0, 1, 0) and extents.y 1, the anchor goes to
            // (0, 2, 0).
            _anchor.transform.position = bounds.center + new Vector3(0, bounds.extents.y, 0);
        }
    }
}
