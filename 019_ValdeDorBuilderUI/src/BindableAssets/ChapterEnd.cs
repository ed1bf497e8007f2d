/*
 * Fixed End node of a chapter graph, with a single Chapter-typed input socket. Its Guid is parsed
 * from a constant string on every read, so every instance reports the same identity.
 */
using System;
using ValdeDor.Common.Utilities.UI.Binding;

namespace ValdeDor.Builder.UI.BindableAssets
{
    public class ChapterEnd : IConnectable
    {
        private const string guid = "3399FA79-703C-4E57-8FCE-5B2855A31E13";
        public static Guid ConstantGuid => new Guid(guid);
        public Guid Guid => ConstantGuid;

        public string Label => "End";
        public AssetType AssetType => AssetType.Chapter;

        public Connection Input { get; }
        public IBindableListRO<IConnection> Connections { get; }

        public ChapterEnd()
        {
            Input = new Connection(this, AssetType.Chapter, true);
            Connections = new BindableList<IConnection>
            {
                Input
            };
        }
    }
}
