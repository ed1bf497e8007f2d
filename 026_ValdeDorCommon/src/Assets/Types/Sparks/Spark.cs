using System.Linq;
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using ValdeDor.Common.Architecture.Entities;
using ValdeDor.Common.Assets.Loaders.Common;
using ValdeDor.Common.Assets.Packages;
using ValdeDor.Common.Assets.Types.Chapters;
using ValdeDor.Common.Assets.Types.Common;
using ValdeDor.Common.Assets.Types.Sparks.Elements.Common;
using ValdeDor.Common.Assets.Types.Sparks.Elements.Libraries.Causes;
using ValdeDor.Common.Assets.Types.Sparks.Elements.Libraries.Effects;
using ValdeDor.Common.Assets.Types.Sparks.Elements.Libraries.Traits;
using ValdeDor.Common.Assets.Types.Sparks.Hierarchy.UIContainer;
using ValdeDor.Common.Assets.Types.Utilities;
using ValdeDor.Common.Utilities;
using JetBrains.Annotations;
using Newtonsoft.Json;
using UnityEngine;
using Debug = UnityEngine.Debug;

namespace ValdeDor.Common.Assets.Types.Sparks
{
    /// <summary>
    /// Object which can be controlled by Bonfire.
    /// </summary>
    public abstract class Spark : Asset, ISpark, INameInstance, IGuidInstance, INotifyPropertyChanged
    {
        /// <summary>
        /// Actor in world.
        /// </summary>
        [JsonIgnore]
        public GameObject Actor
        {
            get
            {
                bool _ = _actor == null;
                return _actor;
            }
            protected set
            {
                _actor = value;
            }
        }
        
        /// <summary>
        /// Used internally by Ash Behaviors to halt all behaviors under their control.
        /// </summary>
        [JsonIgnore]
        internal bool IsBehaviorExecutionSuspended { get; set; } = false;
        
        /// <summary>
        /// A preview of how the Spark looks.
        /// E.g. a thumbnail.
        /// </summary>
        [JsonIgnore]
        public Texture2D Preview
        {
            get
            {
                bool _ = _preview == null;
                return _preview;
            }
            private set
            {
                _preview = value;
            }
        }

        /// <summary>
        /// List of asset bundles required, if any.
        /// </summary>
        [JsonIgnore]
        public string[] BundledAssets => BundledAssetInfos?.Select(x => x.Path).ToArray() ?? Array.Empty<string>();

        /// <summary>
        /// Structured metadata for bundled assets, if any.
        /// </summary>
        [JsonIgnore]
        public BundledAssetInfo[] BundledAssetInfos { get; private set; }

        /// <summary>
        /// List of scripts to inject into C# runtime.
        /// </summary>
        [JsonIgnore]
        public string[] BundledScripts { get; private set; }

        /// <summary>
        /// Container for event connections.
        /// </summary>
        public ObservableCollection<ICause> CauseInstances { get; } = new ObservableCollection<ICause>();

        /// <summary>
        /// Container for event connections.
        /// </summary>
        public ObservableCollection<IEffect> EffectInstances { get; } = new ObservableCollection<IEffect>();
        
        public System.Guid GuidFile => Guid;

        public System.Guid GuidInstance { get; private set; }

        /// <summary>
        /// Whether this spark has been deployed.
        /// </summary>
        internal bool IsInSelectedChapter => AssetCache.Instance.LoadedSparks.Any(spark => spark == this);
        
        /// <summary>
        /// Set only by EnforceMutualExclusivity.
        /// </summary>
        public bool IsMutuallyExclusive { get; private set; }

        /// <summary>
        /// Whether to allow this Spark to be deleted.
        /// </summary>
        public bool IsDeletable { get; protected set; } = true;

        /// <summary>
        /// When not null, denotes the UIContainer which Bonfire deployed this Spark to intentionally.
        /// Changing the value to null will deploy this spark, outside any UIContainer.
        /// NOTE1: For Experiences only, (not GameObjects that belong to an Experience in the scene, but instead the Experiences themselves) this is
        /// always the WorldSpace, designed to ensure that overlapping transparent UI elements behave identically across HMD models. To be clear, game
        /// objects that belong to an Experience, can be deployed inside any UIContainer, supporting independant Header/Body/Footer resolutions.
        /// Also note that Experiences can be deployed inside a UIContainer, and that window can then be deployed inside the WorldSpace.
        /// NOTE2: SSOTValues and SparkControllers (either Core, or UIContainer) do not support this attribute, as they are non-positional.
        /// </summary>
        [CanBeNull]
        public UIContainer ContainedIn
        {
            get
            {
                return _containedIn;
            }
            set
            {
                if (Equals(value, _containedIn)) return;
                _containedIn = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// All traits on this Spark.
        /// </summary>
        public IEnumerable<ITrait> Traits => _traits.Values.SelectMany(list => list);

        /// <summary>
        /// All types of traits which this Spark type can provide.
        /// </summary>
        public IEnumerable<Type> TraitSparkTypes => _traits.Keys;

        /// <summary>
        /// All allowable types of Causes to use on this Spark.
        /// </summary>
        public IReadOnlyList<(Type type, string name)> CauseDefinitions => GetCauseDefinitions();

        /// <summary>
        /// All allowable types of Effects to use on this Spark.
        /// </summary>
        public IReadOnlyList<(Type type, string name)> EffectDefinitions => GetEffectDefinitions();

        public string NameFile => Name;

        public SparkMetadata Metadata => base.Metadata as SparkMetadata;

        public virtual string NameInstance
        {
            get => _nameInstance;
            set => SetField(ref _nameInstance, value);
        }
        
        public event PropertyChangedEventHandler PropertyChanged;

        // Pre-allocate the list of names to avoid increase initialization time
        private static readonly List<string> tempNames = new List<string>();

        // Cross-spark map of exact BA files to Sparks metadata.
        private static readonly ConcurrentDictionary<string, BundledAssetInfo> _pathToBundledInfo = new ConcurrentDictionary<string, BundledAssetInfo>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Name and Path are required; Type may be null.
        /// </summary>
        public readonly struct BundledAssetInfo
        {
            public readonly string Name;
            public readonly string Path;
            public readonly string Type;

            public BundledAssetInfo(string name, string path, string type)
            {
                Name = name ?? throw new ArgumentNullException(nameof(name));
                Path = path ?? throw new ArgumentNullException(nameof(path));
                Type = type;
            }
        }

        public class Json : Asset.Json
        {
            public System.Guid GuidFile => Guid;
            public System.Guid GuidInstance = System.Guid.Empty;
            public List<Spark.Json> ContainedSparks = new List<Spark.Json>();
            public List<TraitJson> Traits = new List<TraitJson>();
            public List<Cause.Json> CauseInstances = new List<Cause.Json>();
            public List<Effect.Json> EffectInstances = new List<Effect.Json>();

            public Json() {}

            /// <summary>
            /// Shallow clone the Spark.
            /// </summary>
            /// <returns>the cloned Spark JSON</returns>
            public Json Clone() => (Json) MemberwiseClone();
            
            /// <summary>
            /// Clone the Spark through its serialized form.
            /// Cloned Spark has a unique instance GUID.
            /// </summary>
            /// <returns>the cloned Spark JSON</returns>
            public Json CloneNewGuid()
            {
                var json = this.Serialize();
                
                // The new instance GUID is substituted textually throughout the serialized form,
                // so every reference to the old GUID moves to the new one, including cause and
                // effect links. Contained sparks get their own fresh GUIDs the same way.
                // Deserializing the result gives a copy that shares no objects with this one.
                AssetCloneUtilities.ReplaceGuid(GuidInstance, System.Guid.NewGuid(), ref json);
                if (ContainedSparks != null && ContainedSparks.Count > 0)
                {
                    AssetCloneUtilities.ReplaceSparkInstanceGuids(ContainedSparks, out Dictionary<System.Guid, System.Guid> guidMap);
                    foreach (var pair in guidMap)
                    {
                        AssetCloneUtilities.ReplaceGuid(pair.Key, pair.Value, ref json);
                    }
                }
                
                return json.Deserialize<Json>();
            }
            
            public void Apply(Spark spark)
            {
                Apply(spark, strictRestoration: false);
            }

            /// <summary>
            /// Restores state onto a spark that is already constructed. Traits are matched to the
            /// spark's existing traits by GUID, while causes and effects are created fresh from its
            /// registered definitions. Links between behaviors are not made here; ConnectEffects
            /// does that once the instances exist. In strict mode an unresolved or ambiguous entry
            /// throws; otherwise it is logged and skipped. During a chapter preparation
            /// RequireComplete throws first, whatever the mode.
            /// </summary>
            internal void Apply(Spark spark, bool strictRestoration)
            {
                base.Apply(spark);
                spark.GuidInstance = GuidInstance;

                var audioSpark = spark as Configs.Audio;
                // Cleared first so repeated restoration does not pile up legacy traits; the
                // unmatched entries below are offered to it again.
                audioSpark?.PreservedLegacyTraits.Clear();

                foreach (var traitJson in Traits)
                {
                    // Zero matches fall back to backup GUIDs, one match is applied, and several
                    // matches are ambiguous.
                    var traitIfExists = spark.Traits.Where(x => x.Guid == traitJson.Guid).ToArray();

                    switch (traitIfExists.Length)
                    {
                        case 0:
                            Debug.Log($"Failed to locate Trait {traitJson.Label} by GUID. Searching for backups...");
                            var traitLookupByBackup = spark.Traits.FirstOrDefault(x => ((x is IHaveBackupGuids ids && ids.BackupGuids.Any(guid => guid == traitJson.Guid)) || (x is IHaveBackupGuid id && id.BackupGuid == traitJson.Guid)));

                            if (traitLookupByBackup != null)
                            {
                                Debug.Log($"Trait {traitJson.Label} found as trait {traitLookupByBackup.Label}'s backup GUID. Replacing GUID with correct GUID.");

                                // The backup GUID is overwritten in this JSON entry, so the entry
                                // carries the trait's current GUID if it is written out again.
                                traitJson.Guid = traitLookupByBackup.Guid;
                                ((Trait)traitLookupByBackup).Apply(traitJson);
                            }
                            else if (audioSpark == null || !audioSpark.TryPreserveLegacyTrait(traitJson))
                            {
                                // This runs before the strict check, so inside a chapter
                                // preparation an unknown trait aborts with a BookContentException
                                // even when restoration is lenient.
                                RequireComplete("UnknownTrait", $"Trait '{traitJson.Label}' ({traitJson.Guid}) is not supported.", BookLoadOutcome.Unsupported);
                                if (strictRestoration)
                                {
                                    throw new InvalidOperationException($"Failed to locate Trait {traitJson.Label} in {spark.Name}.");
                                }
                                Debug.LogWarning($"Failed to locate Trait {traitJson.Label} in {spark.Name}.");
                            }
                            break;
                        case 1:
                            ((Trait)traitIfExists.First()).Apply(traitJson);
                            break;
                        default:
                            RequireComplete("AmbiguousTrait", $"Multiple traits resolve to {traitJson.Guid}.");
                            if (strictRestoration)
                            {
                                throw new InvalidOperationException($"Encountered multiple Traits with GUID {traitJson.Guid} in {spark.Name}.");
                            }
                            Debug.LogError($"Encountered multiple Traits with GUID {traitJson.Guid} in {spark.Name}");
                            break;
                    }
                }

                foreach (var causeJson in CauseInstances)
                {
                    var causeDefinitionIfExists = spark._causeDefinitions
                        .Where(cause =>
                        {
                            GuidAttribute.TryGet(cause.type, out var guidDefinition, true);
                            // A definition registered without a name matches a saved instance of
                            // any name. A named definition matches only that exact name. For
                            // example, (CauseEmber, "Open") matches a saved "Open" but not
                            // "Close". A type registered both unnamed and named can match twice
                            // and then falls into the ambiguous case.
                            return guidDefinition == causeJson.GuidDefinition && (cause.name ?? causeJson.Name) == causeJson.Name;
                        }).ToArray();

                    switch (causeDefinitionIfExists.Length)
                    {
                        case 0:
                            RequireComplete("UnknownCause", $"Cause '{causeJson.Name}' ({causeJson.GuidDefinition}) is not supported.", BookLoadOutcome.Unsupported);
                            if (strictRestoration)
                            {
                                throw new InvalidOperationException($"Failed to locate CauseDefinition {causeJson.Name} in {spark.Name}.");
                            }
                            Debug.LogWarning($"Failed to locate CauseDefinition {causeJson.Name} in {spark.Name}");
                            break;
                        case 1:
                            var causeDefinition = causeDefinitionIfExists.First();
                            // The instance joins CauseInstances only after validation and Apply
                            // succeed. In strict mode a failure destroys the new instance before
                            // rethrowing, so no half-restored cause stays on the spark.
                            var cause = Cause.CreateInstance(causeDefinition.type, spark, causeDefinition.name);
                            try
                            {
                                if (strictRestoration)
                                {
                                    // Checked before Apply, so nothing is written into the cause
                                    // when a saved parameter label no longer exists.
                                    ValidateRestorationParameters(causeJson, cause);
                                }
                                causeJson.Apply(cause);
                            }
                            catch when (strictRestoration)
                            {
                                cause.Destroy();
                                throw;
                            }
                            spark.CauseInstances.Add(cause);
                            break;
                        default:
                            RequireComplete("AmbiguousCause", $"Multiple causes resolve to {causeJson.GuidDefinition}.");
                            if (strictRestoration)
                            {
                                throw new InvalidOperationException($"Encountered multiple Causes with GUID {causeJson.GuidDefinition} in {spark.Name}.");
                            }
                            Debug.LogError($"Encountered multiple Causes with GUID {causeJson.GuidDefinition} in {spark.Name}");
                            break;
                    }
                }

                foreach (var effectJson in EffectInstances)
                {
                    var effectDefinitionIfExists = spark._effectDefinitions
                        .Where(effect =>
                        {
                            GuidAttribute.TryGet(effect.type, out var guidDefinition, true);
                            return guidDefinition == effectJson.GuidDefinition && (effect.name ?? effectJson.Name) == effectJson.Name;
                        }).ToArray();

                    switch (effectDefinitionIfExists.Length)
                    {
                        case 0:
                            RequireComplete("UnknownEffect", $"Effect '{effectJson.Name}' ({effectJson.GuidDefinition}) is not supported.", BookLoadOutcome.Unsupported);
                            if (strictRestoration)
                            {
                                throw new InvalidOperationException($"Failed to locate EffectDefinition {effectJson.Name} in {spark.Name}.");
                            }
                            Debug.LogWarning($"Failed to locate EffectDefinition {effectJson.Name} in {spark.Name}");
                            break;
                        case 1:
                            var effectDefinition = effectDefinitionIfExists.First();
                            var effect = Effect.CreateInstance(effectDefinition.type, spark, effectDefinition.name);
                            try
                            {
                                if (strictRestoration)
                                {
                                    ValidateRestorationParameters(effectJson, effect);
                                }
                                effectJson.Apply(effect);
                            }
                            catch when (strictRestoration)
                            {
                                effect.Destroy();
                                throw;
                            }
                            spark.EffectInstances.Add(effect);
                            break;
                        default:
                            RequireComplete("AmbiguousEffect", $"Multiple effects resolve to {effectJson.GuidDefinition}.");
                            if (strictRestoration)
                            {
                                throw new InvalidOperationException($"Encountered multiple Effects with GUID {effectJson.GuidDefinition} in {spark.Name}.");
                            }
                            Debug.LogError($"Encountered multiple Effects with GUID {effectJson.GuidDefinition} in {spark.Name}");
                            break;
                    }
                }
            }

            public void ConnectEffects(Spark spark, ConcurrentDictionary<System.Guid, IEffect> guidToEffect)
            {
                ConnectEffects(spark, guidToEffect, strictRestoration: false);
            }

            /// <summary>
            /// The check runs one way: every saved parameter label must exist on the behavior, but
            /// the behavior may have parameters the save lacks.
            /// </summary>
            private static void ValidateRestorationParameters(Behavior.Json json, IBehavior behavior)
            {
                var parameters = behavior.GetParams();
                foreach (var jsonParameter in json.Params)
                {
                    if (parameters.FindByLabel(jsonParameter.Key) == null)
                    {
                        throw new InvalidOperationException($"Failed to locate parameter {jsonParameter.Key} in {behavior.Name} during restoration.");
                    }
                }
            }

            /// <summary>
            /// Must run after Apply, because it finds causes and effects by the instance GUIDs
            /// Apply restored. In lenient mode, saved entries whose instance was never created (for
            /// example, one with an unknown definition) are skipped.
            /// </summary>
            internal void ConnectEffects(Spark spark, ConcurrentDictionary<System.Guid, IEffect> guidToEffect, bool strictRestoration)
            {
                foreach (var causeJson in CauseInstances)
                {
                    var cause = spark.CauseInstances.FirstOrDefault(x => x.GuidInstance == causeJson.GuidInstance);
                    
                    if (cause == null)
                    {
                        if (strictRestoration)
                        {
                            throw new InvalidOperationException($"Failed to locate Cause {causeJson.GuidInstance} in {spark.Name}.");
                        }

                        continue;
                    }

                    for (var slotIndex = 0; slotIndex < causeJson.Effects.Count; slotIndex++)
                    {
                        // Output slots grow to match the saved slot count. With three saved slots
                        // and one existing output, AddOutput runs for indices 1 and 2.
                        if (cause.Outputs.Count <= slotIndex)
                        {
                            ((Cause)cause).AddOutput();
                        }
                            
                        foreach (var interactionGuid in causeJson.Effects[slotIndex])
                        {	
                            if (guidToEffect.TryGetValue(interactionGuid, out var interaction))
                            {
                                cause.Register(interaction, slotIndex);
                                continue;
                            }

                            // This is reported before the fallback search, so during a chapter
                            // preparation a link missing from guidToEffect fails even if the
                            // effect exists on a loaded spark.
                            RequireComplete("MissingBehaviorReference", $"Effect {interactionGuid} referenced by cause {causeJson.GuidInstance} is missing.");
                            // Fallback: search the effect instances of every loaded spark. This
                            // lets a cause link reach effects that are not in guidToEffect.
                            interaction = AssetCache.Instance.LoadedSparks.SelectMany(x => x.EffectInstances).FirstOrDefault(x => x.GuidInstance == interactionGuid);
                            if (interaction != null)
                            {
                                cause.Register(interaction, slotIndex);
                                continue;
                            }

                            if (strictRestoration)
                            {
                                throw new InvalidOperationException($"Failed to connect Effect {interactionGuid} to Cause {causeJson.GuidInstance}.");
                            }
                            Debug.LogWarning($"Failed to connect Effect {interactionGuid} to Cause {causeJson.GuidInstance}");
                        }
                    }
                }

                foreach (var effectJson in EffectInstances)
                {
                    var effect = spark.EffectInstances.FirstOrDefault(x => x.GuidInstance	== effectJson.GuidInstance);


                    if (effect == null)
                    {
                        if (strictRestoration)
                        {
                            throw new InvalidOperationException($"Failed to locate Effect {effectJson.GuidInstance} in {spark.Name}.");
                        }

                        continue;
                    }
                    
                    for (var slotIndex = 0; slotIndex < effectJson.Effects.Count; slotIndex++)
                    {
                        if (effect.Outputs.Count <= slotIndex)
                        {
                            ((Effect)effect).AddOutput();
                        }

                        foreach (var interactionGuid in effectJson.Effects[slotIndex])
                        {
                            if (guidToEffect.TryGetValue(interactionGuid, out var interaction))
                            {
                                effect.Register(interaction, slotIndex);
                                continue;
                            }

                            // Effect-to-effect links have no loaded-spark fallback; they resolve
                            // only through guidToEffect.
                            RequireComplete("MissingBehaviorReference", $"Effect {interactionGuid} referenced by effect {effectJson.GuidInstance} is missing.");
                            if (strictRestoration)
                            {
                                throw new InvalidOperationException($"Failed to connect Effect {interactionGuid} to Effect {effectJson.GuidInstance}.");
                            }
                            Debug.LogWarning($"Failed to connect Effect {interactionGuid} to Effect {effectJson.GuidInstance}");
                        }
                    }
                }
            }
            
            public Json(Spark spark) : base(spark)
            {
                GuidInstance = spark.GuidInstance;
                Traits = spark.Traits.Select(x => new TraitJson(x)).ToList();
                if (spark is Configs.Audio audioSpark)
                {
                    // Legacy traits whose GUID already belongs to an active trait are left out, so
                    // no trait is written twice.
                    var activeTraitIds = Traits.Select(trait => trait.Guid).ToHashSet();
                    Traits.AddRange(audioSpark.PreservedLegacyTraits
                        .Where(trait => !activeTraitIds.Contains(trait.Guid))
                        .Select(trait => new TraitJson
                        {
                            Guid = trait.Guid,
                            Label = trait.Label,
                            Json = trait.Json
                        }));
                }
                CauseInstances = spark.CauseInstances.Select(x => new Cause.Json(x)).ToList();
                EffectInstances = spark.EffectInstances.Select(x => new Effect.Json(x)).ToList();

                if (spark is IHoldUIContainer containerSpark)
                {
                    // Contained sparks are serialized recursively, each keeping its own instance
                    // GUID for the clone paths to remap.
                    ContainedSparks = containerSpark.Container.SparksContained.Select(x => new Spark.Json(x)).ToList();
                }
            }

            /// <summary>
            /// Signal that the spark is not usable if it was loaded inside a PreparationStep.
            /// </summary>
            private void RequireComplete(string reason, string diagnostic, BookLoadOutcome outcome = BookLoadOutcome.Failed)
            {
                // Outside a chapter preparation this does nothing, and the caller decides between
                // throwing and logging. Unknown definitions pass Unsupported; other failures
                // default to Failed.
                if (ChapterPreparation.Current != null)
                {
                    throw new BookContentException(reason, diagnostic, GuidInstance.ToString(), outcome);
                }
            }
        }

        private GameObject _actor;
        private Texture2D _preview;
        private string _nameInstance;
        private readonly List<(Type type, string name)> _causeDefinitions = new List<(Type type, string name)>();
        private readonly List<(Type type, string name)> _effectDefinitions = new List<(Type type, string name)>();
        private readonly Dictionary<Type, List<Trait>> _traits = new Dictionary<Type, List<Trait>>();
        [CanBeNull]
        private UIContainer _containedIn;

        /// <summary>
        /// Null until InitializeMain runs; a value assigned earlier is kept there.
        /// </summary>
        public bool? IsInitialized = null;

        public string ActorPath;

        protected Spark()
        {
            // The name and GUID set here are provisional. InitializeMain resets the name, and
            // Apply or the clone GUID remap replaces the instance GUID.
            NameInstance = NameFile;

            // This instance GUID will persist always
            this.GuidInstance = System.Guid.NewGuid();
        }

        public Task<Spark> Clone()
        {
            return Clone(CancellationToken.None);
        }

        public async Task<Spark> Clone(CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();

            var json = new Spark.Json(this);
            // Instance GUIDs are replaced so the clone and its contained sparks do not collide
            // with the original's.
            json = AssetCloneUtilities.ReplaceSparkInstanceGuids(json, out var guidMap);

            var spark = await SparkJsonLoader.Instance.Load(json);
            try
            {
                cancellationToken.ThrowIfCancellationRequested();

                // Links back into the clone are expected. Links to behaviors on another spark are
                // kept but warned about. EffectInstances is accepted here because IEffect converts
                // to ICause.
                PortMissingBehaviorConnections(spark.CauseInstances);
                PortMissingBehaviorConnections(spark.EffectInstances);

                cancellationToken.ThrowIfCancellationRequested();

                IncrementNameIfDuplicate(spark);

                cancellationToken.ThrowIfCancellationRequested();

                // Added to the cache only after renaming; IncrementNameIfDuplicate excludes the
                // spark itself in any case.
                AssetCache.Instance.LoadedSparks.Add(spark);

                cancellationToken.ThrowIfCancellationRequested();
                return spark;

                void PortMissingBehaviorConnections(IEnumerable<ICause> behaviors)
                {
                    foreach (var behavior in behaviors)
                    {
                        foreach (var slot in behavior.Outputs)
                        {
                            foreach (var target in slot)
                            {
                                var targetSpark = target.Spark as Spark;
                                if (targetSpark == spark)
                                {
                                    continue;
                                }

                                Debug.LogWarning($"Found connection from cloned Spark ({spark.NameInstance}) to behavior ({target.Name}) on external Spark ({targetSpark.NameInstance}). This is an unsupported node-graph structure that may have unexpected consequences.");
                            }
                        }
                    }
                }
            }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
            {
                // Cancellation at any checkpoint after Load, including after the cache add,
                // removes the clone from the cache and destroys it. The filter sends only
                // cancellation of this token down this path.
                if (spark != null)
                {
                    AssetCache.Instance.LoadedSparks.Remove(spark);
                    spark.Destroy();
                }
                throw;
            }
        }
        
        /// <summary>
        /// Create a runtime instance of this spark.
        /// </summary>
        /// <param name="actor"></param>
        /// <param name="preview"></param>
        /// <param name="metadata"></param>
        /// <param name="bundledAssets"></param>
        /// <param name="bundledScripts"></param>
        /// <returns>the instantiated Spark</returns>
        public static Spark Construct(GameObject actor, Texture2D preview, SparkMetadata metadata, BundledAssetInfo[] bundledAssets, string[] bundledScripts)
        {
            // Returns null when the metadata cannot be instantiated, so callers must check the
            // result.
            var spark = Instantiate<Spark>(metadata);
            if (spark == null)
            {
                Debug.LogError($"Failed to instantiate Spark:\n  Type: {metadata.Type}\n  Name: {metadata.Name}\n" +
                               $"  File Guid: {metadata.Guid}");
                return null;
            }
            ConfigActor(actor, metadata);
            spark.Actor = actor;
            spark.Preview = preview;
            spark.BundledAssetInfos = bundledAssets ?? Array.Empty<BundledAssetInfo>();
            spark.BundledScripts = bundledScripts ?? Array.Empty<string>();
            // Paths go into a map shared by all sparks; a path already registered by another spark
            // is overwritten with this spark's info.
            RegisterBundledAssetInfos(spark.BundledAssetInfos);
            AssetRef<Spark, SparkRef>.Attach(spark, spark.Actor);
            // Captured at construction. While a deferred activation is current, WhenActivated and
            // WhenPublished queue their work on it instead of running it at once.
            spark.PreparationActivation = DeferredActivation.Current;
            ChapterPreparation.Current?.Register(spark);
            // Inside a deferred activation, an initialization failure propagates so the whole
            // preparation fails. Otherwise it is logged and the spark is still returned, possibly
            // only partly initialized.
            try
            {
                spark.InitializeMain();
            }
            catch (Exception exception)
            {
                if (spark.PreparationActivation != null) throw;
                Debug.LogException(exception);
            }
            
            // Must come after InitializeMain, which resets NameInstance to the file name.
            IncrementNameIfDuplicate(spark);
            return spark;
        }

        /// <summary>
        /// Null when the spark was constructed outside a deferred activation.
        /// </summary>
        internal DeferredActivation PreparationActivation { get; private set; }

        /// <summary>
        /// With no deferred activation the action runs at once and restore goes unused. Otherwise
        /// both are queued on PreparationActivation.
        /// </summary>
        protected internal void WhenActivated(Action action, Action restore = null)
        {
            if (PreparationActivation == null)
            {
                action();
                return;
            }

            PreparationActivation.Enqueue(action, restore);
        }

        /// <summary>
        /// Used to gate Events which must wait for all SSOT properties to load before running.
        /// </summary>
        /// <example>
        /// Dink's body animation set must load prior to playing. 
        /// Dink's body animation set, however, is not pre-fetched anywhere, so a check is made to confirm assets are initialized before executing effects which use them.
        /// </example>
        protected internal void WhenPublished(Action action)
        {
            // With no deferred activation the action runs at once; otherwise it waits until the
            // activation completes.
            if (PreparationActivation == null)
            {
                action();
                return;
            }

            PreparationActivation.OnCompleted(action);
        }

        /// <summary>
        /// Deinitialize script content, destroy the GameObject, and destroy all connections to and from the Spark.
        /// </summary>
        public override void Destroy()
        {
			// Subclass deinitialization runs first, while its traits, causes and effects are still
			// alive; the per-frame callback is removed as well.
			DeInitializeMain();
            
            // Delete all instance traits for this Spark.
            // Avoid losing the reference to the list of traits until after the spark has finished deinitializing.
            Traits.ForEach(x => x.Destroy());
            CauseInstances.ForEach(x => x.Destroy());
            EffectInstances.ForEach(x => x.Destroy());

            if (Actor != null)
            {
                ActorUtils.Destroy(Actor);
            }
            if (Preview != null)
            {
                ActorUtils.Destroy(Preview);
            }
            // The spark leaves the selection and every loaded chapter, and base.Destroy runs last.
            AssetCache.Instance.SelectedSparks.Remove(this);
            foreach (var chapter in AssetCache.Instance.LoadedChapters)
            {
                chapter.Sparks.Remove(this);
            }
            base.Destroy();
        }

        public static void IncrementNameIfDuplicate(Spark spark)
        {
            // tempNames is one static buffer shared by all calls, cleared before and after use.
            // The spark itself is left out so it never counts as a duplicate of its own name.
            tempNames.Clear();
            foreach (var s in AssetCache.Instance.LoadedSparks)
            {
                if (s != spark)
                {
                    tempNames.Add(s.NameInstance);
                }
            }
            spark.NameInstance = NameUtility.IncrementNameIfDuplicate(spark.NameInstance, tempNames);
            // Unity's bool conversion is false for a missing or destroyed actor, so only a live
            // actor is renamed.
            if (spark.Actor)
            {
                spark.Actor.name = spark.NameInstance;
            }
            tempNames.Clear();
        }

        /// <summary>
        /// Assigns a new cause which may be created on this spark. Must be called from the constructor.
        /// </summary>
        /// <typeparam name="TCause">The cause.</typeparam>
        protected void AddCauseDefinition<TCause>() where TCause : Cause
        {
            AddCauseDefinition(typeof(TCause));
        }

        /// <summary>
        /// Assigns a new cause which may be created on this spark. Must be called from the constructor.
        /// </summary>
        /// <typeparam name="TCause">The cause.</typeparam>
        protected void AddCauseDefinition<TCause>(string name) where TCause : Cause
        {
            AddCauseDefinition(typeof(TCause), name);
        }

        protected void AddCauseDefinition(Type causeType)
        {
            AddCauseDefinition(causeType, null);
        }

        protected void AddCauseDefinition(Type causeType, string name)
        {
            if (!typeof(Cause).IsAssignableFrom(causeType))
            {
                LogUtility.LogError($"You are trying to add the type {causeType} to the list of Cause definitions but it does not inherit from Cause.");
                return;
            }

            // Types without a GuidAttribute are skipped silently, since Apply matches saved causes
            // to definitions by that GUID and could never restore them.
            if (!GuidAttribute.Has(causeType))
            {
                return;
            }

            // Each (type, name) pair is registered once; the same type may appear again under
            // another name.
            if (!_causeDefinitions.Contains((causeType, name)))
            {
                _causeDefinitions.Add((causeType, name));
            }
        }

        /// <summary>
        /// Unassigns a cause from the possibility to be created on this spark.
        /// </summary>
        /// <typeparam name="TCause"> The cause. </typeparam>
        /// <param name="name"> The name of the cause to remove. If null, the cause definition without a name will be removed. </param>
        protected void RemoveCauseDefinition<TCause>(string name = null) where TCause : Cause
        {
            Type type = typeof(TCause);
            // The name must match exactly; a null name removes only the unnamed definition.
            if (_causeDefinitions.Contains((type, name)))
            {
                _causeDefinitions.Remove((type, name));
            }
        }

        /// <summary>
        /// Assigns a new effect which may be created on this spark. Must be called from the constructor.
        /// </summary>
        /// <typeparam name="TEffect">The effect.</typeparam>
        protected void AddEffectDefinition<TEffect>() where TEffect : Effect
        {
            AddEffectDefinition(typeof(TEffect));
        }

        /// <summary>
        /// Assigns a new effect which may be created on this spark. Must be called from the constructor.
        /// </summary>
        /// <typeparam name="TEffect">The effect.</typeparam>
        protected void AddEffectDefinition<TEffect>(string name) where TEffect : Effect
        {
            AddEffectDefinition(typeof(TEffect), name);
        }

        protected void AddEffectDefinition(Type effectType)
        {
            AddEffectDefinition(effectType, null);
        }

        protected void AddEffectDefinition(Type effectType, string name)
        {
            if (!typeof(Effect).IsAssignableFrom(effectType))
            {
                LogUtility.LogError($"You are trying to add the type {effectType} to the list of Effect definitions but it does not inherit from Effect.");
                return;
            }

            // As with causes, effect types without a GuidAttribute could never be matched on
            // restore and are skipped.
            if (!GuidAttribute.Has(effectType))
            {
                return;
            }

            // Each (type, name) pair is registered once.
            if (!_effectDefinitions.Contains((effectType, name)))
            {
                _effectDefinitions.Add((effectType, name));
            }
        }

        /// <summary>
        /// Unassigns an effect from the possibility to be created on this spark.
        /// </summary>
        /// <typeparam name="TEffect"> The effect. </typeparam>
        /// <param name="name"> The name of the effect to remove. If null, the effect definition without a name will be removed. </param>
        protected void RemoveEffectDefinition<TEffect>(string name = null) where TEffect : Effect
        {
            Type type = typeof(TEffect);
            // A null name removes only the unnamed definition.
            if (_effectDefinitions.Contains((type, name)))
            {
                _effectDefinitions.Remove((type, name));
            }
        }

        /// <summary>
        /// Assigns a new trait to this spark. Must be called only within the constructor.
        /// </summary>
        /// <param name="sparkType">The spark type to apply this trait to.</param>
        /// <param name="trait">The trait.</param>
        protected void AddTrait(Type sparkType, Trait trait)
        {
            // Traits are grouped by spark type. A list is created on first use, and duplicates are
            // not checked.
            if (!_traits.TryGetValue(sparkType, out var traitList))
            {
                traitList = new List<Trait>();
                _traits[sparkType] = traitList;
            }

            traitList.Add(trait);
        }

        /// <summary>
        /// Removes a trait from the Trait dictionary.
        /// </summary>
        /// <param name="sparkType">The spark type to remove this trait from.</param>
        protected void RemoveTrait(Type sparkType, Type traitType)
        {
            RemoveTrait(sparkType, traitType, string.Empty);
        }

        /// <summary>
        /// Removes a trait from the Trait dictionary.
        /// </summary>
        /// <param name="sparkType">The spark type to remove this trait from.</param>
        protected void RemoveTrait(Type sparkType, string traitLabel)
        {
            RemoveTrait(sparkType, null, traitLabel);
        }

        /// <summary>
        /// Removes a trait from the Trait dictionary.
        /// </summary>
        /// <param name="sparkType">The spark type to remove this trait from.</param>
        protected void RemoveTrait(Type sparkType, Type traitType, string traitLabel)
        {
            if (!_traits.TryGetValue(sparkType, out var traitList))
            {
                return;
            }
            Trait trait = null;

            // With a type given, an empty label matches any label; with no type, the label alone
            // decides. A null type with an empty label matches nothing and only logs a warning.
            if (traitType != null)
            {
                trait = traitList.FirstOrDefault(x => x.GetType() == traitType && (traitLabel == string.Empty || x.Label == traitLabel));
            }
            else if (traitLabel != string.Empty)
            {
                trait = traitList.FirstOrDefault(x => x.Label == traitLabel);
            }

            if (trait == null)
            {
                Debug.LogWarning($"[Spark] No trait with type {traitType} and label {traitLabel} could be found to remove.");
                return;
            }

            // Only the first match is removed, and the trait itself is not destroyed here.
            traitList.Remove(trait);
        }

        /// <summary>
        /// Gets the first trait on this Spark of type T, if any.
        /// </summary>
        /// <typeparam name="T">The type of trait to find.</typeparam>
        /// <returns>The first trait of type T, or null if not found.</returns>
        public T GetTrait<T>() where T : ITrait
        {
            return (T)GetTrait(typeof(T));
        }

        /// <summary>
        /// Gets the first trait on this Spark of type traitType, if any.
        /// </summary>
        /// <param name="traitType">The type of trait to find.</param>
        /// <returns>The first trait of type traitType, or null if not found.</returns>
        public ITrait GetTrait(Type traitType)
        {
            foreach (var kvp in _traits)
            {
                // Only the exact runtime type matches, so a subclass of traitType is not found.
                // The first match in dictionary order wins.
                var foundTrait = kvp.Value.Find(x => x.GetType() == traitType);
                if (foundTrait != null)
                    return foundTrait;
            }
            return null;
        }

        /// <summary>
        /// Tries to get the first trait on this Spark of type T.
        /// </summary>
        /// <typeparam name="T">The type of trait to find.</typeparam>
        /// <param name="trait">The trait of type T, or null if not found.</param>
        /// <returns>True if the trait was found, false otherwise.</returns>
        public bool TryGetTrait<T>(out T trait) where T : ITrait
        {
            trait = (T)GetTrait(typeof(T));
            return trait != null;
        }

        /// <summary>
        /// Tries to get the first trait on this Spark of type traitType.
        /// </summary>
        /// <param name="traitType">The type of trait to find.</param>
        /// <param name="trait">The trait of type traitType, or null if not found.</param>
        /// <returns>True if the trait was found, false otherwise.</returns>
        public bool TryGetTrait(Type traitType, out ITrait trait)
        {
            trait = GetTrait(traitType);
            return trait != null;
        }

        /// <summary>
        /// Returns a list of Cause definitions, optionally excluding deprecated ones.
        /// </summary>
        /// <param name="includeDeprecated">Whether to include deprecated Causes.</param>
        /// <returns>List of Cause definitions.</returns>
        public ReadOnlyCollection<(Type type, string name)> GetCauseDefinitions(bool includeDeprecated = true)
        {
            return GetCauseDefinitions(includeDeprecated, true);
        }

        /// <summary>
        /// Returns a list of Cause definitions, optionally excluding deprecated and/or advanced ones.
        /// </summary>
        /// <param name="includeDeprecated">Whether to include deprecated Causes.</param>
        /// <param name="includeAdvanced">Whether to include advanced Causes.</param>
        /// <returns>List of Cause definitions.</returns>
        public ReadOnlyCollection<(Type type, string name)> GetCauseDefinitions(bool includeDeprecated, bool includeAdvanced)
        {
            // With both flags set, the live internal list is wrapped, so later additions and
            // removals show through. Filtered results are snapshots.
            if (includeDeprecated && includeAdvanced)
            {
                return _causeDefinitions.AsReadOnly();
            }

            return _causeDefinitions.Where(type => (includeDeprecated || !DeprecatedAttribute.IsDeprecated(type.type)) && (includeAdvanced || !AdvancedAttribute.IsAdvanced(type.type))).ToList().AsReadOnly();
        }

        /// <summary>
        /// Returns a list of Effect definitions, optionally excluding deprecated ones.
        /// </summary>
        /// <param name="includeDeprecated">Whether to include deprecated Effects.</param>
        /// <returns>List of Effect definitions.</returns>
        public ReadOnlyCollection<(Type type, string name)> GetEffectDefinitions(bool includeDeprecated = true)
        {
            return GetEffectDefinitions(includeDeprecated, true);
        }

        /// <summary>
        /// Returns a list of Effect definitions, optionally excluding deprecated and/or advanced ones.
        /// </summary>
        /// <param name="includeDeprecated">Whether to include deprecated Effects.</param>
        /// <param name="includeAdvanced">Whether to include advanced Effects.</param>
        /// <returns>List of Effect definitions.</returns>
        public ReadOnlyCollection<(Type type, string name)> GetEffectDefinitions(bool includeDeprecated, bool includeAdvanced)
        {
            if (includeDeprecated && includeAdvanced)
            {
                return _effectDefinitions.AsReadOnly();
            }

            return _effectDefinitions.Where(type => (includeDeprecated || !DeprecatedAttribute.IsDeprecated(type.type)) && (includeAdvanced || !AdvancedAttribute.IsAdvanced(type.type))).ToList().AsReadOnly();
        }

        /// <summary>
        /// Returns a list of trait implementations based on the provided Spark type.
        /// </summary>
        /// <param name="sparkType">The type of Spark to search for traits.</param>
        /// <param name="includeDeprecated">Whether to include deprecated Traits.</param>
        /// <returns>List of traits that match the provided type, or null if none were found.</returns>
        public IEnumerable<ITrait> GetTraitsBySparkType(Type sparkType, bool includeDeprecated = true)
        {
            if (_traits.TryGetValue(sparkType, out var traitList))
            {
                if (!includeDeprecated)
                {
                    return traitList.Where(x => !DeprecatedAttribute.IsDeprecated(x.GetType())).ToList().AsReadOnly();
                }

                return traitList.AsReadOnly();
            }

            // Returns null rather than an empty sequence when no trait is registered for
            // sparkType.
            return null;
        }
        
        internal static void ConfigActor(GameObject actor, Metadata metadata)
        {
            bool hasColliderInfo = false;
            hasColliderInfo = AddActorCollider(actor, metadata, hasColliderInfo);
            // The Rigidbody is kinematic so physics does not move the actor; an existing Rigidbody
            // is left untouched.
            if (hasColliderInfo && actor.GetComponent<Rigidbody>() == null)
            {
                actor.AddComponent<Rigidbody>().isKinematic = true;
            }
        }

        private static bool AddActorCollider(GameObject actor, Metadata metadata, bool didAddCollider)
        {
            bool hasColliderType = metadata.KeyVals.ContainsKey("ColliderType");
            // Without ColliderType, the type is inferred from the actor when possible and
            // otherwise falls back to a mesh collider. Size defaults to one on each axis and
            // center to zero.
            var colliderType = hasColliderType ? metadata.KeyVals["ColliderType"] : "Mesh";
            Vector3 colliderSize = metadata.KeyVals.ContainsKey("ColliderSize") ? metadata.KeyVals["ColliderSize"].ParseVector3(Vector3.one) : Vector3.one;
            Vector3 colliderCenter = metadata.KeyVals.ContainsKey("ColliderCenter") ? metadata.KeyVals["ColliderCenter"].ParseVector3(Vector3.zero) : Vector3.zero;

            if (!hasColliderType && ColliderUtility.TryInferPrimitiveColliderType(actor, out var inferredColliderType))
            {
                // The inferred path ignores ColliderSize and passes negativeInfinity as the size.
                ColliderUtility.AddOtherCollider(actor, colliderCenter, Vector3.negativeInfinity, inferredColliderType, ref didAddCollider);
                return didAddCollider;
            }

            // The parse ignores letter case. An unknown value logs an error and adds no collider,
            // so no Rigidbody follows either.
            if (Enum.TryParse(colliderType, true, out ColliderUtility.ColliderTypes colliderTypeEnum))
            {
                if (colliderTypeEnum == ColliderUtility.ColliderTypes.Mesh)
                {
                    ColliderUtility.AddMeshCollider(actor, ref didAddCollider);
                }
                else
                {
                    ColliderUtility.AddOtherCollider(actor, colliderCenter, colliderSize, colliderTypeEnum, ref didAddCollider);
                }
            }
            else
            {
                LogUtility.LogError("Invalid collider type: '" + colliderType + "'");
            }

            return didAddCollider;
        }
        
        private void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        private bool SetField<T>(ref T field, T value, [CallerMemberName] string propertyName = null)
        {
            // No PropertyChanged event is raised when the value is unchanged.
            if (EqualityComparer<T>.Default.Equals(field, value)) return false;
            field = value;
            OnPropertyChanged(propertyName);
            return true;
        }

        internal static bool TryGetBundledAssetInfo(string path, out BundledAssetInfo info)
        {
            // Blank paths never match. Lookups ignore case, and a path registered in relative form
            // is also found by its full form.
            if (string.IsNullOrWhiteSpace(path))
            {
                info = default;
                return false;
            }

            return _pathToBundledInfo.TryGetValue(path, out info);
        }

        private static void RegisterBundledAssetInfos(IEnumerable<BundledAssetInfo> infos)
        {
            if (infos == null) return;
            foreach (var info in infos)
            {
                // Entries without a path are skipped.
                if (string.IsNullOrWhiteSpace(info.Path)) continue;
                _pathToBundledInfo[info.Path] = info;
                // GetFullPath resolves a relative path against the process's current directory. A
                // path it rejects throws here and is passed over, leaving the as-given entry in
                // place.
                try
                {
                    // Also index by full path to be resilient to changes in how path is stored
                    var full = System.IO.Path.GetFullPath(info.Path);
                    _pathToBundledInfo[full] = info;
                }
                catch { }
                LogUtility.Log($"[BundledAssetRegistry] Registered asset name='{info.Name}' type='{info.Type}' path='{info.Path}'");
            }
        }
        private void InitializeMain()
        {
            // Metadata-driven definitions come first, then the built-ins; duplicate pairs are
            // ignored by the Add methods.
            AddEmberElements();
            AddDynamicElements();
            // Define built-in causes and effects
            AddCauseDefinition<CauseTraitIs>();
            AddEffectDefinition<EffectModify>();
            AddEffectDefinition<EffectIfTraitIs>();
            AddEffectDefinition<EffectDeprecatedModify>();
            // Any name set before initialization is reset to the file name here.
            NameInstance = NameFile;
            
            var type = typeof(Spark);
            // The instance name is exposed as a trait, so it is edited and serialized like any
            // other trait value.
            var traitName = new TraitAnonymous<string>
                ("Instance Name",
                () => NameInstance,
                (newValue) => NameInstance = newValue);
            AddTrait(type, traitName);

            // Sets a value only while it is still null, so an earlier assignment such as false is
            // kept.
            IsInitialized ??= true;

            Lifecycle.OnUpdate(OnFrame);
            Initialize();
        }

        private void DeInitializeMain()
        {
            // Removed before DeInitialize, so OnFrame does not run against a half-torn-down spark.
            Lifecycle.OnUpdateRemove(OnFrame);
            DeInitialize();
        }
        
        protected abstract void Initialize();

        protected abstract void DeInitialize();

        protected virtual void OnFrame()
        {
            // Left unimplemented for potential override.
        }

        protected void EnforceMutualExclusivity<T>() where T : Spark
        {
            IsMutuallyExclusive = true;
            // During a chapter preparation, exclusivity is handed to the preparation instead of
            // destroying sparks now.
            if (ChapterPreparation.Current != null)
            {
                ChapterPreparation.Current.RequireExclusive(typeof(T));
                return;
            }
            // The query is lazy, so each pass re-reads LoadedSparks; the loop ends only once no
            // spark of type T remains in it.
            var pool = AssetCache.Instance.LoadedSparks.Where(x => x is T);
            while (pool.Any())
            {
                pool.First().Destroy();
            }
        }

        /// <summary>
        /// Configures instances of cause types which are on the Ember spark.
        /// </summary>
        private void AddEmberElements()
        {
            foreach (var emberCause in Metadata.EmberCauses)
            {
                // Each ember name becomes its own named CauseEmber definition, matched by that
                // name on restore.
                AddCauseDefinition<CauseEmber>(emberCause);
            }

            foreach (var emberEffect in Metadata.EmberEffects)
            {
                AddEffectDefinition<EffectEmber>(emberEffect);
            }

            foreach (var emberTrait in Metadata.EmberTraits)
            {
                AddTrait(typeof(Spark), TraitEmber.Construct(this, emberTrait));
            }
        }

        /// <summary>
        /// Configures instances of elements specified by its instance json representation.
        /// </summary>
        private void AddDynamicElements()
        {
            foreach (var causeString in Metadata.Causes)
            {
                // Type.GetType with a name that is not assembly-qualified searches only the
                // calling assembly and the core library. Names that do not resolve are skipped
                // without a log.
                var type = System.Type.GetType(causeString);
                if (type != null)
                {
                    AddCauseDefinition(type);
                }
            }

            foreach (var effectString in Metadata.Effects)
            {
                var type = System.Type.GetType(effectString);
                if (type != null)
                {
                    AddEffectDefinition(type);
                }
            }

            foreach (var traitString in Metadata.Traits)
            {
                // Traits receive this spark as their constructor argument; any that fail to
                // instantiate are skipped.
                var trait = ValdeDor.Common.Utilities.Instantiate.FromString<Trait>(traitString, new object[]{this});
                if (trait != null)
                {
                    AddTrait(typeof(Spark), trait);
                }
            }
        }

        /// <summary>
        /// Destroys a partially projected Spark without suppressing actor lifecycle hooks.
        /// </summary>
        /// <param name="preserveFallbackActor">Whether the Actor only carries this failed projection.</param>
        internal void DestroyAfterFailedRestoration(bool preserveFallbackActor)
        {
            // The actor is kept: its SparkRef is removed and the reference dropped, so Destroy
            // below runs the lifecycle hooks without destroying the GameObject. Object.Destroy
            // removes the component at the end of the frame.
            if (preserveFallbackActor && Actor != null)
            {
                var actorRef = Actor.GetComponent<SparkRef>();
                if (actorRef != null)
                {
                    UnityEngine.Object.Destroy(actorRef);
                }
                _actor = null;
            }

            Destroy();
        }
    }
}
