/*
 * Places the camera at a follow target plus a vertical offset each frame and copies only the
 * target's yaw, keeping the camera's own pitch and roll. Without an assigned FollowTarget, it
 * follows the loaded player's body. When a player-loaded event arrives and no FollowTarget is set,
 * the offset becomes the head's height above the body. The listener is added in Awake and removed
 * in OnDestroy.
 */
using ValdeDor.Common.Assets.Types.Players;
using ValdeDor.Common.Manager.Event;
using ValdeDor.Common.Manager.State;
using ValdeDor.Common.Utilities;
using UnityEngine;

namespace ValdeDor.Common
{
    public class PlayerCameraFirst : MonoBehaviour
    {
        public Transform FollowTarget;
        public Vector3 Offset = new Vector3(0f, 1.5f, 0f);

        private EventListenerResponder cameraChangeListener;
        private EventListenerResponder playerLoadListener;

        private void Awake()
        {
            playerLoadListener = new EventListenerResponder
            {
                ActionOnSuccess = obj =>
                {
                    if (obj is Player player)
                    {
                        if (FollowTarget == null)
                        {
                            Offset = player.TransformHead.position - player.TransformBody.position;
                            // Zeroing x and z keeps only the vertical gap; for example, a head at
                            // (0.2, 1.7, 0.1) over a body at (0, 0, 0) gives an offset of (0, 1.7,
                            // 0).
                            Offset.x = 0;
                            Offset.z = 0;
                        }
                    }
                }
            };
            EventManager.AddListener(CommonEventCatalog.OnPlayerLoadedChange, playerLoadListener);
        }

        private void OnDestroy()
        {
            EventManager.RemoveListener(CommonEventCatalog.OnPlayerLoadedChange, playerLoadListener);
        }

        private void Update()
        {
            Transform followTarget = FollowTarget != null ? FollowTarget : Singleton<StateManager>.Instance.Assets.LoadedPlayer.TransformBody;
            if (followTarget != null)
            {
                transform.position = followTarget.position + Offset;
                
                Vector3 euler = transform.eulerAngles;
                euler.y = followTarget.eulerAngles.y;
                transform.eulerAngles = euler;
            }
        }
    }
}
