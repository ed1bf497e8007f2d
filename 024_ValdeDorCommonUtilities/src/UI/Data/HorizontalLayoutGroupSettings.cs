/*
 * Captures every layout option of a HorizontalLayoutGroup and assigns them back in Load: padding,
 * spacing, alignment, reverse order, and the child control, child scale and force-expand flags for
 * each axis. Each method casts with as, so a component of another type makes the cast null and the
 * first member access throws.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

namespace ValdeDor.Common.Utilities.UI.Data
{
	[Serializable]
	public class HorizontalLayoutGroupSettings : IComponentSettings
	{
		public RectOffset padding;
		public float spacing;
		public TextAnchor childAlignment;
		public bool reverseArrangement;
		public bool childControlWidth;
        public bool childControlHeight;
		public bool childScaleWidth;
		public bool childScaleHeight;
        public bool childForceExpandWidth;
        public bool childForceExpandHeight;

        public Type Type => typeof(HorizontalLayoutGroup);

        public void Save(Component comp)
		{
			var hLG = comp as HorizontalLayoutGroup;
			padding = hLG.padding;
			spacing = hLG.spacing;
			childAlignment = hLG.childAlignment;
			// reverseArrangement makes the group lay out its children starting from the last
			// child.
			reverseArrangement = hLG.reverseArrangement;
			childControlWidth = hLG.childControlWidth;
			childControlHeight = hLG.childControlHeight;
			childScaleWidth = hLG.childScaleWidth;
			childScaleHeight = hLG.childScaleHeight;
            childForceExpandWidth = hLG.childForceExpandWidth;
            childForceExpandHeight = hLG.childForceExpandHeight;
        }

		/// <summary>
		/// Load writes all ten fields that Save read, so a group that is saved and reloaded keeps
		/// every captured option.
		/// </summary>
		public void Load(Component comp)
		{
			(comp as HorizontalLayoutGroup).padding = padding;
			(comp as HorizontalLayoutGroup).spacing = spacing;
			(comp as HorizontalLayoutGroup).childAlignment = childAlignment;
			(comp as HorizontalLayoutGroup).reverseArrangement = reverseArrangement;
			(comp as HorizontalLayoutGroup).childControlWidth = childControlWidth;
			(comp as HorizontalLayoutGroup).childControlHeight = childControlHeight;
			(comp as HorizontalLayoutGroup).childScaleWidth = childScaleWidth;
			(comp as HorizontalLayoutGroup).childScaleHeight = childScaleHeight;
			(comp as HorizontalLayoutGroup).childForceExpandWidth = childForceExpandWidth;
			(comp as HorizontalLayoutGroup).childForceExpandHeight = childForceExpandHeight;
        }
	}
}
