// Stand-in for glTFast's importer (GLTFast.GltfImport): glTF and GLB files are read with the SharpGLTF.Core
// package, and the main scene is built as GameObjects: one per node, with its transform, and a Mesh,
// MeshFilter and MeshRenderer (materials with base colour and texture) for each node's triangles.
// glTF's right-handed axes become Unity's left-handed ones by mirroring X, as glTFast does. Animations,
// skins, cameras and lights are not imported.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using GLTFast.Loading;
using GLTFast.Logging;
using GLTFast.Materials;
using SharpGLTF.Schema2;
using UnityEngine;
using Gltf = SharpGLTF.Schema2;

namespace GLTFast
{
    public enum AnimationMethod
    {
        None,
        Legacy,
        Mecanim
    }

    public class ImportSettings
    {
        public AnimationMethod AnimationMethod = AnimationMethod.Legacy;
        public bool GenerateMipMaps;
    }

    public class GltfImport
    {
        private const string PbrShader = "Shader Graphs/glTF-pbrMetallicRoughness";
        private const string UnlitShader = "Shader Graphs/glTF-unlit";

        private ModelRoot _model;
        private ImportSettings _settings = new ImportSettings();
        private readonly Dictionary<int, UnityEngine.Mesh> _meshes = new Dictionary<int, UnityEngine.Mesh>();
        private readonly Dictionary<int, UnityEngine.Material> _materials = new Dictionary<int, UnityEngine.Material>();
        private readonly Dictionary<int, Texture2D> _textures = new Dictionary<int, Texture2D>();
        private UnityEngine.Material _defaultMaterial;

        /// <summary>
        /// All four arguments are ignored in this stub, whereas glTFast uses them for downloading,
        /// spreading work over frames, creating materials and logging.
        /// </summary>
        public GltfImport(IDownloadProvider downloadProvider = null, IDeferAgent deferAgent = null,
            IMaterialGenerator materialGenerator = null, ICodeLogger logger = null)
        {
        }

        /// <summary>Reads a .gltf (with the files it refers to) or .glb from a local path or file:// URL.</summary>
        public Task<bool> Load(string url, ImportSettings importSettings = null, CancellationToken cancellationToken = default)
        {
            return Task.FromResult(Read(() =>
            {
                string path = Uri.TryCreate(url, UriKind.Absolute, out Uri uri) && uri.IsFile ? uri.LocalPath : url;
                return ModelRoot.Load(path, NewReadSettings());
            }, importSettings, url));
        }

        /// <summary>Reads GLB bytes, or glTF JSON bytes whose data is embedded (no uri: nothing beside it is looked up).</summary>
        public Task<bool> Load(byte[] data, Uri uri = null, ImportSettings importSettings = null, CancellationToken cancellationToken = default)
        {
            // As with the other overload, the task is already complete when returned and the
            // cancellation token is never checked.
            return Task.FromResult(Read(() =>
            {
                if (data.Length >= 4 && data[0] == (byte)'g' && data[1] == (byte)'l' && data[2] == (byte)'T' && data[3] == (byte)'F')
                    return ModelRoot.ParseGLB(new ArraySegment<byte>(data), NewReadSettings());
                if (uri != null && uri.IsFile)
                {
                    var directory = new DirectoryInfo(Path.GetDirectoryName(uri.LocalPath) ?? ".");
                    using var stream = new MemoryStream(data, false);
                    return ReadContext.CreateFromDirectory(directory).WithSettingsFrom(NewReadSettings()).ReadTextSchema2(stream);
                }
                var files = new Dictionary<string, ArraySegment<byte>> { ["model.gltf"] = new ArraySegment<byte>(data) };
                return ReadContext.CreateFromDictionary(files, false).WithSettingsFrom(NewReadSettings()).ReadSchema2("model.gltf");
            }, importSettings, uri?.ToString() ?? "bytes"));
        }

        private static ReadSettings NewReadSettings() =>
            new ReadSettings { Validation = SharpGLTF.Validation.ValidationMode.TryFix };

        private bool Read(Func<ModelRoot> read, ImportSettings importSettings, string source)
        {
            _settings = importSettings ?? new ImportSettings();
            try
            {
                _model = read();
                return true;
            }
            catch (Exception exception)
            {
                Debug.LogError($"glTF import of {source} failed: {exception.Message}");
                _model = null;
                return false;
            }
        }

        /// <summary>Builds the main scene (the default one, else the first; with no scene, every root node) under <paramref name="parent"/>.</summary>
        public Task<bool> InstantiateMainSceneAsync(Transform parent, CancellationToken cancellationToken = default)
        {
            if (_model == null) return Task.FromResult(false);
            try
            {
                Gltf.Scene scene = _model.DefaultScene ?? _model.LogicalScenes.FirstOrDefault();
                IEnumerable<Node> roots = scene != null
                    ? scene.VisualChildren
                    : _model.LogicalNodes.Where(node => node.VisualParent == null);
                foreach (Node node in roots)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    Instantiate(node, parent);
                }
                return Task.FromResult(true);
            }
            catch (Exception exception) when (exception is not OperationCanceledException)
            {
                Debug.LogError($"glTF instantiation failed: {exception.Message}");
                return Task.FromResult(false);
            }
        }

        private void Instantiate(Node node, Transform parent)
        {
            var gameObject = new GameObject(string.IsNullOrEmpty(node.Name) ? "Node-" + node.LogicalIndex : node.Name);
            Transform transform = gameObject.transform;
            transform.SetParent(parent, false);

            SharpGLTF.Transforms.AffineTransform local = node.LocalTransform.GetDecomposed();
            transform.localPosition = new Vector3(-local.Translation.X, local.Translation.Y, local.Translation.Z);
            transform.localRotation = new Quaternion(local.Rotation.X, -local.Rotation.Y, -local.Rotation.Z, local.Rotation.W);
            transform.localScale = new Vector3(local.Scale.X, local.Scale.Y, local.Scale.Z);

            if (node.Mesh != null)
            {
                UnityEngine.Mesh mesh = GetMesh(node.Mesh, out UnityEngine.Material[] materials);
                if (mesh != null)
                {
                    gameObject.AddComponent<MeshFilter>().sharedMesh = mesh;
                    gameObject.AddComponent<MeshRenderer>().sharedMaterials = materials;
                }
            }

            foreach (Node child in node.VisualChildren)
                Instantiate(child, transform);
        }

        /// <summary>One Unity mesh per glTF mesh, with a submesh (and material) per triangle primitive.</summary>
        private UnityEngine.Mesh GetMesh(Gltf.Mesh source, out UnityEngine.Material[] materials)
        {
            var primitives = source.Primitives
                .Where(p => p.DrawPrimitiveType == Gltf.PrimitiveType.TRIANGLES && p.GetVertexAccessor("POSITION") != null)
                .ToList();
            materials = primitives.Select(p => GetMaterial(p.Material)).ToArray();
            if (_meshes.TryGetValue(source.LogicalIndex, out UnityEngine.Mesh cached)) return cached;
            if (primitives.Count == 0) return null;

            // Only positions and normals are read, whereas glTFast also imports texture
            // coordinates, tangents, vertex colours, skin weights and morph targets.
            var vertices = new List<Vector3>();
            var normals = new List<Vector3>();
            var submeshes = new List<int[]>();
            bool hasNormals = primitives.All(p => p.GetVertexAccessor("NORMAL") != null);
            foreach (MeshPrimitive primitive in primitives)
            {
                int offset = vertices.Count;
                vertices.AddRange(primitive.GetVertexAccessor("POSITION").AsVector3Array().Select(v => new Vector3(-v.X, v.Y, v.Z)));
                if (hasNormals)
                    normals.AddRange(primitive.GetVertexAccessor("NORMAL").AsVector3Array().Select(n => new Vector3(-n.X, n.Y, n.Z)));
                var indices = new List<int>();
                // Mirroring X flips the winding, so each triangle's last two corners swap.
                foreach ((int a, int b, int c) in primitive.GetTriangleIndices())
                {
                    indices.Add(offset + a);
                    indices.Add(offset + c);
                    indices.Add(offset + b);
                }
                submeshes.Add(indices.ToArray());
            }

            var mesh = new UnityEngine.Mesh { name = string.IsNullOrEmpty(source.Name) ? "Mesh-" + source.LogicalIndex : source.Name };
            if (vertices.Count > ushort.MaxValue) mesh.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
            mesh.SetVertices(vertices);
            if (hasNormals) mesh.SetNormals(normals);
            mesh.subMeshCount = submeshes.Count;
            for (int i = 0; i < submeshes.Count; i++)
                mesh.SetTriangles(submeshes[i], i);
            if (!hasNormals) mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            _meshes[source.LogicalIndex] = mesh;
            return mesh;
        }

        private UnityEngine.Material GetMaterial(Gltf.Material source)
        {
            if (source == null)
            {
                if (_defaultMaterial == null)
                    _defaultMaterial = new UnityEngine.Material(Shader.Find(PbrShader)) { name = "glTF-Default" };
                return _defaultMaterial;
            }
            if (_materials.TryGetValue(source.LogicalIndex, out UnityEngine.Material cached)) return cached;

            bool unlit = source.Extensions.Any(e => e.GetType().Name.Contains("Unlit"));
            var material = new UnityEngine.Material(Shader.Find(unlit ? UnlitShader : PbrShader))
            {
                name = string.IsNullOrEmpty(source.Name) ? "Material-" + source.LogicalIndex : source.Name
            };
            // Of the material, only the base colour factor and its texture are applied, and
            // metallic, roughness, normal, occlusion and emissive values and the alpha mode are
            // ignored, whereas glTFast sets them.
            MaterialChannel? baseColor = source.FindChannel("BaseColor");
            if (baseColor.HasValue)
            {
                System.Numerics.Vector4 color = baseColor.Value.Color;
                material.SetColor("baseColorFactor", new Color(color.X, color.Y, color.Z, color.W));
                Texture2D texture = GetTexture(baseColor.Value.Texture);
                if (texture != null) material.SetTexture("baseColorTexture", texture);
            }
            _materials[source.LogicalIndex] = material;
            return material;
        }

        private Texture2D GetTexture(Gltf.Texture source)
        {
            Gltf.Image image = source?.PrimaryImage;
            if (image == null) return null;
            if (_textures.TryGetValue(image.LogicalIndex, out Texture2D cached)) return cached;

            // The texture's sampler (wrap and filter modes) is not applied, unlike in glTFast, and
            // the 2×2 starting size is replaced by LoadImage with the decoded image's size.
            var texture = new Texture2D(2, 2, TextureFormat.RGBA32, _settings.GenerateMipMaps)
            {
                name = string.IsNullOrEmpty(image.Name) ? "Texture-" + image.LogicalIndex : image.Name
            };
            if (!texture.LoadImage(image.Content.Content.ToArray()))
                Debug.LogError($"glTF image {texture.name} could not be decoded.");
            _textures[image.LogicalIndex] = texture;
            return texture;
        }
    }
}
