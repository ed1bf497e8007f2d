/*
 * Flattens nested collections of matchable items and tests them against a search string.
 */
using System.Collections.Generic;

namespace ValdeDor.Common.Utilities.UI
{
	public static class IMatchableUtility
	{
		/// <summary>
		/// Depth first: yields the object if it is an IMatchable, then, if it is also an
		/// IEnumerable of IMatchable, the results of recursing into each entry; null yields
		/// nothing.
		/// </summary>
		public static IEnumerable<IMatchable> GetMatchablesRecursive(this System.Object obj)
		{
			if (obj == null)
				yield break;

			if (obj is IMatchable matchable)
				yield return matchable;

			if (!(obj is IEnumerable<IMatchable> matchables))
				yield break;

			foreach (var entry in matchables)
			{
				foreach (var child in GetMatchablesRecursive(entry))
				{
					yield return child;
				}
			}
		}

		/// <summary>
		/// An empty search matches everything; otherwise some keyword must contain the search
		/// text, ignoring case.
		/// </summary>
		public static bool Matches(this IMatchable matchable, string search)
		{
			if (string.IsNullOrEmpty(search))
				return true;

			foreach (var keyword in matchable.GetKeywords())
			{
				// Null keywords are skipped and the first hit ends the search.
				if (keyword != null && keyword.Contains(search, System.StringComparison.OrdinalIgnoreCase))
					return true;
			}

			return false;
		}
	}
}
