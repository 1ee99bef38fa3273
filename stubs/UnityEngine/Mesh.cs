// Stand-in for Unity's Mesh and its buffer API: vertex streams and an index buffer held as bytes,
// laid out by VertexAttributeDescriptors, with script-built meshes writing the same bytes.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    /// <summary>
    /// Keeps each vertex stream and the index buffer as raw bytes laid out from the descriptors, so
    /// the vertices and triangles properties and the buffer-level calls read and write the same
    /// storage. Only Position exists, and only in Float32.
    /// </summary>
    public enum VertexAttribute { Position }
    public enum VertexAttributeFormat { Float32 }
    public enum IndexFormat { UInt16, UInt32 }
    public enum MeshUpdateFlags { DontRecalculateBounds }

    public struct VertexAttributeDescriptor
    {
        public VertexAttribute attribute;
        public VertexAttributeFormat format;
        public int dimension, stream;

        public VertexAttributeDescriptor(VertexAttribute attribute, VertexAttributeFormat format = VertexAttributeFormat.Float32,
            int dimension = 3, int stream = 0)
        {
            this.attribute = attribute;
            this.format = format;
            this.dimension = dimension;
            this.stream = stream;
        }

        internal int Size => dimension * 4;
    }

    public struct SubMeshDescriptor
    {
        public int indexStart, indexCount, baseVertex, firstVertex, vertexCount;
        public MeshTopology topology;
        public Bounds bounds;

        public SubMeshDescriptor(int indexStart, int indexCount, MeshTopology topology = MeshTopology.Triangles)
        {
            this.indexStart = indexStart;
            this.indexCount = indexCount;
            this.topology = topology;
            baseVertex = firstVertex = vertexCount = 0;
            bounds = default;
        }
    }
}

namespace UnityEngine
{
    public enum MeshTopology { Triangles }

    public sealed class GraphicsBuffer : IDisposable
    {
        private byte[] m_data;

        internal GraphicsBuffer(byte[] data, int count, int stride)
        {
            m_data = (byte[])data.Clone();
            this.count = count;
            this.stride = stride;
        }

        public int count { get; }
        public int stride { get; }
        public bool IsValid() => m_data != null;
        public void GetData(Array data) => Buffer.BlockCopy(m_data, 0, data, 0, Math.Min(m_data.Length, Buffer.ByteLength(data)));
        public void Dispose() => m_data = null;
    }

    public sealed class Mesh : Object
    {
        private VertexAttributeDescriptor[] m_layout;
        private byte[][] m_streams;
        private byte[] m_indices;
        private readonly List<SubMeshDescriptor> m_subMeshes = new List<SubMeshDescriptor>();

        public int vertexCount { get; private set; }
        public IndexFormat indexFormat { get; private set; }
        public Bounds bounds { get; set; }
        /// <summary>
        /// These are plain properties outside the vertex layout, unlike Unity, where assigning
        /// colors or uv adds a vertex attribute to the mesh.
        /// </summary>
        public Color[] colors { get; set; }
        public Vector2[] uv { get; set; }
        public int vertexBufferCount => m_streams.Length;
        /// <summary>Blend shapes cannot be made here, so a mesh never has any.</summary>
        public int blendShapeCount => 0;

        public int subMeshCount
        {
            get => m_subMeshes.Count;
            set
            {
                while (m_subMeshes.Count > value) m_subMeshes.RemoveAt(m_subMeshes.Count - 1);
                while (m_subMeshes.Count < value) m_subMeshes.Add(new SubMeshDescriptor(0, 0));
            }
        }

        public Vector3[] vertices
        {
            get
            {
                int stream = GetVertexAttributeStream(VertexAttribute.Position), offset = GetVertexAttributeOffset(VertexAttribute.Position);
                int stride = GetVertexBufferStride(stream);
                return Enumerable.Range(0, vertexCount).Select(i => new Vector3(
                    BitConverter.ToSingle(m_streams[stream], i * stride + offset),
                    BitConverter.ToSingle(m_streams[stream], i * stride + offset + 4),
                    BitConverter.ToSingle(m_streams[stream], i * stride + offset + 8))).ToArray();
            }
            set
            {
                SetVertexBufferParams(value.Length, new VertexAttributeDescriptor(VertexAttribute.Position));
                float[] floats = value.SelectMany(v => new[] { v.x, v.y, v.z }).ToArray();
                Buffer.BlockCopy(floats, 0, m_streams[0], 0, m_streams[0].Length);
            }
        }

        public int[] triangles
        {
            set
            {
                // The index format is always UInt16 here, with each index cast to ushort, where
                // Unity keeps the mesh's index format. Unity also recalculates bounds on assigning
                // triangles, which this stub does not. The sub-mesh gets the whole vertex count
                // and zero bounds.
                SetIndexBufferParams(value.Length, IndexFormat.UInt16);
                SetIndexBufferData(value.Select(i => (ushort)i).ToArray(), 0, 0, value.Length, MeshUpdateFlags.DontRecalculateBounds);
                subMeshCount = 1;
                m_subMeshes[0] = new SubMeshDescriptor(0, value.Length) { vertexCount = vertexCount };
            }
        }

        /// <summary>Normals are not kept: nothing here reads them.</summary>
        public void RecalculateNormals() { }

        /// <summary>
        /// Sub-mesh bounds stay as they were, where Unity recomputes them as well.
        /// </summary>
        public void RecalculateBounds()
        {
            Vector3[] points = vertices;
            var min = new Vector3(points.Min(p => p.x), points.Min(p => p.y), points.Min(p => p.z));
            var max = new Vector3(points.Max(p => p.x), points.Max(p => p.y), points.Max(p => p.z));
            bounds = new Bounds((min + max) * 0.5f, max - min);
        }

        public VertexAttributeDescriptor[] GetVertexAttributes() => (VertexAttributeDescriptor[])m_layout.Clone();
        public bool HasVertexAttribute(VertexAttribute attribute) => m_layout.Any(d => d.attribute == attribute);
        public int GetVertexAttributeStream(VertexAttribute attribute) => HasVertexAttribute(attribute) ? Find(attribute).stream : -1;
        public VertexAttributeFormat GetVertexAttributeFormat(VertexAttribute attribute) => Find(attribute).format;
        public int GetVertexAttributeDimension(VertexAttribute attribute) => Find(attribute).dimension;
        public int GetVertexBufferStride(int stream) => m_layout.Where(d => d.stream == stream).Sum(d => d.Size);

        public int GetVertexAttributeOffset(VertexAttribute attribute)
        {
            if (!HasVertexAttribute(attribute)) return -1;
            VertexAttributeDescriptor target = Find(attribute);
            return m_layout.TakeWhile(d => d.attribute != attribute).Where(d => d.stream == target.stream).Sum(d => d.Size);
        }

        private VertexAttributeDescriptor Find(VertexAttribute attribute) => m_layout.First(d => d.attribute == attribute);

        public GraphicsBuffer GetVertexBuffer(int stream) =>
            new GraphicsBuffer(m_streams[stream], vertexCount, GetVertexBufferStride(stream));

        public GraphicsBuffer GetIndexBuffer()
        {
            int size = indexFormat == IndexFormat.UInt16 ? 2 : 4;
            return new GraphicsBuffer(m_indices, m_indices.Length / size, size);
        }

        public SubMeshDescriptor GetSubMesh(int index) => m_subMeshes[index];

        /// <summary>
        /// The flags are ignored and the descriptor is stored exactly as given, whereas Unity fills
        /// in firstVertex, vertexCount and bounds unless told not to.
        /// </summary>
        public void SetSubMesh(int index, SubMeshDescriptor desc, MeshUpdateFlags flags) =>
            m_subMeshes[index] = desc;

        public void SetVertexBufferParams(int vertexCount, params VertexAttributeDescriptor[] attributes)
        {
            this.vertexCount = vertexCount;
            m_layout = (VertexAttributeDescriptor[])attributes.Clone();
            int streams = m_layout.Max(d => d.stream) + 1;
            m_streams = Enumerable.Range(0, streams).Select(s => new byte[vertexCount * GetVertexBufferStride(s)]).ToArray();
        }

        public void SetVertexBufferData(byte[] data, int dataStart, int meshBufferStart, int count, int stream,
            MeshUpdateFlags flags) =>
            Buffer.BlockCopy(data, dataStart, m_streams[stream], meshBufferStart, count);

        public void SetIndexBufferParams(int indexCount, IndexFormat format)
        {
            indexFormat = format;
            m_indices = new byte[indexCount * (format == IndexFormat.UInt16 ? 2 : 4)];
        }

        public void SetIndexBufferData<T>(T[] data, int dataStart, int meshBufferStart, int count,
            MeshUpdateFlags flags) where T : struct
        {
            int size = Marshal.SizeOf(typeof(T));
            Buffer.BlockCopy(data, dataStart * size, m_indices, meshBufferStart * size, count * size);
        }
    }
}
