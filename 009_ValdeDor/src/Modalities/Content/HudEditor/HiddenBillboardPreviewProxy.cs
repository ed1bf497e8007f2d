/*
 * Keeps an off-scene, non-interactive copy of a world-space UI container's symbols so an editor
 * can pick, measure and drag them without touching the live objects. Rebuild creates a separate
 * world-space canvas, clones each symbol's actor into it, strips input and physics components,
 * refreshes text and graphics, and records both directions of the symbol-to-copy mapping. Each
 * copy follows its real symbol in two ways: transform and trait events call SyncFromReal, and
 * PollForRealTraitChanges compares per-trait JSON snapshots to rebuild copies whose traits
 * changed. Between BeginEdit and EndEdit, syncs are queued rather than applied, so the editor's
 * own changes to a copy are not overwritten mid-drag. Destroy unsubscribes every handler and tears
 * the whole copy down.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ValdeDor.Common;
using ValdeDor.Common.Architecture.Entities;
using ValdeDor.Common.Assets;
using ValdeDor.Common.Assets.Types.Sparks;
using ValdeDor.Common.Assets.Types.Sparks.Elements.Common;
using ValdeDor.Common.Assets.Types.Sparks.Elements.Libraries.Traits;
using ValdeDor.Common.Assets.Types.Sparks.Hierarchy.UIContainer;
using ValdeDor.Common.Assets.Types.Sparks.Symbols;
using ValdeDor.Common.Assets.Types.Sparks.Symbols.Interactive;
using ValdeDor.Common.Utilities.UI;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Modalities.Content.HudEditor
{
    /// <summary>
    /// Owns the hidden preview canvas and every copy under it, together with the event handlers
    /// that keep those copies current.
    /// </summary>
    internal sealed class HiddenBillboardPreviewProxy
    {
        /// <summary>
        /// The preview root is placed at this point, far from the scene origin.
        /// </summary>
        private static readonly Vector3 PROXY_WORLD_POSITION = new Vector3 (10000, -10000, 10000);

        /// <summary>
        /// Forward lookup from a symbol to its copy. It is paired with _proxyToSymbol, and both
        /// maps are written and cleared together.
        /// </summary>
        private readonly Dictionary<Symbol, RectTransform> _symbolToProxy = new Dictionary<Symbol, RectTransform> ();
        /// <summary>
        /// Reverse lookup used by TryGetSymbol when resolving a picked transform back to its
        /// symbol.
        /// </summary>
        private readonly Dictionary<RectTransform, Symbol> _proxyToSymbol = new Dictionary<RectTransform, Symbol> ();
        /// <summary>
        /// Reused scratch list for StripUnsafeComponents. It is cleared after each use.
        /// </summary>
        private readonly List<Component> _componentBuffer = new List<Component> ();
        /// <summary>
        /// Subscribed delegates are stored here and in the dictionaries below, so UnsubscribeAll
        /// can remove exactly the instances that were added.
        /// </summary>
        private readonly Dictionary<Symbol, Action<Spark>> _transformUpdatedHandlers = new Dictionary<Symbol, Action<Spark>> ();
        private readonly Dictionary<TraitPosition, Action<Trait<Vector2>.OnValueChangedStruct>> _positionHandlers = new Dictionary<TraitPosition, Action<Trait<Vector2>.OnValueChangedStruct>> ();
        private readonly Dictionary<TraitRotation1D, Action<Trait<float>.OnValueChangedStruct>> _rotationHandlers = new Dictionary<TraitRotation1D, Action<Trait<float>.OnValueChangedStruct>> ();
        private readonly Dictionary<TraitAnonymous<Vector2>, Action<Trait<Vector2>.OnValueChangedStruct>> _sizeHandlers = new Dictionary<TraitAnonymous<Vector2>, Action<Trait<Vector2>.OnValueChangedStruct>> ();
        private readonly Dictionary<TraitVisible, Action<Trait<bool>.OnValueChangedStruct>> _visibilityHandlers = new Dictionary<TraitVisible, Action<Trait<bool>.OnValueChangedStruct>> ();
        /// <summary>
        /// Per symbol, the JSON of each of its traits as it was at the last sync.
        /// PollForRealTraitChanges compares against these values.
        /// </summary>
        private readonly Dictionary<Symbol, Dictionary<ITrait, string>> _traitSnapshots = new Dictionary<Symbol, Dictionary<ITrait, string>> ();
        /// <summary>
        /// Symbols whose sync arrived while editing. A set, so several events for one symbol cause
        /// only one sync in EndEdit.
        /// </summary>
        private readonly HashSet<Symbol> _deferredSyncSymbols = new HashSet<Symbol> ();
        private GameObject _root;
        private RectTransform _contentTransform;
        /// <summary>
        /// While true, SyncFromReal queues its work and PollForRealTraitChanges does nothing.
        /// </summary>
        private bool _isEditing;

        /// <summary>
        /// True between a Rebuild given a non-null container and the next Destroy, or once Unity
        /// has destroyed the root.
        /// </summary>
        public bool IsActive => _root != null;

        public Canvas Canvas { get; private set; }

        /// <summary>
        /// Tears down any earlier preview, then builds a fresh one for the container. A null
        /// container leaves the proxy inactive.
        /// </summary>
        public void Rebuild (WorldSpaceUIContainer container)
        {
            // Clears old copies and handlers first, so repeated rebuilds do not stack roots or
            // subscriptions.
            Destroy ();

            if (container == null)
            {
                return;
            }

            _root = new GameObject ("Hidden Billboard Preview", typeof (RectTransform), typeof (Canvas));
            // DontSave keeps the generated objects out of saved scenes.
            _root.hideFlags = HideFlags.DontSave;

            _root.SetLayerRecursively (LayerMask.NameToLayer ("UISelected"));

            Canvas = _root.GetComponent<Canvas> ();
            Canvas.renderMode = RenderMode.WorldSpace;

            RectTransform rootRectTransform = (RectTransform)_root.transform;
            // The canvas matches the container's resolution, so copied anchors and sizes resolve
            // to the same pixel layout.
            rootRectTransform.sizeDelta = container.CanvasResolution.Value;
            rootRectTransform.position = PROXY_WORLD_POSITION;

            GameObject contentObject = new GameObject ("Content", typeof (RectTransform));
            contentObject.hideFlags = HideFlags.DontSave;
            contentObject.transform.SetParent (rootRectTransform, false);
            contentObject.SetLayerRecursively (LayerMask.NameToLayer ("UISelected"));

            _contentTransform = (RectTransform)contentObject.transform;

            // Copying the gameplay container's rect makes the content's local space match the
            // container's. ApplyRealLocalPosition relies on this to move a point between the two.
            if (container.Container.ContainerTransform is RectTransform gameplayContainerRectTransform)
            {
                CopyRectTransform (gameplayContainerRectTransform, _contentTransform);
            }
            else
            {
                contentObject.FillParentWithRect ();
            }

            // Only Symbol sparks get copies. TryAddSymbol skips any whose actor has no
            // RectTransform.
            foreach (Symbol symbol in container.Container.SparksContained.OfType<Symbol> ())
            {
                TryAddSymbol (symbol);
            }
        }

        /// <summary>
        /// Safe to call more than once. Queued syncs are dropped rather than applied.
        /// </summary>
        public void Destroy ()
        {
            // Handlers are removed before the maps are cleared, because the handler dictionaries
            // are the only record of what was subscribed.
            UnsubscribeAll ();
            _symbolToProxy.Clear ();
            _proxyToSymbol.Clear ();
            _traitSnapshots.Clear ();
            _deferredSyncSymbols.Clear ();
            Canvas = null;
            _contentTransform = null;
            _isEditing = false;

            if (_root == null)
            {
                return;
            }

            // Destroying the root takes every copy beneath it along with it.
            UnityEngine.Object.Destroy (_root);
            _root = null;
        }

        /// <summary>
        /// Also returns false when the stored copy has already been destroyed by Unity.
        /// </summary>
        public bool TryGetProxy (Symbol symbol, out RectTransform proxyTransform)
        {
            return _symbolToProxy.TryGetValue (symbol, out proxyTransform) && proxyTransform != null;
        }

        /// <summary>
        /// Resolves any transform inside a copy, such as a child image under the pointer, to the
        /// symbol that owns it.
        /// </summary>
        public bool TryGetSymbol (RectTransform proxyTransform, out Symbol symbol)
        {
            symbol = null;

            if (proxyTransform == null)
            {
                return false;
            }

            // Walks up the parents until a mapped copy is found. The walk stops at the content
            // root, or at a parent that is not a RectTransform. For example, a label two levels
            // under a button copy resolves to the button's symbol.
            for (RectTransform current = proxyTransform; current != null && current != _contentTransform; current = current.parent as RectTransform)
            {
                if (_proxyToSymbol.TryGetValue (current, out symbol))
                {
                    return symbol != null;
                }
            }

            return false;
        }

        /// <summary>
        /// Yields only pairs where neither the symbol nor its copy has been destroyed.
        /// </summary>
        public IEnumerable<(Symbol Symbol, RectTransform Transform)> GetSymbols ()
        {
            foreach (KeyValuePair<Symbol, RectTransform> pair in _symbolToProxy)
            {
                if (pair.Key != null && pair.Value != null)
                {
                    yield return (pair.Key, pair.Value);
                }
            }
        }

        public void BeginEdit ()
        {
            _isEditing = true;
        }

        /// <summary>
        /// The flag is cleared first, so the SyncFromReal calls below apply at once instead of
        /// queuing again.
        /// </summary>
        public void EndEdit ()
        {
            _isEditing = false;

            foreach (Symbol symbol in _deferredSyncSymbols.ToList ())
            {
                SyncFromReal (symbol);
            }

            _deferredSyncSymbols.Clear ();
        }

        /// <summary>
        /// Meant to be called repeatedly. It catches trait changes that raised none of the
        /// subscribed events, by comparing JSON snapshots.
        /// </summary>
        public void PollForRealTraitChanges ()
        {
            if (_isEditing)
            {
                return;
            }

            List<Symbol> changedSymbols = new List<Symbol> ();

            // The keys are copied because RecreateProxy rewrites _symbolToProxy entries.
            foreach (Symbol symbol in _symbolToProxy.Keys.ToList ())
            {
                if (HasTraitSnapshotChanged (symbol))
                {
                    changedSymbols.Add (symbol);
                }
            }

            foreach (Symbol symbol in changedSymbols)
            {
                // A changed trait rebuilds the whole copy rather than patching it, so text,
                // colours and added components all follow. Subscriptions stay keyed to the same
                // symbol and traits, so they are not repeated.
                RecreateProxy (symbol);
                UpdateTraitSnapshot (symbol);
            }

            // Order is resynced only when something was recreated.
            if (changedSymbols.Count > 0)
            {
                SyncSiblingOrder ();
            }
        }

        /// <summary>
        /// Returns the transform's world position in the content's local space, with z dropped. It
        /// returns zero if either transform is missing.
        /// </summary>
        public Vector2 GetLocalPosition (RectTransform rectTransform)
        {
            if (_contentTransform == null || rectTransform == null)
            {
                return default;
            }

            return _contentTransform.InverseTransformPoint (rectTransform.position);
        }

        /// <summary>
        /// Places the real symbol at a point given in preview-content space. With a container
        /// transform, the point is mapped through the container, so content (50, -20) becomes
        /// container.TransformPoint(50, -20, 0). Without one, the point is used as the anchored
        /// position.
        /// </summary>
        public void ApplyRealLocalPosition (Symbol symbol, Vector2 localPosition)
        {
            if (symbol?.Actor == null || symbol.Actor.transform is not RectTransform symbolRectTransform)
            {
                return;
            }

            if (symbol.ContainedIn != null && symbol.ContainedIn.ContainerTransform != null)
            {
                symbolRectTransform.position = symbol.ContainedIn.ContainerTransform.TransformPoint (localPosition);
                return;
            }

            symbolRectTransform.anchoredPosition = localPosition;
        }

        /// <summary>
        /// Writes a copy's placement back onto its real symbol. This is typically done after the
        /// copy has been dragged.
        /// </summary>
        public void ApplyProxyPositionToReal (Symbol symbol, RectTransform proxyTransform)
        {
            if (symbol?.Actor == null || symbol.Actor.transform is not RectTransform symbolRectTransform || proxyTransform == null)
            {
                return;
            }

            // Anchors and pivot are copied before the position. The anchoredPosition fallback is
            // measured against them, so the order matters.
            symbolRectTransform.anchorMin = proxyTransform.anchorMin;
            symbolRectTransform.anchorMax = proxyTransform.anchorMax;
            symbolRectTransform.pivot = proxyTransform.pivot;

            Vector2 localPosition = GetLocalPosition (proxyTransform);
            if (symbol.ContainedIn != null && symbol.ContainedIn.ContainerTransform != null)
            {
                symbolRectTransform.position = symbol.ContainedIn.ContainerTransform.TransformPoint (localPosition);
            }
            else
            {
                symbolRectTransform.anchoredPosition = localPosition;
            }
        }

        /// <summary>
        /// Converts a world point, such as a pointer hit on the preview canvas, into content-local
        /// coordinates.
        /// </summary>
        public Vector2 WorldToLocalPosition (Vector3 worldPosition)
        {
            if (_contentTransform == null)
            {
                return default;
            }

            return _contentTransform.InverseTransformPoint (worldPosition);
        }

        /// <summary>
        /// Mirrors the real symbol's rect, active state and sibling order onto its copy. Symbols
        /// without a copy are ignored.
        /// </summary>
        public void SyncFromReal (Symbol symbol)
        {
            if (!TryGetProxy (symbol, out RectTransform proxyTransform))
            {
                return;
            }

            // The proxy lookup runs first, so only symbols that have a copy are ever queued.
            if (_isEditing)
            {
                _deferredSyncSymbols.Add (symbol);
                return;
            }

            // This copies the transform only. Trait-driven visuals are left for
            // PollForRealTraitChanges to rebuild.
            CopyRectTransform (symbol.Actor.transform as RectTransform, proxyTransform);
            proxyTransform.gameObject.SetActive (symbol.Actor.activeSelf);
            SyncSiblingOrder ();
            // The snapshot is refreshed, so changes already mirrored here do not cause a full
            // recreate on the next poll.
            UpdateTraitSnapshot (symbol);
        }

        /// <summary>
        /// Clones one symbol's actor into the content root, registers it, and hooks the symbol's
        /// events.
        /// </summary>
        private void TryAddSymbol (Symbol symbol)
        {
            if (symbol == null || symbol.Actor == null || symbol.Actor.transform is not RectTransform realRectTransform)
            {
                return;
            }

            // The clone includes the actor's whole child hierarchy and its components, which are
            // then cleaned below.
            GameObject proxyObject = UnityEngine.Object.Instantiate (symbol.Actor, _contentTransform, false);
            proxyObject.name = symbol.Actor.name + " Preview";
            proxyObject.hideFlags = HideFlags.DontSave;
            proxyObject.SetLayerRecursively (LayerMask.NameToLayer ("UISelected"));

            // Unity's Destroy is deferred, so the stripped components are still attached for the
            // rest of this call.
            StripUnsafeComponents (proxyObject);

            // A clone without a RectTransform is discarded and never registered.
            if (proxyObject.transform is not RectTransform proxyRectTransform)
            {
                UnityEngine.Object.Destroy (proxyObject);
                return;
            }

            CopyRectTransform (realRectTransform, proxyRectTransform);
            // Starting at the real sibling index keeps the draw order the same as in the
            // container.
            proxyRectTransform.SetSiblingIndex (realRectTransform.GetSiblingIndex ());
            RefreshRenderComponents (symbol, proxyObject);

            // Any link copied from the actor was queued for removal in StripUnsafeComponents. A
            // fresh link pointing at this symbol is added in its place.
            PreviewSymbolLink symbolLink = proxyObject.AddComponent<PreviewSymbolLink> ();
            symbolLink.Initialize (symbol);

            // Both maps are written together, keeping the forward and reverse lookups consistent.
            _symbolToProxy[symbol] = proxyRectTransform;
            _proxyToSymbol[proxyRectTransform] = symbol;

            SubscribeToRealSymbol (symbol);
            UpdateTraitSnapshot (symbol);
        }

        /// <summary>
        /// Replaces an existing copy with a new clone, keeping the symbol's subscriptions. The
        /// caller refreshes the snapshot.
        /// </summary>
        private void RecreateProxy (Symbol symbol)
        {
            if (_contentTransform == null || symbol?.Actor == null || symbol.Actor.transform is not RectTransform sourceTransform)
            {
                return;
            }

            // The old copy is unmapped before it is destroyed, so no lookup can resolve to it.
            if (_symbolToProxy.TryGetValue (symbol, out RectTransform existingProxyTransform) && existingProxyTransform != null)
            {
                _proxyToSymbol.Remove (existingProxyTransform);
                UnityEngine.Object.Destroy (existingProxyTransform.gameObject);
            }

            GameObject proxyObject = UnityEngine.Object.Instantiate (symbol.Actor, _contentTransform, false);
            proxyObject.name = symbol.Actor.name + " Preview";
            proxyObject.hideFlags = HideFlags.DontSave;
            proxyObject.SetLayerRecursively (LayerMask.NameToLayer ("UISelected"));

            StripUnsafeComponents (proxyObject);

            if (proxyObject.transform is not RectTransform proxyRectTransform)
            {
                UnityEngine.Object.Destroy (proxyObject);
                // If the new clone is unusable, the symbol is left with no copy at all.
                _symbolToProxy.Remove (symbol);
                return;
            }

            CopyRectTransform (sourceTransform, proxyRectTransform);
            proxyRectTransform.SetSiblingIndex (sourceTransform.GetSiblingIndex ());
            RefreshRenderComponents (symbol, proxyObject);

            PreviewSymbolLink symbolLink = proxyObject.AddComponent<PreviewSymbolLink> ();
            symbolLink.Initialize (symbol);

            _symbolToProxy[symbol] = proxyRectTransform;
            _proxyToSymbol[proxyRectTransform] = symbol;
        }

        /// <summary>
        /// Hooks the symbol's transform event and its position, rotation, size and visibility
        /// traits. Each change leads to SyncFromReal.
        /// </summary>
        private void SubscribeToRealSymbol (Symbol symbol)
        {
            // This guard and the one in SubscribeTrait keep repeated calls from adding a second
            // handler.
            if (!_transformUpdatedHandlers.ContainsKey (symbol))
            {
                void HandleTransformUpdated (Spark spark)
                {
                    if (spark is Symbol realSymbol)
                    {
                        SyncFromReal (realSymbol);
                    }
                }

                symbol.OnTransformUpdated += HandleTransformUpdated;
                _transformUpdatedHandlers[symbol] = HandleTransformUpdated;
            }

            SubscribeTrait (symbol.GetTrait<TraitLocalPosition2D> (), _positionHandlers, symbol);
            SubscribeTrait (symbol.GetTrait<TraitRotation1D> (), _rotationHandlers, symbol);
            // Size is looked up by the label "Size". If that trait is not a
            // TraitAnonymous<Vector2>, the cast yields null and no handler is added.
            SubscribeTrait (symbol.Traits.FirstOrDefault (trait => trait.Label == "Size") as TraitAnonymous<Vector2>, _sizeHandlers, symbol);
            SubscribeTrait (symbol.GetTrait<TraitVisible> (), _visibilityHandlers, symbol);
        }

        /// <summary>
        /// Adds one value-changed handler per trait instance and records it under that trait for
        /// later removal.
        /// </summary>
        private void SubscribeTrait<TTrait, TValue> (TTrait trait, Dictionary<TTrait, Action<Trait<TValue>.OnValueChangedStruct>> handlers, Symbol symbol) where TTrait : Trait<TValue>
        {
            // A missing trait, or one already subscribed, is skipped.
            if (trait == null || handlers.ContainsKey (trait))
            {
                return;
            }

            void HandleValueChanged (Trait<TValue>.OnValueChangedStruct value)
            {
                SyncFromReal (symbol);
            }

            trait.OnValueChanged += HandleValueChanged;
            handlers[trait] = HandleValueChanged;
        }

        /// <summary>
        /// Detaches every recorded handler from its symbol or trait, then forgets them all together
        /// with the snapshots.
        /// </summary>
        private void UnsubscribeAll ()
        {
            foreach (KeyValuePair<Symbol, Action<Spark>> handler in _transformUpdatedHandlers)
            {
                Symbol symbol = handler.Key;
                symbol.OnTransformUpdated -= handler.Value;
            }

            foreach (KeyValuePair<TraitPosition, Action<Trait<Vector2>.OnValueChangedStruct>> handler in _positionHandlers)
            {
                handler.Key.OnValueChanged -= handler.Value;
            }

            foreach (KeyValuePair<TraitRotation1D, Action<Trait<float>.OnValueChangedStruct>> handler in _rotationHandlers)
            {
                handler.Key.OnValueChanged -= handler.Value;
            }

            foreach (KeyValuePair<TraitAnonymous<Vector2>, Action<Trait<Vector2>.OnValueChangedStruct>> handler in _sizeHandlers)
            {
                handler.Key.OnValueChanged -= handler.Value;
            }

            foreach (KeyValuePair<TraitVisible, Action<Trait<bool>.OnValueChangedStruct>> handler in _visibilityHandlers)
            {
                handler.Key.OnValueChanged -= handler.Value;
            }

            _transformUpdatedHandlers.Clear ();
            _positionHandlers.Clear ();
            _rotationHandlers.Clear ();
            _sizeHandlers.Clear ();
            _visibilityHandlers.Clear ();
            _traitSnapshots.Clear ();
        }

        /// <summary>
        /// Reports a change when the symbol is null or has no snapshot yet. It also reports one
        /// when the count of non-null traits differs, such as a trait added since the last sync.
        /// Otherwise it checks whether any trait's JSON differs from the saved text.
        /// </summary>
        private bool HasTraitSnapshotChanged (Symbol symbol)
        {
            if (symbol == null || !_traitSnapshots.TryGetValue (symbol, out Dictionary<ITrait, string> snapshot))
            {
                return true;
            }

            List<ITrait> traits = symbol.Traits.Where (trait => trait != null).ToList ();

            if (traits.Count != snapshot.Count)
            {
                return true;
            }

            foreach (ITrait trait in traits)
            {
                string currentJson = GetTraitJson (trait);

                if (!snapshot.TryGetValue (trait, out string savedJson) || savedJson != currentJson)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Replaces the symbol's snapshot with the current JSON of each non-null trait.
        /// </summary>
        private void UpdateTraitSnapshot (Symbol symbol)
        {
            if (symbol == null)
            {
                return;
            }

            Dictionary<ITrait, string> snapshot = new Dictionary<ITrait, string> ();

            foreach (ITrait trait in symbol.Traits)
            {
                if (trait != null)
                {
                    snapshot[trait] = GetTraitJson (trait);
                }
            }

            _traitSnapshots[symbol] = snapshot;
        }

        /// <summary>
        /// Returns an empty string for null or throwing serialization. A trait that keeps failing
        /// to serialize therefore always compares as unchanged.
        /// </summary>
        private static string GetTraitJson (ITrait trait)
        {
            try
            {
                return trait.ToJson () ?? string.Empty;
            }
            catch (Exception)
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Sets each copy's sibling index to its actor's, so the preview draws and picks in the
        /// same stacking order.
        /// </summary>
        private void SyncSiblingOrder ()
        {
            foreach (KeyValuePair<Symbol, RectTransform> pair in _symbolToProxy)
            {
                if (pair.Key == null || pair.Key.Actor == null || pair.Value == null)
                {
                    continue;
                }

                pair.Value.SetSiblingIndex (pair.Key.Actor.transform.GetSiblingIndex ());
            }
        }

        /// <summary>
        /// Removes, from the clone and all its children (inactive ones included), every component
        /// that ShouldRemoveComponent matches.
        /// </summary>
        private void StripUnsafeComponents (GameObject root)
        {
            root.GetComponentsInChildren (true, _componentBuffer);

            // The buffer is walked from the end. Destruction is deferred by Unity, so each
            // component stays in place until later in the frame.
            for (int i = _componentBuffer.Count - 1; i >= 0; i--)
            {
                Component component = _componentBuffer[i];

                if (component == null || !ShouldRemoveComponent (component))
                {
                    continue;
                }

                UnityEngine.Object.Destroy (component);
            }

            _componentBuffer.Clear ();
        }

        /// <summary>
        /// Matches the component types that are never kept on a copy. Among them, raycasters,
        /// selectables, event triggers, colliders and rigidbodies would otherwise let the copy take
        /// pointer input or physics.
        /// </summary>
        private static bool ShouldRemoveComponent (Component component)
        {
            return component is SparkRef
                || component is HUDWidget
                || component is PreviewSymbolLink
                || component is BaseRaycaster
                || component is Selectable
                || component is EventTrigger
                || component is Collider
                || component is Collider2D
                || component is Rigidbody
                || component is Rigidbody2D
                ;
        }

        /// <summary>
        /// Brings a fresh clone's visuals up to date. Symbol-specific setup runs before the final
        /// dirtying, so components it adds are redrawn too.
        /// </summary>
        private static void RefreshRenderComponents (Symbol symbol, GameObject root)
        {
            // Runs Setup on each CompTextDisplay, inactive children included.
            foreach (CompTextDisplay textDisplay in root.GetComponentsInChildren<CompTextDisplay> (true))
            {
                textDisplay.Setup ();
            }

            if (symbol is TextViewer)
            {
                RefreshTextViewerProxy (symbol, root);
            }

            if (symbol is ButtonSymbol)
            {
                RefreshButtonSymbolProxy (symbol, root);
            }

            // Rebuilds each text mesh at once, including inactive ones, and forces the text to be
            // parsed again.
            foreach (TMP_Text textComponent in root.GetComponentsInChildren<TMP_Text> (true))
            {
                textComponent.SetAllDirty ();
                textComponent.ForceMeshUpdate (true, true);
            }

            foreach (Graphic graphic in root.GetComponentsInChildren<Graphic> (true))
            {
                graphic.SetAllDirty ();
            }
        }

        /// <summary>
        /// Gives the copied button its symbol's background colour. Nothing changes if the root has
        /// no Button or no Color32 trait labelled "Background Color".
        /// </summary>
        private static void RefreshButtonSymbolProxy (Symbol symbol, GameObject root)
        {
            Button button = root.GetComponent<Button> ();

            if (button == null)
            {
                return;
            }

            if (!TryGetTraitValue (symbol, "Background Color", out Color32 backgroundColor))
            {
                return;
            }

            ColorBlock colors = button.colors;
            colors.normalColor = backgroundColor;
            button.colors = colors;

            Graphic targetGraphic = button.targetGraphic;

            // Without a target graphic, the root's own Graphic is used and stored as the target.
            if (targetGraphic == null)
            {
                targetGraphic = root.GetComponent<Graphic> ();
                button.targetGraphic = targetGraphic;
            }

            if (targetGraphic != null)
            {
                targetGraphic.color = backgroundColor;
                targetGraphic.SetAllDirty ();
            }
        }

        /// <summary>
        /// Makes the copy show the symbol's text trait values through a TextMeshProUGUI on the
        /// root.
        /// </summary>
        private static void RefreshTextViewerProxy (Symbol symbol, GameObject root)
        {
            // Falls back to the literal "Text" when no string trait has that label.
            string text = GetTraitValue (symbol, "Text", "Text");
            // Any image on the root is removed at once, so a text component can take its place
            // and only the text is drawn in the copy.
            Image image = root.GetComponent<Image> ();

            if (image != null)
            {
                UnityEngine.Object.DestroyImmediate (image);
            }

            RawImage rawImage = root.GetComponent<RawImage> ();

            if (rawImage != null)
            {
                UnityEngine.Object.DestroyImmediate (rawImage);
            }

            TextMeshProUGUI textComponent = root.GetComponent<TextMeshProUGUI> ();

            if (textComponent == null)
            {
                // A CanvasRenderer is ensured before the text component is added.
                if (root.GetComponent<CanvasRenderer> () == null)
                {
                    root.AddComponent<CanvasRenderer> ();
                }

                textComponent = root.AddComponent<TextMeshProUGUI> ();
            }

            textComponent.text = text;
            // The text never catches raycasts, and its margins are zeroed. Font size, auto sizing,
            // colour and alignment are set only when a trait of the matching type exists.
            textComponent.raycastTarget = false;
            textComponent.margin = Vector4.zero;

            if (TryGetTraitValue (symbol, "Font Size", out float fontSize))
            {
                textComponent.fontSize = fontSize;
            }

            if (TryGetTraitValue (symbol, "Auto Font Size", out bool enableAutoSizing))
            {
                textComponent.enableAutoSizing = enableAutoSizing;
            }

            if (TryGetTraitValue (symbol, "Text Color", out Color32 textColor))
            {
                textComponent.color = textColor;
            }

            if (TryGetTraitValue (symbol, "Text Alignment", out TextAlignmentOptions textAlignment))
            {
                textComponent.alignment = ResolveTextAlignment (textAlignment);
            }
        }

        /// <summary>
        /// Treats the stored value as a position in the sorted list of enum members. For example, 0
        /// returns the first member. A value below zero or at or past the member count is returned
        /// unchanged.
        /// </summary>
        private static TextAlignmentOptions ResolveTextAlignment (TextAlignmentOptions value)
        {
            Array values = Enum.GetValues (typeof (TextAlignmentOptions));
            int intValue = (int)value;

            if (intValue < 0 || intValue >= values.Length)
            {
                return value;
            }

            return (TextAlignmentOptions)values.GetValue (intValue);
        }

        /// <summary>
        /// Returns the string trait with the given label, or the fallback when there is none.
        /// </summary>
        private static string GetTraitValue (Symbol symbol, string label, string fallback)
        {
            return TryGetTraitValue (symbol, label, out string value) ? value : fallback;
        }

        /// <summary>
        /// Only the first trait with the label is checked, and it must be a Trait&lt;T&gt;. For
        /// example, a "Font Size" stored as a Trait&lt;int&gt; makes a float lookup return false,
        /// even if a later trait would match.
        /// </summary>
        private static bool TryGetTraitValue<T> (Symbol symbol, string label, out T value)
        {
            if (symbol.Traits.FirstOrDefault (candidate => candidate.Label == label) is Trait<T> trait)
            {
                value = trait.Value;
                return true;
            }

            value = default;
            return false;
        }

        /// <summary>
        /// Copies layout and local transform from one rect to another. If either side is null,
        /// nothing is copied.
        /// </summary>
        private static void CopyRectTransform (RectTransform source, RectTransform destination)
        {
            if (source == null || destination == null)
            {
                return;
            }

            destination.anchorMin = source.anchorMin;
            destination.anchorMax = source.anchorMax;
            destination.pivot = source.pivot;
            destination.sizeDelta = source.sizeDelta;
            destination.anchoredPosition = source.anchoredPosition;
            // Assigning the local position last sets the final position, including z, after
            // anchors, pivot and size are in place.
            destination.localPosition = source.localPosition;
            destination.localRotation = source.localRotation;
            destination.localScale = source.localScale;
        }
    }
}
