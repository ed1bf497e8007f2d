/*
 * Moves the loaded player back to a spawn point once a chosen threshold is crossed. A trait picks
 * the threshold: altitude below a set height, time spent with no ground below, or no ground below
 * at all. Once published, a coroutine tests the threshold every frame and calls
 * OnRespawnThresholdReached. A separate update handler accumulates falling time, which only the
 * FallTime check reads. The Threshold Type setter shows whichever numeric trait applies.
 */
using System.Collections;
using ValdeDor.Common.Architecture.Entities;
using ValdeDor.Common.Assets.Types.Players;
using ValdeDor.Common.Assets.Types.Sparks.Elements.Libraries.Traits;
using ValdeDor.Common.Assets.Types.Utilities;
using ValdeDor.Common.Utilities;
using UnityEngine;

namespace ValdeDor.Common.Assets.Types.Sparks.Configs
{
    public class Respawn : Config
    {
        /// <summary>
        /// Read on every check; both the update handler and the coroutine skip their work while
        /// this is null.
        /// </summary>
        private static Player TrackedPlayer => Singleton<AssetCache>.Instance.LoadedPlayer;

        private Coroutine _respawnCheckCoroutine;
        private RespawnType _respawnType;
        private TraitAnonymous<float> _traitThresholdDistance;
        private TraitAnonymous<float> _traitThresholdFallTime;
        /// <summary>
        /// Seconds in a row with no ground hit beneath the player; reset to zero as soon as ground
        /// is found.
        /// </summary>
        private float _timeSpentFalling;
        
        protected override void Initialize()
        {
            base.Initialize();
            IsDeletable = false;
            
            EnforceMutualExclusivity<Respawn>();

            AddRespawnThresholdTraits();
            
            // The check coroutine starts only after publishing; its handle is kept so DeInitialize
            // and Destroy can stop it.
            WhenPublished(() => { _respawnCheckCoroutine = Lifecycle.StartCoroutine(CheckForRespawn()); });
            
            Lifecycle.OnUpdate(OnUpdate);
        }

        protected override void DeInitialize()
        {
            Lifecycle.OnUpdateRemove(OnUpdate);
            Lifecycle.StopCoroutine(_respawnCheckCoroutine);
        }
        
        private void OnUpdate()
        {
            // Falling time is tracked only in FallTime mode, so after a mode switch the last value
            // stays until FallTime is chosen again.
            if (_respawnType != RespawnType.FallTime || TrackedPlayer == null)
                return;

            // Detect whether the player is above the ground.
            var isOverGround = Physics.Raycast(TrackedPlayer.Actor.transform.position, -TrackedPlayer.Actor.transform.up, 150.0f);
            
            if (!isOverGround)
            {
                // Accumulates this frame's length; at 50 fps a 2.5 second threshold is passed
                // after roughly 125 frames.
                _timeSpentFalling += Time.deltaTime;
                return;
            }
            
            _timeSpentFalling = 0;
        }
        
        public override void Destroy()
        {
            base.Destroy();
            
            Lifecycle.StopCoroutine(_respawnCheckCoroutine);
        }

        protected virtual void AddRespawnThresholdTraits()
        {
            // Threshold Type reads and writes _respawnType through SetRespawnType and defaults to
            // Distance.
            AddTrait(typeof(Respawn),
                new TraitAnonymous<RespawnType>("Threshold Type",
                    () => _respawnType,
                    SetRespawnType,
                    RespawnType.Distance));
            
            // Distance mode compares the player's world y position with this value, so -25
            // triggers a respawn below y = -25.
            _traitThresholdDistance = new TraitAnonymous<float>("Altitude Threshold", -25.0f)
            {
                IsVisible = true
            };
            AddTrait(typeof(Respawn), _traitThresholdDistance);
            
            // Hidden at first because Distance is the default type.
            _traitThresholdFallTime = new TraitAnonymous<float>("Time Spent Falling", 2.5f)
            {
                IsVisible = false
            };
            AddTrait(typeof(Respawn), _traitThresholdFallTime);
        }
        
        private void SetRespawnType(RespawnType value)
        {
            if (_respawnType == value)
                return;
            
            _respawnType = value;

            // At most one numeric trait is visible at a time; Raycast shows neither, since it uses
            // no threshold value.
            _traitThresholdDistance.IsVisible = _respawnType == RespawnType.Distance;
            _traitThresholdFallTime.IsVisible = _respawnType == RespawnType.FallTime;
        }
        
        private IEnumerator CheckForRespawn()
        {
            while (true)
            {
                // Check the respawn threshold values to determine if the player has fallen below
                // a certain altitude
                if (TrackedPlayer != null && CheckForRespawnThreshold())
                    OnRespawnThresholdReached();
                
                yield return null;
            }
        }

        protected virtual bool CheckForRespawnThreshold()
        {
            switch (_respawnType)
            {
                case RespawnType.Distance:
                    return TrackedPlayer.Actor.transform.position.y < _traitThresholdDistance.Value;
                case RespawnType.FallTime:
                    return _timeSpentFalling > _traitThresholdFallTime.Value;
                case RespawnType.Raycast:
                    // Fires as soon as nothing is hit straight down from the player, with no time
                    // allowance, unlike FallTime.
                    return !Physics.Raycast(TrackedPlayer.Actor.transform.position, -TrackedPlayer.Actor.transform.up, 150.0f);
                default:
                    Debug.LogWarning($"Invalid threshold for {nameof(Respawn)}: {_respawnType}");
                    return false;
            }
        }
        
        protected virtual void OnRespawnThresholdReached()
        {
            Assets.Utilities.PlayerMovementUtilities.MovePlayerToSpawnPoint(null);
        }
        
        private enum RespawnType
        {
            Distance,
            FallTime,
            Raycast,
        }
    }
}
