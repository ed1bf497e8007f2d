/*
 * Wraps a Book for the UI, caching its Guid and Name when it is bound and resetting them when it
 * is unbound.
 */
using System;
using ValdeDor.Common.Assets.Types.Books;
using ValdeDor.Common.Utilities;
using ValdeDor.Common.Utilities.UI.Binding;

namespace ValdeDor.Builder.UI.BindableAssets
{
    public class BindableBook : IBind<ValdeDor.Common.Assets.Types.Books.Book>, IBind, IGuid, ILabel, IAsset, IPoll
    {
        public Book Target { get; private set; }
        public Guid Guid { get; private set; }
        public string Label { get; private set; }
        public AssetType AssetType => AssetType.Book;

        public void Bind(ValdeDor.Common.Assets.Types.Books.Book bindable)
        {
            // Clears any previous target first, so a null argument leaves the object fully
            // unbound.
            Unbind();
            if (bindable == null)
                return;

            Target = bindable;
            Guid = Target.Guid;
            // The label is captured once here, and Poll does not refresh it.
            Label = Target.Name;
        }

        public void Unbind()
        {
            // Does nothing when unbound, so it can be called repeatedly.
            if (Target == null)
                return;

            Label = "";
            Guid = Guid.Empty;
            Target = null;
        }

        public void Poll()
        {
        }
    }
}
