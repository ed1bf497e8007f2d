/*
 * Drives the right-hand ribbon: undo and redo buttons and hotkeys, plus a publish panel that
 * uploads the loaded Book, its Maps, Sparks and CAS artifacts under a module ID. Opening the panel
 * reads the published Book's metadata from the server to suggest the next version and to compare
 * content fingerprints. Publishing saves the Book, captures a temporary snapshot package, asks the
 * user to confirm, checks the server again, then uploads dependencies before the Book itself. A
 * local attempt record is saved before the Book upload, so a later load can write an uncertain or
 * unsaved publication into the Book's metadata as an undoable change. A generation counter
 * discards asynchronous status results that have gone stale.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using ValdeDor.Builder.Manager;
using ValdeDor.Builder.Manager.Event;
using ValdeDor.Builder.Modals;
using ValdeDor.Common.Assets.CAS;
using ValdeDor.Common.Assets.Loaders;
using ValdeDor.Common.Assets.Types;
using ValdeDor.Common.Assets.Types.Books;
using ValdeDor.Common.Assets.Types.Chapters;
using ValdeDor.Common.Assets.Types.Common;
using ValdeDor.Common.Assets.Types.Sparks;
using ValdeDor.Common.Assets.Types.Utilities;
using ValdeDor.Common.Assets.Writers;
using ValdeDor.Common.Manager.Event;
using ValdeDor.Common.Manager.State;
using ValdeDor.Common.Manager.Utilities;
using ValdeDor.Common.UI.ModalDialogs;
using ValdeDor.Common.Utilities;
using ValdeDor.Common.Utilities.UI.ModalDialogs;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using Constants = ValdeDor.Common.Assets.Types.Books.Constants;

namespace Modalities.Ribbon 
{
	public class RibbonMenuRight : MonoBehaviour
	{
		/// <summary>
		/// Treated as a non-blocking message. SetPublicationValidation and ValidatePublicationInput
		/// allow publishing only when the message is empty or equals this text, so any other text
		/// is both shown and blocks the publish button.
		/// </summary>
		private const string DEFAULT_PUBLISH_MESSAGE = "Ready to publish.";
		[SerializeField]
		private TMPro.TMP_InputField _publishVersionField;
		[SerializeField]
		private TMPro.TMP_Text _publishValidationLabel;

		/// <summary>
		/// Last known server state. Null means a read is pending or the last upload could not be
		/// confirmed, and it keeps publishing blocked until a new read completes.
		/// </summary>
		private RemotePublication _remotePublication;
		/// <summary>
		/// The Book the panel status was gathered for. Validation blocks publishing if a different
		/// Book has been loaded since.
		/// </summary>
		private Book _publicationBook;
		/// <summary>
		/// Snapshot being uploaded. It is set only after preparation succeeds, is read by Upload
		/// for its file paths, and is disposed and cleared when PrepareAndPublish ends.
		/// </summary>
		private BookPublicationPackage _publicationSnapshot;
		/// <summary>
		/// Version and fingerprint of the publication in progress. Confirmation, the receipt and
		/// the recovery record read these.
		/// </summary>
		private string _publicationVersion;
		private string _publicationFingerprint;
		/// <summary>
		/// Set while the Book is saved before publication and for the whole of PrepareAndPublish.
		/// It blocks validation, reopening the panel and recovery on Book load.
		/// </summary>
		private bool _publicationBusy;
		/// <summary>
		/// Result of the Book upload callback, or of the follow-up server check when that callback
		/// reported failure.
		/// </summary>
		private bool _publicationConfirmed;
		/// <summary>
		/// Set while a pending publication is being reconciled, so validation reports work in
		/// progress and publishing stays disabled.
		/// </summary>
		private bool _publicationRecoveryBusy;
		/// <summary>
		/// Recovery record for the current upload. It is saved before the Book is sent and stamped
		/// with a confirmation time once the server holds the Book.
		/// </summary>
		private BookPublicationAttempt _publicationAttempt;
		/// <summary>
		/// Advanced whenever status becomes stale: a new refresh, the start of publishing, or
		/// hiding the panel. Coroutines capture the value and drop their results once it has moved
		/// on.
		/// </summary>
		private int _statusGeneration;
		private string _comparisonText = "Comparison unavailable";
		/// <summary>
		/// Keys of receipt notices already shown since the last Book load, so the same confirmed
		/// publication is announced only once.
		/// </summary>
		private readonly HashSet<string> _publicationReceiptNotices = new HashSet<string>();

		/// <summary>
		/// Server-side view of the published Book, read from its metadata. Exists false with an
		/// empty Error means nothing is published yet. A non-empty Error blocks publishing.
		/// Environment records which publication environment the read used.
		/// </summary>
		private sealed class RemotePublication
		{
			public bool Exists;
			public string Version;
			public string Fingerprint;
			public string Policy;
			public string Error;
			public string Environment;
		}

		/// <summary>
		/// Generic text shown to the user for any upload failure. The specific stage and error go
		/// only to the logs.
		/// </summary>
		private const string PUBLISH_FAILURE_TITLE = "Unable to Publish Book";
		private const string PUBLISH_FAILURE_MESSAGE = "Something went wrong while publishing this Book. Check the console for specific error messages before trying again.";

        [Space, SerializeField] private Button _buttonOnUndo;
        [SerializeField] private Button _buttonOnRedo;

        [Space, SerializeField] private Button _buttonOnPublish;
        [SerializeField] private GameObject _publishOptionsSection;
        [SerializeField] private Button _publishBackdropButton;
        [SerializeField] private Button _buttonOnPublishBook;
        [SerializeField] private TMPro.TMP_Text _publishDomainLabel;
        [SerializeField] private TMPro.TMP_Text _publishAssetTypeLabel;
        [SerializeField] private TMPro.TMP_Text _publishInfoLabel;

        [Space, SerializeField] private InputActionReference _inputActionUndo;
        [SerializeField] private InputActionReference _inputActionRedo;
        
        /// <summary>
        /// Replaced in Start and disposed in OnDestroy.
        /// </summary>
        private List<Hotkey> _hotkeys = new List<Hotkey> ();

        private void InitializePublication()
        {
            // Subscribes first and then handles the Book that is already loaded, so a Book loaded
            // before this component started still gets its recovery check.
            AssetCache.Instance.OnLoadedBookChangeDone += OnPublicationBookLoaded;
            OnPublicationBookLoaded(null, StateManager.Instance.Assets.LoadedBook);
            if (_publishVersionField != null) {_publishVersionField.onValueChanged.AddListener(OnPublicationVersionChanged);}
        }
        
        private void DisposePublication()
        {
            AssetCache.Instance.OnLoadedBookChangeDone -= OnPublicationBookLoaded;
            if (_publishVersionField != null) {_publishVersionField.onValueChanged.RemoveListener(OnPublicationVersionChanged);}
            // Releases a snapshot that is still held if the component is destroyed while a
            // publication is running.
            _publicationSnapshot?.Dispose();
        }
        /// <summary>
        /// Puts the panel into a pending state and starts a fresh server read. Taking a new
        /// generation number makes any refresh still running discard its results.
        /// </summary>
        private void BeginPublicationStatus(Book book, int moduleId)
        {
            int generation = ++_statusGeneration;
            _publicationBook = book;
            _remotePublication = null;
            _comparisonText = "Comparison unavailable";
            SetPublicationValidation("Checking published Book...");
            UpdatePublishOptionsLabels(moduleId);
            StartCoroutine(RefreshPublicationStatus(book, moduleId, generation));
        }

        /// <summary>
        /// Reads the server, applies any matching pending publication, suggests a version and
        /// compares fingerprints. After each wait it checks that the generation and the loaded Book
        /// are unchanged, because the panel may have been closed or reopened, or another Book
        /// loaded, in the meantime.
        /// </summary>
        private System.Collections.IEnumerator RefreshPublicationStatus(Book book, int moduleId, int generation)
        {
            RemotePublication remote = null;
            BookPublicationPackage snapshot = null;
            yield return ReadRemotePublication(moduleId, result => remote = result);
            if (generation != _statusGeneration || book != StateManager.Instance.Assets.LoadedBook) { yield break; }

            _remotePublication = remote;
            // When the read failed, the version suggestion and the comparison are skipped, and the
            // error text becomes the validation message.
            if (string.IsNullOrEmpty(remote.Error))
            {
                // A pending local attempt record that matches the server is applied before the
                // version suggestion is made.
                yield return ReconcilePendingPublication(book, moduleId, remote);
                if (generation != _statusGeneration || book != StateManager.Instance.Assets.LoadedBook) { yield break; }
                // Suggests the version after the published one. It falls back to 1.0.0 when
                // nothing is published or the published version does not parse.
                string suggested = remote.Exists && BookPublicationVersion.TryParse(remote.Version, out BookPublicationVersion published) ? published.SuggestNext() : "1.0.0";
                if (_publishVersionField != null) {_publishVersionField.SetTextWithoutNotify(suggested);}
                // Fingerprints are compared only when the server recorded one under this exact
                // policy tag. Otherwise the text stays "Comparison unavailable".
                if (remote.Exists && remote.Policy == "book-publication.sha256.v1" && !string.IsNullOrEmpty(remote.Fingerprint))
                {
                    // The snapshot exists only to compute the local fingerprint and is disposed
                    // straight away. A using block over a null snapshot does nothing.
                    yield return CapturePublicationSnapshot(book, moduleId, (result, error) => snapshot = result);
                    using (snapshot)
                    {
                        if (snapshot != null && generation == _statusGeneration && book == StateManager.Instance.Assets.LoadedBook)
                        {
                            _comparisonText = snapshot.Fingerprint == remote.Fingerprint
                                ? "Matches published content"
                                : "Changes since publication";
                        }
                    }
                }
            }

            // Checked again because the snapshot capture above can span several frames.
            if (generation != _statusGeneration || book != StateManager.Instance.Assets.LoadedBook) { yield break; }
            UpdatePublishOptionsLabels(moduleId);
            ValidatePublicationInput();
        }
        
        private void OnPublicationVersionChanged(string value)
        {
            ValidatePublicationInput();
        }
        /// <summary>
        /// Checks run in priority order and the first one that fails sets the message. Returns true
        /// only when all checks pass. Example: with 1.4.2 published, entering 1.4.2 or 1.3.0 fails
        /// the last check, while 1.4.3 passes.
        /// </summary>
        private bool ValidatePublicationInput()
        {
            string message = DEFAULT_PUBLISH_MESSAGE;
            if (_publicationBusy || _publicationRecoveryBusy)
            {
                message = "Publication is in progress.";
            }
            else if (_publicationBook != StateManager.Instance.Assets.LoadedBook)
            {
                message = "Reopen Publish for the current Book.";
            }
            else if (_remotePublication == null)
            {
                message = "Checking published Book...";
            }
            else if (!string.IsNullOrEmpty(_remotePublication.Error))
            {
                message = _remotePublication.Error;
            }
            else if (_publishVersionField == null || !BookPublicationVersion.TryParse(_publishVersionField.text, out BookPublicationVersion version))
            {
                message = "Enter a positive integer or major.minor.patch, without leading zeros.";
            }
            else if (_remotePublication.Exists && BookPublicationVersion.TryParse(_remotePublication.Version, out BookPublicationVersion published) && version.CompareTo(published) <= 0)
            {
                message = "Enter a version newer than " + _remotePublication.Version + ". This version is already published or older.";
            }
            SetPublicationValidation(message);
            return string.IsNullOrEmpty(message) || message == DEFAULT_PUBLISH_MESSAGE;
        }

        /// <summary>
        /// The publish button is enabled only for a non-blocking message outside play mode. The
        /// version field can be edited only when not publishing and after a server read without
        /// error. Progress texts passed in during work keep the button disabled.
        /// </summary>
        private void SetPublicationValidation(string message)
        {
            if (_publishValidationLabel != null) {_publishValidationLabel.text = message;}
            _buttonOnPublishBook.interactable = (string.IsNullOrEmpty(message) || message == DEFAULT_PUBLISH_MESSAGE) && !StateData.Instance.PlayModeActive;
            if (_publishVersionField != null) {_publishVersionField.interactable = !_publicationBusy && _remotePublication != null && string.IsNullOrEmpty(_remotePublication.Error);}
        }
		/// <summary>
		/// Downloads the published Book file into a unique temporary directory and reads only its
		/// metadata. After deleting the directory it always reports a RemotePublication through
		/// onComplete. The download answers through a callback, so the coroutine polls until it
		/// arrives.
		/// </summary>
		private System.Collections.IEnumerator ReadRemotePublication(int moduleId, Action<RemotePublication> onComplete)
		{
			// Captured before the download, so reconciliation can reject a read that was made
			// against a different environment.
			string environment = NetworkManagerAsset.Instance.PublicationEnvironment;
			string directory = System.IO.Path.Combine(Application.temporaryCachePath, $"BookPublishRemote-{Guid.NewGuid():N}");
			string path = System.IO.Path.Combine(directory, GetRemoteBookPath(moduleId));
			NetworkManagerAsset.FileData download = null;
			NetworkManagerAsset.Instance.DownloadModuleAsset(moduleId, GetRemoteBookPath(moduleId), path, null,
				result => download = result);
			yield return new WaitUntil(() => download != null);

			var remote = new RemotePublication { Environment = environment };
			try
			{
				if (!download.isValid)
				{
					// A download the server answers with "not found" is treated as "no published
					// Book yet": Exists stays false and Error stays empty, so a first publication
					// can proceed. Any other failure blocks publishing.
					if (download.FailureKind != NetworkManagerAsset.RequestFailureKind.NotFound
						|| download.FailureStage != NetworkManagerAsset.RequestFailureStage.AssetDownload)
					{
						remote.Error = "Cannot verify the published Book. " + download.message + " Reopen Publish to try again.";
					}
				}
				else
				{
					// A readable Book with a version that does not parse sets both Exists and
					// Error, so status shows it as unavailable and publishing stays blocked.
					Metadata metadata = BookPublicationPackage.ReadMetadata(path);
					remote.Exists = true;
					metadata.KeyVals.TryGetValue(Constants.BOOK_VERSION, out remote.Version);
					if (!BookPublicationVersion.TryParse(remote.Version, out _))
					{
						remote.Error = "The published Book has missing or invalid version metadata. Update its publication metadata before publishing.";
					}
					metadata.KeyVals.TryGetValue("PublishedContentHash", out remote.Fingerprint);
					metadata.KeyVals.TryGetValue("PublicationFingerprintPolicy", out remote.Policy);
				}
			}
			catch (Exception exception)
			{
				// Any exception while reading the metadata is logged and becomes a blocking Error
				// instead of ending the coroutine.
				Debug.LogError($"Unable to inspect published Book: {exception}");
				remote.Error = "The published Book could not be read. Reopen Publish to try again.";
			}
			finally
			{
				// Runs on success and on failure, so no temporary download is left behind.
				if (System.IO.Directory.Exists(directory)) {System.IO.Directory.Delete(directory, true);}
			}
			onComplete(remote);
		}
        /// <summary>
        /// Builds a temporary publication package holding a freshly saved copy of the Book and
        /// copies of each referenced Map and Spark, then fingerprints it. On success the caller
        /// owns the package and must dispose it. On any failure the package is disposed here and
        /// null is passed along with an error message.
        /// </summary>
        private System.Collections.IEnumerator CapturePublicationSnapshot(Book book, int moduleId, Action<BookPublicationPackage, string> onComplete)
        {
            string publicationRoot = System.IO.Path.Combine(Application.temporaryCachePath, $"BookPublishSnapshot-{Guid.NewGuid():N}");
            if (!BookPublicationPackage.TryCreate(publicationRoot, System.IO.Path.Combine(publicationRoot, GetRemoteBookPath(moduleId)), out BookPublicationPackage snapshot, out string error))
            {
                onComplete(null, error);
                yield break;
            }

            var mapGuids = new HashSet<Guid>();
            var sparkGuids = new HashSet<Guid>();
            foreach (Chapter chapter in book.Chapters)
            {
                // Selected chapters expose Map and Spark objects, and other chapters only their
                // Json forms, so GUIDs are read from whichever form applies. The sets drop GUIDs
                // shared between chapters, and empty Map GUIDs are skipped.
                Guid mapGuid = chapter.IsSelected ? chapter.Map.Guid : chapter.MapJson.Guid;
                if (mapGuid != Guid.Empty) {mapGuids.Add(mapGuid);}
                if (chapter.IsSelected)
                {
                    foreach (Spark spark in chapter.Sparks) {sparkGuids.Add(spark.GuidFile);}
                }
                else
                {
                    foreach (Spark.Json spark in chapter.SparksJson) {sparkGuids.Add(spark.GuidFile);}
                }
            }
            var save = AssetWriter.SaveBookAsync(book, snapshot.BookPath);
            yield return new WaitUntil(() => save.IsCompleted);
            // Result is read only when the task neither faulted nor was canceled, because of the
            // short-circuit, so a failed save cannot throw here. An empty result path also counts
            // as failure.
            error = save.IsCanceled || save.IsFaulted || string.IsNullOrEmpty(save.Result)
                ? "The publication snapshot could not be saved."
                : string.Empty;
            // Dependencies are copied one at a time. The loops stop at the first error, which the
            // copy callbacks set through the shared error variable.
            foreach (Guid guid in mapGuids)
            {
                if (!string.IsNullOrEmpty(error)) {break;}
                yield return CaptureSnapshotDependency(guid, true);
            }
            foreach (Guid guid in sparkGuids)
            {
                if (!string.IsNullOrEmpty(error)) {break;}
                yield return CaptureSnapshotDependency(guid, false);
            }
            if (string.IsNullOrEmpty(error))
            {
                // The fingerprint is computed only after the Book and every dependency are in the
                // package.
                try { snapshot.ComputeFingerprint(); }
                catch (Exception exception)
                {
                    Debug.LogError($"Unable to fingerprint Book publication: {exception}");
                    error = "The Book or a dependency could not be inspected. Save your work and try again.";
                }
            }
            if (!string.IsNullOrEmpty(error))
            {
                snapshot.Dispose();
                onComplete(null, error);
                yield break;
            }
            onComplete(snapshot, string.Empty);

            // Asks the asset finder for the file path and copies the file into the package inside
            // the callback. The complete flag is set on success and on failure alike, so the wait
            // ends once the finder answers.
            System.Collections.IEnumerator CaptureSnapshotDependency(Guid guid, bool isMap)
            {
                bool complete = false;
                if (isMap)
                {
                    AssetFinder.FindMap(guid, path =>
                    {
                        try { snapshot.AddDependency(guid, path, true); }
                        catch (Exception exception)
                        {
                            Debug.LogError($"Unable to capture publication dependency: {exception}");
                            error = $"The Map {guid} could not be copied. Save your work and try again.";
                        }
                        complete = true;
                    });
                }
                else
                {
                    AssetFinder.FindSpark(guid, path =>
                    {
                        try { snapshot.AddDependency(guid, path, false); }
                        catch (Exception exception)
                        {
                            Debug.LogError($"Unable to capture publication dependency: {exception}");
                            error = $"The Spark {guid} could not be copied. Save your work and try again.";
                        }
                        complete = true;
                    });
                }
                yield return new WaitUntil(() => complete);
            }
        }
        /// <summary>
        /// Runs one publication after the Book has been saved: a fresh server read, a second
        /// version check, snapshot capture, user confirmation, another server read, metadata
        /// embedding, then Upload. Any failure shows a dialog and ends early. The finally block
        /// closes the preparation dialog, disposes the snapshot and returns the panel to idle on
        /// every exit.
        /// </summary>
        private System.Collections.IEnumerator PrepareAndPublish(Book book, int moduleId, string version)
        {
            _publicationBusy = true;
            // Advancing the generation makes a status refresh still in flight drop its results, so
            // it cannot overwrite state during publishing.
            _statusGeneration++;
            SetPublicationValidation("Checking publication...");
            ModalDialog preparationDialog = ModalDialogManager.Instance.ShowDialog(
                "Preparing publication...",
                "Checking the published version and capturing your saved Book.",
                null, "Loading", false);
            BookPublicationPackage snapshot = null;
            string error = null;
            RemotePublication remote = null;
            bool decisionMade = false;
            bool proceed = false;
            try
            {
                yield return ReadRemotePublication(moduleId, value => remote = value);
                if (!string.IsNullOrEmpty(remote.Error))
                {
                    ShowPreparationFailure(remote.Error);
                    yield break;
                }
                _remotePublication = remote;
                // The field was validated against an earlier read. Checking again catches a
                // version published in the meantime. Example: the field says 1.2.0 and the server
                // now holds 1.2.0, so publishing stops here.
                if (!BookPublicationVersion.TryParse(version, out BookPublicationVersion proposed)
                    || remote.Exists
                    && BookPublicationVersion.TryParse(remote.Version, out BookPublicationVersion published)
                    && proposed.CompareTo(published) <= 0)
                {
                    ShowPreparationFailure("The published version has changed. Enter a version newer than " + remote.Version + ".");
                    yield break;
                }

                yield return CapturePublicationSnapshot(book, moduleId, (value, message) =>
                {
                    snapshot = value;
                    error = message;
                });
                // Stops if capture failed or if a different Book was loaded while capture ran.
                if (snapshot == null || book != StateManager.Instance.Assets.LoadedBook)
                {
                    ShowPreparationFailure(error ?? "The loaded Book changed. Reopen Publish and try again.");
                    yield break;
                }

                var notices = new List<string>();
                // Warns when the Book's own recorded version is older than the published one, for
                // example Book 1.1.0 against published 1.3.0.
                if (remote.Exists && BookPublicationVersion.TryParse(book.Version, out BookPublicationVersion baseVersion)
                    && BookPublicationVersion.TryParse(remote.Version, out BookPublicationVersion currentVersion)
                    && baseVersion.CompareTo(currentVersion) < 0)
                {
                    notices.Add("This Book is based on version " + book.Version + "; version " + remote.Version + " is already published. Publishing it may replace newer content.");
                }
                // Notes that the fingerprints are equal, meaning the new version would carry the
                // same content.
                if (remote.Exists && remote.Policy == "book-publication.sha256.v1" && remote.Fingerprint == snapshot.Fingerprint)
                {
                    notices.Add("The authored content matches the published Book. This will publish unchanged content under a new version.");
                }
                // Closed before the confirmation dialog and set to null, so the finally block does
                // not close it a second time.
                if (preparationDialog != null)
                {
                    preparationDialog.CloseDialog();
                    preparationDialog = null;
                }
                notices.Add("Publish the saved Book and its dependencies as version " + version + "?");
                ModalDialogManager.Instance.ShowDialog("Publish Book", string.Join("\n\n", notices), new List<ModalDialogButton>
                {
                    new ModalDialogButton { Text = "Publish", OnButtonPressed = () => { proceed = true; decisionMade = true; } },
                    new ModalDialogButton { Text = "Cancel", OnButtonPressed = () => decisionMade = true },
                }, "Default", false);
                yield return new WaitUntil(() => decisionMade);
                if (!proceed || book != StateManager.Instance.Assets.LoadedBook) { yield break; }

                // Remembers what the user confirmed against, then reads the server again. Any
                // change in existence or version while the dialog was open aborts, so nothing is
                // published over a version the user was not shown.
                string confirmedVersion = remote.Version;
                bool confirmedExists = remote.Exists;
                yield return ReadRemotePublication(moduleId, result => remote = result);
                _remotePublication = remote;
                if (!string.IsNullOrEmpty(remote.Error) || remote.Exists != confirmedExists || remote.Version != confirmedVersion)
                {
                    ShowPreparationFailure(remote.Error ?? "The published Book changed during confirmation. Reopen Publish to review its latest version.");
                    yield break;
                }

                try { snapshot.EmbedPublication(version); }
                catch (Exception exception)
                {
                    Debug.LogError($"Unable to embed publication metadata: {exception}");
                    error = "The publication metadata could not be prepared. Save your work and try again.";
                }
                if (!string.IsNullOrEmpty(error))
                {
                    ShowPreparationFailure(error);
                    yield break;
                }
                // Passed to Upload and to the receipt steps through fields rather than parameters.
                _publicationSnapshot = snapshot;
                _publicationVersion = version;
                _publicationFingerprint = snapshot.Fingerprint;
                _publicationConfirmed = false;
                SetPublishOptionsVisible(false);

                ModalDialog progressDialog = ModalDialogManager.Instance.ShowDialog(
                    "Publishing changes...",
                    $"Uploading Book as module '{moduleId}', version {version}.",
                    null, "ProgressReport", true
                );
                // Upload reports its own failures in the progress dialog, so nothing is checked
                // after it here.
                yield return Upload(book, moduleId, progressDialog as ProgressReportDialog);
            }
            finally
            {
                // Also runs on each early yield break. The snapshot is disposed only after Upload
                // has finished with it, and validation and labels are refreshed for the idle
                // state.
                if (preparationDialog != null) {preparationDialog.CloseDialog();}
                snapshot?.Dispose();
                _publicationSnapshot = null;
                _publicationBusy = false;
                ValidatePublicationInput();
                UpdatePublishOptionsLabels(moduleId);
            }
        }
		private void ShowPreparationFailure(string message)
		{
			ModalDialogManager.Instance.ShowDialog(PUBLISH_FAILURE_TITLE, message, null, "Default");
		}
        /// <summary>
        /// Used when the Book upload callback reported failure, since the server may still have
        /// stored the file. Confirms only when the server now shows this exact version and
        /// fingerprint under the expected policy. For example, publishing 1.2.0 with fingerprint F
        /// is confirmed if the server reads back 1.2.0 and F, but not 1.2.1 or a different
        /// fingerprint.
        /// </summary>
        private System.Collections.IEnumerator ConfirmUncertainPublication(int moduleId)
        {
            RemotePublication remote = null;
            yield return ReadRemotePublication(moduleId, value => remote = value);
            _publicationConfirmed = string.IsNullOrEmpty(remote.Error)
                && remote.Exists && remote.Policy == "book-publication.sha256.v1"
                && remote.Fingerprint == _publicationFingerprint
                && BookPublicationVersion.TryParse(remote.Version, out BookPublicationVersion published)
                && BookPublicationVersion.TryParse(_publicationVersion, out BookPublicationVersion expected)
                && published.CompareTo(expected) == 0;
        }
        /// <summary>
        /// Stamps the recovery record with the confirmation time in round-trip format and saves it.
        /// It then sets the cached server state to the just-published values without another
        /// download and writes the receipt into the Book as an undoable change. If another Book was
        /// loaded during the upload, only a dialog is shown and the record is kept for recovery
        /// when that Book is opened again.
        /// </summary>
        private System.Collections.IEnumerator PersistPublicationReceipt(Book book, int moduleId)
        {
            if (_publicationAttempt == null) { yield break; }
            _publicationAttempt.ConfirmedAtUtc = DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture);
            _publicationAttempt.Save();
            _remotePublication = new RemotePublication
            {
                Exists = true, Version = _publicationVersion, Fingerprint = _publicationFingerprint,
                Policy = "book-publication.sha256.v1",
            };
            _comparisonText = "Comparison unavailable";
            if (book != StateManager.Instance.Assets.LoadedBook)
            {
                ModalDialogManager.Instance.ShowDialog(
                    "Book publication confirmed",
                    "Book: " + book.Name + "\nPublished version: " + _publicationVersion
                    + "\n\nPublication is confirmed, but its details have not been added to the currently loaded Book. Open the published Book again to recover its publication details, then save it to keep them.");
                yield break;
            }
            ApplyPublicationReceipt(book, _publicationAttempt);
            BookPublicationPackage currentSnapshot = null;
            // Compares the current Book's fingerprint with the published one. A failed capture
            // leaves the comparison unavailable.
            yield return CapturePublicationSnapshot(book, moduleId, (value, error) => currentSnapshot = value);
            using (currentSnapshot)
            {
                if (currentSnapshot != null) { _comparisonText = currentSnapshot.Fingerprint == _publicationFingerprint ? "Matches published content" : "Changes since publication"; }
            }
            NotifyPublicationReceipt(book, _publicationAttempt);
        }
        /// <summary>
        /// Maps a recovery record to Book metadata keys. The version is written both as the Book
        /// version and as the last published version. The module ID uses invariant culture so
        /// GetLocalPublicationTime can compare it as text.
        /// </summary>
        private static Dictionary<string, string> GetPublicationReceipt(BookPublicationAttempt attempt)
        {
            return new Dictionary<string, string>
            {
                [Constants.BOOK_VERSION] = attempt.Version,
                ["PublishedContentHash"] = attempt.Fingerprint,
                ["PublicationFingerprintPolicy"] = attempt.Policy,
                ["LastPublishedAtUtc"] = attempt.ConfirmedAtUtc,
                ["LastPublishedVersion"] = attempt.Version,
                ["LastPublishedModuleId"] = attempt.ModuleId.ToString(CultureInfo.InvariantCulture),
                ["LastPublishedEnvironment"] = attempt.Environment
            };
        }
        /// <summary>
        /// Writes the receipt into the Book metadata through the undo system and returns whether
        /// anything changed. When every value already matches, it returns false and records
        /// nothing.
        /// </summary>
        private static bool ApplyPublicationReceipt(Book book, BookPublicationAttempt attempt)
        {
            Dictionary<string, string> values = GetPublicationReceipt(attempt);
            // Keeps a newer Book version. For example, Book 2.0.0 with published 1.5.0 drops the
            // version key, so only the last-published keys are written.
            if (BookPublicationVersion.TryParse(book.Version, out BookPublicationVersion current)
                && BookPublicationVersion.TryParse(attempt.Version, out BookPublicationVersion published)
                && current.CompareTo(published) > 0)
            {
                values.Remove(Constants.BOOK_VERSION);
            }
            var previous = new Dictionary<string, string>();
            bool changed = false;
            foreach (KeyValuePair<string, string> item in values)
            {
                // TryGetValue leaves oldValue null for a missing key, so a missing key counts as a
                // change unless the new value is also null. previous holds only keys that existed,
                // and undo uses that to choose between restoring a value and removing the key.
                if (book.Metadata.KeyVals.TryGetValue(item.Key, out string oldValue)) {previous[item.Key] = oldValue;}
                changed |= oldValue != item.Value;
            }
            if (!changed) {return false;}
            var command = new Command(
                () => { foreach (KeyValuePair<string, string> item in values) { book.Metadata.KeyVals[item.Key] = item.Value; } },
                () =>
                {
                    foreach (string key in values.Keys)
                    {
                        if (previous.TryGetValue(key, out string oldValue)) {book.Metadata.KeyVals[key] = oldValue;}
                        else {book.Metadata.KeyVals.Remove(key);}
                    }
                }
            );
            // The command is recorded for undo and then applied.
            UndoManager.RecordChange("Update publication details", command);
            command.Do();
            return true;
        }
        private void NotifyPublicationReceipt(Book book, BookPublicationAttempt attempt)
        {
            // Shows nothing if the Book is no longer loaded; reconciliation on a later load covers
            // that case.
            if (book != StateManager.Instance.Assets.LoadedBook) {return;}
            // Identifies one publication by Book, module, environment, version and fingerprint, so
            // a repeated receipt for the same publication is not shown twice.
            string noticeKey = $"{attempt.BookGuid}/{attempt.ModuleId}/{attempt.Environment}/{attempt.Version}/{attempt.Fingerprint}";
            if (!_publicationReceiptNotices.Add(noticeKey)) {return;}
            ModalDialogManager.Instance.ShowDialog(
                "Publication details added",
                "Obderex Platform publication is confirmed.\n\nPublished version: " + attempt.Version
                + "\nConfirmed locally (UTC): " + attempt.ConfirmedAtUtc
                + "\n\nThe published version, content fingerprint, and locally recorded confirmation time have been added to this Book. Your authored content has not been replaced.\n\nSave the Book to keep these details. Saving will also include your current authoring changes.",
                new List<ModalDialogButton>
                {
                    new ModalDialogButton { Text = "Save Book", OnButtonPressed = SaveBook },
                    new ModalDialogButton { Text = "Not Now", OnButtonPressed = ShowDetailsNotSaved }
                },
                "Default", false);

            // Requests a save through the event system, with callbacks for success and failure. If
            // the loaded Book has changed, it shows the not-saved warning instead.
            void SaveBook()
            {
                if (book != StateManager.Instance.Assets.LoadedBook)
                {
                    ShowDetailsNotSaved();
                    return;
                }
                EventManager.TriggerEvent(CommonEventCatalog.BookSaveRequested, new BookSaveRequest(OnBookSaved, ShowDetailsNotSaved));
            }

            // The recovery record is deleted only when the saved metadata matches it.
            void OnBookSaved()
            {
                DeleteCompletedPublicationAttempt(book, attempt.ModuleId);
                ValidatePublicationInput();
            }

            // The warning's Save Book button calls SaveBook again, so the user can retry until a
            // save succeeds or they dismiss the warning.
            void ShowDetailsNotSaved()
            {
                ModalDialogManager.Instance.ShowDialog(
                    "Publication details are not saved",
                    "The Book has not been saved with its updated publication details. If you close or discard it without saving, these details may be lost from the Book. Future publication checks may have an incomplete local history and may not be able to fully reconcile this publication.\n\nBuilder will retain a local recovery record, but that record is not a substitute for saving the Book.",
                    new List<ModalDialogButton>
                    {
                        new ModalDialogButton { Text = "Save Book", OnButtonPressed = SaveBook },
                        new ModalDialogButton { Text = "I Understand" }
                    },
                    "Default", false);
            }
        }
        /// <summary>
        /// Clearing the notice keys lets a reloaded Book announce its receipt again. Recovery is
        /// skipped while publishing or recovering, in play mode, or without a module ID. Otherwise
        /// a stored recovery record for this Book, module and environment starts reconciliation.
        /// </summary>
        private void OnPublicationBookLoaded(object sender, Book book)
        {
            _publicationReceiptNotices.Clear();
            if (_publicationBusy || _publicationRecoveryBusy || StateData.Instance.PlayModeActive || book == null || !book.TryGetModuleId(out int moduleId)) {return;}
            BookPublicationAttempt attempt = BookPublicationAttempt.Read(book.Guid, moduleId, NetworkManagerAsset.Instance.PublicationEnvironment);
            if (attempt != null)
            {
                StartCoroutine(RecoverPendingPublication(book, moduleId));
            }
        }
        /// <summary>
        /// Holds the recovery flag while it reads the server and reconciles, and revalidates at the
        /// end on every exit path.
        /// </summary>
        private System.Collections.IEnumerator RecoverPendingPublication(Book book, int moduleId)
        {
            _publicationRecoveryBusy = true;
            try
            {
                // Waits one frame before starting the server read.
                yield return null;
                RemotePublication remote = null;
                yield return ReadRemotePublication(moduleId, value => remote = value);
                yield return ReconcilePendingPublication(book, moduleId, remote);
            }
            finally
            {
                _publicationRecoveryBusy = false;
                ValidatePublicationInput();
            }
        }

        /// <summary>
        /// Completes a publication that the server holds but the Book does not yet record. It does
        /// nothing unless a recovery record exists, the same Book and module are still loaded
        /// outside play mode, the read succeeded in the current environment, and the server's
        /// version, fingerprint and policy match the record.
        /// </summary>
        private System.Collections.IEnumerator ReconcilePendingPublication(Book book, int moduleId, RemotePublication remote)
        {
            string environment = NetworkManagerAsset.Instance.PublicationEnvironment;
            BookPublicationAttempt attempt = BookPublicationAttempt.Read(book.Guid, moduleId, environment);
            if (attempt == null || book != StateManager.Instance.Assets.LoadedBook || StateData.Instance.PlayModeActive
                || !book.TryGetModuleId(out int loadedModuleId) || loadedModuleId != moduleId
                || !string.IsNullOrEmpty(remote.Error))
            {
                yield break;
            }
            if (remote.Environment != environment) { yield break; }
            if (!remote.Exists || !attempt.Matches(remote.Version, remote.Fingerprint, remote.Policy))
            {
                yield break;
            }
            _publicationRecoveryBusy = true;
            SetPublicationValidation("Updating confirmed publication details...");
            try
            {
                // A record without a confirmation time comes from an upload whose result was never
                // confirmed here. It is stamped now, and if that save fails the receipt is not
                // applied.
                if (string.IsNullOrEmpty(attempt.ConfirmedAtUtc))
                {
                    attempt.ConfirmedAtUtc = DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture);
                    if (!attempt.Save()) {yield break;}
                }
                // No metadata change and no unsaved edits means the saved Book already carries
                // this receipt. The record is deleted without a notice.
                if (!ApplyPublicationReceipt(book, attempt) && !UndoManager.HasUnsavedChanges)
                {
                    attempt.Delete();
                    yield break;
                }
                NotifyPublicationReceipt(book, attempt);
            }
            finally
            {
                _publicationRecoveryBusy = false;
            }
        }
        /// <summary>
        /// Called after a save. It deletes the recovery record only when the Book's last published
        /// version and content hash equal the record's, so a record for a different publication
        /// survives.
        /// </summary>
        private static void DeleteCompletedPublicationAttempt(Book book, int moduleId)
        {
            BookPublicationAttempt current = BookPublicationAttempt.Read(book.Guid, moduleId, NetworkManagerAsset.Instance.PublicationEnvironment);
            if (current != null
                && book.Metadata.KeyVals.TryGetValue("LastPublishedVersion", out string version)
                && book.Metadata.KeyVals.TryGetValue("PublishedContentHash", out string fingerprint)
                && version == current.Version && fingerprint == current.Fingerprint)
            {
                current.Delete();
            }
        }
        /// <summary>
        /// Example for module 42 with 1.3.0 published: the lines "Module ID: 42", "Published
        /// version: 1.3.0", the local publication time, and the comparison text.
        /// </summary>
        private string GetPublicationStatusText(int moduleId)
        {
            string version = _remotePublication == null ? "Checking..." : !string.IsNullOrEmpty(_remotePublication.Error) ? "Unavailable" : (_remotePublication.Exists ? _remotePublication.Version : "Not published");
            return $"Module ID: {moduleId}\nPublished version: {version}\nLast published (local): {GetLocalPublicationTime(moduleId)}\n{_comparisonText}";
        }
        /// <summary>
        /// Shows the recorded publication time only when the receipt in the panel's Book belongs to
        /// the same module and the current environment. Otherwise, or if the stored text does not
        /// parse, it returns "Unavailable". The stored UTC value is shown in local time with its
        /// offset.
        /// </summary>
        private string GetLocalPublicationTime(int moduleId)
        {
            Book book = _publicationBook;
            if (book == null || !book.Metadata.KeyVals.TryGetValue("LastPublishedModuleId", out string attemptModuleId)
                || attemptModuleId != moduleId.ToString(CultureInfo.InvariantCulture)
                || !book.Metadata.KeyVals.TryGetValue("LastPublishedEnvironment", out string environment)
                || environment != NetworkManagerAsset.Instance.PublicationEnvironment
                || !book.Metadata.KeyVals.TryGetValue("LastPublishedAtUtc", out string value)
                || !DateTimeOffset.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTimeOffset timestamp))
            {
                return "Unavailable";
            }
            return timestamp.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss zzz", CultureInfo.InvariantCulture);
        }
		/// <summary>
		/// The play-mode handler call sets the publish button for the current mode. Hiding the
		/// panel last also advances the generation.
		/// </summary>
		private void Start()
        {
            _buttonOnUndo.onClick.AddListener(OnButtonUndo);
            _buttonOnRedo.onClick.AddListener(OnButtonRedo);

            _buttonOnPublish.onClick.AddListener(OnButtonPublish);
            _buttonOnPublishBook.onClick.AddListener(OnPublishBook);
            if (_publishBackdropButton != null) { _publishBackdropButton.onClick.AddListener(OnPublishOutsideClicked); }
            InitializePublication();
            StateData.Instance.OnPlayModeChanged += HandlePlayModeChanged;
            HandlePlayModeChanged(null, StateData.Instance.PlayModeActive);
            SetPublishOptionsVisible(false);

            _hotkeys = new List<Hotkey>
            {
                new Hotkey(_inputActionRedo, OnButtonRedo),
                new Hotkey(_inputActionUndo, OnButtonUndo), 
            };
        }

        private void OnDestroy()
        {
            if (_publishBackdropButton != null) { _publishBackdropButton.onClick.RemoveListener(OnPublishOutsideClicked); }
            StateData.Instance.OnPlayModeChanged -= HandlePlayModeChanged;
            DisposePublication();
            // Hotkeys are disposed in reverse order of the list.
            for (int i = _hotkeys.Count - 1; i >= 0; i--)
                _hotkeys[i].Dispose();
        }

        /// <summary>
        /// Revalidates so the publish button follows play mode, and closes the panel when play
        /// starts.
        /// </summary>
        private void HandlePlayModeChanged(object sender, bool isPlayModeActive)
        {
            ValidatePublicationInput();
            if (isPlayModeActive) {SetPublishOptionsVisible(false);}
        }

        /// <summary>
        /// Returns false without any message when the session cannot serialize the Book. In play
        /// mode it shows a toast that closes itself.
        /// </summary>
        private bool CanPublishBook()
        {
            if (!BookSessionController.CanSerialize) { return false; }
            if (StateData.Instance.PlayModeActive)
            {
                ModalDialogManager.Instance.ShowDialog(
                    "Can't Publish in Play Mode", 
                    "Stop play mode before publishing.",
                    null,
                    "Toast",
                    true,
                    null,
                    ModalDialogManager.DefaultTimeToAutoCloseIfEnabled
                );
                return false;
            }
            return true;
        }
        private void OnButtonUndo()
        {
            UndoManager.Undo();
        }
        private void OnButtonRedo()
        {
            UndoManager.Redo();
        }
        
        /// <summary>
        /// Ignored while publishing or recovering. Otherwise it toggles the panel, and a panel that
        /// ends up active in the hierarchy starts a fresh status read.
        /// </summary>
        private void OnButtonPublish()
        {
            if (!CanPublishBook() || _publicationBusy || _publicationRecoveryBusy) { return; }

            if (!CanPublishLoadedBook(out string reason))
            {
                SetPublishOptionsVisible(false);
                ModalDialogManager.Instance.ShowDialog(
                    PUBLISH_FAILURE_TITLE,
                    reason,
                    null,
                    "Default"
                );
                return;
            }

            SetPublishOptionsVisible(!_publishOptionsSection.activeSelf);
            if (_publishOptionsSection.activeInHierarchy)
            {
                Book loadedBook = StateManager.Instance.Assets.LoadedBook;
                if (!loadedBook.TryGetModuleId(out int moduleId)) { return; }
                BeginPublicationStatus(loadedBook, moduleId);
            }
        }

        private void OnPublishOutsideClicked()
        {
            SetPublishOptionsVisible(false);
        }

        /// <summary>
        /// Hiding always advances the generation, so a status read started when the panel opened is
        /// discarded once the panel closes.
        /// </summary>
        private void SetPublishOptionsVisible(bool visible)
        {
            _publishOptionsSection.SetActive(visible);
            if (_publishBackdropButton != null) {_publishBackdropButton.gameObject.SetActive(visible);}
            if (!visible) {_statusGeneration++;}
        }

        private static bool CanPublishLoadedBook(out string reason)
        {
            reason = string.Empty;
            Book book = StateManager.Instance.Assets.LoadedBook;
            if (book == null)
            {
                reason = "A valid Book must be loaded before publishing.";
                return false;
            }

            if (!book.TryGetModuleId(out _))
            {
                reason = "A valid Module ID is required before publishing this Book.";
                return false;
            }

            if (!HasPublishPermission(book, out reason)) { return false; }

            return true;
        }

        private static bool HasPublishPermission(Book book, out string reason)
        {
            reason = string.Empty;
            return true;
        }

        /// <summary>
        /// The version is read from the field before saving, so later edits do not change what gets
        /// published. The busy flag blocks re-entry during the save. The save callback clears it
        /// before PrepareAndPublish sets it again, and a failed save or a Book switch only
        /// revalidates.
        /// </summary>
        private void OnPublishBook()
        {
            if (!CanPublishBook() || !ValidatePublicationInput() || _publicationBusy) { return; }

            Book book = StateManager.Instance.Assets.LoadedBook;
            if (!book.TryGetModuleId(out int moduleId)) { return; }
            string version = _publishVersionField.text;
            _publicationBusy = true;
            SetPublicationValidation("Saving Book before publication...");
            EventManager.TriggerEvent(BuilderEventCatalog.BookEnsureSaveRequested, new EnsureBookSavedPayload(result =>
            {
                _publicationBusy = false;
                if (!result || book != StateManager.Instance.Assets.LoadedBook) { ValidatePublicationInput(); return; }
                StartCoroutine(PrepareAndPublish(book, moduleId, version));
            }));
        }

		/// <summary>
		/// Uploads in a fixed order: module authorization, CAS artifacts found in Spark metadata,
		/// Maps and Sparks from the snapshot, then the Book. The Book therefore reaches the server
		/// only after everything it references. Failures before the Book upload stop the run. An
		/// uncertain Book upload result is settled by a follow-up server check.
		/// </summary>
		private System.Collections.IEnumerator Upload(Book book, int moduleId, ProgressReportDialog dialog = null)
		{
            var mapGuids = new List<Guid>();
            var sparkGuids = new List<Guid>();
            var sparkInfos = new Dictionary<Guid, AssetInfo>();

            // This pass collects Spark names for messages. The GUID lists are then taken from the
            // snapshot, so uploads match exactly what was fingerprinted.
            foreach (var chapter in book.Chapters)
            {
                var mapGuid = chapter.IsSelected ? chapter.Map.Guid : chapter.MapJson.Guid;
                if (mapGuid != Guid.Empty)
                {
                    mapGuids.Add(mapGuid);
                }

                if (chapter.IsSelected)
                {
                    foreach (var spark in chapter.Sparks)
                    {
                        sparkGuids.Add(spark.GuidFile);
                        sparkInfos[spark.GuidFile] = new AssetInfo(spark);
                    }
                    continue;
                }

                foreach (var sparkJson in chapter.SparksJson)
                {
                    sparkGuids.Add(sparkJson.GuidFile);
                    sparkInfos[sparkJson.GuidFile] = new AssetInfo(sparkJson);
                }
            }

            mapGuids = _publicationSnapshot.Maps.Keys.ToList();
            sparkGuids = _publicationSnapshot.Sparks.Keys.ToList();
            var sparkFilesByGuid = new Dictionary<Guid, string>(_publicationSnapshot.Sparks);

			int completedCount = 0;
			int errorCount = 0;
            // The progress denominator grows as stages become known. For example, 2 Maps and 3
            // Sparks give 5, the Book adds 1, and 4 CAS URIs make 10, so each completion adds a
            // tenth.
            int totalCount = mapGuids.Count + sparkGuids.Count;
			string errorMessage = string.Empty;
			string failedStage = string.Empty;
			string failedAsset = string.Empty;

			bool moduleAuthorizationComplete = false;
			NetworkManagerAsset.FileData moduleAuthorization = null;
			NetworkManagerAsset.Instance.ValidateModuleAccess(moduleId,
				result => { moduleAuthorization = result; moduleAuthorizationComplete = true; });
			yield return new WaitUntil(() => moduleAuthorizationComplete);
			if (moduleAuthorization == null || !moduleAuthorization.isValid)
			{
				Fail("Module authorization", $"Module {moduleId}",
					moduleAuthorization?.message ?? $"Unable to authorize module {moduleId}.");
				yield break;
			}

			totalCount++; // Count the Book upload.
			var casUris = new List<Bonfire.CAS.Core.CasUri>();
			var casUriKeys = new HashSet<string>();
			var casPublishResults = new List<string>();
			string casDiscoveryError = string.Empty;
			string failedSparkAsset = "Spark metadata";
			// CAS URIs are gathered from each Spark package that exists on disk, without
			// duplicates across Sparks. A missing file is skipped here and reported later by
			// UploadSparkFile. The first malformed metadata stops discovery and names that Spark.
			foreach (Guid sparkGuid in sparkGuids)
			{
				string sparkFile = sparkFilesByGuid[sparkGuid];
				if (string.IsNullOrEmpty(sparkFile) || !System.IO.File.Exists(sparkFile)) {continue;}
				if (!TryCollectCasUrisInSparkPackage(sparkFile, casUris, casUriKeys, out casDiscoveryError))
				{
					failedSparkAsset = GetSparkTargetText(sparkGuid);
					break;
				}
			}
			if (!string.IsNullOrWhiteSpace(casDiscoveryError))
			{
				Fail("CAS discovery", failedSparkAsset, casDiscoveryError);
				yield break;
			}
			totalCount += casUris.Count;
			// CAS artifacts are published one at a time before any Map or Spark, and the first
			// failure ends the run.
			yield return UploadCasArtifacts(casUris);
			if (errorCount > 0)
			{
				Fail(failedStage, failedAsset, errorMessage);
				yield break;
			}

			int completedDependencies = 0;
			int dependencyCount = mapGuids.Count + sparkGuids.Count;

			// Map and Spark uploads all start without waiting for each other. Each callback goes
			// through CompleteDependency, and the wait below ends once all of them have reported,
			// whether they succeeded or not.
			foreach (Guid guid in mapGuids)
			{
				string filePath = _publicationSnapshot.Maps[guid];
				NetworkManagerAsset.Instance.UploadAsset(filePath, moduleId, GetRemoteMapPath(guid), result =>
				{
					CompleteDependency(result.isValid, "Map upload", GetRemoteMapPath(guid), result.message);
				});
            }

            foreach (Guid sparkGuid in sparkGuids)
            {
                if (sparkFilesByGuid.TryGetValue(sparkGuid, out string filePath))
                {
                    UploadSparkFile(sparkGuid, filePath);
                    continue;
                }
                AssetFinder.FindSpark(sparkGuid, file => UploadSparkFile(sparkGuid, file));
            }

			yield return new WaitUntil(() => completedDependencies >= dependencyCount);

			// When several uploads fail, only the last recorded stage, asset and message are
			// reported.
			if (errorCount > 0)
			{
				Fail(failedStage, failedAsset, errorMessage);
				yield break;
			}


            string localBookPath = _publicationSnapshot.BookPath;
            if (string.IsNullOrEmpty(localBookPath) || !System.IO.File.Exists(localBookPath))
            {
                Fail("Book serialization", GetRemoteBookPath(moduleId), "The Book package could not be saved before upload.");
                yield break;
            }

            bool bookUploadComplete = false;
            // The recovery record is saved before the Book upload, so if the result is lost a
            // later load can match the record against the server and apply the receipt. If the
            // record cannot be saved, the Book is not sent.
            _publicationAttempt = new BookPublicationAttempt
            {
                BookGuid = book.Guid.ToString("D"),
                ModuleId = moduleId,
                Environment = NetworkManagerAsset.Instance.PublicationEnvironment,
                Version = _publicationVersion,
                Fingerprint = _publicationFingerprint,
                Policy = "book-publication.sha256.v1"
            };
            if (!_publicationAttempt.Save())
            {
                Fail("Publication recovery record", GetRemoteBookPath(moduleId), "The publication recovery record could not be saved. Check local storage and try again.");
                yield break;
            }
            NetworkManagerAsset.Instance.UploadAsset(localBookPath, moduleId, GetRemoteBookPath(moduleId), result =>
            {
                if (!result.isValid)
                {
                    errorCount++;
                    failedStage = "Book upload";
                    failedAsset = GetRemoteBookPath(moduleId);
                    errorMessage = result.message;
                    Debug.LogError($"[Publish Book] Stage: {failedStage}. Asset: {failedAsset}. Error: {errorMessage}");
                }
                _publicationConfirmed = result.isValid;
                completedCount++;
                SetUploadProgress((float)completedCount / totalCount);
                bookUploadComplete = true;
            });

            yield return new WaitUntil(() => bookUploadComplete);
            // A failed callback may still mean the server stored the Book, so the server is read
            // back before the upload is treated as failed.
            if (!_publicationConfirmed)
            {
                UpdateUploadProgress("Verifying whether Obderex Platform received the Book...");
                yield return ConfirmUncertainPublication(moduleId);
            }
            if (!_publicationConfirmed)
            {
                // Clearing the cached state makes validation show "Checking published Book..." and
                // keeps publishing blocked until the panel is reopened and the server is read
                // again.
                _remotePublication = null;
                SetUploadDialogTitle("Publication not confirmed");
                UpdateUploadProgress("The upload result could not be confirmed. Reopen Publish to check the remote version before trying again. Some dependency files may already have been uploaded.", true);
                yield break;
            }

			// The progress dialog closes before the receipt step, which may open its own dialogs.
			if (dialog != null) { dialog.CloseDialog(); }
			yield return PersistPublicationReceipt(book, moduleId);

			var successMessage = GetUploadSuccessMessage();
			Debug.Log(successMessage);

			// The dialog checks use Unity's object truth test, so a destroyed dialog falls back to
			// console logging.
			void UpdateUploadProgress(string val, bool isError = false)
			{
				if (dialog)
				{
					dialog.UpdateBody(val, isError);
				}
				else
				{
					if (isError)
					{
						LogUtility.LogError($"[Publish Book] {val}");
					}
					else
					{
						Debug.Log($"[Publish Book] {val}");
					}
				}
			}

			void SetUploadProgress(float val)
			{
				if (dialog)
				{
					dialog.UpdateLoading(val);
				}
				else
				{
					Debug.Log($"Update: {val.ToString("P1", CultureInfo.InvariantCulture)}");
				}
			}

			void SetUploadDialogTitle(string val)
			{
				if (dialog)
				{
					dialog.UpdateTitle(val);
				}
				else
				{
					Debug.Log($"[Publish Book] {val}");
				}
			}

			// Every dependency result counts towards both the dependency wait and overall progress
			// before any failure is recorded. The fallback text is used when the server message is
			// empty.
			void CompleteDependency(bool succeeded, string stage, string asset, string message)
			{
				completedDependencies++;
				completedCount++;
				SetUploadProgress((float)completedCount / totalCount);
				if (succeeded) { return; }
				errorCount++;
				failedStage = stage;
				failedAsset = asset;
				errorMessage = string.IsNullOrWhiteSpace(message) ? $"{stage} failed." : message;
				Debug.LogError($"[Publish Book] Stage: {stage}. Asset: {asset}. Error: {errorMessage}");
			}

			// Logs the stage, asset and error, then shows the generic failure text, in the
			// progress dialog if there is one or in a new dialog otherwise. The specific error
			// reaches only the logs.
			void Fail(string stage, string asset, string message)
			{
				string errorDetails = string.IsNullOrWhiteSpace(message) ? "Publishing could not be completed." : message;
				LogUtility.Log($"Book publish failed. Stage: {stage}. Asset: {asset}. Error: {errorDetails}");
				Debug.LogError($"[Publish Book] Stage: {stage}. Asset: {asset}. Error: {errorDetails}");
				if (dialog == null)
				{
					ModalDialogManager.Instance.ShowDialog(PUBLISH_FAILURE_TITLE, PUBLISH_FAILURE_MESSAGE,
						null, "Default");
					return;
				}
				SetUploadDialogTitle(PUBLISH_FAILURE_TITLE);
				UpdateUploadProgress(PUBLISH_FAILURE_MESSAGE, true);
			}

            // Builds the console summary listing the remote targets of each Map, Spark and CAS
            // artifact.
            string GetUploadSuccessMessage()
            {
                var builder = new StringBuilder();
                builder.AppendLine("[Publish Book] Book and all dependencies published successfully.");
                builder.AppendLine($"Book: {book.Name}");
                builder.AppendLine($"Remote Book: {GetRemoteBookPath(moduleId)}");
                builder.AppendLine($"Module ID: {moduleId}");
                builder.AppendLine($"Version: {book.Version}");

                var mapTargets = new List<string>();
                foreach (var guid in mapGuids)
                {
                    mapTargets.Add(GetRemoteMapPath(guid));
                }
                AppendList(builder, "Maps", mapTargets);

                var sparkTargets = new List<string>();
                foreach (var guid in sparkGuids)
                {
                    sparkTargets.Add($"{GetSparkTargetText(guid)} ({GetRemoteSparkPath(guid)})");
                }
                AppendList(builder, "Sparks", sparkTargets);
				AppendList(builder, "CAS artifacts", casPublishResults);

                return builder.ToString().TrimEnd();
            }

            // Writes the label with the item count, then each item indented, or "None" when the
            // list is empty.
            static void AppendList(StringBuilder builder, string label, IReadOnlyList<string> items)
            {
				builder.AppendLine($"{label} ({items.Count}):");
                if (items.Count == 0)
                {
                    builder.AppendLine("  None");
                    return;
                }

				foreach (var item in items)
				{
					builder.AppendLine($"  - {item}");
				}
            }

            // A missing or empty path still reports through CompleteDependency as a failure, so
            // the dependency count reaches its total and the wait cannot hang.
            void UploadSparkFile(Guid guid, string file)
            {
                var targetPath = GetRemoteSparkPath(guid);
                if (string.IsNullOrEmpty(file) || !System.IO.File.Exists(file))
                {
                    string assetText = sparkInfos.TryGetValue(guid, out var info)
                        ? $"{targetPath} ({info.name})"
                        : targetPath;
                    CompleteDependency(false, "Spark upload", assetText, "The Spark source file could not be located.");
                    return;
                }
                NetworkManagerAsset.Instance.UploadAsset(file, moduleId, targetPath, result =>
                {
                    CompleteDependency(result.isValid, "Spark upload", targetPath, result.message);
                });
            }

            // Prefers the Spark's name, then its GUID, then the generic "Spark metadata" for an
            // empty GUID.
            string GetSparkTargetText(Guid guid)
            {
                if (sparkInfos.TryGetValue(guid, out var info) && !string.IsNullOrWhiteSpace(info.name))
                {
                    return info.name;
                }

                return guid != Guid.Empty ? guid.ToString() : "Spark metadata";
            }

            // Publishes each URI in order and waits for each task. Progress counts the attempt
            // before its result is checked, so a failure still advances the bar. Canceled, faulted
            // and invalid results record an error and stop the loop. Artifacts that already exist
            // are listed and counted as done.
            System.Collections.IEnumerator UploadCasArtifacts(List<Bonfire.CAS.Core.CasUri> uris)
            {
                Debug.Log($"[CAS] Publishing {uris.Count} number of CAS artifacts.");
                foreach (var casUri in uris)
                {
                    Debug.Log($"[CAS] {casUri}");
                    var task = CasRemoteAssetPublisher.PublishAsync(casUri);
                    yield return new WaitUntil(() => task.IsCompleted);

				    completedCount++;
				    SetUploadProgress((float)completedCount / totalCount);

                    if (task.IsCanceled)
                    {
                        errorCount++;
                        errorMessage = "CAS upload was canceled.";
                        failedStage = "CAS artifact upload";
                        failedAsset = casUri.ToString();
                        break;
                    }

                    if (task.IsFaulted)
                    {
                        errorCount++;
                        errorMessage = task.Exception?.ToString() ?? "CAS upload failed.";
                        failedStage = "CAS artifact upload";
                        failedAsset = casUri.ToString();
                        break;
                    }

                    var result = task.Result;
                    if (!result.IsValid)
                    {
                        errorCount++;
                        errorMessage = result.Message;
                        failedStage = "CAS artifact upload";
                        failedAsset = casUri.ToString();
                        break;
                    }

                    if (result.AlreadyExists)
                    {
                        casPublishResults.Add($"Already published: {casUri}");
                        Debug.Log($"CAS asset already published: {casUri}");
                        continue;
                    }

                    var uploadResult = string.IsNullOrWhiteSpace(result.Location)
                        ? $"Uploaded: {casUri}"
                        : $"Uploaded: {casUri} -> {result.Location}";
                    casPublishResults.Add(uploadResult);
                    Debug.Log($"Published CAS asset {casUri}: {result.Location}");
                }
            }
		}

        /// <summary>
        /// The info label is optional. The domain and type labels are written unconditionally.
        /// </summary>
        private void UpdatePublishOptionsLabels(int moduleId)
        {
            _publishDomainLabel.text = "Obderex Platform";
            _publishAssetTypeLabel.text = "Module Files";
            if (_publishInfoLabel == null) { return; }
            _publishInfoLabel.text = GetPublicationStatusText(moduleId);
        }

        /// <summary>
        /// Module 42 maps to "42" followed by the Book file extension. Maps and Sparks use their
        /// GUID with their own extension.
        /// </summary>
        private static string GetRemoteBookPath(int moduleId)
        {
            return $"{moduleId}{ValdeDor.Common.Utilities.Constants.FileExtensions.Book}";
        }

        private static string GetRemoteMapPath(Guid guid)
        {
            return $"{guid}{ValdeDor.Common.Utilities.Constants.FileExtensions.Map}";
        }

        private static string GetRemoteSparkPath(Guid guid)
        {
            return $"{guid}{ValdeDor.Common.Utilities.Constants.FileExtensions.Spark}";
        }

        /// <summary>
        /// Display details of a Spark, taken from either its object form or its Json form. The
        /// upload messages read only its name.
        /// </summary>
        private readonly struct AssetInfo
        {
            public readonly string name;
            public readonly string type;
            public readonly string typeName;
            public readonly Guid guidFile;

            public AssetInfo(Asset asset)
            {
                name = asset.Name;
                type = asset.Type;
                typeName = GetTypeName(asset.Type);
                guidFile = asset.Guid;
            }

            public AssetInfo(Asset.Json assetJson)
            {
                name = assetJson.Name;
                type = assetJson.Type;
                typeName = GetTypeName(assetJson.Type);
                guidFile = assetJson.Guid;
            }

            public override string ToString()
            {
                return $"'{name}' (type: {type} File Guid: {guidFile})";
            }

            /// <summary>
            /// Returns the text after the last dot, so "Foo.Bar" gives "Bar". Text with no dot, or
            /// ending in a dot, is returned whole.
            /// </summary>
            static string GetTypeName(string type)
            {
                var index = type.LastIndexOf('.');
                if (index < 0)
                {
                    return type;
                }

                var length = type.Length - index - 1;
                if (length <= 0)
                {
                    return type;
                }

                return type.Substring(index + 1, length);
            }
        }

        /// <summary>
        /// Opens the Spark file as a zip archive and reads, as JSON metadata, the first entry named
        /// metadata.txt in any folder, compared case-insensitively. A package without that entry or
        /// without key/values yields nothing and succeeds. Any exception, including a file that is
        /// not a zip, becomes an error naming the file.
        /// </summary>
        private static bool TryCollectCasUrisInSparkPackage(
            string sparkFilePath,
            List<Bonfire.CAS.Core.CasUri> casUris,
            HashSet<string> casUriKeys,
            out string error)
        {
            error = string.Empty;

            try
            {
                using var archive = System.IO.Compression.ZipFile.OpenRead(sparkFilePath);
                var metadataEntry = archive.Entries.FirstOrDefault(x => string.Equals(x.Name, "metadata.txt", StringComparison.OrdinalIgnoreCase));
                if (metadataEntry == null)
                {
                    return true;
                }

                using var stream = metadataEntry.Open();
                using var reader = new System.IO.StreamReader(stream);
                var json = reader.ReadToEnd();
                var metadata = Json.Deserialize<ValdeDor.Common.Assets.Types.Common.Metadata>(json);
                var keyVals = metadata?.KeyVals;
                if (keyVals == null)
                {
                    return true;
                }

                var keys = ValdeDor.Common.Assets.CAS.CasSettings.Instance.CasUriKeys;
                // The primary key holds one URI, and the image, audio and text keys hold lists.
                // Processing stops at the first invalid URI, and the caller then aborts the whole
                // upload.
                if (!TryAddPrimary(keys.PrimaryAssetUriKey, keyVals, casUris, casUriKeys, out error)) { return false; }
                if (!TryAddSupplemental(keys.ImageAssetUriKey, keyVals, casUris, casUriKeys, out error)) { return false; }
                if (!TryAddSupplemental(keys.AudioAssetUriKey, keyVals, casUris, casUriKeys, out error)) { return false; }
                return TryAddSupplemental(keys.TextAssetUriKey, keyVals, casUris, casUriKeys, out error);
            }
            catch (Exception exception)
            {
                error = $"Failed to inspect CAS metadata for Spark '{sparkFilePath}': {exception.Message}";
                return false;
            }
        }

        /// <summary>
        /// A missing or blank key is not an error. The value is trimmed and must parse as a single
        /// CAS URI.
        /// </summary>
        private static bool TryAddPrimary(string key, Dictionary<string, string> keyVals, List<Bonfire.CAS.Core.CasUri> casUris, HashSet<string> casUriKeys, out string error)
        {
            error = string.Empty;
            if (!keyVals.TryGetValue(key, out var rawValue) || string.IsNullOrWhiteSpace(rawValue))
            {
                return true;
            }

            var value = rawValue.Trim();
            if (!Bonfire.CAS.Core.CasUri.TryParse(value, out var uri))
            {
                error = $"Invalid CAS URI in Spark metadata key '{key}': {value}";
                return false;
            }

            AddCasUri(uri, casUris, casUriKeys);
            return true;
        }

        /// <summary>
        /// Example: "cover|uriA; uriB" splits on ';' into "cover|uriA" and "uriB". Text after the
        /// first pipe is used when the pipe is not the last character, which gives uriA and uriB. A
        /// part ending in a pipe is parsed whole. The error quotes the part as written, before the
        /// pipe prefix is removed.
        /// </summary>
        private static bool TryAddSupplemental(string key, Dictionary<string, string> keyVals, List<Bonfire.CAS.Core.CasUri> casUris, HashSet<string> casUriKeys, out string error)
        {
            error = string.Empty;
            if (!keyVals.TryGetValue(key, out var rawValue) || string.IsNullOrWhiteSpace(rawValue))
            {
                return true;
            }

            var parts = rawValue.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (var part in parts)
            {
                var value = part.Trim();
                if (string.IsNullOrWhiteSpace(value))
                {
                    continue;
                }

                var candidate = value;
                var pipeIndex = value.IndexOf('|');
                if (pipeIndex >= 0 && pipeIndex < value.Length - 1)
                {
                    candidate = value.Substring(pipeIndex + 1);
                }

                candidate = candidate.Trim();
                if (!Bonfire.CAS.Core.CasUri.TryParse(candidate, out var uri))
                {
                    error = $"Invalid CAS URI in Spark metadata key '{key}': {value}";
                    return false;
                }

                AddCasUri(uri, casUris, casUriKeys);
            }

            return true;
        }

        /// <summary>
        /// Removes duplicates by the URI's string form and keeps first-seen order, within one Spark
        /// and across all Sparks that share the same collections.
        /// </summary>
        private static void AddCasUri(Bonfire.CAS.Core.CasUri uri, List<Bonfire.CAS.Core.CasUri> casUris, HashSet<string> casUriKeys)
        {
            var uriText = uri.ToString();
            if (!casUriKeys.Add(uriText))
            {
                return;
            }

            casUris.Add(uri);
        }
	}
}
