using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ValdeDor.Common.Assets.Types.Sparks;
using ValdeDor.Common.Utilities;
using ValdeDor.SparkCreationUtility.Building;

public partial class SparkifyDialog
{
    #region Package Request

    /// <summary>
    /// Gathers everything the package needs, on the main thread, into plain request data: the
    /// metadata the sections filled, the exported actor, the preview, the Ember scripts under
    /// Scripts, the supplemental files under Assets (DLLs at the root) and the DLLs the spark type
    /// depends on. The package goes to "My Sparks" under the sparks folder, named by the spark's
    /// guid, as the asset finder locates a spark again.
    /// </summary>
    private bool TryCreatePackageRequest(
        SparkMetadata metadata,
        out SparkPackageBuildRequest request,
        out string errorMessage)
    {
        request = null;

        var sourceFiles = new List<SparkPackageSourceFile>();
        var generatedFiles = new List<SparkPackageGeneratedFile>();

        // Only types that need an actor carry one; a Config spark has none.
        if (RequiresActor())
        {
            var actorExport = _actorExporter.Export(ActorModel, PathToActor);
            if (!actorExport.IsSuccess)
            {
                errorMessage = actorExport.ErrorMessage;
                return false;
            }

            sourceFiles.AddRange(actorExport.SourceFiles);
            generatedFiles.AddRange(actorExport.GeneratedFiles);
        }

        // The actor snapshot is used when asked for; otherwise the chosen preview image, then the
        // default one, then the snapshot as a last resort.
        var previewTexture = UseActorPreview ? ActorPreview : null;
        if (previewTexture == null)
        {
            previewTexture = FilePreview;
        }

        if (previewTexture == null)
        {
            previewTexture = GetPreviewTextureForExport();
        }

        if (previewTexture == null)
        {
            previewTexture = ActorPreview;
        }

        if (!_actorExporter.TryEncodePreviewTexture(previewTexture, out var previewData, out errorMessage))
        {
            return false;
        }

        generatedFiles.Add(new SparkPackageGeneratedFile(PREVIEW_FILE_NAME, previewData));

        foreach (var scriptPath in SupplementalScripts)
        {
            sourceFiles.Add(new SparkPackageSourceFile(
                scriptPath,
                Path.Combine(SCRIPTS_DIRECTORY_NAME, Path.GetFileName(scriptPath))));
        }

        // A file already packaged (the actor image, or a DLL listed twice) is not added again.
        var packagedPaths = new HashSet<string>(sourceFiles.Select(file => file.SourcePath),
            StringComparer.OrdinalIgnoreCase);
        var dependencyPaths = _assemblyDependencyResolver.Resolve(metadata.Type);
        foreach (var filePath in SupplementalFiles.Concat(dependencyPaths))
        {
            if (!packagedPaths.Add(filePath))
            {
                continue;
            }

            // DLLs sit at the package root, where the loader and the template reader look for
            // them; every other file goes under Assets.
            var fileName = Path.GetFileName(filePath);
            var relativePath = string.Equals(Path.GetExtension(filePath), ".dll", StringComparison.OrdinalIgnoreCase)
                ? fileName
                : Path.Combine(ASSETS_DIRECTORY_NAME, fileName);
            sourceFiles.Add(new SparkPackageSourceFile(filePath, relativePath));
        }

        if (!TryValidatePackageFiles(sourceFiles, generatedFiles, out errorMessage))
        {
            return false;
        }

        var outputPath = Path.Combine(
            Constants.FileLocations.Spark,
            MY_SPARKS_DIRECTORY_NAME,
            metadata.Guid + Constants.FileExtensions.Current(Constants.FileExtensions.FileExtensionKind.Spark));

        request = new SparkPackageBuildRequest(metadata, outputPath, sourceFiles, generatedFiles);
        return true;
    }

    #endregion
}
