// Stand-in for R2API's ContentAddition and its content pack provider: collects what mods add and hands it to the game as one content pack.
using System;
using System.Collections;
using System.Collections.Generic;
using EntityStates;
using R2API.ContentManagement;
using RoR2;
using RoR2.ContentManagement;
using RoR2.Skills;
using UnityEngine;

namespace R2API
{
    public static class ContentAddition
    {
        internal static readonly List<GameObject> Bodies = new List<GameObject>();
        internal static readonly List<GameObject> Masters = new List<GameObject>();
        internal static readonly List<GameObject> Projectiles = new List<GameObject>();
        internal static readonly List<SurvivorDef> Survivors = new List<SurvivorDef>();
        internal static readonly List<BuffDef> Buffs = new List<BuffDef>();
        internal static readonly List<SkillDef> Skills = new List<SkillDef>();
        internal static readonly List<SkillFamily> Families = new List<SkillFamily>();
        internal static readonly List<Type> States = new List<Type>();
        internal static bool PackBuilt;

        static ContentAddition()
        {
            ContentManager.collectContentPackProviders += add => add(new R2APIContentPackProvider());
        }

        public static bool AddBody(GameObject bodyPrefab)
        {
            return bodyPrefab && bodyPrefab.GetComponent<CharacterBody>() && Add(Bodies, bodyPrefab);
        }

        public static bool AddMaster(GameObject masterPrefab)
        {
            return masterPrefab && masterPrefab.GetComponent<CharacterMaster>() && Add(Masters, masterPrefab);
        }

        public static bool AddProjectile(GameObject projectilePrefab)
        {
            return projectilePrefab && Add(Projectiles, projectilePrefab);
        }

        public static bool AddSurvivorDef(SurvivorDef survivorDef)
        {
            return survivorDef && Add(Survivors, survivorDef);
        }

        public static bool AddBuffDef(BuffDef buffDef)
        {
            return buffDef && Add(Buffs, buffDef);
        }

        public static bool AddSkillDef(SkillDef skillDef)
        {
            return skillDef && Add(Skills, skillDef);
        }

        public static bool AddSkillFamily(SkillFamily skillFamily)
        {
            return skillFamily && Add(Families, skillFamily);
        }

        public static SerializableEntityStateType AddEntityState(Type entityStateType, out bool wasAdded)
        {
            wasAdded = entityStateType != null && !entityStateType.IsAbstract
                && typeof(EntityState).IsAssignableFrom(entityStateType) && Add(States, entityStateType);
            return new SerializableEntityStateType(entityStateType);
        }

        private static bool Add<T>(List<T> list, T item)
        {
            if (PackBuilt || list.Contains(item))
                return false;
            list.Add(item);
            return true;
        }
    }
}

namespace R2API.ContentManagement
{
    public sealed class R2APIContentPackProvider : IContentPackProvider
    {
        public string identifier => "R2API";

        public IEnumerator LoadStaticContentAsync(LoadStaticContentAsyncArgs args)
        {
            args.ReportProgress(1f);
            yield break;
        }

        public IEnumerator GenerateContentPackAsync(GetContentPackAsyncArgs args)
        {
            ContentAddition.PackBuilt = true;
            ContentPack pack = args.output;
            pack.bodyPrefabs.Add(ContentAddition.Bodies.ToArray());
            pack.masterPrefabs.Add(ContentAddition.Masters.ToArray());
            pack.projectilePrefabs.Add(ContentAddition.Projectiles.ToArray());
            pack.survivorDefs.Add(ContentAddition.Survivors.ToArray());
            pack.buffDefs.Add(ContentAddition.Buffs.ToArray());
            pack.skillDefs.Add(ContentAddition.Skills.ToArray());
            pack.skillFamilies.Add(ContentAddition.Families.ToArray());
            pack.entityStateTypes.Add(ContentAddition.States.ToArray());
            args.ReportProgress(1f);
            yield break;
        }

        public IEnumerator FinalizeAsync(FinalizeAsyncArgs args)
        {
            args.ReportProgress(1f);
            yield break;
        }
    }
}
