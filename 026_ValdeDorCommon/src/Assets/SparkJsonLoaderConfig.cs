namespace ValdeDor.Common.Assets
{
    /// <summary>
    /// Only settings are held here; changes must be made before the loader starts preparing
    /// packages.
    /// </summary>
    public static class SparkJsonLoaderConfig
    {
        /*
         * over writing this value in your app start up routine will change how the spark loader prepares packages for download
         * in desktop and android this defaults to -1 to indicate the system should use as many threads as it can handle
         */
        public static int MaxThreadCount = -1;
    }
}
