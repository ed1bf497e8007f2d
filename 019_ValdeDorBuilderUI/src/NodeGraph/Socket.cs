/*
 * Socket binds to one IConnection and draws a pooled Noodle between its own PositionNotifier and
 * the socket of each connection it holds. Two static maps tie the sockets together: one maps each
 * bound connection to its socket, and the other maps each drawn noodle to its (input, output)
 * socket pair and back. Dragging out of a socket shows a temporary noodle that follows the
 * pointer, and dropping it on another socket asks UIManager to connect the two. Dragging one end
 * of an existing noodle either reattaches it or requests a disconnection, followed by a possible
 * reconnection to the socket under the pointer. The static initiator and receiver fields carry the
 * drag's state between the handlers of different sockets.
 */
using ValdeDor.Builder.UI.BindableAssets;
using ValdeDor.Common.Utilities;
using ValdeDor.Common.Utilities.UI;
using ValdeDor.Common.Utilities.UI.Binding;
using ValdeDor.Common.Utilities.UI.Layout;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.EventSystems;

namespace ValdeDor.Builder.UI.NodeGraph
{
    /// <summary>
    /// Init takes HoverEffect and PositionNotifier from this GameObject, and these attributes make
    /// sure both exist. The PositionNotifier is the anchor that noodle ends attach to.
    /// </summary>
    [RequireComponent(typeof(HoverEffect))]
    [RequireComponent(typeof(PositionNotifier))]
    [RequireComponent(typeof(RectTransform))]
    public class Socket : UIBehaviour, IBind<IConnection>, IRectTransform, IPointerEnterHandler, IPointerExitHandler, IBeginDragHandler, IDragHandler, IEndDragHandler, IDropHandler
    {
        /// <summary>
        /// Null means unbound, and most handlers return early in that case.
        /// </summary>
        public IConnection Target { get; private set; }
        /// <summary>
        /// Must be set before Bind or a drag, because both call Get on it.
        /// </summary>
        public IGetReleaseComponent<Noodle> NoodleSource { get; set; }
        /// <summary>
        /// Pool for the point that follows the pointer while a drag is in progress.
        /// </summary>
        public IGetReleaseComponent<PositionNotifier> PositionNotifierSource { get; set; }

        /// <summary>
        /// Pointer buttons outside this list are ignored by every drag and drop handler.
        /// </summary>
        [SerializeField]
        private List<PointerEventData.InputButton> dragButtons = new List<PointerEventData.InputButton>() { PointerEventData.InputButton.Left };

        public RectTransform RT => transform as RectTransform;

        public bool IsInput => Target.IsInput;

        /// <summary>
        /// Each connection maps to one socket. On a duplicate, Bind logs an error and keeps the
        /// first entry.
        /// </summary>
        private static readonly Dictionary<IConnection, Socket> sockets = new Dictionary<IConnection, Socket>();
        /// <summary>
        /// Lookups on Reverse by socket pair keep at most one noodle per (input, output) pair.
        /// </summary>
        private static readonly BiDictionary<Noodle, (Socket input, Socket output)> noodlesToSockets = new BiDictionary<Noodle, (Socket input, Socket output)>();

        private HoverEffect hoverEffect;
        private PositionNotifier positionNotifier;

        private Canvas canvas;

        private bool isInitialized = false;

        /// <summary>
        /// Temporary noodle for a drag out of a socket. It is not in noodlesToSockets.
        /// </summary>
        private static Noodle dragNoodle;
        private static PositionNotifier dragPosition;
        /// <summary>
        /// Socket at the fixed end of the drag. OnBeginDrag or InitNoodleDrag sets it, and it is
        /// cleared when the drag ends.
        /// </summary>
        private static Socket initiator;
        /// <summary>
        /// Socket under the pointer. OnPointerEnter sets it and OnPointerExit clears it.
        /// </summary>
        private static Socket receiver;
        private static bool isDraggingNoodle = false;
        /// <summary>
        /// If any handler returns true, the noodle for that pair is hidden while the connection
        /// stays in place.
        /// </summary>
        public static event Func<IConnection, IConnection, bool> ShouldSuppressNoodle;
        /// <summary>
        /// Raised with this socket's connection and the one being removed, before the noodle for
        /// that pair is taken down.
        /// </summary>
        public static event Action<IConnection, IConnection> ConnectionRemoving;

        /// <summary>
        /// Caches components lazily. Both Bind and Anchor call this, so it must be safe to run more
        /// than once.
        /// </summary>
        private void Init()
        {
            if (isInitialized)
                return;

            canvas = GetComponentInParent<Canvas>();
            positionNotifier = GetComponent<PositionNotifier>();
            hoverEffect = GetComponent<HoverEffect>();

            isInitialized = true;
        }

        public void Bind(IConnection target)
        {
            // Rebinding first drops the old connection's noodles and event handlers.
            Unbind();

            if (target == null)
                return;

            Init();

            Target = target;
            // If this fails, the socket still subscribes and draws noodles, but other sockets will
            // not find it through the map.
            if (!sockets.TryAdd(Target, this))
                LogUtility.LogError("An item with the same key has already been added.");
            Target.Added += AddNoodle;
            Target.Removing += RemoveNoodle;

            // A connection whose other socket is not yet registered gets no noodle here. That
            // socket can draw it later when it binds, if its own list holds this connection.
            foreach (var connection in Target)
                AddNoodle(connection);
        }

        public void Unbind()
        {
            if (Target == null) return;

            // Only the noodles are removed. The connections themselves stay in Target.
            for (int i = Target.Count - 1; i >= 0; i--)
                RemoveNoodle(Target[i]);

            Target.Removing -= RemoveNoodle;
            Target.Added -= AddNoodle;
            // Unregisters this socket so that other sockets' lookups no longer find it.
            sockets.Remove(Target);
            Target = null;
        }

        public void OnBeginDrag(PointerEventData eventData)
        {
            if (!dragButtons.Contains(eventData.button)) return;
            if (Target == null) return;

            // Other sockets' IsValidHover and OnDrop read initiator, which is set here.
            initiator = this;
            dragNoodle = NoodleSource.Get();
            dragPosition = PositionNotifierSource.Get();
            // Noodles run from source (output) to destination (input). When dragging from an input
            // socket, the pointer end is therefore the source.
            if (IsInput)
                dragNoodle.Init(dragPosition, positionNotifier);
            else
                dragNoodle.Init(positionNotifier, dragPosition);
        }

        public void OnDrag(PointerEventData eventData)
        {
            if (!dragButtons.Contains(eventData.button)) return;
            if (Target == null) return;

            // Noodle hover effects stay off for the whole drag, and OnEndDrag turns them back on.
            Noodle.IsHoverAllowed = false;

            var position = UIHelper.ScreenPointToPointInParentSpace(dragPosition.RT, canvas, eventData);
            UIHelper.Move(dragPosition.RT, position);
            dragPosition.CheckPosition();
        }

        /// <summary>
        /// Runs on the socket under the pointer, and pairs it with the static initiator.
        /// </summary>
        public void OnDrop(PointerEventData eventData)
        {
            if (!dragButtons.Contains(eventData.button)) return;
            if (Target == null) return;
            if (initiator == null) return;
            if (initiator.Target == null) return;

            // ConnectionRequested is non-null on both ends only during the RequestConnection call.
            initiator.Target.ConnectionRequested = Target;
            Target.ConnectionRequested = initiator.Target;

            // No IsValidConnection check is made here, unlike the hover highlight.
            UIManager.RequestConnection(initiator.Target, Target);

            initiator.Target.ConnectionRequested = null;
            Target.ConnectionRequested = null;
        }

        /// <summary>
        /// Unity's event system calls OnDrop on the target before this, so initiator is still set
        /// when OnDrop runs.
        /// </summary>
        public void OnEndDrag(PointerEventData eventData)
        {
            if (!dragButtons.Contains(eventData.button)) return;
            if (Target == null) return;

            // Detaches both ends before release, so the pooled noodle keeps no anchor from this
            // socket.
            dragNoodle.Init(null, null);
            NoodleSource.Release(dragNoodle);
            PositionNotifierSource.Release(dragPosition);
            initiator = null;
            Noodle.IsHoverAllowed = true;
        }

        public void OnPointerEnter(PointerEventData eventData)
        {
            if (Target == null) return;

            receiver = this;
            hoverEffect.IsHovering = IsValidHover();
        }

        /// <summary>
        /// With no drag in progress, any bound receiver highlights. Dragging from socket A and
        /// hovering A gives false. Hovering B gives the result of
        /// A.Target.IsValidConnection(B.Target).
        /// </summary>
        private static bool IsValidHover()
        {
            if (!receiver || receiver.Target == null)
                return false;

            if (!initiator)
                return true;

            if (initiator.Target == null)
                return false;

            if (initiator == receiver)
                return false;

            return initiator.Target.IsValidConnection(receiver.Target);
        }

        public void OnPointerExit(PointerEventData eventData)
        {
            if (Target == null) return;

            hoverEffect.IsHovering = false;
            receiver = null;
        }

        private void AddNoodle(object sender, BindableListEventArgs e)
        {
            AddNoodle(e.GetElement<IConnection>());
        }

        private void RemoveNoodle(object sender, BindableListEventArgs e)
        {
            var disconnected = e.GetElement<IConnection>();
            // Listeners see the removal while the noodle is still drawn.
            ConnectionRemoving?.Invoke(Target, disconnected);
            RemoveNoodle(disconnected);
        }

        /// <summary>
        /// Skips the noodle if it is suppressed, if the other socket is unbound, or if the pair
        /// already has one. Both ends raising Added therefore still yield a single noodle.
        /// </summary>
        private void AddNoodle(IConnection connected)
        {
            if (IsNoodleSuppressed(Target, connected))
                return;

            if (!TryGetSockets(connected, out var input, out var output))
                return;
            if (noodlesToSockets.Reverse.ContainsKey((input, output)))
                return;

            var noodle = NoodleSource.Get();
            noodle.Init(output.positionNotifier, input.positionNotifier);
            noodlesToSockets.TryAdd(noodle, (input, output));
            // These are this socket's handlers. The static RemoveConnectionNoodle unhooks both
            // sockets' handlers, because either socket may have added the noodle.
            noodle.DragBegun += InitNoodleDrag;
            noodle.DragEnding += CompleteNoodleDrag;
        }

        private void RemoveNoodle(IConnection disconnected)
        {
            if (!TryGetSockets(disconnected, out var input, out var output))
                return;
            if (!noodlesToSockets.Reverse.ContainsKey((input, output)))
                return;

            var noodle = noodlesToSockets.Reverse[(input, output)];
            noodle.DragEnding -= CompleteNoodleDrag;
            noodle.DragBegun -= InitNoodleDrag;
            noodle.Init(null, null);
            noodlesToSockets.RemoveA(noodle);
            NoodleSource.Release(noodle);
        }

        /// <summary>
        /// Starts when the user drags one end of an existing noodle.
        /// </summary>
        private void InitNoodleDrag(object sender, PointerEventArgs e)
        {
            if (sender is not Noodle noodle) return;
            if (!TryGetSockets(noodle, out var input, out var output))
                return;

            // The initiator is the socket whose end stays attached. Dragging the source (output)
            // end makes the input socket the initiator, so hover checks test the other sockets
            // against that fixed end.
            initiator = noodle.DraggedPositionNotifier == noodle.Source ? input : output;
            dragPosition = PositionNotifierSource.Get();
            // Only the dragged end is replaced by the pointer-following point.
            if (noodle.DraggedPositionNotifier == noodle.Source)
                noodle.Init(dragPosition, noodle.Destination);
            else
                noodle.Init(noodle.Source, dragPosition);
            isDraggingNoodle = true;
        }

        private void CompleteNoodleDrag(object sender, PointerEventArgs e)
        {
            if (sender is not Noodle noodle) return;
            if (!TryGetSockets(noodle, out var input, out var output))
                return;

            // stayed is the socket whose end was dragged away. For example, if the input socket is
            // the initiator, stayed is the output socket.
            var stayed = initiator == output ? input : output;

            // Both branches detach the noodle and return the drag point to its pool.
            noodle.Init(null, null);
            PositionNotifierSource.Release(dragPosition);

            // Dropping back on the socket the end came from restores the original anchors.
            if (receiver == stayed)
            {
                noodle.Init(output.positionNotifier, input.positionNotifier);
            }
            else
            {
                // The noodle leaves the map before the disconnection. If the disconnection later
                // raises Removing, RemoveNoodle finds no entry and returns.
                RemoveConnectionNoodle(input, output);
                UIManager.RequestDisconnection(input.Target, output.Target);

                // Dropping on empty space or an invalid socket leaves the connection removed.
                if (receiver && receiver.Target != null && receiver.Target.IsValidConnection(initiator.Target))
                {
                    initiator.Target.ConnectionRequested = receiver.Target;
                    receiver.Target.ConnectionRequested = initiator.Target;

                    UIManager.RequestConnection(receiver.Target, initiator.Target);

                    initiator.Target.ConnectionRequested = null;
                    receiver.Target.ConnectionRequested = null;
                }
            }

            initiator = null;
            isDraggingNoodle = false;
        }

        /// <summary>
        /// Orders the pair by this socket's direction. If Target is an input, connected is treated
        /// as the output end. Returns false unless both ends have a registered socket.
        /// </summary>
        private bool TryGetSockets(IConnection connected, out Socket input, out Socket output)
        {
            input = null;
            output = null;
            var inConnection = Target.IsInput ? Target : connected;
            var outConnection = Target.IsInput ? connected : Target;
            if (!sockets.TryGetValue(inConnection, out input))
                return false;
            if (!sockets.TryGetValue(outConnection, out output))
                return false;

            return true;
        }

        private static bool TryGetSockets(Noodle noodle, out Socket input, out Socket output)
        {
            input = null;
            output = null;
            if (!noodlesToSockets.Forward.TryGetValue(noodle, out var sockets))
                return false;
            input = sockets.input;
            output = sockets.output;

            return true;
        }

        /// <summary>
        /// Gets the data object connection represented by the noodle.
        /// </summary>
        /// <param name="noodle">The noodle.</param>
        /// <param name="input">The target of the input socket of the noodle.</param>
        /// <param name="output">The target of the output socket of the noodle.</param>
        public static bool TryGetConnectionPair(Noodle noodle, out IConnection input, out IConnection output)
        {
            input = null;
            output = null;
            // Noodles that are not in the map, such as a drag noodle, fall back to matching their
            // ends against socket anchors.
            if (!TryGetSockets(noodle, out var inputSocket, out var outputSocket))
                return TryGetConnectionPairByAnchors(noodle, out input, out output);

            input = inputSocket.Target;
            output = outputSocket.Target;
            return input != null && output != null;
        }

        private static bool TryGetConnectionPairByAnchors(Noodle noodle, out IConnection input, out IConnection output)
        {
            input = null;
            output = null;
            if (!noodle)
                return false;

            // Scans every registered socket whose anchor matches either end of the noodle. If more
            // than one socket matches in the same direction, the last one wins.
            foreach (Socket socket in sockets.Values)
            {
                if (!socket)
                    continue;

                if (socket.Target == null)
                    continue;

                if (socket.Anchor != noodle.Source && socket.Anchor != noodle.Destination)
                    continue;

                if (socket.Target.IsInput)
                    input = socket.Target;
                else
                    output = socket.Target;
            }

            return input != null && output != null;
        }

        public static bool TryGetSocket(IConnection connection, out Socket socket)
        {
            return sockets.TryGetValue(connection, out socket);
        }

        public static void RemoveConnectionNoodle(IConnection a, IConnection b)
        {
            if (a == null || b == null)
                return;

            var inputConnection = a.IsInput ? a : b;
            var outputConnection = a.IsOutput ? a : b;
            if (!sockets.TryGetValue(inputConnection, out var input))
                return;
            if (!sockets.TryGetValue(outputConnection, out var output))
                return;

            // First removes the noodle for the registered socket pair. Then it sweeps for any
            // other noodles whose sockets target the same connections.
            RemoveConnectionNoodle(input, output);
            RemoveConnectionNoodlesByTargets(inputConnection, outputConnection);
        }

        private static void RemoveConnectionNoodlesByTargets(IConnection inputConnection, IConnection outputConnection)
        {
            // ToList takes a snapshot, because removals change the map during the loop.
            foreach (var pair in noodlesToSockets.Forward.ToList())
            {
                var (input, output) = pair.Value;
                // Unity's null check skips destroyed sockets.
                if (!input || !output)
                    continue;
                if (input.Target != inputConnection || output.Target != outputConnection)
                    continue;

                RemoveConnectionNoodle(input, output);
            }
        }

        private static void RemoveConnectionNoodle(Socket input, Socket output)
        {
            if (!input || !output)
                return;
            if (!noodlesToSockets.Reverse.ContainsKey((input, output)))
                return;

            var noodle = noodlesToSockets.Reverse[(input, output)];
            // Unhooks both sockets' handlers, because either socket may have subscribed them. The
            // noodle returns to the input socket's pool.
            noodle.DragEnding -= output.CompleteNoodleDrag;
            noodle.DragBegun -= output.InitNoodleDrag;
            noodle.DragEnding -= input.CompleteNoodleDrag;
            noodle.DragBegun -= input.InitNoodleDrag;
            noodle.Init(null, null);
            noodlesToSockets.RemoveA(noodle);
            input.NoodleSource.Release(noodle);
        }

        public static bool TryGetCurrentReceiver(out IConnection connection)
        {
            connection = null;

            if (!receiver)
                return false;
            if (receiver.Target == null)
                return false;

            connection = receiver.Target;
            return true;
        }

        public INotifyRectTransformChanged Anchor
        {
            get
            {
                // Calling Init lets anchor matching work before the socket has been bound.
                Init();
                return positionNotifier;
            }
        }

        /// <summary>
        /// Call this after the answers of ShouldSuppressNoodle handlers change, so noodles are
        /// shown or hidden to match.
        /// </summary>
        public static void RefreshConnectionNoodles()
        {
            // ToList gives a fixed list to iterate while noodles are added and removed.
            foreach (Socket socket in sockets.Values.Distinct().ToList())
                socket.RefreshBoundNoodles();
        }

        private void RefreshBoundNoodles()
        {
            if (Target == null)
                return;

            for (var i = 0; i < Target.Count; i++)
            {
                IConnection connected = Target[i];
                if (!TryGetSockets(connected, out var input, out var output))
                    continue;

                // A suppressed pair that has a noodle loses it, and an unsuppressed pair without
                // one gains it. Every other pair is left alone.
                bool hasNoodle = noodlesToSockets.Reverse.ContainsKey((input, output));
                bool shouldSuppress = IsNoodleSuppressed(Target, connected);
                if (shouldSuppress && hasNoodle)
                    RemoveNoodle(connected);
                else if (!shouldSuppress && !hasNoodle)
                    AddNoodle(connected);
            }
        }

        private static bool IsNoodleSuppressed(IConnection a, IConnection b)
        {
            if (ShouldSuppressNoodle == null)
                return false;

            // Each handler is called separately, because invoking a multicast Func returns only
            // the last handler's result.
            foreach (Func<IConnection, IConnection, bool> handler in ShouldSuppressNoodle.GetInvocationList())
            {
                if (handler(a, b))
                    return true;
            }

            return false;
        }
    }
}
