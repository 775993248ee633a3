/*
 * Adds two developer console commands and the camera they control. Register creates a persistent
 * object whose Registrar checks every frame until RoR2.Console exists and its loadingIsComplete
 * flag is true. It then uses reflection to build a ConCommand for each method of
 * ChamberDebugCommands that carries ConCommandAttribute, stores it in the console's non-public
 * catalog, and destroys itself. chamber_cam creates, turns or destroys the single
 * ChamberDebugCamera, and chamber_cam_dist sets the static Distance that the camera reads in every
 * LateUpdate.
 */
using System;
using System.Reflection;
using RoR2;
using UnityEngine;

namespace ChamberMod
{
    public static class ChamberDebugCommands
    {
        public static void Register()
        {
            // The commands are inserted into the console's command catalog directly, on the
            // Console's first Update after its load has finished (loadingIsComplete).
            var go = new GameObject("ChamberDebugCommandsRegistrar");
            UnityEngine.Object.DontDestroyOnLoad(go);
            go.AddComponent<Registrar>();
        }

        sealed class Registrar : MonoBehaviour
        {
            void Update()
            {
                var con = RoR2.Console.instance;
                if (!con) return;
                const BindingFlags f = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;
                var done = typeof(RoR2.Console).GetField("loadingIsComplete", f);
                // If the field cannot be found, registration goes ahead without waiting.
                if (done != null && !(bool)done.GetValue(con)) return;

                var catalog = (System.Collections.IDictionary)typeof(RoR2.Console).GetField("concommandCatalog", f).GetValue(con);
                var conCommandType = typeof(RoR2.Console).GetNestedType("ConCommand", f);
                // The binding flags include NonPublic and Static so that the private static Cmd
                // methods are found.
                foreach (var m in typeof(ChamberDebugCommands).GetMethods(f))
                {
                    var attr = (ConCommandAttribute)Attribute.GetCustomAttribute(m, typeof(ConCommandAttribute));
                    if (attr == null) continue;
                    var cmd = Activator.CreateInstance(conCommandType, true);
                    conCommandType.GetField("flags").SetValue(cmd, attr.flags);
                    conCommandType.GetField("helpText").SetValue(cmd, attr.helpText);
                    // CreateDelegate needs the method to match ConCommandDelegate, which takes a
                    // ConCommandArgs and returns nothing.
                    conCommandType.GetField("action").SetValue(cmd,
                        Delegate.CreateDelegate(typeof(RoR2.Console.ConCommandDelegate), m));
                    // Setting through the indexer replaces any existing command with the same
                    // lower-cased name rather than throwing.
                    catalog[attr.commandName.ToLowerInvariant()] = cmd;
                    Debug.Log("[Chamber] console command registered: " + attr.commandName);
                }
                // Destroying the object makes the registration run once.
                UnityEngine.Object.Destroy(gameObject);
            }
        }

        [ConCommand(commandName = "chamber_cam", flags = ConVarFlags.None,
            helpText = "Look at the local survivor: chamber_cam front|side|back|off")]
        static void CmdCam(ConCommandArgs args)
        {
            // With no argument the mode is front, and Set turns any word other than side, back or
            // off into a yaw of 0.
            string mode = args.Count > 0 ? args[0].ToLowerInvariant() : "front";
            ChamberDebugCamera.Set(mode);
            Debug.Log($"[Chamber cam] {mode}");
        }

        [ConCommand(commandName = "chamber_cam_dist", flags = ConVarFlags.None,
            helpText = "Distance of chamber_cam in metres")]
        static void CmdCamDist(ConCommandArgs args)
        {
            // Parsing uses the invariant culture so "3.5" reads the same in every locale; 50 is
            // clamped to 20, 0.2 becomes 1, and text that does not parse leaves Distance
            // unchanged.
            if (args.Count > 0 && float.TryParse(args[0], System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out float d))
                ChamberDebugCamera.Distance = Mathf.Clamp(d, 1f, 20f);
        }
    }

    // Debug camera that looks at the local survivor from the front, side or back;
    // chamber_cam front|side|back|off.
    sealed class ChamberDebugCamera : MonoBehaviour
    {
        /// <summary>
        /// There is at most one camera; "off" destroys it and the next mode creates a new one.
        /// </summary>
        static ChamberDebugCamera _instance;
        UnityEngine.Camera _cam;
        float _yaw;
        public static float Distance = 3.5f;

        public static void Set(string mode)
        {
            if (mode == "off")
            {
                if (_instance) UnityEngine.Object.Destroy(_instance.gameObject);
                return;
            }
            if (!_instance)
            {
                var go = new GameObject("ChamberDebugCamera");
                UnityEngine.Object.DontDestroyOnLoad(go);
                _instance = go.AddComponent<ChamberDebugCamera>();
                _instance._cam = go.AddComponent<UnityEngine.Camera>();
                _instance._cam.depth = 100f; // above the game's main camera
                _instance._cam.fieldOfView = 50f;
                _instance._cam.nearClipPlane = 0.05f;
            }
            // The yaw turns the offset around the up axis from the model's forward: side is 90°,
            // back is 180°.
            _instance._yaw = mode == "side" ? 90f : mode == "back" ? 180f : 0f;
        }

        void LateUpdate()
        {
            var user = LocalUserManager.GetFirstLocalUser();
            // With no local user, master or body, the camera keeps its last pose for that frame.
            var body = user?.cachedMaster ? user.cachedMaster.GetBody() : null;
            if (!body) return;
            // the model's forward flattened onto the ground, so pitch does not move the camera
            var model = body.modelLocator && body.modelLocator.modelTransform ? body.modelLocator.modelTransform : body.transform;
            Vector3 forward = Vector3.ProjectOnPlane(model.forward, Vector3.up).normalized;
            // A model facing straight up or down leaves almost nothing after projection, so world
            // forward is used instead.
            if (forward.sqrMagnitude < 0.01f) forward = Vector3.forward;
            Vector3 dir = Quaternion.AngleAxis(_yaw, Vector3.up) * forward;
            Vector3 target = body.corePosition;
            // With Distance 3.5 and yaw 0, the camera sits 3.5 m in front of corePosition and 0.3
            // m above it, and then looks back at that point.
            transform.position = target + dir * Distance + Vector3.up * 0.3f;
            transform.rotation = Quaternion.LookRotation(target - transform.position, Vector3.up);
        }
    }
}
