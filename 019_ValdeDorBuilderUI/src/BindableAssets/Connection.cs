/*
 * A socket owned by a node that is itself the list of sockets linked to it. IsItemValid sends the
 * list's item checks through IsValidConnection.
 */
using ValdeDor.Common.Utilities.UI.Binding;
using UnityEngine;

namespace ValdeDor.Builder.UI.BindableAssets
{
    public class Connection : BindableList<IConnection>, IConnection
    {
        public IConnectable Container { get; }
        public bool IsInput { get; }
        public bool IsOutput => !IsInput;
        public AssetType ConnectionAssetType { get; }

        public IConnection ConnectionRequested { get; set; }
            // Set to also create a connection to another when a connected is created to this

        public Connection(IConnectable owner, AssetType connectionAssetType, bool isInput)
        {
            Container = owner;
            IsInput = isInput;
            ConnectionAssetType = connectionAssetType;
        }

        public override bool IsItemValid(in IConnection item) => IsValidConnection(item);

        /// <summary>
        /// Example: a Spark output offered to another Spark's input passes both flag checks (Spark
        /// &amp; Spark), differs in direction, is new and has another owner, so it is valid. A
        /// Chapter socket offered a Spark socket fails at once because Chapter &amp; Spark is None.
        /// </summary>
        public virtual bool IsValidConnection(IConnection connection)
        {
            if (connection == null)
                return false;

            // The other owner's type must overlap this socket's type, and this owner's type must
            // overlap the other socket's type.
            if ((ConnectionAssetType & connection.Container.AssetType) == AssetType.None)
                return false;

            if ((Container.AssetType & connection.ConnectionAssetType) == AssetType.None)
                return false;

            if (connection.IsInput == IsInput)
            {
                return false;
            }

            if (Contains(connection))
                return false;

            // Sockets of the same node never link to each other.
            if (Container == connection.Container)
                return false;

            return true;
        }
    }
}
