/*
 * Unity component that stores two name strings for a panel together with its TabPanelInstance.
 */
using ValdeDor.Common.Framework.Windowing.InstanceData;
using ValdeDor.Common.Framework.Windowing.Interfaces;

namespace ValdeDor.Common.Framework.Windowing.Generic
{
	public class PanelMetadata : UnityEngine.MonoBehaviour
	{
		public string DisplayName;
		public string RealName;
		public TabPanelInstance InstanceData { get; set; }
	}
}
