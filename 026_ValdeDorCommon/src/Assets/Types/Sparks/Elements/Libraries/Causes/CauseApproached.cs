/*
 * Fires the cause's output when the spark's actor moves from outside to inside a radius around a
 * target. The target is the loaded player's actor, or the actor of a chosen spark when "Player" is
 * off. The update callback registered in the constructor runs the check, and Destroy removes it.
 * The index accessors must match the order of the Param list built in the constructor. Staying
 * inside the radius does not fire again, and in one-shot mode no further checks run after the
 * first firing.
 */
using ValdeDor.Common.Architecture.Entities;
using ValdeDor.Common.Assets.Types.Sparks.Elements.Common;
using ValdeDor.Common.Assets.Types.Utilities;
using ValdeDor.Common.Utilities;
using UnityEngine;

namespace ValdeDor.Common.Assets.Types.Sparks.Elements.Libraries.Causes
{
	[Guid("c5c30c45-ae2b-485a-a53a-c5567312de88")]
	public class CauseApproached : Cause
	{
		private float Distance => GetParams()[0].GetValue<float>();
		private bool WithPlayer => GetParams()[1].GetValue<bool>();
		private Spark TargetSpark => GetParams()[2].GetValue<SparkPtr>();
		private bool UseOneShot => GetParams()[3].GetValue<bool>();

		private readonly Transform transform;
		/// <summary>
		/// Holds the inside/outside result of the last completed check, so only an
		/// outside-to-inside edge fires.
		/// </summary>
		private bool wasWithinDistance=false;
		private bool _hasFired = false;

		public CauseApproached(Spark spark) : base(spark, new Param[]
		{
			new Param<float>("Distance", 5.0f),
			new Param<bool>("Player", true),
			new Param<SparkPtr>("Spark"),
			new Param<bool>("One Shot", false)
		})
		{
			transform = spark.Actor.transform;
			Lifecycle.OnUpdate(CheckDistance);
		}

		public override void Destroy()
		{
			Lifecycle.OnUpdateRemove(CheckDistance);
			base.Destroy();
		}

		private void CheckDistance()
		{
			// The `!transform` test uses Unity's overloaded bool, which is false once the actor's
			// transform has been destroyed.
			if (IsOwnerBehaviorExecutionSuspended || !transform)
				return;
			if (_hasFired)
			{
				// In one-shot mode this returns on every later tick; if "One Shot" is turned off
				// afterwards, the flag clears and checking resumes.
				if (UseOneShot)
					return;
				_hasFired = false;
			}

			var target = GetTarget();
			// Returning here leaves wasWithinDistance unchanged, so a target that reappears
			// already inside the radius still counts as an entry edge.
			if (!target || !transform)
				return;
			// Squared lengths avoid a square root: with Distance 5 the bound is 25, and an offset
			// of (3,0,4) has sqrMagnitude 25, which is not below it, so that point counts as
			// outside.
			var isWithinDistance = (transform.position - target.position).sqrMagnitude < Distance * Distance;
			if (!wasWithinDistance && isWithinDistance)
			{
				InvokeOutput(Spark);
				if (UseOneShot)
					_hasFired = true;
			}

			// This is updated even when nothing fires, so leaving the radius re-arms the next
			// entry.
			wasWithinDistance = isWithinDistance;
		}

		private Transform GetTarget()
		{
			if (!WithPlayer)
			{
				// A null TargetSpark yields null, and the check then skips this tick.
				return TargetSpark?.Actor.transform;
			}

			return Singleton<AssetCache>.Instance.LoadedPlayer.Actor.transform;
		}
	}
}
