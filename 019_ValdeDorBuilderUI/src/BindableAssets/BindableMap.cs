/*
 * Binds a map for the builder UI, copying its guid and name while bound and clearing them on
 * unbind; Poll does nothing.
 */
using System;
using ValdeDor.Common.Assets.Types.Maps;
using ValdeDor.Common.Utilities;
using ValdeDor.Common.Utilities.UI.Binding;

namespace ValdeDor.Builder.UI.BindableAssets
{
    public class BindableMap : IBind<Map>, IBind, IGuid, ILabel, IAsset, IPoll
    {
        public Map Target { get; private set; }

        public Guid Guid { get; private set; }
        public string Label { get; private set; }
        public AssetType AssetType => AssetType.Map;

        public void Bind(Map bindable)
        {
            // Rebinding resets the previous map first, and a null map leaves this unbound with an
            // empty label and an empty guid.
            Unbind();
            if (bindable is null)
                return;
            Target = bindable;
            Guid = Target.Guid;
            Label = Target.Name;
        }

        public void Unbind()
        {
            if (Target is null)
                return;

            Label = "";
            Guid = Guid.Empty;

            Target = null;
        }

        public void Poll()
        {
        }

        public BindableMap()
        {
        }
    }
}
