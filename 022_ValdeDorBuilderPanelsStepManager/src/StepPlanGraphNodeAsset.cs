/*
 * Adapts a step-plan graph node or a step outcome into a connectable node-graph asset. Connections
 * are ordered inputs first, then outputs. A multi-input completion node gets one input per port id
 * and then one output. A legacy completion node gets only outputs: one per legacy outcome, or one
 * for AllMust. An outcome node gets a single input. The index helpers map a connection back to its
 * input or output position. ChangeInputCount and RemoveNode are callbacks set by the owner and
 * invoked from the node UI.
 */
using System;
using System.Collections.Generic;
using ValdeDor.Builder.UI.BindableAssets;
using ValdeDor.Common.Runtime.Steps;
using ValdeDor.Common.Utilities;
using ValdeDor.Common.Utilities.UI.Binding;
using UnityEngine;

namespace ValdeDor.Builder.Panels.StepManager
{
    public sealed class StepPlanGraphNodeAsset : IConnectable, IAsset
    {
        private readonly BindableList<Connection> _connections = new BindableList<Connection>();
        private readonly List<Guid> _inputPortIds = new List<Guid>();

        public Guid StepId { get; }
        public Guid Guid => NodeId;
        public Guid NodeId { get; }
        public Guid OutcomeId { get; }
        public StepPlanGraphNodeType NodeType { get; }
        public string Label { get; }
        public Color Color { get; }
        public AssetType AssetType { get; }
        /// <summary>
        /// The outcome check comes first, so an outcome always reads "Outcome" whatever its
        /// NodeType.
        /// </summary>
        public string TypeLabel => OutcomeId != Guid.Empty ? "Outcome" : NodeType == StepPlanGraphNodeType.MultiInputCompletion ? "All Inputs" : "Legacy Completion";
        public Common.Utilities.UI.Binding.IBindableListRO<IConnection> Connections => _connections;
        public IReadOnlyList<Guid> InputPortIds => _inputPortIds;
        public bool IsOutcome => OutcomeId != Guid.Empty;
        /// <summary>
        /// -1 marks an outcome as having no outputs. For other nodes, outputs begin after one slot
        /// per input port id.
        /// </summary>
        public int OutputStartIndex => IsOutcome ? -1 : _inputPortIds.Count;
        public Action<int> ChangeInputCount { get; set; }
        public Action RemoveNode { get; set; }

        public StepPlanGraphNodeAsset(Guid stepId, StepPlanGraphNode node, string label, IReadOnlyList<LegacyOutcomeData> legacyOutcomes)
        {
            StepId = stepId;
            // A null node yields an empty id, the multi-input type and no ports.
            NodeId = node?.NodeId ?? Guid.Empty;
            NodeType = node?.Type ?? StepPlanGraphNodeType.MultiInputCompletion;
            Label = label ?? string.Empty;
            Color = Color.white;
            AssetType = AssetType.CommonAsset;
            if (node?.InputPortIds != null) _inputPortIds.AddRange(node.InputPortIds);
            if (NodeType == StepPlanGraphNodeType.MultiInputCompletion)
            {
                // Inputs are added in port-id order, so connection i stands for _inputPortIds[i].
                foreach (var _ in _inputPortIds) _connections.Add(new Connection(this, AssetType.BehaviorNodeAssets, true));
                _connections.Add(new Connection(this, AssetType.CommonAsset, false));
            }
            else
            {
                var outputCount = legacyOutcomes?.Count ?? 0;
                // AllMust legacy completion has a single output, whatever the legacy outcome
                // count, as the runtime reads it.
                if (node?.LegacyCompletion?.CompletionMode == CompletionModes.AllMust) outputCount = 1;
                for (var i = 0; i < outputCount; i++) _connections.Add(new Connection(this, AssetType.CommonAsset, false));
            }
        }

        public StepPlanGraphNodeAsset(Guid stepId, StepOutcomeDefinition outcome)
        {
            StepId = stepId;
            OutcomeId = outcome?.OutcomeId ?? Guid.Empty;
            // NodeId equals OutcomeId, so Guid identifies the outcome itself.
            NodeId = OutcomeId;
            Label = outcome?.Label ?? string.Empty;
            Color = outcome?.Color ?? Color.white;
            NodeType = StepPlanGraphNodeType.MultiInputCompletion;
            AssetType = AssetType.CommonAsset;
            _connections.Add(new Connection(this, AssetType.BehaviorNodeAssets, true));
        }

        public int GetInputIndex(Guid portId) => _inputPortIds.IndexOf(portId);

        /// <summary>
        /// Searches only the first InputPortIds.Count connections, by reference. Outcome nodes have
        /// no port ids, so this always returns -1 for them.
        /// </summary>
        public int GetInputIndex(IConnection connection)
        {
            for (var i = 0; i < _inputPortIds.Count && i < _connections.Count; i++)
            {
                if (ReferenceEquals(_connections[i], connection))
                    return i;
            }
            return -1;
        }

        public int GetOutputIndex(IConnection connection)
        {
            // The i >= 0 condition ends the loop at once for outcomes. For other nodes the result
            // is relative: with 3 inputs, the connection at 3 returns 0.
            for (var i = OutputStartIndex; i >= 0 && i < _connections.Count; i++)
            {
                if (ReferenceEquals(_connections[i], connection))
                    return i - OutputStartIndex;
            }
            return -1;
        }
    }
}
