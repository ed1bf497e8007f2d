/*
 * Picks a parallelism limit: a positive maxThreadCount is used as is, while zero or less gives
 * half the processor count, rounded down.
 */
using System;

namespace ValdeDor.Common.Utilities
{
    public static class ParallelSettings
    {
        public static int GetMaxDegreeOfParallelism(int maxThreadCount)
        {
            if (maxThreadCount <= 0)
            {
                return Environment.ProcessorCount / 2;
            }
            else
            {
                return maxThreadCount;
            }
        }
    }
}
