// Stand-in for the engine's shaders and materials (UnityEngine): named properties (colours, floats, vectors, textures) and keywords kept per material.
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class Shader : Object
    {
        private static readonly Dictionary<string, Shader> s_shaders = new Dictionary<string, Shader>();

        public bool isSupported => true;

        public static Shader Find(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            // Any non-empty name makes and caches a shader, and isSupported is always true. The
            // engine's Shader.Find returns null for a name it doesn't know.
            if (!s_shaders.TryGetValue(name, out Shader shader) || shader == null)
                s_shaders[name] = shader = new Shader { name = name };
            return shader;
        }
    }

    public class Material : Object
    {
        private readonly Dictionary<string, Color> _colors = new Dictionary<string, Color>();
        private readonly Dictionary<string, float> _floats = new Dictionary<string, float>();
        private readonly Dictionary<string, Vector4> _vectors = new Dictionary<string, Vector4>();
        private readonly Dictionary<string, Texture> _textures = new Dictionary<string, Texture>();
        private readonly HashSet<string> _keywords = new HashSet<string>();
        internal Renderer instanceOwner;

        public Shader shader { get; set; }

        public Material(Shader shader)
        {
            this.shader = shader;
            name = "";
            _colors["_Color"] = Color.white;
        }

        public Material(Material source)
        {
            name = source.name;
            shader = source.shader;
            foreach (var p in source._colors) _colors[p.Key] = p.Value;
            foreach (var p in source._floats) _floats[p.Key] = p.Value;
            foreach (var p in source._vectors) _vectors[p.Key] = p.Value;
            foreach (var p in source._textures) _textures[p.Key] = p.Value;
            _keywords.UnionWith(source._keywords);
        }

        public Color color
        {
            get => GetColor("_Color");
            set => SetColor("_Color", value);
        }

        public Texture mainTexture
        {
            get => GetTexture("_MainTex");
            set => SetTexture("_MainTex", value);
        }

        private Vector4 MainTextureST => _vectors.TryGetValue("_MainTex_ST", out Vector4 v) ? v : new Vector4(1f, 1f, 0f, 0f);

        public Vector2 mainTextureScale
        {
            get => new Vector2(MainTextureST.x, MainTextureST.y);
            set => _vectors["_MainTex_ST"] = new Vector4(value.x, value.y, MainTextureST.z, MainTextureST.w);
        }

        /// <summary>
        /// HasProperty is true only for names set on this material, where the engine checks the
        /// shader's properties. Right after construction, only _Color is true.
        /// </summary>
        public bool HasProperty(string name) =>
            _colors.ContainsKey(name) || _floats.ContainsKey(name) || _vectors.ContainsKey(name) || _textures.ContainsKey(name);

        public void SetColor(string name, Color value) => _colors[name] = value;
        public Color GetColor(string name) => _colors.TryGetValue(name, out Color c) ? c : default(Color);
        public void SetFloat(string name, float value) => _floats[name] = value;
        public float GetFloat(string name) => _floats.TryGetValue(name, out float f) ? f : 0f;
        public void SetVector(string name, Vector4 value) => _vectors[name] = value;
        public void SetTexture(string name, Texture value) => _textures[name] = value;
        public Texture GetTexture(string name) => _textures.TryGetValue(name, out Texture t) && t ? t : null;
        public void EnableKeyword(string keyword) => _keywords.Add(keyword);
        public void DisableKeyword(string keyword) => _keywords.Remove(keyword);
    }
}
