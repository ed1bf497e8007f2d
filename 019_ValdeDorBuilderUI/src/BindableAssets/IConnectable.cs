/*
 * Contract for graph nodes that expose sockets. The default IsConnected treats a node as connected
 * to itself, and to another node when any socket of one lists a socket of the other. Both
 * directions are checked, so a link recorded on only one side still counts. Also declares the sub
 * graph kinds.
 */
using ValdeDor.Common.Utilities;
using ValdeDor.Common.Utilities.UI.Binding;

namespace ValdeDor.Builder.UI.BindableAssets
{
    public interface IConnectable : IAsset
    {        
        IBindableListRO<IConnection> Connections { get; }

        bool IsConnected(IConnectable connectable)
        {
            if (connectable == this)
                return true;

            foreach (var connection in Connections)
            foreach (var otherConnection in connectable.Connections)
            {
                if (connection.Contains(otherConnection))
                    return true;
                if (otherConnection.Contains(connection))
                    return true;
            }

            return false;
        }
    }
}

namespace ValdeDor.Builder.UI
{
    public enum SubGraphKinds
    {
        Generic,
        Step
    }
}
