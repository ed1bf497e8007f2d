/*
 * Drives the interactable trait of its spark from one boolean parameter, then fires its output;
 * the trait is looked up once, in the constructor.
 */
using ValdeDor.Common.Architecture.Entities;
using ValdeDor.Common.Utilities;
using UnityEngine;

namespace ValdeDor.Common.Assets.Types.Sparks.Elements.Libraries.Effects
{
	[Guid("1fa9ae14-c46e-47b7-91ac-268157886f40")]
	public class EffectInteractable : Common.Effect
	{
		private readonly Common.Trait _trait;

		public EffectInteractable(Spark spark) : base(spark, 1, new Param<bool>())
		{
			// If the spark has no TraitInteractable, an error is logged and _trait stays null.
			// OnEffect then skips the set but still invokes the output.
			_trait = spark.GetTrait<Traits.TraitInteractable>();

			if (_trait == null)
			{
				Debug.LogError("Failed to locate TraitInteractable for Spark " + spark.Name);
			}
		}

		protected override void OnEffect(Param[] @params, ISpark invoker)
		{
			_trait?.SetValue<bool>(@params[0].GetValue<bool>());
			InvokeOutput(invoker);
		}
	}
}
