using UnityEngine;
using UnityEngine.UI;

namespace ValdeDor.Builder.Manager
{
    /// <summary>
    /// The ribbon's Play control: a toggle that enters and leaves Play Mode and a button that
    /// restarts it, bound to the current <see cref="PlayModeSession"/>. The controls follow the
    /// session's ControlsChanged and rebind when a book change replaces the session.
    /// </summary>
    public class PlayModeControls : MonoBehaviour
    {
        [SerializeField] private Toggle _playToggle;
        [SerializeField] private Button _restartButton;
        /// <summary>
        /// Optional; shown while a stop is cancelling a start that is still running.
        /// </summary>
        [SerializeField] private GameObject _cancellingIndicator;

        private PlayModeSession _session;

        private void OnEnable()
        {
            _playToggle.onValueChanged.AddListener(OnToggleChanged);
            _restartButton.onClick.AddListener(OnRestart);
            PlayModeSession.CurrentChanged += Bind;
            Bind(PlayModeSession.Current);
        }

        private void OnDisable()
        {
            _playToggle.onValueChanged.RemoveListener(OnToggleChanged);
            _restartButton.onClick.RemoveListener(OnRestart);
            PlayModeSession.CurrentChanged -= Bind;
            Bind(null);
        }

        private void Bind(PlayModeSession session)
        {
            if (_session != null) _session.ControlsChanged -= Refresh;
            _session = session;
            if (_session != null) _session.ControlsChanged += Refresh;
            Refresh();
        }

        private void Refresh()
        {
            // The toggle is set without notifying, so showing the session's state never asks the
            // session to change it.
            _playToggle.SetIsOnWithoutNotify(_session != null && _session.ToggleIsOn);
            _playToggle.interactable = _session != null && _session.CanToggle;
            _restartButton.interactable = _session != null && _session.CanRestart;
            if (_cancellingIndicator != null)
                _cancellingIndicator.SetActive(_session != null && _session.CancellationFeedbackVisible);
        }

        private void OnToggleChanged(bool isOn)
        {
            // A book session that ended leaves no session bound; the next press starts a new one.
            if (_session == null) Bind(PlayModeSession.Current);
            _session.TogglePlayMode(isOn);
            // A press the session drops (debounce, a transition running) raises no change, so the
            // toggle is put back to the session's state here too.
            Refresh();
        }

        private void OnRestart()
        {
            if (_session == null) return;
            _session.Restart();
            Refresh();
        }
    }
}
