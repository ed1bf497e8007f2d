/*
 * Gives a maximum texture dimension and an overall memory budget for each Platform value. Both
 * lookups throw ArgumentOutOfRangeException for a platform without a case.
 */
namespace ValdeDor.Common.Utilities
{
    public partial class Constants
    {
        public static class TextureLimit
        {
            public const int Pico3 = 256;
            public const int Pico4 = 512;
            public const int Quest2 = 256;
            public const int Quest3 = 512;
            public const int Mobile = 512;
            public const int Desktop = 1024;
            /// <summary>
            /// The constant returned is the texture's side length, e.g. 1024 for Desktop.
            /// </summary>
            public static int GetByPlatform(Platform platform)
            {
                return platform switch
                {
                    Platform.Pico3 => Pico3,
                    Platform.Pico4 => Pico4,
                    Platform.Quest2 => Quest2,
                    Platform.Quest3 => Quest3,
                    Platform.Mobile => Mobile,
                    Platform.Desktop => Desktop,
                    _ => throw new System.ArgumentOutOfRangeException(nameof(platform), platform, null)
                };
            }
            
            /// <summary>
            /// Squares the dimension and multiplies by 4, all in long. Example: 512 gives 512 × 512
            /// × 4 = 1,048,576 bytes, exactly 1 MiB.
            /// </summary>
            public static long GetMaxByteSize(Platform platform)
            {
                long dimension = GetByPlatform(platform);
                return dimension * dimension * 4;
            }
        }

        /// <summary>
        /// Budgets are whole GiB counts per platform.
        /// </summary>
        public static class BudgetSize
        {
            /// <summary>
            /// GiB is a long constant, so the multiplication is done in long. 2 × GiB =
            /// 2,147,483,648, which is one more than int.MaxValue.
            /// </summary>
            public const long Pico3 = 2 * GiB;
            public const long Pico4 = 3 * GiB;
            public const long Quest2 = 3 * GiB;
            public const long Quest3 = 4 * GiB;
            public const long Mobile = 3 * GiB;
            public const long Desktop = 6 * GiB;
            /// <summary>
            /// Same platform-to-value switch as TextureLimit.GetByPlatform, returning bytes.
            /// </summary>
            public static long GetByPlatform(Platform platform)
            {
                return platform switch
                {
                    Platform.Pico3 => Pico3,
                    Platform.Pico4 => Pico4,
                    Platform.Quest2 => Quest2,
                    Platform.Quest3 => Quest3,
                    Platform.Mobile => Mobile,
                    Platform.Desktop => Desktop,
                    _ => throw new System.ArgumentOutOfRangeException(nameof(platform), platform, null)
                };
            }
        }
    }
}
