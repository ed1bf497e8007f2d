/*
 * Forwards Unity's OnAnimatorMove callback to the PlayerMovement given to Setup; until Setup
 * receives a non-null movement, the callback does nothing.
 */
using ValdeDor.Common.Manager.Player;
using UnityEngine;

namespace ValdeDor.Common.Manager.Utilities
{
    public class ApplyAnimMoveOffline : MonoBehaviour
    {
        private PlayerMovement _movement;

        public void Setup(PlayerMovement m)
        {
            _movement = m;
        }

        private void OnAnimatorMove()
        {
            if (_movement == null)
            {
                return;
            }

            _movement.CheckForAnimatorMove();
        }
    }
}
