/*
 * On every enable, clears the video player's target texture's color and depth to transparent
 * black, then restores the previously active render texture.
 */
using UnityEngine;
using UnityEngine.Video;

namespace ValdeDor.Common.Utilities.UI
{
	public class RenderTextureClearer : MonoBehaviour
	{
		[SerializeField] private VideoPlayer videoPlayer;

		private void OnEnable()
		{
			ClearRenderTexture();
		}

		private  void ClearRenderTexture()
		{
			var rt = RenderTexture.active;
			RenderTexture.active = videoPlayer.targetTexture;
			GL.Clear(true, true, Color.clear);
			RenderTexture.active = rt;
		}
	}
}
