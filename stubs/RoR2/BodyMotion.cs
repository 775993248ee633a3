// Stand-in for the game's movement and input (RoR2): CharacterMotor (walk, gravity, ground), CharacterDirection, InputBankTest.
using UnityEngine;

namespace RoR2
{
    public class CharacterMotor : MonoBehaviour
    {
        private const float Gravity = 30f;

        public Vector3 velocity;
        public Vector3 moveDirection;
        public bool isGrounded;

        private void FixedUpdate()
        {
            float dt = Time.fixedDeltaTime;
            CharacterBody body = GetComponent<CharacterBody>();
            float speed = body ? body.moveSpeed : 7f;
            float footOffset = body ? transform.position.y - body.footPosition.y : 1f;
            Vector3 move = new Vector3(moveDirection.x, 0f, moveDirection.z);
            if (move.sqrMagnitude > 1f) move.Normalize();
            // Horizontal velocity is set outright to the clamped moveDirection times moveSpeed,
            // and only a downward ray is cast, so walls never block the body; the game's motor
            // eases toward that speed by the body's acceleration and collides with level geometry
            // as it moves.
            velocity.x = move.x * speed;
            velocity.z = move.z * speed;
            Vector3 position = transform.position + new Vector3(velocity.x, 0f, velocity.z) * dt;
            float fall = velocity.y < 0f ? -velocity.y * dt : 0f;
            if (velocity.y <= 0f && Physics.Raycast(position + Vector3.up * 0.5f, Vector3.down, out RaycastHit ground,
                    footOffset + 0.55f + fall, LayerIndex.world.mask, QueryTriggerInteraction.Ignore))
            {
                position.y = ground.point.y + footOffset;
                velocity.y = 0f;
                isGrounded = true;
            }
            else
            {
                position.y += velocity.y * dt;
                velocity.y -= Gravity * dt;
                isGrounded = false;
            }
            transform.position = position;
        }
    }

    public class CharacterDirection : MonoBehaviour
    {
        public Transform targetTransform;
        public Animator modelAnimator;
        public Transform overrideAnimatorForwardTransform;
        public bool driveFromRootRotation;
        public float turnSpeed = 720f;
        public Vector3 moveVector;
        public float yaw;

        public Vector3 forward => Quaternion.Euler(0f, yaw, 0f) * Vector3.forward;

        private void Awake()
        {
            yaw = transform.eulerAngles.y;
        }

        private void Update()
        {
            Vector3 flat = new Vector3(moveVector.x, 0f, moveVector.z);
            if (flat.sqrMagnitude > 1e-6f)
            {
                float target = Mathf.Atan2(flat.x, flat.z) * Mathf.Rad2Deg;
                yaw = Mathf.MoveTowardsAngle(yaw, target, turnSpeed * Time.deltaTime);
            }
            if (targetTransform) targetTransform.rotation = Quaternion.Euler(0f, yaw, 0f);
        }
    }

    public class InputBankTest : MonoBehaviour
    {
        public struct ButtonState
        {
            public bool down;
            public bool wasDown;

            public bool justPressed => down && !wasDown;

            public void PushState(bool newState)
            {
                wasDown = down;
                down = newState;
            }
        }

        public ButtonState skill1;
        public ButtonState skill2;
        public ButtonState skill3;
        public ButtonState skill4;
        public ButtonState sprint;
        public Vector3 moveVector;
        private Vector3 _aimDirection = Vector3.forward;

        public Vector3 aimDirection
        {
            get { return _aimDirection; }
            set { _aimDirection = value.sqrMagnitude > 1e-12f ? value.normalized : Vector3.forward; }
        }

        public Vector3 aimOrigin
        {
            get
            {
                CharacterBody body = GetComponent<CharacterBody>();
                return body ? body.aimOrigin : transform.position;
            }
        }

        public Ray GetAimRay()
        {
            return new Ray(aimOrigin, aimDirection);
        }

        private void Awake()
        {
            aimDirection = transform.forward;
        }

        // A press lasts one frame: after each frame the held state carries over, so justPressed ends while down stays.
        private void LateUpdate()
        {
            skill1.PushState(skill1.down);
            skill2.PushState(skill2.down);
            skill3.PushState(skill3.down);
            skill4.PushState(skill4.down);
            sprint.PushState(sprint.down);
        }
    }
}
