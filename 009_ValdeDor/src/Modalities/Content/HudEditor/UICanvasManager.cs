/*
 * Keeps a dropdown of the loaded chapter's UI containers in step with the asset cache's loaded
 * sparks, and opens one container at a time for editing on a HUD canvas. Start hooks the
 * chapter-change events and the LoadedSparks collection. Changes to that collection are applied
 * either incrementally by UpdateContainers or by a full ReconcileContainers, and both rebuild
 * through RefreshContainers, which reopens the remembered container or else the first one.
 * OpenUIForEditing is the one path that opens a container: it moves the canvas-size,
 * background-colour and visibility subscriptions onto the chosen container and closes the rest.
 * ClearContainers undoes those subscriptions before the list is replaced.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Linq;

using ValdeDor.Builder.Modalities.Content;

using ValdeDor.Common.Assets.Types.Books;
using ValdeDor.Common.Assets.Types.Chapters;
using ValdeDor.Common.Assets.Types.Sparks;
using ValdeDor.Common.Assets.Types.Sparks.Elements.Common;
using ValdeDor.Common.Assets.Types.Sparks.Elements.Libraries.Traits;
using ValdeDor.Common.Assets.Types.Sparks.Hierarchy.UIContainer;
using ValdeDor.Common.Assets.Types.Sparks.Symbols;
using ValdeDor.Common.Assets.Types.Utilities;
using ValdeDor.Common.Manager.Event;
using ValdeDor.Common.Manager.Utilities;
using ValdeDor.Common.Utilities;
using ValdeDor.Common.Utilities.UI.ModalDialogs;

using UnityEngine;
using UnityEngine.UI;

namespace Modalities.Content.HudEditor
{
	public class UICanvasManager : MonoBehaviour
	{
		/// <summary>
		/// Invoked with null whenever the containers are cleared, but with the new container only
		/// when hudCanvas is assigned.
		/// </summary>
		public  Action<IHoldUIContainer>      OnActiveUIChanged;
		/// <summary>
		/// Can be set while this object is inactive without the container being opened; OnEnable
		/// then opens it.
		/// </summary>
		public IHoldUIContainer               ActiveUI             { get; private set; }

		[SerializeField] private   TMPro.TMP_Dropdown uiContainerDropdown;
		[SerializeField] private   Transform          contentParent;
		[Space]
		[SerializeField] private   HUDCanvas          hudCanvas;
		[Space]
		[SerializeField] private   Image              backgroundImage;
		[SerializeField] private   Image              gridImage;
		[Space]
		[SerializeField] private   GameObject         _isVisibleContainer;
		private                    Toggle             _isVisibleContainerToggle;
		private                    TMPro.TMP_Text     _isVisibleContainerLabel;

		/// <summary>
		/// Kept index-aligned with the dropdown options, which RefreshContainerNames and
		/// OpenUIForEditing(int) rely on.
		/// </summary>
		private readonly           List<IHoldUIContainer> _containers = new List<IHoldUIContainer>();
		/// <summary>
		/// The collection whose CollectionChanged is hooked; null between unsubscribing and the
		/// next pull, and several methods return early while it is null.
		/// </summary>
		private ObservableCollection<Spark>      _subscribedSparks;
		/// <summary>
		/// Guid of the container to reselect after a rebuild; cleared when the loaded book or the
		/// chapter changes.
		/// </summary>
		private                    Guid?          _preferredContainerGuid;
		private Book                _selectionBook;
		private Chapter             _selectionChapter;

		/// <summary>
		/// Set in Start so that OnEnable, which Unity runs before Start on first activation, does
		/// not open a container before the subscriptions exist.
		/// </summary>
		private         bool            _initialized;

		/// <summary>
		/// Non-null while a flash runs, which stops a second flash from overlapping it.
		/// </summary>
		private Coroutine               _flashUIContainer;

		private EventListenerResponder _pasteResponder;

		private Color                                 _backgroundBaseColor;
		private Color                                 _gridBaseColor;
		/// <summary>
		/// Held so its OnValueChanged handler can be removed when another container opens or the
		/// list is cleared.
		/// </summary>
		private TraitAnonymous<Color32>               _activeUIBackgroundColorTrait;

		private void Awake()
		{
			// Dropdown picks go through the int overload, which clears the selection and remembers
			// the choice.
			uiContainerDropdown.onValueChanged.AddListener(OpenUIForEditing);

			// Base colours are captured so they can be restored for non-world-space containers and
			// on clear.
			if (backgroundImage)
				_backgroundBaseColor = backgroundImage.color;

			if (gridImage)
				_gridBaseColor = gridImage.color;

			if (_isVisibleContainer)
			{
				// The hidden-container banner starts off; OpenUIForEditing shows it only for a
				// world-space container whose visible trait is false.
				_isVisibleContainer.SetActive(false);
				_isVisibleContainerToggle = _isVisibleContainer.GetComponentInChildren<Toggle>(true);
				_isVisibleContainerLabel = _isVisibleContainer.GetComponentInChildren<TMPro.TMP_Text>(true);
			}
		}

		private void Start()
		{
			_initialized = true;
			// OnChapterChangedStart tears down, and OnChapterChangedDone pulls the new chapter's
			// sparks.
			AssetCache.Instance.OnSelectedChapterChangeStart += OnChapterChangedStart;
			AssetCache.Instance.OnSelectedChapterChangeDone  += OnChapterChangedDone;
			PullAndSubscribeToChapterUpdates();

			_pasteResponder = new EventListenerResponder
			{
					ActionOnSuccess = sparksPasted =>
					{
						if (!(sparksPasted is IEnumerable<Spark> sparksCreated))
							return;

						var newSymbols = sparksCreated.OfType<Symbol>();
						foreach (var newSymbol in newSymbols)
						{
							// Pasted symbols with no active container are queued for destruction
							// instead of being left outside any container.
							if (ActiveUI == null)
								newSymbol.QueueDestroy();
							else
								ActiveUI.Container.AddSparkToContainer(newSymbol);
						}
						
						hudCanvas.RefreshHiddenBillboardPreview();
					}
			};

			EventManager.AddListener(UtilityEventCatalog.GlueElements, _pasteResponder);
		}

		private void OnEnable()
		{
			// Reopens without changing the preferred guid; the _initialized check skips the first
			// OnEnable.
			if (_initialized && ActiveUI != null)
				OpenUIForEditing(ActiveUI, false);
		}

		private void OnDisable()
		{
			if (ActiveUI != null)
			{
				// ActiveUI is kept, so OnEnable can reopen the same container.
				SelectionUtility.ClearSelectedSparks<Symbol>();
				ActiveUI.OpenCloseUIForEditing(false);
			}
		}

		private void OnDestroy()
		{
			UnsubscribeFromChapterUpdates();
			ClearContainers();
			EventManager.RemoveListener(UtilityEventCatalog.GlueElements, _pasteResponder);

			AssetCache.Instance.OnSelectedChapterChangeStart -= OnChapterChangedStart;
			AssetCache.Instance.OnSelectedChapterChangeDone  -= OnChapterChangedDone;
		}

		private void OnChapterChangedStart(object sender, Chapter chapter)
		{
			UnsubscribeFromChapterUpdates();
			ClearContainers();
			UpdateSelectionContext(chapter);
		}

		private void OnChapterChangedDone(object sender, Chapter chapter)
		{
			PullAndSubscribeToChapterUpdates();
		}

		private void PullAndSubscribeToChapterUpdates()
		{
			// Unsubscribing first stops repeated pulls from attaching the handler twice.
			UnsubscribeFromChapterUpdates();
			UpdateSelectionContext(AssetCache.Instance.SelectedChapter);
			_subscribedSparks = AssetCache.Instance.LoadedSparks;
			_subscribedSparks.CollectionChanged += OnSparksLoadedChanged;
			// Passing true makes an unchanged list still reopen the active container.
			ReconcileContainers(true);
		}

		private void UpdateSelectionContext(Chapter chapter)
		{
			Book currentBook = AssetCache.Instance.LoadedBook;
			// Compared by reference: moving to another chapter of the same book still clears the
			// preference, so the new chapter opens its first container.
			if (!ReferenceEquals(_selectionBook, currentBook) ||
			    !ReferenceEquals(_selectionChapter, chapter))
			{
				_preferredContainerGuid = null;
			}

			_selectionBook = currentBook;
			_selectionChapter = chapter;
		}

		private void UnsubscribeFromChapterUpdates()
		{
			if (_subscribedSparks == null)
				return;

			_subscribedSparks.CollectionChanged -= OnSparksLoadedChanged;
			_subscribedSparks = null;
		}

		private void ReconcileContainers(bool reopenActiveUI = false)
		{
			if (_subscribedSparks == null)
				return;

			// Only containers whose spark has an Actor are listed, in LoadedSparks order.
			var currentContainers = _subscribedSparks
			                        .OfType<IHoldUIContainer>()
			                        .Where(container => (container as Spark)?.Actor != null)
			                        .ToList();

			// Uses the default equality element by element in order; an identical list skips the
			// rebuild, so the dropdown and its selection stay as they are.
			if (_containers.SequenceEqual(currentContainers))
			{
				if (reopenActiveUI && ActiveUI != null)
					OpenUIForEditing(ActiveUI, false);

				return;
			}

			RefreshContainers(currentContainers);
		}

		private void RefreshContainers(List<IHoldUIContainer> containers)
		{
			// ClearContainers empties _containers before AddRange, so the argument must never be
			// _containers itself; both callers pass a separate list.
			ClearContainers();
			_containers.AddRange(containers);

			foreach (var holder in _containers)
			{
				holder.Container.OnContainerNameChanged += RefreshContainerNames;
			}

			// Options are added in _containers order to keep the index alignment.
			uiContainerDropdown.AddOptions(_containers
			                               .Select(container => new TMPro.TMP_Dropdown.OptionData(container.Container.Name))
			                               .ToList());

			if (_containers.Count == 0)
				return;

			// Example: if the preferred container moved from index 1 to 2 after an insertion,
			// index 2 is selected; with no match, index 0 is selected.
			int selectedContainerIndex = _containers.FindIndex(container =>
				(container as Spark)?.GuidInstance == _preferredContainerGuid);

			if (selectedContainerIndex < 0)
				selectedContainerIndex = 0;

			// SetValueWithoutNotify avoids the int overload, which would clear the selection and
			// overwrite the preferred guid; opening with false keeps it.
			uiContainerDropdown.SetValueWithoutNotify(selectedContainerIndex);
			uiContainerDropdown.RefreshShownValue();
			OpenUIForEditing(_containers[selectedContainerIndex], false);
		}

		private void ClearContainers()
		{
			UnsubscribeFromActiveBackgroundColor();

			foreach (var holder in _containers)
			{
				holder.Container.OnContainerNameChanged -= RefreshContainerNames;
				// Removes the subscription added when the container was opened.
				holder.OnCanvasSizeChanged -= SetCanvasSize;

				if (holder is WorldSpaceUIContainer container)
					container.GetTrait<TraitVisible>().OnValueChanged -= HandleTraitVisibleChange;
			}

			if (ActiveUI is Spark currentSpark)
			{
				if (AssetCache.Instance.LoadedSparks.Contains(currentSpark))
					AssetCache.Instance.SelectedSparks.Remove(currentSpark);

				// The container is closed only while its Actor still exists.
				if (currentSpark.Actor != null)
					ActiveUI.OpenCloseUIForEditing(false);
			}

			ActiveUI = null;
			OnActiveUIChanged?.Invoke(null);

			_containers.Clear();

			// Null checks matter because this also runs from OnDestroy.
			if (uiContainerDropdown != null)
				uiContainerDropdown.ClearOptions();
			if (_isVisibleContainerToggle != null)
				_isVisibleContainerToggle.onValueChanged.RemoveAllListeners();
			if (_isVisibleContainer != null)
				_isVisibleContainer.SetActive(false);

			ResetUIToOriginalColor();
		}

		/// <summary>
		/// The argument is ignored; every option is rewritten by index from the current names.
		/// </summary>
		private void RefreshContainerNames(string name)
		{
			for (int i = 0; i < _containers.Count; ++i)
			{
				uiContainerDropdown.options[i].text = _containers[i].Container.Name;
			}

			uiContainerDropdown.RefreshShownValue();
		}

		private void ResetUIToOriginalColor()
		{
			if (backgroundImage != null)
			{
				backgroundImage.color = _backgroundBaseColor;
			}

			if (gridImage != null)
			{
				gridImage.color = _gridBaseColor;
			}
		}

		private void OnSparksLoadedChanged(object sender, NotifyCollectionChangedEventArgs e)
		{
			// Move and Reset (for example after Clear) give no usable item lists here, so they
			// fall back to a full reconcile.
			bool requiresFullReconcile = e.Action is not NotifyCollectionChangedAction.Add
			                                     and not NotifyCollectionChangedAction.Remove
			                                     and not NotifyCollectionChangedAction.Replace;

			if (requiresFullReconcile)
				ReconcileContainers();
			else
				UpdateContainers(e);
			
			hudCanvas.RefreshHiddenBillboardPreview();
		}

		private void UpdateContainers(NotifyCollectionChangedEventArgs e)
		{
			bool hasRemovedContainers = e.OldItems != null &&
			                            e.OldItems.OfType<IHoldUIContainer>().Any();
			bool hasAddedContainers = e.NewItems != null &&
			                          e.NewItems.OfType<IHoldUIContainer>().Any();
			if (!hasRemovedContainers && !hasAddedContainers)
				return;

			// A starting index of -1 (unknown), or a range past the collection's end, cannot place
			// the new items, so a full reconcile is done instead.
			if (hasAddedContainers &&
			    (e.NewStartingIndex < 0 ||
			     e.NewStartingIndex + e.NewItems.Count > _subscribedSparks.Count))
			{
				ReconcileContainers();
				return;
			}

			// Works on a copy so the result can be compared with _containers and handed to
			// RefreshContainers.
			List<IHoldUIContainer> updatedContainers = new List<IHoldUIContainer>(_containers);

			if (hasRemovedContainers)
			{
				foreach (IHoldUIContainer removed in e.OldItems.OfType<IHoldUIContainer>())
				{
					// == on the interface compares references.
					updatedContainers.RemoveAll(container => container == removed);
				}
			}

			if (hasAddedContainers)
			{
				// Items added at the tail of LoadedSparks are appended.
				int insertIndex = updatedContainers.Count;
				if (e.NewStartingIndex + e.NewItems.Count < _subscribedSparks.Count)
				{
					insertIndex = 0;
					// Otherwise, count the listed containers that precede the insertion point.
					// Example: LoadedSparks [A, x, B, C, D], with C added at index 3 and A, B, D
					// containers: A and B are counted, so insertIndex is 2 and C lands between B
					// and D.
					for (int i = 0; i < e.NewStartingIndex; ++i)
					{
						if (_subscribedSparks[i] is IHoldUIContainer container &&
						    updatedContainers.Contains(container))
						{
							++insertIndex;
						}
					}
				}

				foreach (IHoldUIContainer added in e.NewItems.OfType<IHoldUIContainer>())
				{
					// Same Actor filter as ReconcileContainers.
					if ((added as Spark)?.Actor != null)
						updatedContainers.Insert(insertIndex++, added);
				}
			}

			if (!_containers.SequenceEqual(updatedContainers))
				RefreshContainers(updatedContainers);
		}

		private void OpenUIForEditing(int number)
		{
			if (number < 0 || number >= _containers.Count)
				return;

			SelectionUtility.ClearSelectedSparks<Spark>();

			OpenUIForEditing(_containers[number]);
		}

		/// <summary>
		/// Public and visibility-change opens remember the choice as the preferred container.
		/// </summary>
		public void OpenUIForEditing(IHoldUIContainer container)
		{
			OpenUIForEditing(container, true);
		}

		private void OpenUIForEditing(IHoldUIContainer container, bool rememberSelection)
		{
			// Ignores containers that are not sparks of the current chapter or that have no Actor.
			if (container is not Spark spark ||
			    spark.Actor == null ||
			    _subscribedSparks == null ||
			    !_subscribedSparks.Contains(spark))
			{
				return;
			}

			// With rememberSelection false, the guid is only filled when there is no preference
			// yet.
			if (rememberSelection || !_preferredContainerGuid.HasValue)
				_preferredContainerGuid = spark.GuidInstance;

			// While inactive, the container is only recorded; OnEnable opens it.
			if (!gameObject.activeInHierarchy)
			{
				ActiveUI = container;
				return;
			}

			// Drops the previous container's colour subscription before a new one may be added.
			UnsubscribeFromActiveBackgroundColor();

			// The visibility handler is removed from every world-space container and re-added only
			// to the chosen one.
			foreach (var currentContainer in _containers)
			{
				if (currentContainer is WorldSpaceUIContainer worldSpaceUIContainer)
					worldSpaceUIContainer.GetTrait<TraitVisible>().OnValueChanged -= HandleTraitVisibleChange;

				if (currentContainer == container)
				{
					ActiveUI = container;
					ActiveUI.OpenCloseUIForEditing(true);
					if (hudCanvas)
					{
						if (!AssetCache.Instance.SelectedSparks.Contains(spark))
							AssetCache.Instance.SelectedSparks.Add(spark);

						SetCanvasSize(currentContainer.CanvasResolution.Value);
						// Removing before adding leaves exactly one subscription when the same
						// container is reopened.
						currentContainer.OnCanvasSizeChanged -= SetCanvasSize;
						currentContainer.OnCanvasSizeChanged += SetCanvasSize;
						OnActiveUIChanged?.Invoke(ActiveUI);
					}

					if (backgroundImage)
					{
						if (container is WorldSpaceUIContainer aWorldSpaceUIContainer)
						{
							_activeUIBackgroundColorTrait = aWorldSpaceUIContainer.BackgroundColor;
							// Applies the current colour at once; later changes arrive through
							// HandleBackgroundColorChanged.
							ChangeBackgroundAndGridColor(_activeUIBackgroundColorTrait.Value);
							_activeUIBackgroundColorTrait.OnValueChanged += HandleBackgroundColorChanged;
						}
						else
						{
							// gridImage is used here without a null check, unlike
							// ResetUIToOriginalColor.
							backgroundImage.color = _backgroundBaseColor;
							gridImage.color = _gridBaseColor;
						}
					}

					if (_isVisibleContainer && _isVisibleContainerToggle && _isVisibleContainerLabel)
					{
						if (container is WorldSpaceUIContainer visibleUIContainer)
						{
							var isVisibleTrait = visibleUIContainer.GetTrait<TraitVisible>();
							isVisibleTrait.OnValueChanged += HandleTraitVisibleChange;
							// The banner shows when the container is hidden, and the toggle
							// mirrors the trait.
							_isVisibleContainer.SetActive(!isVisibleTrait.Value);
							_isVisibleContainerToggle.SetIsOnWithoutNotify(isVisibleTrait.Value);
							// Clearing the listeners first makes the toggle write only to the
							// current container's trait.
							_isVisibleContainerToggle.onValueChanged.RemoveAllListeners();
							_isVisibleContainerToggle.onValueChanged.AddListener(isOn => isVisibleTrait.Value = isOn);
							_isVisibleContainerLabel.text = $"'{spark.NameInstance}' is not visible in the chapter.";

							if (!isVisibleTrait.Value)
							{
								ModalDialogManager.Instance.ShowDialog(
										"Editing Hidden UI",
										"Editing Symbols for a hidden UI Container.",
										timerPreset: ModalDialogManager.DefaultTimeToAutoCloseIfEnabled);
							}
						}
						else
						{
							_isVisibleContainer.SetActive(false);
						}
					}
				}
				else
				{
					// Every other container loses its canvas-size subscription and is closed.
					currentContainer.OnCanvasSizeChanged -= SetCanvasSize;
					currentContainer.OpenCloseUIForEditing(false);
				}
			}
		}

		public void SetGridOverlayVisible(bool isVisible)
		{
			if (gridImage != null)
			{
				gridImage.enabled = isVisible;
			}
		}

		private void HandleBackgroundColorChanged(Trait<Color32>.OnValueChangedStruct value)
		{
			ChangeBackgroundAndGridColor(value.NewValue);
		}

		private void ChangeBackgroundAndGridColor(Color color)
		{
			backgroundImage.color = color;
			// The grid colour is derived from the background colour so it stays visible against
			// it.
			gridImage.color = ColorUtilities.GetSuggestedGridColor(color);
		}

		private void UnsubscribeFromActiveBackgroundColor()
		{
			if (_activeUIBackgroundColorTrait == null)
				return;

			_activeUIBackgroundColorTrait.OnValueChanged -= HandleBackgroundColorChanged;
			_activeUIBackgroundColorTrait = null;
		}

		private void HandleTraitVisibleChange(Trait<bool>.OnValueChangedStruct value)
		{
			_isVisibleContainerToggle.SetIsOnWithoutNotify(value.NewValue);
			// Reopening reruns the banner logic, so turning the trait off shows the hidden-UI
			// dialog.
			if (ActiveUI != null && hudCanvas)
				OpenUIForEditing(ActiveUI);
		}

		private void SetCanvasSize(Vector2 res)
		{
			hudCanvas.SetCanvasSize(res);
		}

		public void FlashUIContainerDropdown()
		{
			if (_flashUIContainer != null)
				return;

			_flashUIContainer = StartCoroutine(OnFlashUIContainerDropdown(4));
		}

		private IEnumerator OnFlashUIContainerDropdown(int flashCount)
		{
			// colors is a struct; the copy is edited and then assigned back for the change to take
			// effect.
			var previousColors = uiContainerDropdown.colors;
			var currentColors = previousColors;
			for (int i = 0; i < flashCount; i++)
			{
				currentColors.normalColor = Color.red;
				uiContainerDropdown.colors = currentColors;
				// Each flash lasts 0.5 s, so FlashUIContainerDropdown's count of 4 runs for two
				// seconds.
				yield return new WaitForSeconds(0.25f);

				currentColors.normalColor  = previousColors.normalColor;
				uiContainerDropdown.colors = currentColors;
				yield return new WaitForSeconds(0.25f);
			}

			// Clearing the handle lets a later call flash again.
			_flashUIContainer = null;
		}
	}
}
