/*
 * Models a recursive split layout in which each container holds up to two children and a split
 * ratio, and places them as normalized anchor rectangles inside its own rect. Adding a child with
 * TryAddToContainer, dragging the divider, and assigning Bounds all end in
 * EnforceSizeRequirements, which recomputes the child bounds through SetRegionBoundary. A child
 * container's Bounds setter then repeats the same call one level further down. Unity objects are
 * built lazily: reading Instance creates this container's RectTransform object under its parent's
 * object, or under a new screen-sized canvas, and then creates the children's objects beneath it.
 */
using System;
using System.Diagnostics;

using ValdeDor.Common.Utilities.UI;
using ValdeDor.Common.Framework.Windowing.Generic;
using ValdeDor.Common.Framework.Windowing.InstanceData;
using ValdeDor.Common.Framework.Windowing.Interfaces;
using ValdeDor.Common.Framework.Windowing.Utilities;
using ValdeDor.Common.Framework.Windowing.Utilities.Unity;

using Newtonsoft.Json;

using UnityEngine;
using UnityEngine.UI;

using Bounds = ValdeDor.Common.Framework.Windowing.Generic.Bounds;
using Debug = UnityEngine.Debug;
using Object = UnityEngine.Object;
using Vector2 = ValdeDor.Common.Framework.Windowing.Generic.Vector2;

namespace ValdeDor.Common.Framework.Windowing.Elements
{
	/// <summary>
	/// IsReference makes Json.NET write $id/$ref links instead of nested copies, which matters
	/// because parents link to children and ContainedIn links back, forming cycles.
	/// </summary>
	[JsonObject(IsReference = true)]
	public class Container : IContainable, IResizable, IHaveInstance<ContainerInstance>
	{
		/// <summary>
		/// Pixel thickness of the divider, applied across the split axis in SetRegionBoundary;
		/// being static, one value serves every container.
		/// </summary>
		public static float BoundaryLinePixelSize = 10;

		private ContainerInstance instance;
		/// <summary>
		/// Draggable divider object, created by the first SetRegionBoundary call made once an
		/// instance exists, and reused by later layouts.
		/// </summary>
		private GameObject boundaryLineInstance;
		/// <summary>
		/// Cached in CreateObjectInstance and read by Size, so Size, and IsValidSplitRatio without
		/// a reference size, need an instance to exist first.
		/// </summary>
		private RectTransform instanceRectTransform;
		/// <summary>
		/// Normalized rectangle within the parent's rect, where (0,0)-(1,1) fills it; it is used as
		/// the anchors when the object is built.
		/// </summary>
		private Bounds bounds;
		private Container containedIn;

		public string Name { get; set; }
		
		/// <summary>
		/// Fraction of this rect given to Child1 along the split axis; a lone child gets 1, and a
		/// ratio of 0 or 1 becomes 0.5 when EnforceSizeRequirements runs with a second child.
		/// </summary>
		public float SplitRatio { get; set; }

		public SplitDirection? CurrentSplitDirection { get; set; }

		/// <summary>
		/// Checks both resulting halves against their minimum sizes, using a child container's own
		/// MinSize and otherwise this one's. Example: width 600 and ratio 0.3 give Child1 180,
		/// which is below 200 by more than the 0.1 tolerance, so the result is false. The
		/// horizontal check runs only for Left/Right when the current split is not Top/Bottom, and
		/// the vertical check works the other way round.
		/// </summary>
		public bool IsValidSplitRatio(float splitRatio, SplitDirection direction, Vector2? referenceSize = null)
		{
			Vector2 objSize = referenceSize ?? Size;
			
			var resultingChild1Size = objSize;
			var resultingChild2Size = objSize;

			var min1 = ((Child1 as Container)?.MinSize ?? MinSize);
			var min2 = ((Child2 as Container)?.MinSize ?? MinSize);
				
			if (direction is SplitDirection.Left or SplitDirection.Right && CurrentSplitDirection is not (SplitDirection.Top or SplitDirection.Bottom))
			{
				resultingChild1Size.x = objSize.x * splitRatio;
				resultingChild2Size.x = objSize.x * (1 - splitRatio);

					if ((resultingChild1Size.x < min1.x && Math.Abs(resultingChild1Size.x - min1.x)>0.1f) ||
				        (resultingChild2Size.x < min2.x && Math.Abs(resultingChild2Size.x - min2.x)>0.1f))
				    {
				        Debug.LogWarning("Split is not valid");
				        return false;
				    }
			}
			
			if (direction is SplitDirection.Top or SplitDirection.Bottom && CurrentSplitDirection is not (SplitDirection.Left or SplitDirection.Right))
			{
				resultingChild1Size.y = objSize.y * splitRatio;
				resultingChild2Size.y = objSize.y * (1 - splitRatio);
				if ((resultingChild1Size.y < min1.y && Math.Abs(resultingChild1Size.y - min1.y)>0.1f) ||
				    (resultingChild2Size.y < min2.y && Math.Abs(resultingChild2Size.y - min2.y)>0.1f)) return false;
			}
			
			// Each child container is checked with its own ratio against the size it would get, so
			// a drag that would squeeze a nested pane below its minimum is also rejected.
			if (Child1 is Container child1AsContainer && !child1AsContainer.IsValidSplitRatio(child1AsContainer.SplitRatio, direction, resultingChild1Size)) return false; 
			if (Child2 is Container child2AsContainer && !child2AsContainer.IsValidSplitRatio(child2AsContainer.SplitRatio, direction, resultingChild2Size)) return false;
			
			return true;
		}
		
		/// <summary>
		/// Defaults to 200 by 200 and is compared against rect sizes in IsValidSplitRatio.
		/// </summary>
		public Vector2 MinSize { get; set; } = new Vector2(200,200);
		

		public Container() { }

		public Container(string name, Bounds b)
		{
			Name = name;
			Bounds = b;
		}

		/// <summary>
		/// Left out of JSON because it reads the live Unity rect.
		/// </summary>
		[JsonIgnore]
		public Vector2 Size => instanceRectTransform.rect.size;

		/// <summary>
		/// Reading creates the Unity objects if none exist yet.
		/// </summary>
		public ContainerInstance Instance
		{
			get => GetOrCreateObjectInstance();
			set => instance = value;
		}

		public bool HasInstance() => instance != null;

		/// <summary>
		/// Clearing the field afterwards makes HasInstance report false, so a later read builds the
		/// objects again.
		/// </summary>
		public void DestroyInstance()
		{
			Instance?.Destroy();
			Instance = null;
		}

		public ContainerInstance GetOrCreateObjectInstance() => instance ?? CreateObjectInstance();

		/// <summary>
		/// Attaches under the containing container's object only if that object already exists;
		/// otherwise the overload makes a new canvas.
		/// </summary>
		public ContainerInstance CreateObjectInstance()
		{
			Transform parent = null;
			if (ContainedIn is IHaveInstance<ContainerInstance> containerParent && containerParent.HasInstance())
			{
				parent = containerParent.Instance.Self.transform;
			}

			return CreateObjectInstance(Name, parent);
		}

		public ContainerInstance CreateObjectInstance(string name, Transform parent)
		{
			GameObject containerObject = new GameObject(name, typeof(RectTransform));

			// A root container gets its own Canvas sized to the screen, so its anchors resolve
			// against a full-screen rect.
			if (parent == null)
			{
				GameObject canvas = new GameObject("Canvas", typeof(RectTransform), typeof(Canvas), typeof(GraphicRaycaster));
				(canvas.transform as RectTransform).SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, Screen.width);
				(canvas.transform as RectTransform).SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, Screen.height);
				parent = canvas.transform;
			}
			
			containerObject.transform.SetParent(parent);

			// The first sibling is drawn first in Unity UI, so this container sits behind siblings
			// added later, such as its parent's divider.
			containerObject.transform.SetAsFirstSibling();

			//Resize object to its bounds.
			containerObject.ResizeObjectToAnchors(bounds.min, bounds.max);

			// The instance and rect are stored before the children are built, because each child's
			// CreateObjectInstance checks its parent's HasInstance to decide where to attach.
			instance = new ContainerInstance(containerObject);

			instanceRectTransform = containerObject.GetComponent<RectTransform>();
			
			if (Child1 != null)
			{
				if (Child1 is IHaveInstance<BaseInstanceData> instanceChild1)
				{
					instanceChild1.GetOrCreateObjectInstance();
				}
			}

			if (Child2 != null)
			{
				if (Child2 is IHaveInstance<BaseInstanceData> instanceChild2)
				{
					instanceChild2.GetOrCreateObjectInstance();
				}
			}

			// Lays out the children now that they have objects to resize.
			EnforceSizeRequirements();

			return instance;
		}

		public Bounds Bounds
		{
			get => bounds;
			set => ResizeObject(value);
		}

		public Container ContainedIn
		{
			get => containedIn;
			set => ChangeParentContainer(value);
		}

		/// <summary>
		/// Sets the parent link first; the Unity object moves only when both sides already have
		/// objects, and otherwise it attaches later in CreateObjectInstance.
		/// </summary>
		public void ChangeParentContainer(Container container)
		{
			containedIn = container;

			if (HasInstance() && container is IHaveInstance<ContainerInstance> containerInstance && containerInstance.HasInstance())
			{
				Instance.Self.transform.SetParent(containerInstance.Instance.Self.transform);
				Instance.Self.transform.SetAsFirstSibling();
				Instance.Self.ResizeUnityObject(bounds);
			}
		}

		/// <summary>
		/// A lone Child1 fills the whole rect; otherwise the ratio is defaulted, and child bounds
		/// and the divider are updated only when every child is resizable.
		/// </summary>
		public void EnforceSizeRequirements()
		{
			if (Child1 == null && Child2 == null)
			{
				return;
			}

			if (Child2 == null)
			{
				Child1.Bounds = new Bounds(Vector2.zero, Vector2.one);
				OnResize();
				return;
			}

			//Set split ratio if it has default value. 
			if (SplitRatio is 0 or 1) SplitRatio = 0.5f; 
			OnResize();

			if (IsResizable)
			{
				SetRegionBoundary();
			}
		}

		/// <summary>
		/// Only forwards the call to the children.
		/// </summary>
		public void OnResize()
		{
			Child1?.OnResize();
			Child2?.OnResize();
		}

		/// <summary>
		/// True when every present child is resizable, so an empty container counts as resizable.
		/// </summary>
		public bool IsResizable => (Child1 == null || Child1.IsResizable) && (Child2 == null || Child2.IsResizable);

		/// <summary>
		/// Takes over another container's split and children, points the children at this
		/// container, lays them out, and then destroys the other container's objects.
		/// </summary>
		private void FlattenContainerIntoThis(Container oldContainer)
		{
			SplitRatio = oldContainer.SplitRatio;
			CurrentSplitDirection = oldContainer.CurrentSplitDirection;
			Child1 = oldContainer.Child1;
			Child2 = oldContainer.Child2;

			Child1.ContainedIn = this;
			Child2.ContainedIn = this;

			EnforceSizeRequirements();
			if (oldContainer.HasInstance()) oldContainer.DestroyInstance();
		}

		/// <summary>
		/// Starts from the full rect and collapses the split axis to the ratio. Example: Left/Right
		/// with ratio 0.3 gives Child1 (0,0)-(0.3,1) and Child2 (0.3,0)-(1,1). Top/Bottom does the
		/// same on y, so Child1 gets the lower part. With no split direction, both children fill
		/// the whole rect.
		/// </summary>
		private void SetRegionBoundary()
		{
			Bounds resizeBounds = new Bounds(Vector2.zero, Vector2.one);
			var splitBounds = (Vector2) Vector2.one * SplitRatio;
			var isVerticalSplit = CurrentSplitDirection is SplitDirection.Left or SplitDirection.Right;

			if (isVerticalSplit)
			{
				resizeBounds.min.x = splitBounds.x;
				resizeBounds.max.x = splitBounds.x;
			}
			else if (CurrentSplitDirection is SplitDirection.Top or SplitDirection.Bottom)
			{
				resizeBounds.min.y = splitBounds.y;
				resizeBounds.max.y = splitBounds.y;
			}

			Child1.Bounds = new Bounds(Vector2.zero, resizeBounds.max);
			Child2.Bounds = new Bounds(resizeBounds.min, Vector2.one);

			if (HasInstance())
			{
				if (boundaryLineInstance == null)
				{
					CreateBoundaryLineInstance();
				}

				// The strip has zero extent on the split axis, so a pixel thickness is set on that
				// axis to make it visible and draggable.
				RectTransform rect = boundaryLineInstance.ResizeUnityObject(resizeBounds);

				//visual thickness
				if (isVerticalSplit)
				{
					rect.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, BoundaryLinePixelSize);
				}
				else
				{
					rect.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, BoundaryLinePixelSize);
				}
			}
		}

		private void CreateBoundaryLineInstance()
		{
			// The faint black image receives the drags, and each drag is passed to
			// ChangeSplitRatio.
			boundaryLineInstance = new GameObject("Boundary", typeof(Image), typeof(ConsumesMouseEvents), typeof(BoundaryDynamicCursor));
			boundaryLineInstance.GetComponent<Image>().color = new Color(0f, 0f, 0f, 0.15f);
			boundaryLineInstance.transform.SetParent(Instance.Self.transform);

			boundaryLineInstance.GetComponent<ConsumesMouseEvents>().Setup(
			onDrag: (data) => ChangeSplitRatio(data));
		}

		/// <summary>
		/// Turns the pointer's pixel delta into a ratio change by dividing it by this rect's size
		/// on the split axis: dragging 40 pixels in an 800-wide rect adds 0.05. A zero-sized rect
		/// is logged and rejected before the division, and moves that break a minimum size are
		/// dropped.
		/// </summary>
		internal bool ChangeSplitRatio(UnityEngine.EventSystems.PointerEventData obj)
		{
			float delta = 0;
			Vector2 size = Size;

			//Calculate normalized delta
			if (CurrentSplitDirection is SplitDirection.Top or SplitDirection.Bottom)
			{
				if (size.y == 0)
				{
					Debug.LogError("Instance rect has no height");
					return false;
				}

				delta = obj.delta.y / size.y;
			}
			else
			{
				if (size.x == 0)
				{
					Debug.LogError("Instance rect has no width");
					return false;
				}

				delta = obj.delta.x / size.x;
			}

			//If not valid return
			if (!IsValidSplitRatio(SplitRatio + delta, CurrentSplitDirection.Value)) return false;

			SplitRatio += delta;
			
			EnforceSizeRequirements();

			return true;
		}

		public IContainable Child1 { get; set; }

		public IContainable Child2 { get; set; }

		/// <summary>
		/// Fails when both slots are full or the item is already here. The first child fills the
		/// rect with ratio 1; the second splits it in half along the given direction, else the
		/// current one, else Left.
		/// </summary>
		public bool TryAddToContainer(IContainable newContained, SplitDirection? direction = null)
		{
			if (Child1 != null && Child2 != null) return false;
			if (newContained.ContainedIn == this || Child1 == newContained || Child2 == newContained) return false;

			// Set before placement so the child's object is moved under this one when both objects
			// exist.
			newContained.ContainedIn = this;

			//No children yet.
			if (Child1 == null)
			{
				Child1 = newContained;

				SplitRatio = 1;

				EnforceSizeRequirements();
				return true;
			}

			if (direction == null)
			{
				if (CurrentSplitDirection == null)
				{
					Debug.LogWarning($"Split direction was not provided for {this} when adding {newContained}. Default {SplitDirection.Left} is used.");
				}

				direction = CurrentSplitDirection ?? SplitDirection.Left;
			}

			if (Child2 == null)
			{
				CurrentSplitDirection = direction;

				// if split direction is left or bottom then child1 will be the new region - child2 would remain the same.
				bool newRegionIsFirst = direction is SplitDirection.Left or SplitDirection.Bottom;
				// SetRegionBoundary gives Child1 the low-coordinate side, which is why Left and
				// Bottom put the new item there.
				Child2 = newRegionIsFirst ? Child1 : newContained;
				Child1 = newRegionIsFirst ? newContained : Child1;

				SplitRatio = 0.5f;
				EnforceSizeRequirements();
				return true;
			}

			return false;
		}

		/// <summary>
		/// Logs and stops when the item is not a child; otherwise it clears that slot and passes
		/// this container to WindowingUtilities.DemoteFromContainer.
		/// </summary>
		public void RemoveFromContainer(IContainable contained)
		{
			if (contained == Child1)
			{
				Child1 = null;
			}
			else if (contained == Child2)
			{
				Child2 = null;
			}
			else
			{
				Debug.LogError($"Containable {contained} was not found in container {this}");
				return;
			}

			WindowingUtilities.DemoteFromContainer(this);
		}

		/// <summary>
		/// Backs the Bounds setter: it stores the rectangle, resizes the object if one exists, then
		/// has each child lay out its own children, so a change spreads down the tree.
		/// </summary>
		private void ResizeObject(Bounds b)
		{
			bounds = b;

			if (HasInstance())
				Instance.Self.ResizeUnityObject(b);
			
			Child1 ?.EnforceSizeRequirements();
			Child2 ?.EnforceSizeRequirements();
		}

		/// <summary>
		/// Two containables are equal when their bounds match and their parents are equal, compared
		/// up the chain; Name and children are not compared.
		/// </summary>
		public override bool Equals(object obj)
		{
			return obj is IContainable containable &&
			       Bounds.Equals(containable.Bounds) &&
			       (ContainedIn == null
				       ? containable.ContainedIn == null
				       : (ContainedIn.Equals(containable.ContainedIn)));
		}

		public override int GetHashCode()
		{
			return HashCode.Combine(boundaryLineInstance, bounds, containedIn);
		}

		public override string ToString()
		{
			return ToString(null, System.Globalization.CultureInfo.CurrentCulture);
		}

		/// <summary>
		/// Returns Name whatever the format or provider.
		/// </summary>
		public string ToString(string format, IFormatProvider formatProvider)
		{
			return Name;
		}
	}
}
