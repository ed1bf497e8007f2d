/*
 * Relays Unity's collision and trigger callbacks from this GameObject as three events, Enter, Stay
 * and Exit, each passing this component as sender and the other collider, so subscribers receive
 * both kinds alike and cannot tell which one fired.
 */
using System;
using UnityEngine;

namespace ValdeDor.Common
{
    public class CompCollision : MonoBehaviour
    {
        public event EventHandler<Collider> OnEnter;

        public event EventHandler<Collider> OnStay;
        
        public event EventHandler<Collider> OnExit;


        public void OnCollisionEnter(Collision other)
        {
            OnEnter?.Invoke(this, other.collider);
        }

        public void OnCollisionStay(Collision other)
        {
            OnStay?.Invoke(this, other.collider);
        }

        public void OnCollisionExit(Collision other)
        {
            OnExit?.Invoke(this, other.collider);
        }

        public void OnTriggerEnter(Collider other)
        {
            OnEnter?.Invoke(this, other);
        }

        /// <summary>
        /// Unity calls this message even though it is private.
        /// </summary>
        private void OnTriggerStay(Collider other)
        {
            OnStay?.Invoke(this, other);
        }

        public void OnTriggerExit(Collider other)
        {
            OnExit?.Invoke(this, other);
        }
    }
}
