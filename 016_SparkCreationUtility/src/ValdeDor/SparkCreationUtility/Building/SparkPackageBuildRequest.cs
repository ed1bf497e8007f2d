/*
 * Immutable inputs for a Spark package build. Each source file is copied from SourcePath on disk
 * to RelativePath inside the package, and each generated file writes Data at RelativePath. The
 * request turns null file collections into empty arrays so they can always be enumerated. Metadata
 * and OutputPath are not checked here; SparkPackageBuilder validates them.
 */
using System;
using System.Collections.Generic;
using ValdeDor.Common.Assets.Types.Sparks;

namespace ValdeDor.SparkCreationUtility.Building
{
    public sealed class SparkPackageSourceFile
    {
        public string SourcePath { get; }
        public string RelativePath { get; }

        public SparkPackageSourceFile(string sourcePath, string relativePath)
        {
            SourcePath = sourcePath;
            RelativePath = relativePath;
        }
    }

    public sealed class SparkPackageGeneratedFile
    {
        public string RelativePath { get; }
        public byte[] Data { get; }

        public SparkPackageGeneratedFile(string relativePath, byte[] data)
        {
            RelativePath = relativePath;
            Data = data;
        }
    }

    public sealed class SparkPackageBuildRequest
    {
        public SparkMetadata Metadata { get; }
        public string OutputPath { get; }
        public IReadOnlyCollection<SparkPackageSourceFile> SourceFiles { get; }
        public IReadOnlyCollection<SparkPackageGeneratedFile> GeneratedFiles { get; }

        public SparkPackageBuildRequest(
            SparkMetadata metadata,
            string outputPath,
            IReadOnlyCollection<SparkPackageSourceFile> sourceFiles,
            IReadOnlyCollection<SparkPackageGeneratedFile> generatedFiles)
        {
            Metadata = metadata;
            OutputPath = outputPath;
            // Null collections become empty arrays, so the preparer's LINQ filter and the
            // builder's loops never see null.
            SourceFiles = sourceFiles ?? Array.Empty<SparkPackageSourceFile>();
            GeneratedFiles = generatedFiles ?? Array.Empty<SparkPackageGeneratedFile>();
        }
    }
}
