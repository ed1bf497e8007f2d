/*
 * A config labelled "Modifiers" for display that adds no behaviour; its teardown does nothing.
 */
#region Namespaces

using ValdeDor.Common.Utilities;

#endregion

namespace ValdeDor.Common.Assets.Types.Sparks.Configs
{
  [DisplayName("Modifiers")]
  public class Modifiers : Config
  {
    #region Methods

    protected override void DeInitialize()
    {
    }

    #endregion
  }
}
