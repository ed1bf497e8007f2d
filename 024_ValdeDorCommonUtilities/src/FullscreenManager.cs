/*
 * Keeps the window's fullscreen mode across scenes and sessions: Awake keeps this object alive
 * across scene loads and restores the stored flag, Update toggles it on F11, and SetFullscreen
 * writes the screen mode and the stored string together.
 */
using UnityEngine;
using UnityEngine.Serialization;

namespace ValdeDor.Common.Utilities
{
    public class FullscreenManager : MonoBehaviour
    {
        const string _fullscreenPlayerPrefKey = "fullscreen";
        static bool s_isFullscreen;

        void Awake()
        {
            DontDestroyOnLoad(gameObject);

            // Set the initial fullscreen from the stored value
            if (bool.TryParse(PlayerPrefs.GetString(_fullscreenPlayerPrefKey), out var isFullscreen))
            {
                // Reached only when a stored string parses as a bool; otherwise the current screen
                // mode is left alone.
                SetFullscreen(isFullscreen);
            }
        }

        void Update()
        {
            var f11Pressed = Input.GetKeyDown(KeyCode.F11);
            var commandAndF11Pressed = (Input.GetKeyDown(KeyCode.LeftCommand) || Input.GetKeyDown(KeyCode.RightCommand)) && f11Pressed;

            if (f11Pressed || commandAndF11Pressed)
            {
                SetFullscreen(!s_isFullscreen);
            }
        }

        public static void SetFullscreen(bool isFullscreen)
        {
            s_isFullscreen = isFullscreen;
            Screen.fullScreen = isFullscreen;
            PlayerPrefs.SetString(_fullscreenPlayerPrefKey, s_isFullscreen.ToString());
        }
    }
}
