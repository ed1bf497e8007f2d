/*
 * Tints a graphic while behaviors are frozen. On enable it listens to the shared state's property
 * changes and applies the current frozen flag at once, then re-tints only when BehaviorsFrozen is
 * reported changed.
 */
using System.ComponentModel;
using ValdeDor.Common.Utilities;

namespace ValdeDor.Builder.Scripts.Utilities.GraphicTinters
{
    public class BehaviorFreezeTinter : EventTinter
    {
        private void OnEnable()
        {
            Singleton<StateData>.Instance.PropertyChanged += this.OnPropertyChanged;
            // Applying the current value here keeps the tint right even if the flag changed while
            // this component was disabled.
            ToggleTint(Singleton<StateData>.Instance.BehaviorsFrozen);
        }

        private void OnDisable()
        {
            Singleton<StateData>.Instance.PropertyChanged -= this.OnPropertyChanged;
        }

        protected void OnPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName != "BehaviorsFrozen")
            {
                return;
            }

            ToggleTint(Singleton<StateData>.Instance.BehaviorsFrozen);
        }
    }
}
