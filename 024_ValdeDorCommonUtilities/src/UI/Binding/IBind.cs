namespace ValdeDor.Common.Utilities.UI.Binding
{
    /// <summary>
    /// Something bound to a target, which can be released without knowing the target's type.
    /// </summary>
    public interface IBind
    {
        void Unbind();
    }
}
