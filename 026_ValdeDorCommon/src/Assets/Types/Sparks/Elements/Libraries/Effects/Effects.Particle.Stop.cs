/*
 * Stops each particle system found under the Spark's actor when the effect is constructed, then
 * fires Completed straight away. No execution token is captured, so nothing is tracked or undone
 * afterwards.
 */
using UnityEngine;
using ValdeDor.Common.Architecture.Entities;
using ValdeDor.Common.Utilities;
using ValdeDor.Common.Assets.Types.Sparks.Elements.Common;
using System.Linq;

namespace ValdeDor.Common.Assets.Types.Sparks.Elements.Libraries.Effects
{
	[Guid("c0acd5c5-87c3-4875-abd6-3b447cad849c")]
	public class EffectParticlesStop : Effect
	{
		public static bool IsValid(Spark spark) => spark != null && spark.Actor.GetCandidateComponentsInChildren<ParticleSystem>().Any();

		readonly ParticleSystem[] _particles = new ParticleSystem[] { };

		public EffectParticlesStop(Spark spark) : base(spark, 1)
		{
			_particles = spark.Actor.GetCandidateComponentsInChildren<ParticleSystem>();
		}

		protected override void OnEffect(Param[] @params, ISpark invoker)
		{
			for (int i = 0; i < _particles.Length; i++)
			{
				_particles[i].Stop();
			}

			InvokeOutput(invoker, (int)Output.Completed);
		}
	}
}
