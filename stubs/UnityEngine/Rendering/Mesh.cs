// Stand-in for UnityEngine.Mesh, MeshFilter, Mesh.MeshDataArray and the built-in primitive meshes
// (Unity is not available here): vertices, normals, submesh indices and bounds as data.
using System;
using System.Collections.Generic;
using System.Linq;
using Unity.Collections;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum MeshTopology { Triangles = 0, Quads = 2, Lines = 3, LineStrip = 4, Points = 5 }

    public enum PrimitiveType { Sphere, Capsule, Cylinder, Cube, Plane, Quad }

    public sealed class Mesh : Object
    {
        internal List<Vector3> m_Vertices = new List<Vector3>();
        internal List<Vector3> m_Normals = new List<Vector3>();
        internal List<(int[] indices, MeshTopology topology)> m_SubMeshes = new List<(int[], MeshTopology)>();
        Bounds m_Bounds;

        public Mesh()
        {
        }

        public IndexFormat indexFormat { get; set; } = IndexFormat.UInt16;

        /// <summary>
        /// Always true in this stub, unlike Unity, where a mesh imported without read/write access
        /// reports false.
        /// </summary>
        public bool isReadable => true;

        public int vertexCount => m_Vertices.Count;

        public int subMeshCount
        {
            get => Math.Max(1, m_SubMeshes.Count);
            set
            {
                while (m_SubMeshes.Count < value)
                    m_SubMeshes.Add((new int[0], MeshTopology.Triangles));
                if (m_SubMeshes.Count > value)
                    m_SubMeshes.RemoveRange(value, m_SubMeshes.Count - value);
            }
        }

        public Bounds bounds
        {
            get => m_Bounds;
            set => m_Bounds = value;
        }

        public Vector3[] vertices
        {
            get => m_Vertices.ToArray();
            set => SetVertices(value);
        }

        public Vector3[] normals
        {
            get => m_Normals.ToArray();
            set => SetNormals(value);
        }

        public int[] triangles
        {
            get => m_SubMeshes.Where(s => s.topology == MeshTopology.Triangles).SelectMany(s => s.indices).ToArray();
            set => SetTriangles(value, 0);
        }

        public void Clear()
        {
            m_Vertices.Clear();
            m_Normals.Clear();
            m_SubMeshes.Clear();
            m_Bounds = default;
        }

        public void MarkDynamic()
        {
        }

        public void SetVertices(List<Vector3> inVertices) => SetVertices((IEnumerable<Vector3>)inVertices);

        public void SetVertices(Vector3[] inVertices) => SetVertices((IEnumerable<Vector3>)inVertices);

        void SetVertices(IEnumerable<Vector3> inVertices)
        {
            m_Vertices = new List<Vector3>(inVertices);
            if (m_Normals.Count != m_Vertices.Count)
                m_Normals.Clear();
            RecalculateBounds();
        }

        public void GetVertices(List<Vector3> vertices)
        {
            vertices.Clear();
            vertices.AddRange(m_Vertices);
        }

        public void SetNormals(List<Vector3> inNormals) => m_Normals = new List<Vector3>(inNormals);

        public void SetNormals(Vector3[] inNormals) => m_Normals = new List<Vector3>(inNormals);

        public void SetTriangles(List<int> triangles, int submesh) => SetIndices(triangles.ToArray(), MeshTopology.Triangles, submesh);

        public void SetTriangles(int[] triangles, int submesh) => SetIndices(triangles, MeshTopology.Triangles, submesh);

        public void SetIndices(int[] indices, MeshTopology topology, int submesh)
        {
            // A submesh index past the end grows the list here, while Unity reports an
            // out-of-bounds error for an index not below subMeshCount.
            if (submesh >= m_SubMeshes.Count)
                subMeshCount = submesh + 1;
            m_SubMeshes[submesh] = ((int[])indices.Clone(), topology);
        }

        public int[] GetIndices(int submesh) => submesh < m_SubMeshes.Count ? (int[])m_SubMeshes[submesh].indices.Clone() : new int[0];

        public MeshTopology GetTopology(int submesh) => submesh < m_SubMeshes.Count ? m_SubMeshes[submesh].topology : MeshTopology.Triangles;

        public void RecalculateBounds()
        {
            if (m_Vertices.Count == 0)
            {
                m_Bounds = default;
                return;
            }

            var b = new Bounds(m_Vertices[0], Vector3.zero);
            foreach (Vector3 v in m_Vertices)
                b.Encapsulate(v);
            m_Bounds = b;
        }

        /// <summary>Area-weighted face normals summed per vertex.</summary>
        public void RecalculateNormals()
        {
            var normals = new Vector3[m_Vertices.Count];
            foreach (var (indices, topology) in m_SubMeshes)
            {
                if (topology != MeshTopology.Triangles)
                    continue;
                for (int i = 0; i + 2 < indices.Length; i += 3)
                {
                    int a = indices[i], b = indices[i + 1], c = indices[i + 2];
                    Vector3 n = Vector3.Cross(m_Vertices[b] - m_Vertices[a], m_Vertices[c] - m_Vertices[a]);
                    normals[a] += n;
                    normals[b] += n;
                    normals[c] += n;
                }
            }

            m_Normals = normals.Select(n => n.normalized).ToList();
        }

        internal override Object CloneAsset()
        {
            var copy = new Mesh
            {
                m_Vertices = new List<Vector3>(m_Vertices),
                m_Normals = new List<Vector3>(m_Normals),
                m_SubMeshes = m_SubMeshes.Select(s => ((int[])s.indices.Clone(), s.topology)).ToList(),
                m_Bounds = m_Bounds,
                indexFormat = indexFormat
            };
            return copy;
        }

        public static MeshDataArray AcquireReadOnlyMeshData(List<Mesh> meshes) => new MeshDataArray(meshes.ToArray());

        public static MeshDataArray AcquireReadOnlyMeshData(Mesh mesh) => new MeshDataArray(new[] { mesh });

        /// <summary>A read-only snapshot of meshes, to be disposed.</summary>
        public struct MeshDataArray : IDisposable
        {
            MeshData[] m_Data;

            internal MeshDataArray(Mesh[] meshes)
            {
                m_Data = meshes.Select(m => new MeshData(m)).ToArray();
            }

            public int Length => m_Data?.Length ?? 0;

            public MeshData this[int index] => m_Data[index];

            public void Dispose() => m_Data = null;
        }

        public struct MeshData
        {
            readonly IndexFormat m_IndexFormat;
            readonly int[] m_Indices;
            readonly int m_VertexCount;

            internal MeshData(Mesh mesh)
            {
                m_IndexFormat = mesh.indexFormat;
                m_Indices = mesh.m_SubMeshes.SelectMany(s => s.indices).ToArray();
                m_VertexCount = mesh.vertexCount;
            }

            public IndexFormat indexFormat => m_IndexFormat;

            public int vertexCount => m_VertexCount;

            /// <summary>All submeshes' indices, as 16- or 32-bit values by the index format.</summary>
            public NativeArray<T> GetIndexData<T>() where T : unmanaged =>
                new NativeArray<T>(m_Indices.Select(i => (T)Convert.ChangeType(i, typeof(T))).ToArray(), Allocator.None);
        }

        #region primitives

        /// <summary>The built-in meshes of GameObject.CreatePrimitive, in Unity's sizes.</summary>
        internal static Mesh Primitive(PrimitiveType type)
        {
            // Only positions, normals and one triangle submesh are built here, while Unity's
            // built-in primitives also carry UVs and tangents.
            var mesh = new Mesh { name = type.ToString() };
            var v = new List<Vector3>();
            var t = new List<int>();
            switch (type)
            {
                case PrimitiveType.Cube:
                    foreach (Vector3 n in new[] { Vector3.forward, Vector3.back, Vector3.up, Vector3.down, Vector3.left, Vector3.right })
                    {
                        Vector3 u = Mathf.Abs(n.y) > 0.5f ? Vector3.right : Vector3.up, w = Vector3.Cross(n, u);
                        int s = v.Count;
                        v.Add((n - u - w) * 0.5f);
                        v.Add((n - u + w) * 0.5f);
                        v.Add((n + u + w) * 0.5f);
                        v.Add((n + u - w) * 0.5f);
                        t.AddRange(new[] { s, s + 1, s + 2, s, s + 2, s + 3 });
                    }

                    break;
                case PrimitiveType.Quad:
                    v.AddRange(new[] { new Vector3(-0.5f, -0.5f, 0f), new Vector3(0.5f, -0.5f, 0f), new Vector3(-0.5f, 0.5f, 0f), new Vector3(0.5f, 0.5f, 0f) });
                    t.AddRange(new[] { 0, 3, 1, 3, 0, 2 });
                    break;
                case PrimitiveType.Plane:
                    for (int z = 0; z <= 10; z++)
                    for (int x = 0; x <= 10; x++)
                        v.Add(new Vector3(5f - x, 0f, 5f - z));
                    for (int z = 0; z < 10; z++)
                    for (int x = 0; x < 10; x++)
                    {
                        int i = z * 11 + x;
                        t.AddRange(new[] { i, i + 11, i + 1, i + 1, i + 11, i + 12 });
                    }

                    break;
                default:
                    // Sphere (radius 0.5), capsule and cylinder (height 2, radius 0.5) as rings of latitude.
                    const int rings = 16, segments = 24;
                    for (int r = 0; r <= rings; r++)
                    {
                        float a = Mathf.PI * r / rings, y = -Mathf.Cos(a) * 0.5f, radius = Mathf.Sin(a) * 0.5f;
                        if (type == PrimitiveType.Capsule)
                            y += r < rings / 2 ? -0.5f : r > rings / 2 ? 0.5f : 0f;
                        else if (type == PrimitiveType.Cylinder)
                        {
                            radius = r == 0 || r == rings ? 0f : 0.5f;
                            y = r < rings / 2 ? -1f : 1f;
                        }

                        for (int s = 0; s <= segments; s++)
                        {
                            float b = 2f * Mathf.PI * s / segments;
                            v.Add(new Vector3(Mathf.Cos(b) * radius, y, Mathf.Sin(b) * radius));
                        }
                    }

                    for (int r = 0; r < rings; r++)
                    for (int s = 0; s < segments; s++)
                    {
                        int i = r * (segments + 1) + s, j = i + segments + 1;
                        t.AddRange(new[] { i, j, i + 1, i + 1, j, j + 1 });
                    }

                    break;
            }

            mesh.SetVertices(v);
            mesh.SetTriangles(t, 0);
            mesh.RecalculateNormals();
            return mesh;
        }

        /// <summary>GameObject.CreatePrimitive: the mesh, a renderer with the default material and the fitting collider.</summary>
        internal static GameObject CreatePrimitiveObject(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            Mesh mesh = Primitive(type);
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            // The renderer always gets a URP Lit material here, whatever pipeline is in use, while
            // Unity gives the default material of the active pipeline.
            go.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Universal Render Pipeline/Lit")) { name = "Lit" };
            switch (type)
            {
                case PrimitiveType.Cube:
                    go.AddComponent<BoxCollider>();
                    break;
                case PrimitiveType.Sphere:
                    go.AddComponent<SphereCollider>();
                    break;
                case PrimitiveType.Capsule:
                case PrimitiveType.Cylinder:
                    go.AddComponent<CapsuleCollider>();
                    break;
                default:
                    go.AddComponent<MeshCollider>().sharedMesh = mesh;
                    break;
            }

            return go;
        }

        #endregion
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }
}

namespace UnityEngine.Rendering
{
    public enum IndexFormat { UInt16, UInt32 }
}
