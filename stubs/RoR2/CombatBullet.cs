// Stand-in for the game's hitscan attack and small helpers (RoR2): BulletAttack, EffectManager/EffectData, Util.
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2
{
    public class BulletAttack
    {
        public enum FalloffModel
        {
            None,
            DefaultBullet
        }

        public struct BulletHit
        {
            public Vector3 direction;
            public Vector3 point;
            public Vector3 surfaceNormal;
            public float distance;
            public Collider collider;
            public HurtBox hitHurtBox;
            public HurtBox.DamageModifier damageModifier;
            public bool isSniperHit;
        }

        public delegate void ModifyOutgoingDamageCallback(BulletAttack bulletAttack, ref BulletHit hitInfo, DamageInfo damageInfo);

        public GameObject owner;
        public GameObject weapon;
        public Vector3 origin;
        public Vector3 aimVector;
        public float minSpread;
        public float maxSpread;
        public uint bulletCount = 1;
        public float damage = 1f;
        public float procCoefficient = 1f;
        public float force;
        public float maxDistance = 200f;
        public bool isCrit;
        public bool sniper;
        public FalloffModel falloffModel = FalloffModel.DefaultBullet;
        public LayerMask hitMask = LayerIndex.world.mask | LayerIndex.entityPrecise.mask;
        public LayerMask stopperMask = LayerIndex.world.mask | LayerIndex.entityPrecise.mask;
        public DamageTypeCombo damageType;
        public DamageColorIndex damageColorIndex;
        public string muzzleName = "";
        public GameObject tracerEffectPrefab;
        public GameObject hitEffectPrefab;
        public ModifyOutgoingDamageCallback modifyOutgoingDamageCallback;

        private static float CalcFalloffFactor(FalloffModel falloffModel, float distance)
        {
            switch (falloffModel)
            {
                case FalloffModel.DefaultBullet:
                    return Mathf.Lerp(1f, 0.5f, Mathf.InverseLerp(25f, 60f, distance));
                default:
                    return 1f;
            }
        }

        public void Fire()
        {
            for (int i = 0; i < bulletCount; i++)
                FireSingle(SpreadDirection(aimVector.normalized));
        }

        private Vector3 SpreadDirection(Vector3 forward)
        {
            if (maxSpread <= 0f) return forward;
            Vector3 side = Vector3.Cross(Vector3.up, forward);
            side = side.sqrMagnitude > 1e-6f ? side.normalized : Vector3.right;
            Vector3 axis = Quaternion.AngleAxis(Random.Range(0f, 360f), forward) * side;
            return Quaternion.AngleAxis(Random.Range(minSpread, maxSpread), axis) * forward;
        }

        private void FireSingle(Vector3 direction)
        {
            CharacterBody ownerBody = owner ? owner.GetComponent<CharacterBody>() : null;
            TeamIndex ownerTeam = ownerBody && ownerBody.teamComponent ? ownerBody.teamComponent.teamIndex : TeamIndex.None;
            RaycastHit[] raw = Physics.RaycastAll(origin, direction, maxDistance, hitMask, QueryTriggerInteraction.Collide);
            List<BulletHit> hits = new List<BulletHit>();
            Dictionary<HealthComponent, int> byEntity = new Dictionary<HealthComponent, int>();
            foreach (RaycastHit rh in raw)
            {
                HurtBox hurtBox = rh.collider ? rh.collider.GetComponent<HurtBox>() : null;
                BulletHit hit = new BulletHit
                {
                    direction = direction,
                    point = rh.point,
                    surfaceNormal = rh.normal,
                    distance = rh.distance,
                    collider = rh.collider,
                    hitHurtBox = hurtBox,
                    damageModifier = hurtBox ? hurtBox.damageModifier : HurtBox.DamageModifier.Normal,
                    isSniperHit = sniper && hurtBox && hurtBox.isSniperTarget
                };
                if (hurtBox && hurtBox.healthComponent)
                {
                    HealthComponent hc = hurtBox.healthComponent;
                    if (ownerBody && hc.gameObject == ownerBody.gameObject) continue;
                    // One hit per entity: the nearest box, or a weak point the ray also crosses when sniping.
                    if (byEntity.TryGetValue(hc, out int index))
                    {
                        BulletHit kept = hits[index];
                        float nearest = Mathf.Min(kept.distance, hit.distance);
                        if ((hit.isSniperHit && !kept.isSniperHit) || (!kept.isSniperHit && hit.distance < kept.distance)) kept = hit;
                        kept.distance = nearest;
                        hits[index] = kept;
                        continue;
                    }
                    byEntity[hc] = hits.Count;
                }
                hits.Add(hit);
            }
            hits.Sort((x, y) => x.distance.CompareTo(y.distance));
            Vector3 end = origin + direction * maxDistance;
            for (int i = 0; i < hits.Count; i++)
            {
                BulletHit hit = hits[i];
                HurtBox hurtBox = hit.hitHurtBox;
                HealthComponent victim = hurtBox ? hurtBox.healthComponent : null;
                bool enemy = victim && victim.alive && (!victim.body || !victim.body.teamComponent || ownerTeam == TeamIndex.None ||
                    victim.body.teamComponent.teamIndex != ownerTeam);
                if (hurtBox && !enemy) continue;
                if (enemy) DealDamage(ref hit, victim);
                if (hitEffectPrefab) EffectManager.SimpleImpactEffect(hitEffectPrefab, hit.point, hit.surfaceNormal, true);
                int layer = hit.collider ? hit.collider.gameObject.layer : 0;
                if ((stopperMask.value & (1 << layer)) != 0)
                {
                    end = hit.point;
                    break;
                }
            }
            if (tracerEffectPrefab)
                EffectManager.SpawnEffect(tracerEffectPrefab, new EffectData { origin = end, start = origin }, true);
        }

        private void DealDamage(ref BulletHit hit, HealthComponent victim)
        {
            DamageInfo damageInfo = new DamageInfo
            {
                attacker = owner,
                inflictor = weapon ? weapon : owner,
                damage = damage * CalcFalloffFactor(falloffModel, hit.distance),
                crit = isCrit || hit.isSniperHit,
                procCoefficient = procCoefficient,
                position = hit.point,
                force = hit.direction * force,
                damageColorIndex = hit.isSniperHit ? DamageColorIndex.Sniper : damageColorIndex,
                damageType = damageType
            };
            modifyOutgoingDamageCallback?.Invoke(this, ref hit, damageInfo);
            if (!NetworkServer.active && NetworkClient.active) return;
            victim.TakeDamage(damageInfo);
            GlobalEventManager.instance.OnHitEnemy(damageInfo, victim.gameObject);
            GlobalEventManager.instance.OnHitAll(damageInfo, victim.gameObject);
        }
    }

    public class EffectData
    {
        public Vector3 origin;
        public Vector3 start;
        public Quaternion rotation = Quaternion.identity;
    }

    public static class EffectManager
    {
        public static void SpawnEffect(GameObject effectPrefab, EffectData effectData, bool transmit)
        {
            if (!effectPrefab || effectData == null) return;
            // The transmit flag is ignored and the EffectData is not handed to the spawned object,
            // so a tracer gets no start point; in the game the data goes to the effect's
            // EffectComponent and a transmitted effect is also sent over the network.
            Object.Instantiate(effectPrefab, effectData.origin, effectData.rotation);
        }

        public static void SimpleEffect(GameObject effectPrefab, Vector3 position, Quaternion rotation, bool transmit)
        {
            SpawnEffect(effectPrefab, new EffectData { origin = position, rotation = rotation }, transmit);
        }

        public static void SimpleImpactEffect(GameObject effectPrefab, Vector3 hitPos, Vector3 normal, bool transmit)
        {
            SpawnEffect(effectPrefab, new EffectData { origin = hitPos, rotation = normal == Vector3.zero ? Quaternion.identity : Quaternion.LookRotation(normal) }, transmit);
        }

        public static void SimpleMuzzleFlash(GameObject effectPrefab, GameObject obj, string muzzleName, bool transmit)
        {
            if (!effectPrefab || !obj) return;
            ModelLocator locator = obj.GetComponent<ModelLocator>();
            ChildLocator children = locator && locator.modelTransform ? locator.modelTransform.GetComponent<ChildLocator>() : null;
            Transform muzzle = children ? children.FindChild(muzzleName) : null;
            Transform at = muzzle ? muzzle : obj.transform;
            SimpleEffect(effectPrefab, at.position, at.rotation, transmit);
        }
    }

    public static class Util
    {
        public static uint PlaySound(string soundString, GameObject gameObject)
        {
            // The game hands this to its sound engine, which the stand-in does not have.
            return 0u;
        }

        public static Quaternion QuaternionSafeLookRotation(Vector3 forward)
        {
            return forward.sqrMagnitude > 1e-12f ? Quaternion.LookRotation(forward) : Quaternion.identity;
        }

        public static Quaternion QuaternionSafeLookRotation(Vector3 forward, Vector3 upwards)
        {
            return forward.sqrMagnitude > 1e-12f ? Quaternion.LookRotation(forward, upwards) : Quaternion.identity;
        }

        public static bool CheckRoll(float percentChance)
        {
            return percentChance > 0f && Random.Range(0f, 100f) < percentChance;
        }

        public static GameObject FindNetworkObject(NetworkInstanceId networkInstanceId)
        {
            if (networkInstanceId.IsEmpty()) return null;
            foreach (NetworkIdentity identity in Object.FindObjectsOfType<NetworkIdentity>())
                if (identity && identity.netId == networkInstanceId) return identity.gameObject;
            return null;
        }
    }
}
