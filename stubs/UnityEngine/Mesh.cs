// Stand-in for the Unity engine: meshes and the components that draw them. A mesh keeps its
// vertices, one index buffer and the submeshes' ranges in it; renderers keep their settings.
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum MeshTopology
    {
        Triangles,
    }

    public enum MotionVectorGenerationMode
    {
        Object,
        ForceNoMotion,
    }

    public sealed class Mesh : Object
    {
        private Vector3[] points = new Vector3[0];
        private int[] indices = new int[0];
        // One empty submesh to begin with.
        private readonly List<SubMeshDescriptor> parts = new List<SubMeshDescriptor> { new SubMeshDescriptor(0, 0, MeshTopology.Triangles) };

        public Bounds bounds { get; set; }

        public int vertexCount => points.Length;

        public Vector3[] vertices
        {
            // This property is write only in this stub, while Unity's vertices can also be read,
            // giving a copy.
            set { points = (Vector3[])value.Clone(); }
        }

        // The indices make the mesh one submesh of triangles.
        public int[] triangles
        {
            set
            {
                parts.Clear();
                parts.Add(new SubMeshDescriptor(0, 0, MeshTopology.Triangles));
                SetIndices(value, MeshTopology.Triangles, 0, true);
            }
        }

        public void SetVertices(List<Vector3> inVertices)
        {
            points = inVertices.ToArray();
        }

        public void SetTriangles(List<int> triangles, int submesh, bool calculateBounds)
        {
            SetIndices(triangles.ToArray(), MeshTopology.Triangles, submesh, calculateBounds);
        }

        // The submesh's indices are replaced by these, in its place in the index buffer; the
        // submeshes after it move along.
        public void SetIndices(int[] indices, MeshTopology topology, int submesh, bool calculateBounds)
        {
            if (submesh < 0 || submesh >= parts.Count) throw new ArgumentException("SetIndices: no submesh " + submesh + " in '" + name + "'");
            Check(indices, 0, indices.Length);
            SubMeshDescriptor old = parts[submesh];
            var buffer = new int[this.indices.Length - old.indexCount + indices.Length];
            Array.Copy(this.indices, 0, buffer, 0, old.indexStart);
            Array.Copy(indices, 0, buffer, old.indexStart, indices.Length);
            Array.Copy(this.indices, old.indexStart + old.indexCount, buffer, old.indexStart + indices.Length,
                this.indices.Length - old.indexStart - old.indexCount);
            this.indices = buffer;
            for (int n = submesh + 1; n < parts.Count; n++)
            {
                SubMeshDescriptor later = parts[n];
                later.indexStart += indices.Length - old.indexCount;
                parts[n] = later;
            }
            var made = new SubMeshDescriptor(old.indexStart, indices.Length, topology);
            if (indices.Length > 0)
            {
                int low = int.MaxValue, high = int.MinValue;
                foreach (int i in indices)
                {
                    low = Math.Min(low, i);
                    high = Math.Max(high, i);
                }
                made.firstVertex = low;
                made.vertexCount = high - low + 1;
            }
            parts[submesh] = made;
            if (calculateBounds) Recalculate();
        }

        // The submesh now draws the given range of the index buffer.
        public void SetSubMesh(int index, SubMeshDescriptor desc, MeshUpdateFlags flags)
        {
            if (index < 0 || index >= parts.Count) throw new ArgumentException("SetSubMesh: no submesh " + index + " in '" + name + "'");
            if (desc.indexStart < 0 || desc.indexCount < 0 || desc.indexStart + desc.indexCount > indices.Length)
                throw new ArgumentException("SetSubMesh: indices " + desc.indexStart + " to " + (desc.indexStart + desc.indexCount)
                    + " are outside the " + indices.Length + " of '" + name + "'");
            if ((flags & MeshUpdateFlags.DontValidateIndices) == 0) Check(indices, desc.indexStart, desc.indexCount);
            // desc is stored as given, with its firstVertex and vertexCount unchanged. Unity works
            // those out from the indices unless DontRecalculateBounds is passed.
            parts[index] = desc;
            if ((flags & MeshUpdateFlags.DontRecalculateBounds) == 0) Recalculate();
        }

        private void Check(int[] list, int from, int count)
        {
            for (int i = from; i < from + count; i++)
                if (list[i] < 0 || list[i] >= points.Length)
                    throw new ArgumentException("index " + list[i] + " is outside the " + points.Length + " vertices of '" + name + "'");
        }

        // The box around every vertex.
        private void Recalculate()
        {
            if (points.Length == 0)
            {
                bounds = new Bounds(Vector3.zero, Vector3.zero);
                return;
            }
            Vector3 low = points[0], high = points[0];
            foreach (Vector3 p in points)
            {
                low = new Vector3(Math.Min(low.x, p.x), Math.Min(low.y, p.y), Math.Min(low.z, p.z));
                high = new Vector3(Math.Max(high.x, p.x), Math.Max(high.y, p.y), Math.Max(high.z, p.z));
            }
            bounds = new Bounds((low + high) * 0.5f, high - low);
        }
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public class Renderer : Component
    {
        public bool enabled { get; set; } = true;

        // Kept from being drawn, while still enabled.
        public bool forceRenderingOff { get; set; }

        public Material sharedMaterial { get; set; }

        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;

        public bool receiveShadows { get; set; } = true;

        public LightProbeUsage lightProbeUsage { get; set; } = LightProbeUsage.BlendProbes;

        public ReflectionProbeUsage reflectionProbeUsage { get; set; } = ReflectionProbeUsage.BlendProbes;

        public MotionVectorGenerationMode motionVectorGenerationMode { get; set; } = MotionVectorGenerationMode.Object;
    }

    public class MeshRenderer : Renderer
    {
    }
}

namespace UnityEngine.Rendering
{
    [Flags]
    public enum MeshUpdateFlags
    {
        DontValidateIndices = 1,
        DontResetBoneBounds = 2,
        DontNotifyMeshUsers = 4,
        DontRecalculateBounds = 8,
    }

    public enum ShadowCastingMode
    {
        Off,
        On,
    }

    public enum LightProbeUsage
    {
        Off,
        BlendProbes,
    }

    public enum ReflectionProbeUsage
    {
        Off,
        BlendProbes,
    }

    // A range of the index buffer drawn as one submesh, and the vertices it reaches.
    public struct SubMeshDescriptor
    {
        /// <summary>
        /// topology is not kept here, while Unity's descriptor stores it in its topology property.
        /// </summary>
        public SubMeshDescriptor(int indexStart, int indexCount, MeshTopology topology)
        {
            this.indexStart = indexStart;
            this.indexCount = indexCount;
            firstVertex = 0;
            vertexCount = 0;
        }

        public int indexStart { get; set; }

        public int indexCount { get; }

        public int firstVertex { get; set; }

        public int vertexCount { get; set; }
    }
}
