/*
 * Lays out output sockets in one centered horizontal row. On each call it collects the active
 * RectTransform children of the outputs parent, which defaults to this object. It then gives each
 * socket a centered anchor, a square size and an evenly spaced x position around zero.
 */
using UnityEngine;

namespace ValdeDor.Builder.UI.NodeGraph
{
	/// <summary>
	/// Lays out output <see cref="Socket"/> children on a step subgraph prefab.
	/// Attach to the Socket parent RectTransform.
	/// </summary>
	public sealed class StepSubGraphSocketLayout : MonoBehaviour
	{
		private const float DEFAULT_SOCKET_WIDTH = 10f;
		private const float DEFAULT_SOCKET_CELL_WIDTH = 25f;

		[SerializeField] private float _socketWidth = DEFAULT_SOCKET_WIDTH;
		[SerializeField] private float _socketCellWidth = DEFAULT_SOCKET_CELL_WIDTH;
		[SerializeField] private RectTransform _outputsParent;

		private readonly System.Collections.Generic.List<RectTransform> _sockets = new();

		private void Awake()
		{
			if (!_outputsParent)
			{
				_outputsParent = transform as RectTransform;
			}
		}

		[ContextMenu("ArrangeOutputSockets")]
		public void ArrangeOutputSockets()
		{
			if (!_outputsParent)
			{
				return;
			}

			CollectActiveSockets();
			if (_sockets.Count == 0)
			{
				return;
			}

			// With 3 sockets and a 25 cell width, start is -(2 × 25 × 0.5) = -25, so the sockets
			// land at -25, 0 and 25.
			float start = -(((_sockets.Count - 1) * _socketCellWidth) * 0.5f);
			for (int i = 0; i < _sockets.Count; i++)
			{
				RectTransform socket = _sockets[i];
				if (!socket)
				{
					continue;
				}

				socket.anchorMin = new Vector2(0.5f, 0.5f);
				socket.anchorMax = new Vector2(0.5f, 0.5f);
				socket.pivot = new Vector2(0.5f, 0.5f);
				socket.sizeDelta = new Vector2(_socketWidth, _socketWidth);
				socket.anchoredPosition = new Vector2(start + (i * _socketCellWidth), 0f);
			}
		}

		private void CollectActiveSockets()
		{
			_sockets.Clear();
			for (int i = 0; i < _outputsParent.childCount; i++)
			{
				// Inactive children are skipped and take no slot, so the remaining sockets close
				// ranks and stay centered.
				if (_outputsParent.GetChild(i) is RectTransform socket && socket.gameObject.activeSelf)
				{
					_sockets.Add(socket);
				}
			}
		}
	}
}
