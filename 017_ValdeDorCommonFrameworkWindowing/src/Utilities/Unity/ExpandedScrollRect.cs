/*
 * A ScrollRect that also pans and zooms a tiling grid drawn by a RawImage on the viewport, keeping
 * the grid aligned with the content by editing the image's uvRect. During a left-button drag, the
 * uv offset follows the cursor's distance from the drag start. When the drag ends, that distance
 * divided by the content scale is added to deltaOverall. Scrolling zooms the content around the
 * viewport's position. RecalculateGridScale rebuilds the whole uvRect from content scale, viewport
 * aspect and deltaOverall; it runs on zoom, on resize and on snap.
 */
using ValdeDor.Common.Framework.Windowing.Interfaces;
using ValdeDor.Common.Utilities;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace ValdeDor.Common.Framework.Windowing.Utilities.Unity
{
	public class ExpandedScrollRect : ScrollRect, IResizable
	{
		private Vector2 startUV = Vector2.zero;
		private Vector2 startLocalCursor = Vector2.zero;
		/// <summary>
		/// The sum of finished drag offsets in viewport-local units, each divided by the content
		/// scale at that drag's end. RecalculateGridScale turns it back into a uv offset, and
		/// SnapToContent resets it to zero.
		/// </summary>
		private Vector2 deltaOverall = Vector2.zero;

		private RawImage gridImg;
		
		public bool EnableSnapToContent;
		
		protected override void Awake()
		{
			base.Awake();
			gridImg = viewport.GetComponent<RawImage>();
			Check.Dependency(this, gridImg);
		}

		public override void OnBeginDrag(PointerEventData eventData)
		{
			// Only respond to left clicks
			if (eventData.button != PointerEventData.InputButton.Left)
			{
				return;
			}
			
			base.OnBeginDrag(eventData);
			// OnDrag measures from this uv origin and cursor position, so the grid follows the
			// cursor without adding up error from frame to frame.
			startUV = new Vector2(gridImg.uvRect.x, gridImg.uvRect.y);

			startLocalCursor = Vector2.zero;
			RectTransformUtility.ScreenPointToLocalPointInRectangle(viewRect,
				eventData.position, eventData.pressEventCamera, out startLocalCursor);
		}

		public override void OnDrag(PointerEventData eventData)
		{
			// Only respond to left clicks
			if (eventData.button != PointerEventData.InputButton.Left)
			{
				return;
			}
			
			base.OnDrag(eventData);
			if (gridImg == null)
			{
				return;
			}

			Rect r = gridImg.uvRect;
			
			if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(viewRect,
				    eventData.position, eventData.pressEventCamera, out var localCursor))
			{
				return;
			}

			var posDiff = startLocalCursor - localCursor;
			
			// Converts the cursor offset to a fraction of the viewport, then to uv units. For
			// example, dragging 100 units left in a 400-wide viewport gives posDiff.x 100 and x
			// 0.25; with a uv width of 2, r.x moves by 0.5.
			float x = posDiff.x / viewport.rect.width;
			float y = posDiff.y / viewport.rect.height;

			r.x = startUV.x + x * r.width;
			r.y = startUV.y + y * r.height;

			gridImg.uvRect = r;
		}

		public override void OnEndDrag(PointerEventData eventData)
		{
			// Only respond to left clicks
			if (eventData.button != PointerEventData.InputButton.Left)
			{
				return;
			}

			if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(viewRect,
				eventData.position, eventData.pressEventCamera, out var localCursor))
			{
				return;
			}

			var posDiff = startLocalCursor - localCursor;
			
			deltaOverall += (posDiff / content.localScale.x);
			base.OnEndDrag(eventData);
		}

		public override void OnScroll(PointerEventData data)
		{
			// Modifying the scale by itself would scale around the pivot (which is, here, the center of
			// the content). SetPivot() first moves the pivot to the viewport's position.
			
			if (data.scrollDelta.y == 0)
			{
				return;
			}
			SetPivot();
			// Each wheel notch multiplies the scale by 1 + 0.1 * delta, so one notch up from scale
			// 1 gives 1.1 and one notch down gives 0.9.
			float scroll = 0.1f * data.scrollDelta.y;
			content.localScale *= (1f + scroll);
			RecalculateGridScale();
		}

		public void OnResize()
		{
			RecalculateGridScale();
		}

		public bool IsResizable { get; }
		
		private void RecalculateGridScale()
		{
			Rect r = gridImg.uvRect;
			// The uv rect is stretched along the longer side so grid cells stay square. For an
			// 800x400 viewport, ratio is 2, so at scale 1 the width is 2 and the height 1. Then
			// r.x = (1 - 2) / 2 = -0.5, which centres the grid.
			float ratio = viewport.rect.width / viewport.rect.height;
			float deltaX = deltaOverall.x / viewport.rect.width * (ratio > 1f ? ratio : 1f);
			float deltaY = deltaOverall.y / viewport.rect.height * (ratio < 1f ? 1f / ratio : 1f);
			r.width = 1 / content.localScale.x * (ratio > 1f ? ratio : 1f);
			r.height = 1 / content.localScale.y * (ratio < 1f ? 1f / ratio : 1f);
			r.x = (1 - r.width) / 2f + deltaX;
			r.y = (1 - r.height) / 2f + deltaY;
			
			gridImg.uvRect = r;
		}

		private void Update()
		{
			if (EnableSnapToContent && InputManager.GetButtonDown("UI_SnapToContent"))
			{
				SnapToContent();
			}
		}

		private void SetPivot()
		{
			Vector3 currentScreenPosition = viewport.position;
			Vector3 currentLocalPosition = content.InverseTransformPoint(currentScreenPosition);
			
			Rect ctrect = content.rect;
			// Substituting 1 for a zero-sized content rect keeps the pivot offset finite.
			float width = ctrect.width == 0 ? 1 : ctrect.width;
			float height = ctrect.height == 0 ? 1 : ctrect.height;
			
			Vector2 pivotOffset = new Vector2(currentLocalPosition.x / width, currentLocalPosition.y / height);
			
			content.pivot += pivotOffset;
			content.anchoredPosition = Vector3.zero;
		}

		public void SnapToContent()
		{
			Rect vprect = viewport.rect;
			float vpWidth = vprect.width;
			float vpHeight = vprect.height;

			Rect ctrect = content.rect;
			// Zero-sized content would make the ratios infinite, so scaling is skipped; pivot,
			// position and drag offset are still reset.
			if (!Mathf.Approximately(ctrect.width, 0) && !Mathf.Approximately(ctrect.height, 0))
			{
				float widthRatio = vpWidth / ctrect.width;
				float heightRatio = vpHeight / ctrect.height;
				// The smaller ratio fits the whole content. An 800x400 viewport over 1600x400
				// content gives ratios 0.5 and 1, so the scale is 0.5.
				float smallerRatio = widthRatio < heightRatio ? widthRatio : heightRatio;
				content.localScale = new Vector3(smallerRatio, smallerRatio, 1);
			}
			
			content.pivot = new Vector2(0.5f, 0.5f);
			content.anchoredPosition = Vector3.zero;
			deltaOverall = Vector2.zero;
			RecalculateGridScale();
		}
	}
}
