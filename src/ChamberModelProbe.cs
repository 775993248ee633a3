/*
 * A Unity coroutine component that waits after Start and then writes two multi-line text snapshots
 * of its own game object to a shared BepInEx log source. Start drives the timing and Report guards
 * and logs each snapshot. Describe builds the snapshot from the transform, any CharacterModel, the
 * skinned mesh renderers, the Animator, a descendant named Head and the main camera. Field reads
 * members by reflection and FindDeep searches the hierarchy. The static Log must be set before the
 * waits end, or nothing is written.
 */
using System;
using System.Collections;
using System.Reflection;
using System.Text;
using BepInEx.Logging;
using RoR2;
using UnityEngine;

namespace ChamberMod {
    /// <summary>
    /// Diagnostic component attached alongside a model instance. It logs that
    /// instance's renderers, materials, activity, animator and camera state
    /// one second and five seconds after it starts.
    /// </summary>
    internal sealed class ChamberModelProbe : MonoBehaviour
    {
        /// <summary>
        /// Only the first wait uses this constant. Changing it moves the first report, but the
        /// second still comes four seconds after the first.
        /// </summary>
        private const float StatePollSeconds = 1f;

        /// <summary>
        /// One log source is shared by every probe instance. While it is null, Report returns
        /// before Describe runs.
        /// </summary>
        internal static ManualLogSource Log;
        /// <summary>
        /// This tag goes into every line so that reports from several probes can be told apart.
        /// </summary>
        public string context = "model";

        /// <summary>
        /// Unity runs an IEnumerator Start as a coroutine. If the object is destroyed or
        /// deactivated before a wait ends, the remaining reports never fire.
        /// </summary>
        private IEnumerator Start()
        {
            yield return new WaitForSeconds(StatePollSeconds);
            Report("t+1s");
            yield return new WaitForSeconds(4f);
            Report("t+5s");
        }

        private void Report(string when)
        {
            if (Log == null) return;
            // An exception thrown while describing is caught and logged as a warning tagged with
            // the context and time. This keeps a failing probe from breaking out of the coroutine.
            try { Log.LogInfo(Describe(when)); }
            catch (Exception e) { Log.LogWarning($"[Chamber] probe {context} {when} failed: {e}"); }
        }

        /// <summary>
        /// These flags let Field reach private and protected instance members as well as public
        /// ones.
        /// </summary>
        private static readonly BindingFlags AnyInstance =
            BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance;

        private string Describe(string when)
        {
            var sb = new StringBuilder();
            var t = transform;
            sb.Append($"[Chamber] probe {context} {when}: object={t.name} active={gameObject.activeInHierarchy} " +
                      $"layer={LayerMask.LayerToName(gameObject.layer)} pos={t.position:F2} lossyScale={t.lossyScale:F3} " +
                      $"parent={(t.parent ? t.parent.name : "none")}");

            var model = GetComponent<CharacterModel>();
            if (model)
            {
                sb.Append($"\n  CharacterModel: body={(model.body ? model.body.name : "none")} visibility={model.visibility} " +
                          $"invisibilityCount={model.invisibilityCount} isGhost={model.isGhost} " +
                          $"fade={Field(model, "fade")} distanceFade={Field(model, "distanceFade")} " +
                          $"firstPersonFade={Field(model, "firstPersonFade")} skinApplied={Field(model, "_hasSkinBeenApplied")} " +
                          $"baseRendererInfos={model.baseRendererInfos.Length}");
                // sameHierarchy shows whether each listed renderer sits under this transform.
                // IsChildOf also returns true for the transform itself.
                foreach (var ri in model.baseRendererInfos)
                {
                    sb.Append($"\n    rendererInfo: renderer={(ri.renderer ? ri.renderer.name : "NULL")} " +
                              $"sameHierarchy={ri.renderer && ri.renderer.transform.IsChildOf(t)} " +
                              $"material={(ri.defaultMaterial ? ri.defaultMaterial.name : "null")} ignoreOverlays={ri.ignoreOverlays}");
                }
            }

            // Passing true also collects renderers on inactive children.
            foreach (var smr in GetComponentsInChildren<SkinnedMeshRenderer>(true))
            {
                int nullBones = 0;
                // This counts bone slots that are missing or destroyed, because Unity's bool
                // conversion treats destroyed objects as false.
                foreach (var b in smr.bones) if (!b) nullBones++;
                var mat = smr.sharedMaterial;
                sb.Append($"\n  SMR {smr.name}: enabled={smr.enabled} active={smr.gameObject.activeInHierarchy} " +
                          $"isVisible={smr.isVisible} forceOff={smr.forceRenderingOff} layer={LayerMask.LayerToName(smr.gameObject.layer)} " +
                          $"bounds c={smr.bounds.center:F2} s={smr.bounds.size:F2} rootBone={(smr.rootBone ? smr.rootBone.name : "null")} " +
                          $"bones={smr.bones.Length} nullBones={nullBones} mesh={(smr.sharedMesh ? smr.sharedMesh.vertexCount.ToString() : "null")} " +
                          $"materials={smr.sharedMaterials.Length} shader={(mat && mat.shader ? $"{mat.shader.name} supported={mat.shader.isSupported}" : "null")} " +
                          $"shadows={smr.shadowCastingMode} lossy={smr.transform.lossyScale:F3}");
            }

            var anim = GetComponent<Animator>();
            if (anim)
            {
                sb.Append($"\n  Animator: enabled={anim.enabled} initialized={anim.isInitialized} layers={anim.layerCount} " +
                          $"params={anim.parameterCount} culling={anim.cullingMode} rootMotion={anim.applyRootMotion} " +
                          $"controller={(anim.runtimeAnimatorController ? anim.runtimeAnimatorController.name : "none")}");
            }

            // The search is depth-first from this transform, and only the first match is reported.
            var head = FindDeep(t, "Head");
            if (head) sb.Append($"\n  Head bone world={head.position:F2} (model pos {t.position:F2})");

            var cam = Camera.main;
            if (cam)
            {
                // seesModelLayer tests this object's layer bit in the culling mask. For example,
                // layer 8 checks mask bit 256.
                sb.Append($"\n  Camera.main={cam.name} pos={cam.transform.position:F2} distance={Vector3.Distance(cam.transform.position, t.position):F2} " +
                          $"seesModelLayer={((cam.cullingMask & (1 << gameObject.layer)) != 0)}");
            }
            return sb.ToString();
        }

        private static string Field(object target, string name)
        {
            // The loop walks from the runtime type up through its base types, because these flags
            // do not return private fields declared on a base class. At each level a field wins
            // over a property of the same name, and indexed properties are skipped.
            for (var type = target.GetType(); type != null; type = type.BaseType)
            {
                var field = type.GetField(name, AnyInstance);
                if (field != null) return Convert.ToString(field.GetValue(target));
                var prop = type.GetProperty(name, AnyInstance);
                if (prop != null && prop.GetIndexParameters().Length == 0)
                    return Convert.ToString(prop.GetValue(target));
            }
            return "n/a";
        }

        private static Transform FindDeep(Transform root, string name)
        {
            // The node itself is checked before its children, so the root can match. Recursion
            // depth follows hierarchy depth.
            if (root.name == name) return root;
            foreach (Transform child in root)
            {
                var found = FindDeep(child, name);
                if (found) return found;
            }
            return null;
        }
    }
}
