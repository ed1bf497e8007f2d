/*
 * Abstract, empty layer between Config and UI configs such as BackgroundSpark and ConfigHUD,
 * grouping them by type.
 */
using ValdeDor.Common.Architecture.Entities;
using ValdeDor.Common.Assets.Types.Sparks.Elements.Common;
using ValdeDor.Common.Assets.Types.Sparks.Elements.Libraries.Traits;
using ValdeDor.Common.Utilities;

namespace ValdeDor.Common.Assets.Types.Sparks.Configs
{
    public abstract class ConfigUi : Config
    {
    }
}
