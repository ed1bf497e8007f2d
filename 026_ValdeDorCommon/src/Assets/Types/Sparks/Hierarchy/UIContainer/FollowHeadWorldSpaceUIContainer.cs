/*
 * Keeps a world-space UI container in front of the player's head every frame and turns it to face
 * the head. Initialize gets a HysteresisPositionFinder on the actor, points it at the loaded
 * player's head bone, and registers traits for distance, offset, height freezing, smoothing and
 * dead zone; the offset, smoothing and dead-zone traits read and write the finder directly. The
 * head reference is kept current through AssetCache's PropertyChanged event. The per-frame update
 * is registered at once, or only after the selected chapter change finishes if a chapter is
 * loading. Destroy removes the update and both event subscriptions.
 */
using System.Linq;
using UnityEngine;
using ValdeDor.Common.Utilities;
using ValdeDor.Common.Utilities.UI;
using ValdeDor.Common.Assets.Types.Chapters;
using ValdeDor.Common.Assets.Types.Utilities;
using ValdeDor.Common.Assets.Types.Sparks.Elements.Libraries.Traits;
using UnityEngine.UI.Extensions;
using UnityEngine.Assertions;

#pragma warning disable IDE0079, IDE0001
#pragma warning disable IDE1006 // Naming Styles


namespace ValdeDor.Common.Assets.Types.Sparks.Hierarchy.UIContainer
{
    public class FollowHeadWorldSpaceUIContainer : WorldSpaceUIContainer
    {
        public float DistanceFromHead => _distanceFromHeadTrait.Value;

        /// <summary>
        /// Plain stored value created with 3, read every frame through DistanceFromHead to push the
        /// finder's target out along the head's forward direction.
        /// </summary>
        private TraitAnonymous<float> _distanceFromHeadTrait;

        private TraitAnonymous<Vector3> _positionOffsetTrait;

        private TraitAnonymous<bool> _freezeHeightTrait;

        private TraitAnonymous<int> _smoothingTrait;

        private TraitAnonymous<float> _deadZoneSizeTrait;

        private Transform _playerHead;
        
        private HysteresisPositionFinder _hysteresisPositionFinder;
        
        protected override void Initialize()
        {
            base.Initialize();
            
            // Follow related
            _hysteresisPositionFinder = Actor.GetOrAddComponent<HysteresisPositionFinder>();
            // With no player loaded yet the head stays null, and the update returns early until
            // OnLoadedPlayerChanged supplies one.
            if (Singleton<AssetCache>.Instance.LoadedPlayer != null)
            {
                _playerHead = Singleton<AssetCache>.Instance.LoadedPlayer.GetBodyPart(HumanBodyBones.Head);
                _hysteresisPositionFinder.Target = _playerHead;
            }

            // Unsubscribed in Destroy. It clears the head when LoadedPlayer becomes null.
            Singleton<AssetCache>.Instance.PropertyChanged -= OnLoadedPlayerChanged;
            // Removing before adding keeps a single subscription even if Initialize runs again on
            // this instance.
            Singleton<AssetCache>.Instance.PropertyChanged += OnLoadedPlayerChanged;
            
            _distanceFromHeadTrait = new TraitAnonymous<float>("Distance from Head", 3);
            AddTrait(typeof(FollowHeadWorldSpaceUIContainer), _distanceFromHeadTrait);
            
            // Has no storage of its own: the getter and setter go straight to the finder's
            // PositionOffset, and the trait is created with (0, -1, 0).
            _positionOffsetTrait = new TraitAnonymous<Vector3>("Position Offset", () => _hysteresisPositionFinder.PositionOffset, x => _hysteresisPositionFinder.PositionOffset= x, new Vector3(0, -1, 0));
            AddTrait(typeof(FollowHeadWorldSpaceUIContainer), _positionOffsetTrait);

            _freezeHeightTrait = new TraitAnonymous<bool>("Freeze Height", true);
            AddTrait(typeof(FollowHeadWorldSpaceUIContainer), _freezeHeightTrait);
            
            // Smoothness and Dead Zone Size likewise forward to the finder's properties, with no
            // value passed here.
            _smoothingTrait = new TraitAnonymous<int>("Smoothness", () => _hysteresisPositionFinder.SmoothingFactor, x => _hysteresisPositionFinder.SmoothingFactor = x);
            AddTrait(typeof(FollowHeadWorldSpaceUIContainer), _smoothingTrait);

            _deadZoneSizeTrait = new TraitAnonymous<float>("Dead Zone Size", () => _hysteresisPositionFinder.DeadZoneSize, x => _hysteresisPositionFinder.DeadZoneSize = x);
            AddTrait(typeof(FollowHeadWorldSpaceUIContainer), _deadZoneSizeTrait);

            // Any visibility change, in either direction, empties the finder's queue.
            GetTrait<TraitVisible>().OnChange += _ => _hysteresisPositionFinder.ClearQueue();
            // While a chapter is loading, start following once the chapter change is done; otherwise start following right away
            if (Singleton<AssetCache>.Instance.IsLoadingChapter)
            {
                Singleton<AssetCache>.Instance.OnSelectedChapterChangeDone -= OnChapterChangeDoneApplyUpdate;
                // Remove-then-add keeps one chapter-change handler, and
                // OnChapterChangeDoneApplyUpdate uses the same pattern so the update is never
                // registered twice.
                Singleton<AssetCache>.Instance.OnSelectedChapterChangeDone += OnChapterChangeDoneApplyUpdate;
            }
            else
            {
                Lifecycle.OnUpdateRemove(UIFollowPositionOnUpdate);
                Lifecycle.OnUpdate(UIFollowPositionOnUpdate);
            }
            // This class sets the rotation itself every frame, so the inherited rotate-to-camera
            // trait is dropped.
            RemoveTrait(typeof(WorldSpaceUIContainer), _rotateToCamera.Label);
        }
        
        /// <summary>
        /// Ignores every property except LoadedPlayer; when the player becomes null the head is
        /// cleared, which halts the update and the finder's target.
        /// </summary>
        void OnLoadedPlayerChanged(object sender, System.ComponentModel.PropertyChangedEventArgs args)
        {
            if (args.PropertyName != nameof(AssetCache.LoadedPlayer))
            {
                return;
            }

            var player = Singleton<AssetCache>.Instance.LoadedPlayer;
            _playerHead = player != null ? player.GetBodyPart(HumanBodyBones.Head) : null;
            _hysteresisPositionFinder.Target = _playerHead;
        }
        
        /// <summary>
        /// The chapter argument is unused; finishing any chapter change starts the per-frame
        /// follow.
        /// </summary>
        void OnChapterChangeDoneApplyUpdate(object sender, Chapter ch)
        {
            Lifecycle.OnUpdateRemove(UIFollowPositionOnUpdate);
            Lifecycle.OnUpdate(UIFollowPositionOnUpdate);
        }
        
        public override void Destroy()
        {
            // Unsubscribing before base.Destroy stops AssetCache and the lifecycle from calling
            // back into this container after it is gone.
            Singleton<AssetCache>.Instance.OnSelectedChapterChangeDone -= OnChapterChangeDoneApplyUpdate;
            Singleton<AssetCache>.Instance.PropertyChanged -= OnLoadedPlayerChanged;
            Lifecycle.OnUpdateRemove(UIFollowPositionOnUpdate);
            base.Destroy();
        }

        /// <summary>
        /// Follow head position, facing forward every frame
        /// </summary>
        private void UIFollowPositionOnUpdate()
        {
            // Depends on _playerHead being set; nothing is done until it is.
            if (_playerHead == null)
            {
                return;
            }
            // Example: head forward (0, 0, 1) and distance 3 give an offset of (0, 0, 3) for the
            // finder.
            _hysteresisPositionFinder.HeadPositionOffset = _playerHead.forward * DistanceFromHead;

            var targetPosition = _hysteresisPositionFinder.SmoothedPosition;
            
            if (_freezeHeightTrait.Value)
            {
                // With Freeze Height on, the container keeps the height it already had and only
                // moves horizontally.
                targetPosition.y = Actor.transform.position.y;
            }

            Actor.transform.position = targetPosition;
            
            // Direction from the container to the head; LookRotation turns the container's forward
            // axis toward the head.
            var targetRotation = _playerHead.transform.position - Actor.transform.position;
            
            // Lock x/y axes appropriately
            if (_lockXRotationTrait.Value)
            {
                // Zeroing y keeps the look direction horizontal: (1, 2, 0) becomes (1, 0, 0), so
                // the container does not tilt up or down.
                targetRotation.y = 0;
            }

            if (_lockYRotationTrait.Value)
            {
                // Zeroing x removes the sideways part of the direction: (1, 2, 3) becomes (0, 2,
                // 3).
                targetRotation.x = 0;
            }
            Actor.transform.rotation = Quaternion.LookRotation(targetRotation);
            
        }
    }
}
