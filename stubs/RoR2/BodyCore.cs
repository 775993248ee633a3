// Stand-in for the game's character body and master (RoR2): CharacterBody (stats, buffs, start event), CharacterMaster, PlayerCharacterMasterController.
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2
{
    public class CharacterBody : MonoBehaviour
    {
        private const float FootOffset = 1f;

        public string baseNameToken;
        public string subtitleNameToken;
        public Texture portraitIcon;
        public float baseMaxHealth = 110f;
        public float baseDamage = 12f;
        public float baseAttackSpeed = 1f;
        public float baseCrit = 1f;
        public float baseMoveSpeed = 7f;
        public Transform aimOriginTransform;
        public bool canAimWhileRunning;
        public bool isSprinting;
        public GameObject masterObject;

        public float maxHealth;
        public float damage;
        public float attackSpeed;
        public float crit;
        public float critMultiplier = 2f;
        public float moveSpeed;

        private bool statsDirty;
        private float aimTimer;
        private Dictionary<int, int> buffCounts;
        private List<TimedBuff> timedBuffs;

        private class TimedBuff
        {
            public int index;
            public float timer;
        }

        public static event Action<CharacterBody> onBodyStartGlobal;
        public event Action<CharacterBody> onRecalculateStats;

        public CharacterMaster master => masterObject ? masterObject.GetComponent<CharacterMaster>() : null;
        public HealthComponent healthComponent => GetComponent<HealthComponent>();
        public InputBankTest inputBank => GetComponent<InputBankTest>();
        public CharacterMotor characterMotor => GetComponent<CharacterMotor>();
        public CharacterDirection characterDirection => GetComponent<CharacterDirection>();
        public SkillLocator skillLocator => GetComponent<SkillLocator>();
        public TeamComponent teamComponent => GetComponent<TeamComponent>();
        public ModelLocator modelLocator => GetComponent<ModelLocator>();
        public bool isPlayerControlled => master && master.playerCharacterMasterController;
        // A solo host, or a game with no networking at all, has authority over every body.
        public bool hasEffectiveAuthority => NetworkServer.active || !NetworkClient.active;
        public Vector3 corePosition => transform.position;
        public Vector3 footPosition => transform.position + Vector3.down * FootOffset;
        public Vector3 aimOrigin => aimOriginTransform ? aimOriginTransform.position : corePosition;
        public bool shouldAim => aimTimer > 0f && (!isSprinting || canAimWhileRunning);

        private void Awake()
        {
            buffCounts = new Dictionary<int, int>();
            timedBuffs = new List<TimedBuff>();
            RecalculateStats();
        }

        private void Start()
        {
            RecalculateStats();
            onBodyStartGlobal?.Invoke(this);
        }

        public void MarkAllStatsDirty()
        {
            statsDirty = true;
        }

        /// <summary>
        /// Stats come only from base values, sprinting and the two slows here; the game's
        /// RecalculateStats also applies level growth, items and many other buffs.
        /// </summary>
        public void RecalculateStats()
        {
            statsDirty = false;
            maxHealth = baseMaxHealth;
            damage = baseDamage;
            attackSpeed = baseAttackSpeed;
            crit = baseCrit;
            float speed = baseMoveSpeed * (isSprinting ? 1.45f : 1f);
            if (HasBuff(RoR2Content.Buffs.Slow80)) speed *= 0.2f;
            else if (HasBuff(RoR2Content.Buffs.Slow50)) speed *= 0.5f;
            moveSpeed = speed;
            // Stock-granting items would set bonusStockFromBody here; the stand-in has none, so it stays as set.
            foreach (GenericSkill skill in GetComponents<GenericSkill>())
            {
                skill.cooldownScale = 1f;
                skill.flatCooldownReduction = 0f;
            }
            onRecalculateStats?.Invoke(this);
        }

        public void SetAimTimer(float duration)
        {
            aimTimer = Mathf.Max(aimTimer, duration);
        }

        /// <summary>
        /// Luck is not passed in here; the game's RollCrit gives the master to the roll so luck can
        /// change it.
        /// </summary>
        public bool RollCrit()
        {
            return Util.CheckRoll(crit);
        }

        public int GetBuffCount(BuffIndex buffIndex)
        {
            return buffCounts != null && buffCounts.TryGetValue((int)buffIndex, out int count) ? count : 0;
        }

        public int GetBuffCount(BuffDef buffDef)
        {
            return buffDef ? GetBuffCount(buffDef.buffIndex) : 0;
        }

        public bool HasBuff(BuffDef buffDef)
        {
            return GetBuffCount(buffDef) > 0;
        }

        /// <summary>
        /// Any peer can change buff counts here; in the game this is a server-only call whose
        /// counts are synchronized to clients.
        /// </summary>
        public void SetBuffCount(BuffIndex buffIndex, int newCount)
        {
            if (buffIndex == BuffIndex.None || buffCounts == null) return;
            buffCounts[(int)buffIndex] = Mathf.Max(0, newCount);
            statsDirty = true;
        }

        /// <summary>
        /// Private here, whereas the game's CharacterBody exposes AddBuff publicly.
        /// </summary>
        private void AddBuff(BuffDef buffDef)
        {
            if (!buffDef) return;
            int count = GetBuffCount(buffDef);
            SetBuffCount(buffDef.buffIndex, buffDef.canStack ? count + 1 : 1);
        }

        public void AddTimedBuff(BuffDef buffDef, float duration)
        {
            if (!buffDef || timedBuffs == null) return;
            int index = (int)buffDef.buffIndex;
            if (!buffDef.canStack)
            {
                TimedBuff existing = timedBuffs.Find(t => t.index == index);
                if (existing != null)
                {
                    existing.timer = Mathf.Max(existing.timer, duration);
                    return;
                }
            }
            timedBuffs.Add(new TimedBuff { index = index, timer = duration });
            AddBuff(buffDef);
        }

        private void FixedUpdate()
        {
            float dt = Time.fixedDeltaTime;
            aimTimer = Mathf.Max(0f, aimTimer - dt);
            if (timedBuffs != null)
            {
                for (int i = timedBuffs.Count - 1; i >= 0; i--)
                {
                    TimedBuff timed = timedBuffs[i];
                    timed.timer -= dt;
                    if (timed.timer > 0f) continue;
                    timedBuffs.RemoveAt(i);
                    SetBuffCount((BuffIndex)timed.index, GetBuffCount((BuffIndex)timed.index) - 1);
                }
            }
            if (statsDirty) RecalculateStats();
        }
    }

    public class CharacterMaster : MonoBehaviour
    {
        public GameObject bodyPrefab;
        public TeamIndex teamIndex = TeamIndex.Neutral;
        private GameObject bodyInstanceObject;

        public Inventory inventory => GetComponent<Inventory>();
        public PlayerCharacterMasterController playerCharacterMasterController => GetComponent<PlayerCharacterMasterController>();
        public CharacterBody GetBody()
        {
            return bodyInstanceObject ? bodyInstanceObject.GetComponent<CharacterBody>() : null;
        }

        /// <summary>
        /// The body is not network-spawned here; the game's SpawnBody is server-only and spawns the
        /// body with NetworkServer.
        /// </summary>
        public CharacterBody SpawnBody(Vector3 position, Quaternion rotation)
        {
            if (!bodyPrefab) return null;
            GameObject bodyObject = Instantiate(bodyPrefab, position, rotation);
            bodyObject.name = bodyPrefab.name;
            bodyInstanceObject = bodyObject;
            CharacterBody body = bodyObject.GetComponent<CharacterBody>();
            if (body) body.masterObject = gameObject;
            TeamComponent team = bodyObject.GetComponent<TeamComponent>();
            if (team) team.teamIndex = teamIndex;
            return body;
        }
    }

    public class PlayerCharacterMasterController : MonoBehaviour
    {
        public CharacterMaster master => GetComponent<CharacterMaster>();
        public CharacterBody body => master ? master.GetBody() : null;
    }
}
