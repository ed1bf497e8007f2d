/*
 * Plays a chosen clip on the first legacy Animation component found under the spark's actor, and
 * fires output 0 only when that clip stops. OnEffect captures the run's token and context, sets
 * the wrap mode from Loop, plays the clip, and claims the component in a static owner map shared
 * by all instances. PollForStop runs every frame: it watches for isPlaying turning from true to
 * false and then fires the output with the captured token and context, while a cancelled token
 * stops the clip instead. Only the latest claimant owns a component, so an earlier instance
 * overtaken by a later play neither fires for it nor stops it.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using ValdeDor.Common.Architecture.Behaviors;
using ValdeDor.Common.Architecture.Entities;
using ValdeDor.Common.Assets.Types.Sparks.Elements.Common;
using ValdeDor.Common.Utilities;
using UnityEngine;

namespace ValdeDor.Common.Assets.Types.Sparks.Elements.Libraries.Effects
{
    [Guid("41514ce6-cf28-4685-937b-2a058e336b70")]
    public class EffectAnimationPlay : Effect
    {
        /// <summary>
        /// Static, so every instance can see which effect last played on a given component; the
        /// owner removes its entry when the clip finishes, when the run is cancelled, or on
        /// Destroy.
        /// </summary>
        private static readonly Dictionary<Animation, EffectAnimationPlay> _activeAnimationOwners = new();
        private readonly Animation _animation;
        private readonly List<string> _animClipNames;
        private readonly Dictionary<string, string> _animClipNameShortToFull;
        private CancellationToken _executionToken;
        private BehaviorExecutionContext _executionContext;
        /// <summary>
        /// True from a successful Play until the finish, cancel or destroy path clears it.
        /// </summary>
        private bool _isExecutionActive;
        /// <summary>
        /// Holds the previous frame's isPlaying, so the finish is detected as a change from playing
        /// to stopped rather than as any stopped frame.
        /// </summary>
        private bool _isPlayingLast;
        private ISpark _invoker;

        public static bool IsValid(Spark spark)
        {
            return spark.Actor.GetCandidateComponentsInChildren<Animation>().Any();
        }

        public EffectAnimationPlay(Spark spark)
            : base(spark, 1, new Param<bool>("Loop"), new Param<DynamicEnum>("Clip", new DynamicEnum()))
        {
            _animation = spark.Actor.GetCandidateComponentsInChildren<Animation>().FirstOrDefault();
            if (_animation)
            {
                // Imported clips are often named "Armature|Walk"; the list shows the part after
                // the last '|' and plays the full name.
                _animClipNameShortToFull = new Dictionary<string, string>();
                foreach (AnimationState state in _animation)
                {
                    var fullName = state.clip.name;
                    // LastIndexOf gives -1 when there is no '|', so a plain name such as Walk maps
                    // to itself; when two clips share a short name, TryAdd keeps the first.
                    _animClipNameShortToFull.TryAdd(fullName.Substring(fullName.LastIndexOf('|') + 1), fullName);
                }

                _animClipNames = _animClipNameShortToFull.Keys.ToList();
                // Fills the Clip choices in place on the DynamicEnum that was passed to the base
                // constructor.
                GetParams()[1].GetValue<DynamicEnum>().DisplayNames.AddRange(_animClipNames);
            }

            Lifecycle.OnUpdate(PollForStop);
        }

        protected override void OnEffect(Param[] @params, ISpark invoker)
        {
            _executionToken = BehaviorExecutionSession.CaptureToken();
            _executionContext = BehaviorExecutionSession.CaptureContext();
            if (_executionToken.IsCancellationRequested)
            {
                return;
            }

            // With no component, or with a label that names no clip, nothing is played or claimed.
            if (_animation && _animClipNames != null)
            {
                // With Loop on, the clip keeps playing, so the output waits until something else
                // stops it.
                _animation.wrapMode = @params[0].GetValue<bool>() ? WrapMode.Loop : WrapMode.Default;
                var clipNameCompared = @params[1].GetValue<DynamicEnum>().Label;
                if (_animClipNameShortToFull.ContainsKey(clipNameCompared))
                {
                    var clipName = _animClipNameShortToFull[clipNameCompared];
                    _animation.Play(clipName);
                    // Overwriting the entry takes the component away from any earlier instance.
                    _activeAnimationOwners[_animation] = this;
                    _isExecutionActive = true;
                }
            }

            _invoker = invoker;
        }

        private void PollForStop()
        {
            if (_executionToken.IsCancellationRequested)
            {
                StopOwnedAnimation();
                return;
            }

            if (!_isExecutionActive || _animation == null || _invoker == null)
            {
                return;
            }

            // For example, if the clip plays on frames 1 to 30, _isPlayingLast is true after frame
            // 30; on frame 31 isPlaying is false, and the owner fires exactly once.
            if (_isPlayingLast && !_animation.isPlaying && OwnsAnimation())
            {
                // Copied first because ClearExecution nulls _invoker, and a later trigger would
                // replace the token and context.
                var invoker = _invoker;
                var token = _executionToken;
                var context = _executionContext;
                ReleaseAnimationOwnership();
                ClearExecution();
                InvokeOutput(invoker, token, context, 0);
                return;
            }

            _isPlayingLast = _animation.isPlaying;
        }

        public override void Destroy()
        {
            Lifecycle.OnUpdateRemove(PollForStop);
            StopOwnedAnimation();
            base.Destroy();
        }

        private bool OwnsAnimation()
        {
            return _animation != null
                   && _activeAnimationOwners.TryGetValue(_animation, out var owner)
                   && owner == this;
        }

        private void StopOwnedAnimation()
        {
            if (!_isExecutionActive)
            {
                return;
            }
            // A component claimed by a later instance is left playing; only this instance's own
            // state is reset.
            if (OwnsAnimation())
            {
                _animation.Stop();
                ReleaseAnimationOwnership();
            }
            ClearExecution();
        }

        private void ReleaseAnimationOwnership()
        {
            if (OwnsAnimation())
            {
                _activeAnimationOwners.Remove(_animation);
            }
        }

        private void ClearExecution()
        {
            _isExecutionActive = false;
            _invoker = null;
            _isPlayingLast = false;
        }
    }
}
