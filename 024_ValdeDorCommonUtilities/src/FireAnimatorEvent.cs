/*
 * Lets Unity animation events trigger code: handlers are registered by event name, and the string
 * passed by the animation clip selects which one runs.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace ValdeDor.Common.Utilities
{
    public class FireAnimatorEvent : MonoBehaviour
    {        
        private readonly Dictionary<string, Action> _animatorEventActions = new Dictionary<string, Action>();

        /// <summary>
        /// Names with no registration, or registered with null, are ignored.
        /// </summary>
        public void OnAnimationEvent(string name)
        {
            if (_animatorEventActions.TryGetValue(name, out var action) && action != null)
            {
                action();
            }
        }

        public void SetupEvent(string eventName, Action action)
        {
            // Registering the same name again replaces the earlier action instead of adding to it.
            _animatorEventActions[eventName] = action;
        }
    }
}
