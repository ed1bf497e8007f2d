/*
 * Fires output when the spark's actor collides with a chosen target. The target can be another
 * spark's colliders, or any collider when no spark is set. It can also be the player's trigger
 * colliders, optionally narrowed to the left or right hand. Enter and exit detection are switched
 * on separately. Every match goes through InvokeCollision, which applies a time threshold and the
 * one-shot latch. The update callback shows or hides the dependent params and clears the one-shot
 * latch outside play mode or while a chapter is loading.
 */
using System.Linq;
using ValdeDor.Common.Architecture.Entities;
using ValdeDor.Common.Assets.Types.Players;
using ValdeDor.Common.Assets.Types.Sparks.Elements.Common;
using ValdeDor.Common.Assets.Types.Sparks.Elements.Libraries.Causes;
using ValdeDor.Common.Assets.Types.Utilities;
using ValdeDor.Common.Utilities;
using UnityEngine;
using UnityEngine.UI.Extensions;

namespace ValdeDor.Common.Assets.Types.Sparks.Elements.Libraries.Causes
{
	[Guid("97a2ad5c-7057-45d3-b716-1fb3182ed227")]
	public class CauseCollided : Cause
	{
		private GameObject Actor;
		/// <summary>
		/// Stamped on every attempt that passes the threshold, including attempts that the one-shot
		/// latch then suppresses.
		/// </summary>
		private float _lastCollisionTime;
		private bool _hasInvokedCollision;
		private Player Player => Singleton<AssetCache>.Instance.LoadedPlayer;
		private bool IsOneShot => GetParams()[0].GetValue<bool>();
		private bool IsOnEnter => GetParams()[1].GetValue<bool>();
		private bool IsOnExit => GetParams()[2].GetValue<bool>();
		private bool IsWithSpark => GetParams()[3].GetValue<bool>();
		private bool IsWithPlayer => GetParams()[4].GetValue<bool>();
		private Spark TargetSpark => GetParams()[5].GetValue<SparkPtr>();
		private bool IsWithPlayerLeftHand => GetParams()[6].GetValue<bool>();
		private bool IsWithPlayerRightHand => GetParams()[7].GetValue<bool>();
		private float RepeatThreshold => GetParams()[8].GetValue<float>();

		public CauseCollided(Spark spark) : base(spark, new Param[]
		{
			new Param<bool>("One Shot", false, "Only detect the first collision?\nThis is only valid while playing."),
			new Param<bool>("On Enter", true, "Detect when objects first collide?"),
			new Param<bool>("On Exit", false, "Detect when objects stop colliding?"),
			new Param<bool>("With Spark", false, "Detect collisions with another Spark?"),
			new Param<bool>("With Player", true, "Detect collisions with the Player?"),
			new Param<SparkPtr>("Spark", (Spark) null, "Spark with which collisions should be detected"),
			new Param<bool>("Left Hand", false, "Detect collisions with Player's left hand?"),
			new Param<bool>("Right Hand", false, "Detect collisions with Player's right hand?"),
			new Param<float>("Threshold", 0.1f, "Ignore duplicate collisions within this threshold.")
		})
		{
			Actor = spark.Actor;
			
				// Only the actor's own CompCollision is used, not the colliders on its children.
				Actor.GetOrAddComponent<CompCollision>().OnEnter += OnCollideEnter;
				Actor.GetOrAddComponent<CompCollision>().OnExit += OnCollideExit;
			
			Lifecycle.OnUpdate(OnUpdate);
		}

		private void OnCollideEnter(object sender, Collider other)
		{
			if (!IsOnEnter)
				return;
			if (IsWithSpark)
			{
				// "With Spark" and the player checks are tested independently. A collider that
				// matches both calls InvokeCollision twice in the same frame, and with a positive
				// threshold the second call is dropped.
				if (TargetSpark == null || TargetSpark.Actor.GetCandidateComponentsInChildren<Collider>().Any(x => x == other))
				{
					InvokeCollision();
				}
			}

			// TriggerColliders pairs a collider with a body bone. The hand flags narrow the match
			// only in XR: outside XR, or with both hand flags off, any player trigger collider
			// counts, even when "Left Hand" is on.
			if ((IsWithPlayer || IsWithPlayerLeftHand || IsWithPlayerRightHand) && Player.TriggerColliders.Any(x =>
				    x.Item1 == other && (!IsWithPlayerLeftHand && !IsWithPlayerRightHand ||
				                         !ValdeDor.Common.Utilities.Singleton<StateData>.Instance.IsInXR ||
				                         (IsWithPlayerLeftHand && x.Item2 == HumanBodyBones.LeftHand) ||
				                         (IsWithPlayerRightHand && x.Item2 == HumanBodyBones.RightHand))))
			{
				InvokeCollision();
			}
		}

		private void OnCollideExit(object sender, Collider other)
		{
			if (!IsOnExit)
				return;
			if (IsWithSpark)
			{
				if (TargetSpark == null || TargetSpark.Actor.GetCandidateComponentsInChildren<Collider>().Any(x => x == other))
				{
					InvokeCollision();
				}
			}

			// On exit, "With Player" accepts any player collider, and the hand flags narrow the
			// match only when it is off. The XR state is not consulted here.
			if ((IsWithPlayer || IsWithPlayerLeftHand || IsWithPlayerRightHand) && Player.TriggerColliders.Any(x =>
				    x.Item1 == other && (IsWithPlayer ||
				                         (IsWithPlayerLeftHand && x.Item2 == HumanBodyBones.LeftHand) ||
				                         (IsWithPlayerRightHand && x.Item2 == HumanBodyBones.RightHand))))
			{
				InvokeCollision();
			}
		}

		private void InvokeCollision()
		{
			// With Threshold 0.1 and a hit at 2.00, a hit at 2.05 is dropped without moving the
			// stamp, and a hit at 2.12 is accepted.
			if (Time.time < _lastCollisionTime + RepeatThreshold)
				return;
			_lastCollisionTime = Time.time;
			if (IsOneShot && _hasInvokedCollision)
				return;
			InvokeOutput(Spark);
			_hasInvokedCollision = true;
		}

		private void OnUpdate()
		{
			// Params 5 to 7 are the target spark and the two hands; the hand options show only
			// when "With Player" is on.
			GetParams()[5].IsVisible = IsWithSpark;
			GetParams()[6].IsVisible = IsWithPlayer;
			GetParams()[7].IsVisible = IsWithPlayer;
			// Resetting here makes "One Shot" apply once per play session or chapter load,
			// matching its tooltip.
			if (!Singleton<StateData>.Instance.PlayModeActive ||
			    Singleton<AssetCache>.Instance.IsLoadingChapter)
			{
				_hasInvokedCollision = false;
			}
		}
	}
}
