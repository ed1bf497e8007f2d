using System.Collections.Generic;

namespace ValdeDor.Common.Utilities.UI
{
	public static class IMatchableUtility
	{
		/// <summary>
		/// Yields obj itself if matchable, then recurses into it when it also enumerates
		/// matchables.
		/// </summary>
		public static IEnumerable<IMatchable> GetMatchablesRecursive(System.Object obj)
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
	}
}
