// Stand-in for the game's camera side (RoR2, RoR2.HudOverlay, RoR2.UI): CameraRigController, CameraTargetParams with overrides, camera params, HUD overlays, crosshair overrides.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using UnityEngine;

namespace RoR2
{
    [Serializable]
    public struct BlendableFloat
    {
        public float value;
        public float alpha;
    }

    [Serializable]
    public struct BlendableVector3
    {
        public Vector3 value;
        public float alpha;
    }

    [Serializable]
    public struct CharacterCameraParamsData
    {
        public BlendableFloat pivotVerticalOffset;
        public BlendableVector3 idealLocalCameraPos;
        public BlendableFloat fov;

        internal static CharacterCameraParamsData Blend(CharacterCameraParamsData from, CharacterCameraParamsData to, float t)
        {
            from.pivotVerticalOffset.value = Mathf.Lerp(from.pivotVerticalOffset.value, to.pivotVerticalOffset.value, to.pivotVerticalOffset.alpha * t);
            from.idealLocalCameraPos.value = Vector3.Lerp(from.idealLocalCameraPos.value, to.idealLocalCameraPos.value, to.idealLocalCameraPos.alpha * t);
            from.fov.value = Mathf.Lerp(from.fov.value, to.fov.value, to.fov.alpha * t);
            return from;
        }
    }

    public class CharacterCameraParams : ScriptableObject
    {
        public CharacterCameraParamsData data;
    }

    public class CameraTargetParams : MonoBehaviour
    {
        public struct CameraParamsOverrideRequest
        {
            public CharacterCameraParamsData cameraParamsData;
            public float priority;
        }

        public struct CameraParamsOverrideHandle
        {
            public object target;
        }

        private class OverrideEntry
        {
            public CameraParamsOverrideRequest request;
            public float weight;
            public float transitionDuration;
            public bool removing;
        }

        public CharacterCameraParams cameraParams;
        public Transform cameraPivotTransform;
        private List<OverrideEntry> overrides;

        public CharacterCameraParamsData currentCameraParamsData
        {
            get
            {
                CharacterCameraParamsData data = cameraParams ? cameraParams.data : default(CharacterCameraParamsData);
                if (overrides == null) return data;
                List<OverrideEntry> ordered = new List<OverrideEntry>(overrides);
                ordered.Sort((a, b) => a.request.priority.CompareTo(b.request.priority));
                foreach (OverrideEntry entry in ordered)
                    data = CharacterCameraParamsData.Blend(data, entry.request.cameraParamsData, entry.weight);
                return data;
            }
        }

        public CameraParamsOverrideHandle AddParamsOverride(CameraParamsOverrideRequest request, float transitionDuration = 0.2f)
        {
            if (overrides == null) overrides = new List<OverrideEntry>();
            OverrideEntry entry = new OverrideEntry { request = request, transitionDuration = transitionDuration, weight = transitionDuration > 0f ? 0f : 1f };
            overrides.Add(entry);
            return new CameraParamsOverrideHandle { target = entry };
        }

        public CameraParamsOverrideHandle RemoveParamsOverride(CameraParamsOverrideHandle handle, float transitionDuration = 0.2f)
        {
            if (overrides != null && handle.target is OverrideEntry entry && overrides.Contains(entry))
            {
                entry.removing = true;
                entry.transitionDuration = transitionDuration;
                if (transitionDuration <= 0f) overrides.Remove(entry);
            }
            return default(CameraParamsOverrideHandle);
        }

        private void Update()
        {
            if (overrides == null) return;
            for (int i = overrides.Count - 1; i >= 0; i--)
            {
                OverrideEntry entry = overrides[i];
                float step = entry.transitionDuration > 0f ? Time.deltaTime / entry.transitionDuration : 1f;
                entry.weight = Mathf.Clamp01(entry.weight + (entry.removing ? -step : step));
                if (entry.removing && entry.weight <= 0f) overrides.RemoveAt(i);
            }
        }
    }

    // Follows its target body from behind along the body's aim, with the body's current camera parameters.
    public class CameraRigController : MonoBehaviour
    {
        private static readonly List<CameraRigController> instancesList = new List<CameraRigController>();
        public static readonly ReadOnlyCollection<CameraRigController> readOnlyInstancesList = new ReadOnlyCollection<CameraRigController>(instancesList);

        public Camera sceneCam;
        public GameObject target;

        public CharacterBody targetBody => target ? target.GetComponent<CharacterBody>() : null;

        private void OnEnable()
        {
            instancesList.Add(this);
        }

        private void OnDisable()
        {
            instancesList.Remove(this);
        }

        private void LateUpdate()
        {
            CharacterBody body = targetBody;
            if (!body || !sceneCam) return;
            CameraTargetParams targetParams = body.GetComponent<CameraTargetParams>();
            CharacterCameraParamsData data = targetParams ? targetParams.currentCameraParamsData : default(CharacterCameraParamsData);
            Vector3 pivot = targetParams && targetParams.cameraPivotTransform ? targetParams.cameraPivotTransform.position : body.corePosition;
            pivot += Vector3.up * data.pivotVerticalOffset.value;
            // The camera here only follows the body's aimDirection and never turns from player
            // input or pulls in when level geometry lies between pivot and camera; in the game the
            // rig is turned by the player and the player's aim is taken from the camera.
            Vector3 aim = body.inputBank ? body.inputBank.aimDirection : body.transform.forward;
            Quaternion rotation = Util.QuaternionSafeLookRotation(aim);
            Transform cam = sceneCam.transform;
            cam.rotation = rotation;
            cam.position = pivot + rotation * data.idealLocalCameraPos.value;
            if (data.fov.value > 0f) sceneCam.fieldOfView = data.fov.value;
        }
    }
}

namespace RoR2.HudOverlay
{
    public struct OverlayCreationParams
    {
        public GameObject prefab;
        public string childLocatorEntry;
    }

    public class OverlayController
    {
        internal readonly List<GameObject> instances = new List<GameObject>();

        public GameObject owner { get; internal set; }
        public IReadOnlyList<GameObject> instancesList => instances;

        public event Action<OverlayController, GameObject> onInstanceAdded;

        internal void AddInstance(GameObject instance)
        {
            instances.Add(instance);
            onInstanceAdded?.Invoke(this, instance);
        }

        internal void RemoveAll()
        {
            foreach (GameObject instance in instances)
                if (instance) UnityEngine.Object.Destroy(instance);
            instances.Clear();
        }
    }

    // Overlays go into the HUD's child named by the request when a HUD offers one, else onto a plain overlay root.
    public static class HudOverlayManager
    {
        private static readonly List<OverlayController> controllers = new List<OverlayController>();
        private static GameObject overlayRoot;

        public static OverlayController AddOverlay(GameObject owner, OverlayCreationParams overlayCreationParams)
        {
            OverlayController controller = new OverlayController { owner = owner };
            controllers.Add(controller);
            // One instance is made per call whatever the owner, under the first child with that
            // name in any ChildLocator in the scene; the game's manager instead builds the overlay
            // in the HUD of each camera whose target is the owner.
            if (overlayCreationParams.prefab)
            {
                Transform parent = FindContainer(overlayCreationParams.childLocatorEntry);
                GameObject instance = UnityEngine.Object.Instantiate(overlayCreationParams.prefab, parent, false);
                instance.SetActive(true);
                controller.AddInstance(instance);
            }
            return controller;
        }

        public static void RemoveOverlay(OverlayController overlayController)
        {
            if (overlayController == null || !controllers.Remove(overlayController)) return;
            overlayController.RemoveAll();
        }

        private static Transform FindContainer(string childLocatorEntry)
        {
            if (!string.IsNullOrEmpty(childLocatorEntry))
            {
                foreach (ChildLocator locator in UnityEngine.Object.FindObjectsOfType<ChildLocator>())
                {
                    Transform found = locator ? locator.FindChild(childLocatorEntry) : null;
                    if (found) return found;
                }
            }
            if (!overlayRoot)
            {
                overlayRoot = new GameObject("HudOverlays");
                UnityEngine.Object.DontDestroyOnLoad(overlayRoot);
            }
            return overlayRoot.transform;
        }
    }
}

namespace RoR2.UI
{
    public static class CrosshairUtils
    {
        public class OverrideRequest : IDisposable
        {
            /// <summary>
            /// Disposing does nothing here and no crosshair is ever overridden; in the game,
            /// disposing the request removes the crosshair override it placed.
            /// </summary>
            public void Dispose()
            {
            }
        }
    }
}
