/*
 * Builds an input action asset in code with one map, FlyCam, holding three value actions for a
 * flying camera, and exposes them through the FlyCamActions view. The actions start disabled, so
 * callers must call FlyCam.Enable before reading values. Dispose destroys the asset that owns the
 * map and its actions.
 */
using System;
using UnityEngine;
using UnityEngine.InputSystem;

namespace ValdeDor.Builder.Modalities.Content
{
	/// <summary>
	/// The map editor's input actions (the class the Input System generates from the action asset).
	/// FlyCam: Move on WASD and the arrow keys, Look on the mouse delta, RiseFall on E (up) and Q
	/// (down).
	/// </summary>
	public class MapEditorActions : IDisposable
	{
		private readonly InputActionMap m_FlyCam;
		private readonly InputAction m_FlyCam_Move;
		private readonly InputAction m_FlyCam_Look;
		private readonly InputAction m_FlyCam_RiseFall;
		private readonly InputActionAsset asset;

		public MapEditorActions()
		{
			asset = ScriptableObject.CreateInstance<InputActionAsset>();
			asset.name = "MapEditorActions";

			m_FlyCam = asset.AddActionMap("FlyCam");

			m_FlyCam_Move = m_FlyCam.AddAction("Move", InputActionType.Value);
			// Both composites feed the same Move action, so WASD and the arrow keys each give a 2D
			// vector; within each set, opposite keys held together cancel on that axis.
			m_FlyCam_Move.AddCompositeBinding("2DVector")
				.With("Up", "<Keyboard>/w")
				.With("Down", "<Keyboard>/s")
				.With("Left", "<Keyboard>/a")
				.With("Right", "<Keyboard>/d");
			m_FlyCam_Move.AddCompositeBinding("2DVector")
				.With("Up", "<Keyboard>/upArrow")
				.With("Down", "<Keyboard>/downArrow")
				.With("Left", "<Keyboard>/leftArrow")
				.With("Right", "<Keyboard>/rightArrow");

			m_FlyCam_Look = m_FlyCam.AddAction("Look", InputActionType.Value, "<Mouse>/delta");

			m_FlyCam_RiseFall = m_FlyCam.AddAction("RiseFall", InputActionType.Value);
			// Q gives -1 and E gives +1; with both held, the composite's default yields 0.
			m_FlyCam_RiseFall.AddCompositeBinding("1DAxis")
				.With("Negative", "<Keyboard>/q")
				.With("Positive", "<Keyboard>/e");
		}

		public void Dispose()
		{
			UnityEngine.Object.Destroy(asset);
		}

		/// <summary>
		/// Each read makes a new struct that holds only this wrapper, so every copy acts on the
		/// same map.
		/// </summary>
		public FlyCamActions FlyCam => new FlyCamActions(this);

		public struct FlyCamActions
		{
			private readonly MapEditorActions m_Wrapper;

			public FlyCamActions(MapEditorActions wrapper)
			{
				m_Wrapper = wrapper;
			}

			public InputAction Move => m_Wrapper.m_FlyCam_Move;
			public InputAction Look => m_Wrapper.m_FlyCam_Look;
			public InputAction RiseFall => m_Wrapper.m_FlyCam_RiseFall;
			public bool enabled => m_Wrapper.m_FlyCam.enabled;

			/// <summary>
			/// Enabling or disabling works on the whole map, so all three actions change together.
			/// </summary>
			public void Enable() => m_Wrapper.m_FlyCam.Enable();

			public void Disable() => m_Wrapper.m_FlyCam.Disable();
		}
	}
}
