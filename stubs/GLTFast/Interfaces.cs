// Stand-in for glTFast's pluggable parts (namespaces GLTFast, GLTFast.Materials, GLTFast.Logging,
// GLTFast.Loading, GLTFast.Schema): the project passes null for each, so the stand-in importer calls
// nothing on them and they carry no members.
namespace GLTFast
{
    /// <summary>Decides when a long import yields a frame; the stand-in importer never defers.</summary>
    public interface IDeferAgent
    {
    }
}

namespace GLTFast.Materials
{
    /// <summary>Makes Unity materials from glTF ones; the stand-in importer always uses its own.</summary>
    public interface IMaterialGenerator
    {
    }
}

namespace GLTFast.Logging
{
    /// <summary>Receives import messages; the stand-in importer writes them to Debug.</summary>
    public interface ICodeLogger
    {
    }
}

namespace GLTFast.Loading
{
    /// <summary>Fetches glTF files and their buffers; the stand-in importer reads local files only.</summary>
    public interface IDownloadProvider
    {
    }
}

namespace GLTFast.Schema
{
    /// <summary>The project only imports this namespace (glTFast keeps its glTF JSON schema types here).</summary>
    public static class SchemaNamespace
    {
    }
}

// The lower-case namespaces of older glTFast releases, which one file still imports.
namespace glTFast
{
    /// <summary>The project only imports this namespace.</summary>
    public static class GlTFastNamespace
    {
    }
}

namespace glTFast.Export
{
    /// <summary>The project only imports this namespace.</summary>
    public static class GlTFastExportNamespace
    {
    }
}
