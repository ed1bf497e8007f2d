/*
 * Tests the index-based caches: a job writing through a cache's slice, insertion with shifting,
 * out-of-range indices returned as missing or skipped, and a slice going stale after a write.
 */
using Unity.Collections;
using Unity.Jobs;
using UnityEngine;
using ValdeDor.Common.Architecture.Components;
using ValdeDor.Common.Architecture.Systems;
using ValdeDor.Common.Architecture.Systems.Caches;
using Xunit;

namespace ValdeDor.Tests
{
    public class ArchitectureCacheTests
    {
        [Fact]
        public void AddModJobOffsetsEveryCachedPositionInPlace()
        {
            var cache = new CachePosition();
            cache.AddPosition(new Vector3(1, 2, 3));
            cache.AddPosition(new Vector3(-1, 0, 0));

            // GetValuesPtr gives the cache's own storage as a slice, so the job's +10 on x lands
            // in the cache itself.
            var job = new PositionSystem.Example_AddModJob { positions = cache.GetValuesPtr(), posMod = new Vector3(10, 0, 0) };
            job.Schedule(2, 1).Complete();

            Assert.True(cache.GetPosition(0, out Position first));
            Assert.Equal(new Vector3(11, 2, 3), first.value);
            Assert.True(cache.GetPosition(1, out Position second));
            Assert.Equal(new Vector3(9, 0, 0), second.value);
            cache.Dispose();
        }

        [Fact]
        public void SetInsertsAndShiftsAndOutOfRangeIndicesAreReported()
        {
            var cache = new CacheRotation();
            // Index -1 appends and an in-range index inserts, shifting later entries: 10, 30
            // becomes 10, 20, 30, so index 2 reads 30, index 0 reads 10, and index 3 is past the
            // end.
            cache.SetRotation(-1, Quaternion.Euler(0, 10, 0));
            cache.SetRotation(-1, Quaternion.Euler(0, 30, 0));
            cache.SetRotation(1, Quaternion.Euler(0, 20, 0));

            int[] missing = cache.GetValues(new[] { 2, 5, 0, -1 }, out Rotation[] found);

            Assert.Equal(new[] { 5, -1 }, missing);
            Assert.Equal(2, found.Length);
            Assert.Equal(30f, ((Quaternion)found[0]).eulerAngles.y, 3);
            Assert.Equal(10f, ((Quaternion)found[1]).eulerAngles.y, 3);
            Assert.False(cache.GetRotation(3, out _));
            cache.Dispose();
        }

        [Fact]
        public void SetValuesAppliesIndicesInOrderAndRemoveValuesSkipsDuplicates()
        {
            Cache<int> cache = Cache<int>.CreateCache(new[] { 7 });

            // The values 1, 2, 3 go to indices 0, 0, 9 in order: [7] becomes [1,7], then [2,1,7],
            // and the out-of-range 9 is returned.
            int[] skipped = cache.SetValues(new[] { 1, 2, 3 }, new[] { 0, 0, 9 });
            cache.GetValues(new[] { 0, 1, 2 }, out int[] values);
            Assert.Equal(new[] { 9 }, skipped);
            Assert.Equal(new[] { 2, 1, 7 }, values);

            // The repeated index 1 is skipped, so removing the entries at 1 and 0 leaves [7].
            Assert.True(cache.RemoveValues(new[] { 1, 1, 0 }));
            Assert.Equal(new[] { 1, 2 }, cache.GetValues(new[] { 0, 1, 2 }, out int[] left));
            Assert.Equal(new[] { 7 }, left);
            cache.Dispose();
        }

        [Fact]
        public void SliceTakenBeforeAWriteNoLongerReadsTheCache()
        {
            var cache = new CachePosition();
            cache.AddPosition(Vector3.one);
            NativeSlice<Position> slice = cache.GetValuesPtr();
            cache.AddPosition(Vector3.zero);

            Assert.Throws<System.ObjectDisposedException>(() => slice[0]);
            cache.Dispose();
        }
    }
}
