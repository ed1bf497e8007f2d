/*
 * Draws and drives a rectangle selection tool over a HUD canvas. While no drag is active,
 * LateUpdate fits the box around the screen bounds of the selected symbols and enlarges it by a
 * multiplier. A drag with the configured button turns the box into a rubber band, and every loaded
 * symbol whose transform lies inside it joins the shared selection set. A plain click instead
 * picks the topmost symbol under the pointer. Shift keeps the earlier selection in both paths, and
 * isDragging (set in OnBeginDrag, cleared in OnEndDrag) stops LateUpdate from overwriting the
 * rubber band.
 */
using System.Linq;
using ValdeDor.Common.Assets.Types.Sparks;
using ValdeDor.Common.Assets.Types.Sparks.Elements.Libraries.Traits;
using ValdeDor.Common.Assets.Types.Sparks.Symbols;
using ValdeDor.Common.Assets.Types.Utilities;
using ValdeDor.Common.Utilities;
using ValdeDor.Common.Utilities.UI;
using Modalities.Content.HudEditor;
using UnityEngine;
using UnityEngine.EventSystems;

namespace ValdeDor.Builder.Modalities.Content.HUDEditor
{
	
	[RequireComponent(typeof(RectTransform))]
	public class HUDEditorSelectionBox : MonoBehaviour, IInitializePotentialDragHandler, IBeginDragHandler, IDragHandler, IPointerClickHandler, IEndDragHandler
	{
		[SerializeField] private RectTransform box;

		/// <summary>
		/// Scales the fitted box around its center; at 1.1, bounds of 200×100 are shown as 220×110.
		/// </summary>
		[SerializeField] private float boxVisualSizeMultiplier = 1.1f;

		[SerializeField] private HUDCanvas hudCanvas;

		[SerializeField] private PointerEventData.InputButton inputButton;

		private bool isDragging;
		private Vector2 dragStart;

		private RectTransform RT => transform as RectTransform;

		private void OnValidate()
		{
			if (box != null)
			{
				if (!box.IsChildOf(RT))
				{
					LogUtility.LogError("box must be a direct child of this GameObject");
					box = null;
					return;
				}
			}
		}

		private void LateUpdate()
		{
			if (!isDragging)
			{
				// If the selection has no screen bounds, the box is hidden rather than left at its
				// last rectangle.
				bool success =  TransformHandleUtility.TryGetScreenSpaceSymbolBounds(SelectionUtility.GetSelectedSparks<Symbol>(), hudCanvas, out Rect bounds, hudCanvas);

				box.gameObject.SetActive(success);
				if (success)
				{
					// Both corners are converted into hudCanvas.RT local space with a null camera,
					// and the size is scaled around the computed center so the box grows equally
					// on every side.
					RectTransformUtility.ScreenPointToLocalPointInRectangle(hudCanvas.RT, bounds.min, null, out var localMin);
					RectTransformUtility.ScreenPointToLocalPointInRectangle(hudCanvas.RT, bounds.max, null, out var localMax);
					Vector2 localSize = localMax - localMin;
					Vector2 center = localMin + localSize * 0.5f;
					localSize *= boxVisualSizeMultiplier;
					box.SetParentSpaceRect(new Rect(center - localSize * 0.5f, localSize));
				}
			}
		}

		public void OnInitializePotentialDrag(PointerEventData eventData)
		{
			if (eventData.button != inputButton)
				return;
			
			// Make sure the mouse click actually drags the selection box on its first frame
			eventData.useDragThreshold = false;
		}

		public void OnBeginDrag(PointerEventData eventData)
		{
			if (eventData.button != inputButton)
				return;
			
			isDragging = true;
			dragStart = eventData.position;

			// Without Shift a new drag starts from an empty selection; with Shift it adds to what
			// is already selected.
			if (!InputManager.IsShiftHeld)
			{
				AssetCache.Instance.SelectedSparks.Clear();
			}
		}

		public void OnDrag(PointerEventData eventData)
		{
			if (eventData.button != inputButton)
				return;

			box.gameObject.SetActive(true);
			// The visible box is placed in this object's own RT space, unlike LateUpdate, which
			// uses hudCanvas.RT.
			Rectangle selection = Rectangle.MinMax(dragStart, eventData.position);
			RectTransformUtility.ScreenPointToLocalPointInRectangle(RT, selection.Min, null, out Vector2 localMin);
			RectTransformUtility.ScreenPointToLocalPointInRectangle(RT, selection.Max, null, out Vector2 localMax);
			box.SetParentSpaceRect((Rect)Rectangle.MinMax(localMin, localMax));

			// Built from three world-space corners (min, lower-right, upper-left) so the test can
			// be run against the symbols' own transforms.
			Parallelogram selectionBox = new Parallelogram( 
                hudCanvas.ScreenToWorldPoint(selection.Min), 
                hudCanvas.ScreenToWorldPoint(TransformHandleUtility.LowerRight((Rect)selection)), 
                hudCanvas.ScreenToWorldPoint(TransformHandleUtility.UpperLeft((Rect)selection)) 
            );

			// Process all loaded sparks
			foreach (Symbol spark in SelectionUtility.GetLoadedSparks<Symbol>())
			{
				if (!hudCanvas.TryGetEditableTransform(spark, out var rt) || rt == null)
					continue;

                // Only symbols under the currently active canvas are candidates.
                if (!rt.IsChildOf(hudCanvas.ActiveCanvas.transform))
                    continue;

				// Canvas visibility is checked only when the editable proxy is not in use.
				if (!hudCanvas.IsUsingEditableProxy && !IsCanvasVisible(hudCanvas.ActiveCanvas))
					continue;

				Parallelogram targetBox = new Parallelogram(rt);

				bool intersects = selectionBox.Contains(targetBox);
				bool isSelected = AssetCache.Instance.SelectedSparks.Contains(spark);

				// Add if newly intersected
				if (intersects && !isSelected)
				{
					AssetCache.Instance.SelectedSparks.Add(spark);
				}

				// Remove if no longer intersected and not shift-held
				if (!intersects && isSelected && !InputManager.IsShiftHeld)
				{
					AssetCache.Instance.SelectedSparks.Remove(spark);
				}
			}
			return;

			// A canvas counts as visible unless it is disabled or the nearest SparkRef above it,
			// inactive ones included, has a TraitVisible set to false; a missing SparkRef or trait
			// means visible.
			bool IsCanvasVisible(Canvas canvas)
			{
				if (!canvas.enabled)
					return false;

				SparkRef visible = canvas.GetComponentInParent<SparkRef>(true);
				if (visible == null)
					return true;
				TraitVisible visibleTrait = visible.Spark.GetTrait<TraitVisible>();
				if (visibleTrait == null)
					return true;
				return visibleTrait.Value;
			}
		}

		public void OnPointerClick(PointerEventData eventData)
		{
			if (eventData.button != inputButton)
				return;
			
			// Ignores the click that ends a drag, so the rubber-band result is kept.
			if (eventData.dragging)
				return;

			if (!InputManager.IsShiftHeld)
			{
				AssetCache.Instance.SelectedSparks.Clear();
			}

			Vector3 p = hudCanvas.ScreenToWorldPoint(eventData.position);

			int index = -1;
			Symbol sparkToAdd = null;

			Canvas canvas = hudCanvas.ActiveCanvas;
			var editableSymbols = new System.Collections.Generic.List<System.ValueTuple<Symbol, RectTransform>>();
			// Symbols are hit-tested only when the active canvas is active in the hierarchy or the
			// proxy is used.
			if (canvas != null && (canvas.gameObject.activeInHierarchy || hudCanvas.IsUsingEditableProxy))
			{
				editableSymbols.AddRange(hudCanvas.GetEditableSymbols());
			}

			foreach (var tuple in editableSymbols)
			{
				Symbol spark = tuple.Item1;
				RectTransform rect = tuple.Item2;

				Parallelogram targetBox = new Parallelogram(rect);
				if (!targetBox.Contains(p))
					continue;
				
				// Skip already selected 
				if (AssetCache.Instance.SelectedSparks.Contains(spark))
					continue;
					
				// The highest sibling index wins, and ties keep the first one found; for example,
				// if symbols at indices 2 and 5 are both hit and unselected, the one at 5 is
				// added.
				int i = rect.GetSiblingIndex();
				if (i <= index) continue;
				index = i;
				sparkToAdd = spark;
			}

			if (sparkToAdd != null)
				AssetCache.Instance.SelectedSparks.Add(sparkToAdd);
		}

		public void OnEndDrag(PointerEventData eventData)
		{
			if (eventData.button != inputButton)
				return;
			
			// Once this is cleared, LateUpdate resumes fitting the box to the selection.
			isDragging = false;
		}
	}
}
