using System;
using System.Linq;
using ValdeDor.Common.Assets.Types.Utilities;
using ValdeDor.Common.Utilities;
using UnityEngine;

namespace ValdeDor.Common.Assets.Types.Chapters
{
	public struct ChapterPtr : IGuid
	{
		public Guid Guid { get; set; }

		/// <summary>
		/// Resolves among the loaded book's chapters. The empty pointer stands for "no chapter" and
		/// yields null without an error; any other Guid that matches no chapter logs an error and
		/// yields null.
		/// </summary>
		public static implicit operator Chapter(ChapterPtr ptr)
		{
			if (ptr.Guid == Guid.Empty)
			{
				return null;
			}

			var chapter = Singleton<AssetCache>.Instance.LoadedChapters.FirstOrDefault(x => x.Guid == ptr.Guid);
			if (chapter == null)
			{
				Debug.LogError($"Failed to locate asset for given ChapterPtr: {ptr.Guid}");
			}

			return chapter;
		}

		/// <summary>
		/// A null Chapter throws here when Guid is read.
		/// </summary>
		public static implicit operator ChapterPtr(Chapter chapter)
		{
			return new ChapterPtr { Guid = chapter.Guid };
		}
	}
}
