// Stand-in for Unity UI Extensions' FlowLayoutGroup (UnityEngine.UI.Extensions): a layout group that
// wraps children into rows or columns. Like the other layout groups here it keeps its settings and does
// no layout, so rects stay as set.
namespace UnityEngine.UI.Extensions
{
    public class FlowLayoutGroup : LayoutGroup
    {
        public enum Axis
        {
            Horizontal = 0,
            Vertical = 1
        }

        public float SpacingX;
        public float SpacingY;
        public bool ExpandHorizontalSpacing;
        public bool ChildForceExpandWidth;
        public bool ChildForceExpandHeight;
        public bool invertOrder;
        public Axis startAxis = Axis.Horizontal;

        public override void CalculateLayoutInputVertical()
        {
        }

        public override void SetLayoutHorizontal()
        {
        }

        public override void SetLayoutVertical()
        {
        }
    }
}
