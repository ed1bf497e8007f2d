using System.Collections.Generic;
using System.Linq;

namespace ValdeDor.Common.Utilities
{
	/// <summary>
	/// Bidirectional dictionary supporting up to one-to-one mappings between
	/// <typeparamref name="TA"/> -&gt; <typeparamref name="TB"/> and <typeparamref name="TB"/> -&gt; <typeparamref name="TA"/>.
	/// </summary>
	public class BiDictionary<TA, TB>
	{
		private readonly Dictionary<TA, TB> forward = new();
		private readonly Dictionary<TB, TA> reverse = new();

		/// <summary>
		/// The forward (<typeparamref name="TA"/> -&gt; <typeparamref name="TB"/>) view.
		/// </summary>
		public IReadOnlyDictionary<TA, TB> Forward => forward;

		/// <summary>
		/// The reverse (<typeparamref name="TB"/> -&gt; <typeparamref name="TA"/>) view.
		/// </summary>
		public IReadOnlyDictionary<TB, TA> Reverse => reverse;

		/// <summary>
		/// Number of pairs in the dictionary.
		/// Key count of <see cref="Forward"/> and <see cref="Reverse"/> are equal.
		/// </summary>
		public int Count => forward.Count;

		/// <summary>
		/// Adds a key/value pair to the dictionary if the key is not already present.
		/// </summary>
		public bool TryAdd(TA a, TB b)
		{
			// The reverse add can fail on a duplicate value; the forward entry is then rolled back
			// so both sides keep the same pairs.
			if (forward.TryAdd(a, b))
			{
				if (reverse.TryAdd(b, a))
				{
					return true;
				}

				// If the reverse hit, we'll remove the forward mapping.
				forward.Remove(a);
			}

			return false;
		}
		
		/// <summary>
		/// Removes a value from the dictionary by forward key.
		/// </summary>
		/// <param name="a">The key of type TA.</param>
		/// <returns>
		/// <c>true</c> if the <typeparamref name="TB"/> was found and successfully removed;
		/// otherwise, <c>false</c>.
		/// </returns>
		public bool RemoveA(TA a)
		{
			// Short-circuits, so nothing is removed when the key is absent.
			return forward.TryGetValue(a, out var b)
				&& forward.Remove(a)
				&& reverse.Remove(b);
		}
		
		/// <summary>
		/// Removes a value from the dictionary by reverse key.
		/// </summary>
		/// <param name="b">The key of type TB.</param>
		/// <returns>
		/// <c>true</c> if the <typeparamref name="TA"/> was found and successfully removed;
		/// otherwise, <c>false</c>.
		/// </returns>
		public bool RemoveB(TB b)
		{
			return reverse.TryGetValue(b, out var a)
				&& reverse.Remove(b)
				&& forward.Remove(a);
		}
		
		/// <summary>
		/// Clears both sides of the dictionary.
		/// </summary>
		public void Clear()
		{
			forward.Clear();
			reverse.Clear();
		}
	}
}
