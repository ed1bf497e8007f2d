/*
 * Fires the cause's output when the loaded player attacks while at least one of the player's
 * colliders is touching a collider under the spark's actor. The constructor subscribes to the
 * player's OnAttack event. It also puts a CompCollision on each candidate collider's game object,
 * and that component's enter and exit events keep a count of overlapping player colliders. Destroy
 * removes the same subscriptions.
 */
using System;
using ValdeDor.Common.Assets.Types.Players;
using ValdeDor.Common.Assets.Types.Sparks.Elements.Common;
using ValdeDor.Common.Assets.Types.Utilities;
using ValdeDor.Common.Utilities;
using UnityEngine;
using UnityEngine.UI.Extensions;

namespace ValdeDor.Common.Assets.Types.Sparks.Elements.Libraries.Causes
{
	[Guid("1ed1be49-a291-466e-830b-2ac6490f21e5")]
	public class CauseAttacked : Cause
	{
		/// <summary>
		/// Number of player colliders currently overlapping any of the actor's colliders; it never
		/// drops below zero.
		/// </summary>
		private int _collidingInteractors;
		
		private Player Player => Singleton<AssetCache>.Instance.LoadedPlayer;
		
		public CauseAttacked(Spark spark) : base(spark)
		{
			// The Player property re-reads the singleton each time, and here it is used without a
			// null check.
			Player.Actions.OnAttack += OnAttacked;
			foreach (var c in spark.Actor.GetCandidateComponentsInChildren<Collider>())
			{
				var component = (Component) c;
				// GetOrAddComponent reuses an existing CompCollision, so several causes on one
				// object can share one component.
				component.gameObject.GetOrAddComponent<CompCollision>().OnEnter += OnCollideEnter;
				component.gameObject.GetOrAddComponent<CompCollision>().OnExit += OnCollideExit;
			}
		}

		/// <summary>
		/// Unsubscribes when the cause is destroyed; the player's and colliders' events would keep
		/// it alive, so a finalizer would never run while they are loaded.
		/// </summary>
		public override void Destroy()
		{
			var player = Player;
			if (player != null)
			{
				player.Actions.OnAttack -= OnAttacked;
			}
			foreach (var c in ((Spark) Spark).Actor.GetCandidateComponentsInChildren<Collider>())
			{
				// TryGetComponent avoids adding a component during teardown where none was
				// attached.
				if (((Component) c).TryGetComponent<CompCollision>(out var collision))
				{
					collision.OnEnter -= OnCollideEnter;
					collision.OnExit -= OnCollideExit;
				}
			}

			base.Destroy();
		}

		private void OnAttacked(object sender, EventArgs args)
		{
			if (_collidingInteractors > 0)
			{
				InvokeOutput(Spark);
			}
		}

		private void OnCollideEnter(object sender, Collider other)
		{
			if (Player.ContainsCollider(other))
			{
				_collidingInteractors++;
			}
		}

		private void OnCollideExit(object sender, Collider other)
		{
			// The guard keeps the count at zero if an exit arrives without a matching enter.
			if (Player.ContainsCollider(other) && _collidingInteractors > 0)
			{
				_collidingInteractors--;
			}
		}
	}
}
