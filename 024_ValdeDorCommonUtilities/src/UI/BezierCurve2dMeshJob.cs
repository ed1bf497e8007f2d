/*
 * Builds a flat ribbon mesh along a BezierCurve2d inside a Burst-compiled job. The buffers are
 * allocated once in the constructor for a fixed segment count. Execute fills two vertices per
 * sample and two triangles per segment, and Dispose releases all four buffers. For 32 segments
 * there are 33 samples, 66 vertices and 192 indices.
 */
using Unity.Burst;
using Unity.Collections;
using Unity.Jobs;
using Unity.Mathematics;
using UnityEngine;

namespace ValdeDor.Common.Utilities.UI
{
	[BurstCompile]
	public struct BezierCurve2dMeshJob : IJob
	{
		public NativeArray<float3> vertexPositions;
		public NativeArray<float3> normals;
		public NativeArray<float2> uvs;
		public NativeArray<ushort> indices;
		public BezierCurve2d bezierCurve2d;
		public float width;
		public float depth;

		/// <summary>
		/// Recovers the segment count from the buffer size: 66 vertices give 66/2-1 = 32.
		/// </summary>
		public int SegmentCount => vertexPositions.Length / 2 - 1;

		public BezierCurve2dMeshJob(
			int segmentCount,
			Allocator allocator,
			BezierCurve2d bezierCurve2d,
			float width,
			float depth
		)
		{
			// Indices are ushort; this only logs and still allocates.
			if ( segmentCount > ushort.MaxValue/2 )
			{
				Debug.LogError("You are trying to generate a 2d bezier noodle mesh with too many segments.");
			}
			var countVerts = segmentCount + 1;
			// Uninitialized memory is acceptable because Execute writes every element before it is
			// read.
			vertexPositions = new NativeArray<float3>(countVerts * 2, allocator, NativeArrayOptions.UninitializedMemory);
			uvs = new NativeArray<float2>(vertexPositions.Length, allocator, NativeArrayOptions.UninitializedMemory);
			normals = new NativeArray<float3>(vertexPositions.Length, allocator, NativeArrayOptions.UninitializedMemory);
			indices = new NativeArray<ushort>(segmentCount * 6, allocator, NativeArrayOptions.UninitializedMemory);
			this.bezierCurve2d = bezierCurve2d;
			this.width = width;
			this.depth = depth;
		}

		public void Execute()
		{
			var countVerts = vertexPositions.Length/2;

			for (var i = 0; i < countVerts; i++)
			{
				// Runs from 0 to 1 inclusive and needs at least two samples, meaning one segment,
				// to avoid dividing by zero.
				var f = (float)i / (countVerts - 1);
				var position = bezierCurve2d.Position(f);
				var normal = bezierCurve2d.Normal(f);
				var posPlus = position + normal * width;
				var posMinus = position - normal * width;
				int iPlus = i * 2, iMinus = i * 2 + 1;
				vertexPositions[iPlus] = new float3(posPlus, depth);
				vertexPositions[iMinus] = new float3(posMinus, depth);
				// U is 0 on the plus side and 1 on the minus side; V runs along the curve.
				uvs[iPlus] = new Vector2(0, f);
				uvs[iMinus] = new Vector2(1, f);
				normals[iPlus] = math.back();
				normals[iMinus] = math.back();
			}

			var segmentCount = countVerts - 1;

			for (var i = 0; i < segmentCount; i++)
			{
				// Segment i joins vertices 2i and 2i+1 with 2i+2 and 2i+3 as two triangles; for i
				// = 0 these are 0,2,3 and 0,3,1.
				indices[i * 6 + 0] = (ushort)(i * 2 + 0);
				indices[i * 6 + 1] = (ushort)(i * 2 + 2);
				indices[i * 6 + 2] = (ushort)(i * 2 + 3);
				indices[i * 6 + 3] = (ushort)(i * 2 + 0);
				indices[i * 6 + 4] = (ushort)(i * 2 + 3);
				indices[i * 6 + 5] = (ushort)(i * 2 + 1);
			}
		}

		public void Dispose()
		{
			vertexPositions.Dispose();
			uvs.Dispose();
			normals.Dispose();
			indices.Dispose();
		}

		/// <summary>
		/// Schedules each buffer's disposal after inputDeps and returns one handle that completes
		/// when all four are done.
		/// </summary>
		public JobHandle Dispose(JobHandle inputDeps)
		{
			var array = new NativeArray<JobHandle>(4, Allocator.Temp, NativeArrayOptions.UninitializedMemory) {
				[0] = vertexPositions.Dispose(inputDeps),
				[1] = uvs.Dispose(inputDeps),
				[2] = normals.Dispose(inputDeps),
				[3] = indices.Dispose(inputDeps)
			};
			return JobHandle.CombineDependencies(array);
		}
		
	}
}
