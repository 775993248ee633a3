// Stand-in for the game's content loading (RoR2.ContentManagement): content pack providers, their three async stages and the packs they fill.
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace RoR2.ContentManagement
{
    public interface IContentPackProvider
    {
        string identifier { get; }
        IEnumerator LoadStaticContentAsync(LoadStaticContentAsyncArgs args);
        IEnumerator GenerateContentPackAsync(GetContentPackAsyncArgs args);
        IEnumerator FinalizeAsync(FinalizeAsyncArgs args);
    }

    public abstract class ContentLoadArgsBase
    {
        public float progress { get; private set; }

        public void ReportProgress(float value)
        {
            progress = Mathf.Clamp01(value);
        }
    }

    public class LoadStaticContentAsyncArgs : ContentLoadArgsBase
    {
    }

    public class GetContentPackAsyncArgs : ContentLoadArgsBase
    {
        public ContentPack output;
    }

    public class FinalizeAsyncArgs : ContentLoadArgsBase
    {
    }

    public class NamedAssetCollection<T> : IEnumerable<T>
    {
        readonly List<T> _items = new List<T>();

        public void Add(T[] items)
        {
            if (items == null) return;
            foreach (var item in items)
            {
                if (item != null && !_items.Contains(item)) _items.Add(item);
            }
        }

        public T[] ToArray() => _items.ToArray();

        public IEnumerator<T> GetEnumerator() => _items.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => _items.GetEnumerator();
    }

    public class ContentPack
    {
        public string identifier;
        public NamedAssetCollection<GameObject> bodyPrefabs = new NamedAssetCollection<GameObject>();
        public NamedAssetCollection<GameObject> masterPrefabs = new NamedAssetCollection<GameObject>();
        public NamedAssetCollection<GameObject> projectilePrefabs = new NamedAssetCollection<GameObject>();
        public NamedAssetCollection<SurvivorDef> survivorDefs = new NamedAssetCollection<SurvivorDef>();
        public NamedAssetCollection<RoR2.Skills.SkillDef> skillDefs = new NamedAssetCollection<RoR2.Skills.SkillDef>();
        public NamedAssetCollection<RoR2.Skills.SkillFamily> skillFamilies = new NamedAssetCollection<RoR2.Skills.SkillFamily>();
        public NamedAssetCollection<Type> entityStateTypes = new NamedAssetCollection<Type>();
        public NamedAssetCollection<BuffDef> buffDefs = new NamedAssetCollection<BuffDef>();
        public NamedAssetCollection<ItemDef> itemDefs = new NamedAssetCollection<ItemDef>();

        public static void Copy(ContentPack src, ContentPack dest)
        {
            dest.bodyPrefabs.Add(src.bodyPrefabs.ToArray());
            dest.masterPrefabs.Add(src.masterPrefabs.ToArray());
            dest.projectilePrefabs.Add(src.projectilePrefabs.ToArray());
            dest.survivorDefs.Add(src.survivorDefs.ToArray());
            dest.skillDefs.Add(src.skillDefs.ToArray());
            dest.skillFamilies.Add(src.skillFamilies.ToArray());
            dest.entityStateTypes.Add(src.entityStateTypes.ToArray());
            dest.buffDefs.Add(src.buffDefs.ToArray());
            dest.itemDefs.Add(src.itemDefs.ToArray());
        }
    }

    public static class ContentManager
    {
        public delegate void AddContentPackProviderDelegate(IContentPackProvider contentPackProvider);

        public static event Action<AddContentPackProviderDelegate> collectContentPackProviders;

        // Collects the providers (the game's own first), runs each one's three stages to the end
        // and returns the packs they generated.
        public static IReadOnlyList<ContentPack> LoadContentPacks(IContentPackProvider baseGame)
        {
            var providers = new List<IContentPackProvider> { baseGame };
            collectContentPackProviders?.Invoke(provider =>
            {
                if (provider != null) providers.Add(provider);
            });
            foreach (var provider in providers)
            {
                var args = new LoadStaticContentAsyncArgs();
                Run(provider, "LoadStaticContentAsync", () => provider.LoadStaticContentAsync(args));
            }
            var loaded = new List<ContentPack>();
            foreach (var provider in providers)
            {
                var args = new GetContentPackAsyncArgs { output = new ContentPack { identifier = provider.identifier } };
                Run(provider, "GenerateContentPackAsync", () => provider.GenerateContentPackAsync(args));
                loaded.Add(args.output);
            }
            foreach (var provider in providers)
            {
                var args = new FinalizeAsyncArgs();
                Run(provider, "FinalizeAsync", () => provider.FinalizeAsync(args));
            }
            return loaded;
        }

        /// <summary>
        /// Unlike the game, which loads content over several frames, this stub drives each stage to
        /// its end within the one call. A yielded IEnumerator is run to its end before its parent
        /// goes on, and any other yielded value is passed over. An exception is logged, and the
        /// remaining stages and providers still run.
        /// </summary>
        static void Run(IContentPackProvider provider, string stage, Func<IEnumerator> start)
        {
            try
            {
                var stack = new Stack<IEnumerator>();
                var root = start();
                if (root != null) stack.Push(root);
                int steps = 0;
                while (stack.Count > 0)
                {
                    if (++steps > 1000000) throw new InvalidOperationException("stage never finished");
                    var top = stack.Peek();
                    if (!top.MoveNext()) stack.Pop();
                    else if (top.Current is IEnumerator nested) stack.Push(nested);
                }
            }
            catch (Exception e)
            {
                Debug.LogError($"Content pack provider {provider.identifier} failed in {stage}: {e}");
            }
        }
    }
}
