/*
 * Keeps a named list of spark Guid strings in a SparkGroup trait and reports renames and
 * membership changes through two public callbacks. When the trait value changes, OnValueUpdated
 * compares it with the last name and the last member snapshot. It works out the added and removed
 * Guids, raises the callbacks and makes sure the group's own Guid stays excluded. The inherited
 * modify effect is replaced by a visibility effect that looks up each member among the loaded
 * sparks and sets its visibility trait.
 */
using System;
using System.Linq;
using ValdeDor.Common.Assets.Types.Sparks.Elements.Common;
using ValdeDor.Common.Utilities;
using System.Collections.Generic;
using ValdeDor.Common.Assets.Types.Sparks.Elements.Libraries.Effects;
using ValdeDor.Common.Assets.Types.Sparks.Elements.Libraries.Traits;
using UnityEngine;
using ValdeDor.Common.Architecture.Entities;
using Param = ValdeDor.Common.Utilities.Param;
using ValdeDor.Common.Assets.Types.Utilities;

namespace ValdeDor.Common.Assets.Types.Sparks.Configs
{
    public class Group : Config
    {
        private TraitAnonymous<SparkGroup> _group;
        /// <summary>
        /// Last name and member snapshot that OnValueUpdated compares against. Both are null until
        /// the first update.
        /// </summary>
        private string _lastGroupName;
        private string[] _lastGroupValues;

        public Action<System.Guid, string> OnGroupRenamed;
        /// <summary>
        /// Arguments are this group's Guid, the added Guids and the removed Guids. Removed is null
        /// on the first update.
        /// </summary>
        public Action<System.Guid, string[], string[]> OnCollectionUpdated;
        public string GroupName => _group.Value.Key;

        public List<string> GetGroupedGuids()
        {
            return _group.Value.Value;
        }

        #region INITIALIZE_METHODS

        protected override void Initialize()
        {
            base.Initialize();

            //Override Effect Definitions
            this.RemoveEffectDefinition<EffectModify>();

            //Effect Definitions
            this.AddEffectDefinition<EffectVisible>();

            //Traits
            _group = new TraitAnonymous<SparkGroup>("Sparks", OnValueUpdated, new SparkGroup());
            // Keeps the group out of its own selectable members.
            _group.Value.ExcludedGuids.Add(GuidInstance);
            AddTrait(typeof(Group), _group);
        }

        protected override void DeInitialize() { }

        #endregion

        private void OnValueUpdated(SparkGroup value)
        {
            // On the first update the old name passed to OnGroupRenamed is null.
            if (value.Key != _lastGroupName)
            {
                string oldName = _lastGroupName;
                _lastGroupName = value.Key;
                OnGroupRenamed?.Invoke(GuidInstance, oldName);
            }

            // Set differences against the previous snapshot. Last [a, b] and new [b, c] give
            // removed [a] and added [c]. With no snapshot, every member counts as added.
            var removed = _lastGroupValues?.Except(value.Value).ToArray();
            var added = (_lastGroupValues == null) ? value.Value.ToArray() : value.Value.Except(_lastGroupValues).ToArray();
            // A SparkGroup arriving here may not carry the self-exclusion, so it is added again.
            if(!value.ExcludedGuids.Contains(GuidInstance))
            {
                value.ExcludedGuids.Add(GuidInstance);
            }

            // Copied with ToArray, so later edits to the live list cannot change the snapshot.
            _lastGroupValues = value.Value.ToArray();
            OnCollectionUpdated?.Invoke(GuidInstance, added, removed);
        }

        /// <summary>
        /// Changing Key in place does not go through the trait's callback, so OnValueUpdated is
        /// called by hand to raise the rename.
        /// </summary>
        public void SetGroupName(string gn)
        {
            _group.Value.Key = gn;
            OnValueUpdated(_group.Value);
        }

        /// <summary>
        /// Stores the Guid as its string form and skips duplicates. It does not call
        /// OnValueUpdated, so no callback is raised.
        /// </summary>
        public void AddSpark(Spark spark)
        {
            string guid = spark.GuidInstance.ToString();
            if (!_group.Value.Value.Contains(guid))
            {
                _group.Value.Value.Add(guid);
            }
        }

        /// <summary>
        /// Removes nothing if the Guid is absent. Like AddSpark, it raises no callback.
        /// </summary>
        public void RemoveSpark(Spark spark)
        {
            string guid = spark.GuidInstance.ToString();
            if (_group.Value.Value.Contains(guid))
            {
                _group.Value.Value.Remove(guid);
            }
        }

        #region EFFECT_DEFINITIONS

        /// <summary>
        /// One bool parameter and one output. It shows or hides every member spark that can be
        /// resolved.
        /// </summary>
        [Guid("ED72AD8D-9081-4359-A0DC-5F5BB9A04C2F")]
        private class EffectVisible : Effect
        {
            public EffectVisible(Spark spark) : base(spark, 1, new Param<bool>())
            {
            }

            protected override void OnEffect(Param[] @params, ISpark invoker)
            {
                UpdateVisibility(@params[0].GetValue<bool>(), invoker);
            }

            private void UpdateVisibility (bool isVisible, ISpark invoker)
            {
                var group = Spark as Group;
                if (group == null)
                {
                    // Returns before InvokeOutput, so nothing downstream runs in this case.
                    Debug.LogWarning("Spark attached to this effect is not a Group");
                    return;
                }

                List<string> sparkGuids = group.GetGroupedGuids();

                foreach (var sparkGuid in sparkGuids)
                {
                    System.Guid guid;
                    // Entries that are not valid Guid strings are skipped rather than treated as
                    // errors.
                    if (!System.Guid.TryParse(sparkGuid, out guid))
                    {
                        continue;
                    }

                    // Linear search of the loaded sparks. Members that are not currently loaded
                    // are skipped.
                    Spark spark = Singleton<AssetCache>.Instance.LoadedSparks.FirstOrDefault(s => s.GuidInstance == guid);
                    if (spark == null)
                    {
                        continue;
                    }

                    // Members without a TraitVisible are left unchanged.
                    TraitVisible trait = spark.GetTrait<TraitVisible>();
                    if (trait == null)
                    {
                        continue;
                    }
                    trait.SetValue(isVisible);
                }

                // Fires once after the loop, even when no member was found or changed.
                InvokeOutput(invoker, 0);
            }
        }
        #endregion
    }
}
