/*
 * Shows the Label of a bound ILabel in a TMP text, reading it on Bind and again on each Poll.
 */
namespace ValdeDor.Common.Utilities.UI.ParamControls
{
	using Binding;
	using TMPro;
	using UnityEngine;
	using UnityEngine.EventSystems;
	using UnityEngine.UI;

	/// <summary>
	/// Displays a label for a given <see cref="ILabel"/> instance.
	/// </summary>
	public class LabelDisplay : UIBehaviour, IBind<ILabel>, IPoll
	{
		[SerializeField]
		private TMP_Text text = default;

		protected override void Awake()
		{
			base.Awake();
			// Falls back to adding a TextMeshProUGUI on this object when no text component is
			// assigned.
			if (!this.text) {
				this.text = this.gameObject.AddComponent<TextMeshProUGUI>();
			}
		}

		public ILabel Target { get; private set; }

		public void Bind(ILabel target)
		{
			this.Unbind();

			// A null target leaves the display unbound and the text unchanged.
			if (target == null) {
				return;
			}

			this.Target = target;
			this.Poll();
		}

		public void Unbind()
		{
			if (this.Target == null) {
				return;
			}

			this.Target = null;
		}

		public void Poll()
		{
			this.text.text = this.Target.Label;
		}
	}
}
