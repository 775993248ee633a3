using System.Collections.Generic;
using RoR2;
using UnityEngine;
using Object = UnityEngine.Object;

namespace ChamberMod
{
    // the rig ships without ragdoll setup. RagdollController wants a Rigidbody on every
    // bone, on the ragdoll layer; each listed bone gets a collider and a kinematic body,
    // and is jointed to its closest ragdolled ancestor.
    internal static class ChamberRagdoll
    {
        /// <summary>
        /// Returns how many bones were ragdolled. A part whose bone isn't found is skipped. A part
        /// whose end bone isn't found falls to the sphere branch instead.
        /// </summary>
        public static int Add(Transform model, params MonoBehaviour[] disableOnRagdoll)
        {
            var byName = new Dictionary<string, Transform>();
            foreach (var t in model.GetComponentsInChildren<Transform>(true))
            {
                // Names can repeat in a rig; the first transform found keeps the name and later
                // ones are ignored.
                if (!byName.ContainsKey(t.name))
                {
                    byName[t.name] = t;
                }
            }

            var ragdoll = new List<Transform>();
            foreach (var part in Parts)
            {
                if (!byName.TryGetValue(part.bone, out var t))
                {
                    continue;
                }
                // radii are world sizes; the bone's lossyScale turns them into local ones
                var worldToLocal = 1f / Mathf.Max(1e-6f, t.lossyScale.x);
                if (part.to != null && byName.TryGetValue(part.to, out var next))
                {
                    var span = t.InverseTransformPoint(next.position);
                    var capsule = t.gameObject.AddComponent<CapsuleCollider>();
                    // The capsule lies along the local axis where the span to the next bone is
                    // longest.
                    capsule.direction = Dominant(span);
                    capsule.center = span * 0.5f;
                    capsule.radius = part.radius * worldToLocal;
                    // Height includes both end caps, so adding one radius makes the capsule reach
                    // half a radius past each bone. Example: span 0.30 and radius 0.05 give height
                    // 0.35.
                    capsule.height = span.magnitude + capsule.radius;
                }
                else
                {
                    // the head's sphere is centred between the eyes when the rig has them
                    var sphere = t.gameObject.AddComponent<SphereCollider>();
                    sphere.radius = part.radius * worldToLocal;
                    if (part.to == null && byName.TryGetValue("L_Eyeball", out var leftEye) && byName.TryGetValue("R_Eyeball", out var rightEye))
                    {
                        sphere.center = t.InverseTransformPoint((leftEye.position + rightEye.position) * 0.5f);
                    }
                }
                var rb = t.gameObject.AddComponent<Rigidbody>();
                rb.mass = part.mass;
                // Kinematic, so physics doesn't move the bodies while they follow the animation.
                rb.isKinematic = true;
                t.gameObject.layer = RoR2.LayerIndex.ragdoll.intVal;
                ragdoll.Add(t);
            }

            // connect joints to the closest ragdolled ancestor, so bones in between that
            // are not ragdolled are skipped
            foreach (var t in ragdoll)
            {
                Rigidbody parent = null;
                // The walk stops at the model root. A bone with no ragdolled ancestor gets no
                // joint and becomes a free root body.
                for (var p = t.parent; p != null && p != model; p = p.parent)
                {
                    if (ragdoll.Contains(p))
                    {
                        parent = p.GetComponent<Rigidbody>();
                        break;
                    }
                }
                if (parent == null)
                {
                    continue;
                }
                var joint = t.gameObject.AddComponent<CharacterJoint>();
                joint.connectedBody = parent;
                // Limits are in degrees: ±30 of twist and 50 of swing each way.
                joint.lowTwistLimit = new SoftJointLimit { limit = -30f };
                joint.highTwistLimit = new SoftJointLimit { limit = 30f };
                joint.swing1Limit = new SoftJointLimit { limit = 50f };
                joint.swing2Limit = new SoftJointLimit { limit = 50f };
                // Projection pulls a body back into line when the solver lets it drift past the
                // joint.
                joint.enableProjection = true;
            }

            var controller = model.gameObject.AddComponent<RagdollController>();
            controller.bones = ragdoll.ToArray();
            controller.componentsToDisableOnRagdoll = disableOnRagdoll;
            return ragdoll.Count;
        }

        /// <summary>
        /// Axis index as CapsuleCollider.direction takes it: 0 x, 1 y, 2 z. Ties go to x, then y.
        /// </summary>
        private static int Dominant(Vector3 v)
        {
            if (Mathf.Abs(v.x) >= Mathf.Abs(v.y) && Mathf.Abs(v.x) >= Mathf.Abs(v.z))
            {
                return 0;
            }
            return Mathf.Abs(v.y) >= Mathf.Abs(v.z) ? 1 : 2;
        }

        // each part runs from its bone to the next one down the limb and gets a capsule;
        // to == null marks the head, which gets a sphere.
        private static readonly (string bone, string to, float radius, float mass)[] Parts =
        {
            ("Splitter", "Spine2", 0.14f, 3f),
            ("Spine2", "Neck", 0.15f, 3f),
            ("Head", null, 0.11f, 1f),
            ("L_Shoulder", "L_Elbow", 0.055f, 1f),
            ("L_Elbow", "L_Hand", 0.045f, 0.7f),
            ("R_Shoulder", "R_Elbow", 0.055f, 1f),
            ("R_Elbow", "R_Hand", 0.045f, 0.7f),
            ("L_Hip", "L_Knee", 0.08f, 1.5f),
            ("L_Knee", "L_Foot", 0.06f, 1f),
            ("R_Hip", "R_Knee", 0.08f, 1.5f),
            ("R_Knee", "R_Foot", 0.06f, 1f)
        };
    }
}
