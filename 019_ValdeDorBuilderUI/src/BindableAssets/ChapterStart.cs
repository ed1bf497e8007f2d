/*
 * Fixed Start node of a chapter graph, with a single Chapter-typed output socket. Its Guid is
 * parsed from a constant string on every read, so all instances share one identity.
 */
using System;
using ValdeDor.Common.Utilities.UI.Binding;

namespace ValdeDor.Builder.UI.BindableAssets
{
    public class ChapterStart : IConnectable
    {
        private const string guid = "B99FDA10-D4B8-4931-9F6B-665ABEC07604";
        public static Guid ConstantGuid => new Guid(guid);
        public Guid Guid => ConstantGuid;

        public string Label => "Start";
        public AssetType AssetType => AssetType.Chapter;

        public Connection Output { get; }
        public IBindableListRO<IConnection> Connections { get; }

        public ChapterStart()
        {
            Output = new Connection(this, AssetType.Chapter, false);
            Connections = new BindableList<IConnection>
            {
                Output
            };
        }
    }
}
