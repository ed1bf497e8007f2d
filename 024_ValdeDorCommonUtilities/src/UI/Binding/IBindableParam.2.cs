/*
 * Typed bindable parameter that is also a writable value wrapper.
 */
namespace ValdeDor.Common.Utilities.UI.Binding
{
    public interface IBindableParam<T> : IBindableParam, IValueWrapper<T>
    {
    }
}
