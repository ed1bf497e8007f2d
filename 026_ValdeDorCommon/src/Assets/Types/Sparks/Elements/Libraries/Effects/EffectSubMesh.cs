/*
 * Shows or hides one renderer under the spark's actor. The renderer is picked from a dropdown
 * filled with renderer names when the effect is built. IsValid reports whether the actor has any
 * renderer at all. OnEffect sets the chosen renderer's enabled flag from "Visible" and then
 * invokes the output.
 */
using System.Collections.Generic;
using System.Linq;
using ValdeDor.Common.Architecture.Entities;
using ValdeDor.Common.Assets.Types.Sparks.Elements.Common;
using ValdeDor.Common.Utilities;
using UnityEngine;

namespace ValdeDor.Common.Assets.Types.Sparks.Elements.Libraries.Effects
{
    [Guid("4F50876C-503B-4A8D-BD6F-64658AF8FFB9")]
    public class EffectSubMesh : Effect
    {
	    private readonly Spark _spark;
	    private Renderer[] _renderers;

	    public static bool IsValid(Spark spark)
	    {
		    return spark != null && spark.Actor.GetCandidateComponentsInChildren<Renderer>().Any();
	    }

	    public EffectSubMesh(Spark spark)
		    : base(spark, 1,
			    new Param<DynamicEnum>("SubMesh", new DynamicEnum()),
			    new Param<bool>("Visible"))
	    {
		    _spark = spark;
		    // The renderer list is captured once, and the dropdown index refers to positions in
		    // this array.
		    _renderers = _spark.Actor.GetCandidateComponentsInChildren<Renderer>();
		    if (_renderers?.Length > 0)
		    {
			    var displayList = new List<string>();
			    foreach (var mesh in _renderers)
			    {
				    displayList.Add(mesh.name);
			    }

			    // The names are appended in array order, so duplicate names remain distinct
			    // entries by position.
			    GetParams()[0].GetValue<DynamicEnum>().DisplayNames.AddRange(displayList);
		    }

		    IsInitialized = true;
	    }

	    protected override void OnEffect(Param[] @params, ISpark invoker)
	    {
		    // Reads the element's own params rather than the @params argument.
		    var index = GetParams()[0].GetValue<DynamicEnum>().CurrentIndex;
		    _renderers[index].enabled = GetParams()[1].GetValue<bool>();
		    InvokeOutput(invoker);
	    }
    }
}
