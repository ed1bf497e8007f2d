using System;

namespace ValdeDor.Builder.UI
{

	/// <summary>
	/// Creates the data for creating in-app book notes.
	/// </summary>
	[Serializable]
	public class BookNote
	{

		/// Retrieves and sets the name of the book note.
		public string Name { get; set; }
		/// Retrieves and sets the text content of the book note.
		public string Text { get; set; }

		/// <summary>
		/// Constructor that initializes the fields.
		/// </summary>
		/// <param name="name">The name of the book note.</param>
		/// <param name="text">The text of the book note.</param>
		public BookNote(string name, string text)
		{
			Name = name;
			Text = text;
		}

		/// The string representation of the book note.
		/// <returns>Returns a string with the book note's name.</returns>
		public override string ToString()
		{
			// Shows only the name, for example in lists. The text is left out.
			return Name;
		}
	}
}
