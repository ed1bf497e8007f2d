/*
 * Moves the selected HUD symbols by mouse drag or by a nudge input action, and records each move
 * for undo. OnBeginDrag stores each selected symbol's starting world position. OnDrag then offsets
 * all of them by the pointer's world-space delta, snapping when snapping is on, and OnEndDrag
 * records the results as one undo group. Each nudge moves the selection one step, or a tenth of a
 * step when snapping is off, and nudges in quick succession share an undo group key. The key is
 * reset on selection changes, on drags and on blocked nudges; both paths bracket their moves with
 * hudCanvas's Begin/EndEditableTransformEdit.
 */
using System.Collections.Generic;
using System.Linq;
using ValdeDor.Common.Assets.Types.Sparks;
using ValdeDor.Common.Assets.Types.Sparks.Elements.Common;
using ValdeDor.Common.Assets.Types.Sparks.Elements.Libraries.Traits;
using ValdeDor.Common.Assets.Types.Sparks.Symbols;
using ValdeDor.Common.Utilities;
using ValdeDor.Common.Utilities.UI;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.EventSystems;
using Modalities.Content.HudEditor;
using ValdeDor.Common.Framework.Windowing.Utilities;
using ValdeDor.Common.Manager.Event;
using ValdeDor.Common.Manager.Utilities;

namespace ValdeDor.Builder.Modalities.Content.HUDEditor
{
	public class MoveHandle2D : MonoBehaviour, IBeginDragHandler, IDragHandler, IEndDragHandler
	{
		/// <summary>
		/// First selected symbol with an editable transform; its offset is applied to every symbol
		/// in starts.
		/// </summary>
		private Spark primary;

		[SerializeField] private HUDCanvas hudCanvas;
		[SerializeField] private PointerEventData.InputButton inputButton;

		[SerializeField] private InputActionReference nudgeSelectionActionReference;

		/// <summary>
		/// A nudge less than this many seconds after the last recorded one reuses the current group
		/// key.
		/// </summary>
		const double NUDGE_GROUP_INTERVAL_SECONDS = 0.5;

		/// <summary>
		/// Per spark: its world position at drag start and the upper-left corner of its
		/// parallelogram; only the position is read back.
		/// </summary>
		private readonly Dictionary<Spark, (Vector3 position, Vector3 start)> starts = new();
		private Vector2 screenStart;
		private object _nudgeGroupKey;
		private bool _isDragging;
		private double _lastNudgeTime;
		private int _nudgeContextVersion;
		private Canvas _nudgeCanvas;
		private bool _nudgeUsesProxy;
		private EventListenerResponder _selectionChangedResponder;

		private void OnEnable()
		{
			_selectionChangedResponder = new EventListenerResponder
			{
				ActionOnSuccess = OnSelectionChanged
			};
			EventManager.AddListener(CommonEventCatalog.OnSelectionChanged, _selectionChangedResponder);
			// Unsubscribed in OnDisable; the action itself is enabled once in Start.
			nudgeSelectionActionReference.action.performed += NudgeSelection;
		}

		private void OnDisable()
		{
			// Closes an unfinished drag edit if the component is disabled mid-drag.
			EndTransformEdit();
			nudgeSelectionActionReference.action.performed -= NudgeSelection;
			EventManager.RemoveListener(CommonEventCatalog.OnSelectionChanged, _selectionChangedResponder);
			_nudgeGroupKey = null;
		}

		private void Start()
		{
			nudgeSelectionActionReference.action.Enable();
		}

		private void OnSelectionChanged(object payload)
		{
			_nudgeGroupKey = null;
		}

		private void NudgeSelection(InputAction.CallbackContext obj)
		{
			if (StateData.Instance.PlayModeRestorationPending)
				return;

			if (hudCanvas.IsEditingTransform)
			{
				_nudgeGroupKey = null;
				return;
			}

			// Don't nudge sparks if any text fields have keyboard focus
			if (
				UnityEngine.EventSystems.EventSystem.current != null &&
				UnityEngine.EventSystems.EventSystem.current.IsNonPanelControlSelected()
			)
			{
				_nudgeGroupKey = null;
				return;
			}

			// Ensure there is an active canvas present
			if (hudCanvas.ActiveCanvas == null)
			{
				_nudgeGroupKey = null;
				return;
			}

			// Example: a read of (0.7, -0.3) becomes (1, -1), or (0.1, -0.1) with snapping off; a
			// zero component stays zero.
			var deltaVector = obj.ReadValue<Vector2>();

			// Normalize non-zero vectors to the smallest multiple of UnitX/Y.
			if (deltaVector.x != 0)
				deltaVector.x = deltaVector.x < 0 ? -1 : 1;
			if (deltaVector.y != 0)
				deltaVector.y = deltaVector.y < 0 ? -1 : 1;

			// Apply 10x "fine" nudging if snapping is turned off. 
			if (!hudCanvas.IsSnapActive)
				deltaVector *= 0.1f;

			// Skip further processing if it's a zero vector.
			if (deltaVector == Vector2.zero)
				return;

			// Convert IEnumerable into an array to avoid issues where the collection's contents might change during our looping operation.
			var selectedSymbols = SelectionUtility.GetSelectedSparks<Symbol>().ToArray();
			// With an empty selection the key is dropped, so the next nudge starts a new group.
			if (selectedSymbols.Length == 0)
			{
				_nudgeGroupKey = null;
				return;
			}

			var nowSeconds = Time.unscaledTimeAsDouble;
			var usesProxy = hudCanvas.IsUsingEditableProxy;
			// Example: nudges recorded at 0.0 s and 0.3 s share a key, and one at 0.9 s gets a new
			// key; a change in context version, active canvas or proxy mode also forces a new key.
			var needsNewGroup = _nudgeGroupKey == null
				|| nowSeconds - _lastNudgeTime >= NUDGE_GROUP_INTERVAL_SECONDS
				|| _nudgeContextVersion != hudCanvas.EditableContextVersion
				|| _nudgeCanvas != hudCanvas.ActiveCanvas
				|| _nudgeUsesProxy != usesProxy;
			if (needsNewGroup)
				_nudgeGroupKey = new object();
			// Stored after every nudge so the next call compares against the current context.
			_nudgeContextVersion = hudCanvas.EditableContextVersion;
			_nudgeCanvas = hudCanvas.ActiveCanvas;
			_nudgeUsesProxy = usesProxy;

			// The nested finally blocks end the proxy edit and submit the group even if a move
			// throws, and still submit if ending the edit throws.
			UndoManager.StartGroup("Transform Sparks.");
			if (usesProxy)
				hudCanvas.BeginEditableTransformEdit();
			try
			{
				foreach (var spark in selectedSymbols)
				{
					var trait2D = spark.GetTrait<TraitLocalPosition2D>();
					if (trait2D == null || !hudCanvas.TryGetEditableTransform(spark, out var rectTransform))
						continue;

					var oldLocalPosition = trait2D.Value;
					var oldWorldPosition = rectTransform.position;
					var newWorldPosition = hudCanvas.NudgeInDirection(oldWorldPosition, deltaVector, hudCanvas.IsSnapActive);

					// Symbols already at the target position are skipped, so nothing is recorded
					// for them.
					if (rectTransform.position.Equals(newWorldPosition))
						continue;

					rectTransform.position = newWorldPosition;
					// _lastNudgeTime advances only when the canvas reports a recorded change, so
					// the 0.5 s window counts from the last nudge that changed something.
					if (hudCanvas.RecordEditablePosition(spark, oldLocalPosition))
						_lastNudgeTime = nowSeconds;
				}
			}
			finally
			{
				try
				{
					if (usesProxy)
						hudCanvas.EndEditableTransformEdit();
				}
				finally
				{
					UndoManager.SubmitGroup(_nudgeGroupKey);
				}
			}
		}

		public void OnBeginDrag(PointerEventData eventData)
		{
			if (eventData.button != inputButton)
				return;

			// Closes any edit left open from an earlier drag before opening a new one.
			EndTransformEdit();
			_isDragging = true;
			_nudgeGroupKey = null;
			starts.Clear();
			screenStart = eventData.position;
			primary = null;

			// Paired with EndTransformEdit, which runs only while _isDragging is true.
			hudCanvas.BeginEditableTransformEdit();
			foreach (var spark in SelectionUtility.GetSelectedSparks<Symbol>())
			{
				if (!hudCanvas.TryGetEditableTransform(spark, out var transform))
					continue;

				if (primary == null)
					primary = spark;

				var parallelogram = new Parallelogram(transform);
				starts[spark] = (transform.position, parallelogram.upperLeft);
			}
		}

		public void OnDrag(PointerEventData eventData)
		{
			if (eventData.button != inputButton)
				return;

			// The delta is measured from the drag's screen start on every call, so positions are
			// recomputed from the snapshots instead of accumulating; a symbol that started at
			// world (10,0,0), with the pointer moved 3 units right, goes to (13,0,0).
			var worldStart = hudCanvas.ScreenToWorldPoint(screenStart);
			var worldDelta = hudCanvas.ScreenToWorldPoint(eventData.position) - worldStart;

			if (primary == null || !starts.TryGetValue(primary, out var primaryStart))
				return;

			// The start terms cancel, so the offset equals worldDelta.
			var primaryOffset = primaryStart.start + worldDelta - primaryStart.start;

			foreach (var (spark, (position, _)) in starts)
			{
				if (hudCanvas.TryGetEditableTransform(spark, out var transform))
				{
					var next = position + primaryOffset;
					// Each symbol's target is snapped separately.
					if (hudCanvas.IsSnapActive)
						next = hudCanvas.SnapWorldPoint(next);
					transform.position = next;
				}
			}
		}

		public void OnEndDrag(PointerEventData eventData)
		{
			if (eventData.button != inputButton)
				return;

			try
			{
				UndoManager.StartGroup("Transform Sparks.");
				foreach (var (spark, (position, _)) in starts)
				{
					// In proxy mode, a true result from RecordEditableTransform means the canvas
					// recorded the change; otherwise an undo command is built from the actor's
					// RectTransform.
					if (hudCanvas.IsUsingEditableProxy &&
						hudCanvas.RecordEditableTransform(spark, new Transformation()))
						continue;

					if (!spark.Actor)
						continue;

					// Record individually since selection might have changed in the mean time
					if (spark.Actor.transform is RectTransform rt)
					{
						// The command holds the drag-start and current world positions and a
						// setter that writes them back to rt for undo and redo.
						var cmd = new ModifyValueCommand<Vector3>(position, rt.position, (value) => rt.position = value);
						UndoManager.RecordChange("Transform " + spark.NameInstance, cmd);
					}
				}
			}
			finally
			{
				try
				{
					// The inner finally closes the edit even if submitting the group throws.
					UndoManager.SubmitGroup();
				}
				finally
				{
					EndTransformEdit();
				}
			}
		}

		private void EndTransformEdit()
		{
			// Makes the end call happen once per begun drag, since OnDisable, OnBeginDrag and
			// OnEndDrag all call this.
			if (!_isDragging)
				return;

			_isDragging = false;
			if (hudCanvas != null)
				hudCanvas.EndEditableTransformEdit();
		}
	}
}
