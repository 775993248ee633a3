using System.Collections.Generic;
using UnityEngine;

namespace ChamberMod.Skills
{
    /// <summary>Meshes for the kit's ground effects: the anchor's range wall, the slow field's
    /// ground disc and its rim glow, and the slow turn of every live disc.</summary>
    public static class ChamberFieldFx
    {
        const int Segments = 96;
        const float DiscSpin = 12f; // deg/s
        static readonly List<Transform> Discs = new List<Transform>();
        static Texture2D _glow;
        static int _tickFrame = -1;

        /// <summary>An open cylinder of the given radius and height standing on the centre, seen
        /// from inside and outside, with a tinted copy of the material; null without a
        /// material.</summary>
        public static GameObject Wall(Material material, Vector3 centre, float radius, float height, Color colour)
        {
            if (!material) return null;
            var vertices = new Vector3[(Segments + 1) * 2];
            var uv = new Vector2[vertices.Length];
            var triangles = new int[Segments * 12];
            for (int i = 0; i <= Segments; i++)
            {
                float a = i * 2f * Mathf.PI / Segments;
                var p = new Vector3(Mathf.Cos(a) * radius, 0f, Mathf.Sin(a) * radius);
                vertices[i * 2] = p;
                vertices[i * 2 + 1] = p + Vector3.up * height;
                // The texture repeats once per 8 segments around the wall.
                uv[i * 2] = new Vector2(i / 8f, 0f);
                uv[i * 2 + 1] = new Vector2(i / 8f, 1f);
                if (i == Segments) break;
                int b = i * 2, t = i * 12;
                // One quad facing out, then the same quad facing in.
                triangles[t] = b; triangles[t + 1] = b + 1; triangles[t + 2] = b + 2;
                triangles[t + 3] = b + 2; triangles[t + 4] = b + 1; triangles[t + 5] = b + 3;
                triangles[t + 6] = b; triangles[t + 7] = b + 2; triangles[t + 8] = b + 1;
                triangles[t + 9] = b + 2; triangles[t + 10] = b + 3; triangles[t + 11] = b + 1;
            }
            var tinted = new Material(material) { color = colour };
            return MeshObject("ChamberRangeWall", centre, vertices, uv, triangles, tinted);
        }

        /// <summary>The field art's own texture, or null when the art has none.</summary>
        public static Texture FieldTexture(Material material)
        {
            return material ? material.mainTexture : null;
        }

        /// <summary>Emission map for the ground disc: a bright rim over a faint inside, made
        /// once.</summary>
        public static Texture2D FieldGlow
        {
            get
            {
                if (_glow) return _glow;
                const int size = 64;
                _glow = new Texture2D(size, size, TextureFormat.RGBA32, false);
                _glow.wrapMode = TextureWrapMode.Clamp;
                for (int y = 0; y < size; y++)
                    for (int x = 0; x < size; x++)
                    {
                        // r is 0 at the centre and 1 at the disc's edge; the rim peaks at 0.92.
                        float r = new Vector2(x - 31.5f, y - 31.5f).magnitude / 32f;
                        float v = r > 1f ? 0f : Mathf.Max(0.15f, 1f - Mathf.Abs(r - 0.92f) / 0.12f);
                        _glow.SetPixel(x, y, new Color(v, v, v, 1f));
                    }
                _glow.Apply();
                return _glow;
            }
        }

        /// <summary>A flat disc facing up, lifted 5 cm off the ground, the texture's square
        /// spread over it.</summary>
        public static GameObject GroundDisc(Material material, Vector3 position, float radius)
        {
            var vertices = new Vector3[Segments + 1];
            var uv = new Vector2[Segments + 1];
            var triangles = new int[Segments * 3];
            uv[Segments] = new Vector2(0.5f, 0.5f);
            for (int i = 0; i < Segments; i++)
            {
                float a = i * 2f * Mathf.PI / Segments;
                vertices[i] = new Vector3(Mathf.Cos(a) * radius, 0f, Mathf.Sin(a) * radius);
                uv[i] = new Vector2(0.5f + 0.5f * Mathf.Cos(a), 0.5f + 0.5f * Mathf.Sin(a));
                // Centre, next, this: clockwise seen from above, so the face points up.
                triangles[i * 3] = Segments;
                triangles[i * 3 + 1] = (i + 1) % Segments;
                triangles[i * 3 + 2] = i;
            }
            var disc = MeshObject("ChamberFieldDisc", position + Vector3.up * 0.05f, vertices, uv, triangles, material);
            Discs.Add(disc.transform);
            return disc;
        }

        /// <summary>Turns every live disc; runs once a frame however many views call it.</summary>
        public static void Tick()
        {
            if (Time.frameCount == _tickFrame) return;
            _tickFrame = Time.frameCount;
            Discs.RemoveAll(d => !d);
            var turn = Quaternion.AngleAxis(DiscSpin * Time.deltaTime, Vector3.up);
            foreach (var d in Discs) d.rotation = turn * d.rotation;
        }

        static GameObject MeshObject(string name, Vector3 position, Vector3[] vertices, Vector2[] uv, int[] triangles, Material material)
        {
            var mesh = new Mesh { name = name };
            mesh.vertices = vertices;
            mesh.uv = uv;
            mesh.triangles = triangles;
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            var go = new GameObject(name);
            go.transform.position = position;
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            go.AddComponent<MeshRenderer>().sharedMaterial = material;
            return go;
        }
    }
}
