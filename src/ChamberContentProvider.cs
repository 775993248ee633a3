/*
 * Loads the survivor's Unity AssetBundle during the game's static content load and passes its
 * assets to callbacks supplied by the caller. LoadStaticContentAsync chooses the bundle path,
 * opens the bundle, and loads and checks the ChamberModel prefab. It then fills the static
 * LobbyController and Vfx fields and calls onModelLoaded and, if set, onKitPrefabLoaded. Reported
 * progress runs from 0 to 0.45 while the bundle opens, from 0.45 to 0.9 while the prefab loads,
 * and then jumps to 1. Each failure is logged and ends the step with progress 1 instead of
 * throwing, so the game's own content load carries on. The other two provider steps add nothing to
 * the content pack.
 */
using System;
using System.Collections;
using System.IO;
using BepInEx.Logging;
using RoR2;
using RoR2.ContentManagement;
using UnityEngine;

namespace ChamberMod
{
    sealed class ChamberContentProvider : IContentPackProvider
    {
        readonly ManualLogSource logger;
        readonly string bundlePath;
        readonly Action<GameObject> onModelLoaded;
        readonly Action<string, GameObject> onKitPrefabLoaded;
        /// <summary>
        /// The open bundle stays referenced here so that LoadAsset can be called on it after the
        /// prefab has loaded.
        /// </summary>
        AssetBundle loadedBundle;
        /// <summary>
        /// Static so other code can reach it without this instance; it stays null if "ChamberLobby"
        /// is not in the bundle or the load ended before reaching that step.
        /// </summary>
        internal static RuntimeAnimatorController LobbyController;
        // kit prefabs loaded from the bundle and handed to onKitPrefabLoaded
        internal static readonly string[] KitPrefabs = {
            "ChamberTrap", "ChamberAnchor", "ChamberAnchorMarker", "ChamberRangeRing",
            "ChamberSlowFieldVisual"
        };
        // Valorant effect prefabs from the bundle, keyed by their prefab name
        internal static readonly System.Collections.Generic.Dictionary<string, GameObject> Vfx =
            new System.Collections.Generic.Dictionary<string, GameObject>();
        public string identifier => "jdoe.chamber.assetbundle";

        internal ChamberContentProvider(ManualLogSource logger, string bundlePath, Action<GameObject> onModelLoaded,
            Action<string, GameObject> onKitPrefabLoaded = null)
        {
            this.logger = logger;
            this.bundlePath = bundlePath;
            this.onModelLoaded = onModelLoaded;
            this.onKitPrefabLoaded = onKitPrefabLoaded;
        }

        public IEnumerator LoadStaticContentAsync(LoadStaticContentAsyncArgs args)
        {
            string path = bundlePath;
            try
            {
                // Extracted returns null when the DLL embeds no "chamberassets", which selects the
                // constructor's path; if extraction throws, path keeps that same value.
                path = ChamberFiles.Extracted("chamberassets") ?? bundlePath;
            }
            catch (Exception e)
            {
                logger.LogError("[Chamber] could not unpack the embedded AssetBundle into BepInEx/cache: " + e.Message);
            }
            if (!File.Exists(path))
            {
                logger.LogError("[Chamber] Unity AssetBundle missing: " + path + "; using Commando fallback visuals");
                args.ReportProgress(1f);
                yield break;
            }

            // C# does not allow yield return inside a try that has a catch, so each start error is
            // caught into a variable and checked after the try.
            var loadBundle = default(AssetBundleCreateRequest);
            Exception startError = null;
            try
            {
                loadBundle = AssetBundle.LoadFromFileAsync(path);
            }
            catch (Exception e)
            {
                startError = e;
            }
            if (startError != null || loadBundle == null)
            {
                logger.LogError($"[Chamber] could not start AssetBundle load: {startError}");
                args.ReportProgress(1f);
                yield break;
            }
            while (!loadBundle.isDone)
            {
                // The bundle's own 0–1 progress is scaled into the first 45%, so 0.5 reports
                // 0.225.
                args.ReportProgress(Mathf.Clamp01(loadBundle.progress * 0.45f));
                yield return null;
            }
            loadedBundle = loadBundle.assetBundle;
            if (!loadedBundle)
            {
                logger.LogError("[Chamber] Unity could not open the AssetBundle at " + path);
                args.ReportProgress(1f);
                yield break;
            }

            var loadPrefab = default(AssetBundleRequest);
            Exception prefabStartError = null;
            try
            {
                loadPrefab = loadedBundle.LoadAssetAsync<GameObject>("ChamberModel");
            }
            catch (Exception e)
            {
                prefabStartError = e;
            }
            if (prefabStartError != null || loadPrefab == null)
            {
                logger.LogError($"[Chamber] could not start ChamberModel prefab load: {prefabStartError}");
                args.ReportProgress(1f);
                yield break;
            }
            while (!loadPrefab.isDone)
            {
                // Prefab progress fills the next 45%, so 0.5 reports 0.675; when finished it stays
                // at 0.9 until the final report of 1.
                args.ReportProgress(0.45f + Mathf.Clamp01(loadPrefab.progress) * 0.45f);
                yield return null;
            }

            var prefab = loadPrefab.asset as GameObject;
            var animator = prefab ? prefab.GetComponent<Animator>() : null;
            var skinnedRenderers = prefab ? prefab.GetComponentsInChildren<SkinnedMeshRenderer>(true) : Array.Empty<SkinnedMeshRenderer>();
            // Exactly four skinned renderers are required, along with an Animator that has both an
            // avatar and a controller. Any miss logs everything that was found and stops before
            // Vfx is filled or any callback runs.
            if (!prefab || !animator || !animator.avatar || skinnedRenderers.Length != 4 || !animator.runtimeAnimatorController)
            {
                logger.LogError($"[Chamber] AssetBundle prefab validation failed: model={(bool)prefab}, " +
                                $"animator={(bool)animator}, avatar={(animator && animator.avatar ? animator.avatar.name : "none")}, " +
                                $"controller={(animator && animator.runtimeAnimatorController ? animator.runtimeAnimatorController.name : "none")}, " +
                                $"skinnedRenderers={skinnedRenderers.Length}");
                args.ReportProgress(1f);
                yield break;
            }

            Exception attachError = null;
            try
            {
                LobbyController = loadedBundle.LoadAsset<RuntimeAnimatorController>("ChamberLobby");
                // Every VALORANT effect in the bundle, ready for the kit scripts to Instantiate
                foreach (string assetName in loadedBundle.GetAllAssetNames())
                {
                    // Only asset paths that end in ".prefab" and whose file name starts with
                    // "vfx_" are kept, compared ordinally.
                    if (!assetName.EndsWith(".prefab", StringComparison.Ordinal)) continue;
                    if (!Path.GetFileName(assetName).StartsWith("vfx_", StringComparison.Ordinal)) continue;
                    GameObject fx = loadedBundle.LoadAsset<GameObject>(assetName);
                    // The key is the object's name, not its path, so two matching prefabs with the
                    // same name leave the one loaded last.
                    if (fx) Vfx[fx.name] = fx;
                }
                logger.LogInfo($"[Chamber] VALORANT effects in the bundle: {Vfx.Count}");
                // The callback runs inside the try, so an exception it throws is reported as an
                // attach error and ends the load.
                onModelLoaded(prefab);
                if (onKitPrefabLoaded != null)
                {
                    foreach (string kitPrefab in KitPrefabs)
                    {
                        var kit = loadedBundle.LoadAsset<GameObject>(kitPrefab);
                        if (kit)
                        {
                            onKitPrefabLoaded(kitPrefab, kit);
                        }
                        else
                        {
                            // A missing kit prefab is only a warning, and the loop moves on to the
                            // next name.
                            logger.LogWarning("[Chamber] kit prefab " + kitPrefab + " not in the bundle; the kit uses its placeholder");
                        }
                    }
                }
            }
            catch (Exception e)
            {
                attachError = e;
            }
            if (attachError != null)
            {
                logger.LogError($"[Chamber] could not attach AssetBundle prefab to survivor definitions: {attachError}");
                args.ReportProgress(1f);
                yield break;
            }
            // This line is reached only when every step has succeeded, so prefab and animator are
            // non-null here.
            logger.LogInfo("[Chamber] Unity AssetBundle loaded: prefab=" + prefab.name + ", avatar=" + animator.avatar.name + ", " +
                           $"controller={animator.runtimeAnimatorController.name}, skinnedRenderers={skinnedRenderers.Length}");
            args.ReportProgress(1f);
        }

        /// <summary>
        /// This provider adds no content to the pack, so both of its later steps report completion
        /// at once.
        /// </summary>
        public IEnumerator GenerateContentPackAsync(GetContentPackAsyncArgs args)
        {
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
