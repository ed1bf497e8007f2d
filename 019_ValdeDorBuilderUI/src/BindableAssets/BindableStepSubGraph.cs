/*
 * Shows a sub graph as a node with two output sockets, OnEnter and OnExit, whose links to effect
 * inputs are rebuilt from the chapter's step-boundary definitions. Bind sets the target, creates
 * the sockets and polls. Each poll reconciles both outputs: it adds the missing two-way links to
 * the effects the definitions name, then drops links those definitions no longer name. Unbind
 * clears and removes the sockets.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ValdeDor.Common.Architecture.Entities;
using ValdeDor.Common.Utilities.UI.Binding;

namespace ValdeDor.Builder.UI.BindableAssets
{
    /// <summary>
    /// Step sub graph IConnectable that represents transitions at step boundaries.
    /// Has 2 outputs (OnEnter and OnExit) connected to effects.
    /// </summary>
    public sealed class BindableStepSubGraph : IConnectable, IPoll
    {
        public SubGraph Target { get; private set; }

        private readonly BindableList<Connection> _connections = new();

        public Guid Guid => Target?.Guid ?? Guid.Empty;

        public string Label => Target?.Name ?? string.Empty;

        /// <summary>
        /// Reported as Cause while its sockets are typed Effect; both flags decide which sockets
        /// pass Connection.IsValidConnection.
        /// </summary>
        public AssetType AssetType => AssetType.Cause;

        /// <summary>
        /// Connections: index 0 = OnEnter output, index 1 = OnExit output.
        /// </summary>
        public IBindableListRO<IConnection> Connections => _connections;

        public bool IsBound => Target != null;

        public const int OUTPUT_INDEX_ENTER = 0;
        public const int OUTPUT_INDEX_EXIT = 1;

        public IReadOnlyList<string> OutputLabels { get; } = new[] { "OnEnter", "OnExit" };

        public void Bind(SubGraph subGraph)
        {
            Unbind();

            if (subGraph == null)
                return;

            Target = subGraph;
            EnsureConnectionsCreated();
            Poll();
        }

        public void Unbind()
        {
            if (!IsBound)
                return;

            // Each socket's link list is emptied before the sockets themselves are dropped, so
            // Bind starts from fresh sockets.
            for (int i = _connections.Count - 1; i >= 0; i--)
                _connections[i].Clear();

            _connections.Clear();
            Target = null;
        }

        public void Poll()
        {
            if (!IsBound)
                return;

            EnsureConnectionsCreated();
            SyncOutput(OUTPUT_INDEX_ENTER);
            SyncOutput(OUTPUT_INDEX_EXIT);
        }

        /// <summary>
        /// Ensures sub-graph has exactly 2 output connections.
        /// </summary>
        private void EnsureConnectionsCreated()
        {
            // Trims or pads to exactly two sockets so OUTPUT_INDEX_ENTER and OUTPUT_INDEX_EXIT are
            // always valid indexes; extra sockets are cleared before removal.
            while (_connections.Count < 2)
                _connections.Add(new Connection(this, AssetType.Effect, isInput: false));

            while (_connections.Count > 2)
            {
                _connections[_connections.Count - 1].Clear();
                _connections.RemoveAt(_connections.Count - 1);
            }
        }

        /// <summary>
        /// Syncs outputs from a step boundary connection definition.
        /// </summary>
        private void SyncOutput(int outputIndex)
        {
            // Without a chapter there are no definitions, so the existing links are kept as they
            // are.
            if (Target?.Chapter == null)
                return;

            var connection = _connections[outputIndex];
            // Despite its name, this holds the effect input sockets this output should end up
            // linked to.
            var targetEffectGuids = new HashSet<IConnection>();

            // Get effects connected by step boundary definition
            foreach (var definition in Target.Chapter.GetStepBoundaryConnections(Target.Guid, outputIndex))
            {
                // Definitions whose EffectGuid matches no chapter behavior, or a behavior that is
                // not an effect, are skipped.
                var behaviorUI = Target.Chapter.Behaviors.FirstOrDefault(b => b.Guid == definition.EffectGuid);
                if (behaviorUI?.Target is IEffect effect)
                {
                    var bindableEffect = NodeGraph.UILists.GetBindableEffect(effect);
                    if (bindableEffect?.Input != null)
                    {
                        targetEffectGuids.Add(bindableEffect.Input);
                        // The Contains checks keep repeated polls from adding the same link twice
                        // on either side.
                        if (!connection.Contains(bindableEffect.Input))
                            connection.Add(bindableEffect.Input);
                        if (!bindableEffect.Input.Contains(connection))
                            bindableEffect.Input.Add(connection);
                    }
                }
            }

            // Remove connections that are no longer in the definition
            for (int i = connection.Count - 1; i >= 0; i--)
            {
                // Walks backwards so removing an entry does not skip the next one; the reverse
                // link on the effect side is removed too.
                if (connection[i] is Connection c && !targetEffectGuids.Contains(c))
                {
                    connection.Remove(c);
                    if (c.Contains(connection))
                        c.Remove(connection);
                }
            }
        }
    }
}
