/*
 * Holds small shared constants: enums for platform, camera and system modes, PlayerPrefs key
 * names, reserved key strings, support link strings, input control scheme names, and two helpers.
 * One helper turns an FPS mode into a frame rate; the other derives neighbouring scene build
 * indices that are clamped to the scenes in build settings.
 */
using System;
using System.ComponentModel;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace ValdeDor.Common.Utilities
{
    public partial class Constants
    {
        /// <summary>
        /// TextureLimit and BudgetSize both switch over every member of this enum and throw for
        /// values they do not list. A new platform needs a case in each.
        /// </summary>
        public enum Platform
        {
            Pico3,
            Pico4,
            Quest2,
            Quest3,
            Mobile,
            Desktop
        }

        public enum PlayerCameraScheme
        {
            FirstPerson,
            ThirdPerson,
            TopDown
        }

        public enum SystemState
        {
            External,
            Authoring,
            Player
        }

        public enum SystemVersion
        {
            Stable,
            Lite
        }

        public enum Packages
        {
            Sparkify
        }

        /// <summary>
        /// These strings are the keys under which values are stored in PlayerPrefs. Renaming one
        /// leaves data saved under the old key unreachable.
        /// </summary>
        public class PlayerPrefNames
        {
            public const string HasEulaBeenAcceptedPlayerPrefName = "EULAAccepted";
            public const string BonfireAssetDataSourcePlayerPrefName = "BuilderAssetDataSources";
            
            public const string BonfireAssetChannelSourcePlayerPrefName = "BuilderAssetChannelSources";     //Preferred User Content Sources    
            public const string LastPerformanceMode = "LastPerformanceMode";
            public const string RecentBooksPlayerPref = "RecentBooksList";
        }

        /// <summary>
        /// Fixed key strings. The left and right variants differ from GrabPoint only by a suffix.
        /// </summary>
        public class ReservedKeyValues
        {
            public const string GrabPoint = "GrabPoint";
            public const string LeftGrabPoint = "GrabPointLeft";
            public const string RightGrabPoint = "GrabPointRight";
        }

        public class PlayerStats
        {
            public const float InteractionDistance = 1f;
        }

        /// <summary>
        /// Maps the FPS mode enum to target frame rates.
        /// </summary>
        public static class FPSModes {
            public enum FPSModesEnum
            {

                Standard = 0,
                /// <summary>
                /// The Description text is what EnumUtility.GetLabel returns for this member.
                /// Members without one get null from that method.
                /// </summary>
                [Description("Battery Saver")]
                BatterySaver = 1,
                Performant = 2,
            }
            /// <summary>
            /// Takes a plain Enum so callers can pass any enum. Anything that is not an
            /// FPSModesEnum falls back to 72.
            /// </summary>
            public static int GetFPSFromMode(Enum fpsMode) {
                // A boxed enum of another type fails the "as" cast and gives null, which is not a
                // throw. So GetFPSFromMode(PlayerCameraScheme.TopDown) returns 72.
                var mode = fpsMode as FPSModesEnum?;
                if (!mode.HasValue) return 72;

                // Example: BatterySaver returns 30 and Performant returns 144. An undefined
                // numeric value such as (FPSModesEnum)9 reaches the default arm and returns 72.
                return mode.Value switch
                {
                    FPSModesEnum.Standard => 72,
                    FPSModesEnum.BatterySaver => 30,
                    FPSModesEnum.Performant => 144,
                    _ => 72
                };
            }
        }

        /// <summary>
        /// Const link strings for documentation, support and bug reports.
        /// </summary>
        public class URLAddresses
        {
            public const string Docs = "https://docs.vendor.example/";
            public const string Support = @"https://support.vendor.example/servicedesk/customer/portal/100";
            public const string BuilderBugReport = @"https://support.vendor.example/servicedesk/customer/portal/100/group/100/create/205";
        }
        
        public static class Scenes
        {
            /// <summary>
            /// Clamps the next index into the build list. With 5 scenes and the active scene at
            /// index 4, the result is Clamp(5, 0, 4) = 4, so it stays on the last scene instead of
            /// wrapping.
            /// </summary>
            public static int SceneBuildIndexNext => Mathf.Clamp(
                SceneManager.GetActiveScene().buildIndex + 1,
                SceneBuildIndexFirst,
                SceneBuildIndexLast);
            
            /// <summary>
            /// At index 0 the result is Clamp(-1, 0, last) = 0, so it stays on the first scene.
            /// </summary>
            public static int SceneBuildIndexPrev => Mathf.Clamp(
                SceneManager.GetActiveScene().buildIndex - 1,
                SceneBuildIndexFirst,
                SceneBuildIndexLast);

            /// <summary>
            /// Max with 0 keeps the upper bound from falling below the lower bound when build
            /// settings list no scenes: Max(-1, 0) = 0.
            /// </summary>
            public static int SceneBuildIndexLast => Mathf.Max(
                SceneManager.sceneCountInBuildSettings - 1,
                0
            );
            
            public static int SceneBuildIndexFirst => 0;
        }
        
        public static class ControlSchemes
        {
            public const string Keyboard = "Keyboard";
            public const string Gamepad = "Gamepad";
            public const string Touch = "Touch";
        }
    }
}
