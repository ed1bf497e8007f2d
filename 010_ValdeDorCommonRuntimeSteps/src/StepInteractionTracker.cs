/*
 * Records which sparks the player has interacted with, grabbed or collided with, so step
 * conditions can be checked later. Each kind keeps two sets, one of spark Guids and one of
 * instance Guids, so a target can refer to either. TryBind hooks the player's interact and grab
 * events. ConfigureStep, called per step, hooks collision events only on the actors targeted by
 * that step's collided conditions. Clear empties the sets but leaves all subscriptions in place.
 */
namespace ValdeDor.Common.Runtime.Steps
{
    using System;
    using Assets.Types.Common;
    using Assets.Types.Players;
    using Assets.Types.Sparks;
    using Assets.Types.Utilities;
    using UnityEngine;
    using UnityEngine.UI.Extensions;
    using Utilities;

    public sealed class StepInteractionTracker
    {
        private const string LOG_PREFIX = "[StepRunner]";
        /// <summary>
        /// Raised with the spark Guid and the instance Guid, and only when an interaction adds at
        /// least one id not seen since the last Clear. Grabs and collisions never raise it.
        /// </summary>
        public event Action<Guid, Guid> OnInteractionTracked;

        private readonly StepRuntimeTargetResolver _targetResolver;
        private readonly System.Collections.Generic.HashSet<Guid> _interactedSparkGuids;
        private readonly System.Collections.Generic.HashSet<Guid> _interactedSparkInstanceGuids;
        private readonly System.Collections.Generic.HashSet<Guid> _grabbedSparkGuids;
        private readonly System.Collections.Generic.HashSet<Guid> _grabbedSparkInstanceGuids;
        private readonly System.Collections.Generic.HashSet<Guid> _collidedSparkGuids;
        private readonly System.Collections.Generic.HashSet<Guid> _collidedSparkInstanceGuids;
        /// <summary>
        /// Maps each subscribed collision component to the spark it reports for, so a collision can
        /// be credited to that spark and the component unsubscribed later.
        /// </summary>
        private readonly System.Collections.Generic.Dictionary<CompCollision, Spark> _observedCollisionSources;

        private PlayerActions _playerActions;

        public StepInteractionTracker(StepRuntimeTargetResolver targetResolver)
        {
            _targetResolver = targetResolver;
            _interactedSparkGuids = new System.Collections.Generic.HashSet<Guid>();
            _interactedSparkInstanceGuids = new System.Collections.Generic.HashSet<Guid>();
            _grabbedSparkGuids = new System.Collections.Generic.HashSet<Guid>();
            _grabbedSparkInstanceGuids = new System.Collections.Generic.HashSet<Guid>();
            _collidedSparkGuids = new System.Collections.Generic.HashSet<Guid>();
            _collidedSparkInstanceGuids = new System.Collections.Generic.HashSet<Guid>();
            _observedCollisionSources = new System.Collections.Generic.Dictionary<CompCollision, Spark>();
        }

        /// <summary>
        /// Returns false while no player or actions object is loaded, so callers can retry. Binding
        /// again to the same actions object does nothing, which avoids attaching the handlers
        /// twice. A different actions object first has the old handlers detached.
        /// </summary>
        public bool TryBind()
        {
            var player = AssetCache.Instance.LoadedPlayer;
            if (player is null)
            {
                return false;
            }

            var playerActions = player.Actions;
            if (playerActions is null)
            {
                return false;
            }

            if (ReferenceEquals(_playerActions, playerActions))
            {
                return true;
            }

            Unbind();
            _playerActions = playerActions;
            _playerActions.OnInteractOn += HandleInteractOn;
            _playerActions.OnGrabOn += HandleGrabOn;
            return true;
        }

        public void Unbind()
        {
            if (_playerActions is null)
            {
                return;
            }

            _playerActions.OnInteractOn -= HandleInteractOn;
            _playerActions.OnGrabOn -= HandleGrabOn;
            _playerActions = null;
        }

        /// <summary>
        /// Resets recorded history only; player and collision subscriptions stay as they are.
        /// </summary>
        public void Clear()
        {
            _interactedSparkGuids.Clear();
            _interactedSparkInstanceGuids.Clear();
            _grabbedSparkGuids.Clear();
            _grabbedSparkInstanceGuids.Clear();
            _collidedSparkGuids.Clear();
            _collidedSparkInstanceGuids.Clear();
        }

        /// <summary>
        /// Old collision subscriptions are dropped first, so only the current step's targets are
        /// watched. A null step, or one without graph nodes, leaves none.
        /// </summary>
        public void ConfigureStep(StepDefinition step)
        {
            UnsubscribeCollisionSources();
            if (step?.GraphNodes is null)
            {
                return;
            }

            var collisionTargetedSparks = new System.Collections.Generic.HashSet<Spark>();
            for (var nodeIndex = 0; nodeIndex < step.GraphNodes.Count; nodeIndex++)
            {
                var outcomes = step.GraphNodes[nodeIndex]?.LegacyCompletion?.LegacyOutcomes;
                if (outcomes is null)
                {
                    continue;
                }

                for (var outcomeIndex = 0; outcomeIndex < outcomes.Count; outcomeIndex++)
                {
                    var outcome = outcomes[outcomeIndex];
                    // Skips outcomes with no collided condition, targets that do not resolve to a
                    // spark with an actor, and sparks already hooked for this step, so each spark
                    // gets one handler.
                    if (outcome?.ConditionGroup is null ||
                        !RequiresCollisionTracking(outcome.ConditionGroup) ||
                        !_targetResolver.TryResolveSpark(outcome.Target, out var spark) ||
                        spark?.Actor == null ||
                        !collisionTargetedSparks.Add(spark))
                    {
                        continue;
                    }

                    var source = spark.Actor.GetOrAddComponent<CompCollision>();
                    source.OnEnter += HandleCollisionEnter;
                    _observedCollisionSources[source] = spark;
                }
            }
        }

        /// <summary>
        /// Guid.Empty never matches. A Guid reference is looked up in the spark-Guid set and an
        /// Instance reference in the instance set. Any other reference type gives false.
        /// </summary>
        public bool WasTargetInteracted(TargetRef target)
        {
            if (target.GuidId == Guid.Empty)
            {
                return false;
            }

            return target.RefType switch
            {
                RefTypes.Guid => _interactedSparkGuids.Contains(target.GuidId),
                RefTypes.Instance => _interactedSparkInstanceGuids.Contains(target.GuidId),
                _ => false,
            };
        }

        /// <summary>
        /// Same lookup rules as WasTargetInteracted, checked against the grab sets.
        /// </summary>
        public bool WasTargetGrabbed(TargetRef target)
        {
            if (target.GuidId == Guid.Empty)
            {
                return false;
            }

            return target.RefType switch
            {
                RefTypes.Guid => _grabbedSparkGuids.Contains(target.GuidId),
                RefTypes.Instance => _grabbedSparkInstanceGuids.Contains(target.GuidId),
                _ => false,
            };
        }

        /// <summary>
        /// Same lookup rules as WasTargetInteracted, checked against the collision sets.
        /// </summary>
        public bool WasTargetCollided(TargetRef target)
        {
            if (target.GuidId == Guid.Empty)
            {
                return false;
            }

            return target.RefType switch
            {
                RefTypes.Guid => _collidedSparkGuids.Contains(target.GuidId),
                RefTypes.Instance => _collidedSparkInstanceGuids.Contains(target.GuidId),
                _ => false,
            };
        }

        /// <summary>
        /// A hit that does not resolve to a spark is ignored.
        /// </summary>
        private void HandleInteractOn(object sender, Transform hit)
        {
            if (hit == null)
            {
                return;
            }

            if (!_targetResolver.TryResolveSpark(hit, out var spark))
            {
                return;
            }

            TrackSparkInteraction(spark);
        }

        private void HandleGrabOn(object sender, Transform hit)
        {
            if (hit == null)
            {
                return;
            }

            if (!_targetResolver.TryResolveSpark(hit, out var spark))
            {
                return;
            }

            TrackSparkGrab(spark);
        }

        private void HandleCollisionEnter(object sender, Collider other)
        {
            // Senders that are not an observed CompCollision are ignored. The other collider is
            // not inspected, so any contact counts for the observed spark.
            if (sender is not CompCollision source ||
                !_observedCollisionSources.TryGetValue(source, out var spark))
            {
                return;
            }

            TrackSparkCollision(spark);
        }

        private void TrackSparkInteraction(Spark spark)
        {
            if (spark is null)
            {
                return;
            }

            // HashSet.Add returns false for an id already present, so tracked is true only when at
            // least one id is new. Example: the first interaction with a spark adds both ids and
            // raises the event. A repeat adds nothing and raises nothing until Clear.
            var tracked = false;
            // Empty ids are not recorded, so a spark with only an instance Guid ends up in the
            // instance set alone.
            if (spark.Guid != Guid.Empty)
            {
                tracked |= _interactedSparkGuids.Add(spark.Guid);
            }

            if (spark.GuidInstance != Guid.Empty)
            {
                tracked |= _interactedSparkInstanceGuids.Add(spark.GuidInstance);
            }

            if (!tracked)
            {
                return;
            }

            OnInteractionTracked?.Invoke(spark.Guid, spark.GuidInstance);
        }

        private void TrackSparkGrab(Spark spark)
        {
            if (spark is null)
            {
                return;
            }

            var tracked = false;

            // Grabs record the same two ids as interactions but raise no event.
            if (spark.Guid != Guid.Empty)
            {
                tracked |= _grabbedSparkGuids.Add(spark.Guid);
            }

            if (spark.GuidInstance != Guid.Empty)
            {
                tracked |= _grabbedSparkInstanceGuids.Add(spark.GuidInstance);
            }

        }
        private void TrackSparkCollision(Spark spark)
        {
            if (spark is null)
            {
                return;
            }

            var tracked = false;

            // Collisions record the same two ids, also without an event.
            if (spark.Guid != Guid.Empty)
            {
                tracked |= _collidedSparkGuids.Add(spark.Guid);
            }

            if (spark.GuidInstance != Guid.Empty)
            {
                tracked |= _collidedSparkInstanceGuids.Add(spark.GuidInstance);
            }

        }

        private void UnsubscribeCollisionSources()
        {
            // Components destroyed since subscribing compare equal to null under Unity's rules and
            // are skipped. The map is cleared either way.
            foreach (var sourceSpark in _observedCollisionSources)
            {
                if (sourceSpark.Key != null)
                {
                    sourceSpark.Key.OnEnter -= HandleCollisionEnter;
                }
            }

            _observedCollisionSources.Clear();
        }

        /// <summary>
        /// True when any condition in the group is Collided, even if the others are of other types.
        /// </summary>
        private static bool RequiresCollisionTracking(System.Collections.Generic.List<ConditionDefinition> conditions)
        {
            for (var i = 0; i < conditions.Count; i++)
            {
                if (conditions[i].ConditionType == ConditionTypes.Collided)
                {
                    return true;
                }
            }

            return false;
        }

        [System.Diagnostics.Conditional("UNITY_EDITOR")]
        [System.Diagnostics.Conditional("DEVELOPMENT_BUILD")]
        private static void Log(string message)
        {
            LogUtility.Log($"{LOG_PREFIX} {message}");
        }

    }
}
