/*
 * Entity sets up an interactive scene object. On initialization it registers the causes and
 * effects it can take part in, adding some effects only when their IsValid check accepts this
 * spark, and it attaches its traits. It then starts polling its actor's world transform on every
 * late update. OnTransformUpdated is raised both when a transform trait reports a change and when
 * the poll finds the world transform has changed since the last snapshot; DeInitialize removes the
 * poll. The nested TraitGroups keeps a list of group names in line with the Group sparks loaded in
 * the selected chapter. It attaches listeners when the spark is published and a chapter change
 * finishes, detaches them when a chapter change starts or the trait is destroyed, and in between
 * reconciles membership when the names list, the loaded sparks, or a group's members or name
 * change.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Linq;
using ValdeDor.Common.Architecture.Components;
using ValdeDor.Common.Architecture.Entities;
using ValdeDor.Common.Assets.Types.Chapters;
using ValdeDor.Common.Assets.Types.Sparks.Configs;
using ValdeDor.Common.Assets.Types.Sparks.Elements.Common;
using ValdeDor.Common.Assets.Types.Sparks.Elements.Libraries.Causes;
using ValdeDor.Common.Assets.Types.Sparks.Elements.Libraries.Effects;
using ValdeDor.Common.Assets.Types.Sparks.Elements.Libraries.Traits;
using ValdeDor.Common.Assets.Types.Utilities;
using ValdeDor.Common.Utilities;
using UnityEngine;

namespace ValdeDor.Common.Assets.Types.Sparks.Entities
{
    /// <summary>
    /// Subscribers to OnTransformUpdated receive the entity itself whenever its transform changes
    /// by either path set up in Initialize.
    /// </summary>
    public class Entity : Spark, IEntity, ISpark, ITransformUpdate
    {
        /// <summary>
        /// World position, rotation and scale captured at the last change; OnLateUpdate compares
        /// against it so the event fires only on an actual change.
        /// </summary>
        private TRS _trsLast;

        public Action<Spark> OnTransformUpdated { get; set; }

        protected override void Initialize()
        {
            AddCauseDefinition<CauseApproached>();
            AddCauseDefinition<CauseCollided>();
            AddCauseDefinition<CauseGrabbed>();
            AddCauseDefinition<CauseInteracted>();
            AddCauseDefinition<CauseStarted>();
            AddEffectDefinition<EffectAnimatePlay>();
            AddEffectDefinition<EffectAnimateStop>();
            // Effects guarded by IsValid are offered only when that check accepts this spark; the
            // other causes and effects are registered unconditionally.
            if (EffectAnimationPlay.IsValid(this))
            {
                AddEffectDefinition<EffectAnimationPlay>();
            }
            if (EffectAnimationStop.IsValid(this))
            {
                AddEffectDefinition<EffectAnimationStop>();
            }
            AddEffectDefinition<EffectClone>();
            AddEffectDefinition<EffectDestroy>();
            AddEffectDefinition<EffectHighlight>();
            AddEffectDefinition<EffectMove>();
            AddEffectDefinition<EffectRotate>();
            AddEffectDefinition<EffectScale>();
            AddEffectDefinition<EffectVisible>();
            AddEffectDefinition<EffectInteractable>();
            AddEffectDefinition<EffectConverse>();
            AddEffectDefinition<EffectForceGrab>();
            AddEffectDefinition<EffectForceDrop>();
            AddEffectDefinition<EffectAttachOn>();
            AddEffectDefinition<EffectAttachOff>();
            if (EffectSubMesh.IsValid(this))
            {
                AddEffectDefinition<EffectSubMesh>();
            }
            if (EffectParticlesPlay.IsValid(this))
            {
                AddEffectDefinition<EffectParticlesPlay>();
            }
            if (EffectParticlesStop.IsValid(this))
            {
                AddEffectDefinition<EffectParticlesStop>();
            }

            // The transform traits are kept in locals so their OnChanged handlers can be wired
            // before the traits are added.
            TraitAltitude traitAltitude = new TraitAltitude(this);
            TraitPosition traitPosition = new TraitPosition(this);
            TraitRotation3D traitRotation = new TraitRotation3D(this);
            TraitScale3D traitScale3D = new TraitScale3D(this);
            // The 1D scale trait is hidden and is given the 3D scale trait it works with.
            TraitScale1D traitScale1D = new TraitScale1D(this) { IsVisible = false, traitScale3D = traitScale3D };

            // A change made through any transform trait is forwarded to OnTransformUpdated, in
            // addition to the per-frame detection in OnLateUpdate.
            traitAltitude.OnChanged += () => OnTransformUpdated?.Invoke(this);
            traitPosition.OnChanged += () => OnTransformUpdated?.Invoke(this);
            traitRotation.OnChanged += () => OnTransformUpdated?.Invoke(this);
            traitScale1D.OnChanged += () => OnTransformUpdated?.Invoke(this);
            traitScale3D.OnChanged += () => OnTransformUpdated?.Invoke(this);

            // All of these traits are registered under typeof(Entity); Imposter registers its own
            // under typeof(Imposter).
            AddTrait(typeof(Entity), new TraitVisible(this));
            AddTrait(typeof(Entity), new TraitPhysics(this));
            AddTrait(typeof(Entity), new TraitPhysicsQuality(this));
            AddTrait(typeof(Entity), new TraitCollidable(this));
            AddTrait(typeof(Entity), new TraitGrabbable(this));
            AddTrait(typeof(Entity), new TraitIgnoreSparkCollision(this));
            AddTrait(typeof(Entity), new TraitInteractable(this));
            AddTrait(typeof(Entity), new TraitAnimation(this));
            AddTrait(typeof(Entity), traitAltitude);
            AddTrait(typeof(Entity), traitPosition);
            AddTrait(typeof(Entity), traitRotation);
            AddTrait(typeof(Entity), traitScale1D);
            AddTrait(typeof(Entity), traitScale3D);
            AddTrait(typeof(Entity), new TraitColorize(this, "Color"));
            AddTrait(typeof(Entity), new TraitVolume(this, true));
            AddTrait(typeof(Entity), new TraitVolumeRange(this));
            AddTrait(typeof(Entity), new TraitGroups(this));

            // The snapshot is taken before the late-update hook is registered, so the first poll
            // fires only if the actor moved after initialization.
            _trsLast = TRS.World(Actor.transform);
            Lifecycle.OnLateUpdate(OnLateUpdate);
        }

        protected override void DeInitialize()
        {
            // This mirrors the registration in Initialize; without it the poll would keep running
            // for a deinitialized entity.
            Lifecycle.OnLateUpdateRemove(OnLateUpdate);
        }

        private void OnLateUpdate()
        {
            // Unity's overloaded bool is false for a destroyed actor, so polling stops instead of
            // throwing when the transform is accessed.
            if (!Actor)
            {
                return;
            }
            TRS trs = TRS.World(Actor.transform);
            // Example: an actor moved by physics or animation has a different world transform
            // between frames, so the event fires once for that frame; an idle actor returns here
            // every frame.
            if (trs.Equals(_trsLast))
            {
                return;
            }
            _trsLast = trs;
            OnTransformUpdated?.Invoke(this);
        }

        /// <summary>
        /// Position and rotation are world values, but scale is local; new hides an inherited
        /// Position member.
        /// </summary>
        public new Position Position => Actor.transform.position;
        public Rotation Rotation => Actor.transform.rotation;
        public Scale3 Scale => Actor.transform.localScale;

        /// <summary>
        /// This trait's value is the list of group names the spark should belong to, and it keeps
        /// the spark's actual Group membership in line with that list.
        /// </summary>
        public class TraitGroups : Trait<ObservableCollection<string>>
        {
            private readonly Spark _spark;

            /// <summary>
            /// Non-null exactly while listeners are attached: it is set in HandleChapterChangeDone
            /// and cleared in HandleChapterChangeStart.
            /// </summary>
            private ObservableCollection<Spark> _observedSparks;

            /// <summary>
            /// Set by Destroy and checked by callbacks that can arrive later, such as the
            /// WhenPublished callback.
            /// </summary>
            private bool _isDestroyed;

            /// <summary>
            /// Groups keyed by GuidInstance whose rename and collection events this trait is
            /// subscribed to.
            /// </summary>
            private readonly Dictionary<Guid, Group> _loadedGroups = new Dictionary<Guid, Group>();
            /// <summary>
            /// Names of the groups the spark has actually been added to, as opposed to the names
            /// requested in _value.
            /// </summary>
            private readonly List<string> _assignedGroups = new List<string>();

            /// <summary>
            /// This is a constant, so every instance of the trait reports the same identifier.
            /// </summary>
            public override Guid Guid => new Guid("A3BA4C3F-0A97-45E4-83F6-5C0E37812612");

            public TraitGroups(Spark spark) : base("Groups", new ObservableCollection<string>())
            {
                this._spark = spark;

                // Chapter listeners are attached only once the spark is published, and nothing is
                // attached if Destroy already ran.
                spark.WhenPublished(() =>
                {
                    if (_isDestroyed)
                    {
                        return;
                    }
                    AssetCache.Instance.OnSelectedChapterChangeDone += HandleChapterChangeDone;
                    AssetCache.Instance.OnSelectedChapterChangeStart += HandleChapterChangeStart;
                });
            }

            public override void Destroy()
            {
                // The flag is set first so that HandleChapterChangeStart below passes its guard
                // and detaches, even for a spark outside the selected chapter.
                _isDestroyed = true;
                AssetCache.Instance.OnSelectedChapterChangeDone -= HandleChapterChangeDone;
                HandleChapterChangeStart(null, null);
                // Group events are removed for every cached group before the cache is cleared, so
                // the groups no longer call into this trait.
                foreach (Group group in _loadedGroups.Values)
                {
                    group.OnGroupRenamed -= HandleGroupRenamed;
                    group.OnCollectionUpdated -= HandleGroupCollectionUpdated;
                }
                _loadedGroups.Clear();
                base.Destroy();
            }

            private void HandleChapterChangeStart(object sender, Chapter e)
            {
                // It returns early only for a live trait whose spark is outside the selected
                // chapter; a destroyed trait, or one whose spark is in the chapter, always
                // detaches.
                if (!_isDestroyed && !this._spark.IsInSelectedChapter)
                {
                    return;
                }
                // The handler removes itself, so it handles one chapter change start per
                // subscription.
                AssetCache.Instance.OnSelectedChapterChangeStart -= HandleChapterChangeStart;
                _value.CollectionChanged -= this.NotifyCollectionChanged;
                if (_observedSparks != null)
                {
                    _observedSparks.CollectionChanged -= HandleSparksChanged;
                    _observedSparks = null;
                }
            }

            private void HandleChapterChangeDone(object sender, Chapter ch)
            {
                // The handler is unsubscribed before the guard, so it runs at most once per
                // subscription, even when the spark is outside the chapter.
                AssetCache.Instance.OnSelectedChapterChangeDone -= HandleChapterChangeDone;
                if (_isDestroyed || !_spark.IsInSelectedChapter)
                {
                    return;
                }
                // Listeners for name edits and for loaded-spark changes are attached together,
                // then an immediate check applies the current names to the groups already loaded.
                _value.CollectionChanged += NotifyCollectionChanged;
                _observedSparks = AssetCache.Instance.LoadedSparks;
                _observedSparks.CollectionChanged += HandleSparksChanged;
                CheckLoadedSparks();
            }

            private void HandleSparksChanged(object sender, NotifyCollectionChangedEventArgs e)
            {
                // Skipping changes during a chapter load avoids running a full check for each
                // spark added while the load is in progress.
                if (AssetCache.Instance.IsLoadingChapter)
                {
                    return;
                }
                CheckLoadedSparks();
            }

            private void CheckLoadedSparks()
            {
                if (_isDestroyed || !_spark.IsInSelectedChapter)
                {
                    return;
                }
                if (AssetCache.Instance.IsLoadingChapter)
                {
                    return; // We wait until the chapter has been loaded, otherwise there is nothing to check
                }
                // Only Group sparks matter, and every step below compares against this snapshot of
                // them.
                List<Group> detectedGroups = new List<Group>();
                foreach (var spark in AssetCache.Instance.LoadedSparks)
                {
                    if (spark is Group cachedGroup)
                    {
                        detectedGroups.Add(cachedGroup);
                    }
                }

                // When no groups are loaded, both caches are emptied and no membership is
                // attempted.
                if (detectedGroups.Count == 0)
                {
                    _loadedGroups.Clear();
                    _assignedGroups.Clear();
                    return;
                }

                // The cached groups who no longer exist, are removed
                List<Guid> groupToRemove = new List<Guid>();
                foreach (var guid in _loadedGroups.Keys)
                {
                    bool found = false;
                    foreach (Group loadedGroup in detectedGroups)
                    {
                        if (loadedGroup.GuidInstance == guid)
                        {
                            found = true;
                            break;
                        }
                    }
                    if (!found)
                    {
                        groupToRemove.Add(guid);
                    }
                }
                foreach (Guid guid in groupToRemove)
                {
                    _loadedGroups.Remove(guid);
                }

                // Detect new groups that were not cached, to store them and register to their events
                foreach (Group loadedGroup in detectedGroups)
                {
                    // Keying by GuidInstance means a cached group is never subscribed twice, so
                    // each of its events reaches this trait once.
                    if (!_loadedGroups.ContainsKey(loadedGroup.GuidInstance))
                    {
                        loadedGroup.OnGroupRenamed += HandleGroupRenamed;
                        loadedGroup.OnCollectionUpdated += HandleGroupCollectionUpdated;
                        _loadedGroups[loadedGroup.GuidInstance] = loadedGroup;
                    }
                }

                // Detect groups that were removed or had its name changed
                foreach (string groupName in this._assignedGroups.ToArray())
                {
                    bool found = false;
                    foreach (Group loadedGroup in detectedGroups)
                    {
                        if (!string.IsNullOrEmpty(loadedGroup.GroupName) && loadedGroup.GroupName.Equals(groupName))
                        {
                            found = true;
                            break;
                        }
                    }
                    if (!found)
                    {
                        _assignedGroups.Remove(groupName);
                    }
                }

                // Add to groups approved names
                List<string> addToGroups = new List<string>();
                // Only names that currently match a loaded group are passed on; TryAddToGroup
                // appends to _assignedGroups, so a name already assigned is skipped below.
                foreach (string groupName in this._value)
                {
                    foreach (Group loadedGroup in detectedGroups)
                    {
                        if (!string.IsNullOrEmpty(loadedGroup.GroupName) && loadedGroup.GroupName.Equals(groupName))
                        {
                            addToGroups.Add(groupName);
                            break;
                        }
                    }
                }

                // Continuing the example with the names {"Red","Blue"}: only "Red" matches, so the
                // spark is added to the Red group and "Red" becomes assigned; "Blue" stays
                // requested but unassigned until a group with that name appears.
                foreach (string groupName in addToGroups)
                {
                    if (_assignedGroups.Contains(groupName))
                    {
                        continue;
                    }
                    TryAddToGroup(groupName, detectedGroups.ToArray());
                }
            }

            /// <summary>
            /// The added and removed arrays hold member ids as strings, and only entries that parse
            /// to this spark's GuidInstance are acted on. The group must already be in
            /// _loadedGroups, because the dictionary indexer throws otherwise.
            /// </summary>
            private void HandleGroupCollectionUpdated(Guid groupGuid, string[] added, string[] removed)
            {
                var group = _loadedGroups[groupGuid];
                if (added != null)
                {
                    foreach (string addedGuid in added)
                    {
                        if (Guid.TryParse(addedGuid, out Guid guid) && _spark.GuidInstance == guid)
                        {
                            // The name is recorded as assigned before it is added to _value, so
                            // the CollectionChanged handler sees it as assigned and does not add
                            // the spark to the group again.
                            if (!_assignedGroups.Contains(group.GroupName))
                            {
                                _assignedGroups.Add(group.GroupName);
                            }
                            if (!_value.Contains(group.GroupName))
                            {
                                _value.Add(group.GroupName);
                            }
                        }
                    }
                }
                if (removed != null)
                {
                    foreach (string removedGuid in removed)
                    {
                        if (Guid.TryParse(removedGuid, out Guid guid) && _spark.GuidInstance == guid)
                        {
                            // The same order applies on removal: dropping the assigned name first
                            // keeps NotifyCollectionChanged from calling RemoveSpark on a group
                            // that already removed the spark.
                            _assignedGroups.Remove(group.GroupName);
                            _value.Remove(group.GroupName);
                        }
                    }
                }
            }

            private void HandleGroupRenamed(Guid groupGuid, string lastName)
            {
                var group = _loadedGroups[groupGuid];
                // lastName is the name before the rename; the new name is read from the cached
                // group.
                string newName = group.GroupName;
                // The entry is renamed in both lists so the spark stays a member under the new
                // name; replacing it in _value raises CollectionChanged, which then finds newName
                // already assigned.
                if (_assignedGroups.Contains(lastName))
                {
                    int index = _assignedGroups.IndexOf(lastName);
                    _assignedGroups[index] = newName;
                    index = _value.IndexOf(lastName);
                    if (index >= 0)
                    {
                        _value[index] = newName;
                    }
                }
                // This also covers a names list that already requested the new name, so the spark
                // joins the renamed group.
                if (_value.Contains(newName))
                {
                    group.AddSpark(_spark);
                    _assignedGroups.Add(newName);
                }
            }

            private void NotifyCollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
            {
                // Reconciliation uses only the cached groups: listed names not yet assigned are
                // tried for joining, and assigned names no longer listed are left.
                foreach (var groupName in _value)
                {
                    if (!_assignedGroups.Contains(groupName))
                    {
                        TryAddToGroup(groupName, _loadedGroups.Values.ToArray());
                    }
                }

                // The loop iterates a copy because TryRemoveFromGroup removes from _assignedGroups
                // during it.
                foreach (var groupName in _assignedGroups.ToArray())
                {
                    if (!_value.Contains(groupName))
                    {
                        TryRemoveFromGroup(groupName, _loadedGroups.Values.ToArray());
                    }
                }
            }

            private void TryAddToGroup(string groupName, Group[] sparkGroups)
            {
                if (_isDestroyed || !_spark.IsInSelectedChapter)
                {
                    return;
                }
                // A null array returns without any change; a name that matches no group stays
                // unassigned, so later checks retry it.
                var found = sparkGroups?.Where(g => !string.IsNullOrEmpty(g.GroupName) && g.GroupName.Equals(groupName));
                if (found == null)
                {
                    return;
                }
                bool added = false;
                foreach (var group in found)
                {
                    group.AddSpark(_spark);
                    added = true;
                }
                // The name is recorded once, even when several groups share it.
                if (added)
                {
                    _assignedGroups.Add(groupName);
                }
            }

            private void TryRemoveFromGroup(string groupName, Group[] sparkGroups)
            {
                // The spark is removed from every group with that name, and the name is dropped
                // from _assignedGroups even when no group matched.
                var found = sparkGroups?.Where((g) => !string.IsNullOrEmpty(g.GroupName) && g.GroupName.Equals(groupName));
                if (sparkGroups != null)
                {
                    foreach (var group in found)
                    {
                        group.RemoveSpark(_spark);
                    }
                }
                _assignedGroups.Remove(groupName);
            }

            protected override ObservableCollection<string> OnGet()
            {
                // This returns the live collection, so edits made through it reach
                // NotifyCollectionChanged while the listeners are attached.
                return _value;
            }

            protected override void OnSet(ObservableCollection<string> value)
            {
                // Replacing the collection moves the CollectionChanged subscription from the old
                // instance to the new one while the chapter listeners are attached.
                if (_observedSparks != null)
                {
                    _value.CollectionChanged -= NotifyCollectionChanged;
                    value.CollectionChanged += NotifyCollectionChanged;
                }
                this._value = value;
            }
        }
    }
}
