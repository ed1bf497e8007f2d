using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using ValdeDor.Common.Assets;
using ValdeDor.Common.Assets.Packages;
using ValdeDor.Common.Assets.Types.Common;
using ValdeDor.Common.Assets.Types.Maps;
using ValdeDor.Common.Assets.Types.Sparks;
using ValdeDor.Common.Assets.Types.Utilities;
using ValdeDor.Common.Utilities;
using Newtonsoft.Json;

namespace ValdeDor.Common.Assets.Types.Chapters
{
	/// <summary>
	/// A chapter holds its map and sparks in one of two forms. While selected it holds the live
	/// Map and Sparks; otherwise only their stored forms, MapJson and SparksJson. Inputs and
	/// Outputs link it to the chapters before and after it in the book.
	/// </summary>
	public class Chapter : Asset, INotifyPropertyChanged
	{
		#region JSON

		/// <summary>
		/// The stored chapter: its metadata plus the ids of its linked chapters, its map and its
		/// sparks (by instance Guid). The map and sparks themselves are stored in files of their
		/// own, named by those ids.
		/// </summary>
		public class Json : Asset.Json
		{
			public List<Guid> Inputs = new List<Guid>();
			public List<Guid> Outputs = new List<Guid>();
			public Guid Map = Guid.Empty;
			public List<Guid> Sparks = new List<Guid>();

			public Json() { }

			/// <summary>
			/// A selected chapter is read from its live map and sparks, any other from its stored
			/// forms.
			/// </summary>
			public Json(Chapter chapter) : base(chapter)
			{
				Inputs = chapter.Inputs.Select(x => x.Guid).ToList();
				Outputs = chapter.Outputs.Select(x => x.Guid).ToList();
				if (chapter.IsSelected)
				{
					Map = chapter.Map.Guid;
					Sparks = chapter.Sparks.Select(x => x.GuidInstance).ToList();
				}
				else
				{
					Map = chapter.MapJson.Guid;
					Sparks = chapter.SparksJson.Select(x => x.GuidInstance).ToList();
				}
			}

			/// <summary>
			/// Applies the metadata only. Links are resolved by ChapterJsonLoader, and the map and
			/// sparks are read by the file loaders, because both need the other chapters' files.
			/// </summary>
			public void Apply(Chapter chapter)
			{
				base.Apply(chapter);
			}
		}

		#endregion

		#region Fields

		private bool _isSelected;

		/// <summary>
		/// The preparation that built the live content. It owns the chapter root, so it is
		/// disposed when the content is released.
		/// </summary>
		private ChapterPreparation _content;

		/// <summary>
		/// Content handed over by a chapter switch and taken up by the next SetSelected.
		/// </summary>
		private ChapterPreparation _handoff;

		public ObservableCollection<Chapter> Inputs { get; } = new ObservableCollection<Chapter>();
		public ObservableCollection<Chapter> Outputs { get; } = new ObservableCollection<Chapter>();

		/// <summary>
		/// The live map; null while the chapter holds no live content.
		/// </summary>
		[JsonIgnore] public Map Map { get; set; }

		/// <summary>
		/// The live sparks; empty while the chapter holds no live content.
		/// </summary>
		[JsonIgnore] public ObservableCollection<Spark> Sparks { get; } = new ObservableCollection<Spark>();

		/// <summary>
		/// A new chapter stores a blank map (empty Guid), which loads as a default Map.
		/// </summary>
		public Map.Json MapJson { get; set; } = new Map.Json
		{
			Name = "Default Map",
			Type = typeof(Map).ToString()
		};

		public List<Spark.Json> SparksJson { get; set; } = new List<Spark.Json>();

		#endregion

		#region Properties

		public new string Name
		{
			get => base.Name;
			set
			{
				Metadata.Name = value;
				OnPropertyChanged();
			}
		}

		public bool IsSelected
		{
			get => _isSelected;
			private set
			{
				if (_isSelected == value)
					return;

				_isSelected = value;
				OnPropertyChanged();
			}
		}

		#endregion

		#region Events

		public event PropertyChangedEventHandler PropertyChanged;

		#endregion

		#region Methods

		public Chapter()
		{
			Metadata.Name = "New Chapter";
			Metadata.Type = typeof(Chapter).ToString();
		}

		/// <summary>
		/// The clone gets a fresh Guid and fresh spark and behavior instance Guids, and no links
		/// to other chapters. A selected chapter is cloned from its live state.
		/// </summary>
		public Chapter Clone() => Clone(out _);

		/// <summary>
		/// As Clone, handing out the old-to-new spark instance Guids.
		/// </summary>
		public Chapter Clone(out Dictionary<Guid, Guid> guidReplacements)
		{
			var cloned = new Chapter();
			cloned.Metadata.Name = Name;
			cloned.Metadata.Type = Type;
			foreach (var (key, val) in Metadata.KeyVals)
			{
				cloned.Metadata.KeyVals[key] = val;
			}

			var mapJson = IsSelected ? new Map.Json(Map) : MapJson;
			var sparksJson = IsSelected ? Sparks.Select(spark => new Spark.Json(spark)).ToList() : SparksJson;
			// The round trip gives the clone its own copy, sharing no objects with this chapter.
			cloned.MapJson = ValdeDor.Common.Utilities.Json.Deserialize<Map.Json>(
				ValdeDor.Common.Utilities.Json.Serialize(mapJson));
			cloned.SparksJson = AssetCloneUtilities.ReplaceSparkInstanceGuids(sparksJson, out guidReplacements);

			return cloned;
		}

		/// <summary>
		/// Deselecting stores the live state as MapJson and SparksJson and releases the live
		/// content; with reload the stored forms are about to be replaced, so the live state is
		/// not stored. Selecting first calls onSwitched, which releases the previous chapter (on a
		/// reload, this one), then takes up the content handed over by the switch or, without one,
		/// loads the content from the stored forms.
		/// </summary>
		public async Task SetSelected(bool selected = true, Action onSwitched = null, bool reload = false)
		{
			if (!selected)
			{
				if (IsSelected && !reload)
				{
					MapJson = new Map.Json(Map);
					SparksJson = Sparks.Select(spark => new Spark.Json(spark)).ToList();
				}

				ReleaseContent();
				IsSelected = false;
				return;
			}

			var handoff = _handoff;
			_handoff = null;

			onSwitched?.Invoke();

			if (handoff != null)
			{
				Map = handoff.Runtime.Map;
				foreach (var spark in handoff.Runtime.Sparks)
				{
					Sparks.Add(spark);
				}
				_content = handoff;
			}
			else if (Map == null)
			{
				// The loaders get detached copies, so loading cannot change the stored forms.
				Map = await MapJsonLoader.Instance.Load(ValdeDor.Common.Utilities.Json.Deserialize<Map.Json>(
					ValdeDor.Common.Utilities.Json.Serialize(MapJson)));
				var sparks = await SparkJsonLoader.Instance.Load(ValdeDor.Common.Utilities.Json.Deserialize<List<Spark.Json>>(
					ValdeDor.Common.Utilities.Json.Serialize(SparksJson)));
				foreach (var spark in sparks)
				{
					Sparks.Add(spark);
				}
			}

			IsSelected = true;
		}

		/// <summary>
		/// Takes over a committed preparation of this chapter. Its content becomes the chapter's
		/// live content at the next SetSelected, and the preparation is disposed with it.
		/// </summary>
		internal void TakeCommitHandoff(ChapterPreparation preparation)
		{
			_handoff = preparation;
		}

		/// <summary>
		/// Called once another chapter (or, on a reload, a fresh copy of this one) is live: the
		/// given stored forms replace MapJson and SparksJson, and the live content is released.
		/// </summary>
		public void ReleaseAfterSwitch(Map.Json mapJson, List<Spark.Json> sparksJson)
		{
			MapJson = mapJson;
			SparksJson = sparksJson;
			ReleaseContent();
			IsSelected = false;
		}

		/// <summary>
		/// Releases the live content and leaves the loaded book, its end chapters and every
		/// chapter linked to this one.
		/// </summary>
		public override void Destroy()
		{
			ReleaseContent();
			_handoff?.Dispose();
			_handoff = null;

			foreach (var input in Inputs.ToArray())
			{
				input.Outputs.Remove(this);
			}
			foreach (var output in Outputs.ToArray())
			{
				output.Inputs.Remove(this);
			}

			var book = Singleton<AssetCache>.Instance.LoadedBook;
			if (book != null)
			{
				book.ChaptersEnd.Remove(this);
				book.Chapters.Remove(this);
			}

			IsSelected = false;
			base.Destroy();
		}

		/// <summary>
		/// Each spark removes itself from the chapter as it is destroyed; the preparation that
		/// built the content then disposes whatever it still owns, including the chapter root.
		/// </summary>
		private void ReleaseContent()
		{
			foreach (var spark in Sparks.ToArray())
			{
				if (spark.IsValid)
				{
					spark.Destroy();
				}
			}
			Sparks.Clear();

			if (Map is { IsValid: true })
			{
				Map.Destroy();
			}
			Map = null;

			_content?.Dispose();
			_content = null;
		}

		private void OnPropertyChanged([CallerMemberName] string propertyName = null)
			=> PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));

		#endregion
	}
}
