// Stand-in for the game's projectiles (RoR2.Projectile): ProjectileManager, FireProjectileInfo, ProjectileController, ProjectileDamage, ProjectileSimple.
using UnityEngine;

namespace RoR2.Projectile
{
    public struct FireProjectileInfo
    {
        public GameObject projectilePrefab;
        public Vector3 position;
        public Quaternion rotation;
        public GameObject owner;
        public float damage;
        public float force;
        public bool crit;
        public DamageTypeCombo? damageTypeOverride;
    }

    public class ProjectileManager : MonoBehaviour
    {
        public static ProjectileManager instance { get; private set; }

        private void OnEnable()
        {
            instance = this;
        }

        private void OnDisable()
        {
            if (instance == this) instance = null;
        }

        /// <summary>
        /// Only instantiates the prefab locally. The game's ProjectileManager spawns the projectile
        /// on the server over the network.
        /// </summary>
        public GameObject FireProjectile(FireProjectileInfo fireProjectileInfo)
        {
            if (!fireProjectileInfo.projectilePrefab) return null;
            GameObject projectile = Instantiate(fireProjectileInfo.projectilePrefab, fireProjectileInfo.position, fireProjectileInfo.rotation);
            ProjectileController controller = projectile.GetComponent<ProjectileController>();
            if (controller)
            {
                controller.owner = fireProjectileInfo.owner;
                CharacterBody ownerBody = fireProjectileInfo.owner ? fireProjectileInfo.owner.GetComponent<CharacterBody>() : null;
                controller.teamIndex = ownerBody && ownerBody.teamComponent ? ownerBody.teamComponent.teamIndex : TeamIndex.None;
            }
            ProjectileDamage damage = projectile.GetComponent<ProjectileDamage>();
            if (damage)
            {
                damage.damage = fireProjectileInfo.damage;
                damage.force = fireProjectileInfo.force;
                damage.crit = fireProjectileInfo.crit;
                if (fireProjectileInfo.damageTypeOverride.HasValue) damage.damageType = fireProjectileInfo.damageTypeOverride.Value;
            }
            return projectile;
        }
    }

    public class ProjectileController : MonoBehaviour
    {
        public GameObject owner;
        public TeamIndex teamIndex = TeamIndex.None;
        public float procCoefficient = 1f;
    }

    public class ProjectileDamage : MonoBehaviour
    {
        public float damage;
        public float force;
        public bool crit;
        public DamageTypeCombo damageType;
    }

    // Flies along its forward with gravity until it meets world geometry, where it sticks.
    public class ProjectileSimple : MonoBehaviour
    {
        public float desiredForwardSpeed = 20f;
        public float gravity = 20f;
        public bool stuck;
        private Vector3 velocity;
        private bool launched;

        /// <summary>
        /// Moves the transform with its own raycast, with no Rigidbody and no lifetime, so a
        /// projectile stays until something else destroys it. The game's ProjectileSimple drives a
        /// Rigidbody and destroys the projectile when its lifetime ends.
        /// </summary>
        private void FixedUpdate()
        {
            if (stuck) return;
            if (!launched)
            {
                launched = true;
                velocity = transform.forward * desiredForwardSpeed;
            }
            float dt = Time.fixedDeltaTime;
            velocity += Vector3.down * gravity * dt;
            Vector3 step = velocity * dt;
            if (Physics.Raycast(transform.position, step.normalized, out RaycastHit hit, step.magnitude, LayerIndex.world.mask, QueryTriggerInteraction.Ignore))
            {
                transform.position = hit.point;
                stuck = true;
                return;
            }
            transform.position += step;
        }
    }
}
