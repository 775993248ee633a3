// Stand-in for the game's character model parts (RoR2): ModelLocator, CharacterModel, ChildLocator, HurtBox(Group), FootstepHandler, RagdollController, skins.
using System;
using UnityEngine;
using UnityEngine.Rendering;

namespace RoR2
{
    public class ModelLocator : MonoBehaviour
    {
        public Transform modelTransform;
        public Transform modelBaseTransform;
    }

    public class CharacterModel : MonoBehaviour
    {
        /// <summary>
        /// Only two levels here; the game's VisibilityLevel also has Revealed and Outline between
        /// Invisible and Visible.
        /// </summary>
        public enum VisibilityLevel
        {
            Invisible,
            Visible
        }

        [Serializable]
        public struct RendererInfo
        {
            public Renderer renderer;
            public Material defaultMaterial;
            public ShadowCastingMode defaultShadowCastingMode;
            public bool ignoreOverlays;
        }

        public CharacterBody body;
        /// <summary>
        /// Nothing reads this set here, so no item displays appear; the game's CharacterModel
        /// builds them from it.
        /// </summary>
        public ItemDisplayRuleSet itemDisplayRuleSet;
        public RendererInfo[] baseRendererInfos = Array.Empty<RendererInfo>();
        public bool autoPopulateLightInfos = true;
        public int invisibilityCount;
        public VisibilityLevel visibility = VisibilityLevel.Visible;
        public bool isGhost;

        // Renderers follow the visibility: any invisibility count hides the model.
        private void LateUpdate()
        {
            visibility = invisibilityCount > 0 ? VisibilityLevel.Invisible : VisibilityLevel.Visible;
            bool show = visibility != VisibilityLevel.Invisible;
            foreach (RendererInfo info in baseRendererInfos)
                if (info.renderer && info.renderer.enabled != show) info.renderer.enabled = show;
        }
    }

    public class ChildLocator : MonoBehaviour
    {
        [Serializable]
        public struct NameTransformPair
        {
            public string name;
            public Transform transform;
        }

        [SerializeField]
        private NameTransformPair[] transformPairs = Array.Empty<NameTransformPair>();

        public int Count => transformPairs.Length;

        public int FindChildIndex(string childName)
        {
            for (int i = 0; i < transformPairs.Length; i++)
                if (transformPairs[i].name == childName) return i;
            return -1;
        }

        public Transform FindChild(int childIndex)
        {
            return childIndex >= 0 && childIndex < transformPairs.Length ? transformPairs[childIndex].transform : null;
        }

        public Transform FindChild(string childName)
        {
            return FindChild(FindChildIndex(childName));
        }
    }

    public class HurtBox : MonoBehaviour
    {
        /// <summary>
        /// The game's DamageModifier also has Weak and Barrier.
        /// </summary>
        public enum DamageModifier
        {
            Normal,
            SniperTarget
        }

        public HealthComponent healthComponent;
        public bool isBullseye;
        public DamageModifier damageModifier;
        public HurtBoxGroup hurtBoxGroup;
        public short indexInGroup = -1;

        public bool isSniperTarget => damageModifier == DamageModifier.SniperTarget;
        public Collider collider => GetComponent<Collider>();
    }

    public class HurtBoxGroup : MonoBehaviour
    {
        public HurtBox[] hurtBoxes = Array.Empty<HurtBox>();
        public HurtBox mainHurtBox;
        public int bullseyeCount;
    }

    public class FootstepHandler : MonoBehaviour
    {
        public string baseFootstepString;
        public string baseFootliftString;
        public string sprintFootstepOverrideString;
        public string sprintFootliftOverrideString;
        public bool enableFootstepDust;
        public GameObject footstepDustPrefab;
    }

    public class RagdollController : MonoBehaviour
    {
        public Transform[] bones = Array.Empty<Transform>();
        public MonoBehaviour[] componentsToDisableOnRagdoll = Array.Empty<MonoBehaviour>();

        public void BeginRagdoll(Vector3 force)
        {
            foreach (MonoBehaviour component in componentsToDisableOnRagdoll)
                if (component) component.enabled = false;
            Animator animator = GetComponent<Animator>();
            if (animator) animator.enabled = false;
            foreach (Transform bone in bones)
            {
                Rigidbody rigidbody = bone ? bone.GetComponent<Rigidbody>() : null;
                if (!rigidbody) continue;
                rigidbody.isKinematic = false;
                rigidbody.velocity += force / Mathf.Max(0.01f, rigidbody.mass * bones.Length);
            }
        }
    }

    public class SkinDefParams : ScriptableObject
    {
        public CharacterModel.RendererInfo[] rendererInfos = Array.Empty<CharacterModel.RendererInfo>();
    }

    public class SkinDef : ScriptableObject
    {
        public GameObject rootObject;
        public SkinDefParams skinDefParams;
        public string nameToken;
        public Sprite icon;

        /// <summary>
        /// Only renderer materials change here; the game's skins also swap meshes and switch
        /// objects on or off.
        /// </summary>
        public void Apply(GameObject modelObject)
        {
            if (!modelObject || !skinDefParams) return;
            // Each renderer is taken at its path under rootObject, so an instance of the model gets its own.
            var infos = (CharacterModel.RendererInfo[])skinDefParams.rendererInfos.Clone();
            for (int i = 0; i < infos.Length; i++)
            {
                Renderer r = infos[i].renderer;
                if (r && rootObject && r.transform.IsChildOf(rootObject.transform))
                {
                    string path = "";
                    for (Transform t = r.transform; t != rootObject.transform; t = t.parent) path = t.name + "/" + path;
                    infos[i].renderer = modelObject.transform.Find(path)?.GetComponent(r.GetType()) as Renderer;
                }
                if (infos[i].renderer && infos[i].defaultMaterial) infos[i].renderer.sharedMaterial = infos[i].defaultMaterial;
            }
            CharacterModel model = modelObject.GetComponent<CharacterModel>();
            if (model) model.baseRendererInfos = infos;
        }
    }

    public class ModelSkinController : MonoBehaviour
    {
        public SkinDef[] skins = Array.Empty<SkinDef>();

        private void Start()
        {
            // Always the first skin here; the game applies the skin index chosen for the body.
            ApplySkin(0);
        }

        public void ApplySkin(int skinIndex)
        {
            if (skinIndex < 0 || skinIndex >= skins.Length || !skins[skinIndex]) return;
            skins[skinIndex].Apply(gameObject);
        }
    }
}
