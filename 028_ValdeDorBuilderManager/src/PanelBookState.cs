/*
 * Keeps the saved panel organisation for three panel books: Config, Symbols and Entities, each
 * bound to its own item-order and group-state member keys. At assembly load, each instance
 * registers once with the book reader and writer. Prepare parses the two members into staged data
 * whose apply step swaps it into the live properties and whose revert step restores what apply
 * replaced. A legacy reader sets the properties directly instead. Two writers serialise the
 * current properties back under the same keys.
 */
using ValdeDor.Common.Assets.Loaders.Gameplay;
using ValdeDor.Common.Assets.Packages;
using ValdeDor.Common.Assets.Writers.Gameplay;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;

namespace ValdeDor.Builder.Manager {
    public sealed class PanelBookState {
        public static PanelBookState Config { get; } =
            new("UIConfigOrder.json", "UIConfigGroupState.json");
        public static PanelBookState Symbols { get; } =
            new("UIItemOrder.json", "UISymbolGroupState.json");
        public static PanelBookState Entities { get; } =
            new("UIEntitiesOrder.json", "UIEntitiesGroupState.json");

        private System.IDisposable _registration;

        public string OrderMember { get; }
        public string GroupMember { get; }
        public bool IsBookLoading { get; set; }

        public Dictionary<Guid, List<Guid>> ItemOrder { get; set; } = new();
        public Dictionary<string, bool> GroupStates { get; set; }
            = new(StringComparer.OrdinalIgnoreCase);
        public event Action BeforeWrite;

        private PanelBookState(string orderMember, string groupMember) {
            OrderMember = orderMember;
            GroupMember = groupMember;
        }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterAssembliesLoaded)]
        public static void EnsureInitialized() {
            Config.Register();
            Symbols.Register();
            Entities.Register();
        }

        private void Register() {
            // Repeated calls return here, so readers and writers are never registered a second
            // time.
            if (_registration != null) return;
            _registration = BookReader.Instance.RegisterModule(new BookDataModule(
                key => key == OrderMember || key == GroupMember, Prepare));
            BookReader.Instance.RegisterReadMisc(ReadLegacyMember);
            BookWriter.Instance.RegisterWriteMisc(WriteOrder);
            BookWriter.Instance.RegisterWriteMisc(WriteGroups);
        }

        private void ReadLegacyMember(string key, string value) {
            if (key == OrderMember) {
                IsBookLoading = true;
                // A JSON "null" value yields an empty map rather than null.
                ItemOrder = JsonConvert.DeserializeObject<Dictionary<Guid, List<Guid>>>(value) ?? new();
            } else if (key == GroupMember) {
                var states = JsonConvert.DeserializeObject<Dictionary<string, bool>>(value);
                // The deserialised map uses the default comparer, so it is copied to keep
                // group-name lookups case-insensitive.
                GroupStates = states == null ? new(StringComparer.OrdinalIgnoreCase)
                    : new Dictionary<string, bool>(states, StringComparer.OrdinalIgnoreCase);
            }
        }

        public PreparedBookData Prepare(IReadOnlyDictionary<string, string> members) {
            // An absent member becomes an empty map. A present value of "null" deserialises to
            // null and is rejected below.
            var order = members.TryGetValue(OrderMember, out var orderValue)
                ? JsonConvert.DeserializeObject<Dictionary<Guid, List<Guid>>>(orderValue) : new();
            var groups = members.TryGetValue(GroupMember, out var groupValue)
                ? JsonConvert.DeserializeObject<Dictionary<string, bool>>(groupValue) : new();
            // Validation runs before any closure is built, so bad data throws without touching the
            // live state.
            if (order == null || groups == null || order.Values.Any(value => value == null))
                throw new InvalidDataException($"Panel organization data for '{OrderMember}' is missing.");
            // Restores case-insensitive keys, as in the legacy path.
            groups = new Dictionary<string, bool>(groups, StringComparer.OrdinalIgnoreCase);
            Dictionary<Guid, List<Guid>> previousOrder = null;
            Dictionary<string, bool> previousGroups = null;
            var previousLoading = false;
            // Apply saves the current values and then installs the parsed ones. Revert puts back
            // only what apply saved, so it expects apply to have run first.
            return new PreparedBookData(() => {
                previousOrder = ItemOrder;
                previousGroups = GroupStates;
                previousLoading = IsBookLoading;
                ItemOrder = order;
                GroupStates = groups;
                IsBookLoading = true;
            }, () => {
                ItemOrder = previousOrder;
                GroupStates = previousGroups;
                IsBookLoading = previousLoading;
            });
        }

        private (string key, string value) WriteOrder() {
            // Subscribers can adjust ItemOrder just before it is serialised. Group states get no
            // such hook.
            BeforeWrite?.Invoke();
            return (OrderMember, JsonConvert.SerializeObject(ItemOrder));
        }

        private (string key, string value) WriteGroups()
            => (GroupMember, JsonConvert.SerializeObject(GroupStates));
    }
}
