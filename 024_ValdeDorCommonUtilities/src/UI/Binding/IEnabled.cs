/*
 * Exposes an enabled flag that can be read and set.
 */
namespace ValdeDor.Common.Utilities.UI.Binding
{
    public interface IEnabled
    {
        bool Enabled { get; set; }
    }
}
