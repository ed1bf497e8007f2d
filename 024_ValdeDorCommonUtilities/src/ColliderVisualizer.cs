/*
 * Draws a renderable copy of a collider's shape. Primitive colliders get a cube, a sphere or a
 * rebuilt capsule mesh; mesh colliders get a world-space baked copy of their mesh, or, when the
 * mesh is not CPU-readable, the original mesh placed under hidden proxy transforms that mirror the
 * collider's hierarchy. Create stores the collider and settings and calls RefreshVisual, which
 * callers run again to pick up changes, and EnsureVisual builds the render object on demand. With
 * useOwnGameObject the visual lives on this component's own object, which clearing only empties
 * and disables; otherwise a separate hidden object is created and destroyed. Meshes created here
 * are tracked in _ownedMesh and destroyed when replaced or cleared, while supplied and cached
 * primitive meshes are not destroyed by this class.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace ValdeDor.Common.Utilities
{
    public class ColliderVisualizer : MonoBehaviour
    {
        private const string COLLIDER_VISUALIZER_NAME = "__ColliderVisual";
        /// <summary>
        /// Grows primitive visuals by 0.1%, so the drawn surface sits just outside the collider: a
        /// 2-unit cube is drawn 2.002 units wide.
        /// </summary>
        private const float PRIMITIVE_PREVIEW_SCALE_MULTIPLIER = 1.001f;

        private GameObject _visualizerObject;
        private MeshFilter _filter;
        private Renderer _visualizerRenderer;
        private Collider _collider;
        private Material _material;
        /// <summary>
        /// Mesh created here, either a baked mesh copy or a rebuilt capsule; it is the only mesh
        /// this component destroys.
        /// </summary>
        private Mesh _ownedMesh;
        /// <summary>
        /// Mesh the current copy or unreadable display was built from, compared to skip rebuilding
        /// when the source has not changed.
        /// </summary>
        private Mesh _sourceMesh;
        private Mesh _box;
        private Mesh _sphere;
        private Mesh _capsule;
        private Transform _owner;
        /// <summary>
        /// Primitive type, world size and capsule axis from the last rebuild; a change in any of
        /// them forces a new mesh.
        /// </summary>
        private PrimitiveType _primitive;
        private Vector3 _worldSize;
        private int _direction;
        private int _layer;
        private bool _useOwnGameObject;
        /// <summary>
        /// Collider transform used for the last bake; a different matrix forces the vertices to be
        /// transformed again.
        /// </summary>
        private Matrix4x4 _meshMatrix;
        /// <summary>
        /// Root of the proxy transform chain used for unreadable meshes, or null when no chain
        /// exists.
        /// </summary>
        private GameObject _proxyRoot;
        /// <summary>
        /// Parent of the visual object captured in EnsureVisual, restored whenever the visual
        /// leaves the proxy chain.
        /// </summary>
        private Transform _visualParent;

        /// <summary>
        /// _sourceChain runs from the collider up to the scene root, while _proxyChain runs from
        /// the root down, so proxy i pairs with source Count-1-i.
        /// </summary>
        private readonly List<Transform> _sourceChain = new List<Transform>();
        private readonly List<Transform> _proxyChain = new List<Transform>();
        /// <summary>
        /// Vertex buffer reused across bakes, so GetVertices fills the same list each time.
        /// </summary>
        private readonly List<Vector3> _vertices = new List<Vector3>();

        /// <summary>
        /// Caller-controlled flag from SetVisible, combined with the activity checks; it starts
        /// true.
        /// </summary>
        private bool _visible = true;

        /// <summary>
        /// Static cache shared by all instances, holding one built-in mesh per primitive type.
        /// </summary>
        private static readonly Dictionary<PrimitiveType, Mesh> PrimitiveMeshes = new Dictionary<PrimitiveType, Mesh>();

        /// <summary>
        /// A negative layer means a layer named ColliderVisual is looked up; if no such layer
        /// exists, NameToLayer returns -1 and EnsureVisual leaves the object's layer unchanged.
        /// </summary>
        public void Create(Collider collider, Material material, Mesh box = null, Mesh sphere = null, Mesh capsule = null,
            int layer = -1, Transform owner = null, bool useOwnGameObject = false)
        {
            // Runs before the fields are overwritten, because ClearVisual must see the previous
            // _useOwnGameObject to know whether to destroy or only empty the old visual.
            ClearVisual();
            _useOwnGameObject = useOwnGameObject;
            _collider = collider;
            _material = material;
            _box = box;
            _sphere = sphere;
            _capsule = capsule;
            _owner = owner;
            _layer = layer >= 0 ? layer : LayerMask.NameToLayer("ColliderVisual");
            RefreshVisual();
        }

        /// <summary>
        /// Nulling the collider makes later RefreshVisual calls, including the one from OnEnable,
        /// clear the visual instead of rebuilding it.
        /// </summary>
        public void DestroyVisual()
        {
            ClearVisual();
            _collider = null;
        }

        /// <summary>
        /// In own-object mode the component's GameObject is kept and only emptied and hidden;
        /// otherwise the separate visual object is destroyed. Owned meshes and proxies are
        /// destroyed in both modes, and every reference is reset so the next EnsureVisual starts
        /// from nothing.
        /// </summary>
        private void ClearVisual(bool destroying = false)
        {
            if (_visualizerObject != null)
            {
                if (_useOwnGameObject)
                {
                    if (_visualizerRenderer != null)
                    {
                        _visualizerRenderer.enabled = false;
                    }

                    if (_filter != null)
                    {
                        _filter.sharedMesh = null;
                    }

                    // When this object was reparented under the proxy chain, it is moved back to
                    // its previous parent. During OnDestroy the proxies are being destroyed anyway,
                    // so the move is skipped.
                    if (!destroying && _proxyRoot != null && transform.IsChildOf(_proxyRoot.transform))
                    {
                        transform.SetParent(_visualParent, false);
                    }
                }
                else
                {
                    // Deactivating first hides the object at once, because Unity's Destroy only
                    // takes effect later in the frame.
                    _visualizerObject.SetActive(false);
                    Destroy(_visualizerObject);
                }
            }

            if (_ownedMesh != null)
            {
                Destroy(_ownedMesh);
            }

            _visualizerObject = null;
            _visualizerRenderer = null;
            _filter = null;
            _ownedMesh = null;
            _sourceMesh = null;
            ClearProxy();
        }

        /// <summary>
        /// Passes destroying=true so the move back out of the proxy chain is skipped.
        /// </summary>
        private void OnDestroy() => ClearVisual(true);
        private void OnEnable() => RefreshVisual();

        /// <summary>
        /// Hides the visual without destroying it, so OnEnable's refresh can show it again.
        /// </summary>
        private void OnDisable()
        {
            if (_useOwnGameObject)
            {
                if (_visualizerRenderer != null)
                {
                    _visualizerRenderer.enabled = false;
                }
            }
            else if (_visualizerObject != null)
            {
                _visualizerObject.SetActive(false);
            }
        }

        /// <summary>
        /// Follows one of three paths: mesh colliders go through RefreshMesh; other colliders that
        /// ColliderUtility can describe as a primitive get a cube, sphere or capsule; anything else
        /// shows no mesh. Visibility is then recomputed from this component, the collider and the
        /// SetVisible flag.
        /// </summary>
        public void RefreshVisual()
        {
            if (_collider == null)
            {
                ClearVisual();
                return;
            }

            EnsureVisual();

            if (_collider is MeshCollider meshCollider)
            {
                // The local-to-world matrix lets the baked vertices land in world space.
                RefreshMesh(meshCollider.sharedMesh, meshCollider.transform.localToWorldMatrix);
            }
            else if (ColliderUtility.TryGetPrimitiveVisualTransform(_collider, out var primitive, out var position, out var rotation, out var size))
            {
                // Only capsules have an axis; other shapes use 1, CapsuleCollider's Y-axis index,
                // so the cache comparison below stays stable.
                var direction = _collider is CapsuleCollider capsule
                    ? capsule.direction
                    : 1;

                // The mesh is rebuilt only when none is assigned or when the primitive type, world
                // size or capsule axis changed; otherwise only the transform below is updated.
                if (_filter.sharedMesh == null || primitive != _primitive || size != _worldSize ||
                    direction != _direction)
                {
                    // Drops the previous capsule or baked mesh; a cube or sphere then uses a
                    // shared mesh, so _ownedMesh stays null.
                    if (_ownedMesh != null)
                    {
                        Destroy(_ownedMesh);
                        _ownedMesh = null;
                    }

                    // Caller-supplied meshes take priority, and missing ones fall back to Unity's
                    // built-in primitives.
                    var mesh = primitive == PrimitiveType.Cube
                        ? _box
                        : primitive == PrimitiveType.Sphere
                            ? _sphere
                            : _capsule;

                    if (mesh == null)
                    {
                        mesh = GetPrimitiveMesh(primitive);
                    }

                    // The capsule mesh is built from size.x, size.y and the axis rather than being
                    // scaled, which is why its transform scale below stays one.
                    if (primitive == PrimitiveType.Capsule)
                    {
                        _ownedMesh = ColliderUtility.CreateCapsuleVisualMesh(mesh, size.x, size.y, direction, Vector3.one);
                        mesh = _ownedMesh;
                    }

                    _filter.sharedMesh = mesh;
                    _visualizerRenderer.sharedMaterial = _material;
                    _primitive = primitive;
                    _worldSize = size;
                    _direction = direction;
                }

                _visualizerObject.transform.SetPositionAndRotation(position, rotation);
                // Cubes and spheres are stretched to size: a size of (2,1,1) gives a scale of
                // (2.002,1.001,1.001).
                _visualizerObject.transform.localScale =
                    (primitive == PrimitiveType.Capsule
                        ? Vector3.one
                        : size) * PRIMITIVE_PREVIEW_SCALE_MULTIPLIER;
            }
            else
            {
                // Colliders that are neither mesh colliders nor describable as primitives show
                // nothing; the renderer is disabled below because the mesh is null.
                _filter.sharedMesh = null;
            }

            // The collider is shown only while this component is active and enabled and the
            // collider is enabled and active in the hierarchy.
            var shouldBeVisible = isActiveAndEnabled && _collider.enabled && _collider.gameObject.activeInHierarchy;
            // In own-object mode the object is this component's own, so it is not toggled; only
            // the renderer below is.
            if (!_useOwnGameObject)
            {
                _visualizerObject.SetActive(shouldBeVisible);
            }
            _visualizerRenderer.enabled = shouldBeVisible && _visible && _filter.sharedMesh != null;
        }

        /// <summary>
        /// Builds the render object once per clear, and later calls return at once. HideAndDontSave
        /// keeps it out of the hierarchy view and scene saves; in own-object mode the flag is set
        /// on this component's own GameObject. An existing MeshFilter and MeshRenderer are reused,
        /// otherwise they are added, and shadows, probes and motion vectors are switched off.
        /// </summary>
        private void EnsureVisual()
        {
            if (_visualizerObject != null)
            {
                return;
            }

            _visualizerObject = _useOwnGameObject ? gameObject : new GameObject(COLLIDER_VISUALIZER_NAME);
            _visualizerObject.hideFlags = HideFlags.HideAndDontSave;
            if (_owner != null)
            {
                _visualizerObject.transform.SetParent(_owner, false);
            }
            // Captured after the optional move under the owner, so this is the parent restored
            // when the visual leaves a proxy chain.
            _visualParent = _visualizerObject.transform.parent;
            if (_layer >= 0)
            {
                _visualizerObject.layer = _layer;
            }
            _filter = _visualizerObject.GetComponent<MeshFilter>();
            if (_filter == null)
            {
                _filter = _visualizerObject.AddComponent<MeshFilter>();
            }
            _visualizerRenderer = _visualizerObject.GetComponent<MeshRenderer>();
            if (_visualizerRenderer == null)
            {
                _visualizerRenderer = _visualizerObject.AddComponent<MeshRenderer>();
            }
            _visualizerRenderer.shadowCastingMode = ShadowCastingMode.Off;
            _visualizerRenderer.receiveShadows = false;
            _visualizerRenderer.lightProbeUsage = LightProbeUsage.Off;
            _visualizerRenderer.reflectionProbeUsage = ReflectionProbeUsage.Off;
            _visualizerRenderer.motionVectorGenerationMode = MotionVectorGenerationMode.ForceNoMotion;
        }

        /// <summary>
        /// Readable meshes are copied once per source mesh, and their vertices are baked into world
        /// space with the given matrix, so the visual object sits at the world origin. Unreadable
        /// meshes, whose vertices cannot be read for baking, go to RefreshUnreadableMesh instead.
        /// </summary>
        private void RefreshMesh(Mesh source, Matrix4x4 matrix)
        {
            if (source == null)
            {
                _filter.sharedMesh = null;
                _sourceMesh = null;
                return;
            }

            if (!source.isReadable)
            {
                RefreshUnreadableMesh(source);
                return;
            }

            // With the same source, the same matrix and a baked copy present, nothing has moved,
            // so the copy is reassigned and the vertex pass is skipped.
            if (_sourceMesh == source && _ownedMesh != null && _meshMatrix == matrix)
            {
                _filter.sharedMesh = _ownedMesh;
                return;
            }

            // When switching from an unreadable mesh, the visual leaves the proxy chain first;
            // otherwise destroying the proxy root would destroy it too.
            if (_proxyRoot != null)
            {
                _visualizerObject.transform.SetParent(_visualParent, false);
                ClearProxy();
            }

            // A new copy is made only when the source changes; a change in the matrix alone reuses
            // the existing copy.
            if (_sourceMesh != source || _ownedMesh == null)
            {
                if (_ownedMesh != null)
                {
                    Destroy(_ownedMesh);
                }

                _ownedMesh = Instantiate(source);
                _ownedMesh.name = "Collider Visual Mesh";

                // Every submesh gets the same material, and submeshes with non-triangle topology
                // such as lines or points are emptied, so only triangles are drawn.
                var materials = new Material[source.subMeshCount];
                for (var i = 0; i < source.subMeshCount; i++)
                {
                    materials[i] = _material;
                    if (source.GetTopology(i) != MeshTopology.Triangles)
                    {
                        _ownedMesh.SetIndices(System.Array.Empty<int>(), MeshTopology.Triangles, i);
                    }
                }

                _visualizerRenderer.sharedMaterials = materials;
                _sourceMesh = source;
            }

            // Copies the source vertices into the buffer and transforms each one by the matrix.
            // With the collider at (5,0,0) and no rotation or scale, a vertex at (1,0,0) becomes
            // (6,0,0).
            source.GetVertices(_vertices);
            for (var i = 0; i < _vertices.Count; i++)
            {
                _vertices[i] = matrix.MultiplyPoint3x4(_vertices[i]);
            }

            _ownedMesh.SetVertices(_vertices);
            // Bounds and normals are recalculated from the moved positions; normals come from the
            // baked triangles, not from the source mesh.
            _ownedMesh.RecalculateBounds();
            _ownedMesh.RecalculateNormals();
            _filter.sharedMesh = _ownedMesh;
            _meshMatrix = matrix;
            // The vertices already hold world positions, so the object is placed at the world
            // origin with no rotation.
            _visualizerObject.transform.SetPositionAndRotation(Vector3.zero, Quaternion.identity);
            _visualizerObject.transform.localScale = Vector3.one;
        }

        /// <summary>
        /// Destroys the proxy root, and with it every proxy beneath it, then empties both chains.
        /// </summary>
        private void ClearProxy()
        {
            if (_proxyRoot != null)
            {
                Destroy(_proxyRoot);
                _proxyRoot = null;
            }

            _sourceChain.Clear();
            _proxyChain.Clear();
        }

        /// <summary>
        /// Draws the source mesh itself and reproduces the collider's world transform by nesting
        /// the visual under proxies that copy each local transform in the collider's ancestor
        /// chain.
        /// </summary>
        private void RefreshUnreadableMesh(Mesh source)
        {
            // Discards any baked copy left by the readable path; resetting _sourceMesh forces the
            // materials below to be reassigned.
            if (_ownedMesh != null)
            {
                Destroy(_ownedMesh);
                _ownedMesh = null;
                _sourceMesh = null;
            }

            // Collects the collider's transform first, then each parent up to the scene root.
            _sourceChain.Clear();
            for (var current = _collider.transform; current != null; current = current.parent)
            {
                _sourceChain.Add(current);
            }

            // The proxy chain is rebuilt only when the hierarchy depth changes; at the same depth
            // the existing proxies are reused and only their transforms are refreshed. For
            // example, a collider under two parents gives three source entries and three proxies.
            if (_proxyChain.Count != _sourceChain.Count)
            {
                // Detaches the visual first, so destroying the old root does not take it along.
                _visualizerObject.transform.SetParent(_visualParent, false);
                if (_proxyRoot != null)
                {
                    Destroy(_proxyRoot);
                }

                _proxyChain.Clear();
                Transform parent = null;
                // Walks from the scene root down, so the first proxy created becomes the root and
                // each later one becomes a child of the previous one.
                for (var i = _sourceChain.Count - 1; i >= 0; i--)
                {
                    var proxy = new GameObject("Collider Visual Transform")
                    {
                        hideFlags = HideFlags.HideAndDontSave
                    };
                    proxy.transform.SetParent(parent, false);
                    if (_proxyChain.Count == 0)
                    {
                        _proxyRoot = proxy;
                    }

                    _proxyChain.Add(proxy.transform);
                    parent = proxy.transform;
                }

                // After the loop, parent is the deepest proxy, the one that mirrors the collider's
                // own transform.
                _visualizerObject.transform.SetParent(parent, false);
            }

            // With three entries, proxy 0 takes source 2 (the scene root) and proxy 2 takes source
            // 0 (the collider).
            for (var i = 0; i < _proxyChain.Count; i++)
            {
                var sourceTransform = _sourceChain[_sourceChain.Count - 1 - i];
                _proxyChain[i].SetLocalPositionAndRotation(sourceTransform.localPosition, sourceTransform.localRotation);
                _proxyChain[i].localScale = sourceTransform.localScale;
            }

            // Materials are rebuilt only when the source mesh changes, with one material per
            // submesh.
            if (_sourceMesh != source)
            {
                var materials = new Material[source.subMeshCount];
                for (var i = 0; i < materials.Length; i++)
                {
                    materials[i] = _material;
                }

                _visualizerRenderer.sharedMaterials = materials;
                _sourceMesh = source;
            }
            // The visual sits at the deepest proxy's origin, so it inherits exactly the collider's
            // transform.
            _visualizerObject.transform.SetLocalPositionAndRotation(Vector3.zero, Quaternion.identity);
            _visualizerObject.transform.localScale = Vector3.one;
            _filter.sharedMesh = source;
        }

        /// <summary>
        /// Creates a temporary primitive object once per type to take its built-in mesh, caches
        /// that mesh in the shared dictionary and destroys the helper; a cached entry that has
        /// become null is replaced.
        /// </summary>
        private static Mesh GetPrimitiveMesh(PrimitiveType primitive)
        {
            if (PrimitiveMeshes.TryGetValue(primitive, out var mesh) && mesh != null)
            {
                return mesh;
            }

            var helper = GameObject.CreatePrimitive(primitive);
            helper.SetActive(false);
            mesh = helper.GetComponent<MeshFilter>().sharedMesh;
            PrimitiveMeshes[primitive] = mesh;
            Destroy(helper);
            return mesh;
        }

        /// <summary>
        /// Stores the flag and, if a visual exists, applies the same conditions as RefreshVisual;
        /// without a visual, the flag is only kept for the next refresh. Only the renderer is
        /// toggled, never the visual object.
        /// </summary>
        public void SetVisible(bool visible)
        {
            _visible = visible;
            if (_visualizerRenderer != null)
            {
                _visualizerRenderer.enabled = visible && isActiveAndEnabled && _collider != null &&
                    _collider.enabled && _collider.gameObject.activeInHierarchy && _filter.sharedMesh != null;
            }
        }

        /// <summary>
        /// Reports the flag held before the change, which can be passed back later to restore it.
        /// </summary>
        public void SetVisible(bool visible, out bool previousVisibleState)
        {
            previousVisibleState = _visible;
            SetVisible(visible);
        }
    }
}
