/*
 * Tags a Cinemachine virtual camera with the editor camera mode it serves, and uses the camera on
 * the same object when none is assigned.
 */
using Cinemachine;
using UnityEngine;

namespace ValdeDor.Builder.Modalities.Content
{
	public class MapEditorCameraIdentifier : MonoBehaviour
	{
		#region Serialized Fields

		[SerializeField]
		public MapEditorCameraMode Mode;

		[SerializeField]
		public CinemachineVirtualCamera Camera;

		#endregion

		protected virtual void Awake()
		{
			if (Camera == null)
			{
				Camera = GetComponent<CinemachineVirtualCamera>();
			}
		}
	}
}
