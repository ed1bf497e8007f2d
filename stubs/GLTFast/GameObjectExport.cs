// Stand-in for glTFast's exporter (GLTFast.Export.GameObjectExport): the added GameObject trees are written
// with the SharpGLTF.Core package as .glb (or .gltf with a .bin beside it): one node per GameObject with its
// local transform, each MeshFilter's triangles (positions, normals) with a material carrying the base
// colour. Unity's left-handed axes become glTF's right-handed ones by mirroring X.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using SharpGLTF.Schema2;
using SharpGLTF.Transforms;
using UnityEngine;
using Gltf = SharpGLTF.Schema2;

namespace GLTFast.Export
{
    public class GameObjectExport
    {
        private static readonly string[] ColorProperties = { "baseColorFactor", "_BaseColor", "_Color" };

        private ModelRoot _model = ModelRoot.CreateModel();
        private readonly Dictionary<UnityEngine.Mesh, Gltf.Mesh> _meshes = new Dictionary<UnityEngine.Mesh, Gltf.Mesh>();
        private readonly Dictionary<UnityEngine.Material, Gltf.Material> _materials = new Dictionary<UnityEngine.Material, Gltf.Material>();

        /// <summary>Adds a scene holding the given GameObjects (and everything under them).</summary>
        public bool AddScene(ICollection<GameObject> gameObjects, string name = null)
        {
            // Every GameObject given, and every child under it, is written whether active or not,
            // whereas glTFast by default leaves out objects that are not active in the hierarchy.
            Gltf.Scene scene = _model.UseScene(_model.LogicalScenes.Count);
            if (name != null) scene.Name = name;
            foreach (GameObject gameObject in gameObjects)
                if (gameObject != null)
                    AddNode(gameObject, scene.CreateNode(gameObject.name));
            return true;
        }

        /// <summary>Writes the scenes to <paramref name="path"/> and releases them; false (and a logged error) on failure.</summary>
        public Task<bool> SaveToFileAndDispose(string path, CancellationToken cancellationToken = default)
        {
            // The writing runs synchronously, so the returned task is already finished, and the
            // token is checked only once before writing, whereas glTFast writes asynchronously.
            try
            {
                cancellationToken.ThrowIfCancellationRequested();
                if (Path.GetExtension(path).Equals(".gltf", StringComparison.OrdinalIgnoreCase))
                    _model.SaveGLTF(path);
                else
                    _model.SaveGLB(path);
                return Task.FromResult(true);
            }
            catch (Exception exception)
            {
                Debug.LogError($"glTF export to {path} failed: {exception.Message}");
                return Task.FromResult(false);
            }
            finally
            {
                _model = ModelRoot.CreateModel();
                _meshes.Clear();
                _materials.Clear();
            }
        }

        private void AddNode(GameObject gameObject, Node node)
        {
            Transform transform = gameObject.transform;
            Vector3 position = transform.localPosition;
            Quaternion rotation = transform.localRotation;
            Vector3 scale = transform.localScale;
            node.LocalTransform = new AffineTransform(
                new System.Numerics.Vector3(scale.x, scale.y, scale.z),
                new System.Numerics.Quaternion(rotation.x, -rotation.y, -rotation.z, rotation.w),
                new System.Numerics.Vector3(-position.x, position.y, position.z));

            UnityEngine.Mesh mesh = gameObject.GetComponent<MeshFilter>()?.sharedMesh;
            if (mesh != null && mesh.vertexCount > 0)
                node.Mesh = GetMesh(mesh, gameObject.GetComponent<Renderer>()?.sharedMaterials);

            foreach (Transform child in transform)
                AddNode(child.gameObject, node.CreateNode(child.name));
        }

        private Gltf.Mesh GetMesh(UnityEngine.Mesh source, UnityEngine.Material[] materials)
        {
            if (_meshes.TryGetValue(source, out Gltf.Mesh cached)) return cached;

            Gltf.Mesh mesh = _model.CreateMesh(source.name);
            Vector3[] vertices = source.vertices;
            Vector3[] normals = source.normals;
            // Only positions and normals are written, and UVs, tangents and vertex colours are
            // dropped, unlike glTFast, which exports them.
            Accessor positions = VertexAccessor(vertices);
            Accessor normalAccessor = normals.Length == vertices.Length ? VertexAccessor(normals) : null;
            for (int submesh = 0; submesh < source.subMeshCount; submesh++)
            {
                if (source.GetTopology(submesh) != MeshTopology.Triangles) continue;
                int[] triangles = source.GetIndices(submesh);
                if (triangles.Length == 0) continue;
                // Mirroring X flips the winding, so each triangle's last two corners swap.
                var indices = new uint[triangles.Length];
                for (int i = 0; i + 2 < triangles.Length; i += 3)
                {
                    indices[i] = (uint)triangles[i];
                    indices[i + 1] = (uint)triangles[i + 2];
                    indices[i + 2] = (uint)triangles[i + 1];
                }
                MeshPrimitive primitive = mesh.CreatePrimitive();
                primitive.DrawPrimitiveType = Gltf.PrimitiveType.TRIANGLES;
                primitive.SetVertexAccessor("POSITION", positions);
                if (normalAccessor != null) primitive.SetVertexAccessor("NORMAL", normalAccessor);
                Accessor indexAccessor = _model.CreateAccessor();
                indexAccessor.SetIndexData(_model.UseBufferView(MemoryMarshal.AsBytes(indices.AsSpan()).ToArray(), 0, null, 0, BufferMode.ELEMENT_ARRAY_BUFFER),
                    0, indices.Length, IndexEncodingType.UNSIGNED_INT);
                primitive.SetIndexAccessor(indexAccessor);
                UnityEngine.Material material = materials != null && submesh < materials.Length ? materials[submesh] : null;
                if (material != null) primitive.Material = GetMaterial(material);
            }
            _meshes[source] = mesh;
            return mesh;
        }

        private Accessor VertexAccessor(Vector3[] values)
        {
            var floats = new float[values.Length * 3];
            for (int i = 0; i < values.Length; i++)
            {
                floats[i * 3] = -values[i].x;
                floats[i * 3 + 1] = values[i].y;
                floats[i * 3 + 2] = values[i].z;
            }
            Accessor accessor = _model.CreateAccessor();
            accessor.SetVertexData(_model.UseBufferView(MemoryMarshal.AsBytes(floats.AsSpan()).ToArray(), 0, null, 12, BufferMode.ARRAY_BUFFER),
                0, values.Length, SharpGLTF.Memory.AttributeFormat.Float3);
            return accessor;
        }

        private Gltf.Material GetMaterial(UnityEngine.Material source)
        {
            if (_materials.TryGetValue(source, out Gltf.Material cached)) return cached;
            Gltf.Material material = _model.CreateMaterial(source.name);
            // Only the base colour is carried over, whereas glTFast also exports textures,
            // metallic, roughness and emission.
            material.InitializePBRMetallicRoughness();
            string colorProperty = ColorProperties.FirstOrDefault(source.HasColor);
            if (colorProperty != null)
            {
                Color color = source.GetColor(colorProperty);
                MaterialChannel? baseColor = material.FindChannel("BaseColor");
                if (baseColor.HasValue)
                {
                    MaterialChannel channel = baseColor.Value;
                    channel.Color = new System.Numerics.Vector4(color.r, color.g, color.b, color.a);
                }
            }
            _materials[source] = material;
            return material;
        }
    }
}
