/*
 * Drives the visible trait of its spark from one boolean parameter, then fires its output; the
 * trait is looked up once, in the constructor.
 */
using ValdeDor.Common.Architecture.Entities;
using ValdeDor.Common.Utilities;
using UnityEngine;

namespace ValdeDor.Common.Assets.Types.Sparks.Elements.Libraries.Effects
{
	[Guid("5eae1c44-4dd1-4455-b0fc-06d8e5a65997")]
	public class EffectVisible : Common.Effect
	{
		private readonly Common.Trait _trait;

		public EffectVisible(Spark spark) : base(spark, 1, new Param<bool>())
		{
			// If the spark has no TraitVisible, an error is logged and _trait stays null. OnEffect
			// then skips the set but still invokes the output.
			_trait = spark.GetTrait<Traits.TraitVisible>();

			if (_trait == null)
			{
				Debug.LogError("Failed to locate TraitVisible for Spark " + spark.Name);
			}
		}

		protected override void OnEffect(Param[] @params, ISpark invoker)
		{
			_trait?.SetValue<bool>(@params[0].GetValue<bool>());
			InvokeOutput(invoker);
		}
	}
}
