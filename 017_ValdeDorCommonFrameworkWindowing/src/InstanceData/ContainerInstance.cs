/*
 * Instance data for a container's Unity object; it only passes that object on to the base class.
 */
using ValdeDor.Common.Framework.Windowing.Elements;

using UnityEngine;

namespace ValdeDor.Common.Framework.Windowing.InstanceData
{
	public class ContainerInstance : BaseInstanceData
	{
		public ContainerInstance(GameObject containerObject)
			: base(containerObject) { }
	}
}
