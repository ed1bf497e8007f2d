/*
 * Edits a string parameter in a TMP input field whose height a toggle switches between a collapsed
 * and an expanded size. Each toggle change, and Start, runs SetInputHeight. It rotates an arrow,
 * resizes resizeTransform around its centre, then asks the required Shrinkwrap component to lay
 * out again. Text changes are exposed as the input field's own onValueChanged, so each edit raises
 * UIValueChanged.
 */
using ValdeDor.Common.Utilities.UI.Binding;
using ValdeDor.Common.Utilities.UI.Layout;
using System;
using System.Collections;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace ValdeDor.Common.Utilities.UI.ParamControls
{
	[RequireComponent(typeof(Shrinkwrap))]
	public class ExpandableTextInputControl : ParamControl<string>
	{
		//===serialized
		[SerializeField]
		private TMP_InputField input;
		[SerializeField]
		private RectTransform resizeTransform;
		[SerializeField]
		private float collapsedHeight = 25f;
		[SerializeField]
		private float expandedHeight = 100f;
		[SerializeField]
		private Toggle toggle;
		[SerializeField]
		private RectTransform arrowRT;
		[SerializeField]
		private float arrowCollapsedAngle;
		[SerializeField]
		private float arrowExpandedAngle = 180f;
		//===public
		public override UnityEvent<string> UIValueChanged { get { return input.onValueChanged; } }
		//===private
		private Shrinkwrap shrinkwrap;

		//==============================================================================
		//== Unity Methods

		protected override void Awake()
		{
			base.Awake();

			Check.Dependency(this, resizeTransform);
			Check.Dependency(this, arrowRT);

			toggle.onValueChanged.AddListener(SetInputHeight);
			shrinkwrap = GetComponent<Shrinkwrap>();
		}

		protected override void Start()
		{
			base.Start();
			PerformLayout();
		}

		//==============================================================================
		//== ParamControl Methods

		protected override void UpdateUI(object sender, EventArgs args)
		{
			input.SetTextWithoutNotify(Target.GetValue<string>());
		}

		//==============================================================================
		//== Events

		public void PerformLayout(object sender, EventArgs args)
		{
			PerformLayout();
		}

		/// <summary>
		/// The EventArgs overload lets layout be hooked to events of that signature. Both overloads
		/// apply the toggle's current state.
		/// </summary>
		public void PerformLayout() { SetInputHeight(toggle.isOn); }

		private void SetInputHeight(bool value)
		{
			// Only the z angle of the world rotation is replaced; x and y are kept.
			Vector3 arrowAngles = arrowRT.rotation.eulerAngles;
			arrowAngles.z = value ? arrowExpandedAngle : arrowCollapsedAngle;
			arrowRT.rotation = Quaternion.Euler(arrowAngles);

			float height = value ? expandedHeight : collapsedHeight;
			// Centre and width stay fixed and only the half-height changes, so the rect grows
			// equally up and down. Expanding to 100 sets extents.y to 50 around the same centre.
			Rectangle rect = UIHelper.GetParentSpaceRect(resizeTransform);
			var extents = (Vector2)rect.Extents;
			extents.y = height / 2f;
			rect = Rectangle.CenterExtents(rect.Center, extents);
			UIHelper.SetParentSpaceRect(resizeTransform, rect);

			shrinkwrap.PerformLayout();
		}

		//==============================================================================
		//== IKeywordContainer Methods

		public override IEnumerable<string> GetKeywords()
		{
			foreach (var keyword in base.GetKeywords()) yield return keyword;
			if (Target == null) yield break;
			// The current text itself is offered as a keyword.
			yield return Target.GetValue<string>();
		}
	}
}
