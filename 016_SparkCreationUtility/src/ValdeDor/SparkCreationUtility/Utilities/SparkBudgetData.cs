/*
 * Measures a model for the Spark budget: triangles from every mesh filter and skinned mesh under
 * the root, distinct textures used by their renderers' materials, and the count and total byte
 * size of the supplemental asset files. The counting helpers share static scratch collections and
 * clear them before and after each pass, so one measurement must finish before another starts.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ValdeDor.Common.Utilities;
using UnityEngine;
using UnityEngine.Rendering;

namespace ValdeDor.SparkCreationUtility.Utilities
{
    public class SparkBudgetData
    {
        /// <summary>
        /// These scratch collections are reused by every instance to avoid allocating per
        /// measurement, and their contents mean something only during a single count.
        /// </summary>
        private static readonly List<MeshFilter> tempMeshFilters = new List<MeshFilter>();
        private static readonly List<MeshRenderer> tempMeshRenderers = new List<MeshRenderer>();
        private static readonly List<SkinnedMeshRenderer> tempSkinnedMeshRenderers = new List<SkinnedMeshRenderer>();
        private static readonly List<Mesh> tempMeshes = new List<Mesh>();
        private static readonly List<Material> tempMaterials = new List<Material>();
        private static readonly HashSet<Texture> tempTextures = new HashSet<Texture>();

        public int TextureCount { get; } = 3;
        public int TriangleCount { get; } = 5000;
        public int SupplementalAssetsCount { get; } = 5;
        public long SupplementalAssetsTotalSize { get; } = 10_000_000;

        /// <summary>
        /// Keeps the initializer values above, whereas the measuring constructor replaces all four.
        /// </summary>
        public SparkBudgetData() { }

        public SparkBudgetData(GameObject root, IReadOnlyList<string> supplementalAssets)
        {
            TriangleCount = GetTriangleCount(root);
            TextureCount = GetTextureCount(root);

            // A null asset list counts as zero files and zero bytes.
            SupplementalAssetsCount = supplementalAssets?.Count ?? 0;
            SupplementalAssetsTotalSize = supplementalAssets?.Sum(GetFileSize) ?? 0;
        }

        static int GetTriangleCount(GameObject root)
        {
            if (!root) return 0;

            ClearTempCollections();
            root.GetComponentsInChildren(tempMeshFilters);
            // Each component is counted separately, so a mesh shared by two filters adds its
            // triangles twice; null meshes are dropped.
            tempMeshes.AddRange(tempMeshFilters.Select(f => f.sharedMesh).Where(m => m));
            root.GetComponentsInChildren(tempSkinnedMeshRenderers);
            tempMeshes.AddRange(tempSkinnedMeshRenderers.Select(s => s.sharedMesh).Where(m => m));

            int result = GetTriangleCount(tempMeshes);
            ClearTempCollections();

            return result;
        }

        private static int GetTriangleCount(List<Mesh> meshes)
        {
            if (meshes == null) return 0;

            int triangles = 0;
            // Index data is read through one read-only snapshot whose entries line up with the
            // meshes list, and the snapshot is disposed afterwards.
            var meshArray = Mesh.AcquireReadOnlyMeshData(meshes);
            for (int i = 0; i < meshArray.Length; ++i)
            {
                // A mesh with any submesh that is not triangles, such as lines or points, adds
                // nothing.
                if (!HasTriangleTopology(meshes[i])) continue;

                var mesh = meshArray[i];
                // The element type matches the index format, and the index count is divided by
                // three; for example, 36 indices give 12 triangles.
                if (mesh.indexFormat == IndexFormat.UInt16) triangles += mesh.GetIndexData<ushort>().Length / 3;
                else if (mesh.indexFormat == IndexFormat.UInt32) triangles += mesh.GetIndexData<int>().Length / 3;
            }

            meshArray.Dispose();
            return triangles;
        }

        static bool HasTriangleTopology(Mesh mesh)
        {
            // A mesh with no submeshes passes this check.
            for (var i = 0; i < mesh.subMeshCount; i++)
            {
                if (mesh.GetTopology(i) != MeshTopology.Triangles)
                    return false;
            }

            return true;
        }

        static int GetTextureCount(GameObject root)
        {
            // tempTextures is cleared only here, so a texture used by several materials or
            // renderers is counted once across the whole root.
            ClearTempCollections();
            if (!root) return 0;
            int count = 0;

            root.GetComponentsInChildren(tempMeshRenderers);
            foreach (var renderer in tempMeshRenderers)
            {
                // The material list is filled per renderer and cleared right after, so one
                // renderer's materials never carry into the next.
                renderer.GetSharedMaterials(tempMaterials);
                count += GetTextureCount(tempMaterials);
                tempMaterials.Clear();
            }

            root.GetComponentsInChildren(tempSkinnedMeshRenderers);
            foreach (var renderer in tempSkinnedMeshRenderers)
            {
                renderer.GetSharedMaterials(tempMaterials);
                count += GetTextureCount(tempMaterials);
                tempMaterials.Clear();
            }

            ClearTempCollections();
            return count;
        }

        static int GetTextureCount(IEnumerable<Material> mats)
        {
            if (mats == null) return 0;
            int count = 0;

            foreach (var mat in mats)
            {
                var shaderProperties = mat.GetTexturePropertyNameIDs();
                foreach (var prop in shaderProperties)
                {
                    // A slot counts only if it holds a non-null texture, and HashSet.Add rejects
                    // textures already seen.
                    if (!mat.HasTexture(prop)) continue;

                    var tex = mat.GetTexture(prop);
                    if (tex && tempTextures.Add(tex)) count++;
                }
            }

            return count;
        }

        private static long GetFileSize(string path)
        {
            try
            {
                return new FileInfo(path).Length;
            }
            catch (Exception e)
            {
                // A missing or unreadable file is logged and adds zero bytes instead of failing
                // the measurement.
                LogUtility.LogException(e);
            }

            return 0;
        }

        private static void ClearTempCollections()
        {
            tempMeshFilters.Clear();
            tempMeshRenderers.Clear();
            tempSkinnedMeshRenderers.Clear();
            tempMeshes.Clear();
            tempMaterials.Clear();
            tempTextures.Clear();
        }
    }
}
