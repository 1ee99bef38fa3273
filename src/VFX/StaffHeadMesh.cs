/*
 * Reads the staff mesh's vertex and index data back from the GPU and rebuilds it as two submeshes
 * that share the same vertices. GetOrCreate checks the mesh metadata and then reads the raw vertex
 * streams and decodes the positions. It sorts each triangle by height and copies the indices
 * lower-first into a new mesh with an identical vertex layout. Results are cached per source mesh.
 * Any failure records the source as unavailable, logs a warning once and returns null, so the
 * caller keeps the native look.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace StaffsOfFracturing.VFX;

/// <summary>
/// Builds a cached two-submesh view of the verified native cluster-staff mesh. Submesh 0 contains
/// every triangle with a vertex below local Y 1.09; submesh 1 contains the head triangles whose
/// vertices all lie at or above it. The vertex buffers are copied verbatim.
/// </summary>
internal static class StaffHeadMesh
{
    // Model-space height at or above which a triangle counts as part of the head.
    private const float HeadMinimumY = 1.09f;
    /// <summary>
    /// Metadata of the expected model; 10980 indices make 3660 triangles, which equals 3252 head
    /// plus 408 lower triangles.
    /// </summary>
    private const int ExpectedVertexCount = 3049;
    private const int ExpectedIndexCount = 10980;
    private const int ExpectedHeadTriangleCount = 3252;
    private const int ExpectedLowerTriangleCount = 408;
    private static readonly Vector3 ExpectedCenter = new(0.064486995f, 1.0441985f, 0f);
    private static readonly Vector3 ExpectedExtents = new(0.127459f, 1.0736005f, 0.209847f);
    /// <summary>
    /// Keyed by source mesh; an entry is reused only while its mesh has not been destroyed.
    /// </summary>
    private static readonly Dictionary<Mesh, Mesh> Cache = [];
    /// <summary>
    /// Sources that failed once are not retried, so each logs a single warning.
    /// </summary>
    private static readonly HashSet<Mesh> Unavailable = [];

    internal static Mesh GetOrCreate(Mesh source)
    {
        if (!source || SystemInfo.graphicsDeviceType == GraphicsDeviceType.Null) return null;
        // A destroyed cached mesh falls through here and is rebuilt, which overwrites its entry.
        if (Cache.TryGetValue(source, out var cached) && cached) return cached;
        if (Unavailable.Contains(source)) return null;
        Mesh partitioned = null;
        try
        {
            ValidateSource(source);
            var descriptors = source.GetVertexAttributes();
            var streamCount = source.vertexBufferCount;
            // Streams are read and later restored one by one, and only one to four are accepted.
            if (streamCount < 1 || streamCount > 4) throw new InvalidOperationException("Unsupported vertex stream count.");
            var streams = new byte[streamCount][];
            var strides = new int[streamCount];
            for (var stream = 0; stream < streamCount; ++stream)
            {
                var stride = source.GetVertexBufferStride(stream);
                if (stride <= 0 || stride > 256) throw new InvalidOperationException("Unsupported vertex buffer stride.");
                strides[stream] = stride;
                // Each stream holds vertexCount × stride bytes; checked turns an overflow into an
                // exception that is handled below.
                streams[stream] = ReadBuffer(source.GetVertexBuffer(stream), checked(source.vertexCount * stride));
            }
            var positionStream = source.GetVertexAttributeStream(VertexAttribute.Position);
            var positionOffset = source.GetVertexAttributeOffset(VertexAttribute.Position);
            // Position needs 12 bytes (three floats) inside one stride of its stream.
            if (positionStream < 0 || positionStream >= streamCount || positionOffset < 0 || positionOffset + 12 > strides[positionStream])
                throw new InvalidOperationException("Invalid position attribute layout.");
            var headHeights = new float[source.vertexCount];
            var expectedBounds = source.bounds;
            // Positions may lie up to 0.002 outside the mesh bounds before the data is rejected.
            expectedBounds.Expand(0.002f);
            for (var index = 0; index < headHeights.Length; ++index)
            {
                // For example, vertex 10 with a stride of 32 and offset 0 reads bytes 320 to 331.
                var offset = checked(index * strides[positionStream] + positionOffset);
                var stream = streams[positionStream];
                // ValidateSource requires a little-endian platform, so BitConverter decodes the
                // floats in the order they are stored.
                var position = new Vector3(
                    BitConverter.ToSingle(stream, offset),
                    BitConverter.ToSingle(stream, offset + 4),
                    BitConverter.ToSingle(stream, offset + 8));
                if (!IsFinite(position.x) || !IsFinite(position.y) || !IsFinite(position.z)
                    || !expectedBounds.Contains(position))
                    throw new InvalidOperationException("GPU vertex data does not match the verified staff bounds.");
                headHeights[index] = position.y;
            }
            var submesh = source.GetSubMesh(0);
            // UInt16 indices take 2 bytes and UInt32 indices take 4.
            var indexSize = source.indexFormat == IndexFormat.UInt16 ? 2 : 4;
            var firstIndex = submesh.indexStart;
            var indexEnd = checked(firstIndex + submesh.indexCount);
            // The read covers everything up to indexEnd, so byte offsets below can use absolute
            // index positions.
            var indexBytes = ReadBuffer(source.GetIndexBuffer(), checked(indexEnd * indexSize));
            var headIndices = new List<int>(submesh.indexCount);
            var lowerIndices = new List<int>(submesh.indexCount);
            // triangle is the index position of a triangle's first corner, so it advances by
            // three.
            for (var triangle = firstIndex; triangle < indexEnd; triangle += 3)
            {
                var headTriangle = true;
                for (var corner = 0; corner < 3; ++corner)
                {
                    var offset = checked((triangle + corner) * indexSize);
                    var raw = indexSize == 2
                        ? BitConverter.ToUInt16(indexBytes, offset)
                        : BitConverter.ToUInt32(indexBytes, offset);
                    // The sum is computed as a long so a large baseVertex cannot wrap; the bounds
                    // check follows.
                    var vertex = checked((long)raw + submesh.baseVertex);
                    if (vertex < 0 || vertex >= headHeights.Length)
                        throw new InvalidOperationException("GPU index data references an invalid vertex.");
                    // A single corner below HeadMinimumY puts the whole triangle in the lower
                    // group.
                    headTriangle &= headHeights[vertex] >= HeadMinimumY;
                }
                // The lists hold positions in the index buffer rather than vertex numbers;
                // CopyIndices later copies the raw values found there.
                var destination = headTriangle ? headIndices : lowerIndices;
                destination.Add(triangle);
                destination.Add(triangle + 1);
                destination.Add(triangle + 2);
            }
            // The split must give exactly 9756 head indices and 1224 lower indices, 10980 in all,
            // or the mesh is rejected.
            if (headIndices.Count != ExpectedHeadTriangleCount * 3
                || lowerIndices.Count != ExpectedLowerTriangleCount * 3
                || headIndices.Count + lowerIndices.Count != submesh.indexCount)
                throw new InvalidOperationException("The staff head could not be separated conservatively.");

            // New index order: every lower triangle first, then every head triangle, each group
            // keeping its original order.
            var orderedIndices = new byte[checked(submesh.indexCount * indexSize)];
            CopyIndices(indexBytes, orderedIndices, lowerIndices, indexSize, 0);
            CopyIndices(indexBytes, orderedIndices, headIndices, indexSize, lowerIndices.Count);

            partitioned = new Mesh { name = source.name + "_SOF_HeadPartition" };
            // The raw vertex bytes are copied unchanged, so the new mesh must give each attribute
            // the same stream and offset as the source.
            partitioned.SetVertexBufferParams(source.vertexCount, descriptors);
            if (partitioned.vertexBufferCount != streamCount)
                throw new InvalidOperationException("Cloned vertex stream layout differs from the native mesh.");
            foreach (var descriptor in descriptors)
            {
                if (partitioned.GetVertexAttributeStream(descriptor.attribute)
                        != source.GetVertexAttributeStream(descriptor.attribute)
                    || partitioned.GetVertexAttributeOffset(descriptor.attribute)
                        != source.GetVertexAttributeOffset(descriptor.attribute))
                    throw new InvalidOperationException("Cloned vertex attribute layout differs from the native mesh.");
            }
            for (var stream = 0; stream < streamCount; ++stream)
            {
                if (partitioned.GetVertexBufferStride(stream) != strides[stream])
                    throw new InvalidOperationException("Cloned vertex buffer stride differs from the native mesh.");
                var bytes = streams[stream];
                // Bounds are not recalculated here; the source bounds are assigned after the
                // submeshes.
                partitioned.SetVertexBufferData(bytes, 0, 0, bytes.Length, stream,
                    MeshUpdateFlags.DontRecalculateBounds);
            }
            // The new index buffer holds only this submesh's indices, starting at 0, so the source
            // indexStart does not carry over.
            partitioned.SetIndexBufferParams(submesh.indexCount, source.indexFormat);
            if (source.indexFormat == IndexFormat.UInt16)
            {
                var ordered16 = new ushort[submesh.indexCount];
                // The byte buffer is reinterpreted as 16-bit indices; BlockCopy counts in bytes.
                Buffer.BlockCopy(orderedIndices, 0, ordered16, 0, orderedIndices.Length);
                partitioned.SetIndexBufferData(ordered16, 0, 0, ordered16.Length,
                    MeshUpdateFlags.DontRecalculateBounds);
            }
            else
            {
                var ordered32 = new uint[submesh.indexCount];
                Buffer.BlockCopy(orderedIndices, 0, ordered32, 0, orderedIndices.Length);
                partitioned.SetIndexBufferData(ordered32, 0, 0, ordered32.Length,
                    MeshUpdateFlags.DontRecalculateBounds);
            }
            // For the expected model, submesh 0 covers indices 0 to 1223 and submesh 1 covers 1224
            // to 10979.
            partitioned.subMeshCount = 2;
            partitioned.SetSubMesh(0, MakeSubmesh(submesh, 0, lowerIndices.Count),
                MeshUpdateFlags.DontRecalculateBounds);
            partitioned.SetSubMesh(1, MakeSubmesh(submesh, lowerIndices.Count, headIndices.Count),
                MeshUpdateFlags.DontRecalculateBounds);
            partitioned.bounds = source.bounds;
            Cache[source] = partitioned;
            return partitioned;
        }
        catch (Exception exception)
        {
            // A partly built mesh is destroyed and never cached.
            if (partitioned) UnityEngine.Object.DestroyImmediate(partitioned);
            Unavailable.Add(source);
            Jotunn.Logger.LogWarning("Staff-head mesh styling skipped for '" + source.name
                                     + "': " + exception.Message);
            return null;
        }
    }

    private static void ValidateSource(Mesh source)
    {
        var bounds = source.bounds;
        // The bounds, the vertex count and the single-submesh layout must all match before any GPU
        // read-back.
        if (!BitConverter.IsLittleEndian
            || source.vertexCount != ExpectedVertexCount
            || source.subMeshCount != 1
            || source.blendShapeCount != 0
            // Metadata of the verified StaffClusterbomb model, within a small tolerance.
            || !Near(bounds.center, ExpectedCenter) || !Near(bounds.extents, ExpectedExtents))
        {
            throw new InvalidOperationException("Mesh metadata differs from the verified StaffClusterbomb model.");
        }
        var submesh = source.GetSubMesh(0);
        if (submesh.topology != MeshTopology.Triangles
            || submesh.indexCount != ExpectedIndexCount
            || submesh.indexStart < 0
            || (source.indexFormat is not (IndexFormat.UInt16 or IndexFormat.UInt32))
            || !source.HasVertexAttribute(VertexAttribute.Position)
            || source.GetVertexAttributeFormat(VertexAttribute.Position) != VertexAttributeFormat.Float32
            || source.GetVertexAttributeDimension(VertexAttribute.Position) != 3)
            throw new InvalidOperationException("Unsupported staff triangle or position data.");
    }

    private static byte[] ReadBuffer(GraphicsBuffer buffer, int byteCount)
    {
        using (buffer)
        {
            // The using block disposes the buffer on both return and throw; count × stride must
            // cover the requested bytes.
            if (buffer is null || !buffer.IsValid() || byteCount <= 0
                || (long)buffer.count * buffer.stride < byteCount)
                throw new InvalidOperationException("The staff GPU buffer is unavailable or too small.");
            var bytes = new byte[byteCount];
            buffer.GetData(bytes);
            return bytes;
        }
    }

    private static void CopyIndices(byte[] source, byte[] destination, List<int> indices,
        int indexSize, int start)
    {
        for (var index = 0; index < indices.Count; ++index)
        {
            checked
            {
                // Moves one index, indexSize bytes, from its original slot to slot start + index.
                Buffer.BlockCopy(source, indices[index] * indexSize, destination,
                    (start + index) * indexSize, indexSize);
            }
        }
    }

    private static SubMeshDescriptor MakeSubmesh(SubMeshDescriptor original, int start, int count)
    {
        // Both halves keep the original vertex range, base vertex and submesh bounds; only the
        // index range differs.
        return new SubMeshDescriptor(start, count, MeshTopology.Triangles)
        {
            baseVertex = original.baseVertex,
            firstVertex = original.firstVertex,
            vertexCount = original.vertexCount,
            bounds = original.bounds
        };
    }

    private static bool Near(Vector3 actual, Vector3 expected)
    {
        // Each axis must be finite and within 0.001 of the expected value, so NaN or infinity
        // always fails.
        return IsFinite(actual.x) && IsFinite(actual.y) && IsFinite(actual.z)
               && Mathf.Abs(actual.x - expected.x) <= 0.001f
               && Mathf.Abs(actual.y - expected.y) <= 0.001f
               && Mathf.Abs(actual.z - expected.z) <= 0.001f;
    }

    private static bool IsFinite(float value) => !float.IsNaN(value) && !float.IsInfinity(value);
}
