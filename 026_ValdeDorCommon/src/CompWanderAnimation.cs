/*
 * Drives animation from the speed CompWander measures, using an Animator or, if there is none, a
 * legacy Animation. OnEnable caches the components, turns Animator root motion off and finds idle,
 * walk and run clips by name. Each LateUpdate then maps CurrentMoveSpeed to Animator parameters or
 * to a clip crossfade. OnDisable resets the parameters and root motion. It either stops the
 * current clip or fades back to the default clip, depending on whether CancelSession triggered the
 * disable.
 */
using UnityEngine;

namespace ValdeDor.Common
{
    /// <summary>
    /// Handles AI animation and movement together.
    /// <para>
    /// Supports prefabs being animated with an <see cref="Animator"/>
    /// or <see cref="Animation"/>. Root motion is turned off while enabled
    /// so that <see cref="CompWander"/> drives rotation and translation.
    /// </para>
    /// </summary>
    [RequireComponent(typeof(CompWander))]
    public class CompWanderAnimation : MonoBehaviour
    {
        /// <summary>
        /// Crossfade length in seconds, used for both clip changes and the fade back to the default
        /// clip.
        /// </summary>
        const float crossFadeTime = 0.2f; 

        public string runFloatPropertyName = "Forward Magnitude";
        public string runBoolPropertyName = "IsMoving";
        
        int  _runFloatPropertyId;
        int  _runBoolPropertyId;
        bool _defaultApplyRootMotion;

        CompWander _wander;
        Animator _animator;
        Animation _anim;
        
        string _idleClip, _walkClip, _runClip, startClip, _currentClip;

        void OnEnable()
        {
            // Clearing the current clip makes the first LateUpdate after enabling crossfade even
            // if the same clip was playing before.
            _currentClip = null;
            _runFloatPropertyId = Animator.StringToHash(runFloatPropertyName);
            _runBoolPropertyId = Animator.StringToHash(runBoolPropertyName);
            _wander = GetComponent<CompWander>();

            _animator = GetComponentInChildren<Animator>();
            if (_animator != null)
            {
                _defaultApplyRootMotion = _animator.applyRootMotion;
                // The original root motion setting is saved so OnDisable can restore it.
                _animator.applyRootMotion = false;
            }
            
            _anim = GetComponentInChildren<Animation>();
            if (_anim != null)
            {
                // Names are matched as lowercase substrings, and a later clip overwrites an
                // earlier match, so with two clips containing "run" the last one is used.
                foreach (AnimationState state in _anim)
                {
                    var clip = state.clip;
                    var nameLower = clip.name.ToLower();
                    if (nameLower.Contains("idle"))
                        _idleClip = clip.name;
                    if (nameLower.Contains("walk"))
                        _walkClip = clip.name;
                    if (nameLower.Contains("run"))
                        _runClip = clip.name;
                }
            }
        }

        void OnDisable()
        {
            if (_animator != null)
            {
                _animator.SetBool(_runBoolPropertyId, false);
                _animator.SetFloat(_runFloatPropertyId, 0f);
                _animator.applyRootMotion = _defaultApplyRootMotion;
            }

            if (_anim != null)
            {
                if (_isSessionCancellation)
                {
                    // Stop can be canceled if Animation isn't playing in the next LateUpdate
                    if (!string.IsNullOrEmpty(_currentClip))
                        _anim.Stop(_currentClip);
                }
                else if (_anim.clip != null) // when just disabled, look good, but end in the default position (transform is not animated in the end)
                    _anim.CrossFade(_anim.clip.name, crossFadeTime);
            }
        }

        /// <summary>
        /// True only during the enabled = false call inside CancelSession, which runs OnDisable
        /// right away.
        /// </summary>
        bool _isSessionCancellation;

        public void CancelSession()
        {
            _isSessionCancellation = true;
            try
            {
                enabled = false;
            }
            finally
            {
                // The finally block clears the flag even if disabling throws, so later disables
                // fade to the default clip again.
                _isSessionCancellation = false;
            }
        }

        /// <summary>
        /// Runs after CompWander's Update in the same frame, so it reads this frame's measured
        /// speed.
        /// </summary>
        void LateUpdate()
        {
            var idleThreshold = _wander.walkSpeed * 0.1f;
            // With the default speeds of 1.5 and 5, idle is below 0.15 and run is above (1.5 + 5)
            // × 0.3 = 1.95. Walk covers the range in between.
            var runThreshold = (_wander.walkSpeed+_wander.runSpeed)*0.3f;
            if (_animator != null)
            {
                // The float is the speed as a fraction of runSpeed. For example, 2.5 with a
                // runSpeed of 5 gives 0.5.
                _animator.SetFloat(_runFloatPropertyId, _wander.CurrentMoveSpeed/_wander.runSpeed);
                _animator.SetBool(_runBoolPropertyId, _wander.CurrentMoveSpeed > idleThreshold);
            }
            else if (_anim != null)
            {
                string clipName;
                if (_wander.CurrentMoveSpeed < idleThreshold)
                    clipName = _idleClip;
                else if(_wander.CurrentMoveSpeed > runThreshold)
                    clipName = _runClip;
                else
                    clipName = _walkClip;
                // A missing clip for the chosen band leaves the current clip playing, and the fade
                // only starts when the band changes.
                if (!string.IsNullOrEmpty(clipName) && clipName != _currentClip)
                {
                    _currentClip = clipName;
                    _anim.CrossFade(clipName, crossFadeTime);
                }
            }
        }
    }
}
