/*
 * Defines binary memory-size units, which other Constants parts use to express byte budgets.
 */
namespace ValdeDor.Common.Utilities
{
    public partial class Constants
    {
        //Memory constants
        public const long GiB = 1024 * 1024 * 1024;
        public const long MiB = 1024 * 1024;
        public const long KiB = 1024;
        
        public const int BytesPerTriangle = 30;
    }
}
