/*
 * Reads and writes the anchor and item-rule JSON files in an Anchors folder under
 * ChamberFiles.Root, and converts poses between a transform and a model root's space. Describe
 * records a transform relative to the model root as an Anchor, Place applies one back, and
 * ModelMatrix gives the same pose as a model-space matrix. Convert re-expresses a position, Euler
 * angles and scale through a change matrix. PrefabBounds measures a prefab's meshes. WriteItems
 * saves whatever Effective holds at the moment it runs.
 */
using BepInEx.Logging;
using RoR2;
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace ChamberMod
{
    internal static class ChamberAnchorFile
    {
        /// <summary>
        /// Shared list that WriteItems puts into every item-rule file, replacing the anchors the
        /// caller set.
        /// </summary>
        internal static readonly List<Anchor> Effective = new List<Anchor>();

        internal static readonly Dictionary<string, Matrix4x4> Change = new Dictionary<string, Matrix4x4>();

        /// <summary>
        /// Returns null both when the file is absent and when it fails to parse, so callers can
        /// tell "no override" apart from an empty set.
        /// </summary>
        internal static Dictionary<string, Anchor> ReadUser(ManualLogSource log)
        {
            string path = Path.Combine(Dir, "ChamberAnchors.json");
            if (!File.Exists(path))
            {
                return null;
            }
            try
            {
                Dictionary<string, Anchor> anchors = new Dictionary<string, Anchor>();
                foreach (Anchor a in JsonUtility.FromJson<Data>(File.ReadAllText(path)).anchors)
                {
                    // Drops entries with no name, a near-zero forward or up vector (LookRotation
                    // needs both) or a non-positive scale; a later entry with a repeated name
                    // replaces the earlier one.
                    if (a != null && !string.IsNullOrEmpty(a.name) && a.forward.sqrMagnitude > 1e-8f && a.up.sqrMagnitude > 1e-8f && a.scale > 0f)
                    {
                        anchors[a.name] = a;
                    }
                }
                return anchors;
            }
            catch (Exception e)
            {
                log.LogWarning("[Chamber] anchor file unreadable, using the computed anchors: " + e.Message);
                return null;
            }
        }


        internal static void WriteCurrent(Data data, ManualLogSource log)
        {
            try
            {
                // Writes only into an Anchors folder that already exists and never creates it; I/O
                // errors are logged, not thrown.
                if (!Directory.Exists(Dir))
                {
                    return;
                }
                File.WriteAllText(Path.Combine(Dir, "ChamberAnchors.current.json"), JsonUtility.ToJson(data, true));
            }
            catch (Exception e) { log.LogWarning("[Chamber] could not write the anchor file: " + e.Message); }
        }

        internal static void WriteItems(ItemData data, ManualLogSource log)
        {
            try
            {
                if (!Directory.Exists(Dir))
                {
                    return;
                }
                data.anchors = Effective;
                File.WriteAllText(Path.Combine(Dir, "ChamberItemRules.json"), JsonUtility.ToJson(data, true));
            }
            catch (Exception e) { log.LogWarning("[Chamber] could not write the item rule file: " + e.Message); }
        }

        private static string Dir
        {
            get { return Path.Combine(ChamberFiles.Root, "Anchors"); }
        }

        internal static Anchor Describe(string name, string bone, Transform modelRoot, Transform t)
        {
            return new Anchor
            {
                name = name,
                bone = bone,
                pos = modelRoot.InverseTransformPoint(t.position),
                forward = modelRoot.InverseTransformDirection(t.forward),
                up = modelRoot.InverseTransformDirection(t.up),
                scale = t.lossyScale.x / modelRoot.lossyScale.x
            };
        }

        internal static Matrix4x4 ModelMatrix(Anchor a)
        {
            // Yields the pose Place would give, in model-root space rather than world space.
            return Matrix4x4.TRS(a.pos, Quaternion.LookRotation(a.forward, a.up), Vector3.one * a.scale);
        }

        internal static void Place(Transform modelRoot, Transform t, Anchor a)
        {
            t.position = modelRoot.TransformPoint(a.pos);
            t.rotation = modelRoot.rotation * Quaternion.LookRotation(a.forward, a.up);
            // Inverts Describe's ratio: scale 0.25 on a root with lossy x 2 gives a world size of
            // 0.5.
            float size = a.scale * modelRoot.lossyScale.x;
            // Each axis is divided by the parent's lossy scale, so a parent of (2,1,1) gives a
            // local scale of (0.25,0.5,0.5); with no parent the size is used as is.
            Vector3 parentScale = t.parent ? t.parent.lossyScale : Vector3.one;
            t.localScale = new Vector3(size / parentScale.x, size / parentScale.y, size / parentScale.z);
        }

        internal static void Convert(Matrix4x4 change, ref Vector3 pos, ref Vector3 angles, ref Vector3 scale)
        {
            // The change is applied on the left, so it maps the old frame into the new one.
            Matrix4x4 m = change * Matrix4x4.TRS(pos, Quaternion.Euler(angles), scale);
            Vector3 x = m.GetColumn(0);
            Vector3 y = m.GetColumn(1);
            Vector3 z = m.GetColumn(2);
            pos = m.GetColumn(3);
            // Column lengths are always non-negative, so a mirrored input scale comes back
            // positive.
            scale = new Vector3(x.magnitude, y.magnitude, z.magnitude);
            // Rotation is rebuilt from the normalised z and y columns alone, so the x column does
            // not affect the angles.
            angles = Quaternion.LookRotation(z / scale.z, y / scale.y).eulerAngles;
        }

        // Bounds of every renderer prefab contains, in the prefab's own space.

        internal static Bounds? PrefabBounds(GameObject prefab)
        {
            if (!prefab)
            {
                return null;
            }
            Matrix4x4 toPrefab = prefab.transform.worldToLocalMatrix;
            Bounds? total = null;
            foreach (Renderer r in prefab.GetComponentsInChildren<Renderer>(true))
            {
                MeshFilter mf = r.GetComponent<MeshFilter>();
                SkinnedMeshRenderer smr = r as SkinnedMeshRenderer;
                Mesh mesh = smr != null ? smr.sharedMesh : (mf ? mf.sharedMesh : null);
                if (!mesh)
                {
                    continue;
                }
                // Maps mesh-local points to world space, then into the prefab's local space.
                Matrix4x4 m = toPrefab * r.transform.localToWorldMatrix;
                Bounds b = mesh.bounds;
                // Bits 0, 1 and 2 of i pick the sign on x, y and z, so i = 5 is the corner
                // (+,-,+); all eight corners are transformed so rotated meshes are bounded
                // correctly.
                for (int i = 0; i < 8; i++)
                {
                    Vector3 c = b.center + Vector3.Scale(b.extents, new Vector3(
                        (i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1));
                    Vector3 p = m.MultiplyPoint3x4(c);
                    if (total.HasValue)
                    {
                        Bounds grown = total.Value;
                        grown.Encapsulate(p);
                        total = grown;
                    }
                    else
                    {
                        // The first corner seeds a zero-size box; if no renderer has a mesh, null
                        // is returned.
                        total = new Bounds(p, Vector3.zero);
                    }
                }
            }
            return total;
        }

        [Serializable]
        internal class BonePos { public string name; public Vector3 pos; }

        /// <summary>
        /// Shape parsed by ReadUser and written by WriteCurrent.
        /// </summary>
        [Serializable]
        internal class Data { public List<Anchor> anchors = new List<Anchor>(); public List<BonePos> bones = new List<BonePos>(); }

        [Serializable]
        internal class Anchor
        {
            public string name;
            public string bone;
            public Vector3 pos;
            public Vector3 forward;
            public Vector3 up;
            public float scale;
        }

        /// <summary>
        /// Shape written by WriteItems.
        /// </summary>
        [Serializable]
        internal class ItemData { public List<Anchor> anchors = new List<Anchor>(); public List<ItemBox> items = new List<ItemBox>(); }

        [Serializable]
        internal class ItemBox
        {
            public string item, name, child;
            public Vector3 pos, forward, up, scale, center, size;
            public bool placed;
            public string origChild;
            public Vector3 origPos, origForward, origUp, origScale;
        }
    }
}
