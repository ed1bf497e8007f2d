/*
 * Declares a HUD config type that adds nothing to ConfigUi and only inherits its behaviour.
 */
using ValdeDor.Common.Assets.Types.Sparks.Elements.Common;
using ValdeDor.Common.Assets.Types.Sparks.Elements.Libraries.Traits;
using ValdeDor.Common.Utilities;

namespace ValdeDor.Common.Assets.Types.Sparks.Configs
{
    public class ConfigHUD : ConfigUi
    {

    }
}
