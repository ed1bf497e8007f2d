/*
 * Measures elapsed seconds for each calling source file. Start records the current time under the
 * caller's file name, and Print logs the seconds since that mark, or INVALID if no mark exists for
 * that name; lines reach the Unity log only while the logging flag is set.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace ValdeDor.Common.Utilities
{
    public class Analysis
    {
        private static bool _doLog = false;
        private static Dictionary<string, DateTime> _labelToDateTime = new Dictionary<string, DateTime>();

        public static void Start([CallerFilePath] string name = "")
	    {
			// Keys on the file name alone, so files with the same name in different folders share
			// one timer.
			name = Path.GetFileName(name);
            _labelToDateTime[name] = DateTime.Now;
        }

        public static void Print(string label, [CallerFilePath] string name = "")
		{
            name = Path.GetFileName(name);
			string description = "Analysis: " + name + ":, " + label;
            if (_labelToDateTime.TryGetValue(name, out var time))
            {
	            Log($"[{DateTimeOffset.Now:O}], {description}:, {(DateTime.Now - time).TotalSeconds}");
            }
            else
            {
	            Log($"{description}: INVALID");
            }
        }
        
        private static void Log(string msg)
        {
	        if (_doLog) Debug.Log(msg);
        }
    }
}
