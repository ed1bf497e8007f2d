/*
 * Shows the currently loaded map as a single-entry enum and maps selections back to it. Both
 * conversions ignore their input: the parameter side becomes the map held by StateManager, and the
 * control side selects index 0 of one reused DynamicEnum. Poll keeps that entry's label equal to
 * the map's Name.
 */
using ValdeDor.Common.Assets.Types.Maps;
using ValdeDor.Common.Manager.State;
using ValdeDor.Common.Utilities;
using ValdeDor.Common.Utilities.UI.Binding;
using ValdeDor.Common.Utilities.UI.ParamControls;
using UnityEngine.Events;

namespace ValdeDor.Common.Utilities.UI.AssetControls
{
    public class MapControl : ControlConverter<MapPtr, DynamicEnum>, IPoll
    {
        private DynamicEnum dynamicEnum;
        
        private Map CurrentMap => Singleton<StateManager>.Instance.Assets.Map;

        protected override void Awake()
        {
            base.Awake();
            dynamicEnum = new DynamicEnum();
        }

        protected override MapPtr ConvertValue(DynamicEnum value)
        {
            return CurrentMap;
        }

        protected override DynamicEnum ConvertValue(MapPtr value)
        {
            dynamicEnum.CurrentIndex = 0;
            return dynamicEnum;
        }

        public void Poll()
        {
            dynamicEnum.DisplayNames.SetCount(1);
            dynamicEnum.DisplayNames[0] = CurrentMap.Name;
        }
    }
}
