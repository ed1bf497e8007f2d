/*
 * Draws and edits reroute chains on behavior-graph connections. Each route is keyed by a source
 * behavior, that behavior's output index and asset type, and a target effect, and it holds an
 * ordered list of reroute node GUIDs stored on the selected chapter. Rebuild first repairs that
 * data. It then spawns reroute nodes and chains pooled noodles from the output socket through each
 * node to the input socket, hiding the direct noodle. Clicks, double-clicks, the Delete key and
 * noodle drags change the data through snapshot-based undo commands, grouped with connect and
 * disconnect requests, and each of these edits ends in a full rebuild. Socket events let the
 * manager suppress direct noodles and drop a route when its connection is removed.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using ValdeDor.Builder.UI.BindableAssets;
using ValdeDor.Builder.Utilities;
using ValdeDor.Common.Architecture.Entities;
using ValdeDor.Common.Assets.Types.Utilities;
using ValdeDor.Common.Framework.Windowing.Utilities;
using ValdeDor.Common.Manager.Utilities;
using ValdeDor.Common.Utilities;
using ValdeDor.Common.Utilities.UI;
using ValdeDor.Common.Utilities.UI.Binding;
using ValdeDor.Common.Utilities.UI.Layout;
using ValdeDor.Common.Utilities.UI.ModalDialogs;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;

namespace ValdeDor.Builder.UI.NodeGraph
{
  /// <summary>
  /// Scene component that owns the reroute visuals for the open subgraph. Instance points at the
  /// most recently enabled copy, and undo snapshots call it to refresh after applying data.
  /// </summary>
  public sealed class BehaviorRerouteManager : MonoBehaviour
  {
    /// <summary>
    /// Instantiated once per reroute node during a rebuild; if the instance has no RerouteNode
    /// component, one is added at runtime.
    /// </summary>
    [SerializeField] private GameObject _reroutePrefab;

    /// <summary>
    /// Nominal reroute node size, used only to offset a new node's stored position from the click
    /// point by half its width and half its height.
    /// </summary>
    private const float REROUTE_WIDTH = 35f;
    private const float REROUTE_HEIGHT = 45f;

    private NodeGraphAssetCreator _assetCreator;
    private SubGraphManager _subGraphManager;
    private GraphView _graphView;
    private Canvas _canvas;

    /// <summary>
    /// Live reroute nodes and pooled noodles created by the last rebuild; Clear destroys or
    /// releases all of them.
    /// </summary>
    private readonly List<RerouteNode> _nodes = new();
    private readonly List<Noodle> _noodles = new();
    /// <summary>
    /// Maps each routed noodle to its route and its place in the chain, so clicks, double-clicks
    /// and drags on that noodle can find the route and the insert index.
    /// </summary>
    private readonly Dictionary<Noodle, RoutedSegment> _segments = new();
    /// <summary>
    /// Route chosen by clicking a routed noodle, kept as a key rather than a reference because
    /// applying an undo snapshot replaces route objects with copies. _hasSelectedRoute says whether
    /// the key means anything.
    /// </summary>
    private RouteKey _selectedRouteKey;
    private bool _hasSelectedRoute;
    private bool _isConfigured;
    /// <summary>
    /// In-progress drag of a routed noodle: the noodle, the pooled pointer-following notifier that
    /// replaces its dragged end, its segment, the connection that stays attached and the one the
    /// dragged end left.
    /// </summary>
    private Noodle _dragNoodle;
    private PositionNotifier _dragPosition;
    private RoutedSegment _dragSegment;
    private IConnection _dragInitiatorConnection;
    private IConnection _dragPriorReceiverConnection;
    private bool _isDraggingRoutedNoodle;

    /// <summary>
    /// Set in OnEnable and cleared in OnDisable only if it still refers to this component, so
    /// disabling an older copy does not unset a newer one.
    /// </summary>
    public static BehaviorRerouteManager Instance { get; private set; }

    /// <summary>
    /// Must run before the manager does real work. Until all three collaborators are non-null,
    /// Rebuild only clears, and the double-click, noodle-suppression and disconnection handlers
    /// return early. The canvas comes from the parents and is used to convert pointer positions.
    /// </summary>
    public void Configure(
      NodeGraphAssetCreator assetCreator,
      SubGraphManager subGraphManager,
      GraphView graphView)
    {
      _assetCreator = assetCreator;
      _subGraphManager = subGraphManager;
      _graphView = graphView;
      _canvas = GetComponentInParent<Canvas>();
      _isConfigured = _assetCreator != null && _subGraphManager != null && _graphView != null;
    }

    /// <summary>
    /// Subscribes to static noodle and socket events and to both selection collections. OnDisable
    /// removes exactly the same handlers, so any handler added here must also be removed there.
    /// </summary>
    private void OnEnable()
    {
      Instance = this;
      NoodleClickRelay.Clicked += SelectRoutedNoodle;
      NoodleClickRelay.DoubleClicked += InsertRerouteFromNoodle;
      Socket.ShouldSuppressNoodle += ShouldSuppressNoodle;
      Socket.ConnectionRemoving += RemoveRouteForDisconnectedConnection;
      Singleton<UIData>.Instance.SelectedElements.CollectionChanged += DropSelectedRouteOnSelect;
      Singleton<AssetCache>.Instance.SelectedBehaviors.CollectionChanged += DropSelectedRouteOnSelect;
    }

    private void OnDisable()
    {
      if (Instance == this)
        Instance = null;
      NoodleClickRelay.Clicked -= SelectRoutedNoodle;
      NoodleClickRelay.DoubleClicked -= InsertRerouteFromNoodle;
      Socket.ShouldSuppressNoodle -= ShouldSuppressNoodle;
      Socket.ConnectionRemoving -= RemoveRouteForDisconnectedConnection;
      Singleton<UIData>.Instance.SelectedElements.CollectionChanged -= DropSelectedRouteOnSelect;
      Singleton<AssetCache>.Instance.SelectedBehaviors.CollectionChanged -= DropSelectedRouteOnSelect;
      // Releases noodles and destroys nodes so they do not outlive the component; the route data
      // on the chapter is left as it is.
      Clear();
    }

    /// <summary>
    /// Handles the Delete key by polling. The route of a selected reroute node takes priority.
    /// Otherwise the route of the last clicked noodle is deleted, if it still exists and lies in
    /// the open subgraph.
    /// </summary>
    private void LateUpdate()
    {
      if (Keyboard.current == null || !Keyboard.current.deleteKey.wasPressedThisFrame)
        return;

      // No route is deleted while the event system reports a non-panel control as selected.
      if (EventSystem.current != null && EventSystem.current.IsNonPanelControlSelected())
        return;

      if (TryGetRouteForSelectedReroute(out RerouteRoute selectedRouteForReroute))
      {
        DeleteRoute(selectedRouteForReroute);
        return;
      }

      if (!_hasSelectedRoute)
        return;

      // The selected key can point at a route that has since been removed or reconnected, or that
      // is outside the open subgraph; the selection is then dropped without deleting anything.
      if (!TryGetRoute(_selectedRouteKey, out RerouteRoute selectedRoute)
        || !IsRouteInOpenSubGraph(Singleton<UIData>.Instance.GetOrCreateSelectedChapterUI(), selectedRoute))
      {
        _hasSelectedRoute = false;
        return;
      }

      DeleteRoute(selectedRoute);
    }

    /// <summary>
    /// Rebuilds all reroute visuals from the selected chapter's data, and because it clears first
    /// it can be called again at any time. Validation runs before building and may change the
    /// chapter's routes and reroutes without recording undo.
    /// </summary>
    public void Rebuild()
    {
      Clear();
      if (!_isConfigured)
        return;

      ChapterUI chapterUI = Singleton<UIData>.Instance.GetOrCreateSelectedChapterUI();
      if (chapterUI == null)
        return;

      ReportRerouteValidation(ValidateRerouteData(chapterUI));

      // Iterates over a copy of the list. Routes with an empty chain, or routes in another
      // subgraph, get no visuals and keep their direct noodle.
      foreach (RerouteRoute route in chapterUI.RerouteRoutes.ToList())
      {
        if (route == null || route.RerouteGuids.Count == 0 || !IsRouteInOpenSubGraph(chapterUI, route))
          continue;

        BuildRoute(chapterUI, route);
      }

      // Direct noodles are refreshed first, and then any that the refresh drew for routed
      // connections are removed, so a routed connection is drawn only by its segments.
      Socket.RefreshConnectionNoodles();
      RemoveDirectNoodlesForRoutedRoutes(chapterUI);
    }

    /// <summary>
    /// Tears down visuals only. It ends any drag, unhooks each noodle and returns it to the asset
    /// creator's pool, and destroys each reroute node after removing it from the live-element map.
    /// Route data is not changed.
    /// </summary>
    public void Clear()
    {
      ClearActiveRoutedNoodleDrag();

      for (int index = _noodles.Count - 1; index >= 0; index--)
      {
        Noodle noodle = _noodles[index];
        if (!noodle)
          continue;

        noodle.DragBegun -= BeginRoutedNoodleDrag;
        noodle.DragEnding -= CompleteRoutedNoodleDrag;
        // Detaches both ends before release so the pooled noodle keeps no reference to this
        // build's anchors.
        noodle.Init(null, null);
        if (_assetCreator != null)
          ((IGetRelease<Noodle>)_assetCreator).Release(noodle);
      }

      _noodles.Clear();
      _segments.Clear();

      for (int index = _nodes.Count - 1; index >= 0; index--)
      {
        RerouteNode node = _nodes[index];
        if (!node)
          continue;

        Singleton<UIData>.Instance.LiveElements.Remove(node.Guid);
        node.Unbind();
        Destroy(node.gameObject);
      }

      _nodes.Clear();
    }

    /// <summary>
    /// Only redraws the existing segments. Data changes are not picked up here; they need
    /// RefreshAfterDataChanged.
    /// </summary>
    public void RefreshRoutedNoodles()
    {
      foreach (Noodle noodle in _noodles)
      {
        if (noodle)
          noodle.Dirty();
      }
    }

    /// <summary>
    /// Full rebuild followed by a second refresh of direct connection noodles. Every route edit
    /// calls it, and so do undo snapshots.
    /// </summary>
    public void RefreshAfterDataChanged()
    {
      Rebuild();
      Socket.RefreshConnectionNoodles();
    }

    /// <summary>
    /// Deletes, with undo, the first route on the selected chapter whose chain contains the given
    /// reroute node. If no route contains it, nothing happens.
    /// </summary>
    public void DeleteRouteContainingReroute(Guid rerouteGuid)
    {
      ChapterUI chapterUI = Singleton<UIData>.Instance.GetOrCreateSelectedChapterUI();
      if (chapterUI == null)
        return;

      RerouteRoute route = chapterUI.RerouteRoutes.FirstOrDefault(candidate =>
        candidate != null && candidate.RerouteGuids.Contains(rerouteGuid));

      if (route == null)
        return;

      DeleteRoute(route);
    }

    /// <summary>
    /// Double-click handler. On a routed segment, the new node goes at that segment's insert index.
    /// On a plain connection noodle, a route is found or created for the connection pair and the
    /// new node becomes its first.
    /// </summary>
    private void InsertRerouteFromNoodle(Noodle noodle, PointerEventData eventData)
    {
      if (!_isConfigured || !noodle)
        return;

      if (_segments.TryGetValue(noodle, out RoutedSegment segment))
      {
        // Insert index example: in chain [A, B], the segment from A to B has index 1, so the chain
        // becomes [A, new, B].
        InsertReroute(segment.Route, segment.InsertIndex, eventData);
        return;
      }

      if (!Socket.TryGetConnectionPair(noodle, out IConnection firstConnection, out IConnection secondConnection))
        return;

      if (!TryCreateRouteFromConnections(firstConnection, secondConnection, out RerouteRoute route))
        return;

      InsertReroute(route, 0, eventData);
    }

    /// <summary>
    /// Each click clears the selection first. Only a click on a routed segment selects its route,
    /// so clicking a direct noodle deselects.
    /// </summary>
    private void SelectRoutedNoodle(Noodle noodle, PointerEventData eventData)
    {
      _hasSelectedRoute = false;
      if (!noodle)
        return;

      if (!_segments.TryGetValue(noodle, out RoutedSegment segment))
        return;

      _selectedRouteKey = RouteKey.FromRoute(segment.Route);
      _hasSelectedRoute = true;
    }

    /// <summary>
    /// Selecting another element after the noodle ends the noodle selection, so Delete no longer
    /// reaches its route.
    /// </summary>
    private void DropSelectedRouteOnSelect(object sender, NotifyCollectionChangedEventArgs e)
    {
      // Only Add actions end the noodle selection; removals and clears in either collection leave
      // it in place.
      if (e.Action == NotifyCollectionChangedAction.Add)
        _hasSelectedRoute = false;
    }

    /// <summary>
    /// Sockets ask this whether to skip drawing a direct noodle for two connections. It answers
    /// true only when the pair has a route with at least one reroute and that route lies in the
    /// open subgraph.
    /// </summary>
    private bool ShouldSuppressNoodle(IConnection a, IConnection b)
    {
      if (!_isConfigured)
        return false;

      if (!TryResolveRouteKey(a, b, out RouteKey key, out _, out _))
        return false;

      if (!TryGetRoute(key, out RerouteRoute route) || route.RerouteGuids.Count == 0)
        return false;

      ChapterUI chapterUI = Singleton<UIData>.Instance.GetOrCreateSelectedChapterUI();
      return IsRouteInOpenSubGraph(chapterUI, route);
    }

    /// <summary>
    /// When sockets report a pair being removed, the route on that pair loses its data and reroute
    /// nodes without an undo record of its own, and the visuals are rebuilt.
    /// </summary>
    private void RemoveRouteForDisconnectedConnection(IConnection a, IConnection b)
    {
      if (!_isConfigured)
        return;

      if (!TryResolveRouteKey(a, b, out RouteKey key, out _, out _))
        return;

      if (!TryGetRoute(key, out RerouteRoute route))
        return;

      ChapterUI chapterUI = Singleton<UIData>.Instance.GetOrCreateSelectedChapterUI();
      if (chapterUI == null)
        return;

      RemoveRouteData(chapterUI, route);
      // The selected key may name the route just removed, so the selection is dropped.
      _hasSelectedRoute = false;
      RefreshAfterDataChanged();
    }

    /// <summary>
    /// Adds one reroute node to a route, adding a new route to the chapter if needed, and records
    /// everything as a single undo step. The new node belongs to the open subgraph.
    /// </summary>
    private void InsertReroute(RerouteRoute route, int insertIndex, PointerEventData eventData)
    {
      ChapterUI chapterUI = Singleton<UIData>.Instance.GetOrCreateSelectedChapterUI();
      if (chapterUI == null || route == null)
        return;

      // The before snapshot is taken before a new route is added, so undoing removes that route as
      // well.
      RerouteDataSnapshot before = RerouteDataSnapshot.Capture(chapterUI);
      if (!chapterUI.RerouteRoutes.Contains(route))
        chapterUI.RerouteRoutes.Add(route);

      RerouteUI reroute = new RerouteUI
      {
        Chapter = chapterUI,
        SubGraph = _subGraphManager.OpenSubGraph
      };
      chapterUI.Reroutes.Add(reroute);
      // Clamping keeps an out-of-range index from throwing. With 2 reroutes, an index of 5 becomes
      // 2 (append) and -1 becomes 0.
      insertIndex = Mathf.Clamp(insertIndex, 0, route.RerouteGuids.Count);
      route.RerouteGuids.Insert(insertIndex, reroute.Guid);
      Vector2 clickPoint = GetClickPoint(eventData);
      // Offsets the stored position from the click by half the node size: a click at (100, 200)
      // stores (82.5, 222.5).
      Singleton<UIData>.Instance.Positions.Values[reroute.Guid] = clickPoint + new Vector2(-REROUTE_WIDTH / 2f, REROUTE_HEIGHT / 2f);
      RerouteDataSnapshot after = RerouteDataSnapshot.Capture(chapterUI);
      UndoManager.RecordChange("Create Reroute", new RerouteDataCommand(chapterUI, before, after));
      RefreshAfterDataChanged();
    }

    /// <summary>
    /// Removes the route data and its reroute nodes and asks for the connection itself to be
    /// disconnected, both in one undo group. The data change is recorded before the disconnection
    /// request.
    /// </summary>
    private void DeleteRoute(RerouteRoute route)
    {
      ChapterUI chapterUI = Singleton<UIData>.Instance.GetOrCreateSelectedChapterUI();
      if (chapterUI == null || route == null)
        return;

      RerouteDataSnapshot before = RerouteDataSnapshot.Capture(chapterUI);
      RemoveRouteData(chapterUI, route);
      RerouteDataSnapshot after = RerouteDataSnapshot.Capture(chapterUI);
      UndoManager.StartGroup("Delete Reroute Connection");
      UndoManager.RecordChange("Delete Reroute", new RerouteDataCommand(chapterUI, before, after));

      // Still resolves after the data removal above, because the lookup uses only the route's key
      // fields and the chapter's behaviors, not the route list.
      if (TryResolveRouteConnections(route, out IConnection input, out IConnection output))
        UIManager.RequestDisconnection(input, output);

      UndoManager.SubmitGroup();
      _hasSelectedRoute = false;
      RefreshAfterDataChanged();
    }

    /// <summary>
    /// Builds one route's visuals. The direct noodle is removed first. Each reroute node is then
    /// spawned in chain order and linked by noodles numbered 0 to N: noodle i ends at node i, and
    /// noodle N ends at the input socket.
    /// </summary>
    private void BuildRoute(ChapterUI chapterUI, RerouteRoute route)
    {
      if (!TryResolveRouteConnections(route, out IConnection input, out IConnection output))
        return;

      if (!Socket.TryGetSocket(input, out Socket inputSocket))
        return;

      if (!Socket.TryGetSocket(output, out Socket outputSocket))
        return;

      Socket.RemoveConnectionNoodle(input, output);

      List<RerouteNode> nodes = new List<RerouteNode>();
      foreach (Guid guid in route.RerouteGuids)
      {
        RerouteUI rerouteUI = chapterUI.GetReroute(guid);
        // A missing reroute, or one from another subgraph, stops the build here. Nodes spawned
        // earlier in this loop stay in _nodes until the next Clear.
        if (rerouteUI == null || rerouteUI.SubGraph != _subGraphManager.OpenSubGraph)
          return;

        nodes.Add(InitializeRerouteNode(rerouteUI));
      }

      if (nodes.Count == 0)
        return;

      // Segments run from the output socket toward the input socket, so each segment's Source is
      // its upstream end.
      CreateNoodle(outputSocket.Anchor, nodes[0].InputAnchor, route, 0);
      for (int index = 1; index < nodes.Count; index++)
        CreateNoodle(nodes[index - 1].OutputAnchor, nodes[index].InputAnchor, route, index);

      CreateNoodle(nodes[nodes.Count - 1].OutputAnchor, inputSocket.Anchor, route, nodes.Count);
    }

    /// <summary>
    /// Uses the same filter as the build loop in Rebuild, so exactly the connections that received
    /// segments lose their direct noodle.
    /// </summary>
    private void RemoveDirectNoodlesForRoutedRoutes(ChapterUI chapterUI)
    {
      foreach (RerouteRoute route in chapterUI.RerouteRoutes)
      {
        if (route == null || route.RerouteGuids.Count == 0 || !IsRouteInOpenSubGraph(chapterUI, route))
          continue;

        if (TryResolveRouteConnections(route, out IConnection input, out IConnection output))
          Socket.RemoveConnectionNoodle(input, output);
      }
    }

    /// <summary>
    /// Spawns a node under the asset creator's node parent, binds it to its data and registers it
    /// as a live element under the reroute's GUID. A stored position is loaded when one exists;
    /// otherwise the node is placed at the graph view's spawn position.
    /// </summary>
    private RerouteNode InitializeRerouteNode(RerouteUI reroute)
    {
      GameObject nodeObject = Instantiate(_reroutePrefab, _assetCreator.NodeParent);
      RerouteNode node = nodeObject.GetComponent<RerouteNode>();
      if (!node)
        node = nodeObject.AddComponent<RerouteNode>();

      node.Bind(reroute, this);
      _nodes.Add(node);
      Singleton<UIData>.Instance.LiveElements[reroute.Guid] = node;

      if (!Singleton<UIData>.Instance.Positions.TryLoadPosition(node))
        Singleton<UIData>.Instance.PositionNewElement(_graphView.GetSpawnPosition(), node);

      node.NotifyRectTransformChanged();

      return node;
    }

    /// <summary>
    /// Takes a pooled noodle, hooks its drag events and records its segment. A null anchor skips
    /// the segment, which leaves a gap in the chain.
    /// </summary>
    private void CreateNoodle(
      INotifyRectTransformChanged source,
      INotifyRectTransformChanged destination,
      RerouteRoute route,
      int insertIndex)
    {
      if (source == null || destination == null)
        return;

      Noodle noodle = ((IGetRelease<Noodle>)_assetCreator).Get();
      noodle.Init(source, destination);
      noodle.DragBegun += BeginRoutedNoodleDrag;
      noodle.DragEnding += CompleteRoutedNoodleDrag;
      _noodles.Add(noodle);
      _segments[noodle] = new RoutedSegment(route, insertIndex, source, destination);
    }

    /// <summary>
    /// Starts a drag of one end of a routed segment. The route connection on the side of the
    /// undragged end is kept as the initiator, and the other connection becomes the prior receiver.
    /// </summary>
    private void BeginRoutedNoodleDrag(object sender, PointerEventArgs e)
    {
      if (sender is not Noodle noodle)
        return;

      if (!_segments.TryGetValue(noodle, out RoutedSegment segment))
        return;

      if (!TryResolveRouteConnections(segment.Route, out IConnection input, out IConnection output))
        return;

      ClearActiveRoutedNoodleDrag();

      _dragNoodle = noodle;
      _dragSegment = segment;
      _isDraggingRoutedNoodle = true;

      // Dragging the Source end moves the output side, so the input connection is kept and the
      // output is the prior receiver. Dragging the Destination end is the reverse.
      bool draggingSource = noodle.DraggedPositionNotifier == noodle.Source;
      _dragInitiatorConnection = draggingSource ? input : output;
      _dragPriorReceiverConnection = draggingSource ? output : input;

      // A pooled position notifier placed at the pointer replaces the dragged end, so the noodle
      // follows the pointer while the other end stays on its recorded anchor.
      _dragPosition = ((IGetRelease<PositionNotifier>)_assetCreator).Get();
      Vector2 pointerPosition = UIHelper.ScreenPointToPointInParentSpace(_dragPosition.RT, _canvas, e.EventData);
      _dragPosition.RT.Move(pointerPosition);
      _dragPosition.CheckPosition();

      if (draggingSource)
        noodle.Init(_dragPosition, segment.Destination);
      else
        noodle.Init(segment.Source, _dragPosition);
    }

    /// <summary>
    /// Decides what happens to the route when the drag ends. Dropping it on nothing or on an
    /// incompatible connection deletes the route. Dropping it back on the prior connection only
    /// rebuilds. Dropping it on a new valid connection moves the route there.
    /// </summary>
    private void CompleteRoutedNoodleDrag(object sender, PointerEventArgs e)
    {
      if (sender is not Noodle noodle)
        return;

      if (!_isDraggingRoutedNoodle || noodle != _dragNoodle)
        return;

      // These values are copied out because ClearActiveRoutedNoodleDrag next resets the fields to
      // null and default.
      RerouteRoute route = _dragSegment.Route;
      IConnection initiatorConnection = _dragInitiatorConnection;
      IConnection priorReceiverConnection = _dragPriorReceiverConnection;

      ClearActiveRoutedNoodleDrag();

      if (!Socket.TryGetCurrentReceiver(out IConnection receiverConnection))
      {
        DeleteRoute(route);
        return;
      }

      if (receiverConnection == priorReceiverConnection)
      {
        RefreshAfterDataChanged();
        return;
      }

      // Validity is checked on the new receiver against the kept connection.
      if (initiatorConnection == null || receiverConnection == null || !receiverConnection.IsValidConnection(initiatorConnection))
      {
        DeleteRoute(route);
        return;
      }

      ReconnectRoute(route, receiverConnection, initiatorConnection);
    }

    /// <summary>
    /// Returns the pointer notifier to the pool and resets all drag fields. It is fine to call with
    /// no drag active, which Clear relies on.
    /// </summary>
    private void ClearActiveRoutedNoodleDrag()
    {
      if (_dragPosition)
        ((IGetRelease<PositionNotifier>)_assetCreator).Release(_dragPosition);

      _dragNoodle = null;
      _dragPosition = null;
      _dragSegment = default;
      _dragInitiatorConnection = null;
      _dragPriorReceiverConnection = null;
      _isDraggingRoutedNoodle = false;
    }

    /// <summary>
    /// Moves a route to the pair formed by the new receiver and the kept connection. If another
    /// route already owns the new key, this route's data and nodes are dropped and the existing
    /// route stays. Otherwise the key fields are rewritten in place, so the chain's nodes carry
    /// over.
    /// </summary>
    private void ReconnectRoute(
      RerouteRoute route,
      IConnection receiverConnection,
      IConnection initiatorConnection)
    {
      ChapterUI chapterUI = Singleton<UIData>.Instance.GetOrCreateSelectedChapterUI();
      if (chapterUI == null || route == null)
      {
        RefreshAfterDataChanged();
        return;
      }

      if (!TryResolveRouteConnections(route, out IConnection oldInput, out IConnection oldOutput))
      {
        RefreshAfterDataChanged();
        return;
      }

      // A pair that cannot form a key, such as an input that is not on an effect, deletes the
      // route instead.
      if (!TryResolveRouteKey(receiverConnection, initiatorConnection, out RouteKey newKey, out _, out _))
      {
        DeleteRoute(route);
        return;
      }

      RerouteDataSnapshot before = RerouteDataSnapshot.Capture(chapterUI);
      RerouteRoute existingRoute = chapterUI.GetRerouteRoute(
        newKey.SourceGuid,
        newKey.SourceOutputIndex,
        newKey.SourceAssetType,
        newKey.TargetEffectGuid);

      if (existingRoute != null && existingRoute != route)
      {
        RemoveRouteData(chapterUI, route);
      }
      else
      {
        route.SourceGuid = newKey.SourceGuid;
        route.SourceOutputIndex = newKey.SourceOutputIndex;
        route.SourceAssetType = newKey.SourceAssetType;
        route.TargetEffectGuid = newKey.TargetEffectGuid;
      }

      RerouteDataSnapshot after = RerouteDataSnapshot.Capture(chapterUI);
      // The data change, the old disconnection and the new connection are submitted as one undo
      // group.
      UndoManager.StartGroup("Reconnect Reroute Connection");
      UndoManager.RecordChange("Update Reroute", new RerouteDataCommand(chapterUI, before, after));
      UIManager.RequestDisconnection(oldInput, oldOutput);
      UIManager.RequestConnection(receiverConnection, initiatorConnection);
      UndoManager.SubmitGroup();
      // Selects the moved route by its new key so that the next Delete acts on it.
      _selectedRouteKey = newKey;
      _hasSelectedRoute = true;
      RefreshAfterDataChanged();
    }

    /// <summary>
    /// Returns the chapter's route for the pair if one exists; otherwise returns a new route with
    /// an empty chain that is not yet in the chapter, and the caller adds it.
    /// </summary>
    private bool TryCreateRouteFromConnections(IConnection input, IConnection output, out RerouteRoute route)
    {
      route = null;

      if (!TryResolveRouteKey(input, output, out RouteKey key, out _, out _))
        return false;

      if (TryGetRoute(key, out route))
        return true;

      route = key.ToRoute();
      return true;
    }

    /// <summary>
    /// Looks up a route on the selected chapter by its four key fields; returns false when there is
    /// no selected chapter.
    /// </summary>
    private bool TryGetRoute(RouteKey key, out RerouteRoute route)
    {
      ChapterUI chapterUI = Singleton<UIData>.Instance.GetOrCreateSelectedChapterUI();
      route = chapterUI?.GetRerouteRoute(key.SourceGuid, key.SourceOutputIndex, key.SourceAssetType, key.TargetEffectGuid);
      return route != null;
    }

    /// <summary>
    /// Goes through the selected elements in enumeration order and returns the route of the first
    /// one that appears in any chain.
    /// </summary>
    private bool TryGetRouteForSelectedReroute(out RerouteRoute route)
    {
      route = null;

      ChapterUI chapterUI = Singleton<UIData>.Instance.GetOrCreateSelectedChapterUI();
      if (chapterUI == null)
        return false;

      foreach (Guid selectedGuid in Singleton<UIData>.Instance.SelectedElements)
      {
        route = chapterUI.RerouteRoutes.FirstOrDefault(candidate =>
          candidate != null && candidate.RerouteGuids.Contains(selectedGuid));

        if (route != null)
          return true;
      }

      return false;
    }

    /// <summary>
    /// Orders two connections into input and output and builds the route key. It fails on a null
    /// connection, on a pair that is not one input and one output, on an input not owned by an
    /// effect with a target, and on an output whose source cannot be resolved.
    /// </summary>
    private bool TryResolveRouteKey(
      IConnection a,
      IConnection b,
      out RouteKey key,
      out IConnection input,
      out IConnection output)
    {
      key = default;
      input = null;
      output = null;

      if (a == null || b == null)
        return false;

      // If both connections are inputs, input is a and output is b, and the IsOutput check below
      // rejects the pair.
      input = a.IsInput ? a : b;
      output = a.IsOutput ? a : b;

      if (input == null || output == null || !input.IsInput || !output.IsOutput)
        return false;

      if (input.Container is not BindableEffect bindableEffect || bindableEffect.Target == null)
        return false;

      if (!TryResolveSource(output, out Guid sourceGuid, out int sourceOutputIndex, out AssetType sourceAssetType))
        return false;

      key = new RouteKey(sourceGuid, sourceOutputIndex, sourceAssetType, bindableEffect.Target.GuidInstance);
      return true;
    }

    /// <summary>
    /// Identifies the source by the behavior that owns the output and by the output's position in
    /// that behavior's connection list. An output missing from the list gives -1 and the method
    /// fails.
    /// </summary>
    private bool TryResolveSource(
      IConnection output,
      out Guid sourceGuid,
      out int sourceOutputIndex,
      out AssetType sourceAssetType)
    {
      sourceGuid = Guid.Empty;
      sourceOutputIndex = -1;
      sourceAssetType = AssetType.None;

      switch (output.Container)
      {
        case BindableCause bindableCause when bindableCause.Target != null:
          sourceGuid = bindableCause.Target.GuidInstance;
          sourceOutputIndex = bindableCause.Connections.IndexOf(output);
          sourceAssetType = AssetType.Cause;
          return sourceOutputIndex >= 0;
        case BindableEffect bindableEffect when bindableEffect.Target != null:
          sourceGuid = bindableEffect.Target.GuidInstance;
          sourceOutputIndex = bindableEffect.Connections.IndexOf(output);
          sourceAssetType = AssetType.Effect;
          return sourceOutputIndex >= 0;
      }

      return false;
    }

    /// <summary>
    /// Inverse of TryResolveRouteKey: finds the live output and input connections from a route's
    /// stored key on the selected chapter.
    /// </summary>
    private bool TryResolveRouteConnections(RerouteRoute route, out IConnection input, out IConnection output)
    {
      input = null;
      output = null;

      ChapterUI chapterUI = Singleton<UIData>.Instance.GetOrCreateSelectedChapterUI();
      if (chapterUI == null || chapterUI.Target == null || route == null)
        return false;

      IBehavior sourceBehavior = BuilderUIUtility.FindBehavior(chapterUI.Target, route.SourceGuid);
      IEffect targetBehavior = BuilderUIUtility.FindBehavior(chapterUI.Target, route.TargetEffectGuid) as IEffect;
      if (sourceBehavior == null || targetBehavior == null)
        return false;

      output = ResolveOutputConnection(sourceBehavior, route.SourceAssetType, route.SourceOutputIndex);
      input = targetBehavior.GetBindableEffect().Input;
      return input != null && output != null;
    }

    /// <summary>
    /// Same lookup as TryResolveRouteConnections but at the behavior level, and it also requires
    /// the source to be an ICause.
    /// </summary>
    private bool TryResolveRouteBehaviors(
      ChapterUI chapterUI,
      RerouteRoute route,
      out ICause sourceBehavior,
      out IEffect targetBehavior)
    {
      sourceBehavior = null;
      targetBehavior = null;

      if (chapterUI == null || chapterUI.Target == null || route == null)
        return false;

      sourceBehavior = BuilderUIUtility.FindBehavior(chapterUI.Target, route.SourceGuid) as ICause;
      targetBehavior = BuilderUIUtility.FindBehavior(chapterUI.Target, route.TargetEffectGuid) as IEffect;
      return sourceBehavior != null && targetBehavior != null;
    }

    /// <summary>
    /// Repairs the chapter's route data in place before a build and collects messages about it.
    /// Routes are walked from the end so that RemoveAt does not shift entries still to be visited.
    /// </summary>
    private RerouteValidationReport ValidateRerouteData(ChapterUI chapterUI)
    {
      RerouteValidationReport report = new RerouteValidationReport();
      HashSet<RouteKey> routeKeys = new HashSet<RouteKey>();

      for (int routeIndex = chapterUI.RerouteRoutes.Count - 1; routeIndex >= 0; routeIndex--)
      {
        RerouteRoute route = chapterUI.RerouteRoutes[routeIndex];
        if (route == null)
        {
          chapterUI.RerouteRoutes.RemoveAt(routeIndex);
          report.AddRepair("Removed a null reroute chain.");
          continue;
        }

        RemoveInvalidRerouteReferences(chapterUI, route, report);

        if (route.RerouteGuids.Count == 0)
        {
          chapterUI.RerouteRoutes.RemoveAt(routeIndex);
          report.AddRepair($"Removed an empty reroute chain for {DescribeRoute(chapterUI, route)}.");
          continue;
        }

        // A Valid route is then checked for a duplicate key. Because the walk runs backward, the
        // later route in the list is kept, and an earlier route with the same key is reported as a
        // failure and removed.
        RerouteRouteValidationStatus status = ValidateOrRepairRouteConnection(chapterUI, route, report);
        if (status == RerouteRouteValidationStatus.Valid)
        {
          RouteKey key = RouteKey.FromRoute(route);
          if (routeKeys.Add(key))
            continue;

          report.AddFailure($"Duplicate reroute chain found for {DescribeRoute(chapterUI, route)}.");
        }

        // Deferred routes are left unchanged so a later rebuild can check them once their
        // behaviors and sockets resolve. Invalid and duplicate routes are removed along with their
        // reroute nodes.
        if (status != RerouteRouteValidationStatus.Deferred)
          RemoveRouteData(chapterUI, route);
      }

      // Runs after all routes are settled, so reroute entries that no remaining route references
      // are removed.
      RemoveOrphanedReroutes(chapterUI, report);
      return report;
    }

    /// <summary>
    /// Cleans one route's chain. It removes empty and repeated GUIDs, recreates missing reroute
    /// entries, and makes each node agree with the route's subgraph, which is read once before the
    /// loop.
    /// </summary>
    private void RemoveInvalidRerouteReferences(
      ChapterUI chapterUI,
      RerouteRoute route,
      RerouteValidationReport report)
    {
      HashSet<Guid> assignedGuids = new HashSet<Guid>();
      bool hasRouteSubGraph = TryGetRouteSubGraph(chapterUI, route, out SubGraph routeSubGraph);
      // Walking backward keeps the last copy of a repeated GUID: [A, B, A] becomes [B, A].
      for (int rerouteIndex = route.RerouteGuids.Count - 1; rerouteIndex >= 0; rerouteIndex--)
      {
        Guid rerouteGuid = route.RerouteGuids[rerouteIndex];
        if (rerouteGuid == Guid.Empty)
        {
          route.RerouteGuids.RemoveAt(rerouteIndex);
          report.AddRepair($"Removed an empty reroute node reference from {DescribeRoute(chapterUI, route)}.");
          continue;
        }

        if (!assignedGuids.Add(rerouteGuid))
        {
          route.RerouteGuids.RemoveAt(rerouteIndex);
          report.AddRepair($"Removed duplicate reroute node {rerouteGuid} from {DescribeRoute(chapterUI, route)}.");
          continue;
        }

        RerouteUI rerouteUI = chapterUI.GetReroute(rerouteGuid);
        if (rerouteUI == null)
        {
          // A missing entry is recreated rather than dropped and given the route's subgraph, which
          // may be null. No position is stored for it here.
          chapterUI.Reroutes.Add(new RerouteUI
          {
            Guid = rerouteGuid,
            Chapter = chapterUI,
            SubGraph = routeSubGraph
          });
          report.AddRepair($"Recreated missing reroute node {rerouteGuid} for {DescribeRoute(chapterUI, route)}.");
          continue;
        }

        // A node with no subgraph takes the route's subgraph. A node in a different subgraph is
        // taken out of the chain, and RemoveOrphanedReroutes later deletes its entry if no other
        // chain uses it.
        if (hasRouteSubGraph && !IsSameSubGraph(rerouteUI.SubGraph, routeSubGraph))
        {
          if (rerouteUI.SubGraph == null && routeSubGraph != null)
          {
            rerouteUI.SubGraph = routeSubGraph;
            report.AddRepair($"Repaired missing subgraph on reroute node {rerouteGuid} for {DescribeRoute(chapterUI, route)}.");
            continue;
          }

          route.RerouteGuids.RemoveAt(rerouteIndex);
          report.AddRepair($"Removed cross-subgraph reroute node {rerouteGuid} from {DescribeRoute(chapterUI, route)}.");
        }
      }
    }

    /// <summary>
    /// Finds the subgraph a route lives in: that of the first chain node with one, or else the
    /// subgraph shared by its source and target behaviors. A non-empty chain with neither still
    /// succeeds with a null subgraph, which IsSameSubGraph matches only against null.
    /// </summary>
    private static bool TryGetRouteSubGraph(ChapterUI chapterUI, RerouteRoute route, out SubGraph subGraph)
    {
      subGraph = null;

      if (chapterUI == null || route == null)
        return false;

      foreach (Guid rerouteGuid in route.RerouteGuids)
      {
        RerouteUI rerouteUI = chapterUI.GetReroute(rerouteGuid);
        if (rerouteUI?.SubGraph == null)
          continue;

        subGraph = rerouteUI.SubGraph;
        return true;
      }

      if (TryInferRouteSubGraphFromBehaviors(chapterUI, route, out subGraph))
        return true;

      return route.RerouteGuids.Count > 0;
    }

    /// <summary>
    /// Matches source and target by GUID against the chapter's behavior entries. If the two are in
    /// different subgraphs, no subgraph is inferred.
    /// </summary>
    private static bool TryInferRouteSubGraphFromBehaviors(
      ChapterUI chapterUI,
      RerouteRoute route,
      out SubGraph subGraph)
    {
      subGraph = null;

      BehaviorUI sourceBehavior = chapterUI.Behaviors.FirstOrDefault(behaviorUI =>
        behaviorUI != null && behaviorUI.Guid == route.SourceGuid);
      BehaviorUI targetBehavior = chapterUI.Behaviors.FirstOrDefault(behaviorUI =>
        behaviorUI != null && behaviorUI.Guid == route.TargetEffectGuid);

      if (sourceBehavior == null || targetBehavior == null)
        return false;

      if (!IsSameSubGraph(sourceBehavior.SubGraph, targetBehavior.SubGraph))
        return false;

      subGraph = sourceBehavior.SubGraph;
      return true;
    }

    /// <summary>
    /// True only when the route's subgraph resolves and equals the open one. A route with an empty
    /// chain and no matching behaviors is never in the open subgraph.
    /// </summary>
    private bool IsRouteInOpenSubGraph(ChapterUI chapterUI, RerouteRoute route)
    {
      if (!TryGetRouteSubGraph(chapterUI, route, out SubGraph routeSubGraph))
        return false;

      return IsSameSubGraph(routeSubGraph, _subGraphManager.OpenSubGraph);
    }

    /// <summary>
    /// Compares by GUID, so separate instances of the same subgraph match. Two nulls are equal; a
    /// null and a non-null are not.
    /// </summary>
    private static bool IsSameSubGraph(SubGraph a, SubGraph b)
    {
      if (a == null || b == null)
        return a == null && b == null;

      return a.Guid == b.Guid;
    }

    /// <summary>
    /// Returns Deferred when the source behavior, its output index or the UI sockets do not resolve
    /// yet. Returns Valid when the behavior-level link exists or can be registered, and Invalid
    /// otherwise. The asset type is corrected before sockets are resolved because
    /// ResolveOutputConnection chooses the connection list by that type.
    /// </summary>
    private RerouteRouteValidationStatus ValidateOrRepairRouteConnection(
      ChapterUI chapterUI,
      RerouteRoute route,
      RerouteValidationReport report)
    {
      if (!TryResolveRouteBehaviors(chapterUI, route, out ICause sourceBehavior, out IEffect targetBehavior))
      {
        report.AddDeferred($"Deferred reroute validation until routed behavior nodes resolve for {DescribeRoute(chapterUI, route)}.");
        return RerouteRouteValidationStatus.Deferred;
      }

      if (!IsOutputIndexValid(sourceBehavior, route.SourceOutputIndex))
      {
        report.AddDeferred($"Deferred reroute validation until output {route.SourceOutputIndex} resolves for {DescribeRoute(chapterUI, route)}.");
        return RerouteRouteValidationStatus.Deferred;
      }

      RepairSourceAssetType(chapterUI, route, sourceBehavior, report);

      if (!TryResolveRouteConnections(route, out IConnection _, out IConnection _))
      {
        report.AddDeferred($"Deferred reroute validation until UI sockets resolve for {DescribeRoute(chapterUI, route)}.");
        return RerouteRouteValidationStatus.Deferred;
      }

      if (HasBehaviorConnection(sourceBehavior, targetBehavior, route.SourceOutputIndex))
        return RerouteRouteValidationStatus.Valid;

      if (TryRepairBehaviorConnection(sourceBehavior, targetBehavior, route.SourceOutputIndex))
      {
        report.AddRepair($"Repaired missing behavior connection for {DescribeRoute(chapterUI, route)}.");
        return RerouteRouteValidationStatus.Valid;
      }

      report.AddFailure($"Could not repair missing behavior connection for {DescribeRoute(chapterUI, route)}.");
      return RerouteRouteValidationStatus.Invalid;
    }

    private void RepairSourceAssetType(
      ChapterUI chapterUI,
      RerouteRoute route,
      ICause sourceBehavior,
      RerouteValidationReport report)
    {
      // A source that also implements IEffect is recorded as Effect; any other ICause is recorded
      // as Cause.
      AssetType expectedSourceAssetType = sourceBehavior is IEffect
        ? AssetType.Effect
        : AssetType.Cause;
      if (route.SourceAssetType == expectedSourceAssetType)
        return;

      AssetType previousAssetType = route.SourceAssetType;
      route.SourceAssetType = expectedSourceAssetType;
      report.AddRepair($"Repaired reroute source asset type from {previousAssetType} to {expectedSourceAssetType} for {DescribeRoute(chapterUI, route)}.");
    }

    /// <summary>
    /// Range check on the source's outputs, shared by the deferral test and the link helpers.
    /// </summary>
    private static bool IsOutputIndexValid(ICause sourceBehavior, int outputIndex)
    {
      return sourceBehavior != null && outputIndex >= 0 && outputIndex < sourceBehavior.Outputs.Count;
    }

    private static bool HasBehaviorConnection(ICause sourceBehavior, IEffect targetBehavior, int outputIndex)
    {
      if (!IsOutputIndexValid(sourceBehavior, outputIndex) || targetBehavior == null)
        return false;

      return sourceBehavior.Outputs[outputIndex].Contains(targetBehavior);
    }

    /// <summary>
    /// Registers the target on the source output and then checks again, so a registration that does
    /// not take effect still reports failure.
    /// </summary>
    private static bool TryRepairBehaviorConnection(
      ICause sourceBehavior,
      IEffect targetBehavior,
      int outputIndex)
    {
      if (!IsOutputIndexValid(sourceBehavior, outputIndex) || targetBehavior == null)
        return false;

      sourceBehavior.Register(targetBehavior, outputIndex);
      return HasBehaviorConnection(sourceBehavior, targetBehavior, outputIndex);
    }

    /// <summary>
    /// Gathers every GUID referenced by any route, then removes reroute entries that are null or
    /// unreferenced, together with their stored positions.
    /// </summary>
    private void RemoveOrphanedReroutes(ChapterUI chapterUI, RerouteValidationReport report)
    {
      HashSet<Guid> referencedGuids = new HashSet<Guid>();
      foreach (RerouteRoute route in chapterUI.RerouteRoutes)
      {
        if (route == null)
          continue;

        foreach (Guid rerouteGuid in route.RerouteGuids)
          referencedGuids.Add(rerouteGuid);
      }

      for (int rerouteIndex = chapterUI.Reroutes.Count - 1; rerouteIndex >= 0; rerouteIndex--)
      {
        RerouteUI rerouteUI = chapterUI.Reroutes[rerouteIndex];
        if (rerouteUI == null)
        {
          chapterUI.Reroutes.RemoveAt(rerouteIndex);
          report.AddRepair("Removed a null reroute node.");
          continue;
        }

        if (!referencedGuids.Contains(rerouteUI.Guid))
        {
          Singleton<UIData>.Instance.Positions.Values.Remove(rerouteUI.Guid);
          chapterUI.Reroutes.RemoveAt(rerouteIndex);
          report.AddRepair($"Removed orphaned reroute node {rerouteUI.Guid}.");
        }
      }
    }

    /// <summary>
    /// Builds a log line such as "Name (guid) output 2 -&gt; Name (guid); reroutes: g1, g2".
    /// Behaviors that cannot be found are shown as bare GUIDs.
    /// </summary>
    private string DescribeRoute(ChapterUI chapterUI, RerouteRoute route)
    {
      if (route == null)
        return "unknown route";

      string sourceDescription = route.SourceGuid.ToString();
      string targetDescription = route.TargetEffectGuid.ToString();
      if (chapterUI != null && chapterUI.Target != null)
      {
        IBehavior sourceBehavior = BuilderUIUtility.FindBehavior(chapterUI.Target, route.SourceGuid);
        if (sourceBehavior != null)
          sourceDescription = $"{sourceBehavior.Name} ({sourceBehavior.GuidInstance})";

        IBehavior targetBehavior = BuilderUIUtility.FindBehavior(chapterUI.Target, route.TargetEffectGuid);
        if (targetBehavior != null)
          targetDescription = $"{targetBehavior.Name} ({targetBehavior.GuidInstance})";
      }

      return $"{sourceDescription} output {route.SourceOutputIndex} -> {targetDescription}; reroutes: {string.Join(", ", route.RerouteGuids)}";
    }

    /// <summary>
    /// Only failures are shown, as an error log and, when a dialog manager exists, as an
    /// auto-closing toast. Repairs and deferrals stay in the report.
    /// </summary>
    private static void ReportRerouteValidation(RerouteValidationReport report)
    {
      if (report == null || report.Failures.Count == 0)
        return;

      Debug.LogError($"Invalid Behavior Graph reroute chains were removed after repair failed:\n{string.Join("\n", report.Failures)}");

      if (ModalDialogManager.Instance == null)
        return;

      ModalDialogManager.Instance.ShowDialog(
        "Invalid Reroute Chain Removed",
        "One or more reroute chains could not be repaired and were removed. See the console for the behavior and reroute node GUIDs.",
        null,
        "Toast",
        true,
        null,
        ModalDialogManager.DefaultTimeToAutoCloseIfEnabled);
    }

    /// <summary>
    /// Chooses the cause or effect connection list by the stored asset type. Returns null when the
    /// behavior does not implement the matching interface or the index is out of range.
    /// </summary>
    private static IConnection ResolveOutputConnection(
      IBehavior sourceBehavior,
      AssetType sourceAssetType,
      int outputIndex)
    {
      IBindableListRO<IConnection> connections = sourceAssetType switch
      {
        AssetType.Cause when sourceBehavior is ICause cause => cause.GetBindableCause().Connections,
        AssetType.Effect when sourceBehavior is IEffect effect => effect.GetBindableEffect().Connections,
        _ => null,
      };

      if (connections == null || outputIndex < 0 || outputIndex >= connections.Count)
        return null;

      return connections[outputIndex];
    }

    /// <summary>
    /// Removes the route from the chapter together with every reroute entry in its chain and their
    /// stored positions. Null reroute entries are removed in the same sweep.
    /// </summary>
    private void RemoveRouteData(ChapterUI chapterUI, RerouteRoute route)
    {
      HashSet<Guid> rerouteGuids = new HashSet<Guid>(route.RerouteGuids);
      chapterUI.RerouteRoutes.Remove(route);

      for (int index = chapterUI.Reroutes.Count - 1; index >= 0; index--)
      {
        RerouteUI reroute = chapterUI.Reroutes[index];
        if (reroute != null && !rerouteGuids.Contains(reroute.Guid))
          continue;

        if (reroute != null)
          Singleton<UIData>.Instance.Positions.Values.Remove(reroute.Guid);

        chapterUI.Reroutes.RemoveAt(index);
      }
    }

    /// <summary>
    /// Converts the pointer position into the node parent's local space, which is the space
    /// InsertReroute stores new positions in.
    /// </summary>
    private Vector2 GetClickPoint(PointerEventData eventData)
    {
      return UIHelper.ScreenPointToPointInParentSpace(_assetCreator.NodeParent as RectTransform, _canvas, eventData);
    }

    /// <summary>
    /// One noodle in a route's chain: the route, the chain index a node inserted on this noodle
    /// would take, and the two anchors it was built between. A drag uses the anchors to keep the
    /// undragged end in place.
    /// </summary>
    private readonly struct RoutedSegment
    {
      public readonly RerouteRoute Route;
      public readonly int InsertIndex;
      public readonly INotifyRectTransformChanged Source;
      public readonly INotifyRectTransformChanged Destination;

      public RoutedSegment(
        RerouteRoute route,
        int insertIndex,
        INotifyRectTransformChanged source,
        INotifyRectTransformChanged destination)
      {
        Route = route;
        InsertIndex = insertIndex;
        Source = source;
        Destination = destination;
      }
    }

    /// <summary>
    /// Collects validation messages in three lists; ReportRerouteValidation reads only Failures.
    /// </summary>
    private sealed class RerouteValidationReport
    {
      private readonly List<string> _repairs = new List<string>();
      private readonly List<string> _deferred = new List<string>();
      private readonly List<string> _failures = new List<string>();

      public IReadOnlyList<string> Repairs => _repairs;
      public IReadOnlyList<string> Deferred => _deferred;
      public IReadOnlyList<string> Failures => _failures;

      public void AddRepair(string message)
      {
        _repairs.Add(message);
      }

      public void AddDeferred(string message)
      {
        _deferred.Add(message);
      }

      public void AddFailure(string message)
      {
        _failures.Add(message);
      }
    }

    /// <summary>
    /// Identifies a route by value. Default struct equality compares all four fields, and the
    /// duplicate check's HashSet in ValidateRerouteData depends on that.
    /// </summary>
    private readonly struct RouteKey
    {
      public readonly Guid SourceGuid;
      public readonly int SourceOutputIndex;
      public readonly AssetType SourceAssetType;
      public readonly Guid TargetEffectGuid;

      public RouteKey(
        Guid sourceGuid,
        int sourceOutputIndex,
        AssetType sourceAssetType,
        Guid targetEffectGuid)
      {
        SourceGuid = sourceGuid;
        SourceOutputIndex = sourceOutputIndex;
        SourceAssetType = sourceAssetType;
        TargetEffectGuid = targetEffectGuid;
      }

      /// <summary>
      /// Copies the four key fields; the reroute chain is not part of the key.
      /// </summary>
      public static RouteKey FromRoute(RerouteRoute route)
      {
        return new RouteKey(
          route.SourceGuid,
          route.SourceOutputIndex,
          route.SourceAssetType,
          route.TargetEffectGuid);
      }

      /// <summary>
      /// Creates a route with this key and an empty chain; it is not added to any chapter here.
      /// </summary>
      public RerouteRoute ToRoute()
      {
        return new RerouteRoute
        {
          SourceGuid = SourceGuid,
          SourceOutputIndex = SourceOutputIndex,
          SourceAssetType = SourceAssetType,
          TargetEffectGuid = TargetEffectGuid
        };
      }
    }

    /// <summary>
    /// Undo command that swaps the chapter's complete reroute and route lists between two
    /// snapshots.
    /// </summary>
    private sealed class RerouteDataCommand : ICommand
    {
      private readonly ChapterUI _chapterUI;
      private readonly RerouteDataSnapshot _previous;
      private readonly RerouteDataSnapshot _current;
      /// <summary>
      /// Union of the reroute GUIDs in both snapshots, so that applying either side clears
      /// positions for nodes found only in the other. For example, inserting N into chain [A] gives
      /// {A, N}; undo removes N's position and restores A's from the before snapshot.
      /// </summary>
      private readonly HashSet<Guid> _affectedPositionGuids;

      public RerouteDataCommand(
        ChapterUI chapterUI,
        RerouteDataSnapshot previous,
        RerouteDataSnapshot current)
      {
        _chapterUI = chapterUI;
        _previous = previous;
        _current = current;

        _affectedPositionGuids = new HashSet<Guid>(_previous.AffectedPositionGuids);
        foreach (Guid positionGuid in _current.AffectedPositionGuids)
          _affectedPositionGuids.Add(positionGuid);
      }

      public void Do()
      {
        _current.Apply(_chapterUI, _affectedPositionGuids);
      }

      public void Undo()
      {
        _previous.Apply(_chapterUI, _affectedPositionGuids);
      }
    }

    /// <summary>
    /// Result of checking one route: Deferred routes are kept unchanged, and Invalid routes are
    /// removed.
    /// </summary>
    private enum RerouteRouteValidationStatus
    {
      Valid,
      Deferred,
      Invalid
    }

    /// <summary>
    /// Record of a chapter's reroute entries, routes and the stored positions of those reroutes,
    /// each item taken through its ShallowCopy.
    /// </summary>
    private sealed class RerouteDataSnapshot
    {
      private readonly List<RerouteUI> _reroutes;
      private readonly List<RerouteRoute> _routes;
      private readonly Dictionary<Guid, Vector2> _positions;
      private readonly HashSet<Guid> _affectedPositionGuids;

      public IReadOnlyCollection<Guid> AffectedPositionGuids => _affectedPositionGuids;

      private RerouteDataSnapshot(
        List<RerouteUI> reroutes,
        List<RerouteRoute> routes,
        Dictionary<Guid, Vector2> positions,
        HashSet<Guid> affectedPositionGuids)
      {
        _reroutes = reroutes;
        _routes = routes;
        _positions = positions;
        _affectedPositionGuids = affectedPositionGuids;
      }

      /// <summary>
      /// Null entries are skipped, so applying a snapshot also drops them from the chapter.
      /// </summary>
      public static RerouteDataSnapshot Capture(ChapterUI chapterUI)
      {
        var reroutes = chapterUI.Reroutes
          .Where(reroute => reroute != null)
          .Select(reroute => reroute.ShallowCopy())
          .ToList();

        var routes = chapterUI.RerouteRoutes
          .Where(route => route != null)
          .Select(route => route.ShallowCopy())
          .ToList();

        var affectedPositionGuids = new HashSet<Guid>(reroutes.Select(reroute => reroute.Guid));
        var positions = new Dictionary<Guid, Vector2>();
        foreach (Guid guid in affectedPositionGuids)
        {
          if (Singleton<UIData>.Instance.Positions.Values.TryGetValue(guid, out Vector2 position))
            positions[guid] = position;
        }

        return new RerouteDataSnapshot(reroutes, routes, positions, affectedPositionGuids);
      }

      /// <summary>
      /// Replaces the chapter's reroutes and routes with new ShallowCopy results, so the snapshot's
      /// own items never enter the live lists, and then restores positions.
      /// </summary>
      public void Apply(ChapterUI chapterUI, IEnumerable<Guid> affectedPositionGuids)
      {
        // Positions are cleared first so that a node missing from this snapshot keeps no old
        // position.
        foreach (Guid guid in affectedPositionGuids)
          Singleton<UIData>.Instance.Positions.Values.Remove(guid);

        chapterUI.Reroutes.Clear();
        foreach (RerouteUI reroute in _reroutes)
        {
          RerouteUI copy = reroute.ShallowCopy();
          // Each copy is pointed at the chapter being applied to.
          copy.Chapter = chapterUI;
          chapterUI.Reroutes.Add(copy);
        }

        chapterUI.RerouteRoutes.Clear();
        foreach (RerouteRoute route in _routes)
          chapterUI.RerouteRoutes.Add(route.ShallowCopy());

        foreach (KeyValuePair<Guid, Vector2> pair in _positions)
          Singleton<UIData>.Instance.Positions.Values[pair.Key] = pair.Value;

        // Rebuilds visuals when a manager is enabled; with none, only the data changes.
        if (Instance)
          Instance.RefreshAfterDataChanged();
      }
    }
  }
}
