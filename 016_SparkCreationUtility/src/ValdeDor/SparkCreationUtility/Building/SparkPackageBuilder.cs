/*
 * Builds a Spark package archive from a build request. The request is validated first. Its source
 * files, generated files and a JSON metadata file are then written into a uniquely named staging
 * directory beside the output. PackageArchiveWriter turns that directory into the archive at
 * OutputPath. Errors come back as failed results instead of exceptions, and the staging directory
 * is deleted on every exit path after it is created.
 */
using System;
using System.Collections.Generic;
using System.IO;
using ValdeDor.Common.Assets.Packages;
using ValdeDor.Common.Assets.Types.Sparks;
using Newtonsoft.Json;
using UnityEngine;

namespace ValdeDor.SparkCreationUtility.Building
{
    public sealed class SparkPackageBuilder
    {
        /// <summary>
        /// ValidateRequest reserves this name case-insensitively before any other path, so no
        /// source or generated file can take the metadata file's place.
        /// </summary>
        private const string METADATA_FILE_NAME = "Metadata.txt";

        public SparkPackageBuildResult Build(SparkPackageBuildRequest request)
        {
            string validationError = ValidateRequest(request);
            if (!string.IsNullOrEmpty(validationError))
            {
                return SparkPackageBuildResult.Failed(validationError);
            }

            // Captured before any writing starts so it reflects the output as it was before this
            // build. It is handed to the archive writer.
            bool outputFileExisted = File.Exists(request.OutputPath);
            // Staging sits beside the output, named after it without extension plus a unique
            // suffix; for "out/Pkg.spark" it is "out/Pkg_<guid>".
            string stagingPath = Path.Combine(
                Path.GetDirectoryName(request.OutputPath),
                Path.GetFileNameWithoutExtension(request.OutputPath) + "_" + Guid.NewGuid().ToString("N"));

            try
            {
                // A fresh GUID makes a leftover directory unlikely, but deleting one guarantees
                // the staging area starts empty.
                if (Directory.Exists(stagingPath))
                {
                    Directory.Delete(stagingPath, recursive: true);
                }

                Directory.CreateDirectory(stagingPath);

                // Every destination passes through GetDestinationPath. A path that escapes the
                // staging root throws, and the catch below turns that into a failed result.
                WriteSourceFiles(request.SourceFiles, stagingPath);
                WriteGeneratedFiles(request.GeneratedFiles, stagingPath);
                WriteMetadata(request.Metadata, stagingPath);

                // Validation guarantees OutputPath has a directory part, so this call always gets
                // a non-empty directory.
                Directory.CreateDirectory(Path.GetDirectoryName(request.OutputPath));

                // No envelope is supplied. The cast gives the null argument a type for overload
                // resolution.
                PackageWriteResult writeResult = PackageArchiveWriter.Write(
                    stagingPath,
                    request.OutputPath,
                    (BookPackageEnvelope)null,
                    outputFileExisted);

                // A cleanup warning is logged whether or not the write succeeded.
                if (!string.IsNullOrEmpty(writeResult.CleanupWarning))
                {
                    Debug.LogWarning(writeResult.CleanupWarning);
                }

                if (!writeResult.IsSuccess)
                {
                    TryDeleteDirectory(stagingPath);
                    return SparkPackageBuildResult.Failed(writeResult.ErrorMessage);
                }

                TryDeleteDirectory(stagingPath);
                return SparkPackageBuildResult.Successful(request.OutputPath);
            }
            catch (Exception exception)
            {
                TryDeleteDirectory(stagingPath);
                return SparkPackageBuildResult.Failed(exception.Message);
            }
        }

        /// <summary>
        /// Returns the first problem found as a message, or an empty string when the request is
        /// valid. One set of relative paths is shared by source and generated files, so the two
        /// kinds cannot collide with each other either.
        /// </summary>
        private static string ValidateRequest(SparkPackageBuildRequest request)
        {
            if (request == null)
            {
                return "No Spark package build request was provided.";
            }

            if (request.Metadata == null)
            {
                return "No Spark metadata was provided.";
            }

            // A bare file name fails this check. "Pkg.spark" has an empty directory part, while
            // "out/Pkg.spark" passes, and both the staging path and the output directory depend on
            // that part.
            if (string.IsNullOrWhiteSpace(request.OutputPath) ||
                string.IsNullOrWhiteSpace(Path.GetDirectoryName(request.OutputPath)))
            {
                return "The Spark output path is invalid.";
            }

            var relativePaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            {
                METADATA_FILE_NAME
            };

            foreach (SparkPackageSourceFile file in request.SourceFiles)
            {
                if (file == null || string.IsNullOrWhiteSpace(file.SourcePath))
                {
                    return "A Spark source file path is missing.";
                }

                // Existence is checked only here. A file removed before copying fails later in
                // File.Copy and ends in the catch inside Build.
                if (!File.Exists(file.SourcePath))
                {
                    return "The selected file does not exist: " + file.SourcePath;
                }

                string pathError = ValidateRelativePath(file.RelativePath, relativePaths);
                if (!string.IsNullOrEmpty(pathError))
                {
                    return pathError;
                }
            }

            foreach (SparkPackageGeneratedFile file in request.GeneratedFiles)
            {
                // Zero-length data is rejected just like null.
                if (file == null || file.Data == null || file.Data.Length == 0)
                {
                    return "A generated Spark file contains no data.";
                }

                string pathError = ValidateRelativePath(file.RelativePath, relativePaths);
                if (!string.IsNullOrEmpty(pathError))
                {
                    return pathError;
                }
            }

            return string.Empty;
        }

        /// <summary>
        /// Rejects blank or rooted paths and any exact ".." segment, then records the path to catch
        /// duplicates. On Windows, "Tex/a.png" and "tex\A.png" both become backslash paths that
        /// compare equal ignoring case, so the second one is reported as a duplicate.
        /// </summary>
        private static string ValidateRelativePath(string relativePath, HashSet<string> relativePaths)
        {
            if (string.IsNullOrWhiteSpace(relativePath) || Path.IsPathRooted(relativePath))
            {
                return "The Spark package path '" + relativePath + "' is invalid.";
            }

            string normalizedPath = relativePath.Replace(Path.AltDirectorySeparatorChar, Path.DirectorySeparatorChar);
            string[] pathParts = normalizedPath.Split(Path.DirectorySeparatorChar);

            foreach (string pathPart in pathParts)
            {
                if (pathPart == "..")
                {
                    return "The Spark package path '" + relativePath + "' is invalid.";
                }
            }

            // HashSet.Add returns false for an existing entry. This also rejects a top-level
            // "Metadata.txt" because that name is seeded.
            if (!relativePaths.Add(normalizedPath))
            {
                return "Multiple Spark files would be written to '" + relativePath + "'. Rename or remove one of the files.";
            }

            return string.Empty;
        }

        private static void WriteSourceFiles(IEnumerable<SparkPackageSourceFile> sourceFiles, string stagingPath)
        {
            foreach (SparkPackageSourceFile file in sourceFiles)
            {
                string destinationPath = GetDestinationPath(stagingPath, file.RelativePath);
                Directory.CreateDirectory(Path.GetDirectoryName(destinationPath));
                // Overwrite cannot clobber another package file here, since validation already
                // rejected duplicate relative paths.
                File.Copy(file.SourcePath, destinationPath, overwrite: true);
            }
        }

        private static void WriteGeneratedFiles(IEnumerable<SparkPackageGeneratedFile> generatedFiles, string stagingPath)
        {
            foreach (SparkPackageGeneratedFile file in generatedFiles)
            {
                string destinationPath = GetDestinationPath(stagingPath, file.RelativePath);
                Directory.CreateDirectory(Path.GetDirectoryName(destinationPath));
                File.WriteAllBytes(destinationPath, file.Data);
            }
        }

        private static void WriteMetadata(SparkMetadata metadata, string stagingPath)
        {
            // The metadata is stored as indented JSON, even though the file name ends in .txt.
            string metadataJson = JsonConvert.SerializeObject(metadata, Formatting.Indented);
            string metadataPath = Path.Combine(stagingPath, METADATA_FILE_NAME);
            File.WriteAllText(metadataPath, metadataJson);
        }

        /// <summary>
        /// The combined path is resolved to a full path and required to start with the staging root
        /// plus a separator. The trailing separator stops a sibling such as "out/Pkg_ab2/x" from
        /// matching the root "out/Pkg_ab".
        /// </summary>
        private static string GetDestinationPath(string stagingPath, string relativePath)
        {
            string destinationPath = Path.GetFullPath(Path.Combine(stagingPath, relativePath));
            string stagingRoot = Path.GetFullPath(stagingPath).TrimEnd(Path.DirectorySeparatorChar) +
                                 Path.DirectorySeparatorChar;

            if (!destinationPath.StartsWith(stagingRoot, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException("The Spark package path '" + relativePath + "' is outside the package root.");
            }

            return destinationPath;
        }

        /// <summary>
        /// Failures are only logged, so cleanup problems never replace the build's own result.
        /// </summary>
        private static void TryDeleteDirectory(string path)
        {
            try
            {
                if (Directory.Exists(path))
                {
                    Directory.Delete(path, recursive: true);
                }
            }
            catch (Exception exception)
            {
                Debug.LogWarning("Could not clean up temporary Spark package directory '" + path + "': " + exception.Message);
            }
        }
    }
}
