/*
 * Lets a type expose a ModeChangingPanel keyed by an enum.
 */
using UnityEngine.UI;

namespace ValdeDor.Builder.Utilities.Interfaces
{
    public interface IHaveChangeableMode<T> where T : System.Enum
    {
        public ModeChangingPanel<T> Mode { get; }
    }
}
