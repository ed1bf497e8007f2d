// Stand-in for Unity's com.unity.sharp-zip-lib (namespace Unity.SharpZipLib.Zip): a thin layer over the
// SharpZipLib package (ICSharpCode.SharpZipLib), with the members the project calls.
using System;
using System.Collections;
using System.IO;

namespace Unity.SharpZipLib.Zip
{
    /// <summary>A zip archive read from a stream; entries may be encrypted with <see cref="Password"/>.</summary>
    public class ZipFile : IEnumerable, IDisposable
    {
        private readonly ICSharpCode.SharpZipLib.Zip.ZipFile _inner;

        public ZipFile(Stream stream) { _inner = new ICSharpCode.SharpZipLib.Zip.ZipFile(stream); }

        /// <summary>Password used to decrypt the entries (write only, as in SharpZipLib).</summary>
        public string Password { set { _inner.Password = value; } }

        public Stream GetInputStream(ZipEntry entry) => _inner.GetInputStream(entry.Inner);

        public IEnumerator GetEnumerator()
        {
            foreach (ICSharpCode.SharpZipLib.Zip.ZipEntry entry in _inner)
                yield return new ZipEntry(entry);
        }

        public void Close() => _inner.Close();

        public void Dispose() => ((IDisposable)_inner).Dispose();
    }

    /// <summary>One entry of a <see cref="ZipFile"/>.</summary>
    public class ZipEntry
    {
        internal readonly ICSharpCode.SharpZipLib.Zip.ZipEntry Inner;

        internal ZipEntry(ICSharpCode.SharpZipLib.Zip.ZipEntry inner) { Inner = inner; }

        public string Name => Inner.Name;
        public bool IsFile => Inner.IsFile;

        public override string ToString() => Inner.Name;
    }
}
