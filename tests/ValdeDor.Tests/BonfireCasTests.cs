/*
 * Exercises the content-addressed store end to end, using a fresh temporary directory for each
 * test. The resolver is built from a file-system store, a remote client given a function that
 * always throws, a SHA-256 verifier and an index. Writes through the resolver return a kas URI
 * derived from the bytes, and reads check the bytes against that URI, so a file changed on disk is
 * refused. Other tests drive the store and index directly: one rebuilds a SQLite index from the
 * files on disk, another evicts entries once the indexed sizes pass the soft cap. The last test
 * pins the URI parser's accept and reject rules and the supplemental name|uri text form.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Bonfire.CAS.Core;
using Bonfire.CAS.Exceptions;
using Bonfire.CAS.Index;
using Bonfire.CAS.Storage;
using Bonfire.CAS.Transport;
using Xunit;

namespace ValdeDor.Tests
{
    public sealed class BonfireCasTests : IDisposable
    {
        /// <summary>
        /// One billion bytes. The eviction test sizes its index entries as quarters of this value,
        /// so their total lands exactly one byte over it.
        /// </summary>
        private const long SOFT_CAP_BYTES = 1_000_000_000;

        /// <summary>
        /// xUnit makes a new instance for every test, so each test gets its own directory under the
        /// temp folder, and the fresh GUID keeps runs from sharing files.
        /// </summary>
        private readonly string _root = Path.Combine(Path.GetTempPath(), "bonfire-cas-" + Guid.NewGuid().ToString("N"));

        /// <summary>
        /// The soft cap is read once per process, so it is set before any test can touch the CAS.
        /// It is large, so other tests that write to the CAS are not affected by it.
        /// </summary>
        [ModuleInitializer]
        internal static void SetSoftCap()
            => Environment.SetEnvironmentVariable("CAS_STORE_SOFT_CAP_BYTES", SOFT_CAP_BYTES.ToString());

        /// <summary>
        /// xUnit calls this after each test, and the recursive delete removes the blobs, temp files
        /// and index database left under the root; Directory.Delete throws when the directory is
        /// absent, hence the check.
        /// </summary>
        public void Dispose()
        {
            if (Directory.Exists(_root))
                Directory.Delete(_root, true);
        }

        /// <summary>
        /// No test reaches the network: a fetch would fail here.
        /// </summary>
        private static CasResolver NewResolver(FileSystemStore store, InMemoryCasIndex index)
            => new CasResolver(store,
                               new HttpObjectStoreClient(CasHttp.Client, _ => throw new InvalidOperationException("no remote in tests"), null),
                               new Sha256IntegrityVerifier(),
                               index);

        [Fact]
        public async Task WrittenBytesComeBackByUri()
        {
            var resolver = NewResolver(new FileSystemStore(_root), new InMemoryCasIndex());
            var bytes = Encoding.ASCII.GetBytes("abc");

            // WriteAsync stores the bytes and hands back the URI that later reads use to find and
            // verify them.
            var uri = await resolver.WriteAsync(bytes);

            Assert.Equal("kas://sha256/ba7816bf8f01cfea414140de5dae2223b00361a396177a9cb410ff61f20015ad", uri.ToString());
            Assert.Equal(bytes, await resolver.ResolveBytesAsync(uri, CancellationToken.None));
            // EnsureLocalPathAsync returns a file on disk, and reading it gives the same three
            // bytes as the in-memory resolve.
            Assert.Equal(bytes, await File.ReadAllBytesAsync(await resolver.EnsureLocalPathAsync(uri)));
        }

        [Fact]
        public async Task CorruptedBlobIsRefusedWithHashMismatch()
        {
            var store = new FileSystemStore(_root);
            var resolver = NewResolver(store, new InMemoryCasIndex());
            var uri = await resolver.WriteAsync(Encoding.ASCII.GetBytes("original"));
            // GetPathFor gives the blob's file, which is overwritten with different bytes while
            // the URI stays the same.
            await File.WriteAllBytesAsync(store.GetPathFor(uri), Encoding.ASCII.GetBytes("tampered"));

            // Resolving must verify the content and throw rather than return the tampered bytes.
            var ex = await Assert.ThrowsAsync<CasIntegrityException>(() => resolver.ResolveBytesAsync(uri, CancellationToken.None));

            // The exception carries both the reason for the failure and the URI that failed.
            Assert.Equal(CasIntegrityException.CasIntegrityErrorCode.HashMismatch, ex.ErrorCode);
            Assert.Equal(uri, ex.Uri);
        }

        [Fact]
        public async Task RebuildFindsBlobsOnDiskAndSqliteIndexKeepsThem()
        {
            var store = new FileSystemStore(_root);
            var verifier = new Sha256IntegrityVerifier();
            // ComputeUri only hashes. The writes below go straight to the store and never touch an
            // index, so only the rebuild can fill one.
            var a = verifier.ComputeUri(new byte[] { 1 });
            var b = verifier.ComputeUri(new byte[] { 2, 3 });
            await store.WriteAsync(a, new MemoryStream(new byte[] { 1 }));
            await store.WriteAsync(b, new MemoryStream(new byte[] { 2, 3 }));
            // An unfinished write of a third blob must not be indexed.
            var c = verifier.ComputeUri(new byte[] { 4 });
            await File.WriteAllBytesAsync(store.GetPathFor(c) + ".tmp", new byte[] { 4, 4, 4 });
            // The database sits inside the test root, so Dispose removes it along with the blobs.
            var dbPath = Path.Combine(_root, "index.db");

            var opened = UnitySqliteIndexFactory.OpenOrCreate(dbPath);
            // A freshly created database has no entries and reports that it must be filled from
            // disk.
            Assert.True(opened.RequiresRebuildFromDisk);
            // The rebuild scans the store and must report success.
            Assert.True(await new CasIndexRebuilder(store, opened.Index).RebuildAsync());

            // Opening the same file again shows the rebuild was persisted, because no further
            // rebuild is requested.
            var reopened = UnitySqliteIndexFactory.OpenOrCreate(dbPath);
            Assert.False(reopened.RequiresRebuildFromDisk);
            // Sorting by size gives a fixed order, a (1 byte) then b (2 bytes). The sizes are the
            // blob lengths, so the 3-byte temp file plays no part.
            var entries = (await reopened.Index.GetAllAsync(CancellationToken.None)).OrderBy(e => e.SizeBytes).ToList();
            Assert.Equal(new[] { a, b }, entries.Select(e => e.Uri));
            Assert.Equal(new long[] { 1, 2 }, entries.Select(e => e.SizeBytes));
        }

        [Fact]
        public async Task SoftCapEvictsLeastRecentlyUsedUnpinnedEntry()
        {
            var store = new FileSystemStore(_root);
            var index = new InMemoryCasIndex();
            var verifier = new Sha256IntegrityVerifier();
            // Fixed UTC start time. Each entry is touched at this time plus i minutes, so pinned
            // is the oldest, then old, recent and newest.
            var time = new DateTime(2024, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            var pinned = verifier.ComputeUri(new byte[] { 1 });
            var old = verifier.ComputeUri(new byte[] { 2 });
            var recent = verifier.ComputeUri(new byte[] { 3 });
            var newest = verifier.ComputeUri(new byte[] { 4 });
            var uris = new[] { pinned, old, recent, newest };
            for (int i = 0; i < uris.Length; i++)
            {
                // Each blob holds the single byte i + 1, matching the bytes its URI was computed
                // from.
                await store.WriteAsync(uris[i], new MemoryStream(new byte[] { (byte)(i + 1) }));
                // The index sizes, not the files, count against the cap: four quarters plus one byte.
                await index.RecordAddAsync(uris[i], SOFT_CAP_BYTES / 4 + (i == 0 ? 1 : 0));
                await index.RecordTouchAsync(uris[i], time.AddMinutes(i));
            }
            // Pinning the oldest entry makes old, not pinned, the least recently used candidate
            // for eviction.
            await index.PinAsync(pinned);

            // Total indexed size is 4 × 250,000,000 + 1 = 1,000,000,001, one byte over the cap.
            // Dropping old alone brings it to 750,000,001, so exactly one entry should go.
            await CasGc.EnforceSoftCapAsync(store, index, newest, CancellationToken.None);

            var left = (await index.GetAllAsync(CancellationToken.None)).Select(e => e.Uri).ToList();
            Assert.DoesNotContain(old, left);
            // Eviction deletes the blob's file from the store as well as its index entry.
            Assert.False(await store.ExistsAsync(old));
            Assert.Equal(3, left.Count);
            Assert.True(await store.ExistsAsync(pinned) && await store.ExistsAsync(recent) && await store.ExistsAsync(newest));
        }

        [Fact]
        public void CasUriParseRules()
        {
            // Parsing keeps the hex digits as given, mixed case included, and ToString reproduces
            // the input exactly.
            Assert.True(CasUri.TryParse("kas://sha256/Ab12", out var uri));
            Assert.Equal(("sha256", "Ab12"), (uri.Algorithm, uri.HashHex));
            Assert.Equal("kas://sha256/Ab12", uri.ToString());
            // CasUri compares by value, so a parsed URI equals one built from the same algorithm
            // and hex.
            Assert.Equal(new CasUri("sha256", "Ab12"), uri);

            // Each rejected input breaks one rule: null or empty text, a missing or wrong scheme,
            // an empty algorithm or hash, non-hex digits, an extra path segment, a path-traversal
            // host, or leading or trailing whitespace.
            foreach (var bad in new[] { null, "", "kas://", "http://sha256/ab", "kas://sha256/", "kas:///ab", "kas://sha256/xyz",
                                        "kas://sha256/ab/cd", "kas://../ab", "kas://sha256/ab ", " kas://sha256/ab" })
            {
                Assert.False(CasUri.TryParse(bad, out var parsed), bad);
                // A failed parse leaves the out value at its default, never a partly filled URI.
                Assert.Equal(default(CasUri), parsed);
            }

            Assert.Equal(string.Empty, default(CasUri).ToString());
            // The default value never equals a parsed URI.
            Assert.NotEqual(default(CasUri), uri);

            // The supplemental form that spark metadata lists carry: "name|uri", ';'-joined.
            var assetRef = new CasAssetRef(uri, "image/png", ".png", 3, "a;b|c.png");
            // Both separators of that form are replaced in the name, so 'a;b|c.png' becomes
            // 'a_b_c.png' and can't split the entry or the list. The URI follows the bar
            // unchanged.
            Assert.Equal("a_b_c.png|kas://sha256/Ab12", assetRef.ToStringSupplemental());
        }
    }
}
