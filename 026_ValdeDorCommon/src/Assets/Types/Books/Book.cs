/*
 * Models a book as an asset whose chapters live in an observable list. The first entry is the
 * start chapter, and ChaptersEnd holds references to entries of that same list. Most descriptive
 * properties read and write string entries in Metadata.KeyVals and raise PropertyChanged when set.
 * The nested Json type stores chapters as guid lists and, while being built from a book, writes
 * the book's map and spark dependencies back into its metadata. Clone and Destroy keep the chapter
 * objects and prepared resources in step with the book's lifetime.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Collections.ObjectModel;
using ValdeDor.Common.Assets.Packages;
using ValdeDor.Common.Assets.Types.Chapters;
using ValdeDor.Common.Assets.Types.Common;
using ValdeDor.Common.Assets.Types.Sparks;
using ValdeDor.Common.Assets.Types.Utilities;
using ValdeDor.Common.Utilities;
using Newtonsoft.Json;
using UnityEngine;

namespace ValdeDor.Common.Assets.Types.Books
{
	
	public class Book : Asset, INotifyPropertyChanged
	{
		private const string DEFAULT_BOOK_VERSION = "1.0.0";

		/// <summary>
		/// Not serialized; only code in this assembly sets it, and Clone carries it over.
		/// </summary>
		[JsonIgnore] public bool HasSerializationAuthority { get; internal set; } = false;

		/// <summary>
		/// Clone assigns this reference, so the original and the clone share one envelope object.
		/// </summary>
		[JsonIgnore] public BookPackageEnvelope PackageEnvelope { get; internal set; }

		/// <summary>
		/// Destroy disposes and clears both preparation handles. Clone does not carry either one
		/// over.
		/// </summary>
		internal ChapterPreparation PreparedChapter { get; set; }

		internal ChapterPreparation ModelLifetime { get; set; }

		/// <summary>
		/// Clone copies neither the prepared module data nor their owners.
		/// </summary>
		internal IReadOnlyList<PreparedBookData> PreparedModules { get; set; }

		internal IReadOnlyList<IBookDataModule> PreparedModuleOwners { get; set; }

		#region JSON

		public class Json : Asset.Json
		{
			public List<Guid> Chapters = new List<Guid>();
			public List<Guid> ChaptersEnd = new List<Guid>();

			public Json() { }

			/// <summary>
			/// MemberwiseClone is shallow, so the copy shares the Chapters and ChaptersEnd lists
			/// with the original.
			/// </summary>
			public new Json Clone() { return (Json) MemberwiseClone(); }

			public void Apply(Book book)
			{
				base.Apply(book);
			}

			/// <summary>
			/// Building a Json changes the book: its Dependencies metadata entry is overwritten.
			/// </summary>
			public Json(Book book) : base(book)
			{
				Chapters = book.Chapters.Select(x => x.Guid).ToList();
				ChaptersEnd = book.ChaptersEnd.Select(x => x.Guid).ToList();

				// Reconstruct Book json into dependencies
				var dependencies = new List<Guid>();
				// A selected chapter contributes its live Map and Sparks, and an unselected one
				// contributes MapJson and SparksJson instead. Guids keep first-seen order and
				// appear once each, checked with a linear Contains.
				foreach (var chapter in book.Chapters)
				{
					if (chapter.IsSelected)
					{
						var mapId = chapter.Map.Guid;
						if (!dependencies.Contains(mapId))
							dependencies.Add(mapId);

						foreach (var spark in chapter.Sparks)
						{
							var sparkId = spark.GuidFile;
							if (!dependencies.Contains(sparkId))
								dependencies.Add(sparkId);
						}
					}
					else
					{
						var mapId = chapter.MapJson.Guid;
						if (!dependencies.Contains(mapId))
							dependencies.Add(mapId);

						foreach (var spark in chapter.SparksJson)
						{
							var sparkId = spark.GuidFile;
							if (!dependencies.Contains(sparkId))
								dependencies.Add(sparkId);
						}
					}
				}

				// Stored as one ';'-joined string; for example, a selected chapter with map M and
				// sparks S1, S1 gives "M;S1".
				book.Metadata.KeyVals[Constants.DEPENDENCIES] = string.Join(';', dependencies);
			}
		}

		#endregion

		#region Fields 
		/// <summary>
		/// A new book starts with one empty start chapter; loaders replace it with the chapters
		/// they read.
		/// </summary>
		public Book()
		{
			Metadata.Name = "New Book";
			Metadata.Type = typeof(Book).ToString();
			Chapters = new ObservableCollection<Chapter> { new Chapter() };
			ChaptersEnd = new ObservableCollection<Chapter>();
		}

		public ObservableCollection<Chapter> Chapters { get; }
		/// <summary>
		/// Reads index 0, so it throws when Chapters is empty. Setting moves the given chapter to
		/// the front. A chapter not in the list gives IndexOf -1, which makes Move throw.
		/// </summary>
		public Chapter ChapterStart
		{
			get => Chapters[0];
			set
			{
				Chapters.Move(Chapters.IndexOf(value), 0);
				OnPropertyChanged();
			}
		}
		
		public ObservableCollection<Chapter> ChaptersEnd { get; }
		#endregion 
		
		#region Properties 

			public string Author {
				// A missing key reads as an empty string; the setter stores the value as given.
				// The same pattern holds for Players, Org, ShareCode, ModuleId and Version.
				get { return Metadata.KeyVals.TryGetValue(Constants.AUTHOR, out var author) ? author : ""; }
				set {
					Metadata.KeyVals[Constants.AUTHOR] = value;
					OnPropertyChanged();
				}
			}
			public string Players {
				get { return Metadata.KeyVals.TryGetValue(Constants.PLAYERS, out var players) ? players : ""; }
				set {
					Metadata.KeyVals[Constants.PLAYERS] = value;
					OnPropertyChanged();
				}
			}
			public Constants.PlayerCameraScheme DefaultCameraSetting {
				get
				{
					// A missing or unparsable value yields the enum's zero value.
					if (Metadata.KeyVals.TryGetValue(Constants.DEFAULTCAMERASETTING, out var settingString) &&
					    Enum.TryParse(settingString, out Constants.PlayerCameraScheme cameraScheme))
					{
						return cameraScheme;
					}
					return default;
				}
				set {
					Metadata.KeyVals[Constants.DEFAULTCAMERASETTING] = value.ToString();
					OnPropertyChanged();
				}
			}
			/// <summary>
			/// Hides the base Name so that setting it writes Metadata.Name and raises
			/// PropertyChanged; reads still go through the base getter.
			/// </summary>
			public new string Name {
				get => base.Name;
				set {
					Metadata.Name = value;
					OnPropertyChanged();
				}
			}
			public string Org {
				get { return Metadata.KeyVals.TryGetValue(Constants.ORG, out var org) ? org : ""; }
				set {
					Metadata.KeyVals[Constants.ORG] = value;
					OnPropertyChanged();
				}
			}
			public string ShareCode {
				get { return Metadata.KeyVals.TryGetValue(Constants.SHARECODE, out var shareCode) ? shareCode : ""; }
				set {
					Metadata.KeyVals[Constants.SHARECODE] = value;
					OnPropertyChanged();
				}
			}
			public string ModuleId {
				get { return Metadata.KeyVals.TryGetValue(Constants.MODULE_ID, out var moduleId) ? moduleId : ""; }
				set {
					Metadata.KeyVals[Constants.MODULE_ID] = value;
					OnPropertyChanged();
				}
			}
			public string Version {
				get { return Metadata.KeyVals.TryGetValue(Constants.BOOK_VERSION, out var version) ? version : string.Empty; }
				set {
					Metadata.KeyVals[Constants.BOOK_VERSION] = value;
					OnPropertyChanged();
				}
			}
		#endregion 
		#region Events
			public event PropertyChangedEventHandler PropertyChanged;
		#endregion 
		
		#region Methods

			/// <summary>
			/// Deep-copies chapters through Chapter.Clone and gives the copy a fresh Guid, while
			/// metadata entries are copied key by key.
			/// </summary>
			public Book Clone()
			{
				var cloned = new Book();

				cloned.HasSerializationAuthority = HasSerializationAuthority;
				cloned.PackageEnvelope = PackageEnvelope;
				cloned.Metadata.Name = Name;
				cloned.Metadata.Type = Metadata.Type;
				cloned.Metadata.Guid = Guid.NewGuid();
				
				foreach (var (key, val) in Metadata.KeyVals)
				{
					cloned.Metadata.KeyVals[key] = val;
				}

				// The clone's placeholder start chapter gives way to the cloned chapters.
				var placeholder = cloned.ChapterStart;
				cloned.Chapters.Clear();
				placeholder.Destroy();
				for(var i = 0; i < Chapters.Count; i++)
				{
					cloned.Chapters.Add(Chapters[i].Clone());
				}

				// End chapters are remapped by position: each one's index in the source list picks
				// the cloned chapter at that index, so the clone's end chapters reference its own
				// chapters. An end chapter missing from Chapters gives index -1 and throws.
				for (var i = 0; i < ChaptersEnd.Count; i++)
				{
					var index = Chapters.IndexOf(ChaptersEnd[i]);
					cloned.ChaptersEnd.Add(cloned.Chapters[index]);
				}

				return cloned;
			}

			/// <summary>
			/// Succeeds only for a positive integer. For example, "12" gives 12 and true, while
			/// "0", "-3", "abc" or a blank value leave 0 and return false.
			/// </summary>
			public bool TryGetModuleId(out int moduleId)
			{
				moduleId = 0;

				if (string.IsNullOrWhiteSpace(ModuleId))
					return false;
				
				if (int.TryParse(ModuleId, out int id) && id > 0)
				{
					moduleId = id;
					return true;
				}
				return false;
			}
			
			/// <summary>
			/// Prepared resources are released before the chapters. Looping over a ToArray snapshot
			/// lets the loop remove each destroyed chapter from Chapters.
			/// </summary>
			public override void Destroy()
			{
				PreparedChapter?.Dispose();
				PreparedChapter = null;
				ModelLifetime?.Dispose();
				ModelLifetime = null;

				// Destroy each chapter
				foreach (var chapter in Chapters.ToArray())
				{
					chapter.Destroy();
					Chapters.Remove(chapter);
				}
				
				base.Destroy();
			}
			
			/// <summary>
			/// Uses the same selected/unselected rule as the Json constructor. With isDistinct
			/// false, duplicates stay: two chapters on one map yield that map's guid twice.
			/// </summary>
			public void FetchAllAssetGuidsInBook(out List<Guid> sparkGuids, out List<Guid> mapGuids, bool isDistinct = true)
			{
				sparkGuids = new List<Guid>();
				mapGuids = new List<Guid>();
			
				foreach (var chapter in Chapters)
				{
					if (chapter.IsSelected)
					{
						sparkGuids.AddRange(chapter.Sparks.Select(x => x.GuidFile));
						mapGuids.Add(chapter.Map.Guid);
					}
					else
					{
						sparkGuids.AddRange(chapter.SparksJson.Select(x => x.GuidFile));
						mapGuids.Add(chapter.MapJson.Guid);
					}
				}

				if (isDistinct)
				{
					sparkGuids = sparkGuids.Distinct().ToList();
					mapGuids = mapGuids.Distinct().ToList();
				}
			}
			
			private void OnPropertyChanged([CallerMemberName] string propertyName = null)
				=> PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));

			/// <summary>
			/// Returns false and raises no event when the new value equals the old one under the
			/// default comparer.
			/// </summary>
			private bool SetField<T>(ref T field, T value, [CallerMemberName] string propertyName = null)
			{
				if (EqualityComparer<T>.Default.Equals(field, value))
					return false;

				field = value;
				OnPropertyChanged(propertyName);

				return true;
			}
			
		#endregion 
	}
}
