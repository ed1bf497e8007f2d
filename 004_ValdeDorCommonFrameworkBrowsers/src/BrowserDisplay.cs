/*
 * Shows one browser entry, either a Preview asset file or a FolderInfo, as a Unity UI item with an
 * icon, an editable label, a tooltip, a lock marker, a delete button and an optional search-result
 * folder button. Setup fills the display and records the path and name that the rename, delete and
 * drop handlers later act on, and Awake wires those handlers to the input field and buttons.
 * Deletion passes through the static GetDeletionBlockReason hook, an optional confirmation dialog
 * and the static PrepareItemDeletion hook before the disk delete and a browser refresh. Renaming a
 * folder moves the directory and updates the Browser asset index asynchronously. Renaming a file
 * rewrites the name inside its packaged metadata on a pool thread. Dropping items onto a folder
 * display checks every destination first, then moves each item and saves the index once.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using ValdeDor.Common.Assets.Loaders;
using ValdeDor.Common.Assets.Loaders.Common;
using ValdeDor.Common.Assets.Packages;
using ValdeDor.Common.Assets.Types;
using ValdeDor.Common.Assets.Types.Common;
using ValdeDor.Common.Assets.Types.Sparks;
using ValdeDor.Common.Utilities;
using ValdeDor.Common.Utilities.UI.ModalDialogs;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using Graphic = UnityEngine.UI.Graphic;

namespace ValdeDor.Common.Framework.Browsers
{
    /// <summary>
    /// Represents a browser DisplayButton
    /// </summary>
    public class BrowserDisplay : IconDisplay, IHandleBrowserDrop, ILockable
    {
        /// <summary>
        /// These three names are matched exactly by the switch in GetFolderIcon to pick the special
        /// folder icons; any other folder name gets the plain icon.
        /// </summary>
        private const string MY_SPARKS = "My Sparks";
        private const string MY_MAPS = "My Maps";
        private const string MY_PRESETS = "My Presets";
        /// <summary>
        /// GetTooltipTypeName strips this prefix plus a dot so that tooltips show only the part of
        /// the type name below it.
        /// </summary>
        private const string COMMON_ASSET_TYPES_NAMESPACE = "ValdeDor.Common.Assets.Types";
        private const string DELETION_BLOCKED_TITLE = "Cannot Delete";
        private const string DELETION_CHECK_FAILED_MESSAGE = "The item could not be checked for deletion. Nothing was deleted. Please try again.";

        /// <summary>
        /// Shared by all instances. A null or empty result lets deletion go ahead, and a missing
        /// hook counts as no reason. It is asked once before the confirmation dialog and again when
        /// YES is pressed.
        /// </summary>
        public static Func<object, string, string> GetDeletionBlockReason { get; set; }
        /// <summary>
        /// Called with the path and a directory flag just before the disk delete. The action it
        /// returns runs only after the delete returns without throwing.
        /// </summary>
        public static Func<string, bool, Action> PrepareItemDeletion { get; set; }

        /// <summary>
        /// GetFolderIcon chooses among these folder sprites.
        /// </summary>
        [SerializeField] protected Sprite folderIcon;
        [SerializeField] protected Sprite folderUpIcon;
        [SerializeField] protected Sprite folderLinkedIcon;
        [SerializeField] protected Sprite folderMySparksIcon;
        [SerializeField] protected Sprite folderMyMapsIcon;
        [SerializeField] protected Sprite folderMyPresetsIcon;
        /// <summary>
        /// Both Setup and the IsLocked setter switch this graphic on and off.
        /// </summary>
        [SerializeField] protected Graphic lockedIcon;
        [SerializeField] protected Button deleteButton;
        [SerializeField] protected TMP_InputField labelInputField;
        [SerializeField] private GameObject selectionBackground;
        [SerializeField] private Button _searchResultFolderButton;

        /// <summary>
        /// Set by Setup and changed by a folder rename. Delete and rename act on this path, not on
        /// the displayed object.
        /// </summary>
        private string _displayedObjectPath;
        /// <summary>
        /// The last accepted name. It is written back into the label whenever a rename is rejected
        /// or throws.
        /// </summary>
        private string _displayedName;
        /// <summary>
        /// Set only by the three-argument Setup. It runs after deletes, drops and folder renames,
        /// and a folder rename is refused while it is null.
        /// </summary>
        private Action _refreshCallback;
        private Action _navigateToSearchResultFolderCallback;

        /// <summary>
        /// Reads the lock from the displayed object, so it is false for objects that are not
        /// ILockable. The setter still toggles the icon when the object cannot store the value.
        /// </summary>
        public bool IsLocked
        {
            get
            {
                return DisplayedObject is ILockable lockable && lockable.IsLocked;
            }
            set
            {
                if (lockedIcon)
                {
                    lockedIcon.enabled = value;
                }

                if (DisplayedObject is ILockable lockable)
                {
                    lockable.IsLocked = value;
                }
            }
        }

        /// <summary>
        /// The callback is stored before the shared Setup runs. The two-argument overload leaves
        /// any earlier stored callback in place.
        /// </summary>
        public void Setup(object obj, Action refreshCallback, Action<object> callback = null)
        {
            _refreshCallback = refreshCallback;
            Setup(obj, callback);
        }

        /// <summary>
        /// Registers listeners once per instance. labelInputField and deleteButton must be
        /// assigned; the search-result button is optional.
        /// </summary>
        public void Awake()
        {
            labelInputField.onEndEdit.AddListener(ChangeName);
            labelInputField.onSelect.AddListener((_) => OnEditName());
            deleteButton.onClick.AddListener(OnDeleteItem);
            if (_searchResultFolderButton != null)
            {
                _searchResultFolderButton.onClick.AddListener(OnSearchResultFolderButtonClicked);
            }
        }

        /// <summary>
        /// Fills the display from a Preview or a FolderInfo. For any other object, the name, icon
        /// and path keep their previous values, the tooltip is emptied and the delete button is
        /// hidden.
        /// </summary>
        public override void Setup(object obj, Action<object> callback = null)
        {
            // Order matters here: the traversal-up flag wins over the symbolic-link flag, which
            // wins over the special folder names.
            Sprite GetFolderIcon(FolderInfo folder)
            {
                if (folder.IsTraversalUp)
                {
                    return folderUpIcon;
                }

                if (folder.IsSymbolicLink)
                {
                    return folderLinkedIcon;
                }

                return folder.Name switch
                {
                    MY_SPARKS => folderMySparksIcon,
                    MY_MAPS => folderMyMapsIcon,
                    MY_PRESETS => folderMyPresetsIcon,
                    _ => folderIcon
                };
            }


            bool isTraversalUp = false;
            bool isDeletableResourceType = false;
            string tooltipContent = string.Empty;
            if (obj is Preview preview)
            {
                string displayName = DisplayNameUtility.GetDisplayName(preview.Metadata.Type, preview.Metadata.Name);
                _displayedName = displayName;
                if (labelInputField != null)
                {
                    labelInputField.SetTextWithoutNotify(displayName);
                }
                else
                {
                    nameLabel.text = displayName;
                }

                // The sprite covers the whole texture with a centred pivot. A preview without an
                // image keeps the icon it already had.
                if (preview.Image)
                {
                    Sprite previewSprite = Sprite.Create(preview.Image,
                        new Rect(0, 0, preview.Image.width, preview.Image.height),
                        new Vector2(0.5f, 0.5f));
                    Icon = previewSprite;
                }

                _displayedObjectPath = preview.FilePath;
                // Previews can be deleted only while unlocked, whereas folders follow their own
                // IsDeletable flag.
                isDeletableResourceType = !preview.IsLocked;
                // Gives three lines: the display name, "Type: " with the shortened type name, and
                // "Guid: " with the metadata guid.
                tooltipContent = $"{displayName}\nType: {GetTooltipTypeName(preview.Metadata.Type)}\nGuid: {preview.Metadata.Guid}";
            }
            else if (obj is FolderInfo folder)
            {
                string displayFolderName = folder.Name;
                _displayedName = displayFolderName;
                if (labelInputField != null)
                {
                    labelInputField.SetTextWithoutNotify(displayFolderName);
                }
                else
                {
                    nameLabel.text = displayFolderName;
                }

                Icon = GetFolderIcon(folder);
                _displayedObjectPath = folder.Path;
                isTraversalUp = folder.IsTraversalUp;
                isDeletableResourceType = folder.IsDeletable;
                tooltipContent = displayFolderName;
            }

            SetupTooltip(tooltipContent);

            base.Setup(obj, callback);

            // The label becomes read-only on every Setup. OnEditName may unlock it when the field
            // is selected.
            if (labelInputField != null)
            {
                labelInputField.readOnly = true;
            }

            // Traversal-up entries never show the lock marker or the delete button, whatever their
            // lock state.
            if (isTraversalUp)
            {
                lockedIcon.enabled = false;
                deleteButton.gameObject.SetActive(false);
            }
            else
            {
                lockedIcon.enabled = IsLocked;
                deleteButton.gameObject.SetActive(isDeletableResourceType);
            }
        }

        /// <summary>
        /// The callback is stored even when the button is not assigned. The button is shown only
        /// when the path is non-blank and a callback is given.
        /// </summary>
        public void ConfigureSearchResult(string browserFolderPath = null, Action navigateToFolderCallback = null)
        {
            _navigateToSearchResultFolderCallback = navigateToFolderCallback;

            if (_searchResultFolderButton == null)
            {
                return;
            }

            bool hasValidBrowserTarget = !string.IsNullOrWhiteSpace(browserFolderPath) && navigateToFolderCallback != null;
            _searchResultFolderButton.gameObject.SetActive(hasValidBrowserTarget);

            if (!hasValidBrowserTarget)
            {
                return;
            }

            // Appends to the current tooltip text, so a tooltip "Foo" becomes "Foo\nPath: "
            // followed by the folder path.
            SetupTooltip(tooltip.text + "\nPath: " + browserFolderPath);
        }

        private void OnSearchResultFolderButtonClicked()
        {
            _navigateToSearchResultFolderCallback?.Invoke();
        }

        /// <summary>
        /// Runs when the label is selected. It allows editing only for unlocked items that are not
        /// the traversal-up entry, and ChangeName makes the field read-only again.
        /// </summary>
        public void OnEditName()
        {
            if (IsLocked || DisplayedObject is FolderInfo { IsTraversalUp: true })
            {
                labelInputField.readOnly = true;
            }
            else
            {
                labelInputField.readOnly = false;
            }
        }

        /// <summary>
        /// Checks the lock and the block hook, asks for confirmation when a dialog manager exists,
        /// then deletes through DeleteAtDisplayedObjectPath.
        /// </summary>
        public void OnDeleteItem()
        {
            if (IsLocked)
            {
                return;
            }

            // Captured so that the confirmation callback can tell whether this display was reused
            // for another item while the dialog was open.
            string path = _displayedObjectPath;
            object displayedObject = DisplayedObject;
            if (IsDeletionBlocked(displayedObject, path))
            {
                return;
            }

            void OnYesCallback()
            {
                // `this == null` uses Unity's destroyed-object comparison. Because YES may be
                // pressed much later, the identity, path, lock and block reason are all checked
                // again before anything is deleted.
                if (this == null || DisplayedObject != displayedObject || _displayedObjectPath != path || IsLocked || IsDeletionBlocked(displayedObject, path))
                {
                    return;
                }

                DeleteAtDisplayedObjectPath();
            }

            // Without a dialog manager there is no confirmation step, and the delete runs at once,
            // still behind the same checks.
            if (ModalDialogManager.Instance)
            {
                string displayedName =
                    DisplayedObject switch
                    {
                        Preview preview => DisplayNameUtility.GetDisplayName(preview.Metadata.Type, preview.Metadata.Name),
                        FolderInfo folder => folder.Name,
                        _ => DisplayedObject.ToString()
                    };

                List<ModalDialogButton> additionalButtons = new List<ModalDialogButton>(); // Buttons will be added in order.
                additionalButtons.Add(new ModalDialogButton() { Text = "YES", OnButtonPressed = OnYesCallback }); 
                // NO carries no callback, so pressing it deletes nothing.
                additionalButtons.Add(new ModalDialogButton() { Text = "NO" });
                ModalDialogManager.Instance.ShowDialog("Caution", "Are you sure you want to delete " + displayedName + "?", additionalButtons);
            }
            else
            {
                OnYesCallback();
            }
        }

        /// <summary>
        /// Returns true and shows the reason in a dialog, or logs it as a warning, when the hook
        /// gives a non-empty reason. If the hook throws, the exception is logged and the item
        /// counts as blocked with the fixed message.
        /// </summary>
        private static bool IsDeletionBlocked(object displayedObject, string path)
        {
            string reason;
            try
            {
                reason = GetDeletionBlockReason?.Invoke(displayedObject, path);
            }
            catch (Exception exception)
            {
                Debug.LogException(exception);
                reason = DELETION_CHECK_FAILED_MESSAGE;
            }

            if (string.IsNullOrEmpty(reason))
            {
                return false;
            }

            if (ModalDialogManager.Instance != null)
            {
                ModalDialogManager.Instance.ShowDialog(DELETION_BLOCKED_TITLE, reason);
            }
            else
            {
                Debug.LogWarning(reason);
            }

            return true;
        }
        

        /// <summary>
        /// The file attributes decide between a recursive directory delete and a file delete. If
        /// the delete throws, neither the search update action nor the refresh runs.
        /// </summary>
        private void DeleteAtDisplayedObjectPath()
        {
            bool isDirectory = File.GetAttributes(_displayedObjectPath).HasFlag(FileAttributes.Directory);
            Action searchIndexUpdate = PrepareItemDeletion?.Invoke(_displayedObjectPath, isDirectory);
            if (isDirectory)
            {
                Directory.Delete(_displayedObjectPath, true);
            }
            else
            {
                File.Delete(_displayedObjectPath);
            }

            searchIndexUpdate?.Invoke();
            _refreshCallback?.Invoke();
        }

        /// <summary>
        /// Bound to onEndEdit. It rejects unchanged (ordinal comparison), locked, traversal-up,
        /// empty and invalid-character names, restoring the old name without notifying listeners.
        /// </summary>
        private void ChangeName(string newName)
        {
            labelInputField.readOnly = true;
            if (IsLocked || DisplayedObject is FolderInfo { IsTraversalUp: true } || String.Equals(newName, _displayedName, StringComparison.Ordinal))
            {
                labelInputField.SetTextWithoutNotify(_displayedName);
                return;
            }
            
            if (string.IsNullOrEmpty(newName) || newName.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
            {
                labelInputField.SetTextWithoutNotify(_displayedName);
                return;
            }

            try
            {
                // The new path is a sibling of the old one. A case-only change such as "Foo" to
                // "foo" compares equal ignoring case, so it is treated as no change and reverted.
                string newPath = Path.Combine(Path.GetDirectoryName(_displayedObjectPath), newName);
                if (string.Equals(_displayedObjectPath, newPath, StringComparison.OrdinalIgnoreCase))
                {
                    labelInputField.SetTextWithoutNotify(_displayedName);
                    return;
                }

                // The folder branch needs the refresh callback and a ready asset index; otherwise
                // it restores the old name and stops before moving anything.
                if (File.GetAttributes(_displayedObjectPath).HasFlag(FileAttributes.Directory)) //folder
                {
                    if (_refreshCallback == null)
                    {
                        labelInputField.SetTextWithoutNotify(_displayedName);
                        LogUtility.LogWarning("Cannot rename a folder without a browser refresh callback.", nameof(ChangeName));
                        return;
                    }

                    if (!Browser.IsAssetIndexReadyForMove)
                    {
                        labelInputField.SetTextWithoutNotify(_displayedName);
                        NotifySearchIndexNotReady("renaming the folder");
                        return;
                    }

                    // Copied before the fields change so that the async index update gets the old
                    // path and the refresh callback as they were at rename time.
                    string previousPath = _displayedObjectPath;
                    Action refreshCallback = _refreshCallback;
                    Directory.Move(previousPath, newPath);
                    if (DisplayedObject is FolderInfo folder)
                    {
                        folder.Name = newName;
                        folder.Path = newPath;
                        DisplayedObject = folder;
                    }

                    _displayedObjectPath = newPath;
                    _displayedName = newName;
                    SetupTooltip(newName);
                    // Hides this item right after the move. The discarded task updates and saves
                    // the index, and its finally invokes the refresh even when the update fails.
                    gameObject.SetActive(false);
                    _ = UpdateAssetIndexAfterFolderRename(previousPath, newPath, refreshCallback);
                    return;
                }
                else //file
                {
                    // The cache path is read here, before the work moves to a pool thread, and
                    // passed in as a plain string.
                    string cachePath = Application.temporaryCachePath;
                    // The continuation runs on the captured synchronization context and only logs
                    // the outcome: a fault, a false result, or success.
                    Task.Run(() => RenameSparkName(_displayedObjectPath, newName, cachePath))
                        .ContinueWith(task =>
                        {
                            if (task.IsFaulted)
                            {
                                Debug.LogError($"Failed to rename spark. {task.Exception.GetBaseException().Message}");
                            }
                            else if (!task.Result)
                            {
                                Debug.LogError($"Failed to rename spark package {_displayedObjectPath}.");
                            }
                            else
                            {
                                Debug.Log($"Spark {_displayedObjectPath} renamed successfully to {newName}.");
                            }

                        }, TaskScheduler.FromCurrentSynchronizationContext());
                }

                // Set at once for files, without waiting for the background rename to finish.
                _displayedName = newName;
            }
            catch (Exception e)
            {
                // Any exception from the path work, the directory move or starting the task
                // restores the old name in the label.
                labelInputField.SetTextWithoutNotify(_displayedName);
                Debug.LogError(e);
            }

            // Reached by the file branch and the catch. The tooltip follows the label, which is
            // the new name after a file rename or the restored name after an exception.
            SetupTooltip(labelInputField.text);
        }

        /// <summary>
        /// A locked target shows a toast and refuses the drop. A target that is not a folder
        /// ignores the drop.
        /// </summary>
        public void OnBrowserDrop(DropArgs args)
        {
            if (IsLocked)
            {
                string lockedMessage = "This item '" + Name + "' is locked. You cannot add items to it.";
                LogUtility.LogWarning(lockedMessage, nameof(OnBrowserDrop));
                ModalDialogManager.Instance.ShowDialog("Locked", lockedMessage, null, "Toast", false, null, ModalDialogManager.DefaultTimeToAutoCloseIfEnabled);
                return;
            }

            if (DisplayedObject is not FolderInfo folder)
                return;

            // Removes the target itself and duplicate references, so dropping a folder onto itself
            // does nothing.
            object[] droppedObjects = args.droppedObjects
                .Where(droppedObject => droppedObject != DisplayedObject)
                .Distinct()
                .ToArray();

            // One locked item among the dropped ones cancels the whole drop.
            if (droppedObjects.Length == 0 || droppedObjects.Any(droppedObject => droppedObject is ILockable lockable && lockable.IsLocked))
            {
                return;
            }

            if (!Browser.IsAssetIndexReadyForMove)
            {
                NotifySearchIndexNotReady("moving the items");
                return;
            }

            // A check pass runs before any move and stops the drop on a traversal-up item or a
            // clashing destination. Items with no path are skipped. Two "a.spk" files from
            // different folders map to the same destination, so the second Add fails and nothing
            // moves.
            HashSet<string> destinationPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (object droppedObject in droppedObjects)
            {
                if (droppedObject is FolderInfo traversalFolder && traversalFolder.IsTraversalUp)
                {
                    Debug.LogError("This folder " + traversalFolder.Name + " cannot be moved as it is a shortcut up.");
                    return;
                }

                string previousPath = GetPath(droppedObject);
                if (string.IsNullOrWhiteSpace(previousPath))
                {
                    continue;
                }

                string destination = Path.Combine(folder.Path, Path.GetFileName(previousPath));
                if (!destinationPaths.Add(destination) || File.Exists(destination) || Directory.Exists(destination))
                {
                    Debug.LogError($"Cannot move '{previousPath}' because '{destination}' already exists.");
                    return;
                }
            }

            // The move pass stops at the first exception, but the finally still saves the index
            // and refreshes if at least one item was handled.
            bool movedAny = false;
            try
            {
                foreach (object droppedObject in droppedObjects)
                {
                    if (droppedObject is FolderInfo droppedFolder)
                    {
                        Debug.Log("<color=green>Moving folder " + droppedFolder.Name + " from " + droppedFolder.Path + " to " + folder.Path + "</color>");
                        string newFolderPath = Path.Combine(folder.Path, Path.GetFileName(droppedFolder.Path));
                        Directory.Move(droppedFolder.Path, newFolderPath);
                        Browser.UpdateAssetIndexAfterMove(droppedFolder.Path, newFolderPath, null);
                        movedAny = true;
                    }
                    else if (droppedObject is Preview preview)
                    {
                        // The flag is set before MovePreview, so a failing preview move still
                        // triggers the save and the refresh.
                        movedAny = true;
                        MovePreview(preview, folder.Path);
                    }
                }
            }
            catch (Exception e)
            {
                Debug.LogError("Failed to move the browser selection. " + e.Message);
            }
            finally
            {
                if (movedAny)
                {
                    _ = Browser.SaveAssetIndexAfterMove();
                    _refreshCallback?.Invoke();
                }
            }
        }

        /// <summary>
        /// Logs the warning every time, and also shows a toast when a dialog manager exists.
        /// </summary>
        private static void NotifySearchIndexNotReady(string action)
        {
            const string detail = "The search index isn't ready. Wait for indexing to finish, or update the index, then try ";
            string message = detail + action + " again.";
            LogUtility.LogWarning(message, nameof(NotifySearchIndexNotReady));

            if (ModalDialogManager.Instance != null)
            {
                ModalDialogManager.Instance.ShowDialog("Search index not ready", message, null, "Toast", false, null, ModalDialogManager.DefaultTimeToAutoCloseIfEnabled);
            }
        }

        /// <summary>
        /// Returns null for objects that are neither folders nor previews, and OnBrowserDrop skips
        /// those in its check pass.
        /// </summary>
        private static string GetPath(object displayedObject) => displayedObject switch
        {
            FolderInfo folder => folder.Path,
            Preview preview => preview.FilePath,
            _ => null
        };

        /// <summary>
        /// Moves the file on disk, updates the Browser index with the preview, then tells
        /// AssetFinder about the move.
        /// </summary>
        private static void MovePreview(Preview preview, string destinationFolder)
        {
            Debug.Log("<color=green>Moving spark " + preview.Metadata.Name + " from " + preview.FilePath + " to " + destinationFolder + "</color>");
            string newFilePath = Path.Combine(destinationFolder, Path.GetFileName(preview.FilePath));
            Directory.Move(preview.FilePath, newFilePath);
            Browser.UpdateAssetIndexAfterMove(preview.FilePath, newFilePath, preview);

            // The asset kind comes from the file extension: Map is tested before Spark, and
            // anything else stays File.
            AssetFinder.AssetType fileAssetType = AssetFinder.AssetType.File;
            if (Constants.FileExtensions.HasAny(preview.FilePath, Constants.FileExtensions.FileExtensionKind.Map))
            {
                fileAssetType = AssetFinder.AssetType.Map;
            }
            else if (Constants.FileExtensions.HasAny(preview.FilePath, Constants.FileExtensions.FileExtensionKind.Spark))
            {
                fileAssetType = AssetFinder.AssetType.Spark;
            }

            AssetFinder.OnFileMoved(fileAssetType, preview.Metadata.Guid.ToString(), preview.FilePath, newFilePath);
        }

        /// <summary>
        /// Returns false when the file is missing, admission fails, or no metadata file is found.
        /// Otherwise it extracts the package, rewrites Name in the metadata, writes the package
        /// back over the original path and returns the write result.
        /// </summary>
        private static async Task<bool> RenameSparkName(string pathToFile, string newName, string tempCachePath = null)
        {
            if (File.Exists(pathToFile) == false)
            {
                return false;
            }

            PackageAdmissionResult admission = PackageAdmissionService.Admit(pathToFile);
            if (!admission.IsSuccess)
            {
                PackageAdmissionService.LogFailure(pathToFile, admission);
                return false;
            }

            string extractionPath = null;
            try
            {
                List<FileInfo> extractedFiles = new ZipReader(pathToFile).Extract(out extractionPath, tempCachePath).ToList();
                // Matches the file name case-insensitively through ToLower and takes the first
                // match.
                FileInfo fileMetadata = extractedFiles.FirstOrDefault(x => x.Name.ToLower().Equals("metadata.txt"));
                if (fileMetadata == null)
                {
                    LogUtility.LogError("Spark package '" + pathToFile + "' does not contain Metadata.txt.", nameof(RenameSparkName));
                    return false;
                }

                // The explicit cast turns the file text into a SparkMetadata through that type's
                // conversion.
                SparkMetadata metadata = (SparkMetadata)await File.ReadAllTextAsync(fileMetadata.FullName);
                metadata.Name = newName;

                await File.WriteAllTextAsync(fileMetadata.FullName, Json.Serialize(metadata));
                PackageWriteResult writeResult = PackageArchiveWriter.Write(extractionPath, pathToFile);
                if (!string.IsNullOrEmpty(writeResult.CleanupWarning))
                {
                    LogUtility.LogWarning(writeResult.CleanupWarning, nameof(RenameSparkName));
                }

                if (!writeResult.IsSuccess)
                {
                    LogUtility.LogError("Failed to repackage Spark '" + pathToFile + "': " + writeResult.ErrorMessage, nameof(RenameSparkName));
                }

                return writeResult.IsSuccess;
            }
            finally
            {
                // Always removes the extraction folder. A cleanup failure only logs a warning, so
                // it never changes the result.
                if (!string.IsNullOrEmpty(extractionPath) && Directory.Exists(extractionPath))
                {
                    try
                    {
                        Directory.Delete(extractionPath, true);
                    }
                    catch (Exception exception)
                    {
                        LogUtility.LogWarning(
                            "Could not clean up temporary Spark extraction directory '" + extractionPath + "': " + exception.Message,
                            nameof(RenameSparkName));
                    }
                }
            }
        }

        /// <summary>
        /// The inner finally makes sure the refresh runs. The outer catch logs any exception from
        /// the update, the save or the callback, so the discarded task never ends faulted.
        /// </summary>
        internal static async Task UpdateAssetIndexAfterFolderRename(string previousPath, string destination, Action refreshCallback)
        {
            try
            {
                try
                {
                    Browser.UpdateAssetIndexAfterMove(previousPath, destination, null);
                    await Browser.SaveAssetIndexAfterMove();
                }
                finally
                {
                    refreshCallback?.Invoke();
                }
            }
            catch (Exception e)
            {
                Debug.LogError(e);
            }
        }

        private static string GetTooltipTypeName(string typeName)
        {
            if (string.IsNullOrEmpty(typeName))
            {
                return string.Empty;
            }

            // Example: "ValdeDor.Common.Assets.Types.Sparks.Foo" becomes "Sparks." plus the display
            // name of "Foo". A type with no dot gives lastDotIndex -1, so the prefix is empty and
            // the whole name is looked up.
            string tooltipTypeName = typeName.Replace(COMMON_ASSET_TYPES_NAMESPACE + ".", string.Empty);
            int lastDotIndex = tooltipTypeName.LastIndexOf('.');
            string shortTypeName = tooltipTypeName[(lastDotIndex + 1)..];
            // The display name is looked up with the full type name and the short name after the
            // last dot.
            string displayTypeName = DisplayNameUtility.GetDisplayName(typeName, shortTypeName);

            return tooltipTypeName.Substring(0, lastDotIndex + 1) + displayTypeName;
        }

        /// <summary>
        /// Select and Deselect only toggle the background object; no selection state is stored
        /// here.
        /// </summary>
        public void Select()
        {
            selectionBackground.SetActive(true);
        }

        public void Deselect()
        {
            selectionBackground.SetActive(false);
        }
    }
}
