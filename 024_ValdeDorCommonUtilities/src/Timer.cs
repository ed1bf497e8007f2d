/*
 * Measures elapsed time between named checkpoints on one running stopwatch. The constructor stores
 * the name as entry zero, AddLog appends each checkpoint with its cumulative ticks, and the
 * indexer turns neighbouring entries into durations for GetLog and GetAllLogs.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace ValdeDor.Common.Utilities
{
    public class Timer
    {
        private Stopwatch stopwatch;
        /// <summary>
        /// Entry 0 holds the timer name, and each later entry holds a checkpoint message with its
        /// cumulative ticks.
        /// </summary>
        private List<(string Message, long Ticks)> logsAndTicks;

        public static double TicksPerMs =>
            Stopwatch.Frequency / 1000.0;
        public static double MsPerTick =>
            1000.0 / Stopwatch.Frequency;
        public int LogCount =>
            logsAndTicks.Count - 1;
        public string Name =>
            logsAndTicks[0].Message;
        public (string Message, double Ms) this[int i]
        {
            get
            {
                (string Message, long Ticks) current = logsAndTicks[i];
                (string Message, long Ticks) next = logsAndTicks[i + 1];
                // Each span is labelled by its ending checkpoint; entries at 0 and 30000 ticks
                // with a 10 MHz Frequency give 3 ms.
                return (next.Message, (next.Ticks - current.Ticks) * MsPerTick);
            }
        }

        public Timer(string name)
        {
            logsAndTicks = new List<(string, long)>();

            stopwatch = Stopwatch.StartNew();
            AddLog(name);
        }

        public void AddLog(string log)
        {
            // Pausing keeps the list append out of the measured time.
            stopwatch.Stop();
            logsAndTicks.Add((log, stopwatch.ElapsedTicks));
            stopwatch.Start();
        }

        public string GetLog(int i)
        {
            (string Message, double Ms) log = this[i];
            return $"{log.Message}: {log.Ms} ms";
        }

        public string GetAllLogs()
        {
            // The header total runs to now, so it includes time after the last checkpoint.
            double elapsedMs = stopwatch.ElapsedTicks * MsPerTick;
            string newline = Environment.NewLine;
            string message = $"{Name}: {elapsedMs} ms{newline}";
            for (int i = 0; i < LogCount; i++)
            {
                message += GetLog(i) + newline;
            }
            return message;
        }
    }
}
