/*
 * Builds the test bundle and a user's anchor file in the folder it is given. WriteBundleFiles
 * writes the JSON from Bundle to AssetBundles/chamberassets, then empties the Anchors folder and
 * writes a single ChamberAnchors.json there. Bundle lists bones and props flat as (name, parent,
 * local position) and nests them by parent name through a recursive Tree. It then wraps the result
 * with textures, materials, meshes, an avatar, two controllers and the prefabs. Its parameters
 * give the failure tests their variants: fewer skinned renderers, fewer kit prefabs or an invalid
 * avatar.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace ChamberMod.Tests
{
    // A small bundle in the stand-in's JSON format: Chamber's model (a skeleton with the bones the
    // plugin looks up, four skinned renderers, pistol, rifle and title card), its controllers, the
    // kit prefabs and one effect. Also the Anchors folder with a user's file moving the Chest anchor.
    public sealed partial class World
    {
        /// <summary>
        /// The Chest position the user's file gives, relative to Spine3. BundleTests compares the
        /// live Chest anchor and the written files against it.
        /// </summary>
        public static readonly float[] UserChest = { 0f, 1.55f, 0.2f };

        static partial void WriteBundleFiles(string folder)
        {
            // CreateDirectory does nothing if the folder exists, so the bundle file is simply
            // overwritten on a later run.
            Directory.CreateDirectory(Path.Combine(folder, "AssetBundles"));
            File.WriteAllText(Path.Combine(folder, "AssetBundles", "chamberassets"), Bundle());
            string anchors = Path.Combine(folder, "Anchors");
            Directory.CreateDirectory(anchors);
            // Any files left in Anchors are removed first, so each run starts with only the user's
            // file below.
            foreach (string f in Directory.GetFiles(anchors)) File.Delete(f);
            // One good entry and three the reader must drop (no name, no direction, no scale).
            object V(float x, float y, float z) => new { x, y, z };
            // Every entry sits on Spine3 at UserChest with up along y. Only name, forward and
            // scale vary, so each bad entry differs from the good one in just one field.
            object A(string name, object forward, float scale) =>
                new { name, bone = "Spine3", pos = V(UserChest[0], UserChest[1], UserChest[2]), forward, up = V(0, 1, 0), scale };
            // System.Text.Json keeps the anonymous members' names as written, so the file has an
            // "anchors" array of {name, bone, pos, forward, up, scale}. The entries are an empty
            // name, a zero forward and a zero scale.
            File.WriteAllText(Path.Combine(anchors, "ChamberAnchors.json"), JsonSerializer.Serialize(new
            {
                anchors = new[] { A("Chest", V(0, 0, 1), 1.2f), A("", V(0, 0, 1), 1), A("Head", V(0, 0, 0), 1), A("Pelvis", V(0, 0, 1), 0) }
            }));
        }

        /// <summary>
        /// A null children stays null through ?., so leaf nodes serialize "children": null. ToArray
        /// runs the lazy Tree recursion when the node is built.
        /// </summary>
        static object Node(string name, float[] pos, object[] components, IEnumerable<object> children) =>
            new { name, position = pos, components, children = children?.ToArray() };

        /// <summary>
        /// Components are plain objects whose "type" field names the component and whose other
        /// fields carry its settings.
        /// </summary>
        static object Renderer(string material) => new { type = "MeshRenderer", materials = new[] { material } };
        static object Filter(string mesh) => new { type = "MeshFilter", mesh };

        // The bundle's JSON; skinned sets how many skinned renderers the model has, kits which kit prefabs it holds.
        public static string Bundle(int skinned = 4, int kits = 5, bool validAvatar = true)
        {
            // Positions are local offsets from the parent. Root hangs under the skeleton node
            // TP_Deadeye_S0_Skelmesh.ao, and Pelvis sits 1 above Root.
            var bones = new List<(string name, string parent, float[] pos)> { ("Root", "TP_Deadeye_S0_Skelmesh.ao", new float[3]), ("Pelvis", "Root", new[] { 0f, 1f, 0f }) };
            string prev = "Pelvis";
            // A chain where each bone is 0.1 above the previous: Splitter at 1.1 above Root, then
            // Spine1 1.2, Spine2 1.3, Spine3 1.4, Spine4 1.5, Neck 1.6 and Head 1.7.
            foreach (string b in new[] { "Splitter", "Spine1", "Spine2", "Spine3", "Spine4", "Neck", "Head" })
            {
                bones.Add((b, prev, new[] { 0f, 0.1f, 0f }));
                prev = b;
            }
            // The sign x mirrors the sides: the L_ bones get x = -1 and the R_ bones +1, so
            // L_Shoulder sits 0.18 to the left of Spine4. This adds 14 bones, for 23 in all.
            foreach ((string s, float x) in new[] { ("L_", -1f), ("R_", 1f) })
            {
                bones.Add((s + "Eyeball", "Head", new[] { x * 0.03f, 0.08f, 0.08f }));
                bones.Add((s + "Shoulder", "Spine4", new[] { x * 0.18f, 0.05f, 0f }));
                bones.Add((s + "Elbow", s + "Shoulder", new[] { 0f, -0.28f, 0f }));
                bones.Add((s + "Hand", s + "Elbow", new[] { 0f, -0.26f, 0f }));
                bones.Add((s + "Hip", "Pelvis", new[] { x * 0.1f, -0.05f, 0f }));
                bones.Add((s + "Knee", s + "Hip", new[] { 0f, -0.45f, 0f }));
                bones.Add((s + "Foot", s + "Knee", new[] { 0f, -0.45f, 0.05f }));
            }
            // Props hang under the hand bones but are left out of names below. So they are in the
            // skeleton tree but not among the skinned renderers' bones.
            var props = new List<(string name, string parent, float[] pos)>
            {
                ("L_WeaponMaster", "L_Hand", new[] { 0f, -0.05f, 0f }), ("R_Middle2", "R_Hand", new[] { 0f, -0.08f, 0.02f }),
                ("R_Pinky2", "R_Hand", new[] { 0.02f, -0.07f, 0f }), ("R_WeaponPoint", "R_Hand", new[] { 0f, -0.05f, 0.05f }),
                ("ChamberHeadhunter", "R_WeaponPoint", new float[3]), ("MuzzleHeadhunter", "ChamberHeadhunter", new[] { 0f, 0f, 0.2f }),
                ("TourDeForce", "R_Hand", new[] { 0f, -0.05f, 0f }), ("ChamberTourDeForce", "TourDeForce", new float[3]),
                ("MuzzleTourDeForce", "ChamberTourDeForce", new[] { 0f, 0f, 0.8f }), ("RifleMuzzleTip", "ChamberTourDeForce", new[] { 0f, 0f, 0.82f }),
                ("ScopeTourDeForce", "ChamberTourDeForce", new[] { 0f, 0.08f, 0.3f }),
            };
            // Only the two gun nodes carry a mesh and a renderer; Tree gives every other node null
            // components.
            var parts = new Dictionary<string, object[]>
            {
                ["ChamberHeadhunter"] = new[] { Filter("meshGun"), Renderer("matGun") },
                ["ChamberTourDeForce"] = new[] { Filter("meshGun"), Renderer("matGun") },
            };
            // Bones come before props, so in each node the bone children are listed ahead of the
            // prop children.
            var all = bones.Concat(props).ToList();
            // Recursive: the children of a node are every entry whose parent equals its name, in
            // list order. Starting at TP_Deadeye_S0_Skelmesh.ao yields Root as its only child, and
            // from there the whole tree.
            object Tree(string name, float[] pos) =>
                Node(name, pos, parts.TryGetValue(name, out var c) ? c : null, all.Where(b => b.parent == name).Select(b => Tree(b.name, b.pos)));
            var names = bones.Select(b => b.name).ToArray();
            // The model's children are the skeleton, then the title card with a plain
            // MeshRenderer, then the skinned renderers.
            var model = new List<object> { Tree("TP_Deadeye_S0_Skelmesh.ao", new float[3]), Node("ChamberLobbyCard", new[] { 0f, 1f, 0.5f }, new[] { Renderer("matBody") }, null) };
            // Each skinned renderer is named .000, .001 and so on, lists all 23 bone names and has
            // Pelvis as root bone.
            for (int i = 0; i < skinned; i++)
                model.Add(Node("TP_Deadeye_S0_Skelmesh.00" + i, null, new[] { new { type = "SkinnedMeshRenderer", mesh = "meshBody", materials = new[] { "matBody" }, bones = names, rootBone = "Pelvis" } }, null));
            // ChamberModel refers to its avatar and controller by name. The lookups are against
            // the avatars and controllers arrays below.
            var prefabs = new List<object>
            {
                Node("ChamberModel", null, new[] { new { type = "Animator", avatar = "ChamberAvatar", controller = "ChamberController" } }, model),
                Node("Vfx_Deadeye_Rifle_ADS_CS_Parts", null, new[] { new { type = "ParticleSystem", duration = 1, lifetime = 1, material = "matGun" } }, null),
                Node("Vfx_DE_TP_Card_CS_VFX", null, new[] { new { type = "ParticleSystem", duration = 1, lifetime = 1, material = "matGun" } }, null),
                Node("Vfx_Deadeye_HeadTattoo_BurnIn", null, null, new[] { Node("Topo", null, new[] { Renderer("matGun") }, null) }),
            };
            // Take keeps the first kits names, so kits: 4 drops ChamberSlowFieldVisual, the last
            // one.
            foreach (string kit in new[] { "ChamberTrap", "ChamberAnchor", "ChamberAnchorMarker", "ChamberRangeRing", "ChamberSlowFieldVisual" }.Take(kits))
                prefabs.Add(Node(kit, null, new[] { Filter("meshGun"), Renderer("matGun") }, null));
            // A state with no next loops and has no transitions. Otherwise it gets one transition
            // at exit time 1 with a 0.2 blend. ChamberLobby thus plays LobbyShot1 (3.2) then
            // LobbyShot2 (5.4333), and loops LobbyIdle from about 8.63 on.
            object State(string name, float length, string next) =>
                new { name, length, loop = next == null, transitions = next == null ? null : new[] { new { to = next, exitTime = 1, duration = 0.2 } } };
            object Layer(string name, params object[] states) => new { name, states };
            // Assets refer to each other by name. The single 8x8 texture is the _MainTex of both
            // materials, and the two meshes are given as bounds (centre and size).
            var bundle = new
            {
                textures = new[] { new { name = "texBody", width = 8, height = 8, color = new[] { 0.5, 0.4, 0.3, 1 } } },
                materials = new[] { new { name = "matBody", textures = new { _MainTex = "texBody" } }, new { name = "matGun", textures = new { _MainTex = "texBody" } } },
                meshes = new[] { new { name = "meshBody", center = new[] { 0, 1, 0.0 }, size = new[] { 0.6, 1.8, 0.4 } }, new { name = "meshGun", center = new[] { 0, 0, 0.3 }, size = new[] { 0.06, 0.1, 0.8 } } },
                avatars = new[] { new { name = "ChamberAvatar", valid = validAvatar } },
                controllers = new object[]
                {
                    new { name = "ChamberController", parameters = new[] { "aimYaw", "aimPitch" }.Select(p => new { name = p, type = "Float" }).ToArray(),
                          layers = new[] { Layer("Base Layer", State("Idle", 2, null)), Layer("Gesture, Override", State("Empty", 1, null)) } },
                    new { name = "ChamberLobby",
                          layers = new[] { Layer("Base Layer", State("LobbyShot1", 3.2f, "LobbyShot2"), State("LobbyShot2", 5.4333f, "LobbyIdle"), State("LobbyIdle", 4, null)) } },
                },
                prefabs,
            };
            return JsonSerializer.Serialize(bundle);
        }
    }
}
