// Stand-in for the game's start-up (RoR2): the console, the content load that builds the catalogs, the language folders, the post-processing scan for its effect types, RoR2Application.onLoad, and the HUD of a run.
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using RoR2.ContentManagement;
using RoR2.UI;
using UnityEngine;
using UnityEngine.Rendering.PostProcessing;
using UnityEngine.UI;

namespace RoR2
{
    public class RoR2Application
    {
        public static System.Action onLoad;
    }

    public static partial class GameHost
    {
        // The game's own content: the Commando templates and the slow debuff.
        sealed class BaseGameContent : IContentPackProvider
        {
            public string identifier => "RoR2.BaseContent";

            public IEnumerator LoadStaticContentAsync(LoadStaticContentAsyncArgs args)
            {
                args.ReportProgress(1f);
                yield break;
            }

            public IEnumerator GenerateContentPackAsync(GetContentPackAsyncArgs args)
            {
                // Only Commando's body and master and the Slow80 buff go into this pack, so the
                // counts that LoadGame logs stay small; the game's base content registers every
                // survivor, item and buff.
                args.output.bodyPrefabs.Add(new[] { LegacyResourcesAPI.Load<GameObject>("Prefabs/CharacterBodies/CommandoBody") });
                args.output.masterPrefabs.Add(new[] { LegacyResourcesAPI.Load<GameObject>("Prefabs/CharacterMasters/CommandoMaster") });
                args.output.buffDefs.Add(new[] { RoR2Content.Buffs.Slow80 });
                args.ReportProgress(1f);
                yield break;
            }

            public IEnumerator FinalizeAsync(FinalizeAsyncArgs args)
            {
                args.ReportProgress(1f);
                yield break;
            }
        }

        public static void LoadGame()
        {
            if (!Console.instance)
            {
                var consoleObject = new GameObject("Console");
                Object.DontDestroyOnLoad(consoleObject);
                consoleObject.AddComponent<Console>();
            }
            Console.instance.Load();
            var packs = ContentManager.LoadContentPacks(new BaseGameContent());
            BuildCatalogs(packs);
            Language.CollectLanguages();
            // The post-processing stack looks through every loaded type for its effect settings.
            System.Type[] types = RuntimeUtilities.GetAllAssemblyTypes().ToArray();
            int effects = types.Count(t => t.IsSubclassOf(typeof(PostProcessEffectSettings)) && !t.IsAbstract);
            Debug.Log($"Post-processing: {types.Length} loaded types scanned, {effects} effect types");
            Debug.Log($"Game loaded: {packs.Count} content packs, {BodyCatalog.bodyCount} bodies, {SurvivorCatalog.survivorCount} survivors, {ItemCatalog.itemCount} items");
            RoR2Application.onLoad?.Invoke();
        }

        static void BuildCatalogs(IReadOnlyList<ContentPack> packs)
        {
            var bodies = new List<GameObject>();
            var masters = new List<GameObject>();
            var survivors = new List<SurvivorDef>();
            var buffs = new List<BuffDef>();
            var items = new List<ItemDef>();
            foreach (var pack in packs)
            {
                bodies.AddRange(pack.bodyPrefabs);
                masters.AddRange(pack.masterPrefabs);
                survivors.AddRange(pack.survivorDefs);
                buffs.AddRange(pack.buffDefs);
                items.AddRange(pack.itemDefs);
            }
            BodyCatalog.SetBodyPrefabs(bodies.ToArray());
            MasterCatalog.SetMasterPrefabs(masters.ToArray());
            SurvivorCatalog.SetSurvivorDefs(survivors.ToArray());
            BuffCatalog.SetBuffDefs(buffs.ToArray());
            ItemCatalog.SetItemDefs(items.ToArray());
        }

        // Four skill icons along the bottom right of the screen, first slot leftmost.
        public static HUD CreateHud(CharacterMaster player)
        {
            var root = new GameObject("HUD", typeof(RectTransform));
            var hud = root.AddComponent<HUD>();
            hud.targetMaster = player;
            hud.skillIcons = new SkillIcon[4];
            for (int i = 0; i < 4; i++)
            {
                var slot = new GameObject($"Skill{i + 1}Root", typeof(RectTransform), typeof(Image));
                var rect = (RectTransform)slot.transform;
                rect.SetParent(root.transform, false);
                rect.anchorMin = rect.anchorMax = rect.pivot = new Vector2(1f, 0f);
                rect.sizeDelta = new Vector2(64f, 64f);
                rect.anchoredPosition = new Vector2(-20f - (3 - i) * 72f, 20f);
                var icon = slot.AddComponent<SkillIcon>();
                icon.iconImage = slot.GetComponent<Image>();
                var stock = new GameObject("StockText", typeof(RectTransform));
                ((RectTransform)stock.transform).SetParent(rect, false);
                icon.stockText = stock.AddComponent<HGTextMeshProUGUI>();
                hud.skillIcons[i] = icon;
            }
            hud.BindSkills();
            return hud;
        }
    }
}
