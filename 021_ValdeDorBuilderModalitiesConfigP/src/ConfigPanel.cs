/*
 * Specializes the spark-type list panel for Config items by supplying its item-order and
 * group-state keys and allowing close only on deletable configs.
 */
using ValdeDor.Common.Assets.Types.Sparks.Configs;
using ValdeDor.Common.Manager;

namespace ValdeDor.Builder.Modalities.ConfigPanel
{
    public class ConfigPanel : SparkTypeListPanel<Config>
    {
        protected override string KEY_ITEM_ORDER
        {
            get { return "UIConfigOrder.json"; }
        }

        protected override string KEY_GROUP_STATE
        {
            get { return "UIConfigGroupState.json"; }
        }

        /// <summary>
        /// A config that is not deletable fails this check.
        /// </summary>
        protected override bool OnCloseValid(Config env)
        {
            return env.IsDeletable;
        }
    }
}
