/*
 * Sets the grabbable and collidable traits of its own spark from two boolean parameters, then
 * passes control on to its output.
 */
using System;
using ValdeDor.Common.Architecture.Entities;
using ValdeDor.Common.Utilities;

namespace ValdeDor.Common.Assets.Types.Sparks.Elements.Libraries.Effects
{
	[Deprecated("")]
	[Guid("66d7fdf9-91a3-465f-b5dd-3eed6fef7580")]
	public class EffectDeprecatedModify : Common.Effect
	{
		private readonly Spark _spark;

		public EffectDeprecatedModify(Spark spark) : base(spark, 1,
			new Param<bool>("Is Grabbable"),
			new Param<bool>("Blocks Movement", true, new string[] { "Is Collidable" }))
		{
			_spark = spark;
		}

		/// <summary>
		/// Walks every trait of the spark and matches on exact runtime type, so a subclass of
		/// either trait type is not touched. Param 0 goes to each TraitGrabbable and param 1 to
		/// each TraitCollidable. A spark with neither trait still reaches InvokeOutput.
		/// </summary>
		protected override void OnEffect(Param[] @params, ISpark invoker)
		{
			foreach (var trait in _spark.Traits)
			{
				var type = trait.GetType();

				if (type == typeof(Traits.TraitGrabbable))
				{
					trait.SetValue<bool>(@params[0].GetValue<bool>());
				}
				else if (type == typeof(Traits.TraitCollidable))
				{
					trait.SetValue<bool>(@params[1].GetValue<bool>());
				}
			}

			InvokeOutput(invoker);
		}
	}
}
