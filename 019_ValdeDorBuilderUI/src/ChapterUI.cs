/*
 * Holds the editor-side layout of one chapter: sub-graphs, comments, behavior nodes, reroute
 * points with the routes through them, and connections from step sub-graph outputs to effects. The
 * chapter asset itself is not serialized. It is found again by Guid in the loaded book the first
 * time Target is read. Reroutes and step boundary connections refer to other nodes by Guid, so
 * deleting a behavior or a step sub-graph needs a matching Remove call here to drop the entries
 * that point at it. Clone deep-copies the whole layout through a JSON round trip and then rewrites
 * every stored id.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ValdeDor.Builder.UI.BindableAssets;
using ValdeDor.Builder.UI.NodeGraph;
using ValdeDor.Common.Architecture.Entities;
using ValdeDor.Common.Assets.Types.Chapters;
using ValdeDor.Common.Assets.Types.Common;
using ValdeDor.Common.Assets.Types.Sparks;
using ValdeDor.Common.Assets.Types.Utilities;
using ValdeDor.Common.Utilities;
using ValdeDor.Common.Utilities.UI;
using Newtonsoft.Json;
using UnityEngine;


namespace ValdeDor.Builder.UI
{
    [Serializable]
    public class ChapterUI : IGuid, IParent<SubGraph>, IParent<Comment>, IParent<BehaviorUI>, IMatchable, IPosition2d
    {
        public Vector2 Position { get; set; }

        public Guid Guid { get; set; }

        private readonly List<Spark> sparks = new();

        private readonly Dictionary<IReadOnlyList<IBehavior>, IList<BehaviorUI>> sourceToDestinationDict = new();

        public ClearableObservableCollection<SubGraph> SubGraphs { get; } = new();
        public ClearableObservableCollection<Comment> Comments { get; } = new();
        public ClearableObservableCollection<RerouteUI> Reroutes { get; } = new();
        public ClearableObservableCollection<RerouteRoute> RerouteRoutes { get; } = new();
        public ClearableObservableCollection<BehaviorUI> Behaviors { get; } = new();
        public ClearableObservableCollection<StepBoundaryConnectionDefinition> StepBoundaryConnections { get; } = new();



        /// <summary>
        /// Cached chapter asset. It is left out of JSON, so a saved layout stores only Guid and the
        /// asset is looked up again after loading.
        /// </summary>
        [JsonIgnore]
        private Chapter target;
        [JsonIgnore]
        public Chapter Target
        {
            get
            {
                // Looks the chapter up only while the cache is null. A failed lookup stores null
                // again, so the next read retries instead of keeping the miss.
                return target = target != null
                    ? target
                    : BuilderUIUtility.FindChapter(Singleton<AssetCache>.Instance.LoadedBook, Guid);
            }
        }

        /// <summary>
        /// These are the settings for the Clone round trip. Objects reference handling writes an
        /// instance reached twice only once and restores it as one shared object, and Ignore keeps
        /// a reference loop from throwing.
        /// </summary>
        private readonly JsonSerializerSettings jsonSettings = new()
        {
            Formatting = Formatting.Indented,
            ReferenceLoopHandling = ReferenceLoopHandling.Ignore,
            PreserveReferencesHandling = PreserveReferencesHandling.Objects
        };


        /// <summary>
        /// Used when a layout is deserialized, as in Clone. Guid and the collections are then
        /// filled from JSON, and Target is resolved lazily.
        /// </summary>
        public ChapterUI() { }

        /// <summary>
        /// Takes the chapter as the cached target and copies its Guid, so chapter must not be null.
        /// </summary>
        public ChapterUI(Chapter chapter)
        {
            target = chapter;
            Guid = target.Guid;
        }

        ICollection<SubGraph> IParent<SubGraph>.Children => SubGraphs;
        ICollection<Comment> IParent<Comment>.Children => Comments;
        ICollection<BehaviorUI> IParent<BehaviorUI>.Children => Behaviors;

        /// <summary>
        /// Returns the first non-null route that matches all four keys, or null when none does.
        /// RerouteGuids plays no part in the match.
        /// </summary>
        public RerouteRoute GetRerouteRoute(Guid sourceGuid, int sourceOutputIndex, AssetType sourceAssetType, Guid targetEffectGuid)
        {
            return RerouteRoutes.FirstOrDefault(route =>
                route != null
                && route.Matches(sourceGuid, sourceOutputIndex, sourceAssetType, targetEffectGuid));
        }

        public RerouteUI GetReroute(Guid rerouteGuid)
        {
            return Reroutes.FirstOrDefault(reroute => reroute != null && reroute.Guid == rerouteGuid);
        }

        /// <summary>
        /// Drops every route that starts or ends at the behavior, then every reroute point that one
        /// of those routes listed. Null entries in either collection are removed along the way. An
        /// empty Guid does nothing.
        /// </summary>
        public void RemoveReroutesForBehavior(Guid behaviorGuid)
        {
            if (behaviorGuid == Guid.Empty)
            {
                return;
            }

            HashSet<Guid> obsoleteRerouteGuids = new();

            // Walks backward so RemoveAt never shifts an entry that is still to be visited.
            for (int index = RerouteRoutes.Count - 1; index >= 0; index--)
            {
                RerouteRoute route = RerouteRoutes[index];
                if (route == null)
                {
                    RerouteRoutes.RemoveAt(index);
                    continue;
                }

                if (route.SourceGuid != behaviorGuid && route.TargetEffectGuid != behaviorGuid)
                {
                    continue;
                }

                foreach (Guid rerouteGuid in route.RerouteGuids)
                {
                    obsoleteRerouteGuids.Add(rerouteGuid);
                }

                RerouteRoutes.RemoveAt(index);
            }

            // This pass runs only after all routes are scanned, so the set holds every obsolete
            // reroute before any point is removed.
            for (int index = Reroutes.Count - 1; index >= 0; index--)
            {
                RerouteUI reroute = Reroutes[index];
                if (reroute == null || obsoleteRerouteGuids.Contains(reroute.Guid))
                {
                    Reroutes.RemoveAt(index);
                }
            }
        }

        /// <summary>
        /// Yields the chapter name as the only keyword, or nothing if Target cannot be resolved.
        /// </summary>
        public IEnumerable<string> GetKeywords()
        {
            if (Target == null)
            {
                yield break;
            }

            yield return Target.Name;
        }

        /// <summary>
        /// Builds a copy bound to the given chapter, passing every id inside it through
        /// UIData.RemapCloneIdentity with guidReplacements. Nodes, routes and connections in the
        /// copy then refer to each other by the replacement ids. For example, a route from behavior
        /// B through reroute R to effect E comes out with B, R and E each mapped.
        /// </summary>
        public ChapterUI Clone(IReadOnlyDictionary<Guid, Guid> guidReplacements, Chapter chapter)
        {
            Guid Remap(Guid id)
            {
                return UIData.RemapCloneIdentity(id, guidReplacements);
            }

            // The round trip yields fresh objects, so editing the copy does not alter this layout.
            // target is skipped by JsonIgnore and is set by hand below.
            var serialized = JsonConvert.SerializeObject(this, jsonSettings);
            var deserialized = JsonConvert.DeserializeObject<ChapterUI>(serialized, jsonSettings);

            deserialized.target = chapter;
            deserialized.Guid = chapter.Guid;

            foreach (var subGraph in deserialized.SubGraphs)
            {
                subGraph.Guid = Remap(subGraph.Guid);
                subGraph.StepId = Remap(subGraph.StepId);
            }

            // A behavior or comment may be listed both on the chapter and inside a sub-graph.
            // Distinct makes each instance pass through Remap once.
            foreach (var behaviorUI in deserialized.Behaviors.Concat(deserialized.SubGraphs.SelectMany(subGraph => subGraph.Behaviors)).Distinct())
            {
                behaviorUI.Guid = Remap(behaviorUI.Guid);
            }

            foreach (var comment in deserialized.Comments.Concat(deserialized.SubGraphs.SelectMany(subGraph => subGraph.Comments)).Distinct())
            {
                comment.Guid = Remap(comment.Guid);
            }

            foreach (var reroute in deserialized.Reroutes)
            {
                reroute.Guid = Remap(reroute.Guid);
            }

            // Rewrites the route endpoints and each reroute id in place, keeping the list order.
            foreach (var route in deserialized.RerouteRoutes)
            {
                route.SourceGuid = Remap(route.SourceGuid);
                route.TargetEffectGuid = Remap(route.TargetEffectGuid);
                for (int index = 0; index < route.RerouteGuids.Count; index++)
                {
                    route.RerouteGuids[index] = Remap(route.RerouteGuids[index]);
                }
            }

            // Remaps both the sub-graph and the effect end of each connection. OutputIndex is
            // copied unchanged.
            foreach (var stepBoundaryConnection in deserialized.StepBoundaryConnections)
            {
                stepBoundaryConnection.StepSubGraphGuid = Remap(stepBoundaryConnection.StepSubGraphGuid);
                stepBoundaryConnection.EffectGuid = Remap(stepBoundaryConnection.EffectGuid);
            }


            return deserialized;
        }

        /// <summary>
        /// Adds a connection from one output of a step sub-graph to an effect and returns true. It
        /// returns false and adds nothing for an empty Guid, a negative index or a triple already
        /// present. Calling Add(S, 0, E) twice stores one entry, and the second call returns false.
        /// </summary>
        public bool AddStepBoundaryConnection(Guid stepSubGraphGuid, int outputIndex, Guid effectGuid)
        {
            if (stepSubGraphGuid == Guid.Empty)
            {
                return false;
            }

            if (effectGuid == Guid.Empty)
            {
                return false;
            }

            if (outputIndex < 0)
            {
                return false;
            }

            if (HasStepBoundaryConnection(stepSubGraphGuid, outputIndex, effectGuid))
            {
                return false;
            }

            StepBoundaryConnections.Add(new StepBoundaryConnectionDefinition
            {
                StepSubGraphGuid = stepSubGraphGuid,
                OutputIndex = outputIndex,
                EffectGuid = effectGuid
            });
            return true;
        }

        /// <summary>
        /// Scans from the end and removes only the last entry that matches all three values,
        /// returning true. It returns false when nothing matches.
        /// </summary>
        public bool RemoveStepBoundaryConnection(Guid stepSubGraphGuid, int outputIndex, Guid effectGuid)
        {
            for (int i = StepBoundaryConnections.Count - 1; i >= 0; i--)
            {
                StepBoundaryConnectionDefinition connection = StepBoundaryConnections[i];
                if (connection == null)
                {
                    continue;
                }

                if (connection.StepSubGraphGuid != stepSubGraphGuid)
                {
                    continue;
                }

                if (connection.OutputIndex != outputIndex)
                {
                    continue;
                }

                if (connection.EffectGuid != effectGuid)
                {
                    continue;
                }

                StepBoundaryConnections.RemoveAt(i);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Removes every connection leaving the given sub-graph, on any output. Null entries stay
        /// in place, and an empty Guid does nothing.
        /// </summary>
        public void RemoveStepBoundaryConnections(Guid stepSubGraphGuid)
        {
            if (stepSubGraphGuid == Guid.Empty)
            {
                return;
            }

            for (int i = StepBoundaryConnections.Count - 1; i >= 0; i--)
            {
                StepBoundaryConnectionDefinition connection = StepBoundaryConnections[i];
                if (connection == null)
                {
                    continue;
                }

                if (connection.StepSubGraphGuid != stepSubGraphGuid)
                {
                    continue;
                }

                StepBoundaryConnections.RemoveAt(i);
            }
        }

        /// <summary>
        /// Removes every connection that ends at the given effect, whatever its source or output.
        /// An empty Guid does nothing.
        /// </summary>
        public void RemoveStepBoundaryConnectionsForEffect(Guid effectGuid)
        {
            if (effectGuid == Guid.Empty)
            {
                return;
            }

            for (int i = StepBoundaryConnections.Count - 1; i >= 0; i--)
            {
                StepBoundaryConnectionDefinition connection = StepBoundaryConnections[i];
                if (connection == null)
                {
                    continue;
                }

                if (connection.EffectGuid != effectGuid)
                {
                    continue;
                }

                StepBoundaryConnections.RemoveAt(i);
            }
        }

        public bool HasStepBoundaryConnection(Guid stepSubGraphGuid, int outputIndex, Guid effectGuid)
        {
            return StepBoundaryConnections.Any(connection =>
                connection != null
                && connection.StepSubGraphGuid == stepSubGraphGuid
                && connection.OutputIndex == outputIndex
                && connection.EffectGuid == effectGuid);
        }

        /// <summary>
        /// Lazily yields the connections on one output of one sub-graph in stored order. The list
        /// is read while the caller enumerates, not when the method is called.
        /// </summary>
        public IEnumerable<StepBoundaryConnectionDefinition> GetStepBoundaryConnections(Guid stepSubGraphGuid, int outputIndex)
        {
            for (int i = 0; i < StepBoundaryConnections.Count; i++)
            {
                StepBoundaryConnectionDefinition connection = StepBoundaryConnections[i];
                if (connection == null)
                {
                    continue;
                }

                if (connection.StepSubGraphGuid != stepSubGraphGuid)
                {
                    continue;
                }

                if (connection.OutputIndex != outputIndex)
                {
                    continue;
                }

                yield return connection;
            }
        }
    }
}
