using System;
using System.IO;
using System.Text.RegularExpressions;

namespace ValdeDor.Common.Ember
{
	/// <summary>
	/// A parser to handle the special metadata tokens found in ember files
	/// </summary>
	public class EmberElementParser
	{
		private const string NameLineRegex = @"\/\/\s*Name:\s*(\w+)";
		private const string ParameterLineRegex = @"\/\/\s*Parameter:\s*(\w+ \w+)";
		private const string TypeLineRegex = @"\/\/\s*Type:\s*(\w+)";
		
		/// <summary>
		/// Reads Name and Type tags only from the leading run of "//" and blank lines. A later tag
		/// overwrites an earlier one. The whole file is always returned, joined with '\n'.
		/// </summary>
		public static string LoadEmberFile(string filePath, out string name, out Type type)
		{
			var lines = File.ReadAllLines(filePath);

			//reset the out params
			name = string.Empty;
			type = null;
			
			foreach (var line in lines)
			{
				//break on first empty or non comment line, special comments will be at top of document
				if(!line.StartsWith("//") && !string.IsNullOrWhiteSpace(line))
					break;
			
				//tmp cache name
				CheckForName(ref name, line);
				
				//tmp cache type
				CheckForType(ref type, line);
			}
			
			//re-join and return the lines back to the edit/play window
			return string.Join('\n', lines);
		}
			
		private static void CheckForName(ref string name, string line)
		{
			var match = Regex.Match(line, NameLineRegex);
			if (!match.Success || match.Groups.Count <= 1) 
				return; 
			
			name = match.Groups[1].Value;
		}
		
		private static void CheckForType(ref Type type, string line)
		{
			var match = Regex.Match(line, TypeLineRegex);
			if (!match.Success || match.Groups.Count <= 1) 
				return;
			
			var s = match.Groups[1].Value;
			// Matching is case-sensitive. Only string, bool/boolean, float and int/integer set a
			// type. Any other word leaves type as it was, which is null if no earlier tag matched.
			switch (s)
			{
				case "string":
					type = typeof(string);
					break;
				case "bool":
				case "boolean":
					type = typeof(bool);
					break;
				case "float":
					type = typeof(float);
					break;
				case "int":
				case "integer":
					type = typeof(int);
					break;
			}
		}
	}
}
