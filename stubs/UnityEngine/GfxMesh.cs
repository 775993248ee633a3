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

        public Vector3[] vertices
        {
            get => (Vector3[])_vertices.Clone();
            set => _vertices = value != null ? (Vector3[])value.Clone() : new Vector3[0];
        }

        public Vector3[] normals
        {
            get => (Vector3[])_normals.Clone();
            set => _normals = value != null ? (Vector3[])value.Clone() : new Vector3[0];
        }

        public Vector2[] uv
        {
            get => (Vector2[])_uv.Clone();
            set => _uv = value != null ? (Vector2[])value.Clone() : new Vector2[0];
        }

        public int[] triangles
        {
            get => (int[])_triangles.Clone();
            set
            {
                var t = value != null ? (int[])value.Clone() : new int[0];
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

        internal Mesh Copy()
        {
            return new Mesh
            {
                name = name, bounds = bounds, _vertices = _vertices, _normals = _normals, _uv = _uv,
                _triangles = _triangles
            };
        }
    }

    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }

        public Mesh mesh
        {
            get
            {
                if (sharedMesh != null && !ReferenceEquals(_meshOwner, this))
                {
                    sharedMesh = sharedMesh.Copy();
                    _meshOwner = this;
                }
                return sharedMesh;
            }
            set
            {
                sharedMesh = value;
                _meshOwner = this;
            }
        }

        [NonSerialized]
        private MeshFilter _meshOwner;
    }
}
