using System.Text;

namespace ValdeDor.Common.Ember
{
	public static class StringCaseExtensions
	{
		/// <summary>
		/// Makes a script identifier of a label: "Question Text" becomes "questionText". Characters
		/// other than letters, digits and '_' separate words; the first word starts lower case,
		/// each later word upper case, the rest is kept.
		/// </summary>
		public static string ToCamelCase(this string text)
		{
			if (string.IsNullOrEmpty(text))
				return text;

			var builder = new StringBuilder(text.Length);
			var startOfWord = false;
			foreach (var c in text)
			{
				if (!char.IsLetterOrDigit(c) && c != '_')
				{
					startOfWord = builder.Length > 0;
					continue;
				}

				if (builder.Length == 0)
					builder.Append(char.ToLowerInvariant(c));
				else
					builder.Append(startOfWord ? char.ToUpperInvariant(c) : c);
				startOfWord = false;
			}
			return builder.ToString();
		}
	}
}
