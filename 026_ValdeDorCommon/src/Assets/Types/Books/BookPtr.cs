/*
 * Refers to a book by guid. Converting a Book takes its guid. Converting back resolves only
 * against the cache's currently loaded book, and logs an error and yields null for any other guid.
 */
using System;
using ValdeDor.Common.Assets.Types.Utilities;
using ValdeDor.Common.Utilities;
using UnityEngine;

namespace ValdeDor.Common.Assets.Types.Books
{
	public struct BookPtr : IGuid
	{
		public Guid Guid { get; set; }

		public static implicit operator Book(BookPtr ptr)
		{
			if (Singleton<AssetCache>.Instance.LoadedBook.Guid == ptr.Guid)
			{
				return Singleton<AssetCache>.Instance.LoadedBook;
			}
			
			Debug.LogError($"Failed to locate asset for given BookPtr: {ptr}");
			return null;
		}
		

		public static implicit operator BookPtr(Book ptr)
		{
			var ret = new BookPtr();
			ret.Guid = ptr.Guid;
			return ret;
		}
	}
}
