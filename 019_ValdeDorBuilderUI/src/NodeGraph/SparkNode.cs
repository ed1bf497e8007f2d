/*
 * Displays a spark as a graph node. The spark's name is bound two-way to the label, and the spark
 * is passed to the selection effect, which marks the node while it is selected.
 */
using ValdeDor.Common.Assets.Types.Sparks;
using ValdeDor.Common.Assets.Types.Utilities;
using ValdeDor.Common.Utilities;
using ValdeDor.Common.Utilities.UI.UGUIWrappers;
using ValdeDor.Builder.UI.BindableAssets;
using UnityEngine;

namespace ValdeDor.Builder.UI.NodeGraph {
[RequireComponent(typeof(SparkNodeSelectionEffect))]
public class SparkNode : Node {
	[SerializeField]
	private Text nodeLabel;

	/// <summary>
	/// Identity conversions both ways, so editing the label renames the spark and renaming the
	/// spark updates the label.
	/// </summary>
	PropertyBond2Way<Spark, string, Text, string> nameBond = new PropertyBond2Way<Spark, string, Text, string>(nameof(Spark.NameInstance), nameof(Text.Value), s => s, s => s );

	private SparkNodeSelectionEffect selectionEffect;

	protected override void Awake() {
		base.Awake();
		selectionEffect = GetComponent<SparkNodeSelectionEffect>();
	}

	protected override void Init() {
		base.Init();

		Check.Dependency(this, nodeLabel);
	}

	/// <summary>
	/// Only BindableSpark targets are bound. Any other target leaves the label and the effect
	/// untouched.
	/// </summary>
	protected override void InnerBind() {
		var sparkBinding = Target as BindableSpark;
		if(sparkBinding != null) {
			nameBond.Bind((sparkBinding.Target, nodeLabel));
			selectionEffect.Init(sparkBinding.Target);
		}
	}

	protected override void InnerUnbind() {
		// The name bond is released before base unbinding runs.
		nameBond.Dispose();
		base.InnerUnbind();
	}
}
}
