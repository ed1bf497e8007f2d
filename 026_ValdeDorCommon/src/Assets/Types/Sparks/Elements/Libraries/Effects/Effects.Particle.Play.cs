/*
 * Starts every particle system found under the Spark's actor when the effect is triggered, then
 * completes at once. When the behavior run can be cancelled, the effect remembers which systems
 * were idle at trigger time and registers a callback on the token that stops and clears those
 * systems. Only the most recent trigger's registration is kept, and Destroy removes it.
 */
using UnityEngine;
using ValdeDor.Common.Architecture.Behaviors;
using ValdeDor.Common.Architecture.Entities;
using ValdeDor.Common.Utilities;
using ValdeDor.Common.Assets.Types.Sparks.Elements.Common;
using System.Linq;

namespace ValdeDor.Common.Assets.Types.Sparks.Elements.Libraries.Effects
{
	[Guid("80cbab70-730b-4c1c-bbd8-7d4d9a96cf7d")]
	public class EffectParticlesPlay : Effect
	{
		/// <summary>
		/// Offered only for Sparks whose actor has at least one candidate particle system.
		/// </summary>
		public static bool IsValid(Spark spark) => spark != null && spark.Actor.GetCandidateComponentsInChildren<ParticleSystem>().Any();
		readonly ParticleSystem[] _particles = new ParticleSystem[] { };
		private readonly System.Collections.Generic.HashSet<ParticleSystem> _sessionParticles = new();
		private System.Threading.CancellationTokenRegistration _cancellationRegistration;

		public EffectParticlesPlay(Spark spark) : base(spark, 1)
		{
			_particles = spark.Actor.GetCandidateComponentsInChildren<ParticleSystem>();
		}

		protected override void OnEffect(Param[] @params, ISpark invoker)
		{
			var executionToken = BehaviorExecutionSession.CaptureToken();
			if (executionToken.IsCancellationRequested) return;

			// Systems that were already playing are not recorded, so cancelling stops only what
			// this trigger started.
			if (executionToken.CanBeCanceled)
			{
				foreach (var root in _particles)
				{
					foreach (var particle in root.GetComponentsInChildren<ParticleSystem>(true))
					{
						if (!particle.isPlaying)
							_sessionParticles.Add(particle);
					}
				}

				// The previous registration is disposed first, so only the latest run's
				// cancellation stops particles.
				_cancellationRegistration.Dispose();
				_cancellationRegistration = executionToken.Register(CancelParticles);
			}

			for (int i = 0; i < _particles.Length; i++)
			{
				_particles[i].Play();
			}

			InvokeOutput(invoker, executionToken, (int)Output.Completed);
		}

		/// <summary>
		/// Runs when the captured token is cancelled and empties the recorded set after stopping
		/// it.
		/// </summary>
		private void CancelParticles()
		{
			foreach (var particle in _sessionParticles)
			{
				// Unity's null check also skips systems destroyed since the trigger.
				if (particle == null) continue;
				var main = particle.main;
				var stopAction = main.stopAction;

				try
				{
					// Stop actions are turned off during the stop and restored in finally, so the
					// system's configured stop action does not fire on cancellation.
					main.stopAction = ParticleSystemStopAction.None;
					particle.Stop(false, ParticleSystemStopBehavior.StopEmittingAndClear);
				}
				finally
				{
					if (particle != null)
						main.stopAction = stopAction;
				}
			}
			_sessionParticles.Clear();
		}

		public override void Destroy()
		{
			_cancellationRegistration.Dispose();
			_sessionParticles.Clear();
			base.Destroy();
		}
	}
}
