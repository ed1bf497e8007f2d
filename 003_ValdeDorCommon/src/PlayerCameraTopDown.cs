/*
 * Holds the camera straight above a follow target, looking straight down, at a height of Distance;
 * the Offset's x shifts world x and its y shifts world z. With FixedPosition set, the camera sits
 * at height Distance above the world origin and its rotation is not changed. Without FollowTarget,
 * it tracks the loaded player's body.
 */
using ValdeDor.Common.Assets.Types.Players;
using ValdeDor.Common.Manager.State;
using ValdeDor.Common.Utilities;
using UnityEngine;

namespace ValdeDor.Common
{
    public class PlayerCameraTopDown : MonoBehaviour
    {
        public bool FixedPosition = false;

        public float Distance = 5;
        public Vector2 Offset = Vector2.zero;
        public Transform FollowTarget;
        
        private void Update()
        {
            if (FixedPosition)
            {
                transform.position = new Vector3(0, Distance, 0);
                return;
            }

            Transform followTarget = FollowTarget != null ? FollowTarget : Singleton<StateManager>.Instance.Assets.LoadedPlayer.TransformBody;
            if (followTarget != null)
            {
                transform.position = followTarget.position + new Vector3(Offset.x, Distance, Offset.y);
                transform.rotation = Quaternion.Euler(90F, 0, 0);
            }
        }
    }
}
