/*
 * Exposes whether the element can be interacted with, readable and settable.
 */
namespace ValdeDor.Common.Utilities.UI
{
    public interface IInteractable
    {
        bool IsInteractable { get; set; }
    }
}
