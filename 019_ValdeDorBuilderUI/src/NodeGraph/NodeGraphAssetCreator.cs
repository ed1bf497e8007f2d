/*
 * Creates and destroys the GameObjects of a node graph: nodes, sockets, noodles and position
 * notifiers, each instantiated from a serialized prefab under a parent transform. Every Get
 * appends a per-type running counter to the name and wires the new object back to this creator.
 * Nodes receive it as their socket source, sockets as their noodle and position-notifier source,
 * and every noodle is given a NoodleClickRelay. Release destroys the object outright, with no
 * pooling.
 */
using System;

using ValdeDor.Common.Utilities;
using ValdeDor.Common.Utilities.UI;
using ValdeDor.Common.Utilities.UI.Layout;
using UnityEngine;
using Object = UnityEngine.Object;

namespace ValdeDor.Builder.UI.NodeGraph
{
	[Serializable]
	public class NodeGraphAssetCreator : IGetReleaseComponent<Node>, IGetReleaseComponent<Socket>, IGetReleaseComponent<Noodle>, IGetReleaseComponent<PositionNotifier>
	{
		[SerializeField] private Node nodePrefab;
		[SerializeField] private Socket socketPrefab;
		[SerializeField] private Noodle noodlePrefab;
		[SerializeField] private PositionNotifier positionNotifierPrefab;

		[SerializeField] private Transform noodleParent;
		[SerializeField] private Transform positionNotifierParent;
		[SerializeField] private Transform nodeParent;

		/// <summary>
		/// Per-type counters that only make instance names unique; for example, a prefab named
		/// "Socket" would yield "Socket(Clone) 3" as the fourth socket.
		/// </summary>
		private int nodeDebugID;
		private int socketDebugID;
		private int noodleDebugID;
		private int positionNotifierDebugID;

		/// <summary>
		/// True only when all three prefabs needed to show sockets and their connections are
		/// assigned.
		/// </summary>
		public bool HasSocketBindingAssets => socketPrefab && noodlePrefab && positionNotifierPrefab;
		public Transform NodeParent => nodeParent;
		public Transform NoodleParent => noodleParent;

		/// <summary>
		/// The parentless Get uses the default parent for each type; the cast is needed to reach
		/// the explicit interface implementation.
		/// </summary>
		Node IGetRelease<Node>.Get() => (this as IGetReleaseComponent<Node>).Get(nodeParent);
		Node IGetReleaseComponent<Node>.Get(Transform parent)
		{
			var toReturn = Object.Instantiate(nodePrefab, parent, false);
			toReturn.name = $"{toReturn.name} {nodeDebugID++}";
			toReturn.socketCreator = this;
			return toReturn;
		}

		public Node Get(Node prefab)
		{
			// A null prefab falls back to the default node prefab; otherwise the given prefab is
			// used with the same naming and wiring.
			if (prefab == null) return (this as IGetReleaseComponent<Node>).Get(nodeParent);

			var toReturn = Object.Instantiate(prefab, nodeParent, false);
			toReturn.name = $"{toReturn.name} {nodeDebugID++}";
			toReturn.socketCreator = this;
			return toReturn;
		}

		void IGetRelease<Node>.Release(Node item) => Object.Destroy(item.gameObject);

		/// <summary>
		/// Sockets made without a parent land under nodeParent; Node itself always passes the
		/// inputs or outputs strip.
		/// </summary>
		Socket IGetRelease<Socket>.Get() => (this as IGetReleaseComponent<Socket>).Get(nodeParent);
		Socket IGetReleaseComponent<Socket>.Get(Transform parent)
		{
			var toReturn = Object.Instantiate(socketPrefab, parent, false);
			toReturn.name = $"{toReturn.name} {socketDebugID++}";
			toReturn.NoodleSource = this;
			toReturn.PositionNotifierSource = this;
			return toReturn;
		}
		void IGetRelease<Socket>.Release(Socket item) => Object.Destroy(item.gameObject);

		Noodle IGetRelease<Noodle>.Get() => (this as IGetReleaseComponent<Noodle>).Get(noodleParent);
		Noodle IGetReleaseComponent<Noodle>.Get(Transform parent)
		{
			var toReturn = Object.Instantiate(noodlePrefab, parent, false);
			toReturn.name = $"{toReturn.name} {noodleDebugID++}";
			// Adds the relay only when the prefab does not already carry one, so double-click
			// events work for every noodle.
			if (!toReturn.GetComponent<NoodleClickRelay>()) toReturn.gameObject.AddComponent<NoodleClickRelay>();
			return toReturn;
		}
		void IGetRelease<Noodle>.Release(Noodle item) => Object.Destroy(item.gameObject);

		PositionNotifier IGetRelease<PositionNotifier>.Get() => (this as IGetReleaseComponent<PositionNotifier>).Get(positionNotifierParent);
		PositionNotifier IGetReleaseComponent<PositionNotifier>.Get(Transform parent)
		{
			var toReturn = Object.Instantiate(positionNotifierPrefab, parent, false);
			toReturn.name = $"{toReturn.name} {positionNotifierDebugID++}";
			return toReturn;
		}
		void IGetRelease<PositionNotifier>.Release(PositionNotifier item) => Object.Destroy(item.gameObject);
	}
}
