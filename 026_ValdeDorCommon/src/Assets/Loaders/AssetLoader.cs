/*
 * Gives one static entry point for loading actors, audio, books, chapters, images, maps, players,
 * previews and sparks, each by forwarding to the matching loader's Instance. Most asset kinds come
 * in three shapes: a Task overload taking a Spark.BundledAssetInfo, a string overload that turns
 * the path into an info (usually through ToBundledAssetInfo), and a void callback overload. A
 * callback overload starts a private helper that awaits the Task overload and either hands a
 * non-null result to the callback or logs a warning when doLog is set. A continuation on the
 * caller's synchronization context then logs any exception the helper faulted with. The class
 * keeps no state of its own.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using ValdeDor.Common.Assets.Loaders.Common;
using ValdeDor.Common.Assets.Loaders.FileTypes;
using ValdeDor.Common.Assets.Loaders.Gameplay;
using ValdeDor.Common.Assets.Packages;
using ValdeDor.Common.Assets.Types.Books;
using ValdeDor.Common.Assets.Types.Chapters;
using ValdeDor.Common.Assets.Types.Common;
using ValdeDor.Common.Assets.Types.Maps;
using ValdeDor.Common.Assets.Types.Players;
using ValdeDor.Common.Assets.Types.Sparks;
using ValdeDor.Common.Framework.Assets.Gameplay;
using static ValdeDor.Common.Utilities.Constants;
using UnityEngine;
using Object = UnityEngine.Object;

namespace ValdeDor.Common.Assets.Loaders
{
	public static class AssetLoader 
	{
		/// <summary>
		/// The returned task is discarded, so the caller hears of success only through the callback
		/// and of failure only through the log.
		/// </summary>
		public static void LoadActor(Spark.BundledAssetInfo path, Action<GameObject> callback, bool doLog = true)
		{
			// TaskScheduler.FromCurrentSynchronizationContext throws InvalidOperationException
			// when the calling thread has no SynchronizationContext. Call this from a thread that
			// has one, such as Unity's main thread, and the fault check then runs back on that
			// context.
			LoadActorAsync(path, callback, doLog)
				.ContinueWith(action =>
				{
					// An exception from the loader or from the callback itself faults the helper
					// task and is logged here. A null result is not a fault; the helper reports it
					// with its own warning.
					if (action.IsFaulted)
						Debug.LogException(action.Exception);
				}, TaskScheduler.FromCurrentSynchronizationContext());
		}
		
		/// <summary>
		/// Whatever ActorFileLoader returns, including null, is passed through unchanged.
		/// </summary>
		public static async Task<GameObject> LoadActor(Spark.BundledAssetInfo actorInfoPath)
			=> await ActorFileLoader.Instance.Load(actorInfoPath);
		
		public static void LoadActor(string path, Action<GameObject> callback, bool doLog = true)
		{
			// Builds the info inline from the file name with type "LegacyEmbedded" instead of
			// going through ToBundledAssetInfo. No Spark.TryGetBundledAssetInfo lookup happens on
			// this path, unlike the Task overload below.
			LoadActor(new Spark.BundledAssetInfo(Path.GetFileName(path), path, "LegacyEmbedded"), callback, doLog);
		}
		
		/// <summary>
		/// Goes through ToBundledAssetInfo, so a path Spark already knows gets its stored info, and
		/// a null or blank path becomes an info with empty name and path.
		/// </summary>
		public static Task<GameObject> LoadActor(string actorPath)
			=> LoadActor(ToBundledAssetInfo(actorPath, "LegacyEmbedded"));

		/// <summary>
		/// Load an Actor from its raw bytes.
		/// </summary>
		/// <param name="bytes"> The bytes of that actor</param>
		/// <returns>An Actor</returns>
		public static async Task<GameObject> LoadActor(byte[] bytes)
			=> await ActorFileLoader.Instance.Load(bytes);

		public static void LoadAudio(Spark.BundledAssetInfo path, Action<AudioClip> callback, bool doLog = true)
		{
			LoadAudioAsync(path, callback, doLog).ContinueWith(action =>
			{
				if (action.IsFaulted)
					Debug.LogException(action.Exception);
			}, TaskScheduler.FromCurrentSynchronizationContext());
		}

		public static void LoadAudio(string path, Action<AudioClip> callback, bool doLog = true)
		{
			LoadAudio(ToBundledAssetInfo(path, "Audio"), callback, doLog);
		}

		public static void LoadAudio(Spark.BundledAssetInfo[] path, Action<AudioClip[]> callback, bool doLog = true)
		{
			LoadAudioAsync(path, callback, doLog).ContinueWith(action =>
			{
				if (action.IsFaulted)
					Debug.LogException(action.Exception);
			}, TaskScheduler.FromCurrentSynchronizationContext());
		}

		public static void LoadAudio(string[] path, Action<AudioClip[]> callback, bool doLog = true)
		{
			// A null array becomes an empty info array rather than null, so the loader always
			// receives an array. Each element is converted on its own, so null or blank entries
			// become empty-name infos in the same position.
			LoadAudio(path?.Select(p => ToBundledAssetInfo(p, "Audio"))?.ToArray() ?? Array.Empty<Spark.BundledAssetInfo>(), callback, doLog);
		}

		public static async Task<AudioClip> LoadAudio(Spark.BundledAssetInfo audioInfoPath)
			=> await AudioFileLoader.Instance.Load(audioInfoPath);

		public static Task<AudioClip> LoadAudio(string audioPath)
			=> LoadAudio(ToBundledAssetInfo(audioPath, "Audio"));

		public static async Task<AudioClip[]> LoadAudio(Spark.BundledAssetInfo[] audioInfoPaths)
			=> await AudioFileLoader.Instance.Load(audioInfoPaths);

		public static Task<AudioClip[]> LoadAudio(string[] audioInfoPaths)
			=> LoadAudio(audioInfoPaths?.Select(p => ToBundledAssetInfo(p, "Audio"))?.ToArray() ?? Array.Empty<Spark.BundledAssetInfo>());

		public static void LoadBook(Spark.BundledAssetInfo path, Action<Book> callback, bool doLog = true)
		{
			LoadBookAsync(path, callback, doLog)
				.ContinueWith(action =>
				{
					if (action.IsFaulted)
						Debug.LogException(action.Exception);
				}, TaskScheduler.FromCurrentSynchronizationContext());
		}

		public static void LoadBook(string path, Action<Book> callback, bool doLog = true)
		{
			LoadBook(ToBundledAssetInfo(path, "Book"), callback, doLog);
		}

		public static void CreateNewBook(Action<Book> callback, bool doLog = true)
		{
			// Loads the bundled default book and hands the callback a Clone of it, so edits to the
			// new book don't touch the instance the loader returned. This wrapper lambda is never
			// null, so the helper's null-callback check always passes, and Clone runs even when
			// callback is null.
			LoadBook(new Spark.BundledAssetInfo($"DefaultBook{FileExtensions.Book}", Files.DefaultBook, "Book"), book =>
			{
				callback?.Invoke(book.Clone());
			}, doLog);
		}

		public static async Task<Book> LoadBook(Spark.BundledAssetInfo bookInfoPath)
			=> await BookFileLoader.Instance.Load(bookInfoPath);

		/// <summary>
		/// Builds the info inline from the file name, so unlike the callback form LoadBook(string,
		/// Action&lt;Book&gt;) this skips the Spark lookup.
		/// </summary>
		public static Task<Book> LoadBook(string bookPath)
			=> LoadBook(new Spark.BundledAssetInfo(Path.GetFileName(bookPath), bookPath, "Book"));

		/// <summary>
		/// Takes a plain path rather than a BundledAssetInfo and forwards cloneAsNewBook unchanged
		/// to BookFileLoader.Prepare.
		/// </summary>
		public static Task<BookPackageLoadResult> PrepareBook(string path, bool cloneAsNewBook = false)
			=> BookFileLoader.Instance.Prepare(path, cloneAsNewBook);

		public static void LoadChapter(Spark.BundledAssetInfo path, Action<Chapter> callback, bool doLog = true)
		{
			LoadChapterAsync(path, callback, doLog)
				.ContinueWith(action =>
				{
					if (action.IsFaulted)
						Debug.LogException(action.Exception);
				}, TaskScheduler.FromCurrentSynchronizationContext());
		}

		public static void LoadChapter(Action<Chapter> callback, bool doLog = true)
		{
			// With no path given, loads Files.DefaultChapter through ToBundledAssetInfo, so a
			// stored info for that path is used when Spark has one.
			LoadChapter(ToBundledAssetInfo(Files.DefaultChapter, "Chapter"), callback, doLog);
		}

		public static void LoadChapter(string path, Action<Chapter> callback, bool doLog = true)
		{
			LoadChapter(ToBundledAssetInfo(path, "Chapter"), callback, doLog);
		}

		public static async Task<Chapter> LoadChapter(Spark.BundledAssetInfo chapterInfoPath)
			=> await ChapterFileLoader.Instance.Load(chapterInfoPath);

		public static Task<Chapter> LoadChapter(string chapterPath)
			=> LoadChapter(ToBundledAssetInfo(chapterPath, "Chapter"));
		

		public static void LoadImage(Spark.BundledAssetInfo path, Action<Texture2D> callback, bool doLog = true)
		{
			LoadImageAsync(path, callback, doLog).ContinueWith(action =>
			{
				if (action.IsFaulted)
					Debug.LogException(action.Exception);
			}, TaskScheduler.FromCurrentSynchronizationContext());
		}

		public static void LoadImage(string path, Action<Texture2D> callback, bool doLog = true)
		{
			LoadImage(ToBundledAssetInfo(path, "Image"), callback, doLog);
		}

		public static void LoadImages(Spark.BundledAssetInfo[] path, Action<Texture2D[]> callback, bool doLog = true)
		{
			LoadImagesAsync(path, callback, doLog).ContinueWith(action =>
			{
				if (action.IsFaulted)
					Debug.LogException(action.Exception);
			}, TaskScheduler.FromCurrentSynchronizationContext());
		}

		public static void LoadImages(string[] imagePaths, Action<Texture2D[]> callback, bool doLog = true)
		{
			LoadImages(imagePaths?.Select(p => ToBundledAssetInfo(p, "Image"))?.ToArray() ?? Array.Empty<Spark.BundledAssetInfo>(), callback, doLog);
		}

		public static async Task<Texture2D> LoadImage(Spark.BundledAssetInfo imageInfoPath)
			=> await ImageFileLoader.Instance.Load(imageInfoPath);

		public static Task<Texture2D> LoadImage(string imagePath)
			=> LoadImage(ToBundledAssetInfo(imagePath, "Image"));

		public static async Task<Texture2D[]> LoadImages(Spark.BundledAssetInfo[] imageInfoPaths)
			=> await ImageFileLoader.Instance.Load(imageInfoPaths);

		public static async Task<Texture2D[]> LoadImages(string[] imagePaths)
			=> await LoadImages(imagePaths?.Select(p => ToBundledAssetInfo(p, "Image"))?.ToArray() ?? Array.Empty<Spark.BundledAssetInfo>());

		public static void LoadMap(Spark.BundledAssetInfo mapInfoPath, Action<Map> callback, bool doLog = true)
		{
			LoadMapAsync(mapInfoPath, callback, doLog)
				.ContinueWith(action =>
				{
					if (action.IsFaulted)
						Debug.LogException(action.Exception);
				}, TaskScheduler.FromCurrentSynchronizationContext());
		}

		public static void LoadMap(string path, Action<Map> callback, bool doLog = true)
		{
			LoadMap(ToBundledAssetInfo(path, "Map"), callback, doLog);
		}

		public static async Task<Map> LoadMap(Spark.BundledAssetInfo mapInfoPath)
			=> await MapFileLoader.Instance.Load(mapInfoPath);

		public static Task<Map> LoadMap(string mapPath)
			=> LoadMap(ToBundledAssetInfo(mapPath, "Map"));

		public static void LoadPlayer(Spark.BundledAssetInfo path, Action<Player> callback, bool doLog = true)
		{
			LoadPlayerAsync(path, callback, doLog)
				.ContinueWith(action =>
				{
					if (action.IsFaulted)
						Debug.LogException(action.Exception);
				}, TaskScheduler.FromCurrentSynchronizationContext());
		}

		public static void LoadPlayer(Action<Player> callback, bool doLog = true)
		{
			// With no path given, loads Files.DefaultPlayer under the fixed name DefaultPlayer
			// plus the player extension. The info is built inline, not looked up.
			LoadPlayer(new Spark.BundledAssetInfo($"DefaultPlayer{FileExtensions.Player}", Files.DefaultPlayer, "Player"), callback, doLog);
		}

		public static void LoadPlayer(string path, Action<Player> callback, bool doLog = true)
		{
			LoadPlayer(ToBundledAssetInfo(path, "Player"), callback, doLog);
		}

		public static async Task<Player> LoadPlayer(Spark.BundledAssetInfo playerInfoPath)
			=> await PlayerFileLoader.Instance.Load(playerInfoPath);

		public static Task<Player> LoadPlayer(string playerPath)
			=> LoadPlayer(ToBundledAssetInfo(playerPath, "Player"));

		public static void LoadPreview(Spark.BundledAssetInfo previewInfoPath, Action<Preview> callback, bool doLog = true)
		{
			LoadPreviewAsync(previewInfoPath, callback, doLog)
				.ContinueWith(action =>
				{
					if (action.IsFaulted)
						Debug.LogException(action.Exception);
				}, TaskScheduler.FromCurrentSynchronizationContext());
		}

		public static void LoadPreview(string path, Action<Preview> callback, bool doLog = true)
		{
			LoadPreview(ToBundledAssetInfo(path, "Preview"), callback, doLog);
		}

		public static async Task<Preview> LoadPreview(Spark.BundledAssetInfo previewInfoPath)
			=> await PreviewFileLoader.Instance.Load(previewInfoPath);

		/// <summary>
		/// Public Task form that only awaits LoadPreview. It shares its name with the private
		/// callback helper below, and the parameter list decides which one a call binds to.
		/// </summary>
		public static async Task<Preview> LoadPreviewAsync(Spark.BundledAssetInfo previewInfoPath)
			=> await LoadPreview(previewInfoPath);

		public static async Task<Preview> LoadPreview(string previewPath)
			=> await LoadPreview(ToBundledAssetInfo(previewPath, "Preview"));

		/// <summary>
		/// doLog defaults to false here, unlike the other callback overloads, so a failed spark
		/// load stays silent unless the caller opts in.
		/// </summary>
		public static void LoadSpark(Spark.BundledAssetInfo path, Action<Spark> callback, bool doLog = false)
		{
			LoadSparkAsync(path, callback, doLog)
				.ContinueWith(action =>
				{
					if (action.IsFaulted)
						Debug.LogException(action.Exception);
				}, TaskScheduler.FromCurrentSynchronizationContext());
		}

		public static void LoadSpark(string path, Action<Spark> callback, bool doLog = false)
		{
			LoadSpark(ToBundledAssetInfo(path, "Spark"), callback, doLog);
		}

		public static async Task<Spark> LoadSpark(Spark.BundledAssetInfo sparkInfoPath)
			=> await SparkFileLoader.Instance.Load(sparkInfoPath);

		/// <summary>
		/// Internal overload that allows caller to request strict restoration.
		/// </summary>
		internal static Task<Spark> LoadSpark(Spark.BundledAssetInfo sparkInfoPath, bool strictRestoration)
			=> SparkFileLoader.Instance.Load(sparkInfoPath, strictRestoration);

		public static Task<Spark> LoadSpark(string sparkPath)
			=> LoadSpark(ToBundledAssetInfo(sparkPath, "Spark"));

		/// <summary>
		/// Every private helper has this shape: await the Task overload, give a non-null result to
		/// the callback and return, otherwise warn when doLog is set. The callback is never invoked
		/// with null.
		/// </summary>
		private static async Task LoadActorAsync(Spark.BundledAssetInfo actorInfoPath, Action<GameObject> callback,
			bool doLog)
		{
			var actor = await LoadActor(actorInfoPath);

			// On a Unity object such as GameObject, != uses Unity's overloaded equality, so an
			// object that has already been destroyed counts as null and takes the warning branch.
			if (actor != null)
			{
				callback?.Invoke(actor);
				return;
			}

			if (doLog)
				Debug.LogWarning($"Failed to load Actor at path: {actorInfoPath}");
		}

		private static async Task LoadAudioAsync(Spark.BundledAssetInfo audioInfoPath, Action<AudioClip> callback,
			bool doLog)
		{
			var rootObject = await LoadAudio(audioInfoPath);

			if (rootObject != null)
			{
				callback?.Invoke(rootObject);
				return;
			}

			if (doLog)
				Debug.LogWarning($"Failed to load audio at path: {audioInfoPath}");
		}

		private static async Task LoadAudioAsync(Spark.BundledAssetInfo[] audioInfoPaths, Action<AudioClip[]> callback,
			bool doLog)
		{
			var rootObject = await LoadAudio(audioInfoPaths);

			// An array is not a Unity object, so this is a plain reference check. If the loader
			// returns an array holding null or destroyed clips, that array still reaches the
			// callback.
			if (rootObject is not null)
			{
				callback?.Invoke(rootObject);
				return;
			}

			if (doLog)
				Debug.LogWarning($"Failed to load audio at path: {audioInfoPaths}");
		}

		private static async Task LoadBookAsync(Spark.BundledAssetInfo bookInfoPath, Action<Book> callback,
			bool doLog)
		{
			var book = await LoadBook(bookInfoPath);

			// is not null ignores any overloaded equality operator on Book, so only a true null
			// reference counts as a failed load.
			if (book is not null)
			{
				callback?.Invoke(book);
				return;
			}

			if (doLog)
				Debug.LogWarning($"Failed to load Book at path: {bookInfoPath}");
		}

		private static async Task LoadChapterAsync(Spark.BundledAssetInfo chapterInfoPath, Action<Chapter> callback,
			bool doLog)
		{
			var chapter = await LoadChapter(chapterInfoPath);

			if (chapter is not null)
			{
				callback?.Invoke(chapter);
				return;
			}

			if (doLog)
				Debug.LogWarning($"Failed to load Chapter at path: {chapterInfoPath}");
		}

		private static async Task LoadImageAsync(Spark.BundledAssetInfo imageInfoPath, Action<Texture2D> callback,
			bool doLog)
		{
			var image = await LoadImage(imageInfoPath);

			// As with actors, Unity's != treats a destroyed texture as null, so it is reported as
			// a failed load.
			if (image != null)
			{
				callback?.Invoke(image);
				return;
			}

			if (doLog)
				Debug.LogWarning($"Failed to load image at path: {imageInfoPath}");
		}

		private static async Task LoadImagesAsync(Spark.BundledAssetInfo[] imageInfoPaths, Action<Texture2D[]> callback,
			bool doLog)
		{
			var imagesInfos = await LoadImages(imageInfoPaths);

			if (imagesInfos is not null)
			{
				callback?.Invoke(imagesInfos);
				return;
			}

			if (doLog)
				Debug.LogWarning($"Failed to load images at path: {imageInfoPaths}");
		}

		private static async Task LoadMapAsync(Spark.BundledAssetInfo mapInfoPath, Action<Map> callback, bool doLog)
		{
			var map = await LoadMap(mapInfoPath);

			if (map is not null)
			{
				callback?.Invoke(map);
				return;
			}

			if (doLog)
				Debug.LogWarning($"Failed to load Map at path: {mapInfoPath}");
		}

		private static async Task LoadPlayerAsync(Spark.BundledAssetInfo playerInfoPath, Action<Player> callback,
			bool doLog)
		{
			var player = await LoadPlayer(playerInfoPath);

			if (player is not null)
			{
				callback?.Invoke(player);
				return;
			}

			if (doLog)
				Debug.LogWarning($"Failed to load Player from path: {playerInfoPath}");
		}

		private static async Task LoadPreviewAsync(Spark.BundledAssetInfo previewInfoPath, Action<Preview> callback,
			bool doLog)
		{
			var preview = await LoadPreview(previewInfoPath);

			if (preview is not null)
			{
				callback?.Invoke(preview);
				return;
			}

			if (doLog)
				Debug.LogWarning($"Failed to load Preview at path {previewInfoPath}");
		}

		private static async Task LoadSparkAsync(Spark.BundledAssetInfo sparkInfoPath, Action<Spark> callback,
			bool doLog)
		{
			var spark = await LoadSpark(sparkInfoPath);

			if (spark is not null)
			{
				callback?.Invoke(spark);
				return;
			}

			if (doLog)
				Debug.LogWarning($"Failed to load Spark from: {sparkInfoPath}");
		}

		/// <summary>
		/// Turns a raw path into a BundledAssetInfo, preferring one that Spark already holds for
		/// that path.
		/// </summary>
		private static Spark.BundledAssetInfo ToBundledAssetInfo(string path, string defaultType)
		{
			// A null, empty or whitespace path returns an info with empty name and path and the
			// given type, with no lookup and no log line.
			if (string.IsNullOrWhiteSpace(path))
				return new Spark.BundledAssetInfo(string.Empty, string.Empty, defaultType);

			// A stored info is returned as is, so its own Type wins over defaultType.
			if (Spark.TryGetBundledAssetInfo(path, out var info))
			{
				Debug.Log($"[AssetLoader] Rehydrated BundledAssetInfo for path '{path}': name='{info.Name}' type='{info.Type}'");
				return info;
			}

			// Example: "Audio/theme.ogg" with defaultType "Audio" yields name "theme.ogg", path
			// "Audio/theme.ogg", type "Audio". Both this branch and the lookup branch write a
			// Debug.Log line on every call.
			var fallback = Path.GetFileName(path);
			Debug.Log($"[AssetLoader] Creating fallback BundledAssetInfo for path '{path}', name='{fallback}', type='{defaultType}'");
			return new Spark.BundledAssetInfo(fallback, path, defaultType);
		}
	}
}
