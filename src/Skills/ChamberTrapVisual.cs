/*
 * Animates one trap's model each frame from the Phase and Target set on it. Awake finds the
 * rotator and eye children by name, stores their rest pose and the base scale, and adds a point
 * light under the eye. Update grows the model with its age and picks a yaw by phase: a spin while
 * arming, a turn toward the target while acquiring, and a scan otherwise. It applies that yaw
 * about the parent's up axis and scales the eye through EyePulse, with a flag that is set only
 * while acquiring.
 */
using UnityEngine;

namespace ChamberMod.Skills
{
    public sealed class ChamberTrapVisual : MonoBehaviour
    {
        public TrapLogic.Phase Phase;
        public Vector3? Target;
        private Transform _rotator;
        private Transform _eye;
        private Quaternion _rotatorRest;
        private Vector3 _eyeRest;
        private Vector3 _scale;
        private float _age;
        private float _yaw;
        private float _scanTime;

        private void Awake()
        {
            foreach (Transform t in GetComponentsInChildren<Transform>(true))
            {
                if (t.name == "TrapRotator") _rotator = t;
                else if (t.name == "TrapEye") _eye = t;
            }
            _scale = transform.localScale;
            if (_rotator) _rotatorRest = _rotator.localRotation;
            if (_eye)
            {
                _eyeRest = _eye.localScale;
                GameObject glow = new GameObject("TrapEyeLight");
                glow.transform.SetParent(_eye, false);
                Light light = glow.AddComponent<Light>();
                light.type = LightType.Point;
                light.color = new Color(0.75f, 0.35f, 1.00f);
                light.range = 2.5f;
                light.intensity = 3f;
                light.shadows = LightShadows.None;
            }
            // Starts the model at the zero-age deploy scale rather than at full size.
            transform.localScale = _scale * TrapAnim.DeployScale(0f);
        }

        private void Update()
        {
            float dt = Time.deltaTime;
            _age += dt;

            transform.localScale = _scale * TrapAnim.DeployScale(_age);

            switch (Phase)
            {
                case TrapLogic.Phase.Arming:
                    _yaw += TrapAnim.ArmingSpinSpeed(_age, ChamberKit.TrapArmTime) * dt;
                    // The scan restarts from its beginning whenever the trap is arming again.
                    _scanTime = 0f;
                    break;
                case TrapLogic.Phase.Acquiring:
                    if (Target.HasValue && _rotator && _rotator.parent)
                    {
                        // World yaw around world up, measured in the rotator's parent frame.
                        Transform parent = _rotator.parent;
                        Vector3 axis = parent.InverseTransformDirection(Vector3.up);
                        Vector3 toTarget = Vector3.ProjectOnPlane(parent.InverseTransformPoint(Target.Value), axis);
                        // Yaw is measured from the parent's local left around the up axis, and
                        // TurnTowards caps the change at 540 degrees per second.
                        float want = Vector3.SignedAngle(Vector3.left, toTarget, axis);
                        _yaw = TrapAnim.TurnTowards(_yaw, want, 540f * dt);
                    }
                    break;
                default:
                    _scanTime += dt;
                    _yaw = TrapAnim.TurnTowards(_yaw, TrapAnim.ScanYaw(_scanTime), 180f * dt);
                    break;
            }

            if (_rotator)
            {
                Vector3 axis = _rotator.parent ? _rotator.parent.InverseTransformDirection(Vector3.up) : Vector3.up;
                // The yaw is applied on top of the stored rest rotation, so a yaw of zero leaves
                // the rotator as authored.
                _rotator.localRotation = Quaternion.AngleAxis(_yaw, axis) * _rotatorRest;
            }
            if (_eye)
            {
                bool tracking = Phase == TrapLogic.Phase.Acquiring;
                _eye.localScale = _eyeRest * TrapAnim.EyePulse(tracking, _age);
            }
        }
    }
}
