using Bonfire.CAS.Core;

namespace Bonfire.CAS.Storage
{
    /// <summary>
    /// A stored asset: its content address plus what it was when ingested.
    /// </summary>
    public sealed class CasAssetRef
    {
        public CasAssetRef(CasUri uri, string mediaType, string fileExtension, long byteLength, string displayName)
        {
            Uri           = uri;
            MediaType     = mediaType;
            FileExtension = fileExtension;
            ByteLength    = byteLength;
            OriginalName  = displayName;
        }

        public CasUri Uri { get; }
        public string MediaType { get; }
        public string FileExtension { get; }
        public long ByteLength { get; }
        public string OriginalName { get; }

        /// <summary>
        /// "name|kas://alg/hex", one entry of a ';'-joined metadata list whose readers take the URI
        /// after the first '|'. A '|' or ';' in the name becomes '_' so the entry reads back whole.
        /// </summary>
        public string ToStringSupplemental()
        {
            var name = (OriginalName ?? string.Empty).Replace('|', '_').Replace(';', '_');

            return name + "|" + Uri;
        }
    }
}
