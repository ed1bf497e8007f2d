using UnityEngine;

namespace ValdeDor.Builder.Modalities.Content
{
	/**
	 * Script to attach to main gizmo gameobject (the parent of the other gizmo handle gameobjects)
	 */
	public class TransformHandleContainer : MonoBehaviour
	{

	}
}
