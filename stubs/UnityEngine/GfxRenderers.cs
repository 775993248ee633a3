// Stand-in for the engine's renderers and lights (UnityEngine, UnityEngine.Rendering): materials per renderer (with per-renderer instances), visibility, world bounds, line points, light settings.
using System;

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On }
}

namespace UnityEngine
{
    using UnityEngine.Rendering;

    public enum LineTextureMode { Stretch }

    public enum LineAlignment { View }

    public enum LightType { Point = 2 }

    public enum LightShadows { None }

    public class Renderer : Component
    {
        private Material[] _materials = new Material[0];

        public bool enabled { get; set; } = true;
        public bool forceRenderingOff { get; set; }
        public bool receiveShadows { get; set; } = true;
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;

        /// <summary>
        /// Derived here from enabled, forceRenderingOff, the object being active in the hierarchy
        /// and there being at least one material slot, with no camera involved; the engine instead
        /// reports whether any camera currently sees the renderer.
        /// </summary>
        public bool isVisible => enabled && !forceRenderingOff && gameObject.activeInHierarchy && _materials.Length > 0;

        public Material sharedMaterial
        {
            get => _materials.Length > 0 ? _materials[0] : null;
            set
            {
                var m = _materials.Length > 0 ? (Material[])_materials.Clone() : new Material[1];
                m[0] = value;
                _materials = m;
            }
        }

        public Material[] sharedMaterials
        {
            get => (Material[])_materials.Clone();
            set => _materials = value != null ? (Material[])value.Clone() : new Material[0];
        }

        public Material material => Instanced(0);

        private Material Instanced(int index)
        {
            if (index >= _materials.Length || _materials[index] == null) return null;
            var m = _materials[index];
            if (!ReferenceEquals(m.instanceOwner, this))
            {
                m = new Material(m) { name = m.name.EndsWith(" (Instance)", StringComparison.Ordinal) ? m.name : m.name + " (Instance)" };
                m.instanceOwner = this;
                var copy = (Material[])_materials.Clone();
                copy[index] = m;
                _materials = copy;
            }
            return m;
        }

        protected virtual Bounds LocalBounds()
        {
            var filter = GetComponent<MeshFilter>();
            return filter != null && filter.sharedMesh != null ? filter.sharedMesh.bounds : default(Bounds);
        }

        protected virtual Transform BoundsSpace() => transform;

        public virtual Bounds bounds
        {
            get
            {
                var local = LocalBounds();
                var space = BoundsSpace();
                var world = new Bounds(space.TransformPoint(local.center), Vector3.zero);
                for (int i = 0; i < 8; i++)
                {
                    var corner = local.center + Vector3.Scale(local.extents,
                        new Vector3((i & 1) == 0 ? -1f : 1f, (i & 2) == 0 ? -1f : 1f, (i & 4) == 0 ? -1f : 1f));
                    world.Encapsulate(space.TransformPoint(corner));
                }
                return world;
            }
        }
    }

    public class MeshRenderer : Renderer
    {
    }

    public class SkinnedMeshRenderer : Renderer
    {
        private Transform[] _bones = new Transform[0];

        public Mesh sharedMesh { get; set; }
        public Transform rootBone { get; set; }

        public Transform[] bones
        {
            get => (Transform[])_bones.Clone();
            set => _bones = value != null ? (Transform[])value.Clone() : new Transform[0];
        }

        public Bounds localBounds
        {
            get => sharedMesh != null ? sharedMesh.bounds : default(Bounds);
        }

        protected override Bounds LocalBounds() => localBounds;

        protected override Transform BoundsSpace() => rootBone != null ? rootBone : transform;
    }

    public class LineRenderer : Renderer
    {
        private Vector3[] _positions = new Vector3[0];

        public bool useWorldSpace { get; set; } = true;
        public float startWidth { get; set; } = 1f;
        public float endWidth { get; set; } = 1f;
        public LineTextureMode textureMode { get; set; }
        public LineAlignment alignment { get; set; }

        /// <summary>
        /// The engine keeps widthMultiplier as its own factor over the width curve, 1 by default.
        /// Here it reads as the larger of startWidth and endWidth, and setting it rescales both.
        /// For example, start 2 and end 1 read as 2, and setting 4 gives start 4 and end 2. If both
        /// are 0 or less, both become the new value.
        /// </summary>
        public float widthMultiplier
        {
            get => Mathf.Max(startWidth, endWidth);
            set
            {
                float current = widthMultiplier;
                startWidth = current > 0f ? startWidth / current * value : value;
                endWidth = current > 0f ? endWidth / current * value : value;
            }
        }

        public int positionCount
        {
            get => _positions.Length;
            set
            {
                var p = new Vector3[Math.Max(0, value)];
                Array.Copy(_positions, p, Math.Min(p.Length, _positions.Length));
                _positions = p;
            }
        }

        public void SetPosition(int index, Vector3 position)
        {
            var p = (Vector3[])_positions.Clone();
            p[index] = position;
            _positions = p;
        }

        public Vector3 GetPosition(int index) => _positions[index];

        protected override Bounds LocalBounds()
        {
            if (_positions.Length == 0) return default(Bounds);
            var b = new Bounds(_positions[0], Vector3.zero);
            foreach (var p in _positions) b.Encapsulate(p);
            return b;
        }

        public override Bounds bounds => useWorldSpace ? LocalBounds() : base.bounds;
    }

    public sealed class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public Color color { get; set; } = Color.white;
        public float intensity { get; set; } = 1f;
        public float range { get; set; } = 10f;
        public LightShadows shadows { get; set; }
    }
}
