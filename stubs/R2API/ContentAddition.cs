// Stand-in for R2API's ContentAddition and its content pack provider: collects what mods add and hands it to the game as one content pack.
using System;
using System.Collections;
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
        /// <summary>
        /// Every mod's additions go into this one shared pack here, while R2API builds a separate
        /// content pack for each mod that adds content.
        /// </summary>
        internal static readonly ContentPack Pack = new ContentPack();
        internal static bool PackBuilt;

        static ContentAddition()
        {
            ContentManager.collectContentPackProviders += add => add(new R2APIContentPackProvider());
        }

        public static bool AddBody(GameObject bodyPrefab)
        {
            return bodyPrefab && bodyPrefab.GetComponent<CharacterBody>() && Add(Pack.bodyPrefabs, bodyPrefab);
        }

        public static bool AddMaster(GameObject masterPrefab)
        {
            return masterPrefab && masterPrefab.GetComponent<CharacterMaster>() && Add(Pack.masterPrefabs, masterPrefab);
        }

        public static bool AddProjectile(GameObject projectilePrefab)
        {
            return projectilePrefab && Add(Pack.projectilePrefabs, projectilePrefab);
        }

        public static bool AddSurvivorDef(SurvivorDef survivorDef)
        {
            return survivorDef && Add(Pack.survivorDefs, survivorDef);
        }

        public static bool AddBuffDef(BuffDef buffDef)
        {
            return buffDef && Add(Pack.buffDefs, buffDef);
        }

        public static bool AddSkillDef(SkillDef skillDef)
        {
            return skillDef && Add(Pack.skillDefs, skillDef);
        }

        public static bool AddSkillFamily(SkillFamily skillFamily)
        {
            return skillFamily && Add(Pack.skillFamilies, skillFamily);
        }

        public static SerializableEntityStateType AddEntityState(Type entityStateType, out bool wasAdded)
        {
            wasAdded = entityStateType != null && !entityStateType.IsAbstract
                && typeof(EntityState).IsAssignableFrom(entityStateType) && Add(Pack.entityStateTypes, entityStateType);
            return new SerializableEntityStateType(entityStateType);
        }

        private static bool Add<T>(NamedAssetCollection<T> collection, T item)
        {
            if (PackBuilt || Array.IndexOf(collection.ToArray(), item) >= 0)
                return false;
            collection.Add(new[] { item });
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
            ContentPack.Copy(ContentAddition.Pack, args.output);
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
