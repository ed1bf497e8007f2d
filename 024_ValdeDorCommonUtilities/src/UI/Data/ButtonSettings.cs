/*
 * Records where a Button's target graphic sits under the button as a relative path, and on load
 * resolves that path to reassign the graphic.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

namespace ValdeDor.Common.Utilities.UI.Data
{
	public class ButtonSettings : IComponentSettings
	{
		public string pathToGraphic;

        public Type Type => typeof(Button);

        public void Save(Component component)
		{
			var button = component as Button;

			if (button.targetGraphic.transform.EnsureObjectIsChild(button.transform, out var path))
			{
				pathToGraphic = path;
			}
		}

		public void Load(Component component)
		{
			var button = component as Button;

			Transform t = null;
			// An empty path means the graphic is on the button's own object. Null means nothing
			// was saved, so t stays null and the current target is left as it is.
			if (pathToGraphic == string.Empty)
				t = component.transform;
			else if (pathToGraphic != null)
				t = component.transform.Find(pathToGraphic);

			if (t != null)
				button.targetGraphic = t.GetComponent<Graphic>();
		}
	}
}
