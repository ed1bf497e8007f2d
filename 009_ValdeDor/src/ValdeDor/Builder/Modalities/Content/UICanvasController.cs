using UnityEngine;
using UnityEngine.UI;

namespace ValdeDor.Builder.Modalities.Content
{
	public class UICanvasController : MonoBehaviour
	{
		[SerializeField]
		private RawImage _uiRenderTexture;

		// Start is called before the first frame update
		void Start()
		{
		}

		// Update is called once per frame
		void Update()
		{
		}

		/// <summary>
		/// Shows the given render texture on the raw image; the serialized image reference must be
		/// assigned or this throws.
		/// </summary>
		public void SetCanvasTexture(RenderTexture texture)
		{
			_uiRenderTexture.texture = texture;
		}
	}
}
