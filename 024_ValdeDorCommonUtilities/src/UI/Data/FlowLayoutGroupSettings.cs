/*
 * Captures a FlowLayoutGroup's padding, alignment, X and Y spacing, expansion flags, inverted
 * child order and start axis, and Load applies them back. Padding is read into and written from
 * paddingValue. The RectOffset padding field is marked obsolete and is neither read nor written
 * here, so it keeps whatever a serializer put into it.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.UI.Extensions;

namespace ValdeDor.Common.Utilities.UI.Data
{
	[Serializable]
	public class FlowLayoutGroupSettings : IComponentSettings
	{
		[Obsolete] public RectOffset padding;
		public Padding paddingValue;
		public TextAnchor childAlignment;
		public float spacingX;
		public float spacingY;
		public bool expandHorizontalSpacing;
		public bool childForceExpandWidth;
		public bool childForceExpandHeight;
		public bool invertOrder;
		public FlowLayoutGroup.Axis axis;

		public Type Type => typeof(FlowLayoutGroup);

		public void Save(Component component)
		{
			var vLDir = component as FlowLayoutGroup;
			// The group's padding is assigned directly to a Padding field, and Load assigns
			// paddingValue back the same way.
			paddingValue = vLDir.padding;
			childAlignment = vLDir.childAlignment;
			spacingX = vLDir.SpacingX;
			spacingY = vLDir.SpacingY;
			expandHorizontalSpacing = vLDir.ExpandHorizontalSpacing;
			childForceExpandWidth = vLDir.ChildForceExpandWidth;
			childForceExpandHeight = vLDir.ChildForceExpandHeight;
			invertOrder = vLDir.invertOrder;
			// The field is named axis, but it holds the group's startAxis.
			axis = vLDir.startAxis;
		}

		public void Load(Component component)
		{
			(component as FlowLayoutGroup).padding = paddingValue;
			(component as FlowLayoutGroup).childAlignment = childAlignment;
			(component as FlowLayoutGroup).SpacingX = spacingX;
			(component as FlowLayoutGroup).SpacingY = spacingY;
			(component as FlowLayoutGroup).ExpandHorizontalSpacing = expandHorizontalSpacing;
			(component as FlowLayoutGroup).ChildForceExpandWidth = childForceExpandWidth;
			(component as FlowLayoutGroup).ChildForceExpandHeight = childForceExpandHeight;
			(component as FlowLayoutGroup).invertOrder = invertOrder;
			(component as FlowLayoutGroup).startAxis = axis;
		}
	}
}
