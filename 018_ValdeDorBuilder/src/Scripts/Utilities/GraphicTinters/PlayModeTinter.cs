/*
 * Tints a graphic while play mode is on, listening to the shared state's play-mode event only
 * while enabled and passing each reported value straight to ToggleTint.
 */
using ValdeDor.Common.Utilities;

namespace ValdeDor.Builder.Scripts.Utilities.GraphicTinters
{
    public class PlayModeTinter : EventTinter
    {
        private void OnEnable()
        {
            Singleton<StateData>.Instance.OnPlayModeChanged += OnPropertyChanged;
        }

        private void OnDisable()
        {
            Singleton<StateData>.Instance.OnPlayModeChanged -= OnPropertyChanged;
        }

        protected void OnPropertyChanged(object sender, bool isOn)
        {
            ToggleTint(isOn);
        }
    }
}
