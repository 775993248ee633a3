// Stand-in for the engine's AssetBundle (UnityEngine): a bundle file here is a plain JSON description of its assets, built into live objects on load.
//
// Bundle file format (UTF-8 JSON object; every list is optional; assets refer to each other by name):
// {
//   "textures":    [ { "name": "texBody", "width": 64, "height": 64, "color": [r, g, b, a] } ],            // filled with one colour (0..1)
//   "materials":   [ { "name": "matBody", "shader": "Standard",
//                      "textures": { "_MainTex": "texBody" }, "colors": { "_Color": [1, 1, 1, 1] },
//                      "floats": { "_Cutoff": 0.5 }, "vectors": { "_Dyn": [0, 0, 0, 0] }, "keywords": [ "_EMISSION" ] } ],
//   "meshes":      [ { "name": "meshBody", "vertexCount": 1200, "center": [0, 1, 0], "size": [1, 2, 0.5] } ],   // bounds only
//   "avatars":     [ { "name": "ChamberAvatar", "human": true, "valid": true } ],
//   "controllers": [ { "name": "ChamberLobby",
//                      "parameters": [ { "name": "isSprinting", "type": "Bool", "default": 0 } ],       // Bool, Float, Int, Trigger
//                      "clips": [ { "name": "Idle", "length": 1.5, "loop": true,
//                                   "pose": { "Hips/Spine": { "position": [0, 0.1, 0], "rotation": [0, 0, 0, 1] } } } ],  // sampled pose
//                      "layers": [ { "name": "Base Layer", "weight": 1, "defaultState": "Idle",           // weight: 1 for layer 0, else 0
//                                    "states": [ { "name": "Idle", "clip": "Idle", "length": 1.5, "loop": true, "speed": 1,
//                                                  "speedParameter": "Idle.playbackRate",
//                                                  "transitions": [ { "to": "Run", "parameter": "isMoving", "mode": "If",
//                                                                     "threshold": 0, "exitTime": -1, "duration": 0.1 } ] } ] } ] } ],
//                      // a state's length is its clip's length when it names a clip; modes: If, IfNot, Greater, Less,
//                      // Equals, NotEqual; a transition without parameter fires at exitTime (normalized); duration in seconds
//   "prefabs":     [ { "name": "ChamberModel", "position": [0, 0, 0], "rotation": [0, 0, 0, 1], "scale": [1, 1, 1],   // local; rotation
//                      "active": true, "layer": 0, "tag": "Untagged",                                      // as x,y,z,w or Euler x,y,z
//                      "components": [
//                        { "type": "Animator", "avatar": "ChamberAvatar", "controller": "ChamberLobby" },
//                        { "type": "SkinnedMeshRenderer", "mesh": "meshBody", "materials": [ "matBody" ],
//                          "bones": [ "Hips", "Head" ], "rootBone": "Hips" },                              // bones: names in this prefab
//                        { "type": "MeshFilter", "mesh": "meshBody" }, { "type": "MeshRenderer", "materials": [ "matBody" ] },
//                        { "type": "ParticleSystem", "duration": 1, "loop": false, "playOnAwake": true, "lifetime": 1, "speed": 2,
//                          "size": 0.1, "rate": 10, "maxParticles": 100, "material": "matFx", "renderMode": "Billboard" },
//                        { "type": "BoxCollider" } ],                                                    // other engine components by name
//                      "children": [ { "name": "Hips", "children": [ { "name": "Head" } ] } ] } ]
// }
// Each asset may give "path"; else its path is "assets/<name in lower case>" plus .png, .mat, .asset, .controller or .prefab.
// GetAllAssetNames lists those paths; LoadAsset takes a path or a name (any case). A file that cannot be read or parsed gives
// no bundle (null). Prefabs are kept under an inactive holder GameObject so they never run.
using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json.Linq;

namespace UnityEngine
{
    public sealed class AssetBundleCreateRequest
    {
        public AssetBundle assetBundle { get; internal set; }
        public bool isDone => true;
        public float progress => 1f;
    }

    public sealed class AssetBundleRequest
    {
        public Object asset { get; internal set; }
        public bool isDone => true;
        public float progress => 1f;
    }

    public sealed class AssetBundle : Object
    {
        private static readonly List<AssetBundle> s_loaded = new List<AssetBundle>();
        private readonly List<KeyValuePair<string, Object>> _assets = new List<KeyValuePair<string, Object>>();
        private string _file;
        private GameObject _holder;

        /// <summary>
        /// The bundle is built synchronously before this returns, so the request is already done.
        /// In Unity the load runs in the background and isDone starts out false.
        /// </summary>
        public static AssetBundleCreateRequest LoadFromFileAsync(string path) =>
            new AssetBundleCreateRequest { assetBundle = LoadFromFile(path) };

        public static AssetBundle LoadFromFile(string path)
        {
            string full;
            JObject root;
            try
            {
                full = Path.GetFullPath(path);
                root = JObject.Parse(File.ReadAllText(full));
            }
            catch (Exception)
            {
                Debug.LogError("Unable to open archive file: " + path);
                return null;
            }
            foreach (var b in s_loaded)
                if (b._file == full)
                {
                    Debug.LogError("The AssetBundle '" + path + "' can't be loaded because another AssetBundle with the same files is already loaded.");
                    return null;
                }
            var bundle = new AssetBundle { _file = full, name = Path.GetFileName(full) };
            try
            {
                bundle.Build(root);
            }
            catch (Exception e)
            {
                Debug.LogError("Unable to read AssetBundle " + path + ": " + e.Message);
                bundle.Unload(true);
                return null;
            }
            s_loaded.Add(bundle);
            return bundle;
        }

        public string[] GetAllAssetNames()
        {
            var names = new string[_assets.Count];
            for (int i = 0; i < names.Length; i++) names[i] = _assets[i].Key;
            return names;
        }

        public T LoadAsset<T>(string name) where T : Object => (T)LoadAsset(name, typeof(T));

        public Object LoadAsset(string name, Type type)
        {
            if (name == null) throw new ArgumentNullException(nameof(name));
            string key = name.ToLowerInvariant();
            foreach (var a in _assets)
                if (type.IsInstanceOfType(a.Value) && a.Value &&
                    (a.Key == key || Path.GetFileNameWithoutExtension(a.Key) == key || a.Value.name.ToLowerInvariant() == key))
                    return a.Value;
            return null;
        }

        /// <summary>
        /// The asset is found synchronously, so the request is complete when returned, unlike
        /// Unity, where an asset loads over later frames.
        /// </summary>
        public AssetBundleRequest LoadAssetAsync<T>(string name) where T : Object => new AssetBundleRequest { asset = LoadAsset(name, typeof(T)) };

        public void Unload(bool unloadAllLoadedObjects)
        {
            s_loaded.Remove(this);
            if (unloadAllLoadedObjects)
            {
                foreach (var a in _assets)
                    if (a.Value && !(a.Value is GameObject)) DestroyImmediate(a.Value);
                if (_holder) DestroyImmediate(_holder);
            }
            _assets.Clear();
        }

        private void Add(JObject j, string ext, Object asset) =>
            _assets.Add(new KeyValuePair<string, Object>(((string)j["path"] ?? "assets/" + asset.name + ext).ToLowerInvariant(), asset));

        private T Named<T>(JToken name) where T : Object
        {
            if (name == null || name.Type == JTokenType.Null) return null;
            foreach (var a in _assets)
                if (a.Value is T t && a.Value.name == (string)name) return t;
            throw new InvalidDataException(typeof(T).Name + " '" + name + "' is not in the bundle");
        }

        private static float[] Floats(JToken t) => t != null ? t.ToObject<float[]>() : null;

        private static Vector3 V3(JToken t, Vector3 fallback)
        {
            var f = Floats(t);
            return f != null && f.Length >= 3 ? new Vector3(f[0], f[1], f[2]) : fallback;
        }

        private static Quaternion Rot(JToken t)
        {
            var r = Floats(t);
            return r == null || r.Length < 3 ? Quaternion.identity
                : r.Length >= 4 ? new Quaternion(r[0], r[1], r[2], r[3]) : Quaternion.Euler(r[0], r[1], r[2]);
        }

        private static Color Col(JToken t)
        {
            var f = Floats(t) ?? new float[0];
            return new Color(f.Length > 0 ? f[0] : 0f, f.Length > 1 ? f[1] : 0f, f.Length > 2 ? f[2] : 0f, f.Length > 3 ? f[3] : 1f);
        }

        private static IEnumerable<JObject> List(JObject root, string key) =>
            root[key] is JArray a ? a.Children<JObject>() : new JObject[0];

        private void Build(JObject root)
        {
            foreach (var j in List(root, "textures"))
            {
                var tex = new Texture2D((int?)j["width"] ?? 4, (int?)j["height"] ?? 4) { name = (string)j["name"] };
                if (j["color"] != null)
                {
                    var px = tex.GetPixels32();
                    Color32 c = Col(j["color"]);
                    for (int i = 0; i < px.Length; i++) px[i] = c;
                    tex.SetPixels32(px);
                    tex.Apply();
                }
                Add(j, ".png", tex);
            }
            foreach (var j in List(root, "materials"))
            {
                var m = new Material(Shader.Find((string)j["shader"] ?? "Standard")) { name = (string)j["name"] };
                foreach (var p in (j["textures"] as JObject)?.Properties() ?? new JProperty[0]) m.SetTexture(p.Name, Named<Texture>(p.Value));
                foreach (var p in (j["colors"] as JObject)?.Properties() ?? new JProperty[0]) m.SetColor(p.Name, Col(p.Value));
                foreach (var p in (j["floats"] as JObject)?.Properties() ?? new JProperty[0]) m.SetFloat(p.Name, (float)p.Value);
                foreach (var p in (j["vectors"] as JObject)?.Properties() ?? new JProperty[0]) { var c = Col(p.Value); m.SetVector(p.Name, new Vector4(c.r, c.g, c.b, c.a)); }
                foreach (var k in j["keywords"] ?? new JArray()) m.EnableKeyword((string)k);
                Add(j, ".mat", m);
            }
            foreach (var j in List(root, "meshes"))
            {
                var mesh = new Mesh { name = (string)j["name"], vertices = new Vector3[(int?)j["vertexCount"] ?? 0] };
                mesh.bounds = new Bounds(V3(j["center"], Vector3.zero), V3(j["size"], Vector3.zero));
                Add(j, ".asset", mesh);
            }
            foreach (var j in List(root, "avatars"))
                Add(j, ".asset", new Avatar { name = (string)j["name"], isHuman = (bool?)j["human"] ?? true, isValid = (bool?)j["valid"] ?? true });
            foreach (var j in List(root, "controllers")) Add(j, ".controller", Controller(j));
            // Unity keeps prefabs loaded from a bundle outside every scene. Here they are scene
            // objects parented to this inactive, DontDestroyOnLoad holder, so transform.root of
            // any prefab part is the holder rather than the prefab's own root.
            _holder = new GameObject("AssetBundle " + name);
            _holder.SetActive(false);
            DontDestroyOnLoad(_holder);
            foreach (var j in List(root, "prefabs"))
            {
                var pending = new List<KeyValuePair<GameObject, JObject>>();
                var go = Node(j, _holder.transform, pending);
                foreach (var p in pending) Components(p.Key, p.Value, go.transform);
                Add(j, ".prefab", go);
            }
        }

        private RuntimeAnimatorController Controller(JObject j)
        {
            var c = new RuntimeAnimatorController { name = (string)j["name"] };
            foreach (var p in j["parameters"] ?? new JArray())
            {
                var type = (AnimatorControllerParameterType)Enum.Parse(typeof(AnimatorControllerParameterType), (string)p["type"] ?? "Float", true);
                float d = (float?)p["default"] ?? 0f;
                c.parameters.Add(new AnimatorControllerParameter { name = (string)p["name"], type = type, defaultFloat = d, defaultInt = (int)d, defaultBool = d != 0f });
            }
            foreach (var k in j["clips"] ?? new JArray())
            {
                var clip = new AnimationClip { name = (string)k["name"], length = (float?)k["length"] ?? 1f, isLooping = (bool?)k["loop"] ?? false };
                foreach (var p in (k["pose"] as JObject)?.Properties() ?? new JProperty[0])
                    clip.pose.Add(new KeyValuePair<string, KeyValuePair<Vector3, Quaternion>>(p.Name,
                        new KeyValuePair<Vector3, Quaternion>(V3(p.Value["position"], Vector3.zero), Rot(p.Value["rotation"]))));
                c.clips.Add(clip);
            }
            foreach (var l in j["layers"] ?? new JArray())
            {
                var layer = new RuntimeAnimatorController.Layer
                {
                    name = (string)l["name"], defaultState = (string)l["defaultState"], weight = (float?)l["weight"] ?? (c.layers.Count == 0 ? 1f : 0f)
                };
                foreach (var s in l["states"] ?? new JArray())
                {
                    AnimationClip clip = null;
                    foreach (var k in c.clips)
                        if (k.name == (string)s["clip"]) clip = k;
                    var state = new RuntimeAnimatorController.State
                    {
                        name = (string)s["name"], speedParameter = (string)s["speedParameter"],
                        length = clip != null ? clip.length : (float?)s["length"] ?? 1f,
                        loop = clip != null ? clip.isLooping : (bool?)s["loop"] ?? false, speed = (float?)s["speed"] ?? 1f
                    };
                    state.hash = Animator.StringToHash(state.name);
                    state.fullHash = Animator.StringToHash(layer.name + "." + state.name);
                    foreach (var t in s["transitions"] ?? new JArray())
                        state.transitions.Add(new RuntimeAnimatorController.Transition
                        {
                            to = (string)t["to"], parameter = (string)t["parameter"], mode = (string)t["mode"] ?? "If",
                            threshold = (float?)t["threshold"] ?? 0f, exitTime = (float?)t["exitTime"] ?? -1f, duration = (float?)t["duration"] ?? 0f
                        });
                    layer.states.Add(state);
                }
                c.layers.Add(layer);
            }
            return c;
        }

        private static GameObject Node(JObject j, Transform parent, List<KeyValuePair<GameObject, JObject>> pending)
        {
            var go = new GameObject((string)j["name"] ?? "GameObject");
            var t = go.transform;
            t.SetParent(parent, false);
            t.localPosition = V3(j["position"], Vector3.zero);
            t.localRotation = Rot(j["rotation"]);
            t.localScale = V3(j["scale"], Vector3.one);
            go.layer = (int?)j["layer"] ?? 0;
            if (j["tag"] != null) go.tag = (string)j["tag"];
            go.SetActive((bool?)j["active"] ?? true);
            pending.Add(new KeyValuePair<GameObject, JObject>(go, j));
            foreach (var c in List(j, "children")) Node(c, t, pending);
            return go;
        }

        private static Transform Deep(Transform root, string name)
        {
            if (root.name == name) return root;
            for (int i = 0; i < root.childCount; i++)
            {
                var found = Deep(root.GetChild(i), name);
                if (found) return found;
            }
            return null;
        }

        private Material[] Materials(JToken list)
        {
            var result = new List<Material>();
            foreach (var m in list ?? new JArray()) result.Add(Named<Material>(m));
            return result.ToArray();
        }

        private void Components(GameObject go, JObject node, Transform prefabRoot)
        {
            foreach (var c in List(node, "components"))
            {
                string type = (string)c["type"];
                switch (type)
                {
                    case "Animator":
                        var animator = go.AddComponent<Animator>();
                        animator.avatar = Named<Avatar>(c["avatar"]);
                        animator.runtimeAnimatorController = Named<RuntimeAnimatorController>(c["controller"]);
                        break;
                    case "SkinnedMeshRenderer":
                        var smr = go.AddComponent<SkinnedMeshRenderer>();
                        smr.sharedMesh = Named<Mesh>(c["mesh"]);
                        smr.sharedMaterials = Materials(c["materials"]);
                        var bones = new List<Transform>();
                        foreach (var b in c["bones"] ?? new JArray()) bones.Add(Deep(prefabRoot, (string)b));
                        smr.bones = bones.ToArray();
                        if (c["rootBone"] != null) smr.rootBone = Deep(prefabRoot, (string)c["rootBone"]);
                        break;
                    case "MeshRenderer":
                        go.AddComponent<MeshRenderer>().sharedMaterials = Materials(c["materials"]);
                        break;
                    case "MeshFilter":
                        go.AddComponent<MeshFilter>().sharedMesh = Named<Mesh>(c["mesh"]);
                        break;
                    case "ParticleSystem":
                        var ps = go.AddComponent<ParticleSystem>();
                        var main = ps.main;
                        main.duration = (float?)c["duration"] ?? 5f;
                        main.loop = (bool?)c["loop"] ?? true;
                        main.playOnAwake = (bool?)c["playOnAwake"] ?? true;
                        main.startLifetime = (float?)c["lifetime"] ?? 5f;
                        main.startSpeed = (float?)c["speed"] ?? 5f;
                        main.startSize = (float?)c["size"] ?? 1f;
                        main.maxParticles = (int?)c["maxParticles"] ?? 1000;
                        var emission = ps.emission;
                        emission.rateOverTime = (float?)c["rate"] ?? 10f;
                        var pr = go.GetComponent<ParticleSystemRenderer>() ?? go.AddComponent<ParticleSystemRenderer>();
                        if (c["material"] != null) pr.sharedMaterial = Named<Material>(c["material"]);
                        if (c["renderMode"] != null) pr.renderMode = (ParticleSystemRenderMode)Enum.Parse(typeof(ParticleSystemRenderMode), (string)c["renderMode"], true);
                        break;
                    default:
                        var t = typeof(GameObject).Assembly.GetType("UnityEngine." + type) ?? Type.GetType(type);
                        if (t == null || !typeof(Component).IsAssignableFrom(t))
                            throw new InvalidDataException("unknown component type '" + type + "'");
                        go.AddComponent(t);
                        break;
                }
            }
        }
    }
}
