// Stand-in for the engine's Mesh and MeshFilter (UnityEngine): vertex, triangle, uv and normal arrays with real bounds and normals.
using System;

namespace UnityEngine
{
    public sealed class Mesh : Object
    {
        private Vector3[] _vertices = new Vector3[0];
        private Vector3[] _normals = new Vector3[0];
        private Vector2[] _uv = new Vector2[0];
        private int[] _triangles = new int[0];

        public Mesh()
        {
            name = "";
        }

        public Bounds bounds { get; set; }
        public int vertexCount => _vertices.Length;

        private static T[] Copy<T>(T[] a) => a != null ? (T[])a.Clone() : new T[0];

        public Vector3[] vertices
        {
            get => Copy(_vertices);
            set => _vertices = Copy(value);
        }

        public Vector3[] normals
        {
            get => Copy(_normals);
            set => _normals = Copy(value);
        }

        public Vector2[] uv
        {
            get => Copy(_uv);
            // Any length is accepted for uv and normals here. The engine rejects an array whose
            // length differs from the vertex count.
            set => _uv = Copy(value);
        }

        public int[] triangles
        {
            get => Copy(_triangles);
            set
            {
                var t = Copy(value);
                foreach (int i in t)
                    if (i < 0 || i >= _vertices.Length)
                        throw new ArgumentException("Mesh.triangles: some indices are referencing out of bounds vertices");
                _triangles = t;
                RecalculateBounds();
            }
        }

        public void RecalculateBounds()
        {
            if (_vertices.Length == 0)
            {
                bounds = default(Bounds);
                return;
            }
            Vector3 min = _vertices[0], max = _vertices[0];
            foreach (var v in _vertices)
            {
                min = Vector3.Min(min, v);
                max = Vector3.Max(max, v);
            }
            bounds = new Bounds((min + max) * 0.5f, max - min);
        }

        public void RecalculateNormals()
        {
            var n = new Vector3[_vertices.Length];
            for (int i = 0; i + 2 < _triangles.Length; i += 3)
            {
                int a = _triangles[i], b = _triangles[i + 1], c = _triangles[i + 2];
                var face = Vector3.Cross(_vertices[b] - _vertices[a], _vertices[c] - _vertices[a]);
                n[a] += face;
                n[b] += face;
                n[c] += face;
            }
            for (int i = 0; i < n.Length; i++) n[i] = n[i].normalized;
            _normals = n;
        }
    }

    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }
}
