using ValdeDor.Common.Assets.Types.Sparks.Symbols;
using ValdeDor.Common.Utilities;
using UnityEngine;

namespace Modalities.Content.HudEditor
{
    /// <summary>
    /// Assigned to all preview symbols so we can access the Symbol assets their spawned from
    /// </summary>
    public class PreviewSymbolLink : MonoBehaviour
    {
        /// <summary>
        /// Set only through Initialize, so it stays null until the preview spawner calls it.
        /// </summary>
        public Symbol Symbol { get; private set; }

        public void Initialize(Symbol symbol)
        {
            Symbol = symbol;
        }
    }
}
