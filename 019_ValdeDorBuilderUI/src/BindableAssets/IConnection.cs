/*
 * Contract of a socket: a read-only list of its linked sockets, owned by an IConnectable, with
 * direction, type flags, a pending request and a validity check.
 */
using ValdeDor.Common.Utilities;
using ValdeDor.Common.Utilities.UI.Binding;

namespace ValdeDor.Builder.UI.BindableAssets
{
    public interface IConnection : IBindableListRO<IConnection>, IElement<IConnectable>
    {
        bool IsInput { get; }
        bool IsOutput { get; }
        AssetType ConnectionAssetType { get; }
        IConnection ConnectionRequested { get; set; }
        bool IsValidConnection(IConnection connection);
        bool Contains(IConnection asset);
    }
}
