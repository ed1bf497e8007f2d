/*
 * Wraps a map's scene GameObject, its actor, which is parented under ActorHierarchy.Maps and
 * linked back through MapRef. When a map is loaded, ConfigActor adds non-convex MeshColliders to
 * readable meshes that have no collider yet, skipping subtrees listed under the "nonCollidable"
 * key. It then puts the "teleportSurfaces" subtrees, or else every collider, on the Map layer.
 * ConfigureTerrain creates a texture and material that the map owns. Clone duplicates these per
 * copy, and Destroy releases them together with the actor.
 */
using ValdeDor.Common.Assets.Types.Common;
using ValdeDor.Common.Assets.Types.Utilities;
using ValdeDor.Common.Utilities;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using UnityEngine;
using Object = UnityEngine.Object;

namespace ValdeDor.Common.Assets.Types.Maps
{
    public class Map : Asset
    {
        /// <summary>
        /// Owned by this map and created only in ConfigureTerrain, so both stay null for maps
        /// without terrain.
        /// </summary>
        private Material _terrainMaterial;
        private Texture2D _terrainTexture;

        public GameObject Actor { get; private set; }

        /// <summary>
        /// Default map constructor that cannot be loaded/saved for logical tests
        /// </summary>
        public Map()
        {
            // The empty guid marks this as a test map that is not tied to any stored asset.
            Metadata.Guid = Guid.Empty;
            Metadata.Name = "Default Map";
            Metadata.Type = typeof(Map).ToString();
            Actor = new GameObject("Empty Map");
            Actor.transform.SetParent(Singleton<ActorHierarchy>.Instance.Maps);
            MapRef.Attach(this, Actor);
        }

        /// <summary>
        /// Loaded map constructor
        /// </summary>
        public Map(GameObject actor, Metadata metadata)
        {
            Metadata.Guid = metadata.Guid;
            Metadata.Name = metadata.Name;
            Metadata.Type = metadata.Type;
            // The dictionary is copied so that later edits on this map do not alter the caller's
            // Metadata. A null source stays null.
            Metadata.KeyVals = metadata.KeyVals == null ? null : new Dictionary<string, string>(metadata.KeyVals);

            // ConfigActor is static and works only on the passed actor, so it can run before Actor
            // is assigned.
            ConfigActor(actor, metadata);
            Actor = actor;
            MapRef.Attach(this, Actor);
        }

        public Map Clone()
        {
            // The copied hierarchy already carries the original's colliders, so when ConfigActor
            // runs again in the constructor below, the stacking check skips those objects.
            var clonedMapActor = Object.Instantiate(Actor);
            clonedMapActor.transform.SetParent(Singleton<ActorHierarchy>.Instance.Maps);
            var clonedMap = new Map(clonedMapActor, Metadata);

            // Copied renderers still point at the original's shared terrain material. Without
            // swapping in a fresh material and texture, edits or Destroy on one map would affect
            // the other.
            if (_terrainMaterial != null)
            {
                clonedMap._terrainTexture = Object.Instantiate(_terrainTexture);
                clonedMap._terrainMaterial = new Material(_terrainMaterial);
                clonedMap._terrainMaterial.SetTexture("_TerrainMap", clonedMap._terrainTexture);

                // Passing true includes inactive children, so disabled terrain pieces are also
                // repointed.
                var renderers = clonedMapActor.GetComponentsInChildren<Renderer>(true);
                foreach (var renderer in renderers)
                {
                    var materials = renderer.sharedMaterials;
                    for (var i = 0; i < materials.Length; i++)
                        if (materials[i] == _terrainMaterial)
                            materials[i] = clonedMap._terrainMaterial;
                    renderer.sharedMaterials = materials;
                }
            }

            return clonedMap;
        }

        internal void ConfigureTerrain(MeshRenderer renderer, Material template, byte[] textureBytes, int heightScalar)
        {
            // The 2x2 size is only an initial allocation; LoadImage resizes the texture to the
            // decoded image.
            _terrainTexture = new Texture2D(2, 2);
            _terrainTexture.LoadImage(textureBytes);

            _terrainMaterial = new Material(template);
            _terrainMaterial.SetTexture("_TerrainMap", _terrainTexture);
            _terrainMaterial.SetInt("_HeightScalar", heightScalar);
            renderer.sharedMaterial = _terrainMaterial;
        }

        public override void Destroy()
        {
            DestroyOwnedResource(_terrainMaterial);
            DestroyOwnedResource(_terrainTexture);
            _terrainMaterial = null;
            _terrainTexture = null;

            // Object.Destroy is not allowed in edit mode outside play, so the editor-only,
            // non-playing case destroys the actor immediately.
            if (Application.isEditor && !Application.isPlaying)
                Object.DestroyImmediate(Actor);
            else
                Object.Destroy(Actor);

            base.Destroy();
        }

        private static void DestroyOwnedResource(Object resource)
        {
            if (resource == null)
                return;

            // Owned resources follow the same rule but check only isPlaying: during play they are
            // destroyed deferred, otherwise immediately.
            if (Application.isPlaying)
                Object.Destroy(resource);
            else
                Object.DestroyImmediate(resource);
        }

        internal void DestroyAfterFailedRestoration(bool preserveFallbackActor)
        {
            // When the fallback actor must survive, its MapRef is removed and Actor is cleared, so
            // Destroy below frees only the terrain resources and leaves that GameObject in the
            // scene.
            if (preserveFallbackActor && Actor != null)
            {
                var actorRef = Actor.GetComponent<MapRef>();
                if (actorRef != null)
                    Object.Destroy(actorRef);

                Actor = null;
            }

            Destroy();
        }

        private static void ConfigActor(GameObject? actor, Metadata? metadata)
        {
            if (actor == null)
            {
                LogUtility.LogError("[Map] ConfigActor received null actor.");
                return;
            }

            // The skip set is built before any collider is added, so a listed name excludes its
            // whole subtree from the MeshFilter pass.
            var nonCollidables = GetNonCollidables(metadata?.KeyVals, actor!.transform);

            var meshFilters = actor.GetCandidateComponentsInChildren<MeshFilter>();
            foreach (var meshFilter in meshFilters)
            {
                if (meshFilter == null || IsChildOf(meshFilter.transform, nonCollidables))
                    continue;

                var mesh = meshFilter.sharedMesh;
                if (mesh == null)
                {
                    LogUtility.LogWarning($"[Map] MeshFilter '{meshFilter.name}' has no sharedMesh; skipping collider creation.");
                    continue;
                }

                // MeshCollider generation needs CPU-readable mesh data.
                if (!mesh.isReadable)
                    continue;

                var go = meshFilter.gameObject;

                // Prevent stacking
                if (go.GetComponent<Collider>() != null)
                    continue;

                var mc = go.AddComponent<MeshCollider>();
                mc.convex = false;
            }

            var skinnedMeshRenderers = actor.GetCandidateComponentsInChildren<SkinnedMeshRenderer>();
            foreach (var skinnedRenderer in skinnedMeshRenderers)
            {
                if (skinnedRenderer == null)
                    continue;

                // A SkinnedMeshRenderer has no MeshFilter, so its shared mesh is assigned to the
                // collider explicitly; this is the static shared mesh, not the animated pose.
                // These renderers are not filtered by the non-collidable set.
                var mesh = skinnedRenderer.sharedMesh;
                if (mesh == null)
                {
                    LogUtility.LogWarning($"[Map] SkinnedMeshRenderer '{skinnedRenderer.name}' has no sharedMesh; skipping collider creation.");
                    continue;
                }

                if (!mesh.isReadable)
                    continue;

                var go = skinnedRenderer.gameObject;
                if (go.GetComponent<Collider>() != null)
                    continue;

                var mc = go.AddComponent<MeshCollider>();
                mc.sharedMesh = mesh;
                mc.convex = false;
            }

            // The actor is expected to wrap exactly one model root. Surface and non-collidable
            // names are looked up under that child; with any other child count, no layers are
            // assigned.
            if (actor.transform.childCount == 1)
            {
                var surfaceNames = new List<string>();
                if (metadata != null && metadata.KeyVals != null)
                    if (metadata.KeyVals.TryGetValue("teleportSurfaces", out var surfaceNamesJson))
                        JsonConvert.PopulateObject(surfaceNamesJson, surfaceNames);

                if (surfaceNames.Count > 0)
                {
                    var child = actor.transform.GetChild(0);
                    foreach (var surfaceName in surfaceNames)
                    {
                        var t = child.Find(surfaceName);
                        if (!t)
                        {
                            LogUtility.LogError($"[Map] Could not find child {surfaceName}");
                            continue;
                        }

                        SetLayerRecursive(t, Constants.Layers.Map);
                    }
                }
                else
                {
                    // With no surface list, every collider under the actor, including those just
                    // added, goes on the Map layer.
                    foreach (var collider in actor.GetCandidateComponentsInChildren<Collider>())
                        collider.gameObject.layer = Constants.Layers.Map;
                }
            }
            else
            {
                LogUtility.LogError($"[Map] {actor.name} is expected to have exactly 1 child but has {actor.transform.childCount}.");
            }
        }

        /// <summary>
        /// Every early exit returns an empty set, so missing keys, blank values, unparsable JSON or
        /// a childless root all mean that nothing is excluded.
        /// </summary>
        private static HashSet<Transform> GetNonCollidables(Dictionary<string, string>? keyVals, Transform? root)
        {
            var nonCollidables = new HashSet<Transform>();
            if (root == null || root.childCount == 0)
                return nonCollidables;

            if (keyVals == null)
                return nonCollidables;

            if (!keyVals.TryGetValue("nonCollidable", out var nonCollidableJson))
                return nonCollidables;

            if (string.IsNullOrWhiteSpace(nonCollidableJson))
                return nonCollidables;

            List<string>? nonCollidableNames;
            try
            {
                nonCollidableNames = JsonConvert.DeserializeObject<List<string>>(nonCollidableJson);
            }
            catch (Exception e)
            {
                LogUtility.LogError($"[Map] Failed to parse nonCollidable JSON '{nonCollidableJson}': {e}");
                return nonCollidables;
            }

            if (nonCollidableNames == null || nonCollidableNames.Count == 0)
                return nonCollidables;

            // Names resolve under the root's first child. For example, "nonCollidable":
            // "[\"Trees\",\"Props/Fence\"]" finds Trees and Props/Fence under that child, and each
            // name not found is logged.
            var mapRoot = root.GetChild(0);
            if (mapRoot == null)
                return nonCollidables;

            foreach (var name in nonCollidableNames)
            {
                if (string.IsNullOrEmpty(name))
                    continue;

                var found = mapRoot.Find(name);
                if (found != null)
                    nonCollidables.Add(found);
                else
                    LogUtility.LogError($"[Map] Could not find non-collidable child '{name}' under '{mapRoot.name}'.");
            }

            return nonCollidables;
        }

        private static bool IsChildOf(Transform child, IReadOnlyCollection<Transform> roots)
        {
            foreach (var root in roots)
            {
                // Transform.IsChildOf is also true when child equals root, so a listed transform
                // is skipped along with its descendants.
                if (child.IsChildOf(root))
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Sets the layer depth-first on this transform and on every descendant.
        /// </summary>
        private static void SetLayerRecursive(Transform t, int layer)
        {
            t.gameObject.layer = layer;
            for (var i = 0; i < t.transform.childCount; i++)
            {
                var child = t.transform.GetChild(i);
                if (child)
                    SetLayerRecursive(child, layer);
            }
        }

        public class Json : Asset.Json
        {
            public Json()
            {
            }

            public Json Clone()
            {
                // MemberwiseClone is shallow, so the copy shares the KeyVals dictionary with this
                // Json.
                return (Json)MemberwiseClone();
            }

            public void Apply(Map map)
            {
                Apply((Asset)map);
            }

            public Json(Map map)
                : base(map)
            {
            }
        }
    }
}
