/*
 * Position system type holding a parallel job that offsets each Position in a slice by a fixed
 * vector.
 */
using ValdeDor.Common.Architecture.Components;
using Unity.Jobs;
using Unity.Collections;
using UnityEngine;

namespace ValdeDor.Common.Architecture.Systems
{
    public class PositionSystem
    {
        ~PositionSystem()
        {
            
        }
        public void Update()
        {
        }

        public struct Example_AddModJob : IJobParallelFor
        {
            public NativeSlice<Position> positions;
            public Vector3 posMod;

            /// <summary>
            /// The indexer yields a copy, so the changed struct must be written back for the offset
            /// to persist.
            /// </summary>
            public void Execute(int index)
            {
                var pos = positions[index];
                pos.value += posMod;
                positions[index] = pos;
            }
        }
    }
}
