using System;
using System.Collections.Generic;
using System.Linq;
using ValdeDor.Builder.UI.NodeGraph;
using ValdeDor.Builder.Utilities;
using ValdeDor.Common.Architecture.Entities;
using ValdeDor.Common.Assets.Types.Sparks;
using ValdeDor.Common.Assets.Types.Sparks.Elements.Common;
using ValdeDor.Common.Assets.Types.Utilities;
using ValdeDor.Common.Framework.Windowing.Utilities;
using ValdeDor.Common.Manager.Utilities;
using ValdeDor.Common.Utilities;
using ValdeDor.Common.Utilities.UI;
using ValdeDor.Common.Utilities.UI.ModalDialogs;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using Cause = ValdeDor.Common.Assets.Types.Sparks.Elements.Common.Cause;

namespace ValdeDor.Builder.UI
{
	/// <summary>
	/// A component that initializes behavior copy and paste.
	/// </summary>
	public class BehaviorCutCopyPaste : MonoBehaviour
	{
		/// <summary>
		/// The graph is marked dirty after a paste so the new nodes get drawn.
		/// </summary>
		[SerializeField]
		private BehaviorGraph _behaviorGraph;

		[SerializeField]
		private GraphView _graphView;

		/// <summary>
		/// When no subgraph is open, pasting creates new subgraphs from the copied ones; otherwise
		/// only their behaviors and comments are pasted.
		/// </summary>
		[SerializeField]
		private SubGraphManager _subGraphManager;
		
		/// The action triggered by the copy key command.
		[SerializeField]
		private InputActionReference _inputActionCopy;

		/// The action triggered by the paste key command.
		[SerializeField]
		private InputActionReference _inputActionPaste;

		/// The action triggered by the cut key command.
		[SerializeField]
		private InputActionReference _inputActionCut;

		/// The list of source behaviors.
		private readonly List<Cause.Json> _behaviorJsonSources = new List<Cause.Json>();

		/// The list of cloned behaviors.
		private readonly List<Cause.Json> _behaviorJsonClones = new List<Cause.Json>();

		/// The list of source behaviors.
		private readonly List<ICause> _behaviorSources = new List<ICause>();

		/// The list of cloned behaviors.
		private readonly List<ICause> _behaviorClones = new List<ICause>();
		
		/// The list of source subGraphs.
		private readonly List<SubGraph> _subGraphSources = new List<SubGraph>();
		
		/// The list of cloned subGraphs.
		private readonly List<Guid> _subGraphClones = new List<Guid>();
		
		/// The list of source comments.
		private readonly List<Comment> _commentSources = new List<Comment>();
		/// <summary>
		/// Pairs each original subgraph comment with its shallow copy, so the original Guid can be
		/// mapped to the new one. It is reused for each subgraph and cleared before use.
		/// </summary>
		private readonly List<(Comment, Comment)> _tempComments = new List<(Comment, Comment)>();
		
		/// Keeps track of cloned behaviors.
		private readonly Dictionary<Guid, ICause> _guidToBehaviorClones = new Dictionary<Guid, ICause>();

		/// Keeps track of pasted behaviors and comments.
		private readonly Dictionary<Guid, Guid> _guidReplacements = new Dictionary<Guid, Guid>();
		
		/// If the last action was a cut or copy action.
		private bool _wasCut;

		/// <summary>
		/// Registers input action.
		/// </summary>
		private void OnEnable()
		{
			if (_inputActionCopy)
			{
				_inputActionCopy.action.Enable();
				_inputActionCopy.action.performed += CopySelected;
			}

			if (_inputActionPaste)
			{
				_inputActionPaste.action.Enable();
				_inputActionPaste.action.performed += PasteSelected;
			}

			if (_inputActionCut)
			{
				_inputActionCut.action.Enable();
				_inputActionCut.action.performed += CutSelected;
			}

			// When a spark is put on the clipboard, the copied behaviors are dropped, so a later
			// paste never mixes the two kinds of content.
			CutCopyPasteManager.OnSparkAddedToClipboard += ClearSourcesAndClones;
		}

		/// <summary>
		/// Unregisters input action.
		/// </summary>
		private void OnDisable()
		{
			if (_inputActionCopy)
			{
				_inputActionCopy.action.performed -= CopySelected;
			}

			if (_inputActionPaste)
			{
				_inputActionPaste.action.performed -= PasteSelected;
			}

			if (_inputActionCut)
			{
				_inputActionCut.action.performed -= CutSelected;
			}
			
			CutCopyPasteManager.OnSparkAddedToClipboard -= ClearSourcesAndClones;
		}

		/// <summary>
		/// Copies the selected behavior if behaviors are the current selection.
		/// </summary>
		/// <param name="context">The context of the copy action.</param>
		private void CopySelected(InputAction.CallbackContext context)
		{
			if (StateData.Instance.PlayModeRestorationPending)
			{
				return;
			}

			// Ignore copy if there are no behaviors selected
			if (UIData.Instance.GetSelection().Count() <= 0)
			{
				return;
			}
				
			// Clear the sparks in the clip for easier Spark view experience
			CutCopyPasteManager.ClearClipboard();
			Copy();
		}

		/// <summary>
		/// Cuts the selected behaviors if behaviors are the current selection; they are removed
		/// when pasted.
		/// </summary>
		/// <param name="context">The context of the cut action.</param>
		private void CutSelected(InputAction.CallbackContext context)
		{
			if (StateData.Instance.PlayModeRestorationPending || UIData.Instance.GetSelection().Count() <= 0)
			{
				return;
			}

			CutCopyPasteManager.ClearClipboard();
			Cut();
		}

		/// <summary>
		/// Pastes the selected behavior.
		/// </summary>
		/// <param name="context">The context of the paste action.</param>
		private void PasteSelected(InputAction.CallbackContext context)
		{
			if (StateData.Instance.PlayModeRestorationPending)
			{
				return;
			}

			if (EventSystemExtensions.IsNonPanelControlSelected(EventSystem.current))
			{
				return;
			}

			// Only comments or empty subgraphs were copied, so nothing is pasted from the
			// keyboard. A direct call to Paste still pastes them.
			if (_behaviorSources.Count > 0)
			{
				Paste();
			}
		}
		
		/// <summary>
		/// Copies the selected behavior.
		/// </summary>
		public void Copy()
		{
			_wasCut = false;
			CopyInternal();
		}

		/// <summary>
		/// Cuts the selected behavior.
		/// </summary>
		public void Cut()
		{
			_wasCut = true;
			CopyInternal();
		}

		/// <summary>
		/// Fills the source lists from the current selection. Behaviors inside a selected subgraph
		/// are added as well as the directly selected ones; a behavior that is in both places is
		/// listed once. The JSON snapshots are taken now, so edits made after the copy do not
		/// reach the paste.
		/// </summary>
		private void CopyInternal()
		{
			ClearSources();
			foreach (Guid guid in UIData.Instance.SelectedElements)
			{
				if (!UIData.Instance.LiveElements.TryGetValue(guid, out IUIElement uiElement))
				{
					continue;
				}

				if (uiElement is SubGraphElement subGraphElement)
				{
					var target = subGraphElement.Target;
					_subGraphSources.Add(target);
					_behaviorSources.AddRange(target.Behaviors.Select(b => b.Target).OfType<ICause>());
				}
				else if (uiElement is CommentElement commentElement)
				{
					_commentSources.Add(commentElement.Target);
				}
			}

			// The JSON list is built from the behavior list, so index i in one matches index i in
			// the other. Paste depends on this.
			_behaviorSources.AddRange(AssetCache.Instance.SelectedBehaviors.Select(b => b as ICause).Where(b => !_behaviorSources.Contains(b)).ToList());
			_behaviorJsonSources.AddRange(_behaviorSources.Select(b => new Cause.Json(b)));
		}

		/// <summary>
		/// Pastes the copied behaviors.
		/// </summary>
		public void Paste()
		{
			// Preserve causes of sparks in the clipboard only
			var clipboardSparks = new List<Spark>(_behaviorSources.Count);
			// All sources are checked before anything is created. If one spark is missing from the
			// loaded sparks, the whole paste stops without changes or an undo group.
			foreach (ICause source in _behaviorSources)
			{
				var sparkSource = source?.Spark as Spark;
				if (sparkSource == null)
				{
					ShowCrossChapterPasteNotSupportedDialog();
					return;
				}

				var spark = AssetCache.Instance.LoadedSparks.FirstOrDefault(spark => spark.GuidInstance == sparkSource.GuidInstance);
				if (spark == null)
				{
					ShowCrossChapterPasteNotSupportedDialog();
					return;
				}
				
				clipboardSparks.Add(spark);
			}

			// Clones from the last paste are cleared, but the sources stay, so the same copy can
			// be pasted many times. Each paste gets new Guids.
			ClearClones();
			UndoManager.StartGroup(_wasCut ? "Cut and Paste Behaviors" : "Paste Behaviors");

			if (_behaviorSources.Count > 0)
			{
				foreach (ICause clone in _behaviorSources)
				{
					// Gives each source Guid a new Guid before serializing. ReplaceGuids then
					// rewrites both the clone's own ids and any links to other copied behaviors.
					AssetCloneUtilities.EnsureGuidReplacement(clone.GuidInstance, _guidReplacements);
				}

				// Use JSON serialization to create deep copies of behaviors.
				string json = Newtonsoft.Json.JsonConvert.SerializeObject(_behaviorJsonSources);
				AssetCloneUtilities.ReplaceGuids(ref json, _guidReplacements);
				// PopulateObject adds to the list that was emptied above, so index i of the clones
				// still matches index i of the sources.
				Newtonsoft.Json.JsonConvert.PopulateObject(json, _behaviorJsonClones);

				for (var i = 0; i < _behaviorSources.Count; i++)
				{
					ICause source = _behaviorSources[i];
					Spark sparkSource = clipboardSparks[i];
					var jsonClone = _behaviorJsonClones[i];
					
					if (source is Effect effectSource)
					{
						CreateEffect(effectSource, sparkSource, jsonClone);
					}
					else
					{
						CreateCause(source, sparkSource, jsonClone);
					}
				}

				// Links are rebuilt in a second pass because every clone must exist before an
				// effect can be found by its source Guid. Effects that were not copied are not
				// linked.
				for (var i = 0; i < _behaviorJsonSources.Count; i++)
				{
					var sourceJson = _behaviorJsonSources[i];
					// Relies on _behaviorClones having the same order as the sources. Create* adds
					// exactly one clone for each source.
					var sourceClone = _behaviorClones[i] as Cause;

					if (sourceJson == null || sourceClone == null)
					{
						ValdeDor.Common.Utilities.LogUtility.LogError("The cause source or clone is null.");
						continue;
					}

					for (var outputId = 0; outputId < sourceJson.Effects.Count; outputId++)
					{
						foreach (Guid guid in sourceJson.Effects[outputId])
						{
							// Register to the clone if we can.
							if (!_guidToBehaviorClones.TryGetValue(guid, out ICause cloneToRegisterTo))
							{
								// Not found, so leave the effect unregistered in the clone.
								continue;
							}

							// Adds outputs until outputId exists. For example, a link on output 2
							// of a clone with one output adds two outputs.
							while (sourceClone.Outputs.Count <= outputId)
							{
								// Add new output, ignore the id.
								sourceClone.AddOutput();
							}

							sourceClone.Register(cloneToRegisterTo as IEffect, outputId);
						}
					}
				}
			}

			if (_subGraphManager.OpenSubGraph == null)
			{
				foreach (SubGraph source in _subGraphSources)
				{
					var clone = new SubGraph
					{
						Position = source.Position,
						Name = source.Name,
						Guid = Guid.NewGuid()
					};
					
					BuilderUIUtility.RecordCreation(clone);
					_subGraphClones.Add(clone.Guid);
					// Maps the subgraph Guid so GenerateDuplicatePositions can place the clone
					// too.
					_guidReplacements[source.Guid] = clone.Guid;
					ObjectGraphUtility.Connect(source.Chapter, clone);

					// Connect the pasted behaviors to the cloned subgraph
					foreach (BehaviorUI behavior in source.Behaviors)
					{
						if (behavior.Target != null && _guidToBehaviorClones.TryGetValue(behavior.Target.GuidInstance, out ICause newBehavior))
						{
							BehaviorUI newBehaviorUI = UIData.Instance.GetOrCreateBehaviorUI(newBehavior);
							ObjectGraphUtility.Connect(clone, newBehaviorUI);
						}
					}
					_tempComments.Clear();
					_tempComments.AddRange(source.Comments.Select(c => (c, c.ShallowCopy())));
					foreach (var (originalComment, clonedComment) in _tempComments)
					{
						clonedComment.Guid = Guid.NewGuid();
						ObjectGraphUtility.Connect(clonedComment.Chapter, clonedComment);
						ObjectGraphUtility.Connect(clone, clonedComment);
						_guidReplacements[originalComment.Guid] = clonedComment.Guid;
						UndoManager.RecordChange("Create Comment", new CommentCreateCommand(clonedComment));
					}
				}
			}

			foreach (Comment commentSource in _commentSources)
			{
				var clone = commentSource.ShallowCopy();
				clone.Guid = Guid.NewGuid();

				ObjectGraphUtility.Connect(clone.Chapter, clone);
				ObjectGraphUtility.Connect(clone.SubGraph, clone);
				_guidReplacements[commentSource.Guid] = clone.Guid;
				UndoManager.RecordChange("Create Comment", new CommentCreateCommand(clone));
			}

			// A cut removes its originals when it is pasted, in the same undo group, as the spark
			// clipboard does. They are gone afterwards, so a cut is pasted only once.
			if (_wasCut)
			{
				foreach (ICause source in _behaviorSources.Distinct())
				{
					source.QueueDestroy();
					UIData.Instance.NotifyDeletedAsset(source.GuidInstance);
				}

				foreach (SubGraph source in _subGraphSources)
				{
					source.QueueDestroy();
					UIData.Instance.NotifyDeletedAsset(source.Guid);
				}

				foreach (Comment source in _commentSources)
				{
					var command = new CommentDestroyCommand(source);
					command.Do();
					UndoManager.RecordChange("Destroy Comment", command);
				}

				ClearSources();
			}

			// SubmitGroup is reached on every path after StartGroup, so the undo group is always
			// closed.
			UndoManager.SubmitGroup();

			AssetCache.Instance.SelectedBehaviors.Clear();
			UIData.Instance.ClearSelection();

			AssetCache.Instance.SelectedBehaviors.AddRange(_behaviorClones);
			// Uses the old-to-new Guid map to place the pasted elements relative to the spawn
			// position. This must run after all mappings are added.
			UIData.Instance.GenerateDuplicatePositions(_graphView.GetSpawnPosition(), _guidReplacements);
			UIData.Instance.SelectedElements.AddRange(_subGraphClones);
			_behaviorGraph.SetDirty();
		}

		private static void ShowCrossChapterPasteNotSupportedDialog()
		{
			ModalDialogManager.Instance.ShowDialog("Paste Not Supported", "Behaviors can't be pasted into another chapter because they depend on Sparks in their original chapter. To reuse them across chapters, create and use a Preset.", new List<ModalDialogButton> { new ModalDialogButton() { Text = "OK" } }, "Default");
		}

		/// <summary>
		/// Creates a cause with the state of another cause.
		/// </summary>
		/// <param name="causeSource">The source cause.</param>
		/// <param name="sparkSource">The source spark.</param>
		/// <param name="jsonClone">The clone JSON containing the behavior state.</param>
		private void CreateCause(ICause causeSource, Spark sparkSource, Cause.Json jsonClone)
		{
			// Create a new spark with the cause.
			ICause causeClone = Cause.CreateInstance(causeSource.GetType(), sparkSource, causeSource.Name);
			jsonClone.Apply(causeClone);

			// Associate the new behavior with the cause's spark
			sparkSource.CauseInstances.Add(causeClone);
			// Keyed by the source Guid, so the link pass can turn a source effect Guid into its
			// clone.
			_guidToBehaviorClones[causeSource.GuidInstance] = causeClone;
			_behaviorClones.Add(causeClone);
			UndoManager.RecordChange("Create Cause", new BehaviorCreateCommand(causeClone));
		}

		/// <summary>
		/// Creates an effect with the state of another effect.
		/// </summary>
		/// <param name="effectSource">The effect to copy.</param>
		/// <param name="sparkSource">The source spark.</param>
		/// <param name="jsonClone">The clone JSON containing the behavior state.</param>
		private void CreateEffect(Effect effectSource, Spark sparkSource, Cause.Json jsonClone)
		{
			// Create a new spark with the effect
			IEffect effectClone = Effect.CreateInstance(effectSource.GetType(), sparkSource, effectSource.Name);
			jsonClone.Apply(effectClone);

			// Associate the new behavior with the effect's spark
			sparkSource.EffectInstances.Add(effectClone);
			_guidToBehaviorClones[effectSource.GuidInstance] = effectClone;
			_behaviorClones.Add(effectClone);
			UndoManager.RecordChange("Create Effect", new BehaviorCreateCommand(effectClone));
		}

		/// <summary>
		/// Clears JSON and behavior sources.
		/// </summary>
		private void ClearSources()
		{
			_behaviorJsonSources.Clear();
			_behaviorSources.Clear();
			_subGraphSources.Clear();
			_commentSources.Clear();
		}

		/// <summary>
		/// Clears JSON and behavior clones.
		/// </summary>
		private void ClearClones()
		{
			_behaviorJsonClones.Clear();
			_behaviorClones.Clear();
			_subGraphClones.Clear();
			_guidToBehaviorClones.Clear();
			_guidReplacements.Clear();
		}

		/// <summary>
		/// Clears JSON and behavior sources and clones.
		/// </summary>
		private void ClearSourcesAndClones()
		{
			ClearSources();
			ClearClones();
		}
	}
}
