// Stand-in for Unity's Mesh, BoneWeight, SkinQuality and the Rendering IndexFormat/ShadowCastingMode enums.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.Rendering
{
    public enum IndexFormat { UInt16 = 0, UInt32 = 1 }
    /// <summary>
    /// Unity's ShadowCastingMode also has TwoSided = 2, which this stub leaves unnamed.
    /// </summary>
    public enum ShadowCastingMode { Off = 0, On = 1, ShadowsOnly = 3 }
}

namespace UnityEngine
{
    /// <summary>
    /// Unity's SkinQuality also has Auto, Bone1 and Bone2; this stub names only Bone4.
    /// </summary>
    public enum SkinQuality { Bone4 = 4 }

    [Serializable]
    public struct BoneWeight : IEquatable<BoneWeight>
    {
        public int boneIndex0, boneIndex1, boneIndex2, boneIndex3;
        public float weight0, weight1, weight2, weight3;
        public bool Equals(BoneWeight o) => boneIndex0 == o.boneIndex0 && boneIndex1 == o.boneIndex1 && boneIndex2 == o.boneIndex2 && boneIndex3 == o.boneIndex3
            && weight0 == o.weight0 && weight1 == o.weight1 && weight2 == o.weight2 && weight3 == o.weight3;
        public override bool Equals(object o) => o is BoneWeight w && Equals(w);
        public override int GetHashCode() => HashCode.Combine(boneIndex0, boneIndex1, boneIndex2, boneIndex3, weight0, weight1, weight2, weight3);
    }

    // Getters hand out copies, as Unity does; optional channels read as empty arrays when unset.
    public sealed class Mesh : Object
    {
        sealed class Frame { public float Weight; public Vector3[] Vertices, Normals, Tangents; }
        sealed class Shape { public string Name; public readonly List<Frame> Frames = new List<Frame>(); }

        Vector3[] vertexData = new Vector3[0], normalData = new Vector3[0];
        Vector4[] tangentData = new Vector4[0];
        Color32[] colorData = new Color32[0];
        BoneWeight[] weightData = new BoneWeight[0];
        Matrix4x4[] bindposeData = new Matrix4x4[0];
        readonly Vector4[][] uvData = new Vector4[8][];
        readonly List<int[]> submeshes = new List<int[]> { new int[0] };
        readonly List<Shape> shapes = new List<Shape>();

        public Mesh() { }

        public Rendering.IndexFormat indexFormat { get; set; }
        public Bounds bounds { get; set; }
        // Host-settable: Unity meshes imported without read/write access are not readable.
        public bool isReadable { get; set; } = true;
        public int vertexCount => vertexData.Length;

        public Vector3[] vertices { get => (Vector3[])vertexData.Clone(); set => vertexData = Copy(value); }
        public Vector3[] normals { get => (Vector3[])normalData.Clone(); set => normalData = Channel(value); }
        public Vector4[] tangents { get => (Vector4[])tangentData.Clone(); set => tangentData = Channel(value); }
        public Color32[] colors32 { get => (Color32[])colorData.Clone(); set => colorData = Channel(value); }
        public BoneWeight[] boneWeights { get => (BoneWeight[])weightData.Clone(); set => weightData = Channel(value); }
        public Matrix4x4[] bindposes { get => (Matrix4x4[])bindposeData.Clone(); set => bindposeData = Copy(value); }

        static T[] Copy<T>(T[] a) => a == null ? new T[0] : (T[])a.Clone();
        /// <summary>
        /// When a channel array's length differs from the vertex count, Unity logs an error. This
        /// stub throws ArgumentException instead.
        /// </summary>
        T[] Channel<T>(T[] a)
        {
            if (a != null && a.Length != 0 && a.Length != vertexData.Length)
                throw new ArgumentException("Mesh " + name + ": channel size " + a.Length + " does not match vertex count " + vertexData.Length);
            return Copy(a);
        }

        public void GetUVs(int channel, List<Vector4> uvs)
        {
            uvs.Clear();
            if (uvData[channel] != null) uvs.AddRange(uvData[channel]);
        }
        public void SetUVs(int channel, Vector4[] uvs) => uvData[channel] = uvs == null || uvs.Length == 0 ? null : Channel(uvs);

        public int subMeshCount
        {
            get => submeshes.Count;
            set
            {
                while (submeshes.Count > value) submeshes.RemoveAt(submeshes.Count - 1);
                while (submeshes.Count < value) submeshes.Add(new int[0]);
            }
        }

        public int[] GetTriangles(int submesh) => (int[])submeshes[submesh].Clone();
        public void SetTriangles(int[] triangles, int submesh, bool calculateBounds = true)
        {
            // For a submesh index out of range, or for triangle indices that point past the
            // vertices, Unity logs an error. This stub throws instead.
            if (submesh < 0 || submesh >= submeshes.Count) throw new IndexOutOfRangeException("Mesh " + name + ": submesh " + submesh + " out of range");
            if (triangles.Length % 3 != 0 || triangles.Any(i => i < 0 || i >= vertexData.Length))
                throw new ArgumentException("Mesh " + name + ": triangle indices are invalid");
            submeshes[submesh] = (int[])triangles.Clone();
            if (calculateBounds) RecalculateBounds();
        }

        public void RecalculateBounds()
        {
            if (vertexData.Length == 0) { bounds = default; return; }
            var b = new Bounds(vertexData[0], Vector3.zero);
            foreach (var v in vertexData) b.Encapsulate(v);
            bounds = b;
        }

        public int blendShapeCount => shapes.Count;
        public string GetBlendShapeName(int shape) => shapes[shape].Name;
        public int GetBlendShapeIndex(string name) => shapes.FindIndex(s => s.Name == name);
        public float GetBlendShapeFrameWeight(int shape, int frame) => shapes[shape].Frames[frame].Weight;

        // Each non-null array must hold at least vertexCount entries.
        public void GetBlendShapeFrameVertices(int shape, int frame, Vector3[] deltaVertices, Vector3[] deltaNormals, Vector3[] deltaTangents)
        {
            var f = shapes[shape].Frames[frame];
            Fill(f.Vertices, deltaVertices); Fill(f.Normals, deltaNormals); Fill(f.Tangents, deltaTangents);
        }
        void Fill(Vector3[] source, Vector3[] target)
        {
            if (target == null) return;
            if (target.Length < vertexData.Length) throw new ArgumentException("Mesh " + name + ": blend shape array is smaller than the vertex count");
            for (var i = 0; i < vertexData.Length; i++) target[i] = source == null ? Vector3.zero : source[i];
        }

        public void AddBlendShapeFrame(string shapeName, float frameWeight, Vector3[] deltaVertices, Vector3[] deltaNormals, Vector3[] deltaTangents)
        {
            if (deltaVertices == null || deltaVertices.Length != vertexData.Length || deltaNormals != null && deltaNormals.Length != vertexData.Length
                || deltaTangents != null && deltaTangents.Length != vertexData.Length)
                throw new ArgumentException("Mesh " + name + ": blend shape " + shapeName + " arrays do not match the vertex count");
            var shape = shapes.Find(s => s.Name == shapeName);
            if (shape == null) shapes.Add(shape = new Shape { Name = shapeName });
            else if (frameWeight <= shape.Frames[shape.Frames.Count - 1].Weight)
                throw new ArgumentException("Mesh " + name + ": blend shape " + shapeName + " frame weights must increase");
            shape.Frames.Add(new Frame { Weight = frameWeight, Vertices = Copy(deltaVertices), Normals = deltaNormals == null ? null : Copy(deltaNormals), Tangents = deltaTangents == null ? null : Copy(deltaTangents) });
        }
    }
}
