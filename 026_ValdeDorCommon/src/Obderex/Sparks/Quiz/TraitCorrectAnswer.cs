/*
 * Keeps a DynamicEnum whose display names mirror the number of entries in a string list,
 * rebuilding "Option:1" to "Option:n" whenever that list reports a collection change. Every
 * instance reports the same fixed Guid.
 */
using System;
using ValdeDor.Common.Assets.Types.Sparks;
using ValdeDor.Common.Assets.Types.Sparks.Elements.Libraries.Traits;
using ValdeDor.Common.Utilities;
using UnityEngine;

namespace Obderex.Sparks.Quiz 
{
    public class TraitCorrectAnswer : TraitAnonymous<DynamicEnum>
	{
		#region Members Variables
		const string TRAIT_NAME = "Correct Answer";

		private readonly Spark _spark;

		private TraitList<string> _options;

		#endregion


		#region Constructor
		public TraitCorrectAnswer(Spark spark, TraitList<string> options, DynamicEnum val = null)
		   : base(TRAIT_NAME, val)
		{
			Debug.Log($"Setting Up TraitCorrectAnswer");

			_spark = spark;
			_value = new DynamicEnum();
			_options = options;
			// The names stay empty until the first change notification, because nothing fills them
			// at construction.
			_options.OnCollectionChanged += OnOptionsUpdated;
		}

		#endregion

		#region Public Methods
		private void OnOptionsUpdated()
		{
			if(_value?.DisplayNames == null)
			{
                Debug.LogWarning($"Can't update options");
                return;
            }


            Debug.Log($"Trying to update options display");
			// Cleared and rebuilt rather than patched, so removals shrink the list; three options
			// give "Option:1", "Option:2", "Option:3".
			_value.DisplayNames.Clear();
			for (int i = 0; i < _options.Count; i++)
			{
				_value.DisplayNames.Add($"Option:{i + 1}");
			}
		}
		#endregion

		#region Properties
		public override Guid Guid => new Guid("70fc45f0-b959-4d49-bad7-e8c962de1a55");

		#endregion

		#region Traits

		protected override DynamicEnum OnGet()
		{
			return _value;
		}

        protected override void OnSet(DynamicEnum value)
		{
			_value = value;
        }

		#endregion
	}
}
