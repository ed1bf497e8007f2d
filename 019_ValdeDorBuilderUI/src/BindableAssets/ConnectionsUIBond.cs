/*
 * Keeps a node's output sockets in step with a nested observable collection of effect lists. Each
 * inner collection gets one output Connection, and each effect in it gets a two-way link between
 * that socket and the effect's input from UILists. The constructor subscribes to outer and inner
 * change events, and Dispose unsubscribes and removes sockets, so Dispose must run to detach. A
 * socket's index in connections is used as its inner collection's index in outputs.
 */
using System;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using ValdeDor.Builder.UI.NodeGraph;
using ValdeDor.Common.Architecture.Entities;
using ValdeDor.Common.Assets.Types.Sparks.Elements.Libraries.Modifiers;
using ValdeDor.Common.Assets.Types.Utilities;
using ValdeDor.Common.Utilities;
using ValdeDor.Common.Utilities.UI.Binding;

namespace ValdeDor.Builder.UI.BindableAssets
{
    public class ConnectionsUIBond : IDisposable
    {
        private readonly IConnectable owner;
        private readonly NestedReadOnlyObservableCollection<IEffect> outputs;
        private readonly BindableList<Connection> connections;
        /// <summary>
        /// When true, the owner's input socket is expected to be the last entry of connections, and
        /// outputs are inserted before it.
        /// </summary>
        private readonly bool hasInput;

        public ConnectionsUIBond(IConnectable owner, NestedReadOnlyObservableCollection<IEffect> outputs, BindableList<Connection> connections, bool hasInput)
        {
            this.owner = owner;
            this.outputs = outputs;
            this.connections = connections;
            this.hasInput = hasInput;
            InitSocketCollectionUI();
        }

        public void Dispose()
        {
            DeInitSocketCollectionUI();
        }

        private void InitSocketCollectionUI()
        {
            outputs.CollectionChanged += UpdateOutputCollectionUI;
            foreach (var output in outputs)
            {
                InitSocketUI(output);
            }
        }

        private void DeInitSocketCollectionUI()
        {
            outputs.CollectionChanged -= UpdateOutputCollectionUI;

            // Goes backwards so each RemoveAt by index still points at the right socket for the
            // earlier outputs.
            for (int outputId = outputs.Count - 1; outputId >= 0; outputId--)
            {
                DeInitSocketUI(outputs[outputId], outputId);
            }
        }

        private void UpdateOutputCollectionUI(object sender, NotifyCollectionChangedEventArgs e)
        {
            switch (e.Action)
            {
                case NotifyCollectionChangedAction.Add:
                    // Each Add or Remove event is handled as one inner collection, taken from the
                    // first item of the event.
                    InitSocketUI((ReadOnlyObservableCollection<IEffect>) e.NewItems[0]);
                    break;

                case NotifyCollectionChangedAction.Remove:
                    DeInitSocketUI((ReadOnlyObservableCollection<IEffect>) e.OldItems[0], e.OldStartingIndex);
                    break;

                case NotifyCollectionChangedAction.Replace:
                case NotifyCollectionChangedAction.Move:
                case NotifyCollectionChangedAction.Reset:
                    // These actions are logged as errors and leave the sockets unchanged; any
                    // other action throws.
                    LogUtility.LogError($"Action type {e.Action} not implemented.");
                    break;

                default:
                    throw new ArgumentOutOfRangeException();
            }
        }

        /// <summary>
        /// Listens to the inner collection, inserts its output socket, then links the effects it
        /// already holds.
        /// </summary>
        private void InitSocketUI(ReadOnlyObservableCollection<IEffect> output)
        {
            ((INotifyCollectionChanged)output).CollectionChanged += UpdateConnectionsUI;

            // Output - add
            var connection = new Connection(owner, AssetType.Effect, false);
            // Example with an input: connections [out0, input], Count 2, insert at 1 gives [out0,
            // out1, input]; without an input the socket is appended.
            var insertIndex = hasInput ? connections.Count - 1 : connections.Count; // Add output before the input (should be last) - could get a better ordering
            connections.Insert(insertIndex, connection);

            // Connection - init
            foreach (var effect in output)
            {
                ConnectSocketUI(output, effect);
            }
        }

        /// <summary>
        /// oldIndex must be the socket's position in connections; it is passed in instead of being
        /// looked up in outputs.
        /// </summary>
        private void DeInitSocketUI(ReadOnlyObservableCollection<IEffect> output, int oldIndex)
        {
            foreach (var effect in output)
            {
                DisconnectSocketUI(oldIndex, effect); // Since connecting is state dependent, because of rule outputs
            }

            // Output - remove
            connections.RemoveAt(oldIndex);

            ((INotifyCollectionChanged)output).CollectionChanged -= UpdateConnectionsUI;
        }

        private void UpdateConnectionsUI(object sender, NotifyCollectionChangedEventArgs e)
        {
            // Refresh chapter start errors when modifier connections change
            if (owner is BindableEffect bindableEffect &&
                bindableEffect.Target is ModifierStarted)
            {
                Builder.Utilities.BehaviorGraphValidation.RefreshChapterStartErrors(
                    ValdeDor.Common.Utilities.Singleton<AssetCache>.Instance.SelectedChapter);
            }

            // Sender is the inner collection that changed, which selects the output socket.
            switch (e.Action)
            {
                case NotifyCollectionChangedAction.Add:
                    ConnectSocketUI(sender as ReadOnlyObservableCollection<IEffect>, e.NewItems[0] as IEffect);
                    break;

                case NotifyCollectionChangedAction.Remove:
                    DisconnectSocketUI(sender as ReadOnlyObservableCollection<IEffect>, e.OldItems[0] as IEffect);
                    break;

                case NotifyCollectionChangedAction.Replace:
                case NotifyCollectionChangedAction.Move:
                case NotifyCollectionChangedAction.Reset:
                    LogUtility.LogError($"Action type {e.Action} not implemented.");
                    break;

                default:
                    throw new ArgumentOutOfRangeException();
            }
        }

        private void ConnectSocketUI(ReadOnlyObservableCollection<IEffect> output, IEffect effect)
        {
            // Relies on outputs and connections sharing indexes, with any input socket kept last.
            var outputId = outputs.IndexOf(output);
            var outputSocket = connections[outputId];
            var inputSocket = UILists.GetBindableEffect(effect).Input;

            // Both sides record the link, matching the two removals in DisconnectSocketUI.
            inputSocket.Add(outputSocket);
            outputSocket.Add(inputSocket);
        }

        private void DisconnectSocketUI(ReadOnlyObservableCollection<IEffect> output, IEffect effect)
        {
            var outputId = outputs.IndexOf(output);
            DisconnectSocketUI(outputId, effect);
        }

        private void DisconnectSocketUI(int outputId, IEffect effect)
        {
            var outputSocket = connections[outputId];
            var inputSocket = UILists.GetBindableEffect(effect).Input;

            inputSocket.Remove(outputSocket);
            outputSocket.Remove(inputSocket);
        }
    }
}
