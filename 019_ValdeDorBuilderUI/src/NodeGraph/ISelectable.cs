/*
 * Reports whether a node-graph item is currently selected.
 */
namespace ValdeDor.Builder.UI.NodeGraph
{
    public interface ISelectable
    {
        bool IsSelected { get; }
    }
}
