// Stand-in for UnityEngine.InputSystem's action maps, action assets and action references (Unity is
// not available here): built in code (AddActionMap, AddAction) where Unity loads them from an
// .inputactions file; binding overrides load from the JSON the Input System saves.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace UnityEngine.InputSystem
{
    /// <summary>
    /// Maps hold actions and assets hold maps. Each action and map is linked back to its owner at
    /// creation, so names like "Map/Action" resolve and whole groups are enabled or disabled
    /// together.
    /// </summary>
    public sealed class InputActionMap : IEnumerable<InputAction>
    {
        readonly List<InputAction> m_Actions = new List<InputAction>();

        public InputActionMap(string name = null)
        {
            this.name = name;
        }

        public string name { get; }

        public InputActionAsset asset { get; internal set; }

        public IReadOnlyList<InputAction> actions => m_Actions;

        /// <summary>Whether any action of the map is enabled.</summary>
        public bool enabled => m_Actions.Any(a => a.enabled);

        public override string ToString() => asset != null ? $"{asset.name}:{name}" : name;

        public InputAction AddAction(string name, InputActionType type = InputActionType.Value, string binding = null)
        {
            var action = new InputAction(name, type, binding) { actionMap = this };
            m_Actions.Add(action);
            return action;
        }

        public InputAction FindAction(string actionNameOrId, bool throwIfNotFound = false)
        {
            InputAction action = m_Actions.FirstOrDefault(a => Matches(a, actionNameOrId));
            if (action == null && throwIfNotFound)
                throw new ArgumentException($"No action '{actionNameOrId}' in map '{name}'", nameof(actionNameOrId));
            return action;
        }

        public void Enable()
        {
            foreach (InputAction action in m_Actions)
                action.Enable();
        }

        public void Disable()
        {
            foreach (InputAction action in m_Actions)
                action.Disable();
        }

        public IEnumerator<InputAction> GetEnumerator() => m_Actions.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        static bool Matches(InputAction action, string nameOrId) =>
            string.Equals(action.name, nameOrId, StringComparison.OrdinalIgnoreCase) ||
            (Guid.TryParse(nameOrId?.Trim('{', '}'), out Guid id) && id == action.id);
    }

    public class InputActionAsset : ScriptableObject, IEnumerable<InputAction>
    {
        readonly List<InputActionMap> m_Maps = new List<InputActionMap>();

        public IReadOnlyList<InputActionMap> actionMaps => m_Maps;

        public bool enabled => m_Maps.Any(m => m.enabled);

        public InputAction this[string actionNameOrId] =>
            FindAction(actionNameOrId) ?? throw new KeyNotFoundException($"Cannot find action '{actionNameOrId}' in '{this}'");

        public InputActionMap AddActionMap(string name)
        {
            var map = new InputActionMap(name) { asset = this };
            m_Maps.Add(map);
            return map;
        }

        public InputActionMap FindActionMap(string nameOrId, bool throwIfNotFound = false)
        {
            // Only names match in this stub; Unity's FindActionMap also accepts a map id.
            InputActionMap map = m_Maps.FirstOrDefault(m => string.Equals(m.name, nameOrId, StringComparison.OrdinalIgnoreCase));
            if (map == null && throwIfNotFound)
                throw new ArgumentException($"Cannot find action map '{nameOrId}' in '{this}'", nameof(nameOrId));
            return map;
        }

        /// <summary>An action by name ("Jump"), by map and name ("Player Actions/Jump") or by id.</summary>
        public InputAction FindAction(string actionNameOrId, bool throwIfNotFound = false)
        {
            InputAction action = null;
            int slash = actionNameOrId?.IndexOf('/') ?? -1;
            if (slash >= 0)
                action = FindActionMap(actionNameOrId.Substring(0, slash))?.FindAction(actionNameOrId.Substring(slash + 1));
            else
            {
                foreach (InputActionMap map in m_Maps)
                {
                    action = map.FindAction(actionNameOrId);
                    if (action != null)
                        break;
                }
            }

            if (action == null && throwIfNotFound)
                throw new ArgumentException($"No action '{actionNameOrId}' in '{this}'", nameof(actionNameOrId));
            return action;
        }

        public void Enable()
        {
            foreach (InputActionMap map in m_Maps)
                map.Enable();
        }

        public void Disable()
        {
            foreach (InputActionMap map in m_Maps)
                map.Disable();
        }

        /// <summary>
        /// Applies overrides saved as {"bindings":[{"action":"Map/Action","id":"binding id","path":"..."}]};
        /// the existing overrides are removed first unless asked not to.
        /// </summary>
        public void LoadBindingOverridesFromJson(string json, bool removeExisting = true)
        {
            if (removeExisting)
            {
                foreach (InputAction action in this)
                    action.RemoveOverrides();
            }

            if (!(JObject.Parse(json)["bindings"] is JArray bindings))
                return;
            foreach (JToken entry in bindings)
            {
                if (!Guid.TryParse((string)entry["id"], out Guid id))
                    continue;
                string actionName = (string)entry["action"];
                IEnumerable<InputAction> actions = string.IsNullOrEmpty(actionName) ? this : new[] { FindAction(actionName) };
                foreach (InputAction action in actions.Where(a => a != null))
                    action.SetOverride(id, (string)entry["path"]);
            }
        }

        public IEnumerator<InputAction> GetEnumerator() => m_Maps.SelectMany(m => m.actions).GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class InputActionReference : ScriptableObject
    {
        InputAction m_Action;

        public InputAction action => m_Action;

        public InputActionAsset asset => m_Action?.actionMap?.asset;

        public void Set(InputAction action)
        {
            m_Action = action;
            name = action?.ToString();
        }

        public static InputActionReference Create(InputAction action)
        {
            var reference = CreateInstance<InputActionReference>();
            reference.Set(action);
            return reference;
        }

        public override string ToString() => m_Action != null ? m_Action.ToString() : base.ToString();
    }
}
