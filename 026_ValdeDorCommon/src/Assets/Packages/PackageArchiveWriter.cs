using System;
using System.IO;
using System.IO.Compression;
using System.Linq;

namespace ValdeDor.Common.Assets.Packages
{
    /// <summary>
    /// Packs a staging folder into a package: writes the schema-1 Manifest.json that admission
    /// checks, zips it with every staged file beside the destination, admits the result, and only
    /// then moves it onto the destination.
    /// </summary>
    public static class PackageArchiveWriter
    {
        private const string MANIFEST_NAME = "Manifest.json";

        /// <summary>
        /// The format comes from the destination's extension. Every staged file is declared as a
        /// required member; a Manifest.json already in the folder (from an extracted package) is
        /// replaced by a fresh one. The envelope's preserved optional members are staged and
        /// declared optional. With destinationWasOverwritten, the earlier file is kept as a backup
        /// until the new one is in place and restored if the move fails.
        /// </summary>
        public static PackageWriteResult Write(string stagingDirectory, string outputPath,
            BookPackageEnvelope envelope = null, bool destinationWasOverwritten = false)
        {
            PackageManifest manifest;
            string[] memberPaths;
            PackageFormat format;
            try
            {
                if (!PackageFormatUtility.TryFromPath(outputPath, out format))
                    return PackageWriteResult.Failed($"'{outputPath}' does not use a package extension.");
                if (!Directory.Exists(stagingDirectory))
                    return PackageWriteResult.Failed($"Staging folder '{stagingDirectory}' does not exist.");

                envelope?.WritePreservedMembers(stagingDirectory);

                memberPaths = Directory.GetFiles(stagingDirectory, "*", SearchOption.AllDirectories)
                    .Select(file => Path.GetRelativePath(stagingDirectory, file).Replace(Path.DirectorySeparatorChar, '/'))
                    .Where(path => path != MANIFEST_NAME)
                    .OrderBy(path => path, StringComparer.Ordinal)
                    .ToArray();
                foreach (var path in memberPaths)
                {
                    if (!PackageSchema.TryValidateMemberPath(path, out var pathError))
                        return PackageWriteResult.Failed(pathError);
                }

                manifest = new PackageManifest
                {
                    PackageFormat = format,
                    RequiredCapabilities = PackageCapabilityRegistry.GetHandlers()
                        .Where(handler => handler.IsRequired(memberPaths))
                        .Select(handler => handler.CapabilityId)
                        .OrderBy(id => id, StringComparer.Ordinal)
                        .ToList(),
                    Members = memberPaths.Select(path => new PackageMemberDeclaration
                    {
                        Path = path,
                        Requirement = envelope != null && envelope.IsPreservedOptional(path)
                            ? PackageMemberRequirement.Optional
                            : PackageMemberRequirement.Required
                    }).ToList()
                };
            }
            catch (Exception exception)
            {
                return PackageWriteResult.Failed($"The package could not be prepared. {exception.Message}");
            }

            // The archive is built beside the destination so the final move stays on one volume.
            var id = Guid.NewGuid().ToString("N");
            var temporaryPath = $"{outputPath}.{id}.tmp";
            var result = Pack();
            // The temporary archive is gone after a successful move; after a failure it is removed
            // here, and a failed removal only adds a warning.
            try
            {
                if (File.Exists(temporaryPath)) File.Delete(temporaryPath);
            }
            catch (Exception exception)
            {
                result = result.WithCleanupWarning($"Could not remove temporary archive '{temporaryPath}': {exception.Message}");
            }
            return result;

            PackageWriteResult Pack()
            {
                try
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(outputPath)));
                    using var archive = ZipFile.Open(temporaryPath, ZipArchiveMode.Create);
                    using (var writer = new StreamWriter(archive.CreateEntry(MANIFEST_NAME).Open()))
                        writer.Write(PackageManifestJson.Serialize(manifest));
                    foreach (var path in memberPaths)
                        archive.CreateEntryFromFile(Path.Combine(stagingDirectory, path), path);
                }
                catch (Exception exception)
                {
                    return PackageWriteResult.Failed(
                        $"The package archive could not be written. {exception.Message}", PackageWriteFailureStage.Writing);
                }

                try
                {
                    using var reader = new ArchivePackageMemberReader(temporaryPath, null);
                    var admission = PackageAdmissionService.Validate(format, reader, format == PackageFormat.Book);
                    if (!admission.IsSuccess)
                        return PackageWriteResult.Failed(
                            $"The written package failed validation ({admission.FailureReason}): {admission.DeveloperDiagnostic}",
                            PackageWriteFailureStage.Validation);
                }
                catch (Exception exception)
                {
                    return PackageWriteResult.Failed(
                        $"The written package could not be read back. {exception.Message}", PackageWriteFailureStage.Validation);
                }

                var backupPath = null as string;
                try
                {
                    if (destinationWasOverwritten && File.Exists(outputPath))
                    {
                        backupPath = $"{outputPath}.{id}.bak";
                        File.Move(outputPath, backupPath);
                    }
                    File.Move(temporaryPath, outputPath, true);
                }
                catch (Exception exception)
                {
                    if (backupPath != null && File.Exists(backupPath))
                    {
                        try
                        {
                            File.Move(backupPath, outputPath, true);
                        }
                        catch (Exception restoreException)
                        {
                            return PackageWriteResult.Failed(
                                $"The package could not replace '{outputPath}' ({exception.Message}), and the earlier file could not be restored: {restoreException.Message}",
                                PackageWriteFailureStage.Recovery, backupPath);
                        }
                    }
                    return PackageWriteResult.Failed(
                        $"The package could not replace '{outputPath}'. {exception.Message}", PackageWriteFailureStage.Replacement);
                }

                var written = PackageWriteResult.Successful(outputPath);
                if (backupPath == null) return written;
                try
                {
                    File.Delete(backupPath);
                    return written;
                }
                catch (Exception exception)
                {
                    return written.WithCleanupWarning($"Could not remove backup '{backupPath}': {exception.Message}");
                }
            }
        }
    }
}
